using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Bravivia.Core;
using Bravivia.Infrastructure;
using WpfButton = System.Windows.Controls.Button;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MediaBrush = System.Windows.Media.Brush;

namespace Bravivia.Desktop;

public sealed partial class MainWindow : Window
{
    private void ShowReplicaRecovery(SynchronizationWorker worker)
    {
        // Nothing is exported or shown unless leaving the current work is confirmed first.
        if (!ConfirmExit()) return;
        var review = _store.ExportSynchronizationReview();
        Window window = new() { Owner = this, Title = Localized("مراجعة واستعادة المزامنة", "Review & recover synchronization"), Width = 820, Height = 720, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var body = new StackPanel { Margin = new Thickness(22) };
        body.Children.Add(Ui.Text(Localized("اعتماد بيانات الخادم مع حفظ كل العمل المحلي", "Use server data and preserve all local work"), 23, true));
        body.Children.Add(Ui.Text(Localized("ستُحفظ نسخة موثقة وكاملة من هذه الشركة وكل العمليات غير المرفوعة. ستُفتح نسخة جديدة من الخادم وتصبح النسخة القديمة مؤرشفة. راجع العمليات المؤرشفة مع الخادم قبل إعادة إدخال أي فاتورة أو دفعة؛ لن تُرحّل هذه العمليات تلقائيًا.", "A verified full backup and every unuploaded operation will be retained. A fresh server replica will open and this replica will be archived. Compare archived work with the server before re-entering any invoice or payment; these operations are not posted automatically."), 15));
        body.Children.Add(Ui.Text(Localized("العمليات التي تحتاج مراجعة: ", "Operations requiring reconciliation: ") + review.Operations.Count.ToString(), 18, true));
        var operations = new StackPanel();
        foreach (var entry in review.Operations)
        {
            operations.Children.Add(Ui.Text(entry.CreatedAt + " · " + entry.Method + " · " + entry.State, 13, true));
            // A reason line is added only when the entry has one.
            if (entry.Reason.Length > 0) operations.Children.Add(Ui.Text(L.T(entry.Reason), 12));
        }
        body.Children.Add(Ui.Card(Ui.Scroll(operations)));
        body.Children.Add(Ui.Text(Localized("كلمة مرور المدير في السحابة", "Cloud administrator password")));
        var secret = new PasswordInput();
        body.Children.Add(secret);
        body.Children.Add(Ui.Text(Localized("اكتب SERVER لتأكيد اختيار بيانات الخادم", "Type SERVER to confirm choosing server data")));
        var confirm = new TextBox { FlowDirection = System.Windows.FlowDirection.LeftToRight };
        body.Children.Add(confirm);
        var acknowledgment = new CheckBox { Content = Localized("سأراجع العمليات المؤرشفة قبل إعادة إدخالها لمنع التكرار.", "I will reconcile archived operations before re-entering them to prevent duplicates.") };
        body.Children.Add(acknowledgment);
        var status = Ui.Text("");
        body.Children.Add(status);
        var busy = false;
        ReplicaRecoveryResult? recovered = null;
        body.Children.Add(Ui.Row(Ui.Button(Localized("أرشفة وإنشاء النسخة الجديدة", "Archive & create replacement"), async () =>
        {
            // Ignore repeated clicks while a recovery is already in progress.
            if (busy) return;
            // Both the exact word SERVER (surrounding spaces ignored) and the ticked
            // acknowledgment are required before anything is archived.
            if (confirm.Text.Trim() != "SERVER" || acknowledgment.IsChecked != true)
            { status.Text = Localized("أكمل التأكيد والموافقة على المراجعة أولًا.", "Complete the confirmation and reconciliation acknowledgment first."); return; }
            busy = true; body.IsEnabled = false; status.Text = Localized("جارٍ التحقق والأرشفة والتنزيل…", "Verifying, archiving and downloading…");
            try
            {
                // Read the password and username before the await, so the recovery uses the values
                // as they were when the button was pressed.
                var password = secret.Password;
                var username = _store.User.Username;
                // Synchronization stays paused for the whole replacement, so the worker cannot
                // upload or pull into the replica being archived.
                recovered = await worker.WithSynchronizationPausedAsync(profile =>
                    ReplicaRecovery.ReplaceWithServerAsync(profile, _store, username, password));
                // Clear busy before setting DialogResult. Setting it closes the window, and the
                // Closing handler would cancel that close while busy is still true.
                busy = false;
                window.DialogResult = true;
            }
            catch (Exception error) { App.Log(error); status.Text = L.T(error.Message); }
            finally
            {
                // Runs on success and on failure, so the typed administrator password never stays
                // in the box after an attempt.
                busy = false; body.IsEnabled = true; secret.Clear();
            }
        }, false, "ConfirmReplicaRecovery"),
            Ui.Button("إلغاء", window.Close, true))); window.Content = Ui.Scroll(body);
        // Block closing, including the title-bar close, while the archive and download run.
        // Otherwise the dialog could go away mid-recovery.
        window.Closing += (_, e) => { if (busy) e.Cancel = true; };
        InitialFocus.Prefer(window, secret);
        // Switch companies only when the dialog closed through a successful recovery. Cancel or a
        // failed attempt leaves the current company open.
        if (window.ShowDialog() == true && recovered is not null)
        {
            App.NextCompanyPath = DatabaseProfiles.FileName(recovered.Replacement);
            // Both carts are emptied because their lines belong to the archived replica, not the
            // fresh one.
            SwitchCompany = true; _cart.Clear(); _purchase.Clear(); Close();
        }
    }

    internal void Inventory()
    {
        System.Windows.Controls.DockPanel panel = new();
        var warehouse = new ComboBox { ItemsSource = _store.Warehouses(false), SelectedValuePath = "Id", DisplayMemberPath = "Name", SelectedValue = _inventoryWarehouse, Width = 200 };
        System.Windows.Automation.AutomationProperties.SetAutomationId(warehouse, "InventoryWarehouse");
        var zeros = new CheckBox { Content = L.T("إظهار الأرصدة الصفرية"), IsChecked = false };
        var expired = new CheckBox { Content = L.T("المنتهي والقريب فقط"), IsChecked = false };
        var grid = Ui.Grid(new System.Data.DataTable());
        System.Windows.Automation.AutomationProperties.SetAutomationId(grid, "LotList");
        var tools = new WrapPanel();
        tools.Children.Add(Ui.Text("المستودع", 15)); tools.Children.Add(warehouse);
        tools.Children.Add(Ui.Button("مستودع جديد", () => WarehouseForm(0).ShowDialog(), automationId: "NewWarehouse")); tools.Children.Add(Ui.Button("تعديل المستودع", () => WarehouseForm(_inventoryWarehouse).ShowDialog()));
        tools.Children.Add(Ui.Button("جرد جماعي", () => StockCountWindow(_inventoryWarehouse).ShowDialog(), false, "BulkStockCount"));
        tools.Children.Add(Ui.Button("تحويل بين المستودعات", () => StockTransferForm(Ui.Selected(grid)).ShowDialog(), true, "TransferStock"));
        tools.Children.Add(Ui.Button("مطابقة أرصدة المستودعات", () => ShowTable("مطابقة أرصدة المستودعات", _store.LocationReconciliation()))); tools.Children.Add(Ui.Button("تصدير", () => Ui.Export(grid, "المستودعات")));
        tools.Children.Add(zeros); tools.Children.Add(expired);
        void LoadLots()
        {
            // An inventory warehouse of 0 means all warehouses and is passed as null. Zero
            // balances are dropped unless the checkbox asks for them. Value is balance times cost,
            // for example 12 × 2.5 = 30. A lot counts as expired only when its expiry is strictly
            // before today; a lot expiring today still shows as available.
            var table = new System.Data.DataTable(); var soon = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            foreach (var c in new[] { "الصنف", "المستودع", "الدفعة", "الصلاحية", "الرصيد", "الوحدة", "التكلفة", "القيمة", "الحالة", "الرقم", "WarehouseId", "ProductId" }) table.Columns.Add(c, c == "الرصيد" ? typeof(decimal) : c is "الرقم" or "WarehouseId" or "ProductId" ? typeof(long) : typeof(string));
            foreach (var x in _store.Lots(_inventoryWarehouse==0?null:_inventoryWarehouse).Where(x => (zeros.IsChecked == true || x.Balance != 0) && (expired.IsChecked != true || x.Expiry != null && string.CompareOrdinal(x.Expiry, soon) <= 0)))
                table.Rows.Add(x.Product, x.Warehouse, x.Code, x.Expiry, x.Balance, x.Unit, Ui.Amount(Money.Round(x.UnitCost), _baseCurrency), Ui.Amount(Money.Round(x.Balance * x.UnitCost), _baseCurrency),
                    x.Expiry != null && DateOnly.Parse(x.Expiry) < DateOnly.FromDateTime(DateTime.Today) ? L.T("منتهية") : L.T("متاحة"), x.Id, x.WarehouseId, x.ProductId);
            grid.ItemsSource = table.DefaultView;
            // With no rows there may be no generated columns, so indexing would fail.
            if (grid.Columns.Count > 0)
            {
                // Columns 9, 10 and 11 are Id, WarehouseId and ProductId, following the order of
                // the projection above. They stay in the rows for actions but are hidden. If that
                // order changes, these indexes must change too.
                grid.Columns[9].Visibility = Visibility.Hidden; grid.Columns[10].Visibility = Visibility.Hidden;
                grid.Columns[11].Visibility = Visibility.Hidden; 
            }
        }
        // An empty selection falls back to warehouse 1. The working warehouse is never left at 0:
        // choosing "all" keeps working warehouse 1.
        warehouse.SelectionChanged += (_, _) => { _inventoryWarehouse = (long?)warehouse.SelectedValue ?? 1;  _warehouseId = _inventoryWarehouse == 0 ? 1 : _inventoryWarehouse; LoadLots(); };
        zeros.Checked += (_, _) => LoadLots(); zeros.Unchecked += (_, _) => LoadLots(); expired.Checked += (_, _) => LoadLots(); expired.Unchecked += (_, _) => LoadLots();
        KeyboardActions.Toolbar(grid, tools, "تحويل بين المستودعات");
        ToolbarMenu.Group(tools, "المستودعات", "WarehouseActions", ["NewWarehouse", "تعديل المستودع"]);
        ToolbarMenu.Group(tools, "إجراءات المخزون", "InventoryActions",
            ["TransferStock", "مطابقة أرصدة المستودعات", "تصدير"],
            false, button => System.Windows.Automation.AutomationProperties.GetAutomationId(button) == "TransferStock");
        DockPanel.SetDock(tools, Dock.Top); panel.Children.Add(tools);
        var note = Ui.Text("يُصرف المخزون حسب أقرب صلاحية أولًا. الدفعات المنتهية قبل اليوم لا تُستخدم في البيع أو الوصفات. التحويل يحفظ الدفعة والصلاحية ولا يغيّر القيمة الإجمالية.", 13);
        DockPanel.SetDock(note, Dock.Bottom); panel.Children.Add(note);
        panel.Children.Add(Ui.Card(grid, new Thickness(4)));
        LoadLots();
        SetPage("المستودعات والجرد والصلاحية", panel, Inventory);
    }

    internal FormWindow WarehouseForm(long id)
    {
        var item = _store.Warehouses(false).FirstOrDefault(warehouse => warehouse.Id == id);
        return new FormWindow(id == 0 ? "مستودع جديد" : "تعديل المستودع", new[] { new Field("name", "اسم المستودع", item?.Name ?? ""), new Field("active", "المستودع نشط", item is null || item.Active ? "1" : "0", null, false, true) },
            f => { if (id == _warehouseId && f.Get("active") == "0")
                {
                    // This applies only when deactivating the current working warehouse. Open sale
                    // or purchase lines would otherwise point at an inactive warehouse.
                    if (_cart.Count > 0 || _purchase.Count > 0)
                        throw new BusinessException("أفرغ سلتي البيع والشراء قبل إيقاف المستودع.");
                }
                var savedWarehouse = _store.SaveWarehouse(id, f.Get("name"), f.Get("active") == "1");
                // After saving an inactive warehouse, the inventory view moves to warehouse 1.
                _inventoryWarehouse=f.Get("active")=="1"?savedWarehouse:1;
                // If the deactivated warehouse was the working one, the working warehouse falls
                // back to 1.
                if (f.Get("active") != "1" && _warehouseId == savedWarehouse)
                { _warehouseId = 1; }
                Inventory(); }, this, "حفظ");
    }

    internal FormWindow StockTransferForm(long lotId)
    {
        var lot = _store.Lots().Single(l => l.Id == lotId);
        // Only active warehouses other than the lot's own are offered as destinations.
        var destinations = _store.Warehouses(true).Where(w => w.Id != lot.WarehouseId).Select(w => new Choice(w.Id.ToString(CultureInfo.InvariantCulture), w.Name)).ToList();
        if (destinations.Count == 0) throw new BusinessException("أضف مستودعًا ثانيًا أولًا.");
        // Each unit is labelled with its factor in the lot's unit, for example "Box = 12 Piece".
        var units = _store.Units(lot.ProductId).Select(u => new Choice(u.Name, u.Name + " = " + u.Factor.ToString("#,##0.#########", CultureInfo.InvariantCulture) + " " + lot.Unit)).ToList();
        return new FormWindow("تحويل: " + lot.Product, new[] { new Field("destination", "إلى المستودع", "", destinations),
            new Field("unit", "وحدة التحويل", lot.Unit, units), new Field("quantity", "الكمية", "1"),
            new Field("reason", "سبب التحويل", "") },
            f => { _store.TransferStock(lot.WarehouseId, long.Parse(f.Get("destination"), CultureInfo.InvariantCulture), new[] { new StockTransferLine(lot.ProductId, f.Number("quantity"), f.Get("unit"), lot.Code.Length == 0 ? null : lot.Code) }, f.Get("reason")); Inventory(); }, this, "اعتماد التحويل",
                "من: " + lot.Warehouse + " • الدفعة: " + (lot.Code.Length == 0 ? "حسب أقرب صلاحية" : lot.Code) + " • الرصيد: " + lot.Balance.ToString("#,##0.###", CultureInfo.InvariantCulture) + " " + lot.Unit);
    }

#if false // StockCountWindow is built from MainWindow.StockCount.cs; this version needs rows and rules that exist nowhere.
    internal Window StockCountWindow(long warehouse)
    {
        var currency = Ui.ViewCurrency(_baseCurrency); var rows = new List<CountRow>(); var loadedOpening = false;
        Window window = new() { Owner = this, Title = L.T("جرد جماعي"), Width = 1200, Height = 800, WindowState = WindowState.Maximized, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        DockPanel panel = new() { Margin = new Thickness(22) };
        // Single throws if the warehouse id is not among the listed warehouses.
        var header = new StackPanel(); header.Children.Add(Ui.Text("جرد: " + _store.Warehouses(false).Single(w => w.Id == warehouse).Name, 25, true));
        header.Children.Add(Ui.Text("أدخل الكمية المعدودة لكل دفعة بوحدة التخزين. التكلفة عند الزيادة — " + currency + " لكل وحدة تخزين، وتقبل كسور العملة. الرصيد لن يتغير حتى الاعتماد."));
        var reason = new TextBox { Text = "جرد فعلي" }; System.Windows.Automation.AutomationProperties.SetAutomationId(reason, "CountReason"); header.Children.Add(reason);
        var openingBalance = new CheckBox { Content = L.T("جرد افتتاحي مقابل رأس المال — للأصناف غير المستخدمة فقط"), IsChecked = false };
        System.Windows.Automation.AutomationProperties.SetAutomationId(openingBalance, "OpeningStockCount");
        header.Children.Add(openingBalance);
        DockPanel.SetDock(header, Dock.Top); panel.Children.Add(header);
        var grid = new DataGrid { AutoGenerateColumns = false, IsReadOnly = false, CanUserAddRows = false, CanUserDeleteRows = false,
            ColumnWidth = new DataGridLength(1, DataGridLengthUnitType.Star) };
        System.Windows.Automation.AutomationProperties.SetAutomationId(grid, "CountLines");
        Column("الصنف", "Product", false, false); Column("الوحدة", "Unit", false, false); Column("الدفعة", "Batch", false, false);
        Column("الصلاحية", "Expiry", false, false); Column("رصيد النظام", "Expected", false, false); Column("المعدود فعليًا", "Actual", true, false); Column("تكلفة الزيادة — " + currency, "Cost", true, true);
        var footer = new StackPanel();
        footer.Children.Add(Ui.Text("تُسجل فروق الكميات والتكلفة بقيود وحركات مخزون. إذا تغير المخزون أثناء الجرد، يجب إعادة التحميل. لا تترك بيعًا أو شراءً جاريًا أثناء العد.", 13));
        footer.Children.Add(Ui.Row(Ui.Button("اعتماد الجرد", Post, false, "PostStockCount"), Ui.Button("إعادة تحميل الأرصدة", Load, true, "ReloadStockCount"), Ui.Button("إلغاء", window.Close, true)));
        DockPanel.SetDock(footer, Dock.Bottom); panel.Children.Add(footer);
        panel.Children.Add(grid); window.Content = panel; Load(); return window;

        void Column(string header, string binding, bool editable, bool money)
        {
            var column = new DataGridTextColumn { Header = L.T(header), Binding = new Binding(binding) { Mode = editable ? BindingMode.TwoWay : BindingMode.OneWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, IsReadOnly = !editable };
            System.Windows.Automation.AutomationProperties.SetName(column, column.Header?.ToString() ?? header);
            if (!editable) column.ElementStyle = AmountRules.TextStyle(); else if (money) column.EditingElementStyle = AmountRules.MoneyEditStyle();
            else column.EditingElementStyle = AmountRules.AmountEditStyle();
            grid.Columns.Add(column);
        }
        void Clear()
        { reason.Text = "جرد فعلي"; openingBalance.IsChecked = false; grid.ItemsSource = null; }

        bool openingMode() => openingBalance.IsChecked == true;

        void Load()
        {
            var opening = openingMode();
            Clear();
            openingBalance.IsChecked = opening; loadedOpening = opening;
            // Rows are replaced wholesale, so reloading discards any unposted counts typed into
            // the grid.
            grid.ItemsSource = rows = opening
                ? _store.OpeningStockCountRows(warehouse)
                : _store.StockCountRows(warehouse);
        }
        void Post()
        {
            // An empty sheet cannot be posted.
            if (rows.Count == 0) throw new BusinessException(L.T("لا توجد أرصدة في هذا المستودع."));
            var stock = new List<StockCountLine>();
            var opening = new List<OpeningStockLine>();
            foreach (var row in rows)
            {
                // Rows whose Changed flag is false are skipped entirely.
                if (!row.Changed) continue;
                // Reject a fractional count, such as 2.5, whenever StockUsesWholeUnits is true
                // for the row's base unit and count unit.
                if (CurrencyRules.StockUsesWholeUnits(row.BaseUnit, row.Unit) && Math.Abs(row.Actual - Math.Truncate(row.Actual)) > decimal.Zero)
                    throw new BusinessException(L.T("الكمية المعدودة لكل دفعة يجب أن تكون عددًا صحيحًا بوحدة ") + row.Unit + ".");
                if (loadedOpening)
                {
                    // Opening counts record only increases against capital. A row equal to or
                    // below the system balance aborts the whole post.
                    if (row.Difference <= 0)
                        throw new BusinessException(L.T("الجرد الافتتاحي لا يسجل النقص؛ استخدم الجرد العادي."));
                    // Cost is normalized to the currency's precision before it is sent, and the
                    // normalized value is written back to the row so the grid shows it.
                    row.Cost = CurrencyRules.NormalizeMoney(currency, row.Cost);
                    opening.Add(new OpeningStockLine(row.ProductId, row.LotId, row.Difference, row.Unit, row.Cost));
                    continue;
                }
                // A shortage or an unchanged count carries no cost. Only a surplus needs a unit
                // cost.
                if (row.Difference <= decimal.Zero) { stock.Add(new StockCountLine(row.LotId, row.Unit, row.Actual)); continue; }
                row.Cost = CurrencyRules.NormalizeMoney(currency, row.Cost);
                stock.Add(new StockCountLine(row.LotId, row.Unit, row.Actual, row.Cost));
            }
            if (loadedOpening)
            {
                // Posting an opening count with no increase at all is refused.
                if (opening.Count == 0) throw new BusinessException(L.T("لا توجد زيادة للجرد الافتتاحي."));
                // A new request key is generated on every press, so each attempt is sent as a
                // distinct request.
                _store.PostOpeningStockCount(warehouse, new RequestKey("web-opening", Guid.NewGuid().ToString()), reason.Text, currency, opening);
            }
            else
            {
                // Normalization may drop lines. The emptiness check therefore runs after it, not
                // on the raw list.
                stock = _store.NormalizeStockCountRows(stock);
                if (stock.Count == 0) throw new BusinessException(L.T("لا توجد فروق في الجرد."));
                _store.PostStockCount(warehouse, new RequestKey("web-count", Guid.NewGuid().ToString()), reason.Text, currency, stock);
            }
            // Refresh the lot list so the posted balances show, then close the count window.
            Inventory(); window.Close();
        }
    }
#endif
}
