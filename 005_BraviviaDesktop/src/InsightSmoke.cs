/*
 * Runs an end-to-end smoke test of the desktop dashboard, invoice drill-down, keyboard row
 * actions, fixed assets and cashier restrictions. It seeds a throwaway store with known sales,
 * stock and assets, opens real windows off-screen and hands each scenario to the caller's Check
 * callback. The scenarios share one store and one MainWindow and run in order, so later checks
 * rely on state that earlier ones leave behind. The private helpers walk the visual tree by
 * automation id, raise click and key events directly, drive modal dialogs through queued
 * dispatcher callbacks, and save PNG snapshots into the given folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravivia.Core;
using Brush = System.Windows.Media.Brush;

namespace Bravivia.Desktop;

internal static class InsightSmoke
{
    /// <summary>
    /// Check receives a scenario name and its body, and each body signals failure by throwing.
    /// Every scenario reuses the same store and window, and the figures it asserts come from the
    /// seeding steps below.
    /// </summary>
    public static void Run(Action<string, Action> Check, string folder)
    {
        // A GUID in the database file name gives each run its own store file inside the folder.
        var store = Store.Create(Path.Combine(folder, "insights-ui-" + Guid.NewGuid() + ".db"), "مقهى وصالة بلياردو", "USD", "admin", "InsightsSmoke123");
        try
        {
            store.Login("admin", "InsightsSmoke123", false);
            store.SaveSettings(store.Company, "", "", "", 0, 0.0000111731843575418994413408m, "", 10);
            store.SetDollarRate(89500m);
            long coffee = store.SaveProduct(0, "قهوة إسبريسو", "BI-COFFEE", "مشروبات", "فنجان", 1000, 5m, true, "stock");
            // Opening stock of 30 coffees at a cost of 400 each gives the cost and inventory
            // figures asserted later, for example 25 left after the five sold × 400 = 10000.
            store.AdjustStock(coffee, 30m, 400, "افتتاحي");
            store.SaveProduct(0, "مياه نافدة", "BI-WATER", "مشروبات", "قطعة", 100, 2m, true, "stock");
            long service = store.SaveProduct(0, "طاولة بلياردو 1", "BI-TABLE", "ألعاب", "ساعة", 1000, 0m, true, "service");
            // This asset adds 12000 to the dashboard asset cost that is checked after the
            // form-entered asset is approved.
            store.RegisterAsset("طاولة بلياردو ثابتة", "معدات", 12000, DateTime.Today.AddMonths(-6).ToString("yyyy-MM-dd"), 12, "straight", 0, "3000");
            store.OpenShift(0);
            // Dated yesterday, so the today, yesterday and week filters each see a different set
            // of sales: yesterday 2×1000 = 2000, today 3×1000 + 0.5×1000 = 3500, and the week
            // 5500.
            store.PostDocument("sale", new[] { new CartLine(coffee, 2m) }, new[] { new Payment("cash", 20m) }, date: DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"));
            // The id of today's coffee sale is kept for the invoice drill-down check.
            long sale = store.PostDocument("sale", new[] { new CartLine(coffee, 3m) }, new[] { new Payment("cash", 30m) });
            store.PostDocument("sale", new[] { new CartLine(service, .5m) }, new[] { new Payment("cash", 5m) });

            // Placed far off-screen and kept out of the taskbar, so the window is really shown and
            // laid out without appearing to the user.
            var window = new MainWindow(store) { WindowState = WindowState.Normal, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
            window.Show();
            // An empty call at ApplicationIdle priority lets all pending loading and layout work
            // run before anything is inspected.
            window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            window.UpdateLayout();

            Check("Main dashboard contains sales, profitability, ranking, invoices, inventory and asset sections together", () =>
            {
                window.Dashboard();
                window.UpdateLayout();
                foreach (string id in new[] { "SalesKpi", "InvoicesKpi", "ProfitKpi", "MarginKpi", "InventoryKpi", "DashboardInvoices", "DashboardProducts", "DashboardCategories", "DashboardLowStock", "DashboardSlowStock", "AssetBookKpi", "PendingDepreciationKpi" })
                    Find<FrameworkElement>(window, id);
                // The default scope is today only: revenue 3500 from two invoices, and cost 1200
                // from three coffees at 400.
                if (window.LastDashboard?.Revenue != 3500 || window.LastDashboard.Invoices != 2 || window.LastDashboard.Cost != 1200 || window.LastDashboard.From != Store.Today)
                    throw new Exception("Wrong default dashboard scope");
                if (Children(window).OfType<InsightChart>().Count() < 5) throw new Exception("Integrated charts missing");
                Render(window, folder, "39-dashboard-overview");
            });
            Check("Quick dashboard period buttons update every sales table while inventory stays current", () =>
            {
                Click(Find<Button>(window, "DashboardRange_week"));
                window.UpdateLayout();
                if (window.LastDashboard?.Revenue != 5500 || window.LastDashboard.Invoices != 3 || window.LastDashboard.InventoryValue != 10000)
                    throw new Exception("Week filter failed");
                Click(Find<Button>(window, "DashboardRange_yesterday"));
                window.UpdateLayout();
                if (window.LastDashboard?.Revenue != 2000 || window.LastDashboard.Invoices != 1 || window.LastDashboard.InventoryValue != 10000)
                    throw new Exception("Yesterday filter failed");
                // Returns the dashboard to today's scope before the next check sets a custom
                // range.
                Click(Find<Button>(window, "DashboardRange_today"));
            });
            Check("Custom dashboard range, ranking selector and weekly/monthly profit options are live", () =>
            {
                Find<DatePicker>(window, "DashboardFrom").SelectedDate = DateTime.Today.AddDays(-1);
                Find<DatePicker>(window, "DashboardTo").SelectedDate = DateTime.Today;
                Click(Find<Button>(window, "ApplyDashboardRange"));
                window.UpdateLayout();
                Find<ComboBox>(window, "TopProductSort").SelectedValue = "profit";
                window.UpdateLayout();
                Find<ComboBox>(window, "ProfitInterval").SelectedValue = "monthly";
                window.UpdateLayout();
                // Yesterday-to-today profit is 5500 revenue minus five coffees at 400 (2000),
                // giving 3500, and the grid lists all three invoices.
                if (window.LastDashboard?.Profit != 3500 || Find<DataGrid>(window, "DashboardInvoices").Items.Count != 3)
                    throw new Exception("Custom scope or sort failed");
                Find<ScrollViewer>(window, "DashboardScroll").ScrollToVerticalOffset(650);
                Render(window, folder, "40-dashboard-profit-products");
            });
            Check("Dashboard USD/LBP switch converts display without changing accounting totals", () =>
            {
                Find<ComboBox>(window, "DisplayCurrency").SelectedItem = "LBP";
                window.UpdateLayout();
                // 4,922,500 is the 5500 revenue read as 55.00 and multiplied by the 89500 rate.
                // The accounting revenue must stay 5500 while only the displayed text changes.
                if (!Children(Find<Button>(window, "SalesKpi")).OfType<TextBlock>().Select(t => t.Text).Any(t => t.Contains("4,922,500")) || window.LastDashboard?.Revenue != 5500)
                    throw new Exception("Display exchange failed");
                Find<ComboBox>(window, "DisplayCurrency").SelectedItem = "USD";
                window.UpdateLayout();
            });
            Check("Dashboard invoice action opens actual invoice details and cost-profit information", () =>
            {
                var grid = Find<DataGrid>(window, "DashboardInvoices");
                // The invoice grid rows are DataRowViews keyed by the id column, so this selects
                // today's coffee sale before the context-menu action runs.
                grid.SelectedItem = grid.Items.OfType<System.Data.DataRowView>().Single(r => (long)r["الرقم"] == sale);
                // The first context-menu item is expected to open the invoice preview. Nested
                // inspects that preview while its modal loop is running.
                Nested<Window>(window, () => grid.ContextMenu.Items.OfType<MenuItem>().First().RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent)), preview =>
                {
                    if (!preview.Title.StartsWith("معاينة الفاتورة") || !Find<Button>(preview, "InvoiceProfit").IsEnabled) throw new Exception("Invoice drill down failed");
                    preview.Close();
                });
                Drive(window.InvoiceProfitWindow(sale), () =>
                {
                    // Inside Drive the profit window is the most recently opened application
                    // window.
                    var profit = Application.Current.Windows.OfType<Window>().Last();
                    var row = Find<DataGrid>(profit, "InvoiceProfitLines").Items.OfType<System.Data.DataRowView>().Single();
                    // The line must show the historical cost and gross profit of the three-coffee
                    // sale as formatted strings.
                    if ((string)row["التكلفة الأصلية"] != "12.00" || (string)row["مجمل الربح"] != "18.00") throw new Exception("Historical profit values failed");
                    Render(profit, folder, "41-invoice-profit");
                    profit.Close();
                });
            });
            Check("Arrow-row keyboard selection and context-menu key expose real edit and archive actions", () =>
            {
                window.Products();
                window.UpdateLayout();
                var grid = Find<DataGrid>(window, "ProductList");
                grid.SelectedIndex = 0;
                PressKey(window, grid, Key.Down);
                if (grid.SelectedIndex != 1) throw new Exception("Down arrow failed");
                PressKey(window, grid, Key.Up);
                if (grid.SelectedIndex != 0) throw new Exception("Up arrow failed");
                PressKey(window, grid, Key.Apps);
                // The Apps key must open the row context menu, and that menu must offer both
                // archive/delete and edit, with the edit item showing F2 as its gesture text.
                if (grid.ContextMenu?.IsOpen != true || !grid.ContextMenu.Items.OfType<MenuItem>().Any(m => Equals(m.Header, "حذف / أرشفة")) || !grid.ContextMenu.Items.OfType<MenuItem>().Any(m => Equals(m.Header, "تعديل") && m.InputGestureText == "F2"))
                    throw new Exception("Keyboard row actions missing");
                grid.ContextMenu.IsOpen = false;
                var watermelon = grid.Items.OfType<System.Data.DataRowView>().Single(r => (string)r["الباركود"] == "BI-WATER");
                grid.ScrollIntoView(watermelon);
                grid.UpdateLayout();
                var row = (DataGridRow)grid.ItemContainerGenerator.ContainerFromItem(watermelon)!;
                // A right-button preview mouse-down on a row that is not selected must move the
                // selection to that row, so the following F2 edits the water item and not row 0.
                row.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Right) { RoutedEvent = Mouse.PreviewMouseDownEvent });
                if (!ReferenceEquals(grid.SelectedItem, row.Item)) throw new Exception("Right click did not select target row");
                Nested<FormWindow>(window, () => PressKey(window, grid, Key.F2), form =>
                {
                    if (!Find<TextBox>(form, "Field_name").Text.Contains("مياه")) throw new Exception("F2 edited wrong row");
                    form.Close();
                });
                Render(window, folder, "42-row-keyboard-actions");
            });
            Check("Delete key permanently removes unused item through the same review form", () =>
            {
                // A new product with no sales, so that Delete offers permanent removal instead of
                // archiving.
                long temporary = store.SaveProduct(0, "صنف اختبار حذف", "BI-DELETE", "", "قطعة", 100, 0m, true, "stock");
                window.Products();
                window.UpdateLayout();
                var grid = Find<DataGrid>(window, "ProductList");
                grid.SelectedItem = grid.Items.OfType<System.Data.DataRowView>().Single(r => (long)r["الرقم"] == temporary);
                Nested<FormWindow>(window, () => PressKey(window, grid, Key.Delete), form =>
                {
                    if (!form.Title.StartsWith("حذف الصنف نهائيًا")) throw new Exception("Delete preview wrong");
                    Click(Find<Button>(form, "FormSave"));
                });
                // Checks the store itself, not just the grid, to confirm the form's save really
                // deleted the product.
                if (store.Products().Any(p => p.Id == temporary)) throw new Exception("Keyboard deletion failed");
            });

            // Set by the asset-form check and read by the depreciation check, so these two must
            // run in this order.
            long asset = 0;
            Check("Asset form registers purchase basis and fixed assets never appear in the POS catalog", () =>
            {
                window.Assets();
                window.UpdateLayout();
                Nested<FormWindow>(window, () => Click(Find<Button>(window, "NewAsset")), form =>
                {
                    Find<TextBox>(form, "Field_name").Text = "ثلاجة ثابتة";
                    Find<TextBox>(form, "Field_cost").Text = "120";
                    // A one-year-old purchase with a 12-month life, so the schedule is fully due
                    // when reviewed.
                    Find<TextBox>(form, "Field_date").Text = DateTime.Today.AddYears(-1).ToString("yyyy-MM-dd");
                    Find<TextBox>(form, "Field_life").Text = "12";
                    Render(form, folder, "43-fixed-asset-form");
                    Click(Find<Button>(form, "FormSave"));
                });
                // Looks the new asset up by name to get its id.
                asset = store.FixedAssets(false).Single(a => a.Name == "ثلاجة ثابتة").Id;
                window.Pos();
                window.UpdateLayout();
                // POS product buttons hold a StackPanel of text blocks, and none of them may
                // mention the new asset.
                if (Children(window).OfType<Button>().Any(b => b.Content is StackPanel panel && Children(panel).OfType<TextBlock>().Any(t => t.Text.Contains("ثلاجة"))))
                    throw new Exception("Fixed asset leaked to POS");
            });
            Check("Depreciation review renders schedule and explicit approval updates asset book value once", () =>
            {
                var review = window.AssetScheduleWindow(asset);
                Drive(review, () =>
                {
                    // Twelve schedule rows match the 12-month life. Zero accumulated depreciation
                    // proves that opening the review posts nothing.
                    if (Find<DataGrid>(review, "DepreciationSchedule").Items.Count != 12 || store.FixedAssets(false).Single(a => a.Id == asset).Accumulated != 0) throw new Exception("Review posted before approval");
                    Render(review, folder, "44-depreciation-review");
                    Click(Find<Button>(review, "PostDepreciation"));
                    // The second click tests that approval posts only once: the full cost of 12000
                    // is written off, leaving book value 0 and not a negative value or a doubled
                    // amount.
                    Click(Find<Button>(review, "PostDepreciation"));
                    if (store.FixedAssets(false).Single(a => a.Id == asset).BookValue != 0 || store.FixedAssets(false).Single(a => a.Id == asset).Accumulated != 12000)
                        throw new Exception("Depreciation duplicated or wrong: " + store.FixedAssets(false).Single(a => a.Id == asset)?.ToString());
                    review.Close();
                });
            });
            Check("Dashboard inventory, alerts and asset valuation remain directly available after approval", () =>
            {
                window.Dashboard();
                window.UpdateLayout();
                // The asset cost of 24000 is the two assets at 12000 each, which means the form's
                // "120" was stored as 12000. The depreciation total holds only the approved 12000.
                if (window.LastDashboard?.AssetCost != 24000 || window.LastDashboard.Depreciation != 12000 || window.LastDashboard.InventoryValue != 10000)
                    throw new Exception("Asset dashboard valuation wrong: " + window.LastDashboard?.AssetCost + " / " + window.LastDashboard?.Depreciation);
                var scroll = Find<ScrollViewer>(window, "DashboardScroll");
                scroll.ScrollToEnd();
                Render(window, folder, "45-dashboard-inventory-assets");
            });
            Check("Global keyboard navigation shortcuts exist and charts expose focus and accessible descriptions", () =>
            {
                // Ctrl with each digit key 0–9 must be bound on the main window.
                foreach (var key in new[] { Key.D1, Key.D2, Key.D3, Key.D4, Key.D5, Key.D6, Key.D7, Key.D8, Key.D9, Key.D0 })
                    if (!window.InputBindings.OfType<KeyBinding>().Any(b => b.Key == key && b.Modifiers == ModifierKeys.Control))
                        throw new Exception("Missing shortcut " + key);
                var chart = Find<InsightChart>(window, "SalesTrend");
                if (!chart.Focusable || !AutomationProperties.GetName(chart).Contains("Enter")) throw new Exception("Chart keyboard accessibility missing");
                ((RoutedCommand)window.InputBindings.OfType<KeyBinding>().Single(b => b.Key == Key.D6).Command).Execute(null, window);
                // Running the command bound to Ctrl+6 must switch the main window to the asset
                // list.
                window.UpdateLayout();
                Find<DataGrid>(window, "AssetList");
            });
            Check("Cashier main dashboard hides all profit and asset controls and preview never offers profit", () =>
            {
                // Finishes the admin window before the user switch, because the cashier gets a
                // fresh MainWindow built under their own login.
                window.FinishSmoke();
                store.SaveUser(0, "bi-cash", "كاشير", "InsightsSmoke123", "cashier", true);
                store.Logout();
                store.Login("bi-cash", "InsightsSmoke123", false);
                // The cashier opens their own shift so that they can post the sale that is
                // previewed below.
                store.OpenShift(0);
                long cashierSale = store.PostDocument("sale", new[] { new CartLine(service, .5m) }, new[] { new Payment("cash", 5m) });
                var cashier = new MainWindow(store) { WindowState = WindowState.Normal, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
                cashier.Show();
                cashier.Dashboard();
                cashier.UpdateLayout();
                // Scans the whole visual tree for the restricted KPI ids and for any gross-profit
                // label text.
                if (Children(cashier).Any(c => AutomationProperties.GetAutomationId(c) is "ProfitKpi" or "AssetBookKpi" or "InventoryKpi" || (c is TextBlock t && t.Text.Contains("مجمل الربح"))))
                    throw new Exception("Cashier sees restricted profit");
                var preview = ReceiptWindow.Preview(cashier, store, cashierSale);
                Drive(preview, () =>
                {
                    if (Children(preview).OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == "InvoiceProfit")) throw new Exception("Cashier profit button leaked");
                    preview.Close();
                });
                cashier.FinishSmoke();
            });
            // Finishes the admin window only if it is still visible, for example when the cashier
            // check stopped before reaching its own FinishSmoke call.
            if (window.IsVisible) window.FinishSmoke();
        }
        finally { store.Dispose(); }
    }

    /// <summary>
    /// Depth-first pre-order walk of the visual tree that yields the root first. It is lazy, so
    /// callers such as FirstOrDefault stop walking at the first match.
    /// </summary>
    private static IEnumerable<DependencyObject> Children(DependencyObject root)
    {
        yield return root;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Children(VisualTreeHelper.GetChild(root, i))) yield return child;
    }

    /// <summary>
    /// Returns the first element of type T whose automation id matches, in tree order, and throws
    /// with the type and id when there is none.
    /// </summary>
    private static T Find<T>(Window window, string id) where T : DependencyObject
        => Children(window).OfType<T>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == id)
           ?? throw new Exception("Missing " + typeof(T).Name + " " + id);

    private static void Click(Button b)
    {
        // Gets the owning window before the click so its layout can be refreshed afterwards.
        var window = Window.GetWindow(b);
        // Raises the routed Click event directly instead of simulating a mouse press.
        b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        window?.UpdateLayout();
    }

    /// <summary>
    /// Raises PreviewKeyDown with the window's presentation source and a zero timestamp, so key
    /// handlers on the target or its ancestors see a real key event.
    /// </summary>
    private static void PressKey(Window w, UIElement target, Key key)
        => target.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(w)!, 0, key) { RoutedEvent = Keyboard.PreviewKeyDownEvent });

    private static void Render(Window w, string folder, string name)
    {
        // Drains the dispatcher to idle and refreshes layout so the snapshot shows the finished
        // rendering.
        w.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        w.UpdateLayout();
        // Renders at 96 DPI using the window's current actual size in pixels.
        var bitmap = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(w);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any earlier snapshot with the same name.
        using var file = File.Create(Path.Combine(folder, name + ".png"));
        png.Save(file);
    }

    /// <summary>
    /// Tests a dialog that open() shows modally. The check is queued at ApplicationIdle before
    /// open() runs, so it executes inside the dialog's own message loop, and the action must close
    /// the dialog for open() to return.
    /// </summary>
    private static void Nested<T>(Window owner, Action open, Action<T> action) where T : Window
    {
        Exception? error = null;
        var pending = owner.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Takes the most recently opened window of type T. If that is the owner itself,
            // nothing new was opened.
            var child = Application.Current.Windows.OfType<T>().LastOrDefault();
            try
            {
                if (child == null || child == owner) throw new Exception("No nested dialog");
                child.UpdateLayout();
                action(child);
            }
            catch (Exception e) { error = e; child?.Close(); }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        open();
        // If open() returned without the queued callback having run, no modal loop ran at all. The
        // callback is then cancelled so it cannot act later on an unrelated window.
        if (pending.Status != System.Windows.Threading.DispatcherOperationStatus.Completed)
        {
            pending.Abort();
            throw new Exception("No nested dialog");
        }
        if (error != null) throw error;
    }

    /// <summary>
    /// Shows the dialog modally off-screen and runs the action once it has loaded and gone idle.
    /// The action has to close the dialog itself, or ShowDialog never returns.
    /// </summary>
    private static void Drive(Window dialog, Action action)
    {
        dialog.WindowState = WindowState.Normal;
        dialog.WindowStartupLocation = WindowStartupLocation.Manual;
        dialog.Left = -20000;
        dialog.Top = -20000;
        dialog.ShowInTaskbar = false;
        Exception? error = null;
        // Waiting until after Loaded, at idle priority, means the dialog's content is built before
        // the action looks for its elements.
        dialog.Loaded += (_, _) => dialog.Dispatcher.BeginInvoke(new Action(() =>
        {
            try { dialog.UpdateLayout(); action(); }
            catch (Exception e) { error = e; dialog.Close(); }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        dialog.ShowDialog();
        // Exceptions thrown inside the dialog's loop are captured and rethrown here, so they reach
        // Check.
        if (error != null) throw error;
    }
}
