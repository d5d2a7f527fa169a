/*
 * Drives the checkout payment window offscreen against real store databases and reports each
 * scenario through the caller's Check callback. Run creates a fresh LBP store, logs in, sets the
 * dollar rate, opens a shift and saves one service product. It then shows an offscreen MainWindow
 * that owns every PaymentWindow. Each scenario gives its PaymentWindow a callback that records
 * either the posted document id or the raw payment list. Drive shows the window modally and runs
 * the UI steps once it is idle, and controls are found by automation id through a walk of the
 * visual tree.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Bravivia.Core;

namespace Bravivia.Desktop;
internal static class PaymentSmoke {
    /// <summary>
    /// Depth-first, pre-order walk that yields the root, then every descendant. It sees only the
    /// visual tree, so content inside a collapsed expander must be expanded and laid out before it
    /// can be found.
    /// </summary>
    static IEnumerable<DependencyObject> Children(DependencyObject root) { yield return root; for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) foreach (var c in Children(VisualTreeHelper.GetChild(root, i))) yield return c; }
    /// <summary>
    /// First throws when no element of type T carries the id, so a renamed automation id fails the
    /// scenario instead of being silently skipped.
    /// </summary>
    static T Find<T>(Window w, string id) where T : DependencyObject => Children(w).OfType<T>().First(c => AutomationProperties.GetAutomationId(c) == id);
    /// <summary>
    /// UpdateLayout after the event applies the handler's binding and visual changes before the
    /// next lookup reads them.
    /// </summary>
    static void Click(Window w, string id) { Find<Button>(w, id).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); w.UpdateLayout(); }
    /// <summary>
    /// The action is queued at ApplicationIdle after Loaded so templates and bindings exist.
    /// ShowDialog blocks until the window closes. On success the action must close the window
    /// itself, here by confirming. On failure the exception is stored, the window is closed so
    /// ShowDialog returns, and the exception is rethrown on the caller's side.
    /// </summary>
    static void Drive(Window w, Action action) { w.WindowStartupLocation = WindowStartupLocation.Manual; w.Left = -20000; w.Top = -20000; w.ShowInTaskbar = false; Exception error = null; w.Loaded += (_, _) => w.Dispatcher.BeginInvoke(() => { try { w.UpdateLayout(); action(); } catch (Exception ex) { error = ex; w.Close(); } }, DispatcherPriority.ApplicationIdle); w.ShowDialog(); if (error != null) throw error; }
    /// <summary>
    /// Writes the rendered window as a 96 DPI PNG named after the step into the given folder.
    /// </summary>
    static void Render(Window w, string folder, string name) { w.UpdateLayout(); var b = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32); b.Render(w); var p = new PngBitmapEncoder(); p.Frames.Add(BitmapFrame.Create(b)); using var f = File.Create(Path.Combine(folder, name + ".png")); p.Save(f); }

    public static void Run(Action<string, Action> Check, string folder) {
        // A GUID in the file name gives each run its own database.
        using var store = Store.Create(Path.Combine(folder, "simple-payment-" + Guid.NewGuid() + ".db"), "الدفع المبسط", "LBP", "admin", "PaymentSmoke123");
        store.Login("admin", "PaymentSmoke123");
        // At 89500 LBP per dollar, the product price of 44750 is exactly 0.50 USD.
        store.SetDollarRate(89500);
        store.OpenShift(0);
        long product = store.SaveProduct(0, "خدمة", "PAY", "خدمات", "ساعة", 44750, 0, true, "service");
        var owner = new MainWindow(store) { WindowState = WindowState.Normal, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
        owner.Show(); owner.UpdateLayout();
        Check("Simple LBP checkout replaces untouched default with dollars, accepts both receipts and returns selected USD change", () => {
            long id = 0;
            var pay = new PaymentWindow(owner, store, 44750, "الدفع", null, (ps, _) => id = store.PostDocument("sale", new[] { new CartLine(product, 1) }, ps), _ => true);
            Drive(pay, () => {
                var usd = Find<AmountBox>(pay, "ReceivedUSD"); var lbp = Find<AmountBox>(pay, "ReceivedLBP");
                // Expected defaults: LBP is prefilled with the full amount due, USD is empty and
                // the details are collapsed.
                if (Money.Parse(lbp.Text) != 44750 || usd.Text.Length != 0 || Find<Expander>(pay, "PaymentDetails").IsExpanded) throw new("Wrong checkout defaults");
                // One dollar alone already covers 44750, so the untouched LBP default must be
                // cleared rather than added.
                usd.Text = "1"; if (lbp.Text.Length != 0) throw new("Untouched default was counted twice");
                lbp.Text = "44,750";
                // 1 USD plus 44750 LBP is 134250 LBP received, which leaves 89500 LBP of change,
                // offered as 1.00 USD or 89,500 LBP.
                if (usd.Text != "1" || !Find<TextBlock>(pay, "ChangeUSD").Text.Contains("1.00 USD") || !Find<TextBlock>(pay, "ChangeLBP").Text.Contains("89,500 LBP")) throw new("Mixed change alternatives wrong");
                Find<RadioButton>(pay, "ReturnUSD").IsChecked = true; if (!Find<TextBlock>(pay, "PaymentChangePreview").Text.Contains("1.00 USD")) throw new("Selected change not clear");
                Render(pay, folder, "65-simple-dual-cash"); Click(pay, "ConfirmPayment");
            });
            var paid = store.DocumentPayments(id);
            // Three rows are expected, with the USD change row third. Zero refunds shows that
            // change is not booked as a refund.
            if (store.GetDocument(id).Paid != 44750 || paid.Rows.Count != 3 || (string)paid.Rows[2]["العملة"] != "USD" || store.BusinessDashboard(Store.Today, Store.Today).Refunds != 0) throw new("Mixed cash posting incorrect");
        });

        Check("Simple USD checkout preserves deliberate dollar cash plus LBP cash and returns LBP change without Add Payment", () => {
            using var usdStore = Store.Create(Path.Combine(folder, "simple-usd-" + Guid.NewGuid() + ".db"), "دولار", "USD", "admin", "PaymentSmoke123");
            usdStore.Login("admin", "PaymentSmoke123"); usdStore.SetDollarRate(89500); usdStore.OpenShift(0); long p = usdStore.SaveProduct(0, "خدمة", "PAYUSD", "", "ساعة", 1000, 0, true, "service"); long id = 0;
            var pay = new PaymentWindow(owner, usdStore, 1000, "الدفع", null, (ps, _) => id = usdStore.PostDocument("sale", new[] { new CartLine(p, 1) }, ps), _ => true);
            // 5 USD plus 895000 LBP (10 USD) is 15 USD received. That gives 5 USD of change, which
            // is 447,500 LBP at the rate.
            Drive(pay, () => { var usd = Find<AmountBox>(pay, "ReceivedUSD"); if (Money.Parse(usd.Text) != 10) throw new("USD base not prefilled"); usd.Text = "5"; Find<AmountBox>(pay, "ReceivedLBP").Text = "895000"; if (usd.Text != "5") throw new("Deliberate cash cleared"); Find<RadioButton>(pay, "ReturnLBP").IsChecked = true; if (!Find<TextBlock>(pay, "PaymentChangePreview").Text.Contains("447,500 LBP")) throw new("Wrong LBP change"); Click(pay, "ConfirmPayment"); });
            if (usdStore.GetDocument(id).Paid != 1000 || usdStore.DocumentPayments(id).Rows.Count != 3) throw new("Mixed USD base did not close exactly");
        });

        Check("Mixed partial checkout reveals customer selection and requires review before posting partial status", () => {
            long customer = store.SaveContact(0, "عميل الآجل", "customer", "", 100000);
            long id = 0;
            var pay = new PaymentWindow(owner, store, 44750, "الدفع", store.Contacts("customer"), (ps, contact) => id = store.PostDocument("sale", new[] { new CartLine(product, 1) }, ps, contact), _ => true);
            Drive(pay, () => {
                // 8950 LBP plus 0.10 USD (8950 LBP) pays 17900 of 44750, leaving 26850
                // outstanding.
                Find<AmountBox>(pay, "ReceivedLBP").Text = "8950"; Find<AmountBox>(pay, "ReceivedUSD").Text = "0.10";
                // The first confirm must not post; it has to open the details so a customer can be
                // chosen for the unpaid rest.
                Click(pay, "ConfirmPayment"); if (id != 0 || !Find<Expander>(pay, "PaymentDetails").IsExpanded) throw new("Partial customer prompt missing");
                var contact = Find<ComboBox>(pay, "PaymentContact"); contact.SelectedItem = contact.Items.OfType<Choice>().Single(c => c.Value == customer.ToString());
                // The second confirm only shows the partial-payment warning; the third one posts.
                Click(pay, "ConfirmPayment"); if (id != 0 || !Find<TextBlock>(pay, "PaymentWarning").Text.Contains("جزئي")) throw new("Partial review missing");
                Click(pay, "ConfirmPayment");
            });
            if (store.GetDocument(id).Paid != 17900 || store.GetDocument(id).Outstanding != 26850) throw new("Partial receipts lost");
        });

        Check("Removing a mixed payment removes its change too; invalid amounts and imprecise USD change cannot be confirmed", () => {
            IReadOnlyList<Payment> result = null;
            // Due is 44751, so 1 USD leaves 44749 LBP of change. That is not a whole number of
            // cents in USD, so ReturnUSD must be disabled and LBP chosen.
            var pay = new PaymentWindow(owner, store, 44751, "الدفع", null, (ps, _) => result = ps, _ => true);
            Drive(pay, () => {
                var usd = Find<AmountBox>(pay, "ReceivedUSD"); usd.Text = "1";
                if (Find<RadioButton>(pay, "ReturnUSD").IsEnabled || !Find<RadioButton>(pay, "ReturnLBP").IsChecked!.Value || !Find<TextBlock>(pay, "ChangeLBP").Text.Contains("44,749 LBP")) throw new("Inexact change not guarded");
                // Expanding and laying out the details makes AddPayment reachable by the tree
                // walk.
                Find<Expander>(pay, "PaymentDetails").IsExpanded = true; pay.UpdateLayout(); Click(pay, "AddPayment");
                // AddPayment moves the current entries into the pending list as one batch and
                // clears the inputs.
                var pending = Children(pay).OfType<ListBox>().Single(); if (((CollectionView)pending.Items).Count != 1 || usd.Text.Length != 0) throw new("Mixed batch not recorded");
                pending.SelectedIndex = 0; Click(pay, "DeletePayment"); if (((CollectionView)pending.Items).Count != 0) throw new("Batch delete failed");
                // Negative and sub-cent amounts must disable the confirm button.
                usd.Text = "-1"; if (Find<Button>(pay, "ConfirmPayment").IsEnabled) throw new("Negative allowed");
                usd.Text = "0.001"; if (Find<Button>(pay, "ConfirmPayment").IsEnabled) throw new("Fractional cents allowed");
                usd.Text = "1"; Click(pay, "ConfirmPayment");
            });
            // Only the final 1 USD receipt and its 44749 LBP change may remain. The deleted batch
            // and its change must be gone.
            if (result == null || result.Count != 2 || result.Single(p => p.IsChange).Amount != 44749) throw new("Removed receipts or change persisted");
        });
        owner.FinishSmoke();
    }
}
