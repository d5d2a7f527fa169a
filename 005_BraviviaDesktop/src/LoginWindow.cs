/*
 * Shows the company sign-in window, where the user picks a company database (a plain file or a
 * ".bravivia" database profile), or creates, connects or restores one, and then signs in. The
 * combo box of companies is filled from recent.json and the database profiles, and its selection
 * is the only thing that sets the path Login uses. The create, connect, restore and
 * successful-login paths all go through Remember, which rewrites the recent list and then calls
 * SelectCompany to rebuild and reselect the combo. Login opens the store, signs in according to
 * the profile mode, and on success sets Store, Profile and DialogResult to true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bravivia.Desktop;

public sealed class LoginWindow : Window
{
    /// <summary>
    /// Read by Login and SelectedProfile; written only by the _recent SelectionChanged handler, so
    /// SelectCompany updates it indirectly by changing SelectedItem.
    /// </summary>
    private string _companyPath = "";
    internal string SelectedCompanyPath => _companyPath;
    private readonly TextBox _username = new() { Text = "admin", FlowDirection = FlowDirection.LeftToRight };
    private readonly PasswordInput _password = new();
    private readonly ComboBox _recent = new();
    private readonly CheckBox _pin = new() { Content = L.T("دخول سريع برمز PIN") };
    /// <summary>
    /// Store and Profile are assigned only immediately before DialogResult becomes true in
    /// ConnectLan and Login, so they stay null when the window closes any other way.
    /// </summary>
    public Core.Store? Store { get; private set; }
    public Infrastructure.DatabaseProfile? Profile { get; private set; }
    /// <summary>
    /// Holds a JSON list of company paths, which Remember writes relative to App.Root where
    /// possible.
    /// </summary>
    private static string RecentPath => Path.Combine(App.Data, "recent.json");
    public LoginWindow()
    {
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Title = L.T("ميزان • دخول الشركة"); Width = 1080; Height = 740; MinWidth = 440; MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanResize;
        WindowState = WindowState.Maximized;
        Icon = Brand.Logo;
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.25, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var p = new StackPanel { Margin = new Thickness(28, 18, 28, 18), MaxWidth = 570, VerticalAlignment = VerticalAlignment.Center };
        var smallLogo = Brand.Mark(60);
        p.Children.Add(smallLogo);
        p.Children.Add(Ui.Text("أهلًا بك في ميزان", 30, true));
        p.Children.Add(Ui.Text("مساحة أعمالك، بوضوح وبساطة", 15));
        // The callback re-translates the PIN checkbox text and the window title, both of which are
        // assigned here directly through L.T.
        p.Children.Add(L.LanguagePicker(() => { _pin.Content = L.T("دخول سريع برمز PIN"); Title = L.T("ميزان • دخول الشركة"); }));
        p.Children.Add(Ui.Text("قاعدة البيانات", 14));
        AutomationProperties.SetAutomationId(_recent, "CompanyDatabase");
        _recent.DisplayMemberPath = nameof(LoginCompanyChoice.Name);
        _recent.FlowDirection = FlowDirection.LeftToRight;
        _recent.ItemsSource = ReadChoices();
        // The window's only writer of _companyPath; it ignores a null selection, so clearing the
        // combo leaves the previous path in place.
        _recent.SelectionChanged += (_, _) => { if (_recent.SelectedItem is LoginCompanyChoice c) _companyPath = c.Path; };
        p.Children.Add(_recent);
        var create = Ui.Button("شركة جديدة", NewCompany, true, "NewCompany");
        // In local preview mode the recovery list stays empty, and the connect, recovery and
        // subscription controls are never built.
        var recoveryChoices = LocalPreview.Active ? [] : ReadRecoveryChoices();
        if (LocalPreview.Active)
            p.Children.Add(Ui.Text(LocalPreview.Message, 13));
        else
        {
            p.Children.Add(Ui.Row(create, Ui.Button(L.IsEnglish ? "Connect company" : "ربط شركة", ConnectCompany, true, "ConnectCompany")));
            p.Children.Add(Ui.Button(L.IsEnglish ? "Connect POS computers (local network)" : "ربط أجهزة نقطة البيع عبر الشبكة", ConnectLan, true, "ConnectLan"));
            var advanced = new StackPanel();
            if (recoveryChoices.Count > 0)
            {
                advanced.Children.Add(Ui.Text(L.IsEnglish ? "Saved databases for recovery / import" : "قواعد البيانات المحفوظة للاستعادة أو الاستيراد", 13));
                var recovery = new ComboBox { ItemsSource = recoveryChoices, DisplayMemberPath = nameof(LoginCompanyChoice.Name), FlowDirection = FlowDirection.LeftToRight };
                AutomationProperties.SetAutomationId(recovery, "RecoveryCompanyDatabase");
                AutomationProperties.SetName(recovery, L.IsEnglish ? "Saved recovery database" : "قاعدة بيانات محفوظة للاستعادة");
                // A recovery entry is routed through SelectCompany, which puts it into the main
                // combo, inserting it at the top if absent, so that Login picks up its path.
                recovery.SelectionChanged += (_, _) =>
                {
                    if (recovery.SelectedItem is LoginCompanyChoice choice)
                    {
                        SelectCompany(choice.Path);
                        _password.Clear(); _password.FocusSecret();
                    }
                };
                advanced.Children.Add(recovery);
            }
            advanced.Children.Add(Ui.Row(Ui.Button("اختيار ملف", Browse, true, "BrowseCompany"), Ui.Button("استعادة", Restore, true, "RestoreCompany"), Ui.Button(L.IsEnglish ? "Database setup" : "إعداد قاعدة البيانات", AdvancedDatabaseSetup, true, "DatabaseSetup")));
            p.Children.Add(new Expander { Header = L.IsEnglish ? "Advanced: existing databases & recovery" : "متقدم: قواعد البيانات الحالية والاستعادة", Content = advanced, Margin = new Thickness(4) });
            // SelectedProfile is null unless the current path has the ".bravivia" extension.
            p.Children.Add(Ui.Button(L.IsEnglish ? "Purchase / renew subscription" : "شراء / تجديد الاشتراك", () => new SubscriptionWindow(this, SelectedProfile()).ShowDialog(), true, "LoginSubscription"));
        }
        // The hint depends on the mode: preview reports a missing preview database; saved recovery
        // entries point to the Advanced section; otherwise it suggests creating or connecting a
        // company.
        if (_recent.Items.Count == 0)
            p.Children.Add(Ui.Text(LocalPreview.Active
                ? (L.IsEnglish ? "No preview database was found in Data/Companies." : "لم يتم العثور على قاعدة تجربة في Data/Companies.")
                : recoveryChoices.Count > 0
                    ? (L.IsEnglish ? "Your saved databases are under Advanced for recovery or import. Connect your company to open its workspace." : "قواعد بياناتك المحفوظة موجودة ضمن «متقدم» للاستعادة أو الاستيراد. اربط شركتك لفتح مساحة العمل.")
                    : (L.IsEnglish ? "No companies yet. Choose New company to start, or connect to an existing cloud company." : "لا توجد شركات بعد. اختر «شركة جديدة» للبدء، أو اتصل بشركتك السحابية الحالية."), 14));
        p.Children.Add(Ui.Text("اسم المستخدم", 14));
        AutomationProperties.SetAutomationId(_username, "Username"); p.Children.Add(_username);
        p.Children.Add(Ui.Text("كلمة المرور أو رمز PIN", 14));
        AutomationProperties.SetAutomationId(_password, "Password"); p.Children.Add(_password);
        p.Children.Add(Ui.Row(_pin, Ui.Button("لوحة PIN", () =>
        {
            var w = new PinWindow(this);
            // The PIN pad's value replaces the password and ticks the PIN box, so Login validates
            // it as a PIN.
            if (w.ShowDialog() == true) { _pin.IsChecked = true; _password.Password = w.Value; }
        }, true, null)));
        // IsDefault lets Enter anywhere in the window trigger Login.
        var login = Ui.Button("دخول الشركة  ←", Login, false, "Login"); login.IsDefault = true; login.Margin = new Thickness(3, 20, 3, 4);
        p.Children.Add(login);
        p.Children.Add(Ui.Text("اختر شركتك المحلية أو مساحة عملك السحابية. تبقى بيانات الدخول محمية على هذا الجهاز.", 12));
        grid.Children.Add(Ui.Scroll(p));

        var panel = Brand.Backdrop(false);
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(34) };
        info.Children.Add(Brand.Mark(148));
        var name = Ui.Text("ميزان", 60, true);
        name.Foreground = Brushes.White;
        info.Children.Add(name);
        var slogan = Ui.Text("حسابات واضحة.\nبيع أسرع.", 27, true);
        slogan.Foreground = Brushes.White;
        info.Children.Add(slogan);
        var features = Ui.Text("نقطة بيع  •  مخزون  •  محاسبة\n\nمحلي أو سحابي • مزامنة آمنة\nعملات متعددة • العربية والإنجليزية", 15);
        features.Foreground = new SolidColorBrush(Color.FromRgb(200, 222, 238)); features.Margin = new Thickness(4, 25, 4, 4);
        info.Children.Add(features); panel.Children.Add(info);
        Grid.SetColumn(panel, 1); grid.Children.Add(panel);
        Content = grid;
        // Below 900 pixels the brand panel is dropped and the small brand mark shown instead.
        void ApplyLayout()
        {
            // For example, at 850 pixels the brand panel collapses, column 1 shrinks to zero and
            // the small logo appears; at 650 pixels the side margins also drop from 28 to 16.
            var wide = grid.ActualWidth >= 900;
            panel.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
            grid.ColumnDefinitions[1].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
            smallLogo.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
            p.Margin = new Thickness(grid.ActualWidth < 700 ? 16 : 28, 14, grid.ActualWidth < 700 ? 16 : 28, 14);
        }
        grid.SizeChanged += (_, _) => ApplyLayout();
        // Hooking Loaded as well as SizeChanged applies the layout on first display, once
        // ActualWidth is known.
        Loaded += (_, _) => ApplyLayout();
        // Setting the index fires SelectionChanged, which sets _companyPath to the first entry.
        if (_recent.Items.Count > 0) _recent.SelectedIndex = 0; // latest company
        // With no companies, focus goes to the username field in preview mode and to the New
        // company button otherwise; with companies, it goes straight to the password.
        InitialFocus.Prefer(this, _recent.Items.Count == 0 ? (LocalPreview.Active ? _username : create) : _password);
    }
    /// <summary>
    /// Returns up to 10 stored entries whose resolved file still exists, in their stored (possibly
    /// relative) form; a missing or malformed file gives an empty list, and exception types other
    /// than IOException and JsonException are not caught here.
    /// </summary>
    private static List<string> ReadRecent()
    {
        try
        {
            return (JsonSerializer.Deserialize<List<string>>(File.ReadAllText(RecentPath))
                ?? [])
                .Where(s => File.Exists(Resolve(s))).Take(10).ToList();
        }
        catch (IOException) { return []; }
        catch (JsonException) { return []; }
    }
    /// <summary>
    /// Relative entries are resolved against App.Root, so "Data/Companies/a.db" becomes a full path
    /// under it; rooted paths are returned unchanged.
    /// </summary>
    private static string Resolve(string s)
        => Path.IsPathRooted(s) ? s : Path.GetFullPath(Path.Combine(App.Root, s));
    /// <summary>
    /// In preview mode it lists the company files by file name only; otherwise
    /// LoginCompanyChoices.Build merges the database profiles with the resolved recent paths,
    /// passing includeRecovery through.
    /// </summary>
    private static List<LoginCompanyChoice> ReadChoices(bool includeRecovery = false)
        => LocalPreview.Active
            ? LocalPreview.CompanyFiles(App.Root)
                .Select(path => new LoginCompanyChoice(path, Path.GetFileName(path))).ToList()
            : LoginCompanyChoices.Build(Infrastructure.DatabaseProfiles.List(),
                ReadRecent().Select(Resolve), L.IsEnglish, includeRecovery);
    /// <summary>
    /// Builds the list with recovery entries included, then keeps only those that IsRecovery flags
    /// against the same profile list.
    /// </summary>
    private static List<LoginCompanyChoice> ReadRecoveryChoices()
    {
        var profiles = Infrastructure.DatabaseProfiles.List();
        return LoginCompanyChoices.Build(profiles, ReadRecent().Select(Resolve), L.IsEnglish, includeRecovery: true)
            .Where(c => LoginCompanyChoices.IsRecovery(c.Path, profiles)).ToList();
    }
    internal void SelectCompany(string path)
    {
        var resolved = Resolve(path);
        // Checked before any profile lookup, so preview mode can reject the path first.
        LocalPreview.RequireCompany(resolved);
        if (!LocalPreview.Active)
        {
            // A null result means the connection was archived, and selection stops with a
            // BusinessException.
            resolved = LoginCompanyChoices.Resolve(resolved, Infrastructure.DatabaseProfiles.List())
                ?? throw new Core.BusinessException(L.IsEnglish
                    ? "This company connection was archived. Choose its active replacement or use database recovery."
                    : "تمت أرشفة اتصال هذه الشركة. اختر الاتصال الحالي أو استخدم استعادة قاعدة البيانات.");
        }
        var choices = ReadChoices();
        // The match is case-insensitive: first in the normal list, then in the list that includes
        // recovery entries, and otherwise a new entry named after the file.
        var selected = choices.FirstOrDefault(c => c.Path.Equals(resolved, StringComparison.OrdinalIgnoreCase))
            ?? ReadChoices(includeRecovery: true).FirstOrDefault(c => c.Path.Equals(resolved, StringComparison.OrdinalIgnoreCase))
            ?? new LoginCompanyChoice(resolved, Path.GetFileName(resolved));
        // The combo's source is the normal list, so a recovery or browsed path is inserted at the
        // top to be selectable.
        if (!choices.Any(c => c.Path.Equals(resolved, StringComparison.OrdinalIgnoreCase)))
            choices.Insert(0, selected);
        // Replacing ItemsSource and then SelectedItem fires the selection handler, which updates
        // _companyPath.
        _recent.ItemsSource = choices;
        _recent.SelectedItem = selected;
    }
    private void Remember(string path)
    {
        // Path.GetRelativePath returns the path unchanged when it is on a different root than
        // App.Root, so such entries stay absolute.
        var stored = Path.GetRelativePath(App.Root, path);
        var all = ReadRecent();
        // Any entry that resolves to the same file, compared case-insensitively, is removed before
        // the new one goes to the front; with ten entries already stored, the oldest drops off
        // when only the first 10 are written.
        all.RemoveAll(s => Resolve(s).Equals(path, StringComparison.OrdinalIgnoreCase));
        all.Insert(0, stored);
        File.WriteAllText(RecentPath, JsonSerializer.Serialize(all.Take(10)));
        // ReadRecent has already dropped entries whose files no longer exist, so each write also
        // prunes them.
        SelectCompany(path);
    }
    private void Browse()
    {
        LocalPreview.RequireFullInstallation();
        var d = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Bravivia (*.db;*.bravivia)|*.db;*.bravivia",
            InitialDirectory = Path.Combine(App.Data, "Companies"),
        };
        if (d.ShowDialog(this) == true)
        {
            // A browsed file is only selected here; it enters the recent list once Login succeeds
            // and calls Remember.
            SelectCompany(d.FileName);
            _password.Clear();
            _password.FocusSecret();
        }
    }
    private void NewCompany()
    {
        var dialog = new CompanyRegistrationWindow(this);
        // Cancelling, or finishing without a profile path, leaves the current selection untouched.
        if (dialog.ShowDialog() != true || dialog.ProfilePath is null) return;
        Remember(dialog.ProfilePath);
        _username.Text = dialog.Username;
        // The PIN box is cleared so that the next sign-in uses the password.
        _pin.IsChecked = false;
        _password.Clear(); _password.FocusSecret();
    }
    private Infrastructure.DatabaseProfile? SelectedProfile()
        => Path.GetExtension(_companyPath).Equals(".bravivia", StringComparison.OrdinalIgnoreCase)
            ? Infrastructure.DatabaseProfiles.Load(_companyPath) : null;
    private void ConnectCompany() => OpenDatabaseWizard(Infrastructure.DatabaseMode.Hybrid);
    private void ConnectLan()
    {
        // The LAN dialog returns an opened store and profile itself, so on success this window
        // closes without going through Login.
        var dialog = new LanConnectionWindow(this, SelectedProfile());
        if (dialog.ShowDialog() == true && dialog.Profile is { } profile && dialog.Store is { } store)
        {
            Remember(Infrastructure.DatabaseProfiles.FileName(profile));
            _username.Text = dialog.Username;
            Store = store; Profile = profile;
            _password.Clear();
            DialogResult = true;
        }
    }
    private void AdvancedDatabaseSetup() => OpenDatabaseWizard(Infrastructure.DatabaseMode.Local);
    /// <summary>
    /// Shared by Connect company, which defaults to Hybrid mode, and Database setup, which defaults
    /// to Local mode; on success it behaves like NewCompany.
    /// </summary>
    private void OpenDatabaseWizard(Infrastructure.DatabaseMode mode)
    {
        var dialog = new DatabaseWizard(this, defaultMode: mode);
        if (dialog.ShowDialog() != true || dialog.ProfilePath is null) return;
        Remember(dialog.ProfilePath);
        _username.Text = dialog.Username;
        _pin.IsChecked = false;
        _password.Clear(); _password.FocusSecret();
    }
    private void LegacyNewCompany()
    {
        LocalPreview.RequireFullInstallation();
        // The form callback creates the company file and then remembers it; cancelling the save
        // dialog throws a BusinessException inside the callback before anything is created.
        var f = new FormWindow("إنشاء شركة", [
            new Field("company", "اسم الشركة"),
            new Field("currency", "العملة الأساسية — ثابتة بعد الإنشاء", "USD",
                Core.CurrencyCatalog.All.Select(c => new Choice(c.Code, c.Code + " — " + c.Name)).ToList()),
            new Field("username", "اسم مستخدم المدير", "admin"),
            new Field("password", "كلمة مرور المدير (8 أحرف على الأقل)", "", Secret: true)], f =>
        {
            var folder = Path.Combine(App.Data, "Companies");
            Directory.CreateDirectory(folder);
            var save = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "ملف شركة (*.db)|*.db",
                InitialDirectory = folder,
                FileName = "company-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".db",
                OverwritePrompt = true,
            };
            if (save.ShowDialog(f) != true) throw new Core.BusinessException("اختر مكان حفظ الشركة لإكمال الإنشاء.");
            // The using block with an empty body disposes the new store at once, so the file is
            // closed before Remember selects it.
            using (Core.Store.Create(save.FileName, f.Get("company"),
                f.Get("currency"), f.Get("username"), f.Get("password"))) { }
            _username.Text = f.Get("username"); _password.Clear(); _pin.IsChecked = false;
            Remember(save.FileName);
        }, this, "إنشاء الشركة");
        f.ShowDialog();
    }
    private void Restore()
    {
        LocalPreview.RequireFullInstallation();
        // The backup file is chosen first, and cancelling here returns before the password form
        // opens.
        var open = new Microsoft.Win32.OpenFileDialog { Filter = "نسخة ميزان (*.mzb;*.snapshot)|*.mzb;*.snapshot" };
        if (open.ShowDialog(this) != true) return;
        // The form's label says the password is left empty for a snapshot; it is passed to
        // Core.Store.Restore unchanged.
        new FormWindow("استعادة نسخة احتياطية", [new Field("password", "كلمة مرور النسخة المشفرة (اتركها فارغة للقطة)", "", Secret: true)], f =>
        {
            var folder = Path.Combine(App.Data, "Companies");
            Directory.CreateDirectory(folder);
            var save = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "ملف شركة (*.db)|*.db",
                InitialDirectory = folder,
                FileName = "restored-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".db",
            };
            if (save.ShowDialog(f) != true) throw new Core.BusinessException("اختر ملفًا جديدًا للاستعادة.");
            // The backup is restored into the new .db file, which is then remembered and selected.
            Core.Store.Restore(open.FileName, save.FileName, f.Get("password"));
            Remember(save.FileName);
        }, this, "استعادة").ShowDialog();
    }
    /// <summary>
    /// Guards against re-entry while Login awaits, together with disabling the window.
    /// </summary>
    private bool _signingIn;
    private async void Login()
    {
        if (_signingIn) return;
        _signingIn = true;
        Core.Store? opened = null;
        // The inputs are captured before the first await, so edits made during sign-in do not
        // change this attempt.
        var path = _companyPath;
        var username = _username.Text;
        var password = _password.Password;
        var usePin = _pin.IsChecked == true;
        IsEnabled = false;
        try
        {
            if (string.IsNullOrWhiteSpace(path)) throw new Core.BusinessException("اختر ملف الشركة أو أنشئ شركة جديدة.");
            LocalPreview.RequireCompany(path);
            // The normalized PIN must be 4 to 8 digits: "12345" passes, while "123" or "12a4"
            // throws.
            if (usePin && !System.Text.RegularExpressions.Regex.IsMatch(Core.Passwords.NormalizePin(password), "^[0-9]{4,8}$"))
                throw new Core.BusinessException("الدخول برمز PIN مفعّل. أزل علامة «دخول سريع برمز PIN» لاستخدام كلمة المرور. رمز PIN يتكون من 4 إلى 8 أرقام.");
            var profile = Path.GetExtension(path).Equals(".bravivia", StringComparison.OrdinalIgnoreCase)
                ? Infrastructure.DatabaseProfiles.Load(path) : null;
            // A ".bravivia" path is a database profile opened through its own connection logic; any
            // other path is a file store opened on a worker thread to keep the window responsive.
            opened = profile is null
                ? await Task.Run(() => Core.Store.Open(path))
                : await Infrastructure.DatabaseProfiles.OpenAsync(profile);
            // opened tracks a store this method must still dispose on failure; it is set to null
            // once the store is disposed or handed over to Store.
            var store = opened;
            Infrastructure.CloudOfflineAuthority.Attach(store, profile);
            // Hybrid profiles sign in through cloud enrollment and Lan profiles through LAN
            // enrollment, each possibly returning an updated profile; everything else signs in
            // against the store on a worker thread.
            if (profile is not null && profile.Mode == Infrastructure.DatabaseMode.Hybrid)
                profile = await Infrastructure.CloudEnrollment.LoginAsync(profile, store, username, password, usePin);
            else if (profile is not null && profile.Mode == Infrastructure.DatabaseMode.Lan)
                profile = await Infrastructure.LanEnrollment.LoginAsync(profile, store, username, password, usePin);
            else
                await Task.Run(() => store.Login(username, password, usePin));
            // A null profile also matches here, because null is not Hybrid or Lan; outside smoke
            // runs, plain files and Local-mode profiles go to the recovery window instead of
            // opening the workspace.
            if (!App.IsSmoke && profile?.Mode is not (Infrastructure.DatabaseMode.Hybrid or Infrastructure.DatabaseMode.Lan))
            {
                _password.Clear();
                IsEnabled = true;
                var recovery = new LegacyCompanyRecoveryWindow(this, store); recovery.ShowDialog();
                // Only a path reported by the recovery window is remembered; the store is then
                // disposed and the window stays open.
                if (recovery.ConnectedProfilePath is { } repairedPath)
                    Remember(repairedPath);
                opened.Dispose();
                opened = null;
                return;
            }
            if (!App.IsSmoke)
                Infrastructure.CommercialWorkspace.Require(store, profile);
            Remember(path);
            // opened is cleared before DialogResult is set, so the catch block can never dispose
            // the store now held by Store.
            Store = store; Profile = profile; opened = null; _password.Clear(); DialogResult = true;
        }
        catch (Exception ex)
        {
            // The store is disposed on every failure, including the subscription case below.
            opened?.Dispose();
            // For this cloud error code the subscription window opens with the entered credentials
            // instead of an error; the finally block still runs after the return.
            if (ex.Data["CloudErrorCode"] as string == "subscription_inactive")
            {
                IsEnabled = true;
                new SubscriptionWindow(this, SelectedProfile(), username, password).ShowDialog();
                return;
            }
            // Any other exception is rethrown inside the delegate passed to Ui.Try.
            Ui.Try(() => throw ex);
        }
        finally { _signingIn = false; IsEnabled = true; }
    }
}
