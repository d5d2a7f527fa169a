/*
 * Runs a smoke test of customer payment, invoice search and cashier discount-permission workflows
 * through real, off-screen WPF windows, once for Arabic and once for English, each pass against a
 * new store database. Run builds the fixture data through Store, shows a MainWindow and hands each
 * named scenario to the caller's check callback. The helpers walk the visual tree by automation
 * id, drain the dispatcher before assertions, raise clicks directly, and use Nested to drive modal
 * dialogs that block the call that opens them. The administrator scenarios run first; the store
 * then logs in as the cashier and a second window checks what that user may do.
 */
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Bravivia.Core;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using DataGrid = System.Windows.Controls.DataGrid;
using TextBox = System.Windows.Controls.TextBox;

namespace Bravivia.Desktop;

internal static class CustomerWorkflowSmoke
{
    /// <summary>
    /// Depth-first, pre-order walk of the visual tree, root first; only visual children are
    /// visited, so controls appear here only after layout has built them, which is why callers pump
    /// before searching.
    /// </summary>
    private static IEnumerable<DependencyObject> Children(DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Children(VisualTreeHelper.GetChild(root, i))) yield return child;
    }

    /// <summary>
    /// First throws when no element of type T has this automation id, so calls whose result is
    /// ignored serve as assertions that the control exists.
    /// </summary>
    private static T Find<T>(DependencyObject root, string id) where T : DependencyObject
        => Children(root).OfType<T>().First(child => AutomationProperties.GetAutomationId(child) == id);

    /// <summary>
    /// An empty action invoked at ApplicationIdle returns only after higher-priority queued work
    /// has run; UpdateLayout then forces any measure or arrange still pending.
    /// </summary>
    private static void Pump(Window window)
    {
        window.Dispatcher.Invoke(static () => { }, DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }

    /// <summary>
    /// Raises the routed Click event directly, so handlers run synchronously on the off-screen
    /// window without any input simulation.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new(Button.ClickEvent));

    /// <summary>
    /// The inspect callback is queued before open runs, so a modal ShowDialog inside open processes
    /// it in its nested loop. The callback finds the dialog, moves it off-screen, inspects it and
    /// closes it, letting open return. Exceptions are captured and rethrown after open returns, so
    /// they reach the caller of Nested rather than the dispatcher.
    /// </summary>
    private static void Nested(Window owner, Action open, Action<Window> inspect)
    {
        Exception? failure = null;
        var seen = false;
        owner.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            // LastOrDefault takes the most recently opened visible window owned by owner.
            var dialog = System.Windows.Application.Current.Windows.OfType<Window>().LastOrDefault(w => ReferenceEquals(w.Owner, owner) && w.IsVisible);
            try
            {
                if (dialog is null) throw new Exception("Expected dialog");
                dialog.Left = -20000;
                dialog.ShowInTaskbar = false;
                Pump(dialog);
                inspect(dialog);
                seen = true;
            }
            catch (Exception ex) { failure = ex; }
            finally { if (dialog?.IsVisible == true) dialog.Close(); }
        });
        // If open shows nothing modal, it returns before the queued callback runs, seen is still
        // false, and the "did not open" error follows.
        open();
        // Checked before seen, so an error raised by inspect is reported with its own message.
        if (failure is not null) throw failure;
        if (!seen) throw new Exception("Dialog did not open");
    }

    internal static void Run(Action<string, Action> check, string folder)
    {
        foreach (var language in new[] { "ar", "en" })
        {
            // persist: false keeps the language switch local to this process.
            L.SetLanguage(language, persist: false);
            // The random eight-character suffix gives each pass its own database file; the using
            // disposes the store when the language pass ends.
            using var store = Store.Create(Path.Combine(folder, $"customer-workflow-{language}-{Guid.NewGuid().ToString("N")[..8]}.db"), "Customer workflow fixture", "USD", "admin", "CustomerTest123");
            store.Login("admin", "CustomerTest123");
            var product = store.SaveProduct(0, "Service", "CUSTOMER-FLOW", "", "piece", 1000, 0m, true, "service");
            var customer = store.SaveContact(0, "Samir / سمير", "customer", "", 100_000);
            store.OpenShift(0);
            // Two sales to the same customer: the first totals 1 × 1000 = 1000 and the second 2 ×
            // 1000 = 2000.
            var first = store.PostDocument("sale", new[] { new CartLine(product, 1) }, [],
                contactId: customer);
            var second = store.PostDocument("sale", new[] { new CartLine(product, 2) }, [],
                contactId: customer);
            store.SaveUser(0, "promo", "Promotion cashier", "CustomerTest123", "cashier", true);
            // Looks up the new cashier's id by login name from the Users table, whose column names
            // are Arabic.
            var staff = (long)store.Users().Rows.Cast<DataRow>().Single(r => (string)r["المستخدم"] == "promo")["الرقم"];

            // A position far off-screen with no taskbar entry lets the window render and lay out
            // without appearing to the user.
            var main = new MainWindow(store)
            {
                Width = 1280, Height = 800, WindowState = WindowState.Normal, WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000, Top = -20000, ShowInTaskbar = false
            };
            main.Show();
            try
            {
                check($"{language}: customer list opens unpaid invoices and pays selected invoice without searching", () =>
                {
                    main.Contacts();
                    Pump(main);
                    Find<Button>(main, "ContactPayment");
                    // The payments window is opened directly for this customer; the button above
                    // is only checked for presence.
                    var dialog = main.ContactPaymentsWindow(customer);
                    dialog.Left = -20000;
                    dialog.ShowInTaskbar = false;
                    dialog.Show();
                    Pump(dialog);
                    try
                    {
                        var unpaid = Find<DataGrid>(dialog, "ContactUnpaidInvoices");
                        if (unpaid.Items.Count != 2) throw new Exception("Unpaid invoices missing");
                        // The pay button opens a modal payment dialog; entering 10 there is
                        // expected to settle exactly the first invoice, leaving the second at 2000
                        // and one row in the refreshed grid.
                        Nested(dialog, () => Click(Find<Button>(dialog, "PayContactInvoice")), payment =>
                        {
                            Find<AmountBox>(payment, "ReceivedUSD").Text = "10";
                            Click(Find<Button>(payment, "ConfirmPayment"));
                        });
                        Pump(dialog);
                        if (store.GetDocument(first).Outstanding != 0 || store.GetDocument(second).Outstanding != 2000 || unpaid.Items.Count != 1)
                            throw new Exception("Wrong invoice paid or list stale");
                    }
                    finally { dialog.Close(); }
                });

                check($"{language}: invoice search preserves source and date/time controls work at compact/wide sizes", () =>
                {
                    main.Invoices();
                    Pump(main);
                    var search = Find<TextBox>(main, "InvoiceSearch");
                    var grid = Find<DataGrid>(main, "InvoiceGrid");
                    // The source is captured so the check can require filtering in place rather
                    // than swapping ItemsSource.
                    var previousSource = grid.ItemsSource;
                    // Matches the Arabic part of the customer name, so both invoices should stay
                    // visible.
                    search.Text = "سمير";
                    Pump(main);
                    if (grid.Items.Count != 2 || !ReferenceEquals(previousSource, grid.ItemsSource))
                        throw new Exception("Name search flickers or lost rows");
                    search.Text = "absent";
                    Pump(main);
                    if (grid.Items.Count != 0) throw new Exception("Name filter not applied");
                    search.Clear();
                    Find<TextBox>(main, "InvoiceFromTime").Text = "00:00";
                    Find<TextBox>(main, "InvoiceToTime").Text = "23:59";
                    Click(Find<Button>(main, "ApplyInvoiceFilters"));
                    Pump(main);
                    // The grid is looked up again in case applying the filters rebuilt it.
                    if (Find<DataGrid>(main, "InvoiceGrid").Items.Count != 2)
                        throw new Exception("All-day time filter lost today's invoices");
                    // At both the wide and the compact size, the clock box must stay left-to-right
                    // and at least 60 units wide; a screenshot per size and language is saved for
                    // visual review.
                    foreach (var size in new[] { new Size(1280, 800), new Size(640, 480) })
                    {
                        main.Width = size.Width;
                        main.Height = size.Height;
                        Pump(main);
                        var time = Find<TextBox>(main, "InvoiceFromTime");
                        if (time.FlowDirection != FlowDirection.LeftToRight || time.ActualWidth < 60)
                            throw new Exception("Clock unreadable");
                        // At 96 DPI one device-independent unit maps to one pixel, so ActualWidth
                        // and ActualHeight size the bitmap directly.
                        var visual = new RenderTargetBitmap((int)main.ActualWidth, (int)main.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                        visual.Render(main);
                        var encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(visual));
                        using var output = File.Create(Path.Combine(folder, $"invoice-time-{language}-{size.Width}.png"));
                        encoder.Save(output);
                    }
                });

                check($"{language}: administrator assigns exact cashier discount through settings", () =>
                {
                    Nested(main, () => main.DiscountPermissionDialog(staff), dialog =>
                    {
                        Find<CheckBox>(dialog, "Field_enabled").IsChecked = true;
                        Find<AmountBox>(dialog, "Field_maximum").Text = "7.50";
                        Find<CheckBox>(dialog, "Field_exact").IsChecked = true;
                        Click(Find<Button>(dialog, "FormSave"));
                    });
                    var permission = store.GetSaleDiscountPermission(staff);
                    // 7.50 percent entered in the dialog is expected to be stored as 750 basis
                    // points.
                    if (permission.MaximumBps != 750 || !permission.Exact) throw new Exception("Permission not saved");
                });

                check($"{language}: administrator enables an exact flat discount and customer collection together", () =>
                {
                    Nested(main, () => main.DiscountPermissionDialog(staff), dialog =>
                    {
                        // Switches the limit to a flat amount; the entered 1 is expected to be
                        // stored as 100, with MaximumBps cleared to 0.
                        var mode = Find<ComboBox>(dialog, "Field_mode");
                        mode.SelectedItem = mode.Items.OfType<Choice>().Single(c => c.Value == "amount");
                        Find<AmountBox>(dialog, "Field_maximum").Text = "1";
                        Find<CheckBox>(dialog, "Field_collect").IsChecked = true;
                        // Pumped so the newly chosen mode's layout is in place before the
                        // screenshot is rendered.
                        Pump(dialog);
                        var chart = new RenderTargetBitmap((int)dialog.ActualWidth, (int)dialog.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                        chart.Render(dialog);
                        var chartEncoder = new PngBitmapEncoder();
                        chartEncoder.Frames.Add(BitmapFrame.Create(chart));
                        using var chartOutput = File.Create(Path.Combine(folder, $"cashier-permissions-{language}.png"));
                        chartEncoder.Save(chartOutput);
                        Click(Find<Button>(dialog, "FormSave"));
                    });
                    var permission = store.GetSaleDiscountPermission(staff);
                    // Exact is not touched in this dialog, so the check expects the value saved by
                    // the previous scenario to be kept.
                    if (permission.MaximumBps != 0 || permission.MaximumAmount != 100 || !permission.CollectCustomerPayments || !permission.Exact)
                        throw new Exception("Flat/collection policy not saved");
                });
                // The administrator window is finished before switching users; the outer finally
                // repeats this only if it is still visible.
                main.FinishSmoke();

                // Switches the store session to the cashier and opens that user's shift before the
                // cashier window is built.
                store.Login("promo", "CustomerTest123");
                store.OpenShift(0);
                var cashier = new MainWindow(store)
                {
                    Width = 1000, Height = 700, WindowState = WindowState.Normal,
                    Left = -20000, Top = -20000, ShowInTaskbar = false
                };
                cashier.Show();
                try
                {
                    check($"{language}: permitted cashier sees discount but not price override", () =>
                    {
                        cashier.Pos();
                        Pump(cashier);
                        Find<Button>(cashier, "CartDiscount");
                        Find<Button>(cashier, "Contacts");
                        // Absence must be proven, so Any is used instead of Find, which would
                        // throw.
                        if (Children(cashier).Any(c => AutomationProperties.GetAutomationId(c) == "CartPrice")) throw new Exception("Cashier price override exposed");
                    });
                    check($"{language}: revoked permission in an already-open POS shows a business validation error", () =>
                    {
                        store.Login("admin", "CustomerTest123");
                        // The administrator saves a replacement permission for the cashier while
                        // the cashier's POS stays open.
                        store.SaveSaleDiscountPermission(new SaleDiscountPermission(staff, 0, null, null, false, 0, true));
                        store.Login("promo", "CustomerTest123");
                        try
                        {
                            // Reflection wraps anything the private Discount method throws in
                            // TargetInvocationException; the filter accepts only a
                            // BusinessException inside it.
                            typeof(MainWindow).GetMethod("Discount", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(cashier, null);
                            // Thrown when Discount succeeds; it is not a
                            // TargetInvocationException, so it escapes the catch and fails the
                            // check.
                            throw new Exception("Expected revoked promotion denial");
                        }
                        catch (System.Reflection.TargetInvocationException exception) when (exception.InnerException is BusinessException)
                        {
                        }
                    });
                }
                finally { cashier.FinishSmoke(); }
            }
            finally { if (main.IsVisible) main.FinishSmoke(); }
        }
        // The last pass leaves English active, so Arabic is restored once the loop ends.
        L.SetLanguage("ar", persist: false);
    }
}
