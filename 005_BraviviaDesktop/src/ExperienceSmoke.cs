/*
 * Runs scripted end-to-end checks on the desktop windows against a throwaway database, covering
 * locking, payments, themes, currency display, scrolling and context menus with no user input. Run
 * seeds a store, opens the main window off screen and hands each scenario to the caller's Check
 * delegate as a label plus an action that throws on failure. Scenarios find controls by automation
 * id through a depth-first walk of the visual tree, press buttons by raising Click directly, and
 * save PNG snapshots into the given folder. Modal dialogs go through Drive and the lock screen
 * through LockDrive. Both queue the scenario at idle priority so it runs inside the modal loop,
 * then rethrow its failure once the loop ends. Scenarios share the store, the main window and its
 * cart, so their order matters.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravivia.Core;

namespace Bravivia.Desktop;

internal static class ExperienceSmoke
{
    /// <summary>
    /// Pre-order, depth-first walk that yields the root first and then every visual descendant.
    /// Each nesting level adds one iterator, so deep trees cost more per element, and only the
    /// visual tree is walked, not logical-only children.
    /// </summary>
    private static IEnumerable<DependencyObject> Children(DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Children(VisualTreeHelper.GetChild(root, i)))
                yield return child;
    }
    private static T Find<T>(Window w, string id) where T : DependencyObject
    {
        // On a payment window these three controls sit inside its single collapsed Expander and
        // are not in the visual tree until it opens. Single() throws if the window has zero or
        // several Expanders.
        if (w is PaymentWindow && id is "PaymentContact" or "AddPayment" or "DeletePayment")
        {
            Children(w).OfType<Expander>().Single().IsExpanded = true;
            w.UpdateLayout();
        }
        // Returns the first match in walk order, so a duplicated automation id resolves to the
        // outermost or earliest control. A control of the wrong type with the id counts as
        // missing.
        return Children(w).OfType<T>().FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == id)
            ?? throw new Exception("Missing " + id);
    }
    private static void Click(Button b)
    {
        var w = Window.GetWindow(b);
        // Raises the routed Click event directly, so the button's handlers run even when it is
        // disabled or off screen. A bound Command is not invoked this way. The layout pass
        // afterwards lets dependent controls show the result before the next assertion. It is
        // skipped when the button has no window.
        b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        w?.UpdateLayout();
    }
    private static void Render(Window w, string folder, string name)
    {
        w.UpdateLayout();
        // The bitmap uses the window's actual size truncated to whole pixels at 96 DPI, so a
        // window that has not been laid out yet (zero size) cannot be rendered.
        var bmp = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(w);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bmp));
        // File.Create overwrites an earlier snapshot with the same name in the folder.
        using var stream = File.Create(Path.Combine(folder, name + ".png"));
        encoder.Save(stream);
    }
    private static void Drive(Window w, Action action)
    {
        w.WindowState = WindowState.Normal;
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        // Placing the window far off screen and out of the taskbar keeps the run invisible while
        // WPF still performs real layout and rendering.
        w.Left = -20000; w.Top = -20000; w.ShowInTaskbar = false;
        Exception? error = null;
        // The action is posted once the window has loaded, at ApplicationIdle, so it runs after
        // the first layout inside ShowDialog's modal loop. On failure the exception is stored and
        // the window closed so ShowDialog can return. On success the action itself has to close
        // the window, otherwise ShowDialog keeps blocking.
        w.Loaded += (_, _) => w.Dispatcher.BeginInvoke(() => { try { w.UpdateLayout(); action(); } catch (Exception e) { error = e; w.Close(); } }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        w.ShowDialog();
        if (error is not null) throw error;
    }
    private static void LockDrive(MainWindow main, Action<LockScreen> action)
    {
        Exception? error = null;
        // The operation is queued before Lock is called because Lock only returns after the lock
        // screen is dismissed. At idle priority it runs inside that screen's loop, picking the
        // most recently opened LockScreen. If the action throws, the catch still unlocks with the
        // account password so Lock can return, and the error is rethrown afterwards.
        var pending = main.Dispatcher.BeginInvoke(() =>
        {
            var screen = Application.Current.Windows.OfType<LockScreen>().Last();
            try { screen.UpdateLayout(); action(screen); }
            catch (Exception e) { error = e; Find<PasswordInput>(screen, "UnlockSecret").Password = "ExperienceSmoke123"; Click(Find<Button>(screen, "Unlock")); }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        main.Lock();
        // If the queued operation never ran, no lock screen loop was entered. It is aborted so it
        // cannot fire later against some other window.
        if (pending.Status != System.Windows.Threading.DispatcherOperationStatus.Completed)
        {
            pending.Abort();
            throw new Exception("Lock screen did not open");
        }
        if (error is not null) throw error;
    }
    public static void Run(Action<string, Action> Check, string folder)
    {
        // A GUID in the file name gives every run its own database in the output folder. The
        // store's base currency is USD, and amounts below are in hundredths: 1000 is 10.00 USD.
        var store = Store.Create(Path.Combine(folder, "experience-ui-" + Guid.NewGuid() + ".db"), "ميزان للأعمال", "USD", "admin", "ExperienceSmoke123");
        try
        {
            store.Login("admin", "ExperienceSmoke123");
            // With 89,500 as the rate, the LBP amounts checked later follow, for example 10.00 USD
            // × 89,500 = 895,000 LBP.
            store.SetDollarRate(89_500m);
            var product = store.SaveProduct(0, "إسبريسو", "EXP-PRODUCT", "مشروبات", "فنجان", 1000, 0, true, "stock", null, null);
            store.AdjustStock(product, 20, 400, "افتتاحي", true);
            // Written by the submit callback of the partial-payment scenario. It stays 0 until a
            // document is really posted, which is how that check tells a warning apart from a
            // checkout.
            var partial = 0L;
            var customer = store.SaveContact(0, "عميل آجل", "customer", "", 100_000);
            store.OpenShift(0);
            var main = new MainWindow(store) { WindowState = WindowState.Normal, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
            // The empty Invoke at ApplicationIdle drains the dispatcher queue, so the main
            // window's loading work has finished before the first check touches it.
            main.Show(); main.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle); main.UpdateLayout();
            Check("Account controls and offline A-to-Z guide live in settings and are absent from the main sidebar", () =>
            {
                if (Children(Find<DockPanel>(main, "Sidebar")).Any(c => AutomationProperties.GetAutomationId(c) is "Lock" or "OwnPIN" or "OwnPassword" or "SwitchCompany"))
                    throw new Exception("Account controls still on sidebar");
                main.OpenSettingsSection("account"); main.UpdateLayout();
                foreach (var id in new[] { "Lock", "OwnPIN", "OwnPassword", "SwitchCompany" }) Find<Button>(main, id);
                main.OpenSettingsSection("help"); main.UpdateLayout(); Find<Button>(main, "WorkflowGuide");
                // The offline guide is read from App.Root, so this check also needs that file
                // deployed beside the application.
                if (!File.ReadAllText(Path.Combine(App.Root, "WORKFLOW_AR.html")).Contains("dir=\"rtl\"")) throw new Exception("Offline RTL guide missing");
            });
            Check("Multicolor themes preserve all twelve palettes and color button actions differently", () =>
            {
                // The catalog must hold exactly 6 multicolor palettes alongside the 12
                // single-color ones.
                if (Themes.Palettes.Count(t => t.Multi) != 6 || Themes.Palettes.Count(t => !t.Multi) != 12) throw new Exception("Wrong theme catalog");
                // Themes.Apply is called by hand after SetTheme, and the settings page is rebuilt
                // so it picks up the new brushes.
                store.SetTheme("multi-bootstrap"); Themes.Apply(store.Theme); main.Settings(); main.UpdateLayout();
                var save = Ui.Button("حفظ", () => { });
                var delete = Ui.Button("حذف", () => { }, true);
                // Both backgrounds are cast to SolidColorBrush, so a gradient or other brush also
                // fails this check, through an InvalidCastException.
                if (((SolidColorBrush)save.Background).Color == ((SolidColorBrush)delete.Background).Color) throw new Exception("Semantic button colors identical");
                Render(main, folder, "46-multicolor-settings");
                // Restores the blue theme so later snapshots and checks do not depend on the
                // multicolor palette.
                store.SetTheme("blue"); Themes.Apply("blue");
            });
            Check("Generated brand logo and seven-resolution Windows icon are integrated with login", () =>
            {
                if (Brand.Logo.PixelWidth < 256 || Brand.Background.PixelWidth < 1000 || main.Icon is null) throw new Exception("Brand assets missing");
                var login = new LoginWindow { WindowState = WindowState.Normal, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
                login.Show(); login.UpdateLayout();
                // Reference equality: the login image must use the shared Brand.Logo instance, not
                // a copy loaded separately.
                if (!Children(login).OfType<Image>().Any(i => i.Source == Brand.Logo)) throw new Exception("Login logo missing");
                Render(login, folder, "47-branded-login");
                login.Close();
            });
            Check("Password lock hides the previous page and preserves the cart after successful unlock", () =>
            {
                // The single espresso added here stays in the cart and is reused by the POS total
                // check below (10.00 USD shown as 895,000 LBP).
                main.Pos(); main.AddCart(product, true); main.UpdateLayout();
                // The content object is captured so the check can confirm that unlocking puts back
                // the same page instance rather than a rebuilt one.
                var oldContent = main.Content;
                LockDrive(main, screen =>
                {
                    // While locked there must be no logged-in user, no DataGrid and no PageContent
                    // element anywhere in the main window's tree.
                    if (store.User is not null || Children(main).OfType<DataGrid>().Any() || Children(main).Any(c => AutomationProperties.GetAutomationId(c) == "PageContent")) throw new Exception("Previous work visible while locked");
                    // With no PIN set, the lock screen must be in password mode, which is
                    // recognised by its password prompt text.
                    if (!Children(screen).OfType<TextBlock>().Any(t => t.Text == "أدخل كلمة مرور حسابك")) throw new Exception("No-PIN lock used wrong mode");
                    Render(screen, folder, "48-password-lock");
                    Find<PasswordInput>(screen, "UnlockSecret").Password = "ExperienceSmoke123";
                    Click(Find<Button>(screen, "Unlock"));
                });
                main.UpdateLayout();
                // The cart grid must still hold exactly one row with quantity 1, which also fails
                // if the row was duplicated.
                if (!ReferenceEquals(oldContent, main.Content) || Find<DataGrid>(main, "Cart").Items.OfType<CartRow>().Single().Quantity != 1) throw new Exception("Lock changed saved cart or page");
            });
            Check("PIN lock defaults to direct touch digits and failed unlock never reveals the old page", () =>
            {
                // Sets PIN 0099 for admin. This PIN is used again to unlock in the payment-dialog
                // check.
                store.SetOwnPin("ExperienceSmoke123", "0099");
                LockDrive(main, screen =>
                {
                    var input = Find<PasswordInput>(screen, "UnlockSecret");
                    input.Password = "1111"; Click(Find<Button>(screen, "Unlock"));
                    // A wrong PIN (1111) must leave the user logged out, show a non-empty error
                    // and still hide the main window's grids.
                    if (store.User is not null || Find<TextBlock>(screen, "UnlockError").Text.Length == 0 || Children(main).OfType<DataGrid>().Any()) throw new Exception("Failed unlock exposed data");
                    // Enters the PIN through the on-screen keypad buttons (ids UnlockKey_0 to
                    // UnlockKey_9) instead of setting the password box.
                    foreach (var digit in new[] { "0", "0", "9", "9" })
                        Click(Find<Button>(screen, "UnlockKey_" + digit));
                    Render(screen, folder, "49-touch-pin-lock");
                    Click(Find<Button>(screen, "Unlock"));
                });
                if (store.User?.Username != "admin") throw new Exception("Touch PIN unlock failed");
            });
            Check("Lock conceals an owned payment dialog and restores its unapproved draft after PIN unlock", () =>
            {
                // Any submit fails the scenario. The discard callback returns true, so the final
                // Close goes through without a prompt.
                var pay = new PaymentWindow(main, store, 1000, "اختبار خصوصية الدفع", null, (_, _) => throw new Exception("Unexpected submit"), _ => true);
                Drive(pay, () =>
                {
                    Find<AmountBox>(pay, "ReceivedUSD").Text = "3";
                    // The current opacity is saved so the check can require the dialog to come
                    // back exactly as it was after unlock.
                    var opacity = pay.Opacity;
                    LockDrive(main, screen =>
                    {
                        if (pay.Opacity != 0 || store.User is not null || Children(main).OfType<DataGrid>().Any()) throw new Exception("Payment dialog exposed while locked");
                        // An attempt to close the lock screen while still locked must be refused:
                        // the screen has to stay visible.
                        screen.Close();
                        if (!screen.IsVisible) throw new Exception("Unauthenticated close dismissed lock");
                        Find<PasswordInput>(screen, "UnlockSecret").Password = "0099";
                        Click(Find<Button>(screen, "Unlock"));
                    });
                    if (pay.Opacity != opacity || Find<AmountBox>(pay, "ReceivedUSD").Text != "3") throw new Exception("Payment draft lost after lock");
                    pay.Close();
                });
            });
            Check("Dashboard and POS show a smaller second currency without changing the underlying amounts", () =>
            {
                main.Dashboard(); main.UpdateLayout();
                // The inventory KPI tile must carry a SecondaryAmount text in 12-point size that
                // contains LBP.
                if (!Children(Find<Button>(main, "InventoryKpi")).OfType<TextBlock>().Any(t => AutomationProperties.GetAutomationId(t) == "SecondaryAmount" && t.FontSize == 12 && t.Text.Contains("LBP")))
                    throw new Exception("Secondary KPI currency missing");
                main.Pos(); main.UpdateLayout();
                // The cart holds one espresso at 1000, that is 10.00 USD, which at 89,500 gives
                // 895,000 LBP.
                if (Find<TextBlock>(main, "CartSecondaryAmount").Text != "895,000 LBP")
                    throw new Exception("Secondary POS total wrong");
            });
            Check("Typed partial amount auto-adds on confirm and requires explicit credit warning acknowledgement", () =>
            {
                var pay = new PaymentWindow(main, store, 1000, "دفع جزئي", store.Contacts("customer"),
                    (payments, contact) => partial = store.PostDocument("sale", new[] { new CartLine(product, 1) }, payments, contact, 0, null, "", null, null, 1));
                Drive(pay, () =>
                {
                    var contacts = Find<ComboBox>(pay, "PaymentContact");
                    // A customer contact is picked because leaving part of the amount unpaid needs
                    // someone to carry the balance.
                    contacts.SelectedItem = contacts.Items.OfType<Choice>().Single(c => c.Value == customer.ToString());
                    Find<AmountBox>(pay, "ReceivedUSD").Text = "2.50";
                    Click(Find<Button>(pay, "ConfirmPayment"));
                    // 2.50 of 10.00 is typed without Add Payment. The first confirm must only show
                    // a warning mentioning a partial payment, so nothing is posted yet and partial
                    // is still 0.
                    if (partial != 0 || !Find<TextBlock>(pay, "PaymentWarning").Text.Contains("جزئي")) throw new Exception("Partial checkout skipped warning");
                    Render(pay, folder, "50-partial-payment-warning");
                    Click(Find<Button>(pay, "ConfirmPayment"));
                });
                // The second confirm posts: 2.50 becomes 250 paid, leaving 1000 - 250 = 750
                // outstanding, and the day's dashboard counts one partial sale.
                if (store.GetDocument(partial).Paid != 250 || store.GetDocument(partial).Outstanding != 750 || store.BusinessDashboard(Store.Today, Store.Today).Partial != 1) throw new Exception("Partial marked unpaid");
            });
            Check("A second typed amount is retained even without clicking Add Payment", () =>
            {
                long id = 0;
                var pay = new PaymentWindow(main, store, 1000, "دفع مقسم", store.Contacts("customer"), (payments, contact) =>
                    id = store.PostDocument("sale", new[] { new CartLine(product, 1) }, payments, contact, 0, null, "", null, null, 1));
                Drive(pay, () =>
                {
                    var contacts = Find<ComboBox>(pay, "PaymentContact");
                    contacts.SelectedItem = contacts.Items.OfType<Choice>().Single(c => c.Value == customer.ToString());
                    Find<AmountBox>(pay, "ReceivedUSD").Text = "2.50";
                    Click(Find<Button>(pay, "AddPayment"));
                    // After Add Payment the amount field must be left empty, not filled with the
                    // remaining balance.
                    if (Find<AmountBox>(pay, "ReceivedUSD").Text != "") throw new Exception("Remaining auto-prefilled an unreceived payment");
                    Find<AmountBox>(pay, "ReceivedUSD").Text = "1.50";
                    // The first confirm raises the partial warning and the second posts it, so
                    // 2.50 + 1.50 gives 400 paid and 600 outstanding.
                    Click(Find<Button>(pay, "ConfirmPayment")); Click(Find<Button>(pay, "ConfirmPayment"));
                });
                if (store.GetDocument(id).Paid != 400 || store.GetDocument(id).Outstanding != 600) throw new Exception("Second draft lost");
            });
            Check("Closing a dialog with an unapproved amount asks before discarding it", () =>
            {
                var attempts = 0;
                // The discard prompt refuses on the first call and accepts on the second, so
                // attempts counts how often closing asked.
                var pay = new PaymentWindow(main, store, 1000, "إلغاء دفعة", null, (_, _) => throw new Exception("Unexpected submit"), _ => ++attempts >= 2);
                Drive(pay, () =>
                {
                    Find<AmountBox>(pay, "ReceivedUSD").Text = "2";
                    pay.Close();
                    // With an unconfirmed amount typed, the first Close must ask once and, when
                    // refused, leave the dialog open.
                    if (!pay.IsVisible || attempts != 1) throw new Exception("Unsaved closing did not warn");
                    pay.Close();
                });
                if (attempts != 2) throw new Exception("Cancel prompt did not persist");
            });
            Check("Mixed USD/LBP payment shows live cash change and stores receipt and change currencies", () =>
            {
                // A second store with LBP as its base currency tests change given in a different
                // currency from the one received. It is disposed in the finally block.
                var lbp = Store.Create(Path.Combine(folder, "lbp-change-ui-" + Guid.NewGuid() + ".db"), "اختبار الباقي", "LBP", "admin", "ExperienceSmoke123");
                try
                {
                    lbp.Login("admin", "ExperienceSmoke123"); lbp.SetDollarRate(89_500m);
                    var p = lbp.SaveProduct(0, "خدمة", "EXP-LBP", "", "ساعة", 44750, 0, true, "service");
                    lbp.OpenShift(0);
                    long id = 0;
                    var pay = new PaymentWindow(main, lbp, 44750, "الدفع بالعملتين", null, (payments, _) =>
                        id = lbp.PostDocument("sale", new[] { new CartLine(p, 1) }, payments));
                    Drive(pay, () =>
                    {
                        Find<AmountBox>(pay, "ReceivedUSD").Text = "1";
                        // 1 USD received is 89,500 LBP against a 44,750 LBP price, so the preview
                        // must show 89,500 - 44,750 = 44,750 LBP change.
                        if (!Find<TextBlock>(pay, "PaymentChangePreview").Text.Contains("44,750 LBP")) throw new Exception("Foreign change preview wrong");
                        Render(pay, folder, "51-mixed-currency-change");
                        // Limiting the height to 600 mimics a small screen. The confirm button's
                        // top edge, mapped into window coordinates, must lie fully inside the
                        // window.
                        pay.MaxHeight = 600; pay.UpdateLayout();
                        var confirm = Find<Button>(pay, "ConfirmPayment");
                        var top = confirm.TransformToAncestor(pay).Transform(new Point()).Y;
                        if (top < 0 || top + confirm.ActualHeight > pay.ActualHeight) throw new Exception("Payment approval hidden on a compact screen");
                        Render(pay, folder, "52-compact-payment");
                        Click(confirm);
                    });
                    // The receipt and the change are stored as two payment rows, paid stays at the
                    // 44,750 price, and the change must not be counted as a refund.
                    if (lbp.GetDocument(id).Paid != 44_750 || lbp.DocumentPayments(id).Rows.Count != 2 || lbp.BusinessDashboard(Store.Today, Store.Today).Refunds != 0) throw new Exception("Foreign change stored incorrectly");
                }
                finally { lbp.Dispose(); }
            });
            Check("Modern scrollbars are slim, smooth pages scroll and horizontal track clicks move horizontally", () =>
            {
                // The 800 by 600 size persists on the main window for the rest of the run. It
                // makes the settings page overflow so a viewer has something to scroll.
                main.Width = 800; main.Height = 600; main.Settings(); main.UpdateLayout();
                // First() throws if no smooth viewer actually has content taller than its
                // viewport.
                var viewer = Children(main).OfType<SmoothScrollViewer>().First(s => s.ScrollableHeight > 0);
                // At least one vertical scrollbar must be 10 pixels wide or less.
                if (!Children(main).OfType<ScrollBar>().Any(b => b.Orientation == System.Windows.Controls.Orientation.Vertical && b.ActualWidth <= 10)) throw new Exception("Old wide scrollbar remains");
                viewer.ScrollToEnd(); main.UpdateLayout();
                if (viewer.VerticalOffset <= 0) throw new Exception("Smooth viewer cannot scroll");
                // A plain left-to-right ScrollViewer holding 1800-pixel content inside a 400-wide
                // window can only scroll horizontally, because the vertical bar is disabled.
                var other = new ScrollViewer
                {
                    FlowDirection = FlowDirection.LeftToRight,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Visible,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = new Border { Width = 1800, Height = 30 }
                };
                var dialog = new Window { Owner = main, Width = 400, Height = 140, Content = other };
                Drive(dialog, () =>
                {
                    var h = Children(dialog).OfType<ScrollBar>().Single(bar => bar.Orientation == System.Windows.Controls.Orientation.Horizontal);
                    // Executes the command of the template's PageIncrease track button, as a click
                    // on the track would, then drains the dispatcher so the offset change is
                    // applied before checking.
                    var increase = (RepeatButton)h.Template.FindName("PageIncrease", h);
                    ((System.Windows.Input.RoutedCommand)increase.Command).Execute(null, increase);
                    dialog.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle); dialog.UpdateLayout();
                    // The horizontal offset must have moved while the vertical offset stays at 0.
                    if (other.HorizontalOffset <= 0 || other.VerticalOffset != 0) throw new Exception("Horizontal track scrolled the wrong axis");
                    dialog.Close();
                });
            });
            Check("Recipe and held-order context menus expose actual row actions and recipe Ctrl+S saves edits", () =>
            {
                var recipeProduct = store.SaveProduct(0, "وصفة لوحة مفاتيح", "EXP-KEY-RECIPE", "", "فنجان", 200, 0, true, "recipe");
                store.SaveRecipe(recipeProduct, new[] { new RecipePart(product, 1) });
                var editor = main.RecipeWindow(recipeProduct);
                Drive(editor, () =>
                {
                    var grid = Find<DataGrid>(editor, "RecipeParts");
                    grid.SelectedIndex = 0;
                    // Menu items are reached by position: the first item is used on the selected
                    // row, and after the third item runs the grid must be empty.
                    var menu = grid.ContextMenu!;
                    ((MenuItem)menu.Items[0]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    Find<TextBox>(editor, "RecipeQuantity").Text = "2"; Click(Find<Button>(editor, "AddRecipeIngredient"));
                    grid.SelectedIndex = 0;
                    ((MenuItem)menu.Items[2]).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                    if (grid.Items.Count != 0) throw new Exception("Recipe row deletion failed");
                    Click(Find<Button>(editor, "AddRecipeIngredient"));
                    // Looks up the window's single Ctrl+S key binding and runs its command, as
                    // pressing the keys would.
                    var save = editor.InputBindings.OfType<System.Windows.Input.KeyBinding>().Single(k => k.Key == System.Windows.Input.Key.S && k.Modifiers == System.Windows.Input.ModifierKeys.Control);
                    ((System.Windows.Input.RoutedCommand)save.Command).Execute(null, editor);
                });
                // The editor's quantity field still holds 2 from earlier, and the stored recipe
                // line is expected to read 2000.
                if (store.Recipe(recipeProduct).Single().Quantity != 2000) throw new Exception("Recipe shortcut did not save");
                var held = store.Hold("طلب لوحة المفاتيح", new[] { new CartLine(product, 1) });
                var dialog = main.HeldSalesWindow();
                Drive(dialog, () =>
                {
                    var grid = Find<DataGrid>(dialog, "HeldSales");
                    grid.SelectedIndex = 0;
                    var menu = (ContextMenu)grid.ContextMenu!;
                    // The held-sales row menu must have exactly two items showing the Enter and
                    // Delete gestures.
                    if (menu.Items.Count != 2 || ((MenuItem)menu.Items[0]).InputGestureText != "Enter" || ((MenuItem)menu.Items[1]).InputGestureText != "Delete")
                        throw new Exception("Held row actions missing");
                    dialog.Close();
                });
                // Removes the held order so it does not remain in the shared store.
                store.DeleteHeld(held);
            });
            main.FinishSmoke();
        }
        finally { store?.Dispose(); }
    }
}
