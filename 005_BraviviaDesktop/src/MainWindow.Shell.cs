/*
 * Builds pieces of the main window: header buttons and the responsive shell layout, the cash
 * drawer's open and close forms and shift tables, the item report and unpaid-invoice windows,
 * settings cards, and the synchronization actions. Most builders create a small scope object, give
 * it the window and the controls it needs, and wire that scope's methods as the controls'
 * handlers. They read from the shared `_store` and `_baseCurrency`. The subscription check is
 * cached in window fields between settings visits. ShiftRates decides which currencies every shift
 * form and total covers, so the fields a form shows and the counts read back always match.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Automation;

namespace Bravivia.Desktop;

/// <summary>
/// The shell's header and layout, the cash page's shift forms, the reports' item window, the
/// settings hub's parts and the sync card's actions, each built around the capture class that
/// keeps its state.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Stays null until the first size change, so the first UpdateShellLayout call never returns
    /// early and always applies the sidebar and title size.
    /// </summary>
    bool? _compactShell;

    internal void Settings() => SettingsHub();

    /// <summary>
    /// All three return the English text when L.IsEnglish, else the Arabic. Bilingual takes English
    /// first, while Localized and ShiftText take Arabic first, so check the argument order when
    /// switching between them.
    /// </summary>
    static string Bilingual(string en, string ar) => L.IsEnglish ? en : ar;
    static string Localized(string ar, string en) => L.IsEnglish ? en : ar;
    static string ShiftText(string ar, string en) => L.IsEnglish ? en : ar;

    /// <summary>A header button: the secondary look, with its purpose as tooltip and automation name.</summary>
    Button Button(string label, string tooltip, Action action, string id)
    {
        // The `true` gives the secondary look. The label is passed as is, while the tooltip and
        // automation name go through L.T.
        var button = Ui.Button(label, action, true, id);
        button.ToolTip = L.T(tooltip);
        AutomationProperties.SetName(button, L.T(tooltip));
        button.MinHeight = 40; button.Margin = new Thickness(4, 0, 4, 0); button.VerticalAlignment = VerticalAlignment.Center;
        return button;
    }

    /// <summary>The header's subscription badge, shown for an online (hybrid) company only.</summary>
    void SubscriptionButton(Panel header)
    {
        // A missing profile or any mode other than Hybrid adds nothing to the header.
        if (App.ActiveDatabaseProfile is not { Mode: DatabaseMode.Hybrid } profile) return;
        var scope = new SubscriptionScope { profile = profile, owner = this };
        // The action passed here is empty. The real click behaviour is scope.ButtonClick, attached
        // next, and scope.Loaded runs when the button enters the visual tree.
        scope.button = Button(L.IsEnglish ? "Subscription" : "الاشتراك", L.IsEnglish ? "Subscription, purchase & renewal" : "الاشتراك والشراء والتجديد", () => { }, "HeaderSubscription");
        scope.button.Click += scope.ButtonClick;
        scope.button.Loaded += scope.Loaded;
        header.Children.Add(scope.button);
    }

    /// <summary>
    /// Crossing the compact width reapplies the sidebar: a wide window drops the overlay state, and
    /// the title shrinks in compact layout.
    /// </summary>
    void UpdateShellLayout(object sender, SizeChangedEventArgs e)
    {
        var compact = CompactShell;
        // Size events that stay on the same side of the compact width change nothing, so the
        // sidebar is reapplied only when the mode actually flips.
        if (_compactShell == compact) return;
        _compactShell = compact;
        if (!compact) _compactSidebarOpen = false;
        ApplySidebarVisibility();
        // The title shrinks to 18 in compact layout and returns to 22 in wide layout.
        _title.FontSize = compact ? 18 : 22;
    }

    // ---- Cash and shifts ----

    static string ShiftNumber(decimal amount, string code) => amount.ToString(Ui.NumberFormat(code), CultureInfo.InvariantCulture);

    /// <summary>The currencies counted in the drawer, the base currency first, with their rates.</summary>
    Dictionary<string, decimal> ShiftRates() => _store.CurrencyRates().Where(r => r.Value > 0)
        .OrderBy(r => r.Key != _baseCurrency).ThenBy(r => r.Key, StringComparer.Ordinal).ToDictionary(r => r.Key, r => r.Value);

    /// <summary>Each currency's count from the form's prefix + code field, as typed; an empty field counts zero.</summary>
    List<ShiftCashCount> ReadShiftCounts(FormWindow form, string prefix, Dictionary<string, decimal> rates) =>
        rates.Select(r => new ShiftCashCount(r.Key, form.Get(prefix + r.Key) is { Length: > 0 } text ? Money.Parse(text) : 0m, r.Value)).ToList();

    /// <summary>
    /// Converts each count to the base currency with the rate stored in that count, not the current
    /// rate, and sums the results.
    /// </summary>
    long ShiftBaseTotal(IReadOnlyList<ShiftCashCount> counts) => counts.Sum(c => Money.Convert(c.Amount, c.Currency, _baseCurrency, c.Rate));

    /// <summary>
    /// Takes a rate snapshot once, so the form builds one "opening_" + code field per currency,
    /// each defaulting to "0". scope.Open later reads those same codes from the snapshot. For rates
    /// with the base currency and one other, the form shows two fields, with the base first.
    /// </summary>
    FormWindow OpenShiftForm()
    {
        var scope = new OpenShiftScope { owner = this, rates = ShiftRates() };
        return new FormWindow("فتح الصندوق", scope.rates.Keys.Select(code => new Field("opening_" + code, ShiftText("النقد الافتتاحي — ", "Opening cash — ") + code, "0", Numeric: true)).ToList(),
            scope.Open, this, "فتح الصندوق", ShiftText("عدّ النقد الموجود في الصندوق بكل عملة كما هو؛ لا يُحوَّل أي مبلغ.", "Count the cash in the drawer in each currency as it is; nothing is converted."));
    }

    /// <summary>
    /// Each count starts at the currency's expected cash. An older shift without opening counts has
    /// no expected cash per currency, so its fields stay empty and a note says why.
    /// </summary>
    FormWindow CloseShiftForm()
    {
        // Closing needs an open shift. Without one, the user gets a BusinessException instead of a
        // form.
        if (_store.CurrentShift is not long shift) throw new BusinessException("افتح الصندوق أولًا.");
        // Balances are loaded once and shared by the field defaults and the older-shift note.
        var scope = new CloseShiftScope { owner = this, rates = ShiftRates(), balances = _store.ShiftCashBalances(shift) };
        // Each currency field comes from scope.CountField with Numeric forced on, and the
        // free-text note is always the last field.
        var fields = scope.rates.Keys.Select(code => scope.CountField(code) with { Numeric = true }).Append(new Field("note", ShiftText("ملاحظة الإغلاق", "Closing note"))).ToList();
        // The note appears only when no currency has an expected amount; otherwise the hint is
        // null.
        return new FormWindow("إغلاق الصندوق", fields, scope.Close, this, "إغلاق الصندوق", scope.balances.Any(b => b.Expected is not null) ? null
            : ShiftText("وردية قديمة دون عدّ افتتاحي حسب العملة: أدخل النقد المعدود فعليًا لكل عملة.", "An older shift without opening counts per currency: enter the cash actually counted in each currency."));
    }

    /// <summary>The shifts in the display currency: amounts as text with the currency in their header, times local.</summary>
    DataTable ShiftDisplay()
    {
        var currency = Ui.ViewCurrency(_baseCurrency);
        var source = _store.ShiftsInCurrency(currency);
        // These four columns are money. They become string columns holding formatted numbers, and
        // their headers carry the display currency.
        string[] money = ["الافتتاحي", "المتوقع", "الفعلي", "الفرق"];
        var table = new DataTable();
        foreach (DataColumn column in source.Columns)
        {
            // Money columns are retyped as string so formatted text or "—" can be stored. All
            // other columns keep their source type.
            var target = table.Columns.Add(column.ColumnName, money.Contains(column.ColumnName) ? typeof(string) : column.DataType);
            if (money.Contains(column.ColumnName)) Ui.MoneyHeader(target, currency);
        }
        // Times without an offset are read as UTC and shown local as "yyyy-MM-dd HH:mm". Text that
        // does not parse, including a null value treated as "", is passed through L.T instead.
        static object Time(object value) => DateTimeOffset.TryParse(value as string, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)
            ? time.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) : L.T(value as string ?? "");
        // A money cell that is not a decimal shows "—". The open and close columns go through
        // Time, the count-accuracy text is translated, and any other cell is copied unchanged.
        foreach (DataRow row in source.Rows)
            table.Rows.Add(source.Columns.Cast<DataColumn>().Select(c => money.Contains(c.ColumnName) ? row[c] is decimal d ? ShiftNumber(d, currency) : "—"
                : c.ColumnName is "الفتح" or "الإغلاق" ? Time(row[c]) : c.ColumnName == "دقة العد" ? L.T((string)row[c]) : row[c]).ToArray());
        return table;
    }

    /// <summary>
    /// Numbers and times in an RTL grid keep their natural left-to-right reading with this style.
    /// </summary>
    static void ShiftLtrColumn(DataGridColumn column)
    {
        // Only text columns have an ElementStyle to extend; other columns are left untouched.
        if (column is not DataGridTextColumn text) return;
        // Basing the new style on the existing ElementStyle keeps its setters and only adds the
        // flow direction.
        var style = new Style(typeof(TextBlock), text.ElementStyle);
        style.Setters.Add(new Setter(FlowDirectionProperty, FlowDirection.LeftToRight));
        text.ElementStyle = style;
    }

    /// <summary>The cash each currency should hold now, as counted notes, never converted; base total for older shifts.</summary>
    string ShiftExpectedText(long id)
    {
        var balances = _store.ShiftCashBalances(id);
        // If any currency has an expected amount, the text joins only those currencies with " · "
        // and skips the ones without. Otherwise it falls back to the single base-currency figure
        // from ShiftExpected.
        return ShiftText("المتوقع في الصندوق: ", "Expected in the drawer: ") + (balances.Any(b => b.Expected is not null)
            ? string.Join("   ·   ", balances.Where(b => b.Expected is not null).Select(b => ShiftNumber(b.Expected!.Value, b.Currency) + " " + b.Currency))
            : Ui.Amount(_store.ShiftExpected(id), _baseCurrency));
    }

    void ShowShiftCashDetails(long id)
    {
        var table = new DataTable();
        foreach (var column in new[] { "العملة", "الافتتاحي", "الحركة", "المتوقع", "الفعلي", "الفرق" }) table.Columns.Add(column);
        // A null count shows "—" rather than zero, so "not counted" stays distinct from a real 0.
        static string Count(decimal? value, string code) => value is decimal d ? ShiftNumber(d, code) : "—";
        foreach (var b in _store.ShiftCashBalances(id))
            table.Rows.Add(b.Currency, Count(b.Opening, b.Currency), Count(b.Movements, b.Currency), Count(b.Expected, b.Currency), Count(b.Actual, b.Currency), Count(b.Difference, b.Currency));
        var window = new Window { Owner = this, Title = ShiftText("تفاصيل العد حسب العملة", "Cash counts by currency"), Width = 820, Height = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var grid = Ui.Grid(table); Id(grid, "ShiftCurrencyDetails");
        var root = new DockPanel { Margin = new Thickness(16) };
        var actions = Ui.Row(Ui.Button("إغلاق", window.Close, true));
        // The actions are docked before the grid is added, because a DockPanel's last child fills
        // the remaining space.
        DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions); root.Children.Add(grid);
        // ShowDialog blocks until the user closes the details window.
        window.Content = root; KeyboardActions.DialogKeys(window); window.ShowDialog();
    }

    // ---- Reports, invoices and collections ----

    /// <summary>
    /// The Reports page's item lines over its period: "sales" and "purchases" list sold or bought
    /// items, "returns-detail" the sale returns among them.
    /// </summary>
    Window ItemReportWindow(string kind, string title)
    {
        // "purchases" queries purchase invoices; every other kind, including "returns-detail",
        // queries sales. The report period is sent as invariant "yyyy-MM-dd" dates.
        var report = _store.InvoiceItems(kind == "purchases" ? "purchase" : "sale", _reportFrom.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), _reportTo.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
        // For "returns-detail", only lines whose movement column equals the return marker are
        // kept.
        var lines = kind == "returns-detail" ? Filter(report.Lines, r => (string)r["الحركة"] == "مرتجع") : report.Lines;
        var grid = Ui.Grid(Ui.Display(lines, _baseCurrency, "سعر الوحدة", "الصافي", "الضريبة", "الإجمالي", "التكلفة", "مجمل الربح")); Id(grid, "ItemReportGrid");
        var window = new Window { Owner = this, Title = L.T(title), Width = 1100, Height = 680, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var root = new DockPanel { Margin = new Thickness(16) };
        // Printing takes the table behind the grid's DataView, so it prints exactly what the grid
        // displays.
        var actions = Ui.Row(Ui.Button("تصدير CSV", () => Ui.Export(grid, title), true), Ui.Button("طباعة", () => ReceiptWindow.PrintTable(window, title, ((DataView)grid.ItemsSource).Table!), true), Ui.Button("إغلاق", window.Close, true));
        DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        // The totals wrapper is added last, so it fills the space above the bottom actions.
        root.Children.Add(TableTotals.Wrap(grid, _baseCurrency, "الصافي", "الضريبة", "الإجمالي", "التكلفة", "مجمل الربح"));
        // Double-clicking a line opens the receipt for the selected row's number column.
        KeyboardActions.OpenOnDoubleClick(grid, () => ReceiptWindow.Show(window, _store, Ui.Selected(grid, "الرقم")));
        window.Content = root; KeyboardActions.DialogKeys(window);
        // The window is returned unshown; the caller decides how to display it.
        return window;
    }

    /// <summary>Opens an invoice's preview when one is given, otherwise the register of its kind.</summary>
    void Sales(string kind, bool sale, bool purchase, long? id = null)
    {
        // A given invoice id takes precedence and opens its receipt preview; the register is not
        // touched.
        if (id is long invoice) { ReceiptWindow.Show(this, _store, invoice); return; }
        // Only `purchase` selects the register kind; a false value falls back to sales.
        _invoiceKind = purchase ? "purchase" : "sale";
        Invoices();
    }

    /// <summary>
    /// A fresh ContactsScope per call captures the grid whose selection OpenPayments uses.
    /// </summary>
    void ContactPayment(DataGrid grid) => new ContactsScope { grid = grid, owner = this }.OpenPayments();

    /// <summary>A customer's unpaid invoices; paying one goes through the payment window.</summary>
    internal Window ContactPaymentsWindow(long contactId)
    {
        // Only the account's name is used here. The invoice rows themselves come from
        // statement.Load.
        var account = _store.ContactUnpaidInvoices(contactId);
        // The grid starts with an empty table and the balance text starts blank; the scope fills
        // both when it loads.
        var statement = new StatementScope { owner = this, contactId = contactId, grid = Ui.Grid(new DataTable()), balance = Ui.Text("", 19, true) };
        Id(statement.grid, "ContactUnpaidInvoices");
        var window = statement.window = new Window { Owner = this, Title = L.T("تسديد فواتير العميل") + " — " + account.Name, Width = 900, Height = 600, MinWidth = 420, MinHeight = 340, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        KeyboardActions.DialogKeys(window);
        var root = new DockPanel { Margin = new Thickness(16) };
        var header = new StackPanel();
        header.Children.Add(Ui.Text(account.Name, 23, true));
        header.Children.Add(statement.balance);
        header.Children.Add(Ui.Text("اختر فاتورة غير مسددة ثم أدخل المبلغ المقبوض. يمكنك التسديد جزئيًا.", 13));
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        statement.pay = Ui.Button("تسديد الفاتورة المختارة", statement.PaySelected, automationId: "PayContactInvoice");
        var actions = Ui.Row(statement.pay, Ui.Button("تحديث", statement.Reload, true), Ui.Button("إغلاق", window.Close, true));
        DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        // Totals sum the total, paid, returned and due columns of whatever rows the grid currently
        // shows.
        root.Children.Add(Ui.Card(TableTotals.Wrap(statement.grid, _baseCurrency, "الإجمالي", "المدفوع", "المرتجع", "المستحق")));
        statement.grid.SelectionChanged += statement.SelectionChanged;
        KeyboardActions.Configure(statement.grid, new RowAction("تسديد الفاتورة المختارة", statement.PaySelected));
        // The pay button, the keyboard row action and double-click all run the same PaySelected,
        // so paying behaves the same from each.
        KeyboardActions.OpenOnDoubleClick(statement.grid, statement.PaySelected);
        window.Content = root;
        // The scope's Loaded and Closed handlers are attached before the first load, so they cover
        // the window's whole life.
        window.Loaded += statement.Loaded;
        window.Closed += statement.Closed;
        // The first load runs before the window is returned, so the rows are present when the
        // caller shows it.
        statement.Load();
        return window;
    }

    /// <summary>The profit trend's points: the dashboard's daily rows summed per day, week or month.</summary>
    IReadOnlyList<InsightPoint> TrendPoints(DataTable table, string interval)
    {
        var period = new TrendPeriodScope { interval = interval, owner = this, table = table };
        // Rows are grouped by the period key RowPeriod gives for the interval, and groups are
        // ordered by key with ordinal comparison. SalesInsight then summarizes each group over the
        // whole table into one point.
        return table.Rows.Cast<DataRow>().GroupBy(period.RowPeriod).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => SalesInsight(table, g)).ToList();
    }

    // ---- Settings ----

    void FitSettingsTiles(WrapPanel tiles) => new SettingsScope { owner = this, tiles = tiles }.ResizeTiles();

    /// <summary>The POS section: card prices on the product buttons, and the layout for administrators.</summary>
    UIElement PosAppearanceSettings()
    {
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text("عرض نقطة البيع", 21, true));
        var prices = new CheckBox { Content = L.T("إظهار سعر البطاقة على أزرار الأصناف"), IsChecked = _store.ShowPosCardPrices, Margin = new Thickness(4) };
        Id(prices, "ShowPosCardPrices");
        var scope = new CardPricesScope { owner = this, prices = prices };
        // Both Checked and Unchecked go to the same handler, so every toggle reaches
        // scope.PricesChanged.
        prices.Checked += scope.PricesChanged; prices.Unchecked += scope.PricesChanged;
        panel.Children.Add(prices);
        // Only the "admin" role sees the layout button; other users get just the price checkbox.
        if (_store.User.Role == "admin") panel.Children.Add(Ui.Button("ترتيب أصناف وفئات نقطة البيع", OpenPosLayout, true, "OpenPosLayout"));
        return Ui.Card(panel);
    }

    void CreateDesktopShortcut()
    {
        // A process without a known path cannot be linked, so the user gets a BusinessException.
        var target = Environment.ProcessPath ?? throw new BusinessException("تعذر تحديد مسار البرنامج.");
        // Writes Bravivia.url to the desktop and overwrites any file with that name. The URL is
        // the executable's file URI, and its icon is the executable itself.
        File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Bravivia.url"),
            "[InternetShortcut]\r\nURL=" + new Uri(target).AbsoluteUri + "\r\nIconFile=" + target + "\r\nIconIndex=0\r\n");
        L.Message("تم إنشاء اختصار على سطح المكتب.");
    }

    /// <summary>The administrator's subscription card, with the last check kept per company while the window lives.</summary>
    UIElement SettingsSubscriptionSummary()
    {
        var profile = App.ActiveDatabaseProfile;
        // The cache key is the profile id, or the store's path when no profile is active.
        var key = profile?.ProfileId ?? _store.Path;
        // Switching company clears the cached subscription and its check time, so one company's
        // result is never shown for another.
        if (_settingsSubscriptionKey != key) { _settingsSubscription = null!; _settingsSubscriptionCheckedAt = null; _settingsSubscriptionKey = key; }
        // The loader is passed only for a Hybrid profile; otherwise the card gets null and cannot
        // load.
        var cloud = profile is { Mode: DatabaseMode.Hybrid };
        // The card reports each new result and time through this callback. Storing them in the
        // fields lets the next visit show the last check without loading again.
        return new SettingsSubscriptionCard(cloud, cloud ? LoadSubscriptionAsync : null, () => OpenSubscription("admin"), _settingsSubscription, _settingsSubscriptionCheckedAt,
            (value, at) => { _settingsSubscription = value!; _settingsSubscriptionCheckedAt = at; }, !App.IsSmoke);
    }

    /// <summary>The subscription through the sync worker's session, or the user's saved session.</summary>
    async Task<CompanySubscription?> LoadSubscriptionAsync(CancellationToken token)
    {
        // Assumes an active profile. The card only receives this loader for a Hybrid one.
        var profile = App.ActiveDatabaseProfile!;
        // With a sync worker, the request runs inside the worker's cloud session. Without one, it
        // uses this user's saved session, and a missing session throws InvalidOperationException.
        return App.SyncWorker is { } worker
            ? await worker.WithCloudSessionAsync((p, s, c) => CloudCommerce.GetSubscriptionAsync(p.ApiUrl, s.AccessToken, c), token)
            : await CloudCommerce.GetSubscriptionAsync(profile.ApiUrl, CloudSessions.Load(profile, _store.User.Id)?.AccessToken
                ?? throw new InvalidOperationException("Online sign-in required."), token);
    }

    /// <summary>Subscription and billing, with the billing sign-in offered for the given user name.</summary>
    void OpenSubscription(string username) => new SubscriptionWindow(this, App.ActiveDatabaseProfile, username, null, true).ShowDialog();

    // ---- Data and synchronization ----

    void RunOnUi(Action action) => Dispatcher.BeginInvoke(action);

    async Task TriggerSyncAsync()
    {
        // No sync worker means no online company, so nothing runs.
        if (App.SyncWorker is not { } worker) return;
        // Cancellation is swallowed silently, and any other failure is shown as an informational
        // message.
        try { await worker.SynchronizeNowAsync(default); }
        catch (OperationCanceledException) { }
        catch (Exception e) { L.Message(L.T(e.Message), L.IsEnglish ? "Synchronization" : "المزامنة", MessageBoxButton.OK, MessageBoxImage.Information); }
    }

    /// <summary>Signs this user in to the online company for synchronization.</summary>
    void ConnectCloudUser()
    {
        // Without a sync worker, there is nothing to sign in to.
        if (App.SyncWorker is not { } worker) return;
        // The user name is prefilled with the current user, and the password field is secret.
        new FormWindow(L.IsEnglish ? "Connect this user" : "ربط هذا المستخدم", [
            new Field("tenant", L.IsEnglish ? "Company code" : "رمز الشركة"),
            new Field("username", "اسم المستخدم", _store.User.Username),
            new Field("password", "كلمة المرور", "", Secret: true)
        ], f => worker.AuthenticateAsync(f.Get("tenant"), f.Get("username"), f.Get("password"), default).ContinueWith(t => RunOnUi(() =>
        {
            // Success is silent. A failure shows its innermost exception message, marshalled back
            // through RunOnUi because the continuation runs on the default scheduler.
            if (t.Exception != null) L.Message(L.T(t.Exception.GetBaseException().Message), L.IsEnglish ? "Cloud sign-in" : "السحابة", MessageBoxButton.OK, MessageBoxImage.Information);
        }), TaskScheduler.Default), this, L.IsEnglish ? "Connect" : "اتصال").ShowDialog();
    }

    /// <summary>
    /// The conflicts the server refused, each with a retry after review; posted financial records
    /// are never overwritten.
    /// </summary>
    void ShowSyncConflicts()
    {
        var list = _store.SynchronizationConflicts();
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text(L.IsEnglish ? "Changes are retained locally. Correct the underlying issue before retrying; posted financial records are never overwritten." : "التغييرات محفوظة محليًا. صحّح سبب التعارض قبل المحاولة؛ لن تُستبدل القيود المالية المعتمدة.", 14, false));
        foreach (var conflict in list)
        {
            var card = new StackPanel();
            card.Children.Add(Ui.Text(conflict.Method + " · " + conflict.CreatedAt, 14, true));
            card.Children.Add(Ui.Text(L.T(conflict.Reason), 14, false));
            // Each button captures its own conflict, so a retry acts on that card's operation.
            card.Children.Add(Ui.Button(L.IsEnglish ? "Retry after review" : "إعادة المحاولة بعد المراجعة", () =>
            {
                _store.RetrySynchronizationConflict(conflict.OperationId);
                // The sync is started without awaiting, so the dialog stays responsive; its errors
                // surface through TriggerSyncAsync's message.
                _ = TriggerSyncAsync();
            }, true));
            panel.Children.Add(Ui.Card(card));
        }
        // An empty list still shows the explanatory text, plus a no-conflicts line.
        if (list.Count == 0) panel.Children.Add(Ui.Text(L.IsEnglish ? "No conflicts" : "لا توجد تعارضات", 16, false));
        new Window { Title = L.IsEnglish ? "Synchronization review" : "مراجعة المزامنة", Owner = this, Width = 760, Height = 550, Content = Ui.Scroll(panel), WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
    }

    /// <summary>The last 200 lines of this company's synchronization log.</summary>
    void ShowDiagnostics()
    {
        // A null profile yields the file name "-sync.log" in the Diagnostics folder.
        var path = Path.Combine(DatabaseProfiles.Root, "Diagnostics", App.ActiveDatabaseProfile?.ProfileId + "-sync.log");
        // Only the last 200 lines are read for display; a missing file shows a no-errors message
        // instead.
        var text = File.Exists(path) ? string.Join(Environment.NewLine, File.ReadLines(path).TakeLast(200)) : L.IsEnglish ? "No synchronization errors recorded." : "لا توجد أخطاء مزامنة مسجلة.";
        new Window { Title = L.IsEnglish ? "Synchronization diagnostics" : "سجل المزامنة", Owner = this, Width = 700, Height = 450, Content = Ui.Scroll(new TextBox { Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap }), WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
    }

    void RebuildReplicaFromServer()
    {
        // Recovery is offered only when a sync worker exists; otherwise the call does nothing.
        if (App.SyncWorker is { } worker) ShowReplicaRecovery(worker);
    }

    /// <summary>
    /// The database wizard; a saved profile becomes the next company, opened after this window
    /// closes, so the carts' lines do not carry over.
    /// </summary>
    void OpenCentralSetup()
    {
        // If the user declines to leave the current work, nothing changes.
        if (!ConfirmExit()) return;
        var wizard = new DatabaseWizard(this, _store, DatabaseMode.Local);
        // A cancelled wizard or one without a saved profile path leaves the current company open.
        if (wizard.ShowDialog() != true || wizard.ProfilePath == null) return;
        // The next path and SwitchCompany are set before Close, so the code handling the closed
        // window opens the new company. The sale and purchase carts are cleared first so their
        // lines are not carried across.
        App.NextCompanyPath = wizard.ProfilePath;
        SwitchCompany = true;
        _cart.Clear();
        _purchase.Clear();
        Close();
    }
}
