/*
 * Nested helper classes for MainWindow that keep the controls and values each event handler needs,
 * with their methods wired up as handlers. The purchase page sends barcode scans through ScanScope
 * into the owner's purchase cart, and sends checkout through PaymentWindow back into PostPurchase,
 * which posts the document and resets the cart. Contact statements load unpaid invoices into a
 * grid, and PaymentScope pays the selected one, then reloads with that row still selected. The
 * other scopes cover the discount-permission dialog, the settings tiles, opening and closing
 * shifts, the subscription button and bucketing trend dates by period, each reading and writing
 * shared state on the owner window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Media = System.Windows.Media;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;
using Bravivia.Core;
using Bravivia.Infrastructure;

namespace Bravivia.Desktop;
public sealed partial class MainWindow : Window
{
    private sealed partial class BulkRemovalScope
    {
        /// <summary>
        /// Throws a BusinessException when any selected product id appears in a line of the sale
        /// cart or the purchase cart, so RemoveSelected reaches the store only when neither cart
        /// refers to a selected product.
        /// </summary>
        internal void EnsureNotInCarts()
        {
            if (owner._cart.Any(l => selected.Contains(l.ProductId))
                || owner._purchase.Any(l => selected.Contains(l.ProductId)))
            {
                throw new BusinessException("احذف الأصناف المحددة من سلة البيع أو الشراء الحالية قبل حذفها أو أرشفتها.");
            }
        }
        /// <summary>
        /// When the whole catalogue is targeted and the acknowledge box is not checked, this
        /// returns without doing anything. Otherwise the store receives every captured id together
        /// with the ids of preview items flagged Archive. The notice is saved on the owner before
        /// Products() rebuilds the product page.
        /// </summary>
        internal void RemoveSelected()
        {
            if (allProducts && !acknowledge.IsChecked.GetValueOrDefault()) return;
            EnsureNotInCarts();
            var result = owner._store.RemoveProducts(
                capturedIds,
                preview.Items.Where(item => item.Archive).Select(item => item.Id).ToArray());
            owner._productNotice = L.IsEnglish
                ? $"Deleted: {result.DeleteCount} • Archived: {result.ArchiveCount}"
                : $"تم الحذف: {result.DeleteCount} • تمت الأرشفة: {result.ArchiveCount}";
            window.Close();
            owner.Products();
        }
        internal void AcknowledgeChecked(object sender, System.Windows.RoutedEventArgs args)
        {
            // Confirm is enabled only when acknowledgement is checked and the preview holds at
            // least one item.
            confirm.IsEnabled = preview.Total > 0;
        }
        internal void AcknowledgeUnchecked(object sender, System.Windows.RoutedEventArgs args)
        {
            confirm.IsEnabled = false;
        }
    }
    /// <summary>
    /// Holds what the purchase page handlers share: the owner, a map from barcode to product id,
    /// the catalogue browser and the page layout elements.
    /// </summary>
    private sealed class PurchaseScope
    {
        public MainWindow owner;
        public Dictionary<string, long> barcodes;
        public CatalogBrowser browser;
        public TextBox barcodeInput;
        public Grid root;
        public StackPanel heading;
        /// <summary>
        /// Filled in lazily by Checkout with ??=, so every checkout from this page passes the same
        /// delegate instance to PaymentWindow.
        /// </summary>
        public System.Action<System.Collections.Generic.IReadOnlyList<Bravivia.Core.Payment>, System.Nullable<long>> postPurchase;
        public PurchaseScope()
        {
        }

        internal void SetCategory(string category) { owner._purchaseCategory = category; }

        internal void SetSearch(string search) { owner._purchaseSearch = search; }

        internal void AddProduct(long id) { owner.AddPurchaseProduct(id, false); }

        /// <summary>
        /// Only Enter in a TextBox is handled. The key is marked handled before the repeat and
        /// blank checks, so a held Enter or an empty box is swallowed without effect. The lookup
        /// uses trimmed text, so " 12345 " matches the key "12345".
        /// </summary>
        internal void BarcodeKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var scan = new ScanScope();
            scan.purchase = this;
            if (e.Key != System.Windows.Input.Key.Enter || sender is not TextBox input) return;
            scan.input = input;
            e.Handled = true;
            if (e.IsRepeat || string.IsNullOrWhiteSpace(scan.input.Text)) return;
            if (!barcodes.TryGetValue(scan.input.Text.Trim(), out scan.id))
            {
                // On an unknown barcode the browser filter is reset and the input cleared before
                // the missing notice shows, and focus goes back to the scanner box for the next
                // scan.
                browser.ResetToAll();
                scan.input.Clear();
                owner._scanNotice.ShowMissing();
                barcodeInput.Focus();
                return;
            }
            // Ui.Try wraps the add, so the steps after AddPurchaseProduct in ScanScope.Add run
            // only when it returns normally.
            Ui.Try(scan.Add);
        }

        /// <summary>
        /// Clears both the lines and their selling prices, then issues a new _purchaseKey, so the
        /// next PostDocument call carries a different requestKey from the one tied to the cleared
        /// cart.
        /// </summary>
        internal void ClearCart()
        {
            if (owner._purchase.Count > 0 && Ui.Confirm("مسح سلة المشتريات؟"))
            {
                owner._purchase.Clear();
                owner._purchaseSellingPrices.Clear();
                owner._purchaseKey = Guid.NewGuid().ToString("N");
                owner.RefreshPurchase();
                barcodeInput.Focus();
            }
        }

        internal void OpenInvoices()
        {
            owner._invoiceKind = "purchase";
            owner.Invoices();
        }

        /// <summary>
        /// The modal PaymentWindow receives the quoted total and the supplier contacts, and hands
        /// the chosen payments and contact to postPurchase.
        /// </summary>
        internal void Checkout()
        {
            var totals = owner._store.Quote(owner._purchase);
            if (owner._purchase.Count == 0) throw new BusinessException("اختر أصنافًا أولًا.");
            new PaymentWindow(owner, owner._store, totals.Total, "دفع المشتريات", owner._store.Contacts("supplier"), postPurchase ??= PostPurchase).ShowDialog();
        }

        /// <summary>
        /// Posts the cart as a "purchase" document into the current warehouse with the current
        /// request key and the collected selling prices. It then resets the cart, prices and key in
        /// the same way ClearCart does, and rebuilds the purchases page before showing the receipt
        /// for the new document id.
        /// </summary>
        internal void PostPurchase(System.Collections.Generic.IReadOnlyList<Bravivia.Core.Payment> payments, System.Nullable<long> contact)
        {
            long id = owner._store.PostDocument(
                "purchase", owner._purchase, payments, contact,
                requestKey: owner._purchaseKey, warehouseId: owner._warehouseId,
                sellingPrices: owner._purchaseSellingPrices.Values.ToList());
            owner._purchase.Clear();
            owner._purchaseSellingPrices.Clear();
            owner._purchaseKey = Guid.NewGuid().ToString("N");
            owner.Purchases();
            ReceiptWindow.Show(owner, owner._store, id);
        }

        internal void OpenInvoiceItems() { owner.InvoiceItems("purchase"); }

        internal void GridKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Modifiers must equal Control exactly, so Ctrl+Shift+T does not trigger the line
            // edit, and a grid row must be selected.
            if (e.Key == System.Windows.Input.Key.T && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control
                && owner._purchaseGrid.SelectedItem != null)
            {
                e.Handled = true;
                Ui.Try(owner.EditPurchaseLine);
            }
        }

        internal void RootSizeChanged(object sender, System.Windows.SizeChangedEventArgs args)
        {
            // The layout is compact when either dimension is small: for example, 1280×580 is
            // compact because of the height. Compact mode hides the second heading child and
            // shrinks the title to 17 and the total to 19.
            bool compact = root.ActualWidth < 1100 || root.ActualHeight < 600;
            heading.Children[1].Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            heading.ToolTip = L.T("المواد والمكونات فقط — الوصفات تُحضّر من مكوناتها");
            ((TextBlock)heading.Children[0]).FontSize = compact ? 17 : 20;
            owner._purchaseTotal.FontSize = compact ? 19 : 23;
        }

        internal TextBox GetBarcodeInput()
        {
            // Returns the owner's barcode field, not this scope's barcodeInput copy.
            return owner._purchaseBarcodeInput;
        }

        internal void Loaded(object sender, System.Windows.RoutedEventArgs args) { barcodeInput.Focus(); }
    }

    /// <summary>
    /// Carries the product id matched for one scan and the box it came from, so Add can run later
    /// through Ui.Try.
    /// </summary>
    private sealed class ScanScope
    {
        public long id;
        public TextBox input;
        public PurchaseScope purchase;
        public ScanScope()
        {
        }

        /// <summary>
        /// Once the product is added, any missing-barcode notice is dismissed and the box is
        /// cleared and refocused, ready for the next scan.
        /// </summary>
        internal void Add()
        {
            purchase.owner.AddPurchaseProduct(id, false);
            purchase.owner._scanNotice.Dismiss();
            input.Clear();
            purchase.barcodeInput.Focus();
        }
    }
    private sealed class RecipeScope
    {
        public MainWindow owner;
        public long id;
        public RecipeComposer editor;
        public Window window;
        public RecipeScope()
        {
        }
        /// <summary>
        /// Saves the composed parts for the recipe id, closes the editor window, then runs the
        /// owner's refresh callback if one is set.
        /// </summary>
        internal void Save()
        {
            owner._store.SaveRecipe(id, editor.Parts(true));
            window.Close(); owner._refresh?.Invoke();
        }

        internal void SaveExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs args)
        {
            Ui.Try(Save);
        }

        internal void Loaded(object sender, System.Windows.RoutedEventArgs args) { editor.FocusSearch(); }
    }
    private sealed class DiscountScope
    {
        public MainWindow owner;
        public long userId;
        public System.Windows.Controls.ComboBox period;
        public FormWindow dialog;
        public DiscountScope()
        {
        }
        /// <summary>
        /// The maximum counts only when discounts are enabled; otherwise it is treated as 0.
        /// Negative values are always rejected. In percentage mode the value must also be at most
        /// 100 with at most two decimals: 12.5 passes and 12.345 fails. In amount mode there is no
        /// upper bound here.
        /// </summary>
        internal void Save(FormWindow form)
        {
            var percentage = form.Get("enabled") == "1" ? form.Number("maximum") : 0m;
            bool fixedAmount = form.Get("mode") == "amount";
            if (percentage < 0m || !fixedAmount && (percentage > 100m || decimal.Round(percentage, 2) != percentage))
            {
                throw new BusinessException("الخصم بين 0 و100 وبمنزلتين عشريتين.");
            }
            owner._store.SaveSaleDiscountPermission(new SaleDiscountPermission(
                userId,
                fixedAmount ? 0 : (int)(percentage * 100m),
                DateRange(form.Get("start")),
                DateRange(form.Get("end"), true),
                form.Get("exact") == "1",
                fixedAmount && form.Get("enabled") == "1" ? form.Amount("maximum", owner._store.Currency) : 0,
                form.Get("collect") == "1"));
            // Reopens the users settings section so the saved permission is shown.
            owner.OpenSettingsSection("users");
        }
        internal void ApplyPeriod()
        {
            // A missing selection leaves choice null, which counts as not custom and gets the
            // one-day range.
            var choice = (period.SelectedItem as Choice)?.Value;
            bool custom = choice == "custom";
            dialog.FieldControl("start").IsEnabled = custom;
            dialog.FieldControl("end").IsEnabled = custom;
            // For a preset, start is today at 00:00. End is today plus 1 day, or plus 7 for
            // "week", minus one minute. That gives 23:59 today, or 23:59 on the sixth day after
            // today, in invariant "yyyy-MM-dd HH:mm".
            if (!custom)
            {
                ((System.Windows.Controls.TextBox)dialog.FieldControl("start")).Text =
                    DateTime.Today.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
                ((System.Windows.Controls.TextBox)dialog.FieldControl("end")).Text =
                    DateTime.Today.AddDays(choice == "week" ? 7 : 1).AddMinutes(-1).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Shows or hides a field and also the TextBlock label just before it in the same
        /// StackPanel, so labels never outlive their inputs.
        /// </summary>
        internal void ShowField(string key, bool show)
        {
            var value = dialog.FieldControl(key);
            value.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (value.Parent is System.Windows.Controls.StackPanel panel)
            {
                int index = panel.Children.IndexOf(value);
                if (index > 0 && panel.Children[index - 1] is System.Windows.Controls.TextBlock label)
                    label.Visibility = value.Visibility;
            }
        }
        internal void UpdateFields()
        {
            // The mode, maximum, exact and period fields follow the enabled checkbox. Start and
            // end also require the custom period, so they stay hidden for presets even while
            // enabled.
            bool enabled = ((CheckBox)dialog.FieldControl("enabled")).IsChecked.GetValueOrDefault();
            foreach (string key in new[] { "mode", "maximum", "exact", "period" }) ShowField(key, enabled);
            bool custom = (period.SelectedItem as Choice)?.Value == "custom";
            ShowField("start", enabled && custom); ShowField("end", enabled && custom);
        }

        internal void PeriodChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs args)
        {
            // ApplyPeriod runs first so the date boxes are filled and enabled correctly before
            // visibility is recomputed.
            ApplyPeriod(); UpdateFields();
        }

        internal void EnabledChecked(object sender, System.Windows.RoutedEventArgs args) { UpdateFields(); }

        internal void EnabledUnchecked(object sender, System.Windows.RoutedEventArgs args) { UpdateFields(); }
    }

    private sealed class CardPricesScope
    {
        public MainWindow owner;
        public System.Windows.Controls.CheckBox prices;
        public CardPricesScope()
        {
        }

        /// <summary>
        /// Saves the checkbox state at once on each change, and an indeterminate state saves as
        /// false.
        /// </summary>
        internal void PricesChanged(object sender, System.Windows.RoutedEventArgs args)
            => Ui.Try(() => owner._store.SetShowPosCardPrices(
                prices.IsChecked.GetValueOrDefault()));
    }

    private sealed class SettingsScope
    {
        public MainWindow owner;
        public WrapPanel tiles;
        public SettingsScope()
        {
        }
        /// <summary>
        /// Without an explicit action, the tile opens the settings section named by key through its
        /// own TileScope. The title serves as tooltip and automation name. The grid gives the icon
        /// a fixed 38-wide column and the text the rest.
        /// </summary>
        internal void AddTile(string key, string ar, string en, string arNote, string enNote, string icon, Action action = null)
        {
            var tile = new TileScope();
            tile.settings = this;
            tile.key = key;
            string title = SettingsText(ar, en);
            var item = Ui.Button("", action ?? new Action(tile.Open), true, "SettingsTile_" + tile.key);
            item.Background = System.Windows.Media.Brushes.White;
            item.BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(222, 231, 242));
            item.BorderThickness = new Thickness(1); item.Padding = new Thickness(16);
            item.Margin = new Thickness(6);
            item.MinHeight = 126;
            item.VerticalContentAlignment = VerticalAlignment.Stretch;
            item.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            item.ToolTip = title;
            System.Windows.Automation.AutomationProperties.SetName(item, title);
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            var mark = Ui.Text(icon, 24, true);
            mark.Foreground = Ui.Accent;
            mark.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(mark);
            var copy = new StackPanel();
            Grid.SetColumn(copy, 1);
            var heading = Ui.Text(title, 17, true);
            heading.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(21, 48, 68));
            copy.Children.Add(heading);
            var note = Ui.Text(SettingsText(arNote, enNote), 13);
            note.Foreground = Ui.Muted; copy.Children.Add(note);
            grid.Children.Add(copy);
            item.Content = grid; tiles.Children.Add(item);
        }
        internal void ResizeTiles()
        {
            // The width is floored at 220 and there is one column per 260 units, at least one.
            // Each tile is then sized to fill its column, minus the 12 taken by its two 6-unit
            // margins, with a floor of 208. For example, 1000 gives 3 columns of about 321.3, and
            // 400 gives 1 column of 388.
            double available = Math.Max(220, tiles.ActualWidth);
            int columns = Math.Max(1, (int)Math.Floor(available / 260));
            double each = Math.Max(208, available / columns - 12);
            foreach (var child in tiles.Children.OfType<FrameworkElement>()) child.Width = each;
        }
        internal void TilesSizeChanged(object sender, System.Windows.SizeChangedEventArgs args)
        {
            ResizeTiles();
        }
    }
    private sealed class TileScope
    {
        /// <summary>
        /// Each tile gets its own scope so its Open handler captures that tile's key.
        /// </summary>
        public string key;
        public SettingsScope settings;
        public TileScope()
        {
        }

        internal void Open() { settings.owner.OpenSettingsSection(key); }
    }
    private sealed class ContactsScope
    {
        public System.Windows.Controls.DataGrid grid;
        public TextBox search;
        public MainWindow owner;
        public ContactsScope()
        {
        }
        internal void SearchChanged(object sender, TextChangedEventArgs args)
        {
            // Filters the grid's DataView to rows whose two text columns contain the search text.
            TableSearch.Apply(grid, (System.Data.DataView)grid.ItemsSource,
                TableSearch.Contains(search.Text, "الاسم", "الهاتف"));
        }

        /// <summary>
        /// Opens the payments window for the contact id in the selected row's id column.
        /// </summary>
        internal void OpenPayments() { owner.ContactPaymentsWindow(Ui.Selected(grid, "الرقم")).ShowDialog(); }
    }
    private sealed class StatementScope
    {
        public ContactPaymentAccount account;
        public MainWindow owner;
        public long contactId;
        public System.Windows.Controls.DataGrid grid;
        public TextBlock balance;
        public Window window;
        public Button pay;
        public StatementScope()
        {
        }

        internal void Load(System.Nullable<long> selected = null)
        {
            // Each load fetches fresh unpaid invoices from the store, and the table shows the four
            // money columns through Ui.Display in the base currency.
            account = owner._store.ContactUnpaidInvoices(contactId);
            var table = new System.Data.DataTable();
            table.Columns.Add("الرقم", typeof(long));
            table.Columns.Add("الفاتورة");
            table.Columns.Add("التاريخ");
            foreach (string name in new[] { "الإجمالي", "المدفوع", "المرتجع", "المستحق" })
            {
                table.Columns.Add(name, typeof(long));
            }
            foreach (ContactUnpaidInvoice invoice in account.Invoices)
            {
                table.Rows.Add(invoice.Id, invoice.Number, invoice.Date, invoice.Total,
                    invoice.Paid, invoice.Returned, invoice.Outstanding);
            }
            grid.ItemsSource = Ui.Display(table, owner._baseCurrency,
                "الإجمالي", "المدفوع", "المرتجع", "المستحق").DefaultView;
            // Reselects the row whose id equals selected. When selected is null or not found, the
            // first row is selected, and with no rows the selection is null.
            grid.SelectedItem = grid.Items.OfType<System.Data.DataRowView>().FirstOrDefault(r =>
                (long)r["الرقم"] == selected) ?? grid.Items.OfType<System.Data.DataRowView>().FirstOrDefault();
            balance.Text = L.T("إجمالي المستحق") + ": "
                + Ui.Amount(account.Outstanding, owner._baseCurrency);
        }

        internal void PaySelected()
        {
            var payment = new PaymentScope();
            payment.statement = this;
            payment.id = Ui.Selected(grid, "الرقم");

            Document document = owner._store.GetCollectionDocument(payment.id);
            // Checks again against both the loaded list and the store. If the invoice is gone or
            // no longer has anything outstanding, the grid is reloaded before the error so it
            // shows the current state.
            if (!account.Invoices.Any(payment.Matches) || document.Outstanding <= 0)
            {
                Load();
                throw new BusinessException("الفاتورة مسددة.");
            }
            // The payment window is opened for the store's outstanding amount with no contact
            // list, and PaymentScope.Pay receives the result.
            new PaymentWindow(window, owner._store, document.Outstanding,
                L.T("تسديد") + " " + document.Number + " — " + account.Name,
                null, payment.Pay).ShowDialog();
        }

        internal void Reload() { Load(); }

        internal void SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs args)
        {
            // Pay is enabled only while a row is selected.
            pay.IsEnabled = grid.SelectedItem != null;
        }

        internal void Loaded(object sender, System.Windows.RoutedEventArgs args) { grid.Focus(); }

        internal void Closed(object sender, System.EventArgs args)
        {
            // Does nothing when the owner window is hidden. Otherwise cashiers return to customer
            // collections, and every other role, including a null user, returns to Contacts.
            if (!owner.IsVisible) return;
            if (owner._store.User?.Role == "cashier") owner.CustomerCollections();
            else owner.Contacts();
        }
    }
    private sealed class PaymentScope
    {
        public long id;
        public MainWindow.StatementScope statement;
        public PaymentScope()
        {
        }
        internal bool Matches(ContactUnpaidInvoice i)
        {
            return i.Id == id;
        }

        /// <summary>
        /// Pays the captured invoice id, then reloads with that id so the same row stays selected
        /// when it still has an outstanding amount.
        /// </summary>
        internal void Pay(System.Collections.Generic.IReadOnlyList<Bravivia.Core.Payment> payments, System.Nullable<long> contact)
        {
            statement.owner._store.PayDocument(id, payments);
            statement.Load(id);
        }
    }

    private sealed class OpenShiftScope
    {
        public MainWindow owner;
        public System.Collections.Generic.Dictionary<string, decimal> rates;
        public OpenShiftScope()
        {
        }

        internal void Open(FormWindow form)
        {
            // Reads counted cash per currency from fields prefixed "opening_", converts them with
            // rates into a base total, and opens the shift with both.
            var balances = owner.ReadShiftCounts(form, "opening_", rates);
            owner._store.OpenShift(owner.ShiftBaseTotal(balances), balances);
            owner._refresh?.Invoke();
        }
    }

    private sealed class CloseShiftScope
    {
        public System.Collections.Generic.IReadOnlyList<ShiftCashBalance> balances;
        public MainWindow owner;
        public System.Collections.Generic.Dictionary<string, decimal> rates;
        public CloseShiftScope()
        {
        }

        internal Field CountField(string code)
        {
            // Finds the expected amount for this currency, or null when the shift has no balance
            // row for it.
            decimal? expected = balances.FirstOrDefault(row => row.Currency == code)?.Expected;
            string note = ShiftText("النقد المعدود فعليًا — ", "Counted cash — ") + code;
            if (expected != null) note += ShiftText(" · المتوقع: ", " · expected: ")
                + ShiftNumber(expected.Value, code);
            // The field name matches the "actual_" prefix that Close reads. The expected amount is
            // prefilled only when it is zero or more, so an expected -5 appears in the note while
            // the box stays empty.
            return new Field(
                "actual_" + code, note,
                expected != null && expected >= 0 ? ShiftNumber(expected.Value, code) : "");
        }

        internal void Close(FormWindow form)
        {
            var balances = owner.ReadShiftCounts(form, "actual_", rates);
            // Closes the shift with the counted base total, the note field and the per-currency
            // counts, then shows the cash page.
            owner._store.CloseShift(owner.ShiftBaseTotal(balances), form.Get("note"), balances);
            owner.Cash();
        }
    }

    private sealed class SubscriptionScope
    {
        public DatabaseProfile profile;
        public MainWindow owner;
        public Button button;
        public SubscriptionScope()
        {
        }
        internal async System.Threading.Tasks.Task RefreshAsync()
        {
            try
            {
                var worker = App.SyncWorker;
                // With a sync worker, the call runs inside its cloud session. Otherwise the saved
                // session token for this profile and user is used, and a missing token throws,
                // which lands in the general catch and sets the offline tooltip.
                CompanySubscription subscription = worker != null
                    ? await worker.WithCloudSessionAsync((p, s, c) =>
                        CloudCommerce.GetSubscriptionAsync(p.ApiUrl, s.AccessToken, c))
                    : await CloudCommerce.GetSubscriptionAsync(
                        profile.ApiUrl,
                        CloudSessions.Load(profile, owner._store.User.Id)?.AccessToken
                            ?? throw new InvalidOperationException("Online sign-in required."));
                // Remaining days are rounded up and never go below 0: 2.1 days left shows 3, an
                // expired plan shows 0, and a missing expiry also shows 0.
                int days = Math.Max(0, (int)Math.Ceiling(
                    ((subscription.ExpiresAt ?? DateTimeOffset.UtcNow)
                        - DateTimeOffset.UtcNow).TotalDays));
                // "trial" shows the day count, "active" shows activated, and any other status
                // shows renew.
                button.Content = subscription.Status switch
                {
                    "trial" => L.IsEnglish ? $"Trial · {days}d" : $"تجربة · {days} يوم",
                    "active" => L.IsEnglish ? "Activated" : "مفعّل",
                    _ => L.IsEnglish ? "Renew" : "تجديد"
                };
                button.ToolTip = (subscription.Status == "trial"
                    ? L.IsEnglish ? "Trial ends: " : "تنتهي التجربة: "
                    : L.IsEnglish ? "Subscription ends: " : "ينتهي الاشتراك: ")
                    + subscription.ExpiresAt?.ToLocalTime().ToString("d")
                    + Environment.NewLine
                    + (L.IsEnglish ? "Purchase / renew: " : "شراء / تجديد: ")
                    + Ui.InputAmount(subscription.AnnualPriceMinor, subscription.Currency)
                    + " " + subscription.Currency + (L.IsEnglish ? " per year" : " سنويًا");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
                // Only the tooltip changes on failure, so the button keeps its previous label.
                // Cancellation is ignored without any change.
                button.ToolTip = L.IsEnglish
                    ? "Connect to view your subscription and purchase or renew."
                    : "اتصل بالإنترنت لعرض الاشتراك وشرائه أو تجديده.";
            }
        }

        internal async void ButtonClick(object sender, System.Windows.RoutedEventArgs args)
        {
            // The refresh waits until the modal subscription window closes, so any purchase made
            // there shows on the button.
            new SubscriptionWindow(owner, profile, useCurrentSession: true).ShowDialog();
            await RefreshAsync();
        }

        internal async void Loaded(object sender, System.Windows.RoutedEventArgs args)
        {
            // In smoke runs the subscription is never fetched on load.
            if (!App.IsSmoke) await RefreshAsync();
        }
    }
    private sealed partial class TrendPeriodScope
    {
        /// <summary>
        /// Takes "weekly" or "monthly"; any other value keeps daily dates unchanged.
        /// </summary>
        public string interval;
        public MainWindow owner;
        public System.Data.DataTable table;
        public TrendPeriodScope()
        {
        }
        internal string PeriodStart(string date)
        {
            // Throws FormatException for any date not in exact "yyyy-MM-dd" form.
            var value = DateTime.ParseExact(date, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture);
            // (DayOfWeek + 6) % 7 counts days since Monday: Monday gives 0 and Sunday gives 6, so
            // weekly buckets start on Monday. Monthly buckets start on day 1.
            var start = interval == "weekly"
                ? value.AddDays(-(((int)value.DayOfWeek + 6) % 7))
                : interval == "monthly" ? new DateTime(value.Year, value.Month, 1) : value;
            return start.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        }
        internal string RowPeriod(System.Data.DataRow r)
        {
            // Cast to string, so a null or non-text date cell throws here.
            return PeriodStart((string)r["التاريخ"]);
        }
    }
}
