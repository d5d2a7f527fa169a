/*
 * Lets the user choose where company data lives: the bundled local MySQL server, a remote MySQL
 * server, a cloud service, or a hybrid local copy synced with the cloud. It then lets them test,
 * create, inspect and apply that choice. The constructor builds every control in code, and a local
 * UpdateMode function shows or hides panels and buttons for the selected mode. Every action button
 * goes through Run, which lets only one operation run at a time, locks the buttons and mode box,
 * and shows any error in _status. Run sets DialogResult to true once Apply or hybrid enrollment
 * has set ProfilePath. Connection resolves MySQL options for the local or direct mode, and the
 * local result is cached in _localConnection until the local port changes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Bravivia.Core;
using Bravivia.Infrastructure;

namespace Bravivia.Desktop;

internal sealed class DatabaseWizard : Window
{
    /// <summary>
    /// The company currently open, if any. When it is set, the wizard migrates that company:
    /// currency is locked, the initialize box is hidden, and Apply snapshots the company and
    /// refuses a destination that already has tables.
    /// </summary>
    private readonly Store? _source;
    /// <summary>
    /// The default database name is "bravivia_" plus the first 12 hex digits of a new GUID in "N"
    /// format, for example bravivia_3f2a9c0b1d4e, so each wizard opening suggests a new name.
    /// </summary>
    private readonly TextBox _company = new(), _host = new() { Text = "localhost" }, _port = new() { Text = "3306" }, _database = new() { Text = "bravivia_" + Guid.NewGuid().ToString("N")[..12] }, _dbUser = new(), _ca = new(), _username = new() { Text = "admin" }, _api = new() { Text = "https://service.example" }, _tenant = new();
    private readonly PasswordInput _dbPassword = new(), _password = new();
    private readonly TextBox _localPort = new();
    private readonly StackPanel _local = new();
    /// <summary>
    /// _initialize is checked here, but the constructor overrides this so it is checked only when
    /// there is no source company.
    /// </summary>
    private readonly CheckBox _tls = new() { IsChecked = true }, _initialize = new() { IsChecked = true };
    private readonly ComboBox _mode = new(), _currency = new();
    private readonly TextBlock _status = Ui.Text("", 14), _review = Ui.Text("", 14);
    private readonly StackPanel _direct = new(), _cloud = new(), _companyFields = new(), _identityFields = new();
    /// <summary>
    /// Holds the buttons built by AddAction, which Run disables and re-enables together. The cancel
    /// button is made with Ui.Button directly, so it is not in this list; the Closing handler
    /// blocks closing while an operation runs.
    /// </summary>
    private readonly List<Control> _actions = [];
    /// <summary>
    /// Set for the whole of an operation inside Run. While it is set, new clicks are ignored and
    /// the window refuses to close.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Cached result of LocalMySql.CreateCompanyConnectionAsync. ConfigureLocalPort clears it when
    /// the requested port differs from the configured one, so a new port gets fresh options.
    /// </summary>
    private MySqlConnectionOptions? _localConnection;
    /// <summary>
    /// Apply and hybrid enrollment set this only after success. Run's finally block then sets
    /// DialogResult to true, which ends the dialog.
    /// </summary>
    public string? ProfilePath { get; private set; }
    public string Username => _username.Text.Trim();
    /// <summary>
    /// Picks the Arabic or English text according to L.IsEnglish.
    /// </summary>
    private static string S(string arabic, string english) => L.IsEnglish ? english : arabic;
    public DatabaseWizard(Window owner, Store? source = null, DatabaseMode defaultMode = DatabaseMode.Local)
    {
        LocalPreview.RequireFullInstallation();
        // The configured port is formatted with the invariant culture so it parses back under
        // NumberStyles.None in ConfigureLocalPort.
        _localPort.Text = LocalMySql.ConfiguredPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _source = source;
        Owner = owner;
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Title = S("إعداد قاعدة البيانات", "Database setup");
        Width = 820; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(22) };
        var head = new StackPanel();
        head.Children.Add(Ui.Text(S("بيانات أعمالك، بالطريقة التي تناسبك", "Your business data, your way"), 25, true));
        head.Children.Add(Ui.Text(S("محلي دون إنترنت، أو اتصال موثوق بخادم MySQL، أو اتصال سحابي آمن.", "Work offline locally, connect to a trusted MySQL server, or use a secure cloud workspace."), 14));
        DockPanel.SetDock(head, Dock.Top); root.Children.Add(head);
        var footer = new StackPanel();
        _status.TextWrapping = TextWrapping.Wrap;
        footer.Children.Add(_status);
        // The create and review buttons are kept in variables so UpdateMode can hide them in cloud
        // modes. The apply button is not secondary, and UpdateMode changes its label.
        var createAction = AddAction(S("إنشاء قاعدة", "Create database"), CreateDatabase, "DatabaseCreate");
        var reviewAction = AddAction(S("تهيئة ومراجعة", "Initialize & review"), Initialize, "DatabaseInitialize");
        var applyAction = AddAction(S("حفظ وتطبيق", "Save & apply"), Apply, "DatabaseApply", false);
        var actionRow = Ui.Row(AddAction(S("فحص الاتصال", "Test connection"), Test, "DatabaseTest"), createAction, reviewAction, applyAction, Ui.Button("إلغاء", Close));
        footer.Children.Add(actionRow); DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer);
        var content = new StackPanel();
        // Each Choice value must match a DatabaseMode member name, because Mode reads the
        // selection back with Enum.Parse.
        _mode.ItemsSource = new[] { new Choice("Local", S("محلي مستقل — إعداد متقدم", "Independent local — advanced setup")), new Choice("Cloud", S("SaaS سحابي — الاتصال الموصى به عبر الإنترنت", "SaaS cloud — recommended online connection")), new Choice("Hybrid", S("هجين — محلي مع مزامنة سحابية", "Hybrid — local with cloud sync")), new Choice("DirectRemote", S("MySQL بعيد مباشر — شبكة موثوقة / VPN", "Direct remote MySQL — trusted network / VPN")) };
        // The initial selection comes from defaultMode.ToString(), so the constructor argument and
        // the Choice values must share names.
        _mode.SelectedValuePath = nameof(Choice.Value); _mode.SelectedValue = defaultMode.ToString(); Add(content, S("وضع التشغيل", "Operating mode"), _mode, "DatabaseMode");
        var localNote = Ui.Text(S("يبدأ خادم MySQL المحلي المرفق تلقائيًا. البيانات محفوظة في حساب Windows، وتبقى بعد إغلاق البرنامج.", "The bundled local MySQL server starts automatically. Data stays in your Windows account and survives application shutdown."), 14);
        content.Children.Add(localNote);
        Add(_local, S("منفذ MySQL المحلي", "Local MySQL port"), _localPort, "LocalDatabasePort");
        _local.Children.Add(Ui.Text(S("لتغيير منفذ قائم، أغلق الشركات المفتوحة واستخدم الإعداد من شاشة الدخول.", "To change an existing port, close open companies and use setup from the login screen."), 12));
        // The local port field sits inside a collapsed Expander and appears only when the user
        // opens advanced settings.
        var localOptions = new Expander { Header = S("إعدادات محلية متقدمة", "Advanced local settings"), Content = _local, Margin = new Thickness(6), IsExpanded = false };
        Add(_direct, S("الخادم / عنوان IP", "Server / IP"), _host, "DatabaseHost");
        var row = new Grid(); row.ColumnDefinitions.Add(new()); row.ColumnDefinitions.Add(new() { Width = new GridLength(125) });
        var databaseField = new StackPanel(); Add(databaseField, S("اسم قاعدة البيانات", "Database name"), _database, "DatabaseName"); row.Children.Add(databaseField);
        var port = new StackPanel(); Add(port, S("المنفذ", "Port"), _port, "DatabasePort"); Grid.SetColumn(port, 1); row.Children.Add(port); _direct.Children.Add(row);
        Add(_direct, S("مستخدم MySQL", "MySQL username"), _dbUser, "DatabaseUsername"); Add(_direct, S("كلمة مرور MySQL", "MySQL password"), _dbPassword, "DatabasePassword");
        _tls.Content = S("TLS موثّق — مطلوب للإنترنت", "Verified TLS — required over the internet"); _direct.Children.Add(_tls);
        Add(_direct, S("ملف شهادة CA — اختياري", "CA certificate file — optional"), _ca, "DatabaseCa");
        _direct.Children.Add(Ui.Text(S("تُحمى كلمات المرور بواسطة Windows ولا تظهر في السجلات. لا تستخدم حساب root للاتصال اليومي.", "Windows protects saved credentials. Passwords are never displayed in logs. Use a restricted account for daily work."), 12));
        content.Children.Add(_direct);
        Add(_cloud, S("عنوان خدمة HTTPS", "HTTPS service URL"), _api, "DatabaseApiUrl");
        Add(_cloud, S("رمز الشركة", "Company code"), _tenant, "DatabaseTenant");
        _cloud.Children.Add(Ui.Text(S("يحدد الخادم قاعدة الشركة بعد تسجيل الدخول؛ لا يحتاج المستخدم إلى بيانات MySQL.", "The server resolves your company database after sign-in. Users never need MySQL credentials."), 13));
        content.Children.Add(_cloud);
        _company.Text = source?.Company ?? ""; Add(_identityFields, "اسم الشركة", _company, "DatabaseCompany");
        _currency.ItemsSource = Bravivia.Core.CurrencyCatalog.All.Select(c => new Choice(c.Code, c.Code + " — " + c.Name)).ToList();
        // The base currency can be chosen only for a new company; when migrating, it shows the
        // source's currency and is disabled.
        _currency.SelectedValuePath = nameof(Choice.Value); _currency.SelectedValue = source?.Currency ?? "USD"; _currency.IsEnabled = source is null;
        Add(_identityFields, "العملة الأساسية", _currency, "DatabaseCurrency");
        _companyFields.Children.Add(_identityFields);
        _username.Text = source?.User?.Username ?? "admin";
        Add(_companyFields, "اسم مستخدم المدير", _username, "DatabaseAdmin");
        // The label is kept because UpdateMode relabels it for Hybrid mode. With a source company,
        // it asks for the current password, which is used to verify and migrate.
        var passwordLabel = Add(_companyFields, source is null ? "كلمة مرور المدير (8 أحرف على الأقل)" : S("كلمة مرور المدير الحالية للتحقق والنقل", "Current administrator password for verification & migration"), _password, "DatabaseAdminPassword");
        var passwordHint = Ui.Text(S("كلمة مرور واحدة لهذه الشركة على الكمبيوتر والويب والهاتف. بعد تغييرها، اتصل بالإنترنت مرة واحدة على هذا الكمبيوتر لتحديث الدخول دون إنترنت.", "Use one password for this company on desktop, web and mobile. After changing it, connect this computer once to update offline sign-in."), 13);
        _companyFields.Children.Add(passwordHint);
        _initialize.Content = S("تهيئة شركة جديدة في قاعدة فارغة", "Initialize a new company in an empty database");
        _initialize.IsChecked = source is null;
        _initialize.Visibility = source is null ? Visibility.Visible : Visibility.Collapsed;
        _companyFields.Children.Add(_initialize);
        content.Children.Add(Ui.Card(_companyFields));
        content.Children.Add(localOptions);
        _review.Text = source is null ? S("لن تُحذف أو تُستبدل أي قاعدة موجودة. اختر الاتصال ثم افحصه قبل الاعتماد.", "No existing database is overwritten. Configure the connection and test it before applying.") : S("سيُحفظ المصدر ونسخة موثقة. لا يُفعّل الاتصال الجديد إلا بعد مطابقة جميع السجلات والعلاقات والأرصدة.", "The original database and a verified backup are retained. The new connection is activated only after all records, relationships and balances validate.");
        content.Children.Add(Ui.Card(_review));
        root.Children.Add(Ui.Scroll(content));
        Content = root;
        // The original review text and password label are captured here so UpdateMode can restore
        // them when the user switches away from Hybrid.
        var localReview = _review.Text;
        var localPasswordLabel = passwordLabel.Text;
        // In Local mode the local note, advanced options and company fields show. DirectRemote
        // shows the server fields instead of the local ones. Cloud hides the company fields and
        // the create/review buttons, and the apply button becomes an open-in-browser action.
        // Hybrid shows the cloud fields with the local options but hides name and currency, which
        // come from the cloud.
        void UpdateMode()
        {
            var mode = Mode;
            var cloud = mode is DatabaseMode.Cloud or DatabaseMode.Hybrid;
            _direct.Visibility = mode == DatabaseMode.DirectRemote ? Visibility.Visible : Visibility.Collapsed;
            _cloud.Visibility = cloud ? Visibility.Visible : Visibility.Collapsed;
            localNote.Visibility = localOptions.Visibility = mode is DatabaseMode.Local or DatabaseMode.Hybrid ? Visibility.Visible : Visibility.Collapsed;
            _companyFields.Visibility = mode == DatabaseMode.Cloud ? Visibility.Collapsed : Visibility.Visible;
            _identityFields.Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
            // The initialize option appears only for a new setup in a non-cloud mode, matching
            // Apply, which checks _initialize only when there is no source company.
            _initialize.Visibility = !cloud && source is null ? Visibility.Visible : Visibility.Collapsed;
            createAction.Visibility = reviewAction.Visibility = cloud ? Visibility.Collapsed : Visibility.Visible;
            applyAction.Content = mode == DatabaseMode.Cloud ? S("فتح التطبيق السحابي", "Open cloud app") : cloud ? S("ربط الشركة", "Connect company") : S("حفظ وتطبيق", "Save & apply");
            passwordLabel.Text = mode == DatabaseMode.Hybrid ? S("كلمة مرور الشركة السحابية", "Cloud company password") : localPasswordLabel;
            passwordHint.Visibility = mode == DatabaseMode.Hybrid ? Visibility.Visible : Visibility.Collapsed;
            _review.Text = mode == DatabaseMode.Hybrid ? S("سيُنزّل ملف مستقل من الشركة السحابية بعد التحقق من حسابك. يُؤخذ اسم الشركة وعملتها وبياناتها من السحابة؛ يبقى ملفك المحلي الحالي محفوظًا.", "After verifying your cloud account, a separate local profile downloads the cloud company's name, currency and data. Your existing local company file is retained.") : localReview;
        }
        // UpdateMode is called once directly because the handler is attached after the initial
        // selection is set. The Closing handler cancels any close while _busy is set, so the
        // window cannot be shut halfway through an operation.
        _mode.SelectionChanged += (_, _) => UpdateMode(); UpdateMode(); InitialFocus.Prefer(this, _company); Closing += (_, e) => { if (_busy) e.Cancel = true; };
    }
    /// <summary>
    /// Adds a label and then the control to the panel, and sets the control's automation id. Text
    /// boxes are forced left-to-right so hosts, ports, URLs and names stay readable in the Arabic
    /// layout. The label is returned so callers can change its text later.
    /// </summary>
    private static TextBlock Add(Panel panel, string label, Control control, string id)
    {
        var text = Ui.Text(label, 13); panel.Children.Add(text);
        System.Windows.Automation.AutomationProperties.SetAutomationId(control, id);
        if (control is TextBox text_box) text_box.FlowDirection = FlowDirection.LeftToRight;
        panel.Children.Add(control); return text;
    }
    /// <summary>
    /// Reads the selected Choice value and parses it into the enum, so every mode check reflects
    /// the current combo box selection.
    /// </summary>
    private DatabaseMode Mode => Enum.Parse<DatabaseMode>((string)_mode.SelectedValue);
    /// <summary>
    /// This is async void, so every exception is caught here rather than reaching the caller. A
    /// second click while _busy is set returns at once. The finally block always unlocks the
    /// controls, even after a failure.
    /// </summary>
    private async void Run(Func<Task> operation)
    {
        if (_busy) return;
        _busy = true;
        foreach (var action in _actions) action.IsEnabled = false;
        _mode.IsEnabled = false;
        _status.Text = S("جارٍ العمل… أبقِ النافذة مفتوحة.", "Working… keep this window open.");
        try { await operation(); }
        catch (Exception error) { App.Log(error); _status.Text = FailureMessage(error); }
        finally
        {
            _busy = false;
            foreach (var action in _actions) action.IsEnabled = true;
            _mode.IsEnabled = true;
            // ProfilePath is set only at the end of a successful Apply, so failed operations leave
            // the dialog open for another attempt.
            if (ProfilePath is not null) DialogResult = true;
        }
    }
    /// <summary>
    /// Maps an exception to user-facing text. The two known CloudErrorCode values in Data get
    /// specific messages, and any MySqlException gets a generic connection message. Anything else
    /// shows its own Message through L.T.
    /// </summary>
    internal static string FailureMessage(Exception error) => error.Data["CloudErrorCode"] as string == "seed_download_interrupted" ? S("انقطع التنزيل الآمن لبيانات الشركة. تحقق من الاتصال وحاول مجددًا. لم تتغير بيانات شركاتك الحالية.", "The secure company download was interrupted. Check the connection and try again. Your existing company data has not changed.")
        : error.Data["CloudErrorCode"] as string == "invalid_credentials" ? S("تعذر تسجيل الدخول إلى الشركة السحابية. تحقق من رمز الشركة واسم المستخدم وكلمة المرور نفسها المستخدمة على الويب أو الهاتف وصلاحية الحساب.", "Could not sign in to the cloud company. Check the company code, username, the same password used on web or mobile, and account access.")
        : L.T(error is MySqlConnector.MySqlException ? S("تعذر الاتصال أو إكمال عملية قاعدة البيانات. راجع المضيف والصلاحيات وTLS. لم يتم تبديل الشركة.", "Could not connect or complete the database operation. Check host, privileges and TLS. The active company was not changed.") : error.Message);
    /// <summary>
    /// The port is parsed with NumberStyles.None and the invariant culture, so "3306" is accepted
    /// but " 3306", "+3306" or "3,306" raise a BusinessException. Host, database and user names are
    /// trimmed, but the password is passed as typed. A blank CA field becomes null.
    /// </summary>
    private MySqlConnectionOptions DirectOptions() => new(_host.Text.Trim(), uint.TryParse(_port.Text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port) ? port : throw new Bravivia.Core.BusinessException(S("أدخل منفذًا صالحًا.", "Enter a valid port.")), _database.Text.Trim(), _dbUser.Text.Trim(), _dbPassword.Password, _tls.IsChecked == true, 10, string.IsNullOrWhiteSpace(_ca.Text) ? null : _ca.Text.Trim(), null);
    /// <summary>
    /// Guards the actions that talk to MySQL directly; in cloud and hybrid modes the server owns
    /// the database, so users are pointed to Save &amp; apply.
    /// </summary>
    private void RequireDatabaseMode()
    {
        if (Mode is DatabaseMode.Cloud or DatabaseMode.Hybrid) throw new Bravivia.Core.BusinessException(S("استخدم حفظ وتطبيق للاتصال السحابي. يتولى الخادم إعداد قاعدة الشركة الآمنة.", "Use Save & apply for cloud connections. The server manages the secure company database."));
    }
    /// <summary>
    /// For DirectRemote, this builds options from the form each time. For Local, it first applies
    /// the port and then reuses the cached connection if there is one, so repeated actions on the
    /// same port skip CreateCompanyConnectionAsync.
    /// </summary>
    private async Task<MySqlConnectionOptions> Connection()
    {
        RequireDatabaseMode();
        if (Mode == DatabaseMode.DirectRemote) return DirectOptions();
        await ConfigureLocalPort();
        return _localConnection ??= await LocalMySql.CreateCompanyConnectionAsync(_database.Text);
    }
    /// <summary>
    /// Accepts only ports 1024 to 65535; for example "3307" passes, while "80" and "70000" are
    /// rejected. The cache is cleared before ConfigurePortAsync runs, because after that call
    /// ConfiguredPort already equals the new value and the change could no longer be detected.
    /// </summary>
    private async Task ConfigureLocalPort()
    {
        if (!uint.TryParse(_localPort.Text, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var port) || port is < 1024 or > 65535)
            throw new Bravivia.Core.BusinessException(S("أدخل منفذًا بين 1024 و65535.", "Enter a port between 1024 and 65535."));
        if (port != LocalMySql.ConfiguredPort) _localConnection = null;
        await LocalMySql.ConfigurePortAsync(port);
    }
    /// <summary>
    /// In cloud modes this only checks that the HTTPS service answers within 12 seconds. Status
    /// codes below 500, including 4xx, count as reachable, and network errors or timeouts surface
    /// through Run. In Local mode it starts the bundled server and reports its port. In
    /// DirectRemote mode it reports the server version returned by the test.
    /// </summary>
    private async Task Test()
    {
        if (Mode is DatabaseMode.Cloud or DatabaseMode.Hybrid)
        {
            var api = Bravivia.Infrastructure.DatabaseProfiles.ValidateApiUrl(_api.Text.Trim());
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            using var response = await client.GetAsync(api);
            if ((int)response.StatusCode >= 500) throw new Bravivia.Core.BusinessException(S("الخدمة غير متاحة حاليًا.", "The service is currently unavailable."));
            _status.Text = S("تم الاتصال بخدمة HTTPS. يلزم تسجيل الدخول لتأكيد صلاحيات الشركة.", "HTTPS service reached. Sign in to verify company access.");
            return;
        }
        RequireDatabaseMode();
        if (Mode == DatabaseMode.Local) { await ConfigureLocalPort(); var runtime = await LocalMySql.EnsureStartedAsync(); _status.Text = S("قاعدة البيانات المحلية جاهزة. المنفذ: ", "Local database ready. Port: ") + runtime.Port; return; }
        var version = await Bravivia.Infrastructure.DatabaseProfiles.TestConnectionAsync(DirectOptions());
        _status.Text = S("تم الاتصال بنجاح — ", "Connection successful — ") + version;
    }
    /// <summary>
    /// Makes sure the destination database exists without writing any records. Locally this happens
    /// through Connection; remotely it goes through DatabaseProfiles.CreateDatabaseAsync.
    /// </summary>
    private async Task CreateDatabase()
    {
        RequireDatabaseMode();
        if (Mode == DatabaseMode.Local) await Connection(); else await Bravivia.Infrastructure.DatabaseProfiles.CreateDatabaseAsync(DirectOptions());
        _status.Text = S("قاعدة البيانات موجودة وجاهزة للفحص. لم تتغير أي سجلات.", "Database is available for inspection. No records were changed.");
    }
    /// <summary>
    /// A read-only inspection: it resolves the connection, counts the destination's tables and
    /// explains what Apply will allow. Cloud modes are rejected inside Connection.
    /// </summary>
    private async Task Initialize()
    {
        var options = await Connection();
        var tables = await TableCount(options);
        _review.Text = S("جداول الوجهة: ", "Destination tables: ") + tables + Environment.NewLine + (_source is null ? S("يمكن استخدام قاعدة ميزان موجودة أو تهيئة شركة في قاعدة فارغة.", "Use an existing Bravivia company or initialize a new company in an empty database.") : S("سيُسمح بالنقل فقط إذا كانت الوجهة فارغة. ستُراجع أعداد السجلات وبصمتها والعلاقات والتوازن المحاسبي.", "Migration is allowed only into an empty destination. Counts, content hashes, relationships and accounting balances will be checked."));
        _status.Text = S("اكتمل الفحص. راجع التفاصيل ثم احفظ وطبّق.", "Inspection complete. Review the details, then Save & apply.");
    }
    /// <summary>
    /// Counts the tables in the connection's current schema through information_schema. Apply
    /// treats 0 as an empty database.
    /// </summary>
    private static async Task<long> TableCount(MySqlConnectionOptions options)
    {
        await using var db = new MySqlConnector.MySqlConnection(options.BuildConnectionString()); await db.OpenAsync();
        await using var command = db.CreateCommand(); command.CommandText = "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA=DATABASE()";
        return Convert.ToInt64(await command.ExecuteScalarAsync(), System.Globalization.CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Cloud mode only opens the workspace in the browser and saves nothing. Hybrid mode enrolls a
    /// new cloud-backed local profile. The MySQL modes migrate, initialize or attach to a database
    /// and then save a profile.
    /// </summary>
    private async Task Apply()
    {
        if (Mode == DatabaseMode.Cloud)
        {
            Process.Start(new ProcessStartInfo(Bravivia.Infrastructure.CloudEndpointMigration.WorkspaceUrl(_api.Text.Trim()).ToString()) { UseShellExecute = true });
            _status.Text = S("فُتحت مساحة العمل السحابية. سجّل الدخول في المتصفح؛ تبقى بيانات هذه الشركة المحلية كما هي.", "Cloud workspace opened. Sign in in your browser; this local company's data is unchanged.");
            return;
        }
        if (Mode == DatabaseMode.Hybrid)
        {
            // When a company is open, the user must confirm that the hybrid profile is separate
            // and nothing is merged; declining ends the operation with no changes.
            if (_source is not null && !Ui.Confirm(S("سيُنشأ ملف شركة مستقل من بيانات السحابة. لن تُدمج بيانات الشركة المفتوحة أو تُنقل تلقائيًا إلى شركة أخرى. متابعة؟", "This creates a separate company profile from the cloud data. Your open company's data will not be merged or transferred to another tenant. Continue?"))) return;
            // The local port is applied before enrollment, since the hybrid profile uses the local
            // server.
            await ConfigureLocalPort();
            var cloudProfile = await Bravivia.Infrastructure.CloudEnrollment.EnrollAsync(_api.Text.Trim(), _tenant.Text.Trim(), Username, _password.Password, DatabaseMode.Hybrid);
            ProfilePath = Bravivia.Infrastructure.DatabaseProfiles.FileName(cloudProfile);
            _status.Text = S("تم ربط الجهاز بالشركة والتحقق من البيانات المحلية.", "Device bound to the company and local data verified.");
            return;
        }
        RequireDatabaseMode();
        var options = await Connection();
        // The table count is taken before any writes; both the migration check and the
        // initialization check use it to require an empty destination.
        var before = await TableCount(options);
        // Form values are read on the UI thread here because the Task.Run lambdas below cannot
        // touch WPF controls.
        var company = _company.Text.Trim();
        var currency = (string)_currency.SelectedValue;
        var username = Username;
        var password = _password.Password;
        if (_source is not null && before > 0) throw new Bravivia.Core.BusinessException(S("الوجهة ليست فارغة. اختر قاعدة جديدة؛ لا يمكن دمج الشركات أو استبدالها تلقائيًا.", "The destination is not empty. Choose a new database; companies cannot be automatically merged or replaced."));
        if (!Ui.Confirm(S("تطبيق هذا الاتصال؟\n", "Apply this connection?\n") + company + " · " + Mode + "\n" + S("ستبقى البيانات الأصلية محفوظة ولن يُفعّل الاتصال حتى يكتمل التحقق.", "Original data is retained. This connection is activated only after validation succeeds."))) return;
        string? backup = null;
        if (_source is not null)
        {
            // The backup file name combines a local timestamp with 8 GUID hex digits, so two
            // migrations within the same second still get distinct files.
            var folder = Path.Combine(Bravivia.Infrastructure.DatabaseProfiles.Root, "Backups"); Directory.CreateDirectory(folder);
            backup = Path.Combine(folder, "before-migration-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8] + ".snapshot");
            // The source is snapshotted on a worker thread. The migration reads this snapshot, or
            // a fork of it, never the live store.
            await Task.Run(() => _source.Snapshot(backup));
            var verification = backup + ".verified.snapshot";
            var migrationSource = backup;
            // A synchronized source is first forked into a standalone database next to the backup,
            // after a separate confirmation, and the migration reads from that fork.
            if (_source.SynchronizationBinding is not null)
            {
                if (!Ui.Confirm(S("إنشاء نسخة مستقلة دون مزامنة؟ يجب أن تكون كل التغييرات مرفوعة. ستبقى الشركة السحابية الأصلية ونسختها الاحتياطية محفوظتين.", "Create an independent company without synchronization? All changes must already be uploaded. The original cloud company and its backup will be preserved."))) return;
                var copy = await Task.Run(() => Store.CreateStandaloneFork(backup, backup + ".standalone.db", username, password));
                migrationSource = copy.Path;
            }
            // An unverified migration throws before the profile is saved, so the active company is
            // unchanged.
            var result = await Task.Run(() => Bravivia.Core.SqliteMySqlMigration.Migrate(migrationSource, options.BuildConnectionString(), verification, username, password));
            if (!result.Verified) throw new Bravivia.Core.BusinessException("Migration validation failed.");
            // Lists the row count of each migrated table using "N0" with the invariant culture, so
            // 12345 rows show as "12,345".
            _review.Text = S("تم التحقق من كل القيم والعلاقات. أعداد السجلات:\n", "All values and relationships verified. Record counts:\n") + string.Join("\n", result.Tables.Select(t => t.Table + ": " + t.Rows.ToString("N0", System.Globalization.CultureInfo.InvariantCulture)));
        }
        else if (_initialize.IsChecked == true)
        {
            // Initialization requires before to be 0. If the box is unchecked with no source
            // company, the code assumes an existing company and goes straight to the login check.
            if (before > 0) throw new Bravivia.Core.BusinessException(S("تهيئة الشركة تتطلب قاعدة فارغة. ألغِ التهيئة لاستخدام شركة موجودة.", "Company initialization requires an empty database. Clear initialization to use an existing company."));
            // The store is created and disposed right away; only its creation of the company in
            // MySQL matters here.
            await Task.Run(() => { using var store = Store.CreateMySql(options.BuildConnectionString(), company, currency, username, password); });
        }
        // Every MySQL path ends by opening the destination and signing in. A non-admin role throws
        // before anything is saved. The profile's company name comes from the database, not the
        // form field.
        var activeCompany = await Task.Run(() =>
        {
            using var store = Store.OpenMySql(options.BuildConnectionString());
            if (store.Login(username, password).Role != "admin") throw new Bravivia.Core.BusinessException("Administrator access is required.");
            return store.Company;
        });
        // LegacySource holds the backup snapshot path when migrating and is null otherwise.
        var profile = new DatabaseProfile { Company = activeCompany, Mode = Mode, Connection = options, LegacySource = backup };
        Bravivia.Infrastructure.DatabaseProfiles.Save(profile);
        ProfilePath = Bravivia.Infrastructure.DatabaseProfiles.FileName(profile); _status.Text = S("تم التحقق والحفظ. يمكنك تسجيل الدخول الآن.", "Verified and saved. You can sign in now.");
    }
    /// <summary>
    /// Wraps the operation in Run so it gets the busy guard and error handling, and records the
    /// button so Run can disable it.
    /// </summary>
    private Button AddAction(string label, Func<Task> action, string id, bool secondary = true)
    {
        var button = Ui.Button(label, () => Run(action), secondary, id);
        _actions.Add(button);
        return button;
    }
}
