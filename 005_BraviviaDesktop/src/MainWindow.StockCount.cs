using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Bravivia.Core;
using Bravivia.Infrastructure;

namespace Bravivia.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Cost and profit columns may be absent from the source table; then those figures are zero.
    /// Sales is always required and must be stored as long minor units.
    /// </summary>
    private InsightPoint SalesInsight(DataTable table, IGrouping<string, DataRow> g) => new InsightPoint(g.Key, DisplayMajor(g.Sum(r => (long)r["المبيعات"])), table.Columns.Contains("التكلفة") ? DisplayMajor(g.Sum(r => (long)r["التكلفة"])) : 0m, table.Columns.Contains("الربح") ? DisplayMajor(g.Sum(r => (long)r["الربح"])) : 0m, 0L);

#if false // A page of another page system (Navigate, Ui.Page); the settings hub shows DatabaseSettingsCard (MainWindow.Dashboard.cs) instead.
    private void ShowSynchronization(DatabaseProfile profile, SynchronizationWorker worker)
    {
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 14 };
        void show(SynchronizationHealth value)
        {
            var state = value.State switch
            {
                "up-to-date" => L.IsEnglish ? "Up to date" : "المزامنة مكتملة",
                "uploading" => L.IsEnglish ? "Uploading changes" : "رفع التغييرات",
                "downloading" => L.IsEnglish ? "Downloading changes" : "تنزيل التغييرات",
                "paused" => L.IsEnglish ? "Paused" : "متوقفة مؤقتًا",
                "offline" => L.IsEnglish ? "Offline — work is saved locally" : "غير متصل — العمل محفوظ محليًا",
                "conflict" => L.IsEnglish ? "Administrator review required" : "تحتاج مراجعة المدير",
                _ => L.IsEnglish ? "Waiting for synchronization" : "بانتظار المزامنة"
            };
            status.Text = string.Concat(
                state,
                Environment.NewLine,
                L.IsEnglish ? $"Pending uploads: {value.Pending}   Conflicts: {value.Conflicts}" : $"بانتظار الرفع: {value.Pending}   التعارضات: {value.Conflicts}",
                Environment.NewLine,
                L.IsEnglish ? "Last successful sync: " : "آخر مزامنة ناجحة: ",
                value.LastSuccess?.ToLocalTime().ToString("g") ?? "—",
                value.PendingDownloads is long downloads ? Environment.NewLine + (L.IsEnglish ? "Pending downloads: " : "بانتظار التنزيل: ") + downloads.ToString() : "",
                value.Error == null ? "" : Environment.NewLine + L.T(value.Error));
        }
        // Worker events can arrive off the UI thread, so updates are marshalled to the dispatcher
        // before touching the TextBlock.
        void changed(SynchronizationHealth value) => Dispatcher.BeginInvoke(new Action(() => show(value)));
        worker.Changed += changed;
        // Unsubscribing on unload keeps the worker from holding this page and updating a detached
        // control after navigation.
        status.Unloaded += (_, _) => worker.Changed -= changed;

        var pause = new Button { Content = worker.Profile.SyncPaused ? L.IsEnglish ? "Resume synchronization" : "متابعة المزامنة" : L.IsEnglish ? "Pause synchronization" : "إيقاف المزامنة مؤقتًا", MinWidth = 160 };
        pause.Click += (_, _) =>
        {
            // The pause state is read back from the profile after the call, so the button label
            // follows what the worker actually recorded.
            worker.SetPaused(!worker.Profile.SyncPaused);
            pause.Content = worker.Profile.SyncPaused ? L.IsEnglish ? "Resume synchronization" : "متابعة المزامنة" : L.IsEnglish ? "Pause synchronization" : "إيقاف المزامنة مؤقتًا";
        };

        var subscription = Ui.Button(L.IsEnglish ? "Subscription" : "الاشتراك", () => new SubscriptionWindow(this, profile, null, null, false).ShowDialog(), true, null);
        var activate = Ui.Button(L.IsEnglish ? "Activate subscription" : "تفعيل الاشتراك", () => new SubscriptionWindow(this, profile, null, null, true).ShowDialog(), true, null);
        var syncNow = Ui.Button(L.IsEnglish ? "Synchronize now" : "مزامنة الآن", async () =>
        {
            try
            {
                await worker.SynchronizeNowAsync(default);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                L.Message(L.T(e.Message), L.IsEnglish ? "Synchronization" : "المزامنة", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }, true, null);
        var connect = Ui.Button(L.IsEnglish ? "Connect this user" : "ربط هذا المستخدم", () => new FormWindow(L.IsEnglish ? "Connect this user" : "ربط هذا المستخدم", new[]
        {
            new Field("tenant", L.IsEnglish ? "Company code" : "رمز الشركة", "", null, false, false, false, false, false),
            new Field("username", "اسم المستخدم", _store.User.Username, null, false, false, false, false, false),
            new Field("password", "كلمة المرور", "", null, true, false, false, false, false)
        }, f => worker.AuthenticateAsync(f.Get("tenant"), f.Get("username"), f.Get("password"), default).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
        {
            // The continuation runs whether sign-in succeeded or failed; only a fault produces a
            // message, and GetBaseException unwraps the AggregateException to its inner message.
            if (t.Exception != null)
                L.Message(L.T(t.Exception.GetBaseException().Message), L.IsEnglish ? "Cloud sign-in" : "السحابة", MessageBoxButton.OK, MessageBoxImage.Information);
        })), TaskScheduler.Default), this, L.IsEnglish ? "Connect" : "اتصال", null).ShowDialog(), true, null);
        var conflicts = Ui.Button(L.IsEnglish ? "Review conflicts" : "مراجعة التعارضات", () =>
        {
            var list = _store.SynchronizationConflicts();
            var panel = new StackPanel();
            panel.Children.Add(Ui.Text(L.IsEnglish ? "Changes are retained locally. Correct the underlying issue before retrying; posted financial records are never overwritten." : "التغييرات محفوظة محليًا. صحّح سبب التعارض قبل المحاولة؛ لن تُستبدل القيود المالية المعتمدة.", 14d, false));
            foreach (var conflict in list)
            {
                var card = new StackPanel();
                card.Children.Add(Ui.Text(conflict.Method + " · " + conflict.CreatedAt, 14d, true));
                card.Children.Add(Ui.Text(L.T(conflict.Reason), 14d, false));
                card.Children.Add(Ui.Button(L.IsEnglish ? "Retry after review" : "إعادة المحاولة بعد المراجعة", () =>
                {
                    // The conflict is marked for retry before syncing, so the next run picks it
                    // up; a faulted run is only logged, leaving the conflict to reappear on the
                    // next review.
                    _store.RetrySynchronizationConflict(conflict.OperationId);
                    worker.SynchronizeNowAsync(default).ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                            App.Log(new BusinessException("Synchronization retry requires review."));
                    }, TaskScheduler.Default);
                }, true, null));
                panel.Children.Add(Ui.Card(card, null));
            }
            if (list.Count == 0)
                panel.Children.Add(Ui.Text(L.IsEnglish ? "No conflicts" : "لا توجد تعارضات", 16d, false));
            new Window { Title = L.IsEnglish ? "Synchronization review" : "مراجعة المزامنة", Owner = this, Width = 760, Height = 550, Content = Ui.Scroll(panel), WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
        }, true, null);
        var recovery = Ui.Button(L.IsEnglish ? "Recover from replica" : "استعادة من النسخة", () => ShowReplicaRecovery(worker), true, null);
        var diagnostics = Ui.Button(L.IsEnglish ? "Synchronization diagnostics" : "سجل المزامنة", () =>
        {
            var path = Path.Combine(DatabaseProfiles.Root, "Diagnostics", profile.ProfileId + "-sync.log");
            // Only the last 200 lines of the log are shown so a long log does not load entirely
            // into the window.
            var text = File.Exists(path) ? string.Join(Environment.NewLine, File.ReadLines(path).TakeLast(200)) : L.IsEnglish ? "No synchronization errors recorded." : "لا توجد أخطاء مزامنة مسجلة.";
            new Window { Title = L.IsEnglish ? "Synchronization diagnostics" : "سجل المزامنة", Owner = this, Width = 700, Height = 450, Content = Ui.Scroll(new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap }), WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
        }, true, null);
        var switchCompany = Ui.Button(L.IsEnglish ? "Switch company" : "تبديل الشركة", () =>
        {
            // Leaving is confirmed before the wizard opens; cancelling the wizard or getting no
            // path leaves the current company open.
            if (!ConfirmExit()) return;
            var wizard = new DatabaseWizard(this, _store, DatabaseMode.Local);
            if (wizard.ShowDialog() != true || wizard.ProfilePath == null) return;
            // The next company path and switch flag are set before Close so startup reopens the
            // chosen company instead of exiting.
            App.NextCompanyPath = wizard.ProfilePath;
            SwitchCompany = true;
            // Cart and purchase are cleared so unsaved lines do not carry into the other company.
            _cart.Clear();
            _purchase.Clear();
            Close();
        }, true, null);

        Navigate(L.IsEnglish ? "Synchronization" : "المزامنة", true)!.Content = Ui.Page(L.IsEnglish ? "Synchronization" : "المزامنة", status, Ui.Row(pause, syncNow, conflicts, diagnostics), Ui.Row(subscription, activate, connect, recovery, switchCompany));
    }
#endif

#if false // The inventory page is Inventory() (MainWindow.Inventory.cs), the sidebar's; this one belongs to a page system (Navigate, RegisterRefresh, Ui.Page) that exists nowhere.
    private void Lots()
    {
        var warehouse = new ComboBox { MinWidth = 260, ItemsSource = _store.Warehouses(false), DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        var zeros = new CheckBox { Content = L.T("إظهار الأرصدة الصفرية"), IsChecked = false };
        var expired = new CheckBox { Content = L.T("المنتهي و30 يومًا القادمة") };
        var grid = Ui.Grid();
        void load()
        {
            if (warehouse.SelectedValue == null) return;
            // The chosen warehouse is kept in a field so Edit and Stock count act on the warehouse
            // last loaded, not on the grid selection.
            _inventoryWarehouse = Convert.ToInt64(warehouse.SelectedValue, System.Globalization.CultureInfo.InvariantCulture);
            var t = new DataTable();
            t.Columns.Add("الرقم", typeof(long)); t.Columns.Add("الصنف"); t.Columns.Add("الوحدة"); t.Columns.Add("الدفعة"); t.Columns.Add("الصلاحية"); t.Columns.Add("الكمية", typeof(decimal)); t.Columns.Add("الحالة");
            // Expiry is compared as text, which orders correctly only because both sides are
            // yyyy-MM-dd; the filter keeps lots already expired and those within 30 days, and lots
            // with no expiry are dropped when the filter is on.
            foreach (var l in _store.Lots(_inventoryWarehouse, zeros.IsChecked != true).Where(l => expired.IsChecked != true || (l.Expiry is not null && string.CompareOrdinal(l.Expiry, DateTime.Today.AddDays(30).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) <= 0))) t.Rows.Add(l.Id, l.Product, l.Unit, l.Code.Length == 0 ? "دون دفعة" : l.Code, l.Expiry ?? "غير محدد", l.Balance, l.Expired ? "منتهي — لا يُباع" : (l.Expiry is not null && string.CompareOrdinal(l.Expiry, DateTime.Today.AddDays(30).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)) <= 0 ? "ينتهي خلال 30 يومًا" : "متاح"));
            grid.ItemsSource = t.DefaultView; if (grid.Items.Count > 0) grid.SelectedIndex = 0;
        }
        warehouse.SelectionChanged += (_, _) => load(); zeros.Checked += (_, _) => load(); zeros.Unchecked += (_, _) => load(); expired.Checked += (_, _) => load(); expired.Unchecked += (_, _) => load();
        var transfer = Ui.Button(L.IsEnglish ? "Transfer stock" : "نقل المخزون", () => StockTransferForm(Ui.Selected(grid, "الرقم")).ShowDialog(), true, null).Authorized("TransferStock");
        var reconcile = Ui.Button(L.IsEnglish ? "Reconcile" : "مطابقة", () => ShowTable("مطابقة المستودعات", _store.LocationReconciliation(), Array.Empty<string>()), true, null);
        var add = Ui.Button(L.IsEnglish ? "Add" : "إضافة", () => WarehouseForm(0L).ShowDialog(), true, null);
        var edit = Ui.Button(L.IsEnglish ? "Edit" : "تحرير", () => WarehouseForm(_inventoryWarehouse).ShowDialog(), true, null);
        var count = Ui.Button(L.IsEnglish ? "Stock count" : "جرد المخزون", () => StockCountWindow(_inventoryWarehouse).ShowDialog(), true, null);
        var export = Ui.Button(L.IsEnglish ? "Export" : "تصدير", () => Ui.Export(grid, "الدفعات والصلاحية"), true, null);
        bool enabled(Button b) => !ToolbarMenu.Matches(b, "TransferStock") || grid.SelectedItem != null;
        // Only the transfer button depends on a selected row; the others stay enabled even on an
        // empty grid.
        grid.SelectionChanged += (_, _) => { foreach (var b in new[] { add, edit, transfer, reconcile, count, export }) b.IsEnabled = enabled(b); };
        RegisterRefresh(load);
        Navigate(L.IsEnglish ? "Batches and expiry" : "الدفعات والصلاحية", true)!.Content = Ui.Page(L.IsEnglish ? "Batches and expiry" : "الدفعات والصلاحية", Ui.Row(L.IsEnglish ? "Warehouse" : "المستودع", warehouse), Ui.Row(zeros, expired), Ui.Row(add, edit, transfer, reconcile, count, export), grid);
    }
#endif

    internal Window StockCountWindow(long warehouse)
    {
        // First throws if the warehouse id is not among active warehouses, for example when the
        // field still holds zero before any warehouse was chosen.
        var name = _store.Warehouses(false).First(x => x.Id == warehouse).Name;
        var currency = Ui.ViewCurrency(_baseCurrency);
        var grid = Ui.Grid(new DataTable()); System.Windows.Automation.AutomationProperties.SetAutomationId(grid, "CountLines");
        grid.AutoGenerateColumns = false; grid.IsReadOnly = false;
        void column(string title, string property, bool edit = false, bool money = false)
        {
            if (!edit)
            {
                grid.Columns.Add(new DataGridTextColumn { Header = title, Binding = new Binding(property), IsReadOnly = true });
                return;
            }
            var box = new FrameworkElementFactory(money ? typeof(AmountBox) : typeof(TextBox));
            box.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);
            box.SetBinding(TextBox.TextProperty, new Binding(property) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            grid.Columns.Add(new DataGridTemplateColumn { Header = title, CellTemplate = new DataTemplate { VisualTree = box } });
        }
        column("الصنف", "Lot.Product"); column("الوحدة", "Lot.Unit"); column("الدفعة", "Lot.Code"); column("الرصيد الدفتري", "Lot.Balance"); column("الكمية الفعلية", "Actual", true); column("التكلفة", "Cost", true, true);
        var rows = new List<CountRow>();
        void load()
        {
            // Rows are rebuilt from lots with zero balances included, so every lot in the
            // warehouse is counted and posting sends one line per lot.
            rows = _store.Lots(warehouse, false).Select(l => new CountRow(l, currency, _baseCurrency)).ToList();
            grid.ItemsSource = rows;
        }
        var reason = new TextBox { MinHeight = 34, MinWidth = 320 };
        var opening = new CheckBox { Content = L.T("رصيد افتتاحي") };
        var w = new Window { Title = (L.IsEnglish ? "Stock count — " : "جرد المخزون — ") + name, Owner = this, Width = 900, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var post = Ui.Button(L.IsEnglish ? "Post count" : "ترحيل الجرد", () =>
        {
            // Both commits are needed before reading rows: a cell still in edit has not pushed its
            // text into CountRow, and without the row commit the last edited row can post its old
            // Actual or Cost.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            // Cost is entered in the view currency and converted to base minor units (e.g. 12.34
            // USD becomes 1234), so the posted line carries the amount in the unit the store
            // expects.
            var lines = rows.Select(r => new StockCountLine(r.Lot.Id, r.Lot.Balance, Money.Parse(r.Actual), Ui.Exchange(Money.Parse(r.Cost), currency, _baseCurrency) * CountRow.MinorScale(_baseCurrency))).ToList();
            _store.PostStockCount(warehouse, lines, reason.Text, opening.IsChecked == true);
            w.Close();
            Inventory();
        }, true, "PostStockCount");
        var top = Ui.Text((L.IsEnglish ? "Stock count — " : "جرد المخزون — ") + name, 22, true); var bottom = Ui.Row(Ui.Text(L.IsEnglish ? "Reason" : "السبب"), reason, opening, post);
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(bottom, Dock.Bottom); w.Content = new DockPanel { Margin = new Thickness(16), Children = { top, bottom, grid } };
        load();
        return w;
    }

#if false // Units and barcodes open in ProductOptionsWindow (MainWindow.ProductDialogs.cs), which the Products page and the dashboard call; this void UnitForm(long) hides that file's FormWindow UnitForm(long, string?) both bodies use.
    private void UnitForm(long productId)
    {
        var p = _store.Products(false).First(x => x.Id == productId);
        // The primary barcode is left out of the editable list; only additional barcodes are shown
        // and saved.
        var extras = new TextBox { MinHeight = 110, AcceptsReturn = true, FontFamily = new System.Windows.Media.FontFamily("Consolas"), Text = string.Join(Environment.NewLine, p.Barcodes.Where(b => b != p.Barcode)) };
        var unitGrid = Ui.Grid();
        var window = new Window { Title = L.IsEnglish ? "Units, units of measure and barcodes for " + p.Name : "المقاسات والوحدات والباركودات للصنف " + p.Name, Owner = this, Width = 820, Height = 680, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        void load()
        {
            var t = new DataTable(); t.Columns.Add("الوحدة"); t.Columns.Add("عامل التحويل", typeof(decimal)); t.Columns.Add("افتراضي الشراء"); t.Columns.Add("افتراضي البيع");
            foreach (var u in _store.Units(productId)) t.Rows.Add(u.Name, u.Factor, u.PurchaseDefault ? "نعم" : "", u.SaleDefault ? "نعم" : "");
            unitGrid.ItemsSource = t.DefaultView;
        }
        var add = Ui.Button(L.IsEnglish ? "Add unit of measure" : "إضافة مقاس جديد", () => { if (UnitForm(productId, null).ShowDialog() == true) load(); }, true, null);
        var edit = Ui.Button(L.IsEnglish ? "Edit" : "تحرير", () => { if (unitGrid.SelectedItem is not DataRowView r) throw new BusinessException("اختر وحدة."); if (UnitForm(productId, (string)r["الوحدة"]).ShowDialog() == true) load(); }, true, null);
        // Lines are split on CR or LF with blanks and surrounding spaces removed, so pasted text
        // with Windows line endings yields no empty barcodes.
        var save = Ui.Button(L.IsEnglish ? "Save barcodes" : "حفظ الباركودات", () => { _store.SaveBarcodes(productId, extras.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)); _refresh?.Invoke(); }, true, null);

        var unit = new ComboBox { MinWidth = 140 };
        var list = new ComboBox { MinWidth = 200, ItemsSource = _store.PriceLists(true), DisplayMemberPath = "Name", SelectedValuePath = "Id" };
        var amount = new AmountBox { MinWidth = 140 };
        void units(object? sender, EventArgs e)
        {
            var selected = unit.SelectedItem;
            unit.ItemsSource = _store.Units(productId).Select(u => u.Name).ToList();
            // Units are reloaded on every activation so units added in the nested form appear; the
            // current choice is kept, otherwise the product's default unit is chosen.
            unit.SelectedItem = selected ?? _store.Unit(productId, null, false).Name;
        }
        void price()
        {
            // A price is shown only when both a list and a unit are chosen; changing either alone
            // before that leaves the amount as typed.
            if (list.SelectedValue is long id && unit.SelectedItem is string name)
                amount.Text = Ui.ViewInput(_store.SellingPrice(productId, name, id), _baseCurrency);
        }
        window.Activated += units;
        unit.SelectionChanged += (_, _) => price();
        list.SelectionChanged += (_, _) => price();
        // The entered amount is converted from the view currency to base before saving; saving
        // with no unit or list chosen fails on the casts.
        var setPrice = Ui.Button(L.IsEnglish ? "Save price" : "حفظ السعر", () => { _store.SetListPrice(productId, (string)unit.SelectedItem, (long)list.SelectedValue, Ui.ToBase(amount.Text, Ui.ViewCurrency(_baseCurrency), _baseCurrency)); _refresh?.Invoke(); }, true, null);
        var newList = Ui.Button("قائمة أسعار جديدة", () => new FormWindow("قائمة أسعار جديدة", new[] { new Field("name", "اسم قائمة الأسعار", "", null, false, false, false, false, false) }, f =>
        {
            _store.SavePriceList(0L, f.Get("name"), true);
            list.ItemsSource = _store.PriceLists(true);
            // The new list is assumed to come last in the reloaded order, so it becomes the
            // selection.
            list.SelectedIndex = list.Items.Count - 1;
        }, window, "حفظ", null).ShowDialog(), true, null);

        window.Content = Ui.Page(L.IsEnglish ? "Product units of measure and additional barcodes" : "وحدات قياس الصنف والباركودات الإضافية", L.T(L.IsEnglish ? "Define the stock unit and optional selling, purchase, packaging, dozen, carton, or batch units. Enter additional barcodes one per line." : "حدد وحدة المخزون، وأضف وحدات البيع والشراء والتعبئة والدرزن والكرتون حسب الحاجة. أدخل الباركودات الإضافية سطرًا في كل مرة."), Ui.Row(add, edit), unitGrid, Ui.Row(unit, list, amount, setPrice, newList), L.T("باركودات إضافية (اختياري)"), extras, Ui.Row(save, Ui.Help(L.IsEnglish ? "Each additional barcode is resolved by the POS barcode scanner to the same item." : "كل باركود إضافي ينتمي إلى نفس الصنف ويستخدمه ماسح الباركود في نقطة البيع.")));
        load();
        window.ShowDialog();
    }
#endif

    private void ShowImportDetails(DataGrid grid, TextBlock details, IReadOnlyList<ProductImportRow> rows)
    {
        if (grid.SelectedItem is not DataRowView selected)
        {
            details.Text = "";
            return;
        }
        // Single requires exactly one import row per line number; a duplicate or missing number
        // throws.
        var d = rows.Single(r => r.Row == Convert.ToInt32(selected["السطر"], System.Globalization.CultureInfo.InvariantCulture));
        // An empty sale or purchase unit falls back to the base unit, so the shown ratio reads
        // against the item's own unit.
        var saleUnit = d.SaleUnit.Length == 0 ? d.Unit : d.SaleUnit;
        // With no explicit sale price, the price is the unit price times the sale factor, rounded
        // to the currency's minor digits: 2.5 × 12 gives 30.00 for a two-digit currency.
        var price = d.SalePrice ?? decimal.Round(d.Price * d.SaleFactor, CurrencyCatalog.Get(_baseCurrency).MinorDigits);
        var kind = L.T(d.Kind == "recipe" ? "وصفة" : d.Kind == "service" ? "خدمة" : d.Kind == "raw" ? "مادة خام" : "مخزون");
        details.Text = L.IsEnglish
            ? $"{d.Category} • {kind} • Purchase: {(d.PurchaseUnit.Length == 0 ? d.Unit : d.PurchaseUnit)} = {d.PurchaseFactor:0.#########} {d.Unit} • Sale: {saleUnit} = {d.SaleFactor:0.#########} {d.Unit}\nSelling price: {price.ToString(Ui.NumberFormat(_baseCurrency), System.Globalization.CultureInfo.InvariantCulture)} {_baseCurrency} • Additional barcodes: {(d.AdditionalBarcodes.Length == 0 ? "None" : d.AdditionalBarcodes)}"
            : $"{d.Category} • {kind} • الشراء: {(d.PurchaseUnit.Length == 0 ? d.Unit : d.PurchaseUnit)} = {d.PurchaseFactor:0.#########} {d.Unit} • البيع: {saleUnit} = {d.SaleFactor:0.#########} {d.Unit}\nسعر البيع: {price.ToString(Ui.NumberFormat(_baseCurrency), System.Globalization.CultureInfo.InvariantCulture)} {_baseCurrency} • باركودات إضافية: {(d.AdditionalBarcodes.Length == 0 ? "لا توجد" : d.AdditionalBarcodes)}";
        details.ToolTip = details.Text;
    }
}
