using Bravivia.Core;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;

namespace Bravivia.Desktop;

public sealed partial class MainWindow : Window
{
    internal FormWindow AssetForm(long? id = null)
    {
        // Amounts are typed in the view currency and converted to the base currency before they
        // are stored, so the same number can be saved as a different base amount.
        var currency = Ui.ViewCurrency(_baseCurrency);
        // Single throws when no asset has this id, so an id that is not among the listed assets
        // fails here rather than opening a new-asset form.
        var existing = id is null ? null : _store.FixedAssets(false).Single(a => a.Id == id);
        if (existing is not null)
            return new FormWindow("تعديل: " + existing.Name, new[]
            {
                new Field("name", "اسم الأصل", existing.Name),
                new Field("category", "التصنيف", existing.Category),
                new Field("note", "ملاحظات", existing.Note, null, false, false, true),
                new Field("active", "الأصل نشط", existing.Active ? "1" : "0", null, false, true)
            }, f =>
            {
                // Only name, category, note and the active flag can be edited. Cost, date, life,
                // method, residual and funding are fixed once the asset is registered.
                _store.EditAsset(existing.Id, f.Get("name"), f.Get("category"), f.Get("note"), f.Get("active") == "1");
                _refresh?.Invoke();
            }, this, "حفظ", "أساس الإهلاك وتكلفة الاقتناء ثابتان لحماية التاريخ المحاسبي. الأرشفة لا توقف إهلاك الأصل المملوك.");
        return new FormWindow("أصل ثابت جديد", new[]
        {
            new Field("name","اسم الأصل — مثل طاولة بلياردو",""),
            new Field("category","التصنيف","معدات"),
            new Field("cost","تكلفة الاقتناء — "+currency,"0"),
            new Field("date","تاريخ الاقتناء yyyy-MM-dd",Store.Today),
            new Field("life","العمر الإنتاجي بالأشهر","60"),
            new Field("method","طريقة الإهلاك","straight",new[]{new Choice("straight","القسط الثابت"),new Choice("declining","الرصيد المتناقص المضاعف")}),
            new Field("residual","القيمة المتبقية عند نهاية العمر — "+currency,"0"),
            new Field("funding","الحساب المقابل","3000",new[]{new Choice("3000","أصل افتتاحي مقابل رأس المال"),new Choice("1100","شراء نقدي من الصندوق"),new Choice("1120","شراء من البنك / البطاقة")}),
            new Field("note","ملاحظات","",null,false,false,true)
        }, f =>
        {
            var monthsValue = f.Number("life");
            // Life must be a whole number of months from 1 to 1,200. The Truncate comparison
            // rejects fractions such as 12.5, so the later (int) cast never drops a fractional
            // part.
            if (Math.Truncate(monthsValue) != monthsValue || monthsValue < 1 || monthsValue > 1200)
                throw new BusinessException("العمر بين 1 و1,200 شهر صحيح.");
            // Cost and residual go through the same conversion, so both reach the store in base
            // currency.
            _store.RegisterAsset(f.Get("name"), f.Get("category"), Ui.ToBase(f.Get("cost"), currency, _baseCurrency),
                f.Get("date"), (int)monthsValue, f.Get("method"), Ui.ToBase(f.Get("residual"), currency, _baseCurrency),
                f.Get("funding"), f.Get("note"));
            _refresh?.Invoke();
        }, this, "تسجيل الأصل",
            "يبدأ الاستحقاق بعد شهر من تاريخ الاقتناء. يوزع القسط الثابت القيمة القابلة للإهلاك بالتساوي. المتناقص يطبق معدل 2 ÷ عدد أشهر العمر على القيمة الدفترية، ويسوي المتبقي في آخر فترة.");
    }
    internal Window AssetScheduleWindow(long? id = null)
    {
        var window = new Window
        {
            Owner = this,
            Title = id is null ? "مراجعة إهلاك الأصول" : "جدول إهلاك الأصل",
            Width = 1100,
            Height = 760,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        KeyboardActions.DialogKeys(window);
        var root = new DockPanel { Margin = new Thickness(22) };
        var date = Ui.DateInput(DateTime.Today);
        AutomationProperties.SetAutomationId(date, "DepreciationThrough");
        DataGrid grid = Ui.Grid(new DataTable());
        AutomationProperties.SetAutomationId(grid, "DepreciationSchedule");
        var summary = Ui.Text("", 18, true);
        var title = new StackPanel();
        title.Children.Add(Ui.Text("حساب تلقائي • اعتماد بعد المراجعة", 25, true));
        title.Children.Add(Ui.Row(Ui.Text("اعتماد المستحق حتى", 15), date, Ui.Button("عرض", Refresh, primary: true)));
        title.Children.Add(summary);
        title.Children.Add(Ui.Text("تبقى القيمة الحالية على أساس القيود المعتمدة. استحقاق فترة مغلقة يُعتمد كتعويض في أول يوم مفتوح، مع حفظ تاريخ الاستحقاق الأصلي. لا يُغيّر الاعتماد المكرر أي مبلغ.", 13));
        DockPanel.SetDock(title, Dock.Top);
        root.Children.Add(title);
        var actions = Ui.Row(Ui.Button("اعتماد الإهلاك المستحق", Post, automationId: "PostDepreciation"),
            Ui.Button("تصدير الجدول", Export, primary: true),
            Ui.Button("إغلاق", window.Close, primary: true));
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        root.Children.Add(TableTotals.Wrap(grid, _baseCurrency, "الإهلاك"));
        window.Content = root;

        string Through() => (date.SelectedDate ?? DateTime.Today).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        void Refresh()
        {
            try
            {
                var through = Through();
                var table = new DataTable();
                table.Columns.Add("الأصل");
                table.Columns.Add("الفترة", typeof(int));
                table.Columns.Add("تاريخ الاستحقاق");
                table.Columns.Add("الإهلاك", typeof(long));
                table.Columns.Add("المجمع", typeof(long));
                table.Columns.Add("القيمة الدفترية", typeof(long));
                table.Columns.Add("الحالة");
                int periods = 0;
                long total = 0;
                foreach (var asset in _store.FixedAssets(false).Where(a => id is null || a.Id == id))
                    foreach (var p in _store.DepreciationSchedule(asset.Id))
                    {
                        // A period is due when it is not posted yet and falls on or before the
                        // chosen date. Zero due periods means nothing is due, and the summary then
                        // says that no depreciation is created in advance.
                        var due = !p.Posted && string.CompareOrdinal(p.Due, through) <= 0;
                        if (due) { periods++; total += p.Amount; }
                        table.Rows.Add(asset.Name, p.Period, p.Due, p.Amount, p.Accumulated, p.BookValue, p.Posted ? "معتمد" : due ? "مستحق" : "لاحق");
                    }
                grid.ItemsSource = Ui.Display(table, _baseCurrency, "الإهلاك", "المجمع", "القيمة الدفترية").DefaultView;
                summary.Text = periods is 0 ? "لا توجد فترات مستحقة. لا ينشئ النظام أي إهلاك مسبقًا."
                    : $"الفترات المستحقة: {periods}. المبلغ المقترح: {Ui.Amount(total, _baseCurrency)}.";
            }
            catch (Exception exception) { grid.ItemsSource = null; summary.Text = exception.GetType() == typeof(BusinessException) ? exception.Message : "تعذر حساب جدول الإهلاك."; }
        }

        void Export() => Ui.Export(grid, "depreciation-" + Through());
        void Post()
        {
            var amount = _store.PostDepreciation(Through(), id);
            // Refresh runs after posting so the schedule shows only what is still due. Posting
            // the same date again changes no amount.
            Refresh();
            _refresh?.Invoke();
            L.Message(amount == 0 ? "لا توجد فترات مستحقة. لا ينشئ النظام أي إهلاك مسبقًا." : "تم تسجيل إهلاك الأصول: " + Ui.Amount(amount, _baseCurrency));
        }
        // The schedule is filled once before the window is returned, so it opens with data for
        // today.
        Refresh();
        return window;
    }
    private WrapPanel CatalogContext(bool sale)
    {
        var panel = new WrapPanel();
        var warehouses = _store.Warehouses(true);
        var warehouse = new ComboBox { ItemsSource = warehouses, DisplayMemberPath = nameof(NamedOption.Name), SelectedValuePath = nameof(NamedOption.Id), SelectedValue = _warehouseId, Width = 180 };
        AutomationProperties.SetAutomationId(warehouse, "CatalogWarehouse");
        AutomationProperties.SetName(warehouse, "المستودع");
        var warehouseRow = Ui.Row(Ui.Text("المستودع"), warehouse);
        // A selector with one or no options is hidden, since there is nothing to choose.
        warehouseRow.Visibility = warehouses.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        panel.Children.Add(warehouseRow);
        _catalogWarehouse = warehouse;
        // After the dropdown closes, focus goes back to the barcode input of the current page so
        // scanning can continue.
        warehouse.DropDownClosed += (_, _) => ScannerFocus.Return(this, () => sale ? _posBarcodeInput : _purchaseBarcodeInput);
        warehouse.SelectionChanged += (_, _) =>
        {
            // This guard ignores a null selection and a reselection of the current warehouse, and
            // it ends the re-entry caused by the revert below.
            if (warehouse.SelectedValue is not long id || id == _warehouseId) return;
            // While a sale cart or a purchase has lines, the choice is reverted. Setting
            // SelectedValue fires SelectionChanged again, but the id now equals _warehouseId, so
            // the guard above returns and no loop starts.
            if (_cart.Count > 0 || _purchase.Count > 0) { warehouse.SelectedValue = _warehouseId; return; }
            _warehouseId = id;
            // The page is rebuilt so it uses the newly chosen warehouse.
            if (sale) Pos(); else Purchases();
        };
        // The purchase page has no price selector, so the field is cleared and UpdateCatalogLocks
        // skips it.
        _catalogPrices = null;
        if (sale)
        {
            var prices = _store.PriceLists(true);
            var priceCombo = new ComboBox { ItemsSource = prices, DisplayMemberPath = nameof(NamedOption.Name), SelectedValuePath = nameof(NamedOption.Id), SelectedValue = _posPriceListId, Width = 170 };
            AutomationProperties.SetAutomationId(priceCombo, "CatalogPriceList");
            AutomationProperties.SetName(priceCombo, "قائمة الأسعار");
            var priceRow = Ui.Row(Ui.Text("قائمة الأسعار"), priceCombo);
            priceRow.Visibility = prices.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            panel.Children.Add(priceRow);
            _catalogPrices = priceCombo;
            priceCombo.DropDownClosed += (_, _) => ScannerFocus.Return(this, () => _posBarcodeInput);
            priceCombo.SelectionChanged += (_, _) =>
            {
                if (priceCombo.SelectedValue is not long id || id == _posPriceListId) return;
                // The price list is locked only by the sale cart; purchase lines do not affect it.
                if (_cart.Count > 0) { priceCombo.SelectedValue = _posPriceListId; return; }
                _posPriceListId = id;
                Pos();
            };
        }
        UpdateCatalogLocks();
        return panel;
    }
    private void UpdateCatalogLocks()
    {
        if (_catalogWarehouse is not null)
        {
            // The warehouse stays disabled while either the cart or the purchase has lines, which
            // matches the revert rule in SelectionChanged.
            _catalogWarehouse.IsEnabled = _cart.Count == 0 && _purchase.Count == 0;
            _catalogWarehouse.ToolTip = L.T("أفرغ أو علّق السلة قبل تغيير المستودع.");
        }
        if (_catalogPrices is not null)
        {
            _catalogPrices.IsEnabled = _cart.Count == 0;
            _catalogPrices.ToolTip = L.T("أفرغ أو علّق السلة قبل تغيير قائمة الأسعار.");
        }
    }
    /// <summary>
    /// Stock is expressed in the line's unit. For example, 24 base pieces with a unit factor of 12
    /// gives 2 available. With no unit, the factor is 1.
    /// </summary>
    private decimal CartAvailability(Product product, CartLine line) =>
        product.Quantity / (line.Unit is null ? 1 : _store.Unit(product.Id, line.Unit, false).Factor);
    private void CustomerCollections()
    {
        var rows = _store.CollectionCustomers();
        var table = new DataTable();
        table.Columns.Add("الرقم", typeof(long));
        table.Columns.Add("الاسم");
        table.Columns.Add("الهاتف");
        table.Columns.Add("المستحق", typeof(long));
        foreach (var row in rows) table.Rows.Add(row.Id, row.Name, row.Phone, row.Outstanding);
        var grid = Ui.Grid(Ui.Display(table, _baseCurrency, "المستحق"));
        var search = new TextBox { MinWidth = 180, Width = 260, ToolTip = L.T("بحث بالاسم") };
        search.TextChanged += (_, _) => Ui.Filter(grid, search.Text);
        var root = new DockPanel();
        var actions = Ui.Row(search, Ui.Button("تسديد", () => ContactPayment(grid), automationId: "ContactPayment"));
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);
        root.Children.Add(Ui.Card(TableTotals.Wrap(grid, _baseCurrency, "المستحق")));
        KeyboardActions.OpenOnDoubleClick(grid, () => ContactPayment(grid));
        SetPage("العملاء", root, CustomerCollections);
    }
#if false // Old body: PayInvoiceDue and Ui money helpers Core and Ui lack; MainWindow.Shell.cs builds it around StatementScope on PayDocument.
    internal Window ContactPaymentsWindow(long contactId)
    {
        // This first load is used only for the customer name in the title and header. Load fetches
        // the invoice rows.
        var account = _store.ContactUnpaidInvoices(contactId);
        var window = new Window { Owner = this, Title = L.T("تسديد فواتير العميل") + " — " + account.Name, Width = 900, Height = 600, MinWidth = 420, MinHeight = 340, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        KeyboardActions.DialogKeys(window);
        var root = new DockPanel { Margin = new Thickness(16) };
        var header = new StackPanel();
        header.Children.Add(Ui.Text(account.Name, 23, true));
        var balance = Ui.Text("", 19, true);
        header.Children.Add(balance);
        header.Children.Add(Ui.Text("اختر فاتورة غير مسددة ثم أدخل المبلغ المقبوض. يمكنك التسديد جزئيًا.", 13));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var grid = Ui.Grid(new DataTable());
        AutomationProperties.SetAutomationId(grid, "ContactUnpaidInvoices");
        var pay = Ui.Button("تسديد الفاتورة المختارة", () => PayInvoice(), automationId: "PayContactInvoice");
        var actions = Ui.Row(pay, Ui.Button("تحديث", () => Load(), primary: true), Ui.Button("إغلاق", window.Close, primary: true));
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        root.Children.Add(Ui.Card(TableTotals.Wrap(grid, _baseCurrency, "الإجمالي", "المدفوع", "المرتجع", "المستحق")));
        grid.SelectionChanged += (_, _) => UpdatePayAvailability();
        KeyboardActions.Configure(grid, new RowAction("تسديد الفاتورة المختارة", () => PayInvoice()));
        KeyboardActions.OpenOnDoubleClick(grid, () => PayInvoice());
        window.Content = root;
        Load();
        window.Loaded += (_, _) => ScannerFocus.Return(window, () => grid);
        // The list is reloaded when the window closes. Load reports its own errors, so a failure
        // here does not escape.
        window.Closed += (_, _) => Load();
        return window;
        // When invoiceId is given, that invoice is reselected and scrolled into view after
        // reloading. If it was fully paid and dropped from the list, nothing is selected.
        void Load(long? invoiceId = null)
        {
            try
            {
                var rows = _store.ContactUnpaidInvoices(contactId);
                // The balance is the sum of Due over the unpaid invoices that were returned.
                balance.Text = $"{L.T("المستحق لفواتير آجلة:")} {Ui.Money(rows.Sum(row => row.Due), _baseCurrency)}";
                grid.ItemsSource = Ui.Display(Ui.Tabulate(rows.Select(row => new { row.Id, row.Number, row.Date, row.Total, row.Paid, row.Returned, row.Due })), _baseCurrency, "الإجمالي", "المدفوع", "المرتجع", "المستحق");
                if (invoiceId is not null)
                    foreach (var view in grid.Items.OfType<DataRowView>())
                        if ((long)view["الرقم"] == invoiceId.Value) { grid.SelectedItem = view; grid.ScrollIntoView(view); break; }
                UpdatePayAvailability();
            }
            catch (Exception exception) { Ui.ErrorDialog(exception, UserMessages.ForException(exception, "تعذر تحميل آجل العميل.")); }
        }
        // Pay is enabled only when a row is selected and its due amount is positive.
        void UpdatePayAvailability() => pay.IsEnabled = grid.SelectedItem is DataRowView { Row: { } row } && (long)row["المستحق"] > 0;
        void PayInvoice()
        {
            if (grid.SelectedItem is not DataRowView { Row: { } row }) return;
            var invoiceId = (long)row["الرقم"];
            var due = (long)row["المستحق"];
            // The due amount is checked again because the double-click and keyboard actions call
            // this method even when the button is disabled.
            if (due <= 0) return;
            if (new FormWindow(L.T("تسديد فاتورة"), new[]
                { new Field("amount", L.T("المبلغ المقبوض"), Ui.ViewAmount(due, _baseCurrency)),
                  new Field("note", L.T("ملاحظة التسديد"), "", null, false, false, true) },
                fields =>
                {
                    // The entered amount is converted from the view currency to base. The store is
                    // responsible for rejecting amounts above the due.
                    _store.PayInvoiceDue(invoiceId, Ui.ToBase(fields.Get("amount"), Ui.ViewCurrency(_baseCurrency), _baseCurrency), fields.Get("note"));
                    // The list is reloaded inside the form callback, so the grid already shows the
                    // new due before the confirmation appears.
                    Load(invoiceId);
                }, window, L.T("تسديد"), L.T("يُقبل أي مبلغ لا يتجاوز المستحق. يُرحّل الجزء المسدد فقط لصندوق الكاشير أو بنكها.")).ShowDialog() == true)
                Ui.Confirm(L.T("تم تسديد الفاتورة."));
        }
    }
#endif
    internal DashboardData? LastDashboard { get; private set; }
    private static void Id(DependencyObject element, string id) => AutomationProperties.SetAutomationId(element, id);
}
