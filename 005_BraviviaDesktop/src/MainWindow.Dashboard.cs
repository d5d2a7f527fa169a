using Bravivia.Core;
using Bravivia.Infrastructure;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Bravivia.Desktop;

public sealed partial class MainWindow : Window
{
    private void SelectDashboardRange(string key)
    {
        _dashboardPreset = key;
        var today = DateTime.Today;
        // An unknown key changes neither end, so the range stays as it was, while the preset field
        // above still takes the new key.
        switch (key)
        {
            case "today":
                _dashboardTo = _dashboardFrom = today;
                break;
            case "yesterday":
                _dashboardTo = _dashboardFrom = today.AddDays(-1);
                break;
            case "week":
                // Seven days including today, so the start is six days back.
                _dashboardFrom = today.AddDays(-6);
                _dashboardTo = today;
                break;
            case "month":
                _dashboardFrom = new DateTime(today.Year, today.Month, 1);
                _dashboardTo = today;
                break;
            case "lastmonth":
                // The last day of the previous month is found as the first of this month minus one
                // day, which also handles January by rolling back into December of the prior year.
                _dashboardTo = new DateTime(today.Year, today.Month, 1).AddDays(-1);
                // This must run after _dashboardTo is set, because the start is taken from that
                // new month and year.
                _dashboardFrom = new DateTime(_dashboardTo.Year, _dashboardTo.Month, 1);
                break;
        }
        Dashboard();
    }

    private void PreviousDashboardPeriod()
    {
        // Both ends are inclusive, so a single day counts as 1. For 1 to 7 of a month, days is 7,
        // and the previous period is 25 to 31 of the month before.
        var days = (_dashboardTo - _dashboardFrom).Days + 1;
        // Walking back one whole period must not go below DateTime.MinValue, or AddDays would
        // throw an ArgumentOutOfRangeException; the check turns that case into a readable business
        // error instead.
        if (_dashboardFrom <= DateTime.MinValue.AddDays(days))
            throw new BusinessException("لا توجد فترة سابقة ضمن نطاق التواريخ.");
        _dashboardTo = _dashboardFrom.AddDays(-1);
        // The new range keeps the same length as the old one and ends the day before the old
        // start, so repeated presses step back without gaps or overlap.
        _dashboardFrom = _dashboardTo.AddDays(1 - days);
        // Once shifted, the range no longer matches any named preset, so it is marked custom.
        _dashboardPreset = "custom";
        Dashboard();
    }

    /// <summary>
    /// The amount is stored in minor units of the base currency. It is turned into a major amount
    /// first and then exchanged into whichever currency the view shows.
    /// </summary>
    private decimal DisplayMajor(long amount)
        => Ui.Exchange(Money.Major(amount, _baseCurrency), _baseCurrency, Ui.ViewCurrency(_baseCurrency));

    /// <summary>
    /// The format string comes from the view currency, and the invariant culture keeps the digits
    /// and the decimal point the same whatever the machine locale is.
    /// </summary>
    private string FormatMajor(decimal amount)
        => amount.ToString(Ui.NumberFormat(Ui.ViewCurrency(_baseCurrency)), CultureInfo.InvariantCulture)
           + " " + Ui.ViewCurrency(_baseCurrency);

    private InsightChart Chart(string id, InsightChartKind kind,
        IReadOnlyList<InsightPoint> points, Action<int>? open = null, bool compare = false)
    {
        var chart = new InsightChart(id, kind, points, FormatMajor, open, compare);
        Id(chart, id);
        return chart;
    }

#if false // Groups by a "الفترة" column the dashboard trends lack; MainWindow.Shell.cs builds TrendPoints around TrendPeriodScope.
    /// <summary>
    /// Rows that share a period label are summed into one point, and the ordinal sort on the label
    /// fixes the axis order. A null label is grouped under the empty string. Sales and profit are
    /// converted to the display currency only after summing the minor units.
    /// </summary>
    private IReadOnlyList<InsightPoint> TrendPoints(System.Data.DataTable table, string interval)
        => table.Rows.Cast<System.Data.DataRow>()
            .GroupBy(row => row.Field<string>("الفترة") ?? "")
            .OrderBy(g => g.Key)
            .Select(g => new InsightPoint(g.Key, DisplayMajor(g.Sum(r =>
                Convert.ToInt64(r["المبيعات"], CultureInfo.InvariantCulture))),
                DisplayMajor(g.Sum(r => Convert.ToInt64(r["الربح"], CultureInfo.InvariantCulture))),
                g.Sum(r => Convert.ToInt64(r["عدد الفواتير"], CultureInfo.InvariantCulture)))).ToList();

#endif
    /// <summary>
    /// Only positive values are kept. The six largest are shown one by one, and everything after
    /// them is summed into one remainder slice, so a chart has at most seven slices. With nine
    /// positive rows, rows seven to nine become the remainder.
    /// </summary>
    private IReadOnlyList<InsightPoint> SlicePoints(System.Data.DataTable table, string label, string value)
    {
        var rows = table.Rows.Cast<System.Data.DataRow>()
            .Where(r => Convert.ToInt64(r[value], CultureInfo.InvariantCulture) > 0)
            .OrderByDescending(r => Convert.ToInt64(r[value], CultureInfo.InvariantCulture)).ToList();
        var points = rows.Take(6).Select(r => new InsightPoint((string)r[label],
            DisplayMajor(Convert.ToInt64(r[value], CultureInfo.InvariantCulture)), 0m, 0m, 0)).ToList();
        if (rows.Count > 6)
            points.Add(new InsightPoint("البقية", DisplayMajor(
                rows.Skip(6).Sum(r => Convert.ToInt64(r[value], CultureInfo.InvariantCulture))), 0m, 0m, 0));
        return points;
    }

    private static FrameworkElement Alert(string text)
    {
        var label = Ui.Text(text, 14, false);
        var banner = Ui.Card(label);
        banner.Background = new SolidColorBrush(Color.FromRgb(255, 246, 221));
        return banner;
    }

    private static DashboardRow ResponsiveColumns()
        => new() { MaxColumns = 2, MinimumCellWidth = 340, Margin = new Thickness(0, 0, 0, 16) };

    private static void AddPanel(Panel row, Border panel)
    {
        panel.Margin = new Thickness(0);          // the shared grid owns gutters
        row.Children.Add(panel);
    }

    private static Border ChartPanel(string title, UIElement chart, string note)
    {
        var body = new StackPanel { Children = { Ui.Text(title, 20, true) } };
        const double fixedChartHeight = 216;
        // Every chart is pinned to one height so that panels sharing a row line up. An element
        // that is not a FrameworkElement keeps its own height.
        if (chart is FrameworkElement measurable) measurable.Height = fixedChartHeight;
        body.Children.Add(chart);
        // A long note is capped at about three lines so it cannot make one panel taller than its
        // neighbours.
        var hint = Ui.Text(note, 12, false); hint.MaxHeight = 38;
        body.Children.Add(hint);
        return Ui.Card(body);
    }

    private static FrameworkElement DashboardHeading(string title, string note)
    {
        var heading = new StackPanel
        {
            Margin = new Thickness(0, 4, 0, 6),
            Children = { Ui.Text(title, 21, true) }
        };
        var subtitle = Ui.Text(note, 12, false);
        subtitle.Foreground = Ui.Muted;
        heading.Children.Add(subtitle);
        return heading;
    }

    /// <summary>
    /// Clone copies only the schema, so the result has the same columns and holds copies of the
    /// matching rows. The source table is left unchanged.
    /// </summary>
    private static System.Data.DataTable Filter(System.Data.DataTable source, Func<System.Data.DataRow, bool> predicate)
    {
        var output = source.Clone();
        foreach (var row in source.Rows.Cast<System.Data.DataRow>().Where(predicate))
            output.ImportRow(row);
        return output;
    }

    private void Kpi(Panel row, string title, string value, string note, Action open,
        string id, long? secondaryMinor = null)
    {
        // Primary currency is never truncated. If no secondary currency applies,
        // omit only that secondary line so cards keep the same height while the
        // primary amount remains readable.
        var text = new Grid();
        text.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
        text.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        text.RowDefinitions.Add(new RowDefinition { Height = new GridLength(24) });
        var titleText = Ui.Text(title, 14, true);
        titleText.Foreground = (Brush)System.Windows.Application.Current.FindResource("Ink");
        titleText.TextWrapping = TextWrapping.NoWrap;
        titleText.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(titleText);

        var primaryText = Ui.Text(value, 28, true); primaryText.Foreground = Ui.Accent;
        // Amounts are laid out left to right even inside a right-to-left window, so the digits and
        // the currency code keep their order.
        primaryText.FlowDirection = FlowDirection.LeftToRight;
        primaryText.TextWrapping = TextWrapping.NoWrap;
        Id(primaryText, "KpiPrimaryAmount");
        // DownOnly lets a long amount shrink to fit the cell but never grows a short one, and it
        // does this without wrapping or cutting the text.
        var fittedPrimary = new Viewbox { Child = primaryText, Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            MaxHeight = 46 };
        Grid.SetRow(fittedPrimary, 1);
        text.Children.Add(fittedPrimary);
        if (secondaryMinor.HasValue && Ui.SecondaryFor(_baseCurrency) is not null)
        {
            var secondaryText = Ui.Text(Ui.SecondaryAmount(secondaryMinor.Value, _baseCurrency), 12, false);
            secondaryText.Foreground = Ui.Muted;
            secondaryText.FlowDirection = FlowDirection.LeftToRight;
            secondaryText.TextWrapping = TextWrapping.NoWrap;
            Id(secondaryText, "SecondaryAmount");
            var fittedSecondary = new Viewbox { Child = secondaryText, Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            Grid.SetRow(fittedSecondary, 2);
            text.Children.Add(fittedSecondary);
        }
        // The card takes the height of its row cell when the row has measured a finite one, and
        // falls back to 144 otherwise. Anything under 144 counts as compact and gets the smaller
        // padding.
        var cardHeight = row is DashboardRow measuredRow && double.IsFinite(measuredRow.CellHeight)
            ? measuredRow.CellHeight : 144;
        var compact = cardHeight < 144;
        var card = Ui.Card(text, new Thickness(compact ? 14 : 18));
        card.Margin = new Thickness(0);
        card.Height = cardHeight;
        var button = Ui.Button("", open, true, id); button.Content = card;
        button.ToolTip = note; button.Background = Brushes.Transparent;
        button.Padding = new Thickness(0); button.Margin = new Thickness(0);
        button.Height = cardHeight; button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        // Screen readers read the title, the value and the note together, because the button's
        // visible content is a card and not plain text.
        System.Windows.Automation.AutomationProperties.SetName(button,
            title + ": " + value + ". " + note);
        row.Children.Add(button);
    }

    /// <summary>
    /// The same minor amount is passed on as the secondary value, so a card shows a converted line
    /// whenever the base currency has a secondary currency.
    /// </summary>
    private void KpiMoney(Panel row, string title, long value, string note, Action open, string id)
        => Kpi(row, title, Ui.Amount(value, _baseCurrency), note, open, id, value);

    private void KpiRow(StackPanel body, string title, string value, string note, Action action)
    {
        // A one-column row must not stretch a metric to an arbitrary page height.
        var row = new DashboardRow { CellHeight = 144 };
        Kpi(row, title, value, note, action, "AvailableQuantityKpi");
        body.Children.Add(row);
    }

    /// <summary>
    /// Only the columns listed here are passed on for totals, so a money column that is not listed
    /// is formatted but gets no total.
    /// </summary>
    private void DashboardTable(string title, System.Data.DataTable data, params string[] money)
        => ShowTable(title, Ui.Display(data, _baseCurrency, money),
            money.Where(c => c is "الإيراد" or "التكلفة" or "مجمل الربح" or "المبيعات" or "الإجمالي" or "الربح" or "القيمة").ToArray());

    private void InvoiceActions(DataGrid grid)
    {
        var actions = new List<RowAction>
        {
            new("تفاصيل / طباعة الفاتورة", () =>
                ReceiptWindow.Show(this, _store, Ui.Selected(grid, "الرقم")), Key.Enter)
        };
        // Cashiers can open and print an invoice but get no cost and profit breakdown.
        if (_store.User.Role != "cashier")
            actions.Add(new RowAction("تكلفة وربحية الفاتورة",
                () => InvoiceProfitWindow(Ui.Selected(grid, "الرقم")).ShowDialog(), Key.G, ModifierKeys.Control));
        KeyboardActions.Configure(grid, actions.ToArray());
        KeyboardActions.OpenOnDoubleClick(grid, () => ReceiptWindow.Show(this, _store, Ui.Selected(grid, "الرقم")));
    }

    private void DashboardInvoices(System.Data.DataTable table)
    {
        DashboardInvoiceWindow(table).ShowDialog();
    }

    internal Window DashboardInvoiceWindow(System.Data.DataTable table)
    {
        var dialog = new Window { Owner = this, Title = L.T("تفاصيل فواتير الفترة"), Width = 1100, Height = 720,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        KeyboardActions.DialogKeys(dialog);
        var root = new DockPanel { Margin = new Thickness(20) };
        var grid = Ui.Grid(Ui.Display(table, _baseCurrency, "الإجمالي", "المدفوع", "المرتجع", "التكلفة", "مجمل الربح"));
        Id(grid, "DashboardInvoiceDetails");
        InvoiceActions(grid);
        root.Children.Add(TableTotals.Wrap(grid, _baseCurrency, "الإجمالي", "المدفوع", "المرتجع", "التكلفة", "مجمل الربح"));
        dialog.Content = root;
        return dialog;
    }

    private void StockDashboardActions(DataGrid grid)
    {
        KeyboardActions.Configure(grid,
            new RowAction("تفاصيل الصنف", () => ProductOptionsWindow(Ui.Selected(grid, "الرقم")).ShowDialog(), Key.Enter),
            new RowAction("تعديل الصنف", () => EditProduct(_store.Products(false).Single(p =>
                p.Id == Ui.Selected(grid, "الرقم")), "stock"), Key.F2));
    }

    internal Window InvoiceProfitWindow(long id)
    {
        var profit = _store.InvoiceProfitability(id);
        var doc = _store.GetDocument(id);
        var dialog = new Window
        {
            Owner = this,
            Title = L.T("تكلفة وربحية ") + doc.Number,
            Width = 1200,
            Height = 740,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        KeyboardActions.DialogKeys(dialog);
        var root = new DockPanel { Margin = new Thickness(22) };
        var header = new StackPanel();
        header.Children.Add(Ui.Text("تكلفة وربحية الفاتورة " + doc.Number, 25, true));
        header.Children.Add(Ui.Text("صافي المبيعات: " + Ui.Amount(profit.Revenue, _baseCurrency)
            + " • تكلفة المبيعات: " + Ui.Amount(profit.Cost, _baseCurrency)
            + " • مجمل الربح: " + Ui.Amount(profit.Profit, _baseCurrency)
            + " • الهامش: " + profit.Margin.ToString("0.##", CultureInfo.InvariantCulture) + "%", 18, true));
        header.Children.Add(Ui.Text(
            "الأسعار والتكلفة محفوظة وقت البيع. القيم بعد الخصم والمرتجعات، ودون الضريبة. التكلفة الصفرية لغير الخدمات تُعلّم للمراجعة.", 13, false));
        // When older returns have no per-line allocation, a banner says that only the invoice
        // total is exact.
        if (profit.HasLegacyReturns)
            header.Children.Add(Alert(
                "إجمالي الربح المالي دقيق. توزيع مرتجعات قديمة على سطور هذه الفاتورة غير محفوظ؛ مجمل الربح والهامش لكل سطر غير معروض."));
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var grid = Ui.Grid(Ui.Display(profit.Lines, _baseCurrency, "سعر البيع", "التكلفة الأصلية",
            "صافي المبيعات", "تكلفة المبيعات", "مجمل الربح"));
        Id(grid, "InvoiceProfitLines");
        var actions = Ui.Row(Ui.Button("تصدير", () => Ui.Export(grid, "ربحية " + doc.Number)),
            Ui.Button("إغلاق", dialog.Close));
        DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        root.Children.Add(TableTotals.Wrap(grid, _baseCurrency, "التكلفة الأصلية", "صافي المبيعات", "تكلفة المبيعات", "مجمل الربح"));
        dialog.Content = root;
        return dialog;
    }

    // Connection/sync details are settings, not dashboard content.  A cashier
    // still receives the essential connection and safe pause/resume action.
    private UIElement DatabaseSettingsCard()
    {
        if (LocalPreview.Active)
            return Ui.Card(Ui.Text(LocalPreview.Message, 15, false));

        var panel = new StackPanel();
        panel.Children.Add(Ui.Text(L.IsEnglish ? "Database & synchronization" : "قاعدة البيانات والمزامنة", 21, true));
        var profile = App.ActiveDatabaseProfile;
        // A client of a main computer only sees where it is connected and the subscription button,
        // and returns early, so the sync controls and database setup below are never shown on it.
        if (profile?.Mode == DatabaseMode.Lan)
        {
            panel.Children.Add(Ui.Text(L.IsEnglish ? "Connected to the main computer" : "متصل بالجهاز الرئيسي", 18, true));
            var address = Ui.RawText(profile.Connection.Host, 18, true);
            address.FlowDirection = FlowDirection.LeftToRight;
            panel.Children.Add(address);
            panel.Children.Add(Ui.Text(L.IsEnglish
                ? "Products, purchases, sales and stock use the same database. Cloud synchronization is managed by the main computer. Keep it powered on; use a separate cashier account for each cash drawer."
                : "الأصناف والمشتريات والمبيعات والمخزون تستخدم قاعدة واحدة. يتولى الجهاز الرئيسي المزامنة السحابية. أبقه قيد التشغيل، واستخدم حساب كاشير منفصلًا لكل صندوق.", 14, false));
            panel.Children.Add(Ui.Button(L.IsEnglish ? "Subscription, purchase & activation" : "الاشتراك والشراء والتفعيل",
                () => OpenSubscription("admin"), true, "SettingsSubscription"));
            return Ui.Card(panel);
        }

        // A null profile means an existing SQLite company that has not been moved to MySQL yet.
        panel.Children.Add(Ui.Text(profile is null
            ? L.IsEnglish ? "Existing SQLite company · Ready for verified MySQL migration" : "شركة SQLite حالية · جاهزة للنقل الموثق إلى MySQL"
            : (L.IsEnglish ? "Active mode: " : "الوضع الحالي: ") + profile.Mode, 15, false));
        if (profile?.Mode == DatabaseMode.Hybrid)
        {
            panel.Children.Add(Ui.Button(L.IsEnglish ? "Subscription, purchase & activation" : "الاشتراك والشراء والتفعيل",
                () => OpenSubscription("admin"), true, "SettingsSubscription"));
        }
        if (profile?.Mode == DatabaseMode.Hybrid)
        {
            var worker = App.SyncWorker;
            if (worker is not null)
            {
                var status = Ui.Text("", 14, false);
                status.TextWrapping = TextWrapping.Wrap;
                panel.Children.Add(status);

                void RefreshHealth(SynchronizationHealth health)
                {
                    status.Text = health.Error is { } err
                        ? err
                        : health.State + " • " + health.Message + (health.LastSuccess is null
                            ? "" : "\nآخر نجاح: " + health.LastSuccess);
                }
                void OnChanged(SynchronizationHealth health) => RunOnUi(() => RefreshHealth(health));
                // The handler runs on the worker's thread, so it is marshalled to the UI thread.
                // It is detached on Unload, so a closed card neither stays alive through the
                // worker nor keeps writing to its status text.
                worker.Changed += OnChanged;
                panel.Unloaded += (_, _) => worker.Changed -= OnChanged;
                // The current state is shown at once, without waiting for the first change event.
                RefreshHealth(worker.Health);

                var syncNow = Ui.Button(L.IsEnglish ? "Synchronize now" : "مزامنة الآن",
                    () => _ = TriggerSyncAsync(), true, "SynchronizeNow");
                var pause = Ui.Button(worker.Profile.SyncPaused
                    ? L.IsEnglish ? "Resume synchronization" : "متابعة المزامنة"
                    : L.IsEnglish ? "Pause synchronization" : "إيقاف المزامنة مؤقتًا",
                    () => { }, true, "PauseSynchronization");
                pause.Click += (_, _) =>
                {
                    worker.SetPaused(!worker.Profile.SyncPaused);
                    // The label is read back from the profile after SetPaused, not taken from the
                    // requested value.
                    pause.Content = worker.Profile.SyncPaused
                        ? L.IsEnglish ? "Resume synchronization" : "متابعة المزامنة"
                        : L.IsEnglish ? "Pause synchronization" : "إيقاف المزامنة مؤقتًا";
                };
                panel.Children.Add(Ui.Row(syncNow, pause,
                    Ui.Button(L.IsEnglish ? "Cloud sign-in" : "الدخول إلى السحابة",
                        ConnectCloudUser)));
                // Reviewing conflicts and rebuilding the replica are offered to admins only. Other
                // roles keep sync now, pause or resume, sign-in and diagnostics.
                if (_store.User.Role == "admin")
                    panel.Children.Add(Ui.Button(L.IsEnglish ? "Review synchronization conflicts" : "مراجعة تعارضات المزامنة",
                        () => ShowSyncConflicts()));
                if (_store.User.Role == "admin")
                    panel.Children.Add(Ui.Button(L.IsEnglish ? "Archive & rebuild from server after review" : "أرشفة وإعادة إنشاء النسخة من الخادم بعد المراجعة",
                        () => RebuildReplicaFromServer(), true, "ReplicaRecovery"));
                panel.Children.Add(Ui.Button(L.IsEnglish ? "View synchronization diagnostics" : "عرض سجل المزامنة",
                    () => ShowDiagnostics()));
            }
        }
        panel.Children.Add(Ui.Button(L.IsEnglish ? "Configure or migrate database" : "إعداد أو نقل قاعدة البيانات",
            () => OpenCentralSetup(), true, "DatabaseConfiguration"));
        return Ui.Card(panel);
    }
}
