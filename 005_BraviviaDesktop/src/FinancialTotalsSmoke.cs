/*
 * Drives a live MainWindow over a throwaway store to check that table footers total their additive
 * money columns and show nothing under unit prices, quantities, running balances or a cashier's
 * cost and profit columns. Run seeds one stocked product, one service, a purchase, a paid sale
 * with a one-unit return and an asset, then hands each scenario to the caller's Check callback.
 * Helpers walk the visual tree by AutomationId, pump the dispatcher so bindings and layout settle,
 * and compare footer text with Ui.Amount in USD. Windows are shown far off-screen, and some are
 * rendered to PNG files in the given folder.
 */
using System.Collections;
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>Fixed-footer proof that every table Total means the same as the exact value column above it.</summary>
internal static class FinancialTotalsSmoke
{
    /// <summary>
    /// Lazy depth-first pre-order walk: the root comes first, then each child subtree in index
    /// order, so a search sees outer elements before nested ones.
    /// </summary>
    private static IEnumerable<DependencyObject> Children(DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Children(VisualTreeHelper.GetChild(root, i)))
                yield return child;
    }

    /// <summary>
    /// Returns the first match in walk order; First throws when no element of type T carries the
    /// AutomationId, so a missing cell or footer fails the check.
    /// </summary>
    private static T Find<T>(DependencyObject root, string id) where T : DependencyObject
        => Children(root).OfType<T>().First(c => AutomationProperties.GetAutomationId(c) == id);

    private static void Pump(Window window)
    {
        // Invoking an empty action at ApplicationIdle blocks until the dispatcher has drained
        // higher-priority work such as bindings and rendering; UpdateLayout then forces any
        // pending measure and arrange, so footers read afterwards reflect the last change.
        window.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }

    /// <summary>
    /// The footer is found only through the grid's direct parent, so a grid not placed straight
    /// inside a TableTotals wrapper fails here.
    /// </summary>
    private static TableTotals Totals(DataGrid grid)
        => grid.Parent as TableTotals ?? throw new Exception("Financial grid has no fixed totals footer");

    private static void Amount(DataGrid grid, string name, long minor)
    {
        var value = Find<TextBlock>(Totals(grid), "TableTotal_" + name);
        // The expected text is Ui.Amount(minor, "USD") compared exactly, so a total of 2100 must
        // render the same string that call produces for 2100.
        if (value.Text != Ui.Amount(minor, "USD")) throw new Exception($"{name} total mismatch: {value.Text} vs {Ui.Amount(minor, "USD")}");
    }

    private static void NoAmount(DataGrid grid, params string[] names)
    {
        // An absent footer cell is the passing case; any TableTotal_ cell for one of the named
        // columns anywhere in the footer fails.
        if (Children(Totals(grid)).OfType<TextBlock>().Any(t => names.Any(n => AutomationProperties.GetAutomationId(t) == "TableTotal_" + n)))
            throw new Exception("Non-additive or private column received a total");
    }

    private static void Show(Window window)
    {
        // Manual placement at -20000 keeps the window off every screen and out of the taskbar
        // while still letting it be shown, laid out and measured.
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = -20000; window.Top = -20000; window.ShowInTaskbar = false;
        window.Show(); Pump(window);
    }

    private static void Render(Window window, string path)
    {
        Pump(window);
        // Pumping first makes ActualWidth and ActualHeight final; they are truncated to whole
        // pixels and rendered at 96 DPI.
        var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any earlier image with the same name.
        using var output = File.Create(path);
        encoder.Save(output);
    }

    public static void Run(Action<string, Action> Check, string folder)
    {
        // A GUID in the file name gives each run a fresh database, so every expected total below
        // depends only on the fixtures seeded here.
        var store = Store.Create(Path.Combine(folder, "financial-totals-" + Guid.NewGuid() + ".db"), "مجاميع الجداول", "USD", "admin", "TotalsSmoke123");
        // sale, service and asset are read by later Check lambdas, so all three are assigned
        // before the first Check runs.
        MainWindow? main = null; long sale, asset, service;
        try
        {
            store.Login("admin", "TotalsSmoke123");
            store.SetDollarRate(89500);
            // Specific fixtures, not live business data: one product/service with distinct purchase,
            // sale, return, fee, balance and depreciation amounts makes every additive Total provable.
            store.OpenShift(0);
            var product = store.SaveProduct(0, "صنف المجاميع", "TOTAL-P", "مشروبات", "قطعة", 1000, 0, true, "stock");
            store.AdjustStock(product, 20, 400, "افتتاحي");
            service = store.SaveProduct(0, "خدمة المجاميع", "TOTAL-S", "خدمات", "جلسة", 100, 0, true, "service");
            var customer = store.SaveContact(0, "عميل المجاميع", "customer", "", 1_000_000);
            var supplier = store.SaveContact(0, "مورد المجاميع", "supplier", "", 0);
            store.PostDocument("purchase", [new(product, 2, 400)], [], supplier);
            // Purchase of 2 at 400 costs 800; this sale of 2 totals 2000, and the invoice check
            // expects its cash payment plus the service's to show as 600 paid.
            sale = store.PostDocument("sale", [new(product, 2)], [new Payment("cash", 5)], customer);
            // A service sale must contribute revenue but never inventory cost, while the return
            // below must remove exactly one physical unit.
            store.PostDocument("sale", [new(service, 1)], [new Payment("cash", 1)]);
            // Returning 1 unit leaves net sale 1000, cost 400 and profit 600; with the 100 service
            // the invoice totals become 2100 gross, 1000 returned, 500 due, 700 profit. Stock ends
            // at 20 + 2 − 2 + 1 = 21 units, worth 21 × 400 = 8400.
            store.ReturnDocument(sale, new Dictionary<long, decimal> { [store.GetDocument(sale).Lines.Single().Id] = 1 }, "مرتجع المجاميع");
            // Cost 12000 less residual 1200 leaves 10800 to spread over 12 periods, the schedule
            // total checked later.
            asset = store.RegisterAsset("أصل المجاميع", "معدات", 12000, Store.Today, 12, "straight", 1200);

            main = new MainWindow(store) { WindowState = WindowState.Normal, Width = 1280, Height = 850 };
            Show(main);

            Check("The four LBP invoice amounts 70,000 + 50,000 + 100,000 + 400,000 display a 620,000 LBP total beneath the amount column", () =>
            {
                // A disposable LBP grid uses the same Ui.Display → Ui.Grid → TableTotals export as
                // Reports, so this proves the conversion/table contract without polluting customer
                // data or permanently changing the operator's visible display currency.
                var rows = new DataTable();
                rows.Columns.Add("الفاتورة"); rows.Columns.Add("الإجمالي", typeof(long)); rows.Columns.Add("التكلفة", typeof(long)); rows.Columns.Add("مجمل الربح", typeof(long)); rows.Columns.Add("العميل");
                rows.Rows.Add("INV-1", 70_000L, 40_000L, 30_000L, "عميل أول"); rows.Rows.Add("INV-2", 50_000L, 30_000L, 20_000L, "عميل ثانٍ");
                rows.Rows.Add("INV-3", 100_000L, 60_000L, 40_000L, "عميل ثالث"); rows.Rows.Add("INV-4", 400_000L, 200_000L, 200_000L, "عميل رابع");
                // The display currency is global, so it is saved here and restored in finally even
                // when a check throws.
                var saved = Ui.DisplayCurrency; Ui.DisplayCurrency = "LBP";
                var grid = Ui.Grid(Ui.Display(rows, "LBP", "الإجمالي", "التكلفة", "مجمل الربح"));
                var window = new Window { Owner = main, Title = "مجموع الفواتير بالليرة", Width = 1000, Height = 480, Content = TableTotals.Wrap(grid, "LBP", "الإجمالي", "التكلفة", "مجمل الربح") };
                try
                {
                    Show(window);
                    // Traced: 70,000 + 50,000 + 100,000 + 400,000 = 620,000; costs sum to 330,000;
                    // profits 30,000 + 20,000 + 40,000 + 200,000 = 290,000. Four items proves no
                    // summary row joined the data.
                    if (Find<TextBlock>(window, "TableTotal_الإجمالي").Text != "620,000 LBP" || Find<TextBlock>(window, "TableTotal_التكلفة").Text != "330,000 LBP" || Find<TextBlock>(window, "TableTotal_مجمل الربح").Text != "290,000 LBP" || grid.Items.Count != 4) throw new Exception("LBP invoice example was summed incorrectly");
                    Render(window, Path.Combine(folder, "85-lbp-invoice-totals-example.png"));
                }
                finally { window.Close(); Ui.DisplayCurrency = saved; }
            });

            Check("Invoice totals follow live search, empty results and display currency without adding fake invoice records", () =>
            {
                main.Invoices(); Pump(main);
                var grid = Find<DataGrid>(main, "InvoiceGrid"); var items = grid.ItemsSource;
                // The two rows are the product sale and the service sale; a third would mean a
                // totals record was appended.
                if (grid.Items.Count != 2) throw new Exception("Invoice summary was inserted as a data row");
                Amount(grid, "الإجمالي", 2100); Amount(grid, "المدفوع", 600); Amount(grid, "المرتجع", 1000); Amount(grid, "المستحق", 500); Amount(grid, "مجمل الربح", 700);
                var search = Find<TextBox>(main, "InvoiceSearch"); search.Text = store.GetDocument(sale).Number; Pump(main);
                // Searching by the product sale's number drops the service invoice: 2000 gross,
                // 600 profit.
                Amount(grid, "الإجمالي", 2000); Amount(grid, "مجمل الربح", 600);
                search.Text = "لا توجد فاتورة بهذا الاسم"; Pump(main);
                Amount(grid, "الإجمالي", 0);
                // The same ItemsSource reference after an empty search shows filtering went
                // through the view instead of a replaced source.
                if (grid.Items.Count != 0 || items != grid.ItemsSource) throw new Exception("Filtering replaced invoice records");
                search.Text = ""; Pump(main); Find<ComboBox>(main, "DisplayCurrency").SelectedItem = "LBP"; Pump(main);
                // The grid is looked up again because switching currency may replace it.
                grid = Find<DataGrid>(main, "InvoiceGrid"); Amount(grid, "الإجمالي", 2100); // same USD total displayed in LBP
                Find<ComboBox>(main, "DisplayCurrency").SelectedItem = "USD"; Pump(main);
            });

            Check("Sold and purchased item totals include negative return rows while excluding unit prices and mixed-unit quantities", () =>
            {
                main.InvoiceItems("sale"); Pump(main);
                var grid = Find<DataGrid>(main, "InvoiceItemsGrid");
                // Three lines: the product sale, the service sale and the return as a negative
                // row; net 2000 + 100 − 1000 = 1100, cost 800 − 400 = 400, profit 1100 − 400 =
                // 700.
                if (grid.Items.Count != 3) throw new Exception("Sale/return lines missing");
                Amount(grid, "الصافي", 1100); Amount(grid, "الإجمالي", 1100); Amount(grid, "التكلفة", 400); Amount(grid, "مجمل الربح", 700);
                NoAmount(grid, "سعر الوحدة", "الكمية"); // no average price or quantity-only aggregate
                Find<TextBox>(main, "InvoiceItemsSearch").Text = "صنف المجاميع"; Pump(main);
                // Filtering to the product drops the service line: 2000 − 1000 = 1000 total and
                // 1000 − 400 = 600 profit.
                Amount(grid, "الإجمالي", 1000);
                Amount(grid, "مجمل الربح", 600);
                main.InvoiceItems("purchase"); Pump(main);
                // Purchase lines hold only the 2 × 400 = 800 purchase.
                grid = Find<DataGrid>(main, "InvoiceItemsGrid"); Amount(grid, "الإجمالي", 800);
                NoAmount(grid, "سعر الوحدة", "مجمل الربح", "الكمية");
            });

            Check("Dashboard invoice and historical profitability details show aligned totals without summing per-unit prices or margins", () =>
            {
                var dashboard = store.BusinessDashboard(Store.Today, Store.Today, "quantity");
                var window = main.DashboardInvoiceWindow(dashboard.RecentInvoices);
                Show(window);
                try
                {
                    var grid = Find<DataGrid>(window, "DashboardInvoiceDetails");
                    Amount(grid, "الإجمالي", 2100); Amount(grid, "مجمل الربح", 700);
                    // Fitting into 800×560 at the off-screen origin mimics a small display; the
                    // footer's bottom must stay inside the window height, with one unit of
                    // rounding tolerance.
                    WindowLayout.Fit(window, new Rect(-20000, -20000, 800, 560)); Pump(window);
                    var footer = Find<Border>(window, "TableTotalsFooter");
                    var rect = footer.TransformToAncestor(window).TransformBounds(new Rect(footer.RenderSize));
                    if (!footer.IsVisible || rect.Bottom > window.ActualHeight + 1) throw new Exception("Dashboard totals clipped on a small display");
                    Render(window, Path.Combine(folder, "84-dashboard-invoice-totals.png"));
                }
                finally { window.Close(); }
                var profit = main.InvoiceProfitWindow(sale);
                Show(profit);
                try
                {
                    var grid = Find<DataGrid>(profit, "InvoiceProfitLines");
                    // For the returned sale: original cost 2 × 400 = 800, net sales 2000 − 1000 =
                    // 1000, cost of sales 400, profit 600.
                    Amount(grid, "التكلفة الأصلية", 800); Amount(grid, "صافي المبيعات", 1000); Amount(grid, "تكلفة المبيعات", 400); Amount(grid, "مجمل الربح", 600);
                    NoAmount(grid, "سعر البيع", "الهامش %");
                }
                finally { profit.Close(); }
            });

            Check("Report changes total debit and credit or document values but never running balances or mixed financial statements", () =>
            {
                // Raises Click on the button rather than calling a loader, so the same handler as
                // a user click runs; Single throws if the kind is not offered.
                void LoadReportKind(string kind)
                {
                    var type = Find<ComboBox>(main, "ReportType");
                    type.SelectedItem = type.Items.OfType<Choice>().Single(c => c.Value == kind);
                    Find<Button>(main, "LoadReport").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    Pump(main);
                }

                main.Accounting(); Pump(main);
                // Journals over the full date range give expected debit and credit sums
                // independent of the grid; the casts require long columns.
                var journal = store.Journals("0001-01-01", Store.Today);
                var grid = Find<DataGrid>(main, "JournalGrid");
                Amount(grid, "مدين", journal.Rows.Cast<DataRow>().Sum(r => (long)r["مدين"]));
                Amount(grid, "دائن", journal.Rows.Cast<DataRow>().Sum(r => (long)r["دائن"]));
                main.Reports(); Pump(main); grid = Find<DataGrid>(main, "ReportGrid");
                Amount(grid, "مدين", journal.Rows.Cast<DataRow>().Sum(r => (long)r["مدين"]));
                NoAmount(grid, "الرصيد"); // cumulative ledger balances are intentionally non-additive.
                LoadReportKind("ledger");
                NoAmount(grid, "الرصيد");
                if (!Find<Border>(Totals(grid), "TableTotalsFooter").IsVisible) throw new Exception("Ledger debit/credit footer disappeared");
                // These statement kinds must collapse the whole footer, not merely omit cells.
                foreach (var kind in new[] { "income", "balance", "reconcile" })
                {
                    LoadReportKind(kind);
                    if (Find<Border>(Totals(grid), "TableTotalsFooter").Visibility != Visibility.Collapsed) throw new Exception("Invalid aggregate footer for " + kind);
                }
                LoadReportKind("sales"); Amount(grid, "الإجمالي", 2100); Amount(grid, "مجمل الربح", 700);
                LoadReportKind("purchases"); Amount(grid, "الإجمالي", 800); NoAmount(grid, "مجمل الربح");
                // 21 units × 400 = 8400, from the fixture trace.
                LoadReportKind("stock"); Amount(grid, "القيمة", 8400);
                NoAmount(grid, "سعر البيع", "الكمية"); // no global unit price or mixed stock quantities
            });

            Check("Inventory, contact balances and assets total additive values while depreciation excludes cumulative balances", () =>
            {
                main.Products(); Pump(main);
                Amount(Find<DataGrid>(main, "ProductList"), "القيمة", 8400);
                main.Contacts(); Pump(main);
                // Single throws unless the contacts view holds exactly one DataGrid.
                var list = Children(main).OfType<DataGrid>().Single();
                Amount(list, "الرصيد", 500);
                NoAmount(list, "حد الائتمان");
                main.Assets(); Pump(main);
                var assets = Find<DataGrid>(main, "AssetList");
                Amount(assets, "التكلفة", 12000); Amount(assets, "القيمة المتبقية", 1200);
                // No depreciation is approved yet, so book value equals the 12000 cost.
                Amount(assets, "الإهلاك المعتمد", 0); Amount(assets, "القيمة الدفترية", 12000);
                var schedule = main.AssetScheduleWindow(asset); Show(schedule);
                try
                {
                    var grid = Find<DataGrid>(schedule, "DepreciationSchedule");
                    // Schedule rows sum to 12000 − 1200 = 10800; accumulated and book-value
                    // columns are running figures and get no total.
                    Amount(grid, "الإهلاك", 10800); NoAmount(grid, "المجمع", "القيمة الدفترية");
                }
                finally { schedule.Close(); }
            });

            Check("Cashier table footers never reveal private sales cost or profit columns", () =>
            {
                // The admin window is finished before switching users, leaving only the cashier
                // window live.
                main.FinishSmoke();
                store.SaveUser(0, "totals-cash", "أمين المجاميع", "TotalsSmoke123", "cashier", true);
                store.Logout(); store.Login("totals-cash", "TotalsSmoke123");
                store.OpenShift(0);
                // The checks below expect totals of 100, meaning the cashier's tables show only
                // this one service sale.
                store.PostDocument("sale", [new(service, 1)], [new Payment("cash", 1)]);
                var cashier = new MainWindow(store) { WindowState = WindowState.Normal };
                Show(cashier);
                try
                {
                    cashier.InvoiceItems("sale"); Pump(cashier);
                    var itemGrid = Find<DataGrid>(cashier, "InvoiceItemsGrid");
                    Amount(itemGrid, "الإجمالي", 100); NoAmount(itemGrid, "التكلفة", "مجمل الربح");
                    cashier.Invoices(); Pump(cashier);
                    var invoiceGrid = Find<DataGrid>(cashier, "InvoiceGrid");
                    Amount(invoiceGrid, "الإجمالي", 100); NoAmount(invoiceGrid, "التكلفة", "مجمل الربح");
                }
                finally { cashier.FinishSmoke(); }
            });
        }
        finally { if (main?.IsVisible == true) main.FinishSmoke(); store.Dispose(); }
    }
}
