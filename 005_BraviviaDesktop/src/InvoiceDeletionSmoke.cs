/*
 * Runs an end-to-end UI smoke test of invoice deletion against a throwaway database. It seeds one
 * sale, opens the main window off-screen on the invoice list, and drives the deletion dialog
 * through three ordered checks passed to the supplied Check callback. Each dialog check queues an
 * idle-priority callback on the window's dispatcher before it triggers the toolbar command, so the
 * callback can operate the dialog while the command is still running. Any failure is reported back
 * once the command returns. The checks share one store and one window: the second expects the
 * invoice the first left in place, and the third expects the empty sale list the second produced.
 */
namespace Bravivia.Desktop;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravivia.Core;

internal static class InvoiceDeletionSmoke
{
    /// <summary>
    /// Yields root first and then every visual descendant, depth-first in child order, by recursing
    /// through VisualTreeHelper. Only elements already in the visual tree are reached, which is why
    /// callers run UpdateLayout before searching.
    /// </summary>
    private static IEnumerable<DependencyObject> Children(DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Children(VisualTreeHelper.GetChild(root, i)))
                yield return child;
    }

    /// <summary>
    /// Returns the first element of type T in that traversal whose automation id equals id. First
    /// throws InvalidOperationException when nothing matches, which fails the surrounding check.
    /// </summary>
    private static T Find<T>(DependencyObject root, string id)
        where T : DependencyObject
        => Children(root).OfType<T>().First(control =>
            AutomationProperties.GetAutomationId(control) == id);

    /// <summary>
    /// Raises the routed Click event directly on the button, so its Click handlers run
    /// synchronously without any mouse or keyboard input.
    /// </summary>
    private static void Click(Button button)
        => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    public static void Run(Action<string, Action> Check, string folder)
    {
        // A new GUID in the file name gives each run its own database file in the output folder.
        var path = Path.Combine(folder, "invoice-deletion-" + Guid.NewGuid() + ".db");
        using var store = Store.Create(path, "اختبار حذف الفواتير", "LBP", "admin", "DeleteSmoke123");
        store.Login("admin", "DeleteSmoke123", false);
        store.SetDollarRate(89500);
        // No stock is added before the sale, so negative stock is enabled to let it post.
        store.SetAllowNegativeStock(true);
        store.OpenShift(0);
        var product = store.SaveProduct(0, "قهوة", "DELETE-UI", "مشروبات", "قطعة", 89500, 0);
        var customer = store.SaveContact(0, "عميل تجربة", "customer", "", 1000000);
        // This single sale of two units, with a payment at the same 89500 rate set above, is the
        // invoice every check works on. Its id is kept so the store can be queried directly.
        var invoice = store.PostDocument("sale", new[] { new CartLine(product, 2) },
            new[] { new Payment("cash", 1, "USD", 89500) }, customer);
        // Coordinates of -20000 and no taskbar entry keep the window off every screen while still
        // letting it lay out and render.
        var main = new MainWindow(store)
        {
            WindowState = WindowState.Normal,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -20000, Top = -20000, ShowInTaskbar = false
        };
        main.Show();
        // Shows the invoice list and forces a layout pass so InvoiceGrid and its rows exist in the
        // visual tree before the checks search it.
        main.Invoices();
        main.UpdateLayout();

        Check("Invoice delete button opens RTL review, rejects wrong password inline and Cancel preserves invoice", () =>
        {
            // Index 0 is the only invoice seeded above.
            Find<DataGrid>(main, "InvoiceGrid").SelectedIndex = 0;
            Exception? error = null;
            // Queued at ApplicationIdle before the toolbar command is invoked, so it runs the next
            // time the dispatcher is idle. The check relies on the deletion dialog being open at
            // that moment. Single fails if no dialog, or more than one, is open.
            var pending = main.Dispatcher.BeginInvoke(() =>
            {
                var dialog = Application.Current.Windows.OfType<InvoiceDeletionWindow>().Single();
                dialog.Left = -20000;
                dialog.Top = -20000;
                dialog.ShowInTaskbar = false;
                try
                {
                    if (dialog.FlowDirection != FlowDirection.RightToLeft)
                        throw new Exception("Delete dialog is not RTL");
                    // The dialog must not offer a reveal checkbox, and no text may mention the
                    // year, the month, a yyyy pattern or today's deletion password itself.
                    if (Children(dialog).OfType<CheckBox>().Any() ||
                        Children(dialog).OfType<TextBlock>().Any(t =>
                            t.Text.Contains("السنة") || t.Text.Contains("الشهر") ||
                            t.Text.Contains("yyyy") ||
                            t.Text.Contains(Store.InvoiceDeletionPassword(DateOnly.FromDateTime(DateTime.Today)))))
                        throw new Exception("Secret hint or reveal control present");
                    Find<TextBox>(dialog, "DeletionReason").Text = "فاتورة خاطئة";
                    Find<PasswordBox>(dialog, "DeletionPassword").Password = "wrong";
                    Click(Find<Button>(dialog, "ConfirmInvoiceDeletion"));
                    // A wrong password must leave the dialog open, show the exact inline message
                    // and keep the invoice's DeletedAt null.
                    if (!dialog.IsVisible ||
                        Find<TextBlock>(dialog, "DeletionError").Text != "كلمة مرور الحذف غير صحيحة." ||
                        store.GetDocument(invoice).DeletedAt is not null)
                        throw new Exception("Wrong password changed invoice or did not explain the error");
                    dialog.UpdateLayout();
                    // Renders the dialog at 96 DPI to a PNG in the output folder, sized from its
                    // laid-out ActualWidth and ActualHeight, so the review screen can be inspected
                    // after the run.
                    var target = new RenderTargetBitmap((int)dialog.ActualWidth, (int)dialog.ActualHeight,
                        96, 96, PixelFormats.Pbgra32);
                    target.Render(dialog);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(target));
                    using (var file = File.Create(Path.Combine(folder, "59-invoice-delete-review.png")))
                        encoder.Save(file);
                    Click(Find<Button>(dialog, "CancelInvoiceDeletion"));
                }
                catch (Exception ex)
                {
                    // The exception is kept and the dialog is closed so control returns from the
                    // command; the exception is rethrown below on the check's side.
                    error = ex;
                    dialog.Close();
                }
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            ToolbarMenuSmoke.Invoke(main, "DeleteInvoice");
            // A callback still pending when the command returns means no dialog was there to
            // handle. It is aborted so it cannot run later against another check's dialog.
            if (pending.Status != System.Windows.Threading.DispatcherOperationStatus.Completed)
            {
                pending.Abort();
                throw new Exception("Delete dialog did not open");
            }
            if (error is not null) throw error;
            // Sale documents dated from the earliest date up to today must still number exactly
            // one after Cancel.
            if (store.Documents("sale", "0001-01-01", Store.Today).Rows.Count != 1)
                throw new Exception("Cancel removed the invoice");
        });

        Check("Private password permanently deletes the invoice without any return, history row or report amount", () =>
        {
            Find<DataGrid>(main, "InvoiceGrid").SelectedIndex = 0;
            Exception? error = null;
            var pending = main.Dispatcher.BeginInvoke(() =>
            {
                var dialog = Application.Current.Windows.OfType<InvoiceDeletionWindow>().Single();
                dialog.Left = -20000;
                dialog.Top = -20000;
                dialog.ShowInTaskbar = false;
                try
                {
                    Find<TextBox>(dialog, "DeletionReason").Text = "فاتورة خاطئة";
                    // The correct password is derived from today's date through the store. It is
                    // the same value the first check ensures is never displayed.
                    Find<PasswordBox>(dialog, "DeletionPassword").Password =
                        Store.InvoiceDeletionPassword(DateOnly.FromDateTime(DateTime.Today));
                    Click(Find<Button>(dialog, "ConfirmInvoiceDeletion"));
                    // A successful DeleteDocument sets DialogResult, which closes the dialog, so a
                    // dialog that is still visible means the deletion was refused.
                    if (dialog.IsVisible)
                        throw new Exception("Correct password did not complete deletion");
                }
                catch (Exception ex)
                {
                    error = ex;
                    dialog.Close();
                }
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            ToolbarMenuSmoke.Invoke(main, "DeleteInvoice");
            if (pending.Status != System.Windows.Threading.DispatcherOperationStatus.Completed)
            {
                pending.Abort();
                throw new Exception("Delete dialog did not open");
            }
            if (error is not null) throw error;
            main.UpdateLayout();
            // Deletion is permanent: the active list must be empty and no toggle for a
            // deleted-invoices view may exist.
            if (Find<DataGrid>(main, "InvoiceGrid").Items.Count != 0)
                throw new Exception("Deleted invoice remains in active list");
            if (Children(main).OfType<Button>().Any(b =>
                AutomationProperties.GetAutomationId(b) == "ToggleDeletedInvoices"))
                throw new Exception("Deleted invoice history remains");
            // GetDocument must throw BusinessException for the removed id. The plain Exception
            // thrown when it returns normally is not caught here and fails the check.
            try { store.GetDocument(invoice); throw new Exception("Invoice still exists"); }
            catch (BusinessException) { }
            // Today's revenue, returns, refunds and invoice count must all be zero, as if the sale
            // never happened.
            var dashboard = store.BusinessDashboard(Store.Today, Store.Today, "quantity");
            if (dashboard.Revenue != 0 || dashboard.Returns != 0 || dashboard.Refunds != 0 || dashboard.Invoices != 0)
                throw new Exception("Deletion appears in reports");
            // Every reconciliation row's difference column, read as a long, must be zero.
            foreach (System.Data.DataRow row in store.Reconciliation().Rows)
                if ((long)row["الفرق"] != 0) throw new Exception("Deletion reconciliation failure");
        });

        Check("Settings exposes a working POS sound test without creating cart or accounting entries", () =>
        {
            main.OpenSettingsSection("help");
            main.UpdateLayout();
            // The counter is read before the click so that exactly one new sound request is
            // expected. The sale count staying at zero shows the test added no invoice after the
            // deletion above.
            var previous = CashSound.RequestCount;
            Click(Find<Button>(main, "TestCashSound"));
            if (CashSound.RequestCount != previous + 1 ||
                store.Documents("sale", "0001-01-01", Store.Today).Rows.Count != 0)
                throw new Exception("Sound test failed or created an invoice");
        });
        main.FinishSmoke();
    }
}
