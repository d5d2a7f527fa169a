/*
 * Builds the business dashboard page by fetching one aggregated snapshot from the store for the
 * selected date range and sort, then laying out range controls, KPI rows, charts and drill-down
 * grids from it. The state behind the page lives in the fields _dashboardFrom, _dashboardTo,
 * _dashboardPreset, _dashboardSort and _profitInterval. Each selector on the page changes one of
 * those fields and then calls Dashboard again, so the whole page is rebuilt rather than patched.
 * Cost, profit, stock, expense and asset sections appear only when the snapshot's CanSeeCosts flag
 * is set. Drill-downs reuse the snapshot's From and To strings to ask the store for details.
 */
using System.Data;
using System.Globalization;
using System.Net.Http;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Bravivia.Core;
namespace Bravivia.Desktop;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Fetches the dashboard data and replaces the current page, with the range selector docked on
    /// top and a scrollable body of cards below it; it is called again after every selector change.
    /// </summary>
    internal void Dashboard()
    {
        // Dates are formatted with the invariant culture as yyyy-MM-dd, so the store receives the
        // same strings whatever the UI culture or calendar is.
        var data = _store.BusinessDashboard(_dashboardFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), _dashboardTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), _dashboardSort);
        // Keeps the latest snapshot in LastDashboard so code outside this method can read what is
        // on screen.
        LastDashboard = data;
        var panel = new DockPanel();
        var controls = new StackPanel();
        var ranges = new WrapPanel();
        // Each tuple pairs a preset key, passed to SelectDashboardRange and used in the button id,
        // with its Arabic label.
        foreach (var item in new[] { ("today", "اليوم"), ("yesterday", "أمس"), ("week", "آخر 7 أيام"), ("month", "هذا الشهر"), ("lastmonth", "الشهر الماضي"), ("custom", "فترة مخصصة") })
        {
            var key = item.Item1;
            // The third argument is false only for the button of the active preset, so that one
            // button is rendered differently from the others.
            ranges.Children.Add(Ui.Button(item.Item2, () => SelectDashboardRange(key), _dashboardPreset != key, "DashboardRange_" + key));
        }
        var from = Ui.DateInput(_dashboardFrom);
        var to = Ui.DateInput(_dashboardTo);
        Id(from, "DashboardFrom");
        Id(to, "DashboardTo");
        // The date pickers stay collapsed unless the custom preset is active.
        var customRange = new WrapPanel { Visibility = _dashboardPreset == "custom" ? Visibility.Visible : Visibility.Collapsed };
        customRange.Children.Add(Ui.Text("من", 15));
        customRange.Children.Add(from);
        customRange.Children.Add(Ui.Text("إلى", 15));
        customRange.Children.Add(to);
        // An empty picker falls back to today, so clearing both pickers gives a single-day range.
        // The range is stored and the page rebuilt; this path does not compare From with To.
        customRange.Children.Add(Ui.Button("تطبيق الفترة", () => { _dashboardFrom = from.SelectedDate ?? DateTime.Today; _dashboardTo = to.SelectedDate ?? DateTime.Today; _dashboardPreset = "custom"; Dashboard(); }, true, "ApplyDashboardRange"));
        controls.Children.Add(ranges);
        controls.Children.Add(customRange);
        controls.Margin = new Thickness(0, 0, 0, 10);
        DockPanel.SetDock(controls, Dock.Top);
        panel.Children.Add(controls);
        var info = new StackPanel();
        // For the cashier role the text notes that only the user's own sales are shown; this text
        // is used only as the tooltip of the range controls.
        var disclosure = Ui.Text("الفترة: " + data.From + " — " + data.To + (_store.User.Role == "cashier" ? " • مبيعاتك فقط" : ""), 12, false);
        disclosure.Foreground = Ui.Muted;
        controls.ToolTip = disclosure.Text;
        info.Children.Add(DashboardHeading("أداء المبيعات", data.CanSeeCosts ? "الفترة المختارة • صافي الإيراد ومجمل الربح دون الضريبة" : "الفترة المختارة • صافي الإيراد دون الضريبة"));
        var sales = new DashboardRow { MinimumCellWidth = 180, CellHeight = 128, Margin = new Thickness(0, 0, 0, 12) };
        KpiMoney(sales, "صافي المبيعات", data.Revenue, "الفترة المختارة", () => DashboardInvoices(data.RecentInvoices), "SalesKpi");
        Kpi(sales, "عدد الفواتير", data.Invoices.ToString("N0", CultureInfo.InvariantCulture), "فواتير معتمدة خلال الفترة", () => DashboardInvoices(data.RecentInvoices), "InvoicesKpi");
        if (data.CanSeeCosts)
        {
            KpiMoney(sales, "مجمل الربح", data.Profit, "المبيعات − التكلفة التاريخية", () => DashboardTable("ربحية الأصناف", data.Products, new[] { "الإيراد", "التكلفة", "مجمل الربح" }), "ProfitKpi");
            Kpi(sales, "هامش مجمل الربح", data.Margin.ToString("0.##", CultureInfo.InvariantCulture) + "%", "من صافي المبيعات", () => DashboardTable("مبيعات وتكلفة وربح", data.Trends, new[] { "المبيعات", "التكلفة", "الربح" }), "MarginKpi");
            KpiMoney(sales, "قيمة المخزون الحالية", data.InventoryValue, "متوسط التكلفة المرجح • الآن", () => DashboardTable("تفاصيل المخزون الحالي", data.Inventory, new[] { "القيمة" }), "InventoryKpi");
        }
        info.Children.Add(sales);
        // comparison points to the same row object as sales, so the comparison KPIs are added
        // after the sales cells in one wrapping row.
        DashboardRow comparison = sales;
        // When PreviousRevenue is not zero, the change is 100 × (current − previous) / |previous|.
        // For example, previous 200 and current 250 give +25, shown as "+25%". Previous −100 and
        // current 50 give +150, because the absolute value keeps the sign tied to the direction of
        // change. When previous is zero no percentage is shown, and the text depends on whether
        // the current revenue is also zero.
        var change = data.PreviousRevenue != 0 ? (100m * (data.Revenue - data.PreviousRevenue) / Math.Abs(data.PreviousRevenue)).ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture) + "% مقابل فترة سابقة مساوية" : (data.Revenue == 0 ? "الفترة السابقة: لا مبيعات" : "الفترة السابقة: صفر — لا نسبة مقارنة");
        // Clicking the comparison card runs PreviousDashboardPeriod.
        KpiMoney(comparison, "المقارنة", data.PreviousRevenue, change, () => PreviousDashboardPeriod(), "ComparisonKpi");
        KpiMoney(comparison, "متوسط الفاتورة", data.AverageInvoice, "قيمة الاعتماد شاملة الضريبة", () => DashboardInvoices(data.RecentInvoices), "AverageKpi");
        KpiMoney(comparison, "خصومات الفترة", data.Discounts, "مخصومة بالفعل من المبيعات", () => DashboardInvoices(data.RecentInvoices), "DiscountKpi");
        KpiMoney(comparison, "مرتجعات الفترة", data.Returns, "شاملة الضريبة • بتاريخ المرتجع", () => DashboardTable("المرتجعات", _store.DashboardReturns(data.From, data.To), new[] { "الإجمالي" }), "ReturnsKpi");
        KpiMoney(comparison, "مبالغ مستردة", data.Refunds, "نقد / بطاقة • دون تخفيض الآجل", () => DashboardTable("الدفعات المستردة", _store.DashboardRefunds(data.From, data.To), new[] { "الإجمالي" }), "RefundKpi");
        // These warnings are shown only when the snapshot reports products with missing costs or
        // legacy returns that have no line allocation.
        if (data.MissingCosts > 0) info.Children.Add(Alert("يوجد " + data.MissingCosts + " صنفًا بتكلفة مفقودة / صفرية. الربح المعروض لهذه الأصناف تقديري؛ تظهر الملاحظة بجانبها."));
        if (data.UnallocatedLegacyReturns > 0) info.Children.Add(Alert("مرتجعات قديمة بقيمة " + Ui.Amount(data.UnallocatedLegacyReturns, _baseCurrency) + " لا تحفظ توزيع السطور. الإجماليات المالية دقيقة؛ توزيع الربح والكمية حسب الصنف غير مكتمل لهذه المرتجعات."));
        var salesCharts = ResponsiveColumns();
        // The sales chart always uses daily points, whatever the profit interval. A click passes
        // the clicked point's label as the day filter, so the invoice drill-down covers that
        // single day.
        var salesPoints = TrendPoints(data.Trends, "daily");
        AddPanel(salesCharts, ChartPanel("اتجاه المبيعات", Chart("SalesTrend", InsightChartKind.Line, salesPoints, i => DashboardInvoices(_store.DashboardInvoiceDetails(data.From, data.To, null, null, salesPoints[i].Label)), false), "انقر نقطة لعرض فواتير اليوم • القيم دون الضريبة"));
        // The four slices are built in a fixed order: paid, unpaid, partial, returned.
        var invoiceStatus = new[] { new InsightPoint("مسددة", data.Paid, 0, 0, 0), new InsightPoint("غير مسددة", data.Unpaid, 0, 0, 0), new InsightPoint("جزئية", data.Partial, 0, 0, 0), new InsightPoint("مرتجعة", data.ReturnedInvoices, 0, 0, 0) };
        // The click handler maps the slice index to the status text stored in the invoice rows,
        // using the same order as the slices. The row text for partial payment differs from the
        // slice label, so both arrays must be kept aligned when a status is added or reordered.
        // Only RecentInvoices is filtered, not the full period.
        AddPanel(salesCharts, ChartPanel("حالة فواتير الفترة", new InsightChart("حالة الفواتير", InsightChartKind.Doughnut, invoiceStatus, v => v.ToString("N0", CultureInfo.InvariantCulture), i => { var rows = Filter(data.RecentInvoices, r => (string)r["الحالة"] == new[] { "مسددة", "غير مسددة", "مسددة جزئيًا", "مرتجعة بالكامل" }[i]); DashboardInvoices(rows); }, false), "حالة التسديد حتى نهاية الفترة • آخر 500 فاتورة في التفاصيل"));
        info.Children.Add(salesCharts);
        if (data.CanSeeCosts)
        {
            var cost = new StackPanel();
            // SelectedValue is set in the initializer, before the handler below is attached, so
            // building the combo box does not trigger a rebuild.
            var interval = new ComboBox { Width = 180, ItemsSource = new[] { new Choice("daily", "يومي"), new Choice("weekly", "أسبوعي"), new Choice("monthly", "شهري") }, SelectedValuePath = "Value", SelectedValue = _profitInterval };
            // The page is rebuilt only when the chosen interval differs from the stored one;
            // reselecting the same value does nothing.
            Id(interval, "ProfitInterval"); interval.SelectionChanged += (_, _) => { if ((string?)interval.SelectedValue is { } value && value != _profitInterval) { _profitInterval = value; Dashboard(); } };
            cost.Children.Add(Ui.Row(Ui.Text("المبيعات والتكلفة ومجمل الربح", 21, true), interval));
            var profitPoints = TrendPoints(data.Trends, _profitInterval);
            // The click ignores the point index and always opens the full trend table.
            cost.Children.Add(Chart("ProfitTrend", InsightChartKind.Line, profitPoints, _ => DashboardTable("اتجاه الربح " + _profitInterval, data.Trends, new[] { "المبيعات", "التكلفة", "الربح" }), true));
            cost.Children.Add(Ui.Text("التكلفة محفوظة وقت البيع. مرتجع دون إعادة المكونات يخفض الإيراد ويحافظ على تكلفة المكونات المستهلكة.", 13, false));
            info.Children.Add(Ui.Card(cost));
        }

        var products = new StackPanel();
        // Profit is removed from the sort choices when costs are hidden.
        var sort = new ComboBox { Width = 200, ItemsSource = new[] { new Choice("quantity", "الكمية المباعة"), new Choice("revenue", "الإيراد"), new Choice("profit", "مجمل الربح") }.Where(c => data.CanSeeCosts || c.Value != "profit").ToList(), SelectedValuePath = "Value", SelectedValue = _dashboardSort };
        Id(sort, "TopProductSort"); sort.SelectionChanged += (_, _) => { if ((string?)sort.SelectedValue is { } value && value != _dashboardSort) { _dashboardSort = value; Dashboard(); } };
        products.Children.Add(Ui.Row(Ui.Text("الأصناف والفئات الأكثر مبيعًا", 21, true), Ui.Text("ترتيب حسب", 15), sort));
        var productView = data.Products.DefaultView;
        // The profit column name contains a space, so the DataView sort expression must wrap it in
        // brackets.
        productView.Sort = _dashboardSort == "quantity" ? "الكمية DESC" : _dashboardSort == "revenue" ? "الإيراد DESC" : "[مجمل الربح] DESC";
        // ToTable copies the rows in sorted order. The grid, the best-products chart and the
        // revenue pie all read this copy, so they share the chosen ranking.
        var productTable = productView.ToTable();
        // Cost and profit columns are formatted as money only when costs are visible.
        var productGrid = Ui.Grid(Ui.Display(productTable, _baseCurrency, data.CanSeeCosts ? new[] { "الإيراد", "التكلفة", "مجمل الربح" } : new[] { "الإيراد" })); productGrid.Height = 245; Id(productGrid, "DashboardProducts");
        // Enter and double-click both filter invoices by the product number in the selected row.
        // The double-click path is wrapped in Ui.Try.
        KeyboardActions.Configure(productGrid, new RowAction("فواتير هذا الصنف", () => DashboardInvoices(_store.DashboardInvoiceDetails(data.From, data.To, Ui.Selected(productGrid, "الرقم"), null, null)), Key.Enter));
        productGrid.MouseDoubleClick += (_, _) => Ui.Try(() => DashboardInvoices(_store.DashboardInvoiceDetails(data.From, data.To, Ui.Selected(productGrid, "الرقم"), null, null)));
        products.Children.Add(TableTotals.Wrap(productGrid, _baseCurrency, "الإيراد", "التكلفة", "مجمل الربح"));
        var composition = ResponsiveColumns();
        var rankKey = _dashboardSort == "quantity" ? "الكمية" : _dashboardSort == "revenue" ? "الإيراد" : "مجمل الربح";
        // The first eight rows of the sorted copy become bars. Quantity is converted as a decimal,
        // while the money columns are read as long and passed through DisplayMajor. Each bar keeps
        // the product number as its Id for the click drill-down.
        var best = productTable.Rows.Cast<DataRow>().Take(8).Select(r => new InsightPoint((string)r["الصنف"], rankKey == "الكمية" ? Convert.ToDecimal(r[rankKey], CultureInfo.InvariantCulture) : DisplayMajor((long)r[rankKey]), 0, 0, (long)r["الرقم"])).ToList();
        // The value formatter follows the same rule as the data: plain numbers with up to three
        // decimals for quantity, and FormatMajor for money.
        AddPanel(composition, ChartPanel("أفضل الأصناف — " + rankKey, new InsightChart("أفضل الأصناف", InsightChartKind.Bar, best, rankKey == "الكمية" ? v => v.ToString("#,##0.###", CultureInfo.InvariantCulture) : FormatMajor, i => DashboardInvoices(_store.DashboardInvoiceDetails(data.From, data.To, best[i].Id, null, null)), false), "انقر الصنف لتفاصيل فواتيره"));
        var productsWithRevenue = SlicePoints(productTable, "الصنف", "الإيراد");
        AddPanel(composition, ChartPanel("توزيع إيراد الأصناف", Chart("ProductDistribution", InsightChartKind.Pie, productsWithRevenue, _ => DashboardTable("إيراد الأصناف", productTable, new[] { "الإيراد" }), false), "حصة الإيراد الموجب • المجموعة الأخيرة تجمع البقية"));
        products.Children.Add(composition);
        var categories = Ui.Grid(Ui.Display(data.Categories, _baseCurrency, data.CanSeeCosts ? new[] { "الإيراد", "التكلفة", "مجمل الربح" } : new[] { "الإيراد" })); categories.Height = 180; Id(categories, "DashboardCategories");
        products.Children.Add(Ui.Text("أفضل الفئات", 18, true)); products.Children.Add(TableTotals.Wrap(categories, _baseCurrency, "الإيراد", "التكلفة", "مجمل الربح"));
        // The category filter is the category text of the selected row, passed as the second
        // filter argument of DashboardInvoiceDetails.
        KeyboardActions.Configure(categories, new RowAction("فواتير الفئة", () => DashboardInvoices(_store.DashboardInvoiceDetails(data.From, data.To, null, ((DataRowView)categories.SelectedItem)["التصنيف"].ToString(), null)), Key.Enter));
        products.Children.Add(Ui.Text("أقل الأصناف أداءً خلال الفترة", 18, true));
        // Least-selling products come from a separate store query over the same From–To range, not
        // from the snapshot.
        var least = Ui.Grid(Ui.Display(_store.LeastSellingProducts(data.From, data.To), _baseCurrency, data.CanSeeCosts ? new[] { "الإيراد", "مجمل الربح" } : new[] { "الإيراد" }));
        least.Height = 160;
        Id(least, "LeastProducts");
        KeyboardActions.Configure(least, new RowAction("فواتير هذا الصنف", () => DashboardInvoices(_store.DashboardInvoiceDetails(data.From, data.To, Ui.Selected(least, "الرقم"), null, null)), Key.Enter));
        products.Children.Add(TableTotals.Wrap(least, _baseCurrency, "الإيراد", "مجمل الربح"));
        info.Children.Add(Ui.Card(products));
        var recent = new StackPanel(); recent.Children.Add(Ui.Text("آخر فواتير الفترة", 21, true));
        // InvoiceActions attaches the open-invoice actions that the hint text below describes.
        var grid = Ui.Grid(Ui.Display(data.RecentInvoices, _baseCurrency, "الإجمالي", "المدفوع", "المرتجع", "التكلفة", "مجمل الربح")); grid.Height = 285; Id(grid, "DashboardInvoices"); InvoiceActions(grid);
        recent.Children.Add(TableTotals.Wrap(grid, _baseCurrency, "الإجمالي", "المدفوع", "المرتجع", "التكلفة", "مجمل الربح"));
        recent.Children.Add(Ui.Text("Enter أو النقر المزدوج لفتح الفاتورة • حالة الدفع حتى نهاية الفترة • يعرض آخر 500 فاتورة", 12, false));
        info.Children.Add(Ui.Card(recent));

        // Stock, expenses, receivables and fixed-asset sections are built only for users who can
        // see costs.
        if (data.CanSeeCosts)
        {
            var stock = new StackPanel();
            stock.Children.Add(Ui.Text("المخزون الحالي • مستقل عن فلتر المبيعات", 21, true));
            stock.Children.Add(Ui.Text("القيمة = الكمية × متوسط تكلفة الوحدة. تشمل قيمة الرصيد المخزون المؤرشف والمنتهي، بينما المتاح يستبعد الدفعات المنتهية. الأصول الثابتة منفصلة.", 13, false));
            KpiRow(stock, "إجمالي الكمية المتاحة", data.AvailableQuantity.ToString("#,##0.###", CultureInfo.InvariantCulture), "مجموع وحدات مختلفة؛ راجع وحدة كل صنف", () => DashboardTable("الكميات المتاحة", data.Inventory, new[] { "القيمة" }));
            var stockCharts = ResponsiveColumns();
            var stockCategoryPoints = SlicePoints(data.InventoryCategories, "التصنيف", "القيمة");
            AddPanel(stockCharts, ChartPanel("توزيع قيمة المخزون حسب الفئة", Chart("InventoryDistribution", InsightChartKind.Doughnut, stockCategoryPoints, _ => DashboardTable("قيمة المخزون حسب الفئة", data.InventoryCategories, new[] { "القيمة" }), false), "القيمة الحالية • القيم السالبة تظهر في الجدول"));
            // The first eight inventory rows are taken in the order the store returned them. Each
            // bar keeps the product number so a click can filter the inventory table down to that
            // product.
            var investments = data.Inventory.Rows.Cast<DataRow>().Take(8).Select(r => new InsightPoint((string)r["الصنف"], DisplayMajor((long)r["القيمة"]), 0, 0, (long)r["الرقم"])).ToList();
            AddPanel(stockCharts, ChartPanel("أكبر استثمار في المخزون", Chart("StockInvestment", InsightChartKind.Bar, investments, i => DashboardTable("مخزون " + investments[i].Label, Filter(data.Inventory, r => (long)r["الرقم"] == investments[i].Id), new[] { "القيمة" }), false), "انقر الصنف لمعرفة الرصيد والقيمة والحركة"));
            stock.Children.Add(stockCharts);
            stock.Children.Add(Ui.Text("المنخفض والنافد", 18, true));
            // Low stock is any row whose status is either low or out of stock.
            var low = Ui.Grid(Ui.Display(Filter(data.Inventory, r => { var state = (string)r["الحالة"]; return state == "منخفض" || state == "نفد"; }), _baseCurrency, "القيمة")); low.Height = 190; Id(low, "DashboardLowStock"); StockDashboardActions(low); stock.Children.Add(TableTotals.Wrap(low, _baseCurrency, "القيمة"));
            stock.Children.Add(Ui.Text("الأصناف البطيئة ودون حركة", 18, true));
            // Slow items are rows with a nonzero value whose movement text is anything other than
            // moving.
            var slow = Ui.Grid(Ui.Display(Filter(data.Inventory, r => (long)r["القيمة"] != 0 && (string)r["الحركة"] != "متحرك"), _baseCurrency, "القيمة")); slow.Height = 190; Id(slow, "DashboardSlowStock"); StockDashboardActions(slow); stock.Children.Add(TableTotals.Wrap(slow, _baseCurrency, "القيمة"));
            info.Children.Add(Ui.Card(stock));

            info.Children.Add(DashboardHeading("المصاريف والذمم", "المصاريف تتبع الفترة • أرصدة الجهات حالية"));
            var money = new DashboardRow { CellHeight = 144, Margin = new Thickness(0, 0, 0, 18) };
            KpiMoney(money, "مصروفات الفترة", data.Expenses, "باستثناء تكلفة البضاعة", () => DashboardTable("مصروفات الفترة", _store.IncomeStatement(data.From, data.To), new[] { "المبلغ" }), "ExpensesKpi");
            // _contactKind is set before Contacts() so the contacts page opens on customers; the
            // next card does the same for suppliers.
            KpiMoney(money, "مستحقات العملاء", data.Receivables, "الرصيد الحالي", () => { _contactKind = "customer"; Contacts(); }, "ReceivablesKpi");
            KpiMoney(money, "مستحقات الموردين", data.Payables, "الرصيد الحالي", () => { _contactKind = "supplier"; Contacts(); }, "PayablesKpi");
            info.Children.Add(money);
            var assets = new StackPanel(); assets.Children.Add(Ui.Text("الأصول الثابتة والإهلاك", 21, true));
            var assetMetrics = new DashboardRow { CellHeight = 144 };
            KpiMoney(assetMetrics, "تكلفة الأصول", data.AssetCost, "سجل الأصول الحالي", Assets, "AssetCostKpi");
            KpiMoney(assetMetrics, "الإهلاك المتراكم", data.Depreciation, "قيود معتمدة", () => AssetScheduleWindow().ShowDialog(), "DepreciationKpi");
            KpiMoney(assetMetrics, "القيمة الدفترية", data.AssetBookValue, "التكلفة − الإهلاك المعتمد", Assets, "AssetBookKpi");
            KpiMoney(assetMetrics, "إهلاك مستحق للمراجعة", data.PendingDepreciation, "محسوب تلقائيًا حتى اليوم", () => AssetScheduleWindow().ShowDialog(), "PendingDepreciationKpi");
            assets.Children.Add(assetMetrics); assets.Children.Add(Ui.Row(Ui.Button("أصل ثابت جديد", () => AssetForm().ShowDialog(), true), Ui.Button("مراجعة واعتماد الإهلاك", () => AssetScheduleWindow().ShowDialog(), true)));
            var assetCard = Ui.Card(assets);
            Id(assetCard, "DashboardAssetsSection");
            info.Children.Add(assetCard);
        }
        var actions = new WrapPanel();
        // Point-of-sale and open-shift buttons are added only for the admin and cashier roles.
        if (_store.User.Role is "admin" or "cashier") { actions.Children.Add(Ui.Button("فتح نقطة البيع", Pos, false, "QuickPOS")); actions.Children.Add(Ui.Button("فتح الصندوق", OpenShiftDialog, true)); }
        // Reconciliation is loaded from the store when the button is clicked, not when the page is
        // built.
        if (data.CanSeeCosts) actions.Children.Add(Ui.Button("مطابقة الحسابات", () => DashboardTable("مطابقة السجلات", _store.Reconciliation(), new[] { "الدفتر", "السجل", "الفرق" }), true));
        info.Children.Add(actions);
        var dashboardScroll = Ui.Scroll(info);
        Id(dashboardScroll, "DashboardScroll");
        panel.Children.Add(dashboardScroll);
        // Dashboard itself is passed to SetPage as the page's callback, together with the title
        // and the built panel.
        SetPage("الرئيسية • نظرة الأعمال", panel, Dashboard);
    }
}
