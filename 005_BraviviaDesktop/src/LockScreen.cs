/*
 * A modal full-screen lock window that re-verifies the signed-in user by account password or PIN
 * before returning to the owner. Closing is cancelled unless an unlock succeeded or sign-out was
 * confirmed. DialogResult true means unlocked, and false after sign-out. Unlock picks its
 * verification path from the active database profile's mode and stores the returned profile back
 * into App. Any failure logs the store out and shows an error. The same file holds smoke checks
 * for LoginCompanyChoices and the localized interrupted-download message.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using Bravivia.Core;
using Bravivia.Infrastructure;

namespace Bravivia.Desktop;

internal sealed class LockScreen : Window
{
    /// <summary>
    /// _pin tracks the current entry mode. _unlocked and _signout are the only flags that let
    /// Closing proceed. _unlocking guards against re-entrant unlocks.
    /// </summary>
    private readonly Store _store; private readonly string _username; private bool _pin, _unlocked, _signout, _unlocking;
    /// <summary>
    /// Callers may inject the sign-out confirmation; it defaults to Ui.Confirm.
    /// </summary>
    private readonly Func<string, bool> _confirmSignout;
    private readonly PasswordInput _secret = new();
    private readonly TextBlock _error = Ui.Text("", 14, false), _mode = Ui.Text("", 15, false);
    /// <summary>
    /// Twelve keys in three columns give a four-row keypad.
    /// </summary>
    private readonly UniformGrid _pad = new() { Columns = 3 };

    public LockScreen(Window owner, Store store, string username, string name, bool hasPin,
        Func<string, bool>? confirmSignout = null)
    {
        // The window style is looked up explicitly because a Window subclass does not pick up the
        // implicit Window style.
        Style = (Style)Application.Current.FindResource(typeof(Window));
        _pad.FlowDirection = FlowDirection.LeftToRight; // the numeric PIN pad is locale-invariant
        Owner = owner; _store = store; _username = username; _pin = hasPin;
        _confirmSignout = confirmSignout ?? Ui.Confirm;
        Title = L.T("ميزان • الشاشة مقفلة"); WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized; ShowInTaskbar = false; Topmost = true; Left = owner.Left; Top = owner.Top;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = Brand.Logo;
        // Smoke runs place the window off-screen and not topmost so unattended checks can continue.
        if (App.IsSmoke)
        {
            WindowState = WindowState.Normal;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = -20000; Top = -20000;
            Width = 1250; Height = 920; Topmost = false;
        }
        var grid = Brand.Backdrop(true);
        AutomationProperties.SetAutomationId(grid, "LockBackdrop");
        var panel = new StackPanel { Width = 390, Margin = new Thickness(28) };
        panel.Children.Add(Brand.Mark(78));
        panel.Children.Add(Ui.Text("ميزان", 34, true));
        panel.Children.Add(Ui.Text("مرحبًا " + name, 19, true));
        panel.Children.Add(Ui.Text("الشاشة مقفلة • بيانات العمل مخفية", 14, false));
        panel.Children.Add(_mode); AutomationProperties.SetAutomationId(_secret, "UnlockSecret"); panel.Children.Add(_secret);
        // Keys fill the grid row by row: 7-8-9, 4-5-6, 1-2-3, then backspace, 0 and the clear key.
        string[] digits = ["7", "8", "9", "4", "5", "6", "1", "2", "3", "⌫", "0", "مسح"];
        foreach (var digit in digits)
        {
            var key = Ui.Button(digit, () =>
            {
                // The digit is read from the foreach variable, and C# gives each iteration its own
                // copy, so each key keeps its own label.
                if (digit == "مسح") _secret.Clear();
                else if (digit == "⌫") _secret.Password = _secret.Password.Length == 0 ? "" : _secret.Password[..^1];
                else if (_secret.Password.Length < 8) _secret.Password += digit;
            }, sub: true, automationId: "UnlockKey_" + digit);
            key.Height = 49; key.FontSize = 22; _pad.Children.Add(key);
        }
        panel.Children.Add(_pad);
        _error.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(185, 28, 28));
        AutomationProperties.SetAutomationId(_error, "UnlockError"); panel.Children.Add(_error);
        // IsDefault makes Enter trigger Unlock, which is why Unlock guards against overlapping
        // calls.
        var unlock = Ui.Button("فتح الشاشة", Unlock, sub: false, automationId: "Unlock"); unlock.IsDefault = true; panel.Children.Add(unlock);
        // The toggle exists only when the user has a PIN. Switching modes clears any partial entry
        // and refreshes the prompt and keypad.
        if (hasPin) panel.Children.Add(Ui.Button("PIN / كلمة المرور", () => { _pin = !_pin; _secret.Clear(); Mode(); },
            sub: true, automationId: "UnlockMode"));
        // _signout must be set before DialogResult, because assigning DialogResult starts closing
        // and the Closing handler checks the flag.
        panel.Children.Add(Ui.Button("إنهاء الجلسة / تبديل الشركة", () => { if (_confirmSignout("إنهاء الجلسة؟ ستفقد أي فاتورة غير محفوظة.")) { _signout = true; DialogResult = false; } },
            sub: true, automationId: "LockedSignOut"));
        var card = Ui.Card(panel, new Thickness(0)); card.HorizontalAlignment = HorizontalAlignment.Center; card.VerticalAlignment = VerticalAlignment.Center;
        // Alpha 248 leaves the card almost opaque over the backdrop.
        card.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(248, 250, 252, 255));
        grid.Children.Add(card);
        var clock = Ui.Text(DateTime.Now.ToString("HH:mm"), 32, true); clock.Foreground = System.Windows.Media.Brushes.White;
        clock.Margin = new Thickness(38); clock.HorizontalAlignment = HorizontalAlignment.Left; clock.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(clock);
        // The clock shows only hours and minutes, so a 20-second tick shows each minute change
        // within 20 seconds.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        timer.Tick += (_, _) => clock.Text = DateTime.Now.ToString("HH:mm");
        // The timer runs only while the window is shown; Closed stops it.
        Loaded += (_, _) => { timer.Start(); _secret.FocusSecret(); };
        Closed += (_, _) => timer.Stop();
        // Cancels Alt+F4 and any other close attempt until unlock or confirmed sign-out.
        Closing += (_, e) => { if (!_unlocked && !_signout) e.Cancel = true; };
        // The initial Mode call sets the prompt and keypad visibility from hasPin.
        Content = grid; Mode();
    }

    /// <summary>
    /// In PIN mode the keypad is visible; in password mode it is collapsed.
    /// </summary>
    private void Mode() { _mode.Text = _pin ? "أدخل رمز PIN — يمكنك استخدام لوحة الأرقام باللمس" : "أدخل كلمة مرور حسابك"; _pad.Visibility = _pin ? Visibility.Visible : Visibility.Collapsed; }
    private async void Unlock()
    {
        // Prevent Enter in PasswordInput and the button from starting simultaneous sessions.
        if (_unlocking) return;
        _unlocking = true;
        // Disabling the window blocks input for the whole awaited verification; finally restores
        // it.
        IsEnabled = false;
        try
        {
            if (App.ActiveDatabaseProfile is { Mode: DatabaseMode.Hybrid } cloudProfile)
            {
                // An existing sync worker re-authenticates in place. Without one, a fresh cloud
                // login runs. Either way the returned profile replaces the active one.
                App.ActiveDatabaseProfile = App.SyncWorker is { } activeWorker
                    ? await activeWorker.ReauthenticateAsync(_store, _username, _secret.Password, _pin)
                    : await CloudEnrollment.LoginAsync(
                        cloudProfile, _store, _username, _secret.Password, _pin);
            }
            else if (App.ActiveDatabaseProfile is { Mode: DatabaseMode.Lan } lanProfile)
            {
                App.ActiveDatabaseProfile = await LanEnrollment.LoginAsync(
                    lanProfile, _store, _username, _secret.Password, _pin);
            }
            else _store.Login(_username, _secret.Password, _pin);
            _secret.Clear();
            // _unlocked is set before DialogResult so the Closing handler lets the window close.
            _unlocked = true;
            DialogResult = true;
        }
        catch (Exception exception)
        {
            // Any failure logs the store out, so a failed attempt leaves no signed-in session.
            _store.Logout();
            // BusinessException messages are shown as they are. Every other exception is replaced
            // by a generic connection message, so raw error text stays hidden.
            _error.Text = exception is BusinessException
                ? exception.Message
                : L.IsEnglish
                    ? "Unable to verify your account. Check the connection and try again."
                    : "تعذر التحقق من حسابك. تحقق من الاتصال وحاول مجددًا.";
            _secret.Clear();
        }
        finally
        {
            _unlocking = false;
            IsEnabled = true;
        }
    }
}

/// <summary>
/// Checks the login company choices for retired, duplicated and legacy profiles, and the
/// interrupted-download message in both display languages.
/// </summary>
internal static class LoginChoiceSmoke
{
    /// <summary>
    /// check receives a check name and an action; each action signals failure by throwing, usually
    /// through Require.
    /// </summary>
    internal static void Run(Action<string, Action> check, string folder)
    {
        // Exercise both display languages and restore the current one afterwards.
        foreach (string language in new[] { "ar", "en" })
            check("Interrupted company download has a clear message in " + language, () =>
            {
                // The current language is captured inside each action, so finally restores it even
                // when the assertion throws.
                string original = L.IsEnglish ? "en" : "ar";
                try
                {
                    L.SetLanguage(language, false);
                    // The error code travels in Exception.Data. The message must omit the raw
                    // exception text and include the language-specific recovery phrase.
                    string message = DatabaseWizard.FailureMessage(new BusinessException("Raw TLS error")
                        { Data = { ["CloudErrorCode"] = "seed_download_interrupted" } });
                    if (message.Contains("Raw TLS") || !message.Contains(language == "ar" ? "لم تتغير" : "has not changed"))
                        throw new Exception("Download recovery message missing.");
                }
                finally { L.SetLanguage(original, false); }
            });
        // Every profile below shares this tenant and local database id, so the checks separate
        // companies only by the fields they vary.
        string tenant = Guid.NewGuid().ToString("N"), database = Guid.NewGuid().ToString("N");
        check("Archived recovered profile is removed and its recent entry selects the verified replacement", () =>
        {
            var active = Cloud(tenant, database);
            var retired = Cloud(tenant, database) with { RetiredToProfileId = active.ProfileId };
            var profiles = new[] { File(folder, retired), File(folder, active) };
            foreach (bool english in new[] { false, true })
            {
                // The recent list names the retired path; the single choice must be the active
                // replacement, with a mode label and no folder path.
                var choices = LoginCompanyChoices.Build(profiles, [File(folder, retired).Path], english, false);
                Require(choices.Count == 1 && choices[0].Path == File(folder, active).Path);
                Require(choices[0].Name.Contains(english ? "Local + cloud" : "محلي وسحابي") && !choices[0].Name.Contains(folder));
            }
        });
        check("Successive reviewed recoveries select only the active end of the replacement chain", () =>
        {
            var active = Cloud(tenant, database);
            var first = Cloud(tenant, database) with { RetiredToProfileId = active.ProfileId };
            var second = Cloud(tenant, database) with { RetiredToProfileId = first.ProfileId };
            // Chain second → first → active: only the end of the chain survives, even though both
            // retired paths are recent.
            Require(LoginCompanyChoices.Build([File(folder, second), File(folder, first), File(folder, active)],
                [File(folder, second).Path, File(folder, first).Path], true, false).Single().Path == File(folder, active).Path);
        });
        check("Missing archived replacement never resurrects its retired login destination", () =>
        {
            // The replacement id matches no profile, so neither Build nor Resolve may return the
            // retired file.
            var retired = Cloud(tenant, database) with { RetiredToProfileId = Guid.NewGuid().ToString("N") };
            Require(LoginCompanyChoices.Build([File(folder, retired)], [File(folder, retired).Path], true, false).Count == 0);
            Require(LoginCompanyChoices.Resolve(File(folder, retired).Path, [File(folder, retired)]) is null);
        });
        check("Retired selection cannot redirect to another tenant database origin or mode", () =>
        {
            var active = Cloud(tenant, database);
            var retired = Cloud(tenant, database) with { RetiredToProfileId = active.ProfileId };
            // Each variant differs from the real replacement in exactly one identity field:
            // tenant, local database, API URL or mode.
            foreach (var changed in new[] { active with { TenantId = Guid.NewGuid().ToString() },
                active with { LocalDatabaseId = Guid.NewGuid().ToString() },
                active with { ApiUrl = "https://another.example" }, active with { Mode = DatabaseMode.Lan } })
                Require(LoginCompanyChoices.Resolve(File(folder, retired).Path, [File(folder, retired), File(folder, changed)]) is null);
        });
        check("Replacement cycles and ambiguous profile identities never become selectable archived connections", () =>
        {
            // The with expressions keep each profile's own id, so first and second end up pointing
            // at each other and form a cycle.
            var first = Cloud(tenant, database); var second = Cloud(tenant, database);
            first = first with { RetiredToProfileId = second.ProfileId };
            second = second with { RetiredToProfileId = first.ProfileId };
            Require(LoginCompanyChoices.Build([File(folder, first), File(folder, second)], [], true, false).Count == 0);
            var active = Cloud(tenant, database);
            var firstRecovery = Cloud(tenant, database) with { RetiredToProfileId = active.ProfileId };
            // The same active profile under a second path makes the replacement ambiguous, so
            // Resolve must return null.
            Require(LoginCompanyChoices.Resolve(File(folder, firstRecovery).Path, [File(folder, firstRecovery), File(folder, active),
                (Path.Combine(folder, "copied.bravivia"), active)]) is null);
        });
        check("Distinct active replicas retain separate choices even for the same name and tenant", () =>
        {
            var first = Cloud(tenant, database) with { DeviceId = Guid.NewGuid().ToString() };
            var second = Cloud(tenant, database) with { DeviceId = Guid.NewGuid().ToString() };
            foreach (bool english in new[] { false, true })
            {
                var choices = LoginCompanyChoices.Build([File(folder, first), File(folder, second)], [File(folder, second).Path], english, false);
                // The recent second replica sorts first. Names must differ without relying on the
                // folder path or profile ids.
                Require(choices.Count == 2 && choices[0].Path == File(folder, second).Path && choices[0].Name != choices[1].Name);
                Require(choices.All(c => !c.Name.Contains(folder) && !c.Name.Contains(first.ProfileId) && !c.Name.Contains(second.ProfileId)));
            }
        });
        check("Hybrid and native LAN modes remain distinct and names do not merge separate companies", () =>
        {
            var local = Cloud(tenant, database); var lan = Cloud(tenant, database) with { Mode = DatabaseMode.Lan };
            var differentTenant = Cloud(tenant, database) with { TenantId = Guid.NewGuid().ToString() };
            var choices = LoginCompanyChoices.Build([File(folder, local), File(folder, lan), File(folder, differentTenant)], [], true, false);
            Require(choices.Count == 3 && choices.Any(c => c.Name.Contains("Local network")));
        });
        check("Legacy recovery files remain available without exposing their full paths", () =>
        {
            string path = Path.Combine(folder, "legacy-company.db");
            // The final true admits legacy .db paths; the two case variants of one path collapse
            // into a single choice named by its file name.
            var choices = LoginCompanyChoices.Build([], [path, path.ToUpperInvariant()], true, true);
            Require(choices.Count == 1 && choices[0].Name == "legacy-company.db" && choices[0].Path == path);
            // Without the legacy flag the same path offers no choice.
            Require(LoginCompanyChoices.Build([], [path], true, false).Count == 0);
        });
        check("Migrated local and hybrid companies are separated without deleting either profile", () =>
        {
            var local = Cloud(tenant, database) with { Mode = DatabaseMode.Local, LocalDatabaseId = Guid.NewGuid().ToString() };
            var hybrid = Cloud(tenant, database);
            var direct = Cloud(tenant, database) with { Mode = DatabaseMode.DirectRemote };
            var cloud = Cloud(tenant, database) with { Mode = DatabaseMode.Cloud };
            var profiles = new[] { File(folder, local), File(folder, hybrid), File(folder, direct), File(folder, cloud) };
            var choices = LoginCompanyChoices.Build(profiles, [File(folder, local).Path, File(folder, hybrid).Path], true, false);
            // With legacy off, only hybrid and cloud profiles are offered, and the recent hybrid
            // comes first. Local and direct-remote profiles are excluded.
            Require(choices.Count == 2 && choices[0].Path == File(folder, hybrid).Path && choices.Any(c => c.Path == File(folder, cloud).Path));
            var recovery = LoginCompanyChoices.Build(profiles, [], true, true).Where(c =>
                LoginCompanyChoices.IsRecovery(c.Path, profiles)).ToArray();
            // With legacy on, the local and direct-remote profiles reappear as the recovery
            // entries.
            Require(recovery.Length == 2 && recovery.Any(c => c.Path == File(folder, local).Path) &&
                recovery.Any(c => c.Path == File(folder, direct).Path));
        });
    }
    private static DatabaseProfile Cloud(string tenant, string database) => new()
        { Company = "متجر الاختبار / Demo", Mode = DatabaseMode.Hybrid, TenantId = tenant,
          LocalDatabaseId = database, ApiUrl = "https://cloud.example" };
    /// <summary>
    /// The path is derived only from ProfileId, so repeated calls for one profile yield equal paths
    /// for the comparisons above. Inside this class, File refers to this helper rather than
    /// System.IO.File.
    /// </summary>
    private static (string Path, DatabaseProfile Profile) File(string folder, DatabaseProfile profile) => (Path.Combine(folder, profile.ProfileId + ".bravivia"), profile);
    internal static void Require(bool condition) { if (!condition) throw new Exception("Login company selection assertion failed."); }
}
