/*
 * Runs a WPF smoke test of the invoice screens against a fresh store that is seeded with a
 * purchase, two sales and, later, 501 service sales. The main window is shown off-screen, and each
 * scenario is passed to the caller's Check delegate together with its label. The helpers do
 * several jobs: they walk the visual tree to find controls by AutomationId, pump the dispatcher so
 * that layout settles, simulate clicks and double clicks, inspect dialogs that open from an
 * action, and save PNG snapshots. The scenarios share one store and one window, so later checks
 * depend on records and window state left by earlier ones.
 */
using Bravivia.Core;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
namespace Bravivia.Desktop;
internal static class InvoiceWorkflowSmoke
{
    /// <summary>
    /// Walks the visual tree depth-first in pre-order, yielding the root itself before its
    /// descendants.
    /// </summary>
    static IEnumerable<DependencyObject> Children(DependencyObject root) { yield return root; for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++) foreach (var child in Children(System.Windows.Media.VisualTreeHelper.GetChild(root, i))) yield return child; }
    /// <summary>
    /// Returns the first element of type T whose AutomationId equals id. First throws if there is
    /// no match, so a missing control fails the check.
    /// </summary>
    static T Find<T>(DependencyObject root, string id) where T : DependencyObject => Children(root).OfType<T>().First(c => System.Windows.Automation.AutomationProperties.GetAutomationId(c) == id);
    /// <summary>
    /// Invoking an empty action at ApplicationIdle blocks until all higher-priority dispatcher
    /// work, such as layout, render and binding updates, has run. UpdateLayout then forces any
    /// layout that is still pending.
    /// </summary>
    static void Pump(Window window) { window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle); window.UpdateLayout(); }
    /// <summary>
    /// Raises the routed Click event directly on the button and then pumps the window that owns the
    /// button. The pump is skipped if the button is not in a window.
    /// </summary>
    static void Click(System.Windows.Controls.Button button) { var owner = Window.GetWindow(button); button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); if (owner is not null) Pump(owner); }
    static void DoubleClick(UIElement target)
    {
        // Builds a left-button MouseDown event for the primary mouse and raises it on the target,
        // so handlers receive it as if it came from a real press.
        var args = new System.Windows.Input.MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, Environment.TickCount, System.Windows.Input.MouseButton.Left) { RoutedEvent = System.Windows.Input.Mouse.MouseDownEvent };
        // ClickCount has no public setter, so it is set by reflection. The value 2 lets handlers
        // that test for a double click treat this single event as one.
        typeof(System.Windows.Input.MouseButtonEventArgs).GetProperty(nameof(System.Windows.Input.MouseButtonEventArgs.ClickCount))!.SetValue(args, 2); target.RaiseEvent(args);
    }
    /// <summary>
    /// Opens a dialog through open and runs inspect on it. Any exception is carried back to the
    /// caller.
    /// </summary>
    static void Nested(Window owner, Action open, Action<Window> inspect)
    {
        Exception? failure = null; bool inspected = false;
        // The callback is queued before open runs. If open blocks in a modal loop, the callback
        // runs inside that loop, and closing the dialog in finally lets open return.
        owner.Dispatcher.BeginInvoke(() =>
        {
            // Picks the last visible window owned by owner, which is taken to be the dialog that
            // open just showed.
            var dialog = Application.Current.Windows.OfType<Window>().LastOrDefault(w => ReferenceEquals(w.Owner, owner) && w.IsVisible);
            try { if (dialog is null) throw new Exception("Invoice preview did not open"); dialog.Left = -20000; dialog.Top = -20000; dialog.ShowInTaskbar = false; Pump(dialog); inspect(dialog); inspected = true; } catch (Exception ex) { failure = ex; } finally { dialog?.Close(); }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        // If open did not block, one idle pump gives the queued callback its chance to run. An
        // exception captured inside the callback is rethrown here on the caller's stack.
        open(); if (!inspected && failure is null) owner.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle); if (failure is not null) throw failure; if (!inspected) throw new Exception("Invoice preview was not inspected");
    }
    /// <summary>
    /// Snapshots the window at 96 DPI using its current ActualWidth and ActualHeight truncated to
    /// pixels, and writes a PNG. File.Create overwrites an existing file.
    /// </summary>
    static void Render(Window window, string path) { Pump(window); var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32); bitmap.Render(window); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using var stream = File.Create(path); encoder.Save(stream); }
    /// <summary>
    /// Fails unless the grid is at least minimumHeight tall and its first record shows fully
    /// between the column headers and any horizontal scroll bar.
    /// </summary>
    static void ReadableFirstRow(System.Windows.Controls.DataGrid grid, double minimumHeight)
    {
        if (grid.ActualHeight < minimumHeight) throw new Exception("Table has too little usable height: " + grid.ActualHeight);
        if (grid.Items.Count == 0) throw new Exception("Readable-row check needs a real record");
        // Scrolling and updating layout realizes the row container. With virtualization,
        // ContainerFromItem can otherwise return null.
        grid.ScrollIntoView(grid.Items[0]); grid.UpdateLayout();
        var row = (System.Windows.Controls.DataGridRow?)grid.ItemContainerGenerator.ContainerFromItem(grid.Items[0]) ?? throw new Exception("First row not realized");
        // Row bounds are converted to grid coordinates so they can be compared with the header and
        // scroll bar positions.
        var rowTop = row.TransformToAncestor(grid).TransformBounds(new Rect(0, 0, row.ActualWidth, row.ActualHeight));
        var headersElement = Children(grid).OfType<System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter>().First();
        var headers = headersElement.TransformToAncestor(grid).TransformBounds(new Rect(0, 0, headersElement.ActualWidth, headersElement.ActualHeight));
        // Takes the top of the highest visible horizontal scroll bar. If there is none, it falls
        // back to the grid's bottom edge.
        var scrollBarTop = Children(grid).OfType<System.Windows.Controls.Primitives.ScrollBar>().Where(s => s.IsVisible && s.Orientation == System.Windows.Controls.Orientation.Horizontal).Select(s => s.TransformToAncestor(grid).Transform(new Point()).Y).DefaultIfEmpty(grid.ActualHeight).Min();
        // A one-pixel tolerance applies at each edge. For example, with the headers ending at 32,
        // a row starting at 31.5 passes and one starting at 30.9 fails. Rows shorter than 30 also
        // fail.
        if (row.ActualHeight < 30 || rowTop.Top < headers.Bottom - 1 || rowTop.Bottom > scrollBarTop + 1) throw new Exception($"First row clipped: {rowTop} headers={headers} bottom={scrollBarTop}");
    }
    public static void Run(Action<string, Action> Check, string folder)
    {
        // A GUID in the file name gives every run its own database under folder.
        using var store = Store.Create(Path.Combine(folder, "invoice-workflow-" + Guid.NewGuid() + ".db"), "اختبار تفاصيل الفواتير", "USD", "admin", "InvoiceSmoke123");
        // Logs in as admin and opens a shift before any document is posted.
        store.Login("admin", "InvoiceSmoke123", false); store.SetDollarRate(89_500m); store.OpenShift(0);
        long item = store.SaveProduct(0, "قهوة فاتورة", "INVOICE-COFFEE", "مشروبات", "قطعة", 1_000, 0, true, "stock");
        store.AdjustStock(item, 20, 400, "افتتاحي");
        long supplier = store.SaveContact(0, "مورد اختبار", "supplier", "", 0);
        // Adds a second unit with factor 5, which the purchase below uses. Later checks look for
        // this unit name in purchase views.
        store.SaveUnit(item, "علبة", 5, true);
        long purchase = store.PostDocument("purchase", [new(item, 2, 2_000, "علبة")], [], supplier);
        long sale = store.PostDocument("sale", [new(item, 2)], [new("cash", 20, "USD", 1)]);
        long service = store.SaveProduct(0, "خدمة ثانية", "INVOICE-SERVICE", "خدمات", "جلسة", 100, 0, true, "service");
        store.PostDocument("sale", [new(service, 1)], [new("cash", 1, "USD", 1)]);
        // Placing the window at -20000 keeps it off-screen and out of the taskbar while it still
        // renders normally.
        var main = new MainWindow(store) { WindowState = WindowState.Normal, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
        main.Show(); Pump(main);
        try
        {
            Check("Sales invoice double click opens the clicked record and shows private historical gross profit", () =>
            {
                main.Invoices(); Pump(main);
                var grid = Find<System.Windows.Controls.DataGrid>(main, "InvoiceGrid");
                if (!grid.Columns.Any(c => c.SortMemberPath == "مجمل الربح")) throw new Exception("Profit column missing");
                // Finds the row of the coffee sale by its number column. Single throws if that
                // sale appears zero times or more than once.
                grid.SelectedIndex = 0; var row = grid.Items.OfType<System.Data.DataRowView>().Single(r => (long)r["الرقم"] == sale); grid.ScrollIntoView(row); grid.UpdateLayout();
                var presenter = (System.Windows.Controls.DataGridRow?)grid.ItemContainerGenerator.ContainerFromItem(row);
                Nested(main, () => DoubleClick(presenter!), dialog =>
                {
                    // The dialog title must carry this sale's document number, and the profit text
                    // must contain 12.00.
                    if (!dialog.Title.Contains(store.GetDocument(sale).Number) || !Find<System.Windows.Controls.TextBlock>(dialog, "InvoiceProfitAmount").Text.Contains("12.00")) throw new Exception("Wrong invoice or profit");
                    var text = new System.Windows.Documents.TextRange(Find<System.Windows.Controls.FlowDocumentScrollViewer>(dialog, "InvoicePreview").Document.ContentStart, Find<System.Windows.Controls.FlowDocumentScrollViewer>(dialog, "InvoicePreview").Document.ContentEnd).Text;
                    // The customer-facing preview document must not include the profit or cost
                    // labels, even though the dialog itself shows profit.
                    if (text.Contains("مجمل الربح") || text.Contains("التكلفة")) throw new Exception("Private margin leaked to customer print");
                    // The exported HTML is checked separately from the on-screen preview.
                    var file = Path.Combine(folder, "invoice-profit-private.html"); ReceiptWindow.SaveHtml(store, sale, file); if (File.ReadAllText(file).Contains("مجمل الربح")) throw new Exception("Profit leaked to exported invoice");
                    Render(dialog, Path.Combine(folder, "74-invoice-visible-profit.png"));
                });
            });
            Check("Purchase invoice double click opens details with saved purchase unit and no sales-profit controls", () =>
            {
                // Switches to the purchase register through the button whose content matches.
                // Single requires exactly one such button.
                Click(Children(main).OfType<System.Windows.Controls.Button>().Single(b => Equals(b.Content, "المشتريات"))); var grid = Find<System.Windows.Controls.DataGrid>(main, "InvoiceGrid");
                var row = grid.Items.OfType<System.Data.DataRowView>().Single(r => (long)r["الرقم"] == purchase); grid.ScrollIntoView(row); grid.UpdateLayout(); var presenter = (System.Windows.Controls.DataGridRow?)grid.ItemContainerGenerator.ContainerFromItem(row);
                Nested(main, () => DoubleClick(presenter!), dialog =>
                {
                    // Purchases have no sales profit, so the profit summary panel must be
                    // collapsed.
                    if (!dialog.Title.Contains(store.GetDocument(purchase).Number) || Find<System.Windows.Controls.WrapPanel>(dialog, "InvoiceProfitSummary").Visibility != Visibility.Collapsed) throw new Exception("Wrong purchase preview");
                    // The preview must show the unit saved on the purchase line rather than the
                    // product's base unit.
                    if (!new System.Windows.Documents.TextRange(Find<System.Windows.Controls.FlowDocumentScrollViewer>(dialog, "InvoicePreview").Document.ContentStart, Find<System.Windows.Controls.FlowDocumentScrollViewer>(dialog, "InvoicePreview").Document.ContentEnd).Text.Contains("علبة")) throw new Exception("Historical purchase unit missing");
                });
            });
            Check("Complete sold-item view renders and searches beyond 500 rows without replacing its table", () =>
            {
                // Creates 501 service products priced 1 to 501 and posts them in chunks of 250, so
                // the loop produces three sales of 250, 250 and 1 lines.
                foreach (var chunk in Enumerable.Range(1, 501).Select(i => store.SaveProduct(0, "تقرير شامل " + i.ToString("000"), "REPORT-" + i, "اختبار", "جلسة", i, 0, true, "service")).ToArray().Chunk(250))
                {
                    var cart = chunk.Select(p => new CartLine(p, 1)).ToArray();
                    // Each sale is paid in cash for exactly its quoted total, converted with
                    // Money.Major.
                    store.PostDocument("sale", cart, [new("cash", Money.Major(store.Quote(cart).Total, "USD"), "USD", 1)]);
                }
                main.InvoiceItems("sale"); Pump(main); var grid = Find<System.Windows.Controls.DataGrid>(main, "InvoiceItemsGrid"); var source = grid.ItemsSource;
                // Expects 503 lines: the 501 new lines plus the earlier coffee and service sale
                // lines.
                if (grid.Items.Count != 503) throw new Exception("Item list truncated: " + grid.Items.Count);
                var search = Find<System.Windows.Controls.TextBox>(main, "InvoiceItemsSearch"); search.Text = "تقرير شامل 501"; Pump(main);
                // The search must filter in place. The grid instance and its ItemsSource must stay
                // the same, and only the last product remains.
                if (!ReferenceEquals(grid, Find<System.Windows.Controls.DataGrid>(main, "InvoiceItemsGrid")) || !ReferenceEquals(source, grid.ItemsSource) || grid.Items.Count != 1) throw new Exception("Search replaced table or lost tail record");
                // The single remaining line has price 501 and quantity 1, so the filtered total
                // must equal Ui.Amount(501, "USD").
                if (Find<System.Windows.Controls.TextBlock>(main, "TableTotal_الإجمالي").Text != Ui.Amount(501, "USD")) throw new Exception("Filtered totals incorrect");
                search.Text = ""; Pump(main); if (grid.Items.Count != 503) throw new Exception("Clear search lost rows");
            });
            Check("Item report date controls, purchase navigation and compact layout keep all controls and rows reachable", () =>
            {
                var all = Find<System.Windows.Controls.CheckBox>(main, "InvoiceItemsAllDates");
                // Unchecking the all-dates box must reveal the date pickers.
                all.IsChecked = false; Pump(main);
                if (!Find<System.Windows.Controls.DatePicker>(main, "InvoiceItemsFrom").IsVisible) throw new Exception("Custom date controls did not open");
                // A range covering only yesterday excludes every document posted today, so the
                // applied filter must leave zero rows.
                Find<System.Windows.Controls.DatePicker>(main, "InvoiceItemsFrom").SelectedDate = DateTime.Today.AddDays(-1); Find<System.Windows.Controls.DatePicker>(main, "InvoiceItemsTo").SelectedDate = DateTime.Today.AddDays(-1);
                Click(Find<System.Windows.Controls.Button>(main, "ApplyInvoiceItemsRange")); if (Find<System.Windows.Controls.DataGrid>(main, "InvoiceItemsGrid").Items.Count != 0) throw new Exception("Date filter not applied");
                Find<System.Windows.Controls.CheckBox>(main, "InvoiceItemsAllDates").IsChecked = true; Pump(main);
                // Rechecking the box must restore all 503 lines and hide the range controls
                // without another click.
                if (Find<System.Windows.Controls.DatePicker>(main, "InvoiceItemsFrom").IsVisible || Find<System.Windows.Controls.Button>(main, "ApplyInvoiceItemsRange").IsVisible || Find<System.Windows.Controls.DataGrid>(main, "InvoiceItemsGrid").Items.Count != 503) throw new Exception("All-periods toggle did not immediately restore records and hide dates");
                Click(Find<System.Windows.Controls.Button>(main, "PurchasedItems")); var grid = Find<System.Windows.Controls.DataGrid>(main, "InvoiceItemsGrid");
                // There is a single purchase line, and it carries the box unit.
                if (grid.Items.Count != 1 || (string)((System.Data.DataRowView)grid.Items[0])["الوحدة"] != "علبة") throw new Exception("Purchase items missing");
                // Shrinks the window to compact sizes and checks that the first row stays
                // readable, saving a snapshot at each size.
                main.Width = 800; main.Height = 560; Pump(main); grid = Find<System.Windows.Controls.DataGrid>(main, "InvoiceItemsGrid"); ReadableFirstRow(grid, 160); Render(main, Path.Combine(folder, "75-purchased-items-800.png"));
                main.Width = 640; main.Height = 480; Pump(main); ReadableFirstRow(grid, 160); Render(main, Path.Combine(folder, "76-purchased-items-640.png"));
                // Restores the larger size so that later scenarios start from a roomy layout.
                main.Width = 1420; main.Height = 910; Pump(main);
            });
            Check("Invoice register search preserves the grid, selection and typed profit-sort metadata", () =>
            {
                main.Invoices(); Pump(main); var grid = Find<System.Windows.Controls.DataGrid>(main, "InvoiceGrid"); var source = grid.ItemsSource;
                // Searching by the purchase number must narrow the list to one row while reusing
                // the same ItemsSource.
                Find<System.Windows.Controls.TextBox>(main, "InvoiceSearch").Text = store.GetDocument(purchase).Number; Pump(main);
                if (grid.Items.Count != 1 || !ReferenceEquals(source, grid.ItemsSource)) throw new Exception("Invoice search recreated table");
                // A term that matches nothing must empty the grid, which shows that the view
                // refilters on each change.
                Find<System.Windows.Controls.TextBox>(main, "InvoiceSearch").Text = "absent"; Pump(main); if (grid.Items.Count != 0) throw new Exception("Invoice search is stale");
                Find<System.Windows.Controls.TextBox>(main, "InvoiceSearch").Text = ""; main.Width = 640; main.Height = 480; Pump(main); Render(main, Path.Combine(folder, "77-invoice-register-640.png"));
                ReadableFirstRow(grid, 160);
                main.Width = 1420; main.Height = 910; Pump(main);
            });
            Check("Cashier invoice preview and complete sold items contain no private cost or profit values", () =>
            {
                // Ends the admin window's session before switching users, then logs in as a new
                // cashier who posts one sale of their own.
                main.FinishSmoke();
                store.SaveUser(0, "invoice-cash", "أمين", "InvoiceSmoke123", "cashier", true); store.Logout(); store.Login("invoice-cash", "InvoiceSmoke123", false); store.OpenShift(0);
                store.PostDocument("sale", [new(service, 1)], [new("cash", 1, "USD", 1)]);
                var cashier = new MainWindow(store) { WindowState = WindowState.Normal, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
                cashier.Show(); Pump(cashier);
                try
                {
                    cashier.InvoiceItems("sale"); Pump(cashier);
                    var grid = Find<System.Windows.Controls.DataGrid>(cashier, "InvoiceItemsGrid");
                    // The cashier must see only their own single sale line, and no visible column
                    // header may mention profit or cost.
                    if (grid.Items.Count != 1 || grid.Columns.Any(c => c.Visibility == Visibility.Visible && c.Header is string h && (h.Contains("الربح") || h.Contains("التكلفة")))) throw new Exception("Cashier sees another user's sales or private costs");
                    // Opens the invoice from the item list. Neither the profit summary nor any
                    // visible text block may show profit to a cashier.
                    Nested(cashier, () => Click(Find<System.Windows.Controls.Button>(cashier, "OpenItemInvoice")), dialog =>
                    { if (Find<System.Windows.Controls.WrapPanel>(dialog, "InvoiceProfitSummary").Visibility != Visibility.Collapsed || Children(dialog).OfType<System.Windows.Controls.TextBlock>().Any(t => t.IsVisible && t.Text.Contains("مجمل الربح"))) throw new Exception("Private profit visible to cashier"); });
                }
                finally { cashier.FinishSmoke(); }
            });
        }
        finally { if (main.IsVisible) main.FinishSmoke(); }
    }
}
