/*
 * Builds several pages and dialogs of the main window: a stock adjustment form, the customer and
 * supplier list, the invoice register with its filters and actions, the return dialog, the account
 * and security actions, and the theme chooser. Each page is built from `_store` queries into a
 * DataTable, shown through the `Ui` helpers and registered with `SetPage` along with its own
 * rebuild method. Filter and mode changes are written to window fields such as `_contactKind`,
 * `_invoiceKind` and the invoice date range, and the page method is then called again, so fresh
 * data and the current filters appear together. Amounts are entered in the view currency and
 * converted to `_baseCurrency` before they reach the store.
 */
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Bravivia.Core;

namespace Bravivia.Desktop;

public sealed partial class MainWindow
{
    /// <summary>
    /// `First` throws when no product has the id, and products that are not stocked are rejected
    /// before the form opens, with one message for services and another for the rest. The unit
    /// returned for a null name sets both the default unit choice and the prefilled cost. For
    /// example, a product unit cost of 250 with a unit factor of 12 prefills 3000, rounded by
    /// `Money.Round`, before `Ui.ViewInput` formats it for the base currency.
    /// </summary>
    void StockDialog(long id)
    {
        var p = _store.Products().First(x => x.Id == id);
        if (!p.IsStocked) throw new BusinessException(p.Kind == "service" ? "الخدمة تُباع دون مخزون؛ لا تحتاج إلى رصيد افتتاحي." : "أضف المخزون إلى مكونات الوصفة، مثل البن والكوب.");
        var currency = Ui.ViewCurrency(_baseCurrency);
        var selectedUnit = _store.Unit(id, null);
        new FormWindow($"تسوية مخزون: {p.Name}", [
            new Field("warehouse", "المستودع", _warehouseId.ToString(System.Globalization.CultureInfo.InvariantCulture), _store.Warehouses().Select(w => new Choice(w.Id.ToString(System.Globalization.CultureInfo.InvariantCulture), w.Name)).ToList(), false),
            new Field("unit", "وحدة الكمية والتكلفة", selectedUnit.Name, _store.Units(id).Select(u => new Choice(u.Name, u.Name)).ToList(), false),
            new Field("quantity", "التغير في الكمية بهذه الوحدة (+ إضافة / - نقص)", "0"),
            new Field("cost", "تكلفة الوحدة المختارة عند الإضافة — " + currency, Ui.ViewInput(Money.Round(p.UnitCost * selectedUnit.Factor), _baseCurrency)),
            new Field("batch", "رقم الدفعة (اختياري)", ""),
            new Field("expiry", "الصلاحية yyyy-MM-dd (اختياري)", ""),
            new Field("reason", "سبب الحركة", ""),
            new Field("opening", "رصيد افتتاحي مقابل رأس المال", "0", null, false, true)
        ], f =>
        {
            // The warehouse id is parsed with the invariant culture, which is how the choice ids
            // were written above. The cost goes from the view currency back to base. The checkbox
            // value "1" marks an opening balance, and an empty batch or expiry is sent as null
            // rather than an empty string.
            _store.AdjustStock(id, f.Number("quantity"), Ui.ToBase(f.Get("cost"), currency, _baseCurrency), f.Get("reason"), f.Get("opening") == "1",
                f.Get("unit"), long.Parse(f.Get("warehouse"), System.Globalization.CultureInfo.InvariantCulture),
                f.Get("batch").Length == 0 ? null : f.Get("batch"), f.Get("expiry").Length == 0 ? null : f.Get("expiry"));
            // The refresh callback is optional, so the adjustment is saved even when no page has
            // registered one.
            _refresh?.Invoke();
        }, this, "تسجيل الحركة").ShowDialog();
    }

    /// <summary>
    /// The id, limit and balance columns are typed as long so they keep numeric values, and
    /// `Ui.Display` formats the two money columns by name. The page always lists only the contacts
    /// of the kind held in `_contactKind`.
    /// </summary>
    internal void Contacts()
    {
        var dock = new DockPanel();
        var table = new DataTable();
        table.Columns.Add("الرقم", typeof(long)); table.Columns.Add("الاسم"); table.Columns.Add("الهاتف");
        table.Columns.Add("حد الائتمان", typeof(long)); table.Columns.Add("الرصيد", typeof(long));
        foreach (var c in _store.Contacts(_contactKind)) table.Rows.Add(c.Id, c.Name, c.Phone, c.Limit, c.Balance);
        var grid = Ui.Grid(Ui.Display(table, _baseCurrency, "حد الائتمان", "الرصيد"));
        // The kind buttons change `_contactKind` and call `Contacts` again, which rebuilds the
        // whole page with the other list.
        var toolbar = Ui.Row(Ui.Button("العملاء", () => { _contactKind = "customer"; Contacts(); }, _contactKind != "customer"),
            Ui.Button("الموردون", () => { _contactKind = "supplier"; Contacts(); }, _contactKind != "supplier"),
            Ui.Button("إضافة", () => EditContact(null), false, "AddContact"),
            Ui.Button("تعديل", () => EditContact(_store.Contacts(_contactKind).First(c => c.Id == Ui.Selected(grid, "الرقم"))), true),
            Ui.Button("تسديد", () => ContactPaymentsWindow(Ui.Selected(grid, "الرقم")).ShowDialog(), true, automationId: "ContactPayment"),
            Ui.Button("كشف حساب", () => ShowTable("كشف حساب", Ui.Display(_store.ContactStatement(Ui.Selected(grid, "الرقم"), "0001-01-01", Store.Today), _baseCurrency, "مدين", "دائن", "الرصيد"), "مدين", "دائن"), true),
            Ui.Button("تصدير", () => Ui.Export(grid, "الجهات"), true));
        KeyboardActions.Toolbar(grid, toolbar, "تعديل", "حذف / أرشفة", "المكونات / الوصفة", "رصيد / تسوية", "وحدات / باركودات / أسعار", "كشف حساب");
        DockPanel.SetDock(toolbar, Dock.Top);
        dock.Children.Add(toolbar);
        dock.Children.Add(Ui.Card(TableTotals.Wrap(grid, _baseCurrency, "الرصيد"), new Thickness(4)));
        // The statement and export buttons move under one actions menu. The statement entry is
        // enabled only while a grid row is selected, and every other entry stays enabled.
        ToolbarMenu.Group(toolbar, "إجراءات", "ContactActions", ["كشف حساب", "تصدير"],
            itemEnabled: button => !ToolbarMenu.Matches(button, "كشف حساب") || grid.SelectedItem is not null);
        SetPage("العملاء والموردون", dock, Contacts);
    }

    /// <summary>
    /// A null contact saves with id 0. In both cases the kind comes from `_contactKind`, so a new
    /// contact joins whichever list is open. The limit is converted to the base currency, and the
    /// list is rebuilt afterwards.
    /// </summary>
    void EditContact(Contact? c)
    {
        var currency = Ui.ViewCurrency(_baseCurrency);
        new FormWindow(c is null ? "جهة جديدة" : "تعديل الجهة", [
            new Field("name", "الاسم", c?.Name ?? ""),
            new Field("phone", "الهاتف", c?.Phone ?? ""),
            new Field("limit", "حد الائتمان — " + currency, Ui.ViewInput(c?.Limit ?? 0, _baseCurrency))
        ], f =>
        {
            _store.SaveContact(c?.Id ?? 0, f.Get("name"), _contactKind, f.Get("phone"), Ui.ToBase(f.Get("limit"), currency, _baseCurrency));
            Contacts();
        }, this, "حفظ").ShowDialog();
    }

    internal void Invoices()
    {
        // `MaxLength` 5 fits exactly one HH:mm value. The box runs left to right so digits and the
        // colon keep their order inside the right-to-left layout.
        static TextBox ClockBox(string value, string id)
        {
            var box = new TextBox { Text = value, Width = 74, MinWidth = 74, MaxLength = 5, FlowDirection = FlowDirection.LeftToRight, ToolTip = L.T("HH:mm — اتركه فارغًا لعرض اليوم كاملًا") };
            Id(box, id);
            AutomationProperties.SetName(box, L.T(id == "InvoiceFromTime" ? "من الساعة" : "إلى الساعة"));
            return box;
        }
        var dock = new DockPanel();
        // The deleted-invoice view is offered only to non-cashiers, and only when a query over the
        // whole date range with its flag set returns rows. Otherwise `_deletedInvoices` is reset,
        // so the page cannot stay on a view that has no toggle button.
        var canToggleDeleted = _store.User.Role is not "cashier"
            && _store.Documents(_invoiceKind, "0001-01-01", Store.Today, true).Rows.Count > 0;
        if (!canToggleDeleted) _deletedInvoices = false;
        // The stored dates and clock times are turned into local-time bounds. The register gets
        // both the date strings and the bounds, which narrow the range to the entered hours.
        var bounds = InvoiceFilters.LocalBounds(_invoiceFrom, _invoiceTo, _invoiceFromTime, _invoiceToTime, TimeZoneInfo.Local);
        var table = Ui.Display(_store.InvoiceRegister(_invoiceKind, _invoiceFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            _invoiceTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), _deletedInvoices, null, bounds.From, bounds.Before),
            _baseCurrency, "الإجمالي", "المدفوع", "المرتجع", "المستحق", "مجمل الربح");
        var grid = Ui.Grid(table);
        Id(grid, "InvoiceGrid");
        // Creation times are parsed and rewritten in local time in a fixed format. A value that
        // fails to parse is replaced with a translated placeholder instead of the raw text.
        foreach (DataRow row in table.Rows)
            if (DateTimeOffset.TryParse(row["وقت الإنشاء"].ToString(), out var created))
                row["وقت الإنشاء"] = created.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            else row["وقت الإنشاء"] = L.T("وقت غير معروف");
        var fromPicker = Ui.DateInput(_invoiceFrom);
        var toPicker = Ui.DateInput(_invoiceTo);
        Id(fromPicker, "InvoiceFromDate");
        Id(toPicker, "InvoiceToDate");
        var fromClock = ClockBox(_invoiceFromTime, "InvoiceFromTime");
        var toClock = ClockBox(_invoiceToTime, "InvoiceToTime");
        // The scope object holds the pickers, clocks, grid and table, so the toolbar handlers can
        // read the controls' current values when they are clicked.
        var scope = new InvoicesScope { owner = this, dock = dock, from = fromPicker, to = toPicker, fromClock = fromClock, toClock = toClock, grid = grid, table = table };
        void ApplyDateLayout()
        {
            // Before the first layout `ActualWidth` is 0, which counts as wide. For example, a
            // width of 1200 gives pickers 128 wide and 1400 gives 138.
            var compact = dock.ActualWidth > 0 && dock.ActualWidth < 1320;
            var dateWidth = compact ? 128 : 138;
            fromPicker.Width = toPicker.Width = dateWidth;
            fromPicker.MinWidth = toPicker.MinWidth = dateWidth;
        }
        dock.SizeChanged += (_, _) => ApplyDateLayout();
        ApplyDateLayout();
        var toolbar = new WrapPanel();
        // The kind switch rebuilds the page, so the register reloads with the current filters.
        toolbar.Children.Add(Ui.Button("المبيعات", scope.ShowSales, _invoiceKind != "sale"));
        if (_store.User.Role is not "cashier") toolbar.Children.Add(Ui.Button("المشتريات", scope.ShowPurchases, _invoiceKind != "purchase"));
        toolbar.Children.Add(Ui.Row(Ui.Text("من", 15, false), fromPicker, Ui.Text("من الساعة", 15, false), fromClock));
        toolbar.Children.Add(Ui.Row(Ui.Text("إلى", 15, false), toPicker, Ui.Text("إلى الساعة", 15, false), toClock));
        // The range is stored only when its dates and clock times pass the checks, and then the
        // page is rebuilt; an invalid clock entry stays in the boxes for correction.
        toolbar.Children.Add(Ui.Button("عرض", scope.ApplyDateRange, automationId: "ApplyInvoiceFilters"));
        toolbar.Children.Add(Ui.Button("تفاصيل / طباعة", scope.OpenReceipt));
        toolbar.Children.Add(Ui.Button(_invoiceKind == "sale" ? "الأصناف المباعة" : "الأصناف المشتراة", scope.ShowItems, automationId: "InvoiceItems"));
        // The pattern binds as `Role is ("admin" or "accountant")`, so the profit button appears
        // for sales only and only for those two roles.
        if (_invoiceKind == "sale" && _store.User.Role is "admin" or "accountant") toolbar.Children.Add(Ui.Button("التكلفة والربحية", scope.ShowProfit, automationId: "RegisterInvoiceProfit"));
        // Payment and return need a role other than cashier, and they are hidden while deleted
        // invoices are shown.
        if (_store.User.Role is not "cashier" && !_deletedInvoices)
        {
            toolbar.Children.Add(Ui.Button("تسديد", scope.PayInvoice));
            toolbar.Children.Add(Ui.Button("مرتجع", () => ReturnDialog(Ui.Selected(grid, "الرقم"))));
        }
        if (_store.User.Role == "admin") toolbar.Children.Add(Ui.Button("حذف الفاتورة", scope.DeleteInvoice, automationId: "DeleteInvoice"));
        if (canToggleDeleted) toolbar.Children.Add(Ui.Button(_deletedInvoices ? "الفواتير الحالية" : "إلغاءات الإصدار السابق",
            scope.ToggleDeleted, automationId: "ToggleDeletedInvoices"));
        toolbar.Children.Add(Ui.Button("تصدير", () => Ui.Export(grid, "الفواتير")));
        KeyboardActions.Toolbar(grid, toolbar, "تفاصيل / طباعة", "التكلفة والربحية", "تسديد", "مرتجع", "حذف الفاتورة");
        KeyboardActions.OpenOnDoubleClick(grid, scope.OpenReceipt);
        DockPanel.SetDock(toolbar, Dock.Top);
        dock.Children.Add(toolbar);
        var search = new TextBox { Text = _invoiceSearch, Margin = new Thickness(6), ToolTip = L.T("ابحث برقم الفاتورة أو الجهة أو المستخدم أو حالة الدفع") };
        Id(search, "InvoiceSearch");
        AutomationProperties.SetName(search, L.T("رقم الفاتورة أو اسم العميل"));
        // Every keystroke stores the trimmed text and filters the table again. The call right
        // after applies a stored search to the freshly built page.
        search.TextChanged += (_, _) => { _invoiceSearch = search.Text.Trim(); scope.ApplySearch(); };
        scope.ApplySearch();
        DockPanel.SetDock(search, Dock.Top);
        dock.Children.Add(search);
        // Menu items are matched by automation id or by label, and every item in this menu needs a
        // selected invoice row.
        ToolbarMenu.Group(toolbar, "إجراءات الفاتورة", "InvoiceActions",
            ["RegisterInvoiceProfit", "تسديد", "مرتجع", "DeleteInvoice"],
            itemEnabled: button => grid.SelectedItem is not null);
        ToolbarMenu.Group(toolbar, "أدوات", "InvoiceTools", ["InvoiceItems", "ToggleDeletedInvoices", "تصدير"]);
        // Each plain toolbar button is paired with a short caption for narrow windows. Buttons
        // without a listed short caption reuse their full label.
        var actionLabels = toolbar.Children.OfType<Button>().Where(b => b is not ToolbarMenu)
            .Select(button => (button.Content as string) switch
            {
                "تفاصيل / طباعة" => (Button: button, Label: (string)button.Content, Execute: "فتح"),
                "الأصناف المباعة" or "الأصناف المشتراة" => (Button: button, Label: (string)button.Content, Execute: "الأصناف"),
                "التكلفة والربحية" => (Button: button, Label: (string)button.Content, Execute: "الربح"),
                "حذف الفاتورة" => (Button: button, Label: (string)button.Content, Execute: "حذف"),
                _ => (Button: button, Label: (string)button.Content, Execute: (string)button.Content)
            })
            .ToList();
        // The null start makes the first call always apply a layout. After that, work happens only
        // when the width crosses 1180. For example, 1100 gives short captions and font 14, and
        // 1300 restores the full labels and font 15.
        bool? compactActions = null;
        void ApplyWidthLayout()
        {
            var compact = dock.ActualWidth > 0 && dock.ActualWidth < 1180;
            if (compactActions == compact) return;
            compactActions = compact;
            grid.FontSize = compact ? 14 : 15;
            foreach (var item in actionLabels) item.Button.Content = compact ? item.Execute : item.Label;
        }
        dock.SizeChanged += (_, _) => ApplyWidthLayout();
        ApplyWidthLayout();
        dock.Children.Add(Ui.Card(TableTotals.Wrap(grid, _baseCurrency, "الإجمالي", "المدفوع", "المرتجع", "المستحق", "مجمل الربح"), new Thickness(4)));
        // The title follows the view mode, and `Invoices` is registered as this page's rebuild
        // method.
        SetPage(_deletedInvoices ? "إلغاءات الإصدار السابق" : "الفواتير", dock, Invoices);
    }

    void ReturnDialog(long id)
    {
        var document = _store.GetDocument(id);
        // A line can still be returned only while its quantity exceeds the quantity already
        // returned. If no line qualifies, the dialog is refused.
        var remaining = document.Lines.Where(l => l.Quantity > l.ReturnedQty).ToList();
        if (remaining.Count == 0) throw new BusinessException("تم إرجاع الفاتورة بالكامل.");
        var fields = new List<Field>();
        // One field is made per open line, keyed by "q" plus the line id. The label shows the
        // display quantity left, to at most three decimals; for example, 5 minus 1.5 shows "3.5".
        foreach (var line in remaining)
            fields.Add(new Field("q" + line.Id, line.Name + " | متبقي: " + (line.DisplayQuantity - line.DisplayReturned).ToString("0.###", CultureInfo.InvariantCulture) + " " + line.Unit, "0"));
        fields.Add(new Field("reason", "سبب المرتجع", ""));
        fields.Add(new Field("method", "طريقة رد المبلغ", "cash", [new("cash", "نقدي"), new("card", "بطاقة / بنك")], false));
        fields.Add(new Field("restore", "إعادة مكونات الأصناف المحضّرة للمخزون — فقط إذا لم تُستهلك", "0", null, false, true));
        new FormWindow("مرتجع " + document.Number, fields, f =>
        {
            // Negative entries throw before anything is sent to the store. Zero entries are left
            // out of the dictionary, so only lines with a positive quantity are returned.
            if (remaining.Any(l => f.Number("q" + l.Id) < 0)) throw new BusinessException("كمية المرتجع لا يمكن أن تكون سالبة.");
            var quantities = remaining.Where(l => f.Number("q" + l.Id) > 0).ToDictionary(l => l.Id, l => f.Number("q" + l.Id));
            // The refund method comes from the cash or card choice, and the checkbox value "1"
            // asks for ingredients to go back to stock. The register is rebuilt afterwards to show
            // the new returned amounts.
            _store.ReturnDocument(id, quantities, f.Get("reason"), f.Get("method"), f.Get("restore") == "1");
            Invoices();
        }, this, "اعتماد المرتجع").ShowDialog();
    }

    /// <summary>
    /// Returns false when there is no active profile or its mode is neither Hybrid nor Cloud. In
    /// those cases callers fall back to their local forms. Otherwise the workspace address built
    /// from the profile's API URL opens through the shell, and an explanatory message is shown.
    /// </summary>
    bool OpenCloudIdentitySettings()
    {
        var profile = App.ActiveDatabaseProfile;
        if (profile is null || profile.Mode is not
            (Bravivia.Infrastructure.DatabaseMode.Hybrid or Bravivia.Infrastructure.DatabaseMode.Cloud))
            return false;

        var url = Bravivia.Infrastructure.CloudEndpointMigration.WorkspaceUrl(profile.ApiUrl).ToString();
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        L.Message(L.IsEnglish
            ? "In the online workspace, open Settings → Account security or Users & branch access. These changes require an online connection and will synchronize back to this desktop."
            : "في مساحة العمل عبر الإنترنت، افتح الإعدادات ← أمان الحساب أو المستخدمون وصلاحيات الفروع. تحتاج هذه التغييرات اتصالًا بالإنترنت وستُزامن إلى هذا الجهاز.",
            L.IsEnglish ? "Cloud account settings" : "إعدادات الحساب السحابي");
        return true;
    }

    /// <summary>
    /// In hybrid or cloud mode, PIN management is sent to the online workspace and the local form
    /// never opens.
    /// </summary>
    void ShowUserPin(long? userId = null)
    {
        if (OpenCloudIdentitySettings()) return;
        UserPinForm(userId).ShowDialog();
    }

    /// <summary>
    /// The same cloud check comes first, so the local password form appears only for other database
    /// modes. The store receives the old and new passwords as typed.
    /// </summary>
    void ShowOwnPassword()
    {
        if (OpenCloudIdentitySettings()) return;
        new FormWindow("تغيير كلمة المرور", [
            new Field("old", "كلمة المرور الحالية", "", null, true),
            new Field("new", "كلمة المرور الجديدة", "", null, true)
        ], f => _store.ChangePassword(f.Get("old"), f.Get("new")), this, "حفظ").ShowDialog();
    }

    void OpenWorkflowGuide()
    {
        // The guide is looked for only beside the application root. A missing file raises a
        // BusinessException instead of a shell error.
        var path = Path.Combine(App.Root, "WORKFLOW_AR.html");
        if (!File.Exists(path)) throw new BusinessException("دليل دورة العمل موجود في النسخة المحمولة الكاملة؛ انسخ مجلد البرنامج كاملًا.");
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// The card shows the signed-in user's name and username, with lock, PIN, password and sign-out
    /// actions.
    /// </summary>
    Border PersonalSettings()
    {
        var panel = new StackPanel
        {
            Children =
            {
                Ui.Text("حسابي والأمان", 23, true),
                Ui.Text($"{_store.User.Name} • {_store.User.Username}", 15, false)
            }
        };
        var actions = new WrapPanel();
        actions.Children.Add(Ui.Button("قفل الشاشة", Lock, automationId: "Lock"));
        actions.Children.Add(Ui.Button("رمز PIN الخاص بي", () => ShowUserPin(), automationId: "OwnPIN"));
        actions.Children.Add(Ui.Button("كلمة مروري", ShowOwnPassword, automationId: "OwnPassword"));
        actions.Children.Add(Ui.Button("تبديل الشركة", SignOut, automationId: "SwitchCompany"));
        panel.Children.Add(actions);
        panel.Children.Add(Ui.Text("F9 يقفل الشاشة فورًا. رقم PIN اختياري؛ شاشة القفل تستخدم كلمة المرور عند عدم تعيينه.", 13, false));
        return Ui.Card(panel);
    }

    Border ThemeChoices()
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text("الألوان والثيمات", 23, true));
        panel.Children.Add(Ui.Text("12 لونًا كلاسيكيًا و6 ثيمات متعددة الألوان. يُحفظ اختيارك لحسابك. الأزرق يبقى الافتراضي.", 14, false));
        // The first pass lays out the classic palettes and the second the multi-color ones, each
        // with its own heading and wrap panel.
        foreach (var multi in new[] { false, true })
        {
            panel.Children.Add(Ui.Text(multi
                ? "ثيمات متعددة الألوان — الأزرار حسب الوظيفة"
                : "الألوان الكلاسيكية", 18, true));
            var themes = new WrapPanel();
            foreach (var palette in Themes.Palettes.Where(p => p.Multi == multi))
            {
                // The theme is saved for the user and applied, then the appearance section is
                // rebuilt so every control picks up the new palette.
                var button = Ui.Button("", new PaletteScope { palette = palette, group = new() { multi = multi, owner = this } }.ApplyPalette, false, "Theme_" + palette.Id);
                // `ColorConverter.ConvertFromString` returns an object that is cast to Color here,
                // and it throws on a string it cannot parse.
                button.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(palette.Accent));
                button.Foreground = System.Windows.Media.Brushes.White;
                button.Width = multi ? 215 : 160;
                var content = new StackPanel();
                // A check mark is added to the palette whose id matches the theme stored for the
                // user.
                var name = Ui.Text(palette.Name + (_store.Theme == palette.Id ? " ✓" : ""), 15, true);
                name.Foreground = System.Windows.Media.Brushes.White;
                content.Children.Add(name);
                if (multi)
                {
                    var colors = new StackPanel { Orientation = Orientation.Horizontal };
                    // Multi-color palettes also show four small swatches, for the success, danger,
                    // warning and info colors, in that order.
                    foreach (var color in new[] { palette.Success, palette.Danger, palette.Warning, palette.Info })
                        colors.Children.Add(new Border { Width = 22, Height = 9, Margin = new Thickness(3), CornerRadius = new CornerRadius(4), Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color)) });
                    content.Children.Add(colors);
                }
                button.Content = content;
                themes.Children.Add(button);
            }
            themes.Children.Add(Ui.Button("تجربة صوت نقطة البيع", CashSound.Play, automationId: "TestCashSound"));
            panel.Children.Add(themes);
        }
        return Ui.Card(panel);
    }
}
