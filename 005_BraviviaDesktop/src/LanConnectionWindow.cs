/*
 * Shows a dialog that either joins this computer to a main computer over the local network or
 * turns this computer into that main computer, depending on the selected tab. The connect path
 * enrolls through LanEnrollment, opens the store and logs in, then hands Profile and Store back to
 * the owner through DialogResult. The main-computer path enables a hybrid profile for network
 * access and then runs an elevated firewall script. A single busy flag blocks both paths from
 * re-entering and blocks the window from closing while one is running. LanSmoke drives the real
 * window offscreen in both languages and two widths, checks focus, text direction, tab switching
 * and button reachability, and saves PNG snapshots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Bravivia.Core;
using Bravivia.Infrastructure;

namespace Bravivia.Desktop;

public sealed class LanConnectionWindow : Window
{
    /// <summary>
    /// Set only after a successful connect, login and workspace check on the first tab; the
    /// main-computer path never sets Profile or Store.
    /// </summary>
    public DatabaseProfile? Profile { get; private set; }
    public Store? Store { get; private set; }
    /// <summary>
    /// Trimmed each time it is read; Run captures it once before any await.
    /// </summary>
    public string Username => username.Text.Trim();
    private readonly TextBox company;
    private readonly TextBox address;
    private readonly TextBox username;
    private readonly PasswordInput password;
    private readonly ComboBox profiles;
    private readonly ComboBox addresses;
    private readonly TextBlock status;
    private readonly TabControl tabs;
    private readonly Button submit;
    /// <summary>
    /// True while Run is in progress; it makes Run return early, makes the Close button do nothing
    /// and cancels window closing.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Picks the English text when L.IsEnglish is true, otherwise the Arabic text. Every label is
    /// built once in the constructor, so a language switch does not relabel a window that is
    /// already open.
    /// </summary>
    private static string S(string ar, string en) => L.IsEnglish ? en : ar;

    public LanConnectionWindow(Window owner, DatabaseProfile? selected = null,
        IReadOnlyList<DatabaseProfile>? availableProfiles = null,
        IReadOnlyList<string>? localAddresses = null)
    {
        company = new TextBox { FlowDirection = FlowDirection.LeftToRight };
        address = new TextBox { FlowDirection = FlowDirection.LeftToRight };
        username = new TextBox { Text = "admin", FlowDirection = FlowDirection.LeftToRight };
        password = new PasswordInput();
        profiles = new ComboBox();
        addresses = new ComboBox { FlowDirection = FlowDirection.LeftToRight };
        status = Ui.Text("");
        tabs = new TabControl();

        Owner = owner;
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Title = S("ربط أجهزة نقطة البيع", "Connect POS computers");
        Icon = Brand.Logo;
        Width = 680; Height = 660; MinWidth = 420; MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new StackPanel { Margin = new Thickness(20) };
        root.Children.Add(Ui.Text(S("نفس ميزان، على كل أجهزة المحل", "The same Bravivia on every shop computer"), 22, true));
        root.Children.Add(Ui.Text(S("قاعدة واحدة على الجهاز الرئيسي. يعمل الاتصال المحلي أثناء انقطاع الإنترنت بعد الربط الأول.",
            "One database on the main PC. Local access continues during internet outages after initial pairing."), 13));

        var form = new StackPanel { Margin = new Thickness(8) };
        Field(form, S("رمز الشركة", "Company code"), company, "LanCompanyCode");
        Field(form, S("عنوان IP للجهاز الرئيسي", "Main computer IP address"), address, "LanMasterAddress");
        // The address is prefilled only for a Lan-mode profile, so a Hybrid profile leaves it
        // empty even if it has a connection host.
        company.Text = selected?.TenantCode ?? ""; address.Text = selected?.Mode == DatabaseMode.Lan ? selected.Connection?.Host ?? "" : "";
        form.Children.Add(Ui.Text(S("يربط المدير الجهاز مرة واحدة، ثم يدخل الموظفون بحساباتهم المعتادة.", "An administrator connects this trusted PC once; staff then sign in with their usual accounts."), 13));
        tabs.Items.Add(new TabItem { Header = S("ربط هذا الجهاز", "Connect this POS"), Content = form });

        var master = new StackPanel { Margin = new Thickness(8) };
        // Only Hybrid profiles can become the main computer. When no list is passed in, every
        // saved profile from DatabaseProfiles.List() is used, taking the second item of each
        // tuple.
        profiles.ItemsSource = (availableProfiles ?? DatabaseProfiles.List().Select(x => x.Item2).ToArray())
            .Where(p => p.Mode == DatabaseMode.Hybrid).ToList();
        // Prefers the profile whose ProfileId matches the selected one, falls back to the first
        // entry, and stays null when no hybrid profile exists.
        profiles.SelectedItem = profiles.Items.Cast<DatabaseProfile>().FirstOrDefault(p => p.ProfileId == selected?.ProfileId)
            ?? profiles.Items.Cast<DatabaseProfile>().FirstOrDefault();
        addresses.ItemsSource = localAddresses ?? LocalMySql.LocalAddresses();
        // With no local addresses nothing is selected, and Run then rejects the main-computer
        // request.
        if (addresses.Items.Count > 0) addresses.SelectedIndex = 0;
        Field(master, S("الشركة على هذا الجهاز", "Company on this computer"), profiles, "LanHostCompany");
        Field(master, S("عنوان هذا الجهاز على الشبكة", "This computer's network address"), addresses, "LanHostAddress");
        master.Children.Add(Ui.Text(S("يتطلب حساب مدير. أغلق الشركات المفتوحة قبل التفعيل. سيُطلب إذن Windows للسماح بالاتصال من الشبكة المحلية فقط.",
            "Administrator account required. Close open companies before enabling. Windows will ask permission to allow local-network connections.")));
        tabs.Items.Add(new TabItem { Header = S("هذا هو الجهاز الرئيسي", "This is the main PC"), Content = master });

        root.Children.Add(tabs);
        Field(root, S("اسم المستخدم", "Username"), username, "LanUsername");
        Field(root, S("كلمة مرور ميزان", "Bravivia password"), password, "LanPassword");

        submit = Ui.Button(S("ربط الجهاز", "Connect"), Run, false, "LanConnect");
        // Tab index 0 is the connect tab, and the button caption follows whichever tab is shown.
        tabs.SelectionChanged += (_, _) => submit.Content = tabs.SelectedIndex == 0 ? S("ربط الجهاز", "Connect") : S("تفعيل الجهاز الرئيسي", "Enable main PC");

        var foot = new StackPanel { Margin = new Thickness(20, 4, 20, 12) };
        foot.Children.Add(status);
        foot.Children.Add(Ui.Row(submit, Ui.Button(S("إغلاق", "Close"), () => { if (!busy) Close(); }, true, "LanClose")));
        var dock = new DockPanel();
        DockPanel.SetDock(foot, Dock.Bottom);
        dock.Children.Add(foot);
        dock.Children.Add(new SmoothScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = dock;
        // An empty company code gets focus first; otherwise the company is known and the IP
        // address is the next thing to enter.
        InitialFocus.Prefer(this, string.IsNullOrEmpty(company.Text) ? company : address);
        // Stops closing by any route, such as the title bar or keyboard, while an await in Run is
        // still pending.
        Closing += (_, e) => { if (busy) e.Cancel = true; };
        KeyboardActions.DialogKeys(this);
    }

    /// <summary>
    /// Adds a label above the control and tags the control with an automation id, which LanSmoke
    /// uses to find it.
    /// </summary>
    internal static void Field(Panel p, string label, Control control, string id)
    {
        p.Children.Add(Ui.Text(label));
        AutomationProperties.SetAutomationId(control, id);
        p.Children.Add(control);
    }

    /// <summary>
    /// Async void handler; every exception is caught below and shown in the status text, so none
    /// escapes to the dispatcher.
    /// </summary>
    private async void Run()
    {
        if (busy) return;
        busy = true;
        // The credentials are read before the inputs are disabled and before any await, so both
        // branches use the same values.
        var loginName = Username;
        var secret = password.Password;
        submit.IsEnabled = false; tabs.IsEnabled = false; username.IsEnabled = false; password.IsEnabled = false;
        status.Text = S("جارٍ الاتصال…", "Connecting…");
        try
        {
        if (tabs.SelectedIndex == 0)
        {
            var profile = await LanEnrollment.ConnectAsync(company.Text, address.Text, loginName, secret);
            var store = await DatabaseProfiles.OpenAsync(profile);
            // If login or CommercialWorkspace.Require throws, the opened store is disposed and the
            // error is rethrown to the outer catch, leaving Profile and Store unset.
            try { store.Login(loginName, secret); CommercialWorkspace.Require(store, profile); Profile = profile; Store = store; }
            catch { store.Dispose(); throw; }
            // busy is cleared before DialogResult is set, because otherwise the Closing handler
            // would cancel the close that setting DialogResult triggers. The finally block still
            // runs after the return.
            password.Clear(); busy = false; DialogResult = true;
            return;
        }
        // Main-computer branch; it needs both a hybrid profile and a local address to be selected.
        if (profiles.SelectedItem is not DatabaseProfile p || addresses.SelectedItem is not string ip)
            throw new BusinessException(S("اختر شركة هجينة وعنوان الشبكة لهذا الجهاز.",
                "Select a hybrid company and this computer's network address."));
        // The firewall script runs only after EnableMasterAsync completes without throwing.
        await LanEnrollment.EnableMasterAsync(p, ip, loginName, secret);
        await EnableFirewall(ip);
        status.Text = S($"تم التفعيل. أدخل {ip} على أجهزة نقطة البيع الأخرى. أبقِ الجهاز الرئيسي وميزان قيد التشغيل للمزامنة السحابية.",
            $"Enabled. Enter {ip} on the other POS computers. Keep the main PC and Bravivia running for cloud synchronization.");
        // The password is cleared only on success, so after a failure it stays in place for a
        // retry.
        password.Clear();
        }
        catch (Exception ex) { App.Log(ex); status.Text = DatabaseWizard.FailureMessage(ex); }
        finally { busy = false; submit.IsEnabled = true; tabs.IsEnabled = true; username.IsEnabled = true; password.IsEnabled = true; }
    }

    /// <summary>Runs one checked, elevated script to enable Windows Firewall.</summary>
    private static async Task EnableFirewall(string address)
    {
        // The script must ship under Tools beside the application binaries; if it is missing, the
        // user is asked to install the complete package.
        var script = Path.Combine(AppContext.BaseDirectory, "Tools", "Enable-BraviviaLan.ps1");
        if (!File.Exists(script)) throw new BusinessException(S("أعد تثبيت حزمة ميزان الكاملة لإعداد الشبكة.", "Install the complete Bravivia package to configure local-network access."));
        // Uses the full path under the system folder rather than searching PATH for
        // powershell.exe.
        var psi = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            // The runas verb requests elevation and only works with UseShellExecute set to true.
            // The script receives the database server executable, its configured port and the
            // chosen address.
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
            Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{script}\" -DatabaseExecutable \"{LocalMySql.ServerExecutable}\" -Port {LocalMySql.ConfiguredPort} -Address {address}"
        };
        using var process = Process.Start(psi) ?? throw new BusinessException("Windows firewall setup did not start.");
        await process.WaitForExitAsync();
        // The script's exit code 42 is mapped to the Public-network message, and any other
        // non-zero code to the generic firewall message.
        if (process.ExitCode == 42) throw new BusinessException(S("شبكة Windows مصنفة عامة. اجعل شبكة المحل الموثوقة خاصة في إعدادات Windows ثم أعد التفعيل.", "Windows marks this network as Public. Set your trusted shop network to Private in Windows Settings, then enable again."));
        if (process.ExitCode != 0) throw new BusinessException(S("لم يكتمل إعداد جدار الحماية. وافق على طلب Windows ثم أعد التفعيل.", "Firewall setup did not finish. Accept the Windows permission prompt and enable again."));
    }
}

internal static class LanSmoke
{
    /// <summary>Verifies the real terminal and master screens in both languages
    /// and product widths without depending on the operator's current language.</summary>
    public static void Run(Action<string, Action> check, string output)
    {
        // An owner window far offscreen and hidden from the taskbar lets the dialogs be shown
        // modally without appearing on the display.
        var owner = new Window { Width = 700, Height = 600, Left = -20000, Top = -20000, WindowStartupLocation = WindowStartupLocation.Manual, ShowInTaskbar = false };
        owner.Show();
        try
        {
            // Reads L's private static AccessErrors field by reflection and fails on any value
            // containing a double question mark or the replacement character. The null-forgiving
            // operators make a renamed or missing field throw.
            check("Access-error translations contain no corrupted question-mark placeholders", () =>
            {
                var dictionary = (IReadOnlyDictionary<string, string>)typeof(L)
                    .GetField("AccessErrors", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
                    .GetValue(null)!;
                foreach (var translated in dictionary.Values)
                    if (translated.Contains("??", StringComparison.Ordinal) || translated.Contains('�'))
                        throw new Exception("A damaged access-error translation remains.");
            });
            // The Arabic translation must mention the main-computer tab header, while English text
            // must pass through unchanged.
            check("Missing LAN master gives readable Arabic instructions and preserves English", () =>
            {
                L.SetLanguage("ar", persist: false);
                var arabic = DatabaseWizard.FailureMessage(new BusinessException(
                    "Enable local-network access on the main computer first, then enter its IP address here."));
                if (!arabic.Contains("هذا هو الجهاز الرئيسي", StringComparison.Ordinal) || arabic.Contains("??", StringComparison.Ordinal))
                    throw new Exception("Missing main-PC instructions.");
                L.SetLanguage("en", persist: false);
                if (DatabaseWizard.FailureMessage(new BusinessException(
                    "Enable local-network access on the main computer first, then enter its IP address here.")) !=
                    "Enable local-network access on the main computer first, then enter its IP address here.")
                    throw new Exception("English message changed.");
            });
            // Four cases in total: two languages times two widths.
            foreach (var language in new[] { "ar", "en" })
            foreach (var width in new[] { 640d, 900d })
                check($"Native LAN setup: {language}, {width}px; focus, both modes and reachable actions", () =>
                {
                    L.SetLanguage(language, persist: false);
                    var p = new DatabaseProfile { Company = "Shop / المحل", Mode = DatabaseMode.Hybrid };
                    // An injected hybrid profile and a fixed address keep the window from reading
                    // real profiles or network interfaces.
                    var w = new LanConnectionWindow(owner, null, [p], ["192.168.0.10"])
                    { Width = width, Height = 480, Left = -20000, Top = -20000, WindowStartupLocation = WindowStartupLocation.Manual, ShowInTaskbar = false };
                    Exception? failure = null;
                    // The checks are queued at ApplicationIdle after Loaded so that layout and
                    // initial focus have settled. The failure is captured and the window is always
                    // closed, so ShowDialog returns and the failure is rethrown on the calling
                    // side.
                    w.Loaded += (_, _) => w.Dispatcher.BeginInvoke(() =>
                    {
                        try
                        {
                            w.UpdateLayout();
                            var first = Find<TextBox>(w, "LanCompanyCode");
                            // No profile is selected, so the company code is empty and must hold
                            // keyboard focus.
                            if (!ReferenceEquals(Keyboard.FocusedElement, first)) throw new Exception("Company code did not receive initial focus.");
                            if (Find<TextBox>(w, "LanMasterAddress").FlowDirection != FlowDirection.LeftToRight) throw new Exception("IP direction is ambiguous.");
                            var tabsScroll = Tree(w).OfType<SmoothScrollViewer>().First();
                            Render(w, Path.Combine(output, $"lan-terminal-{language}-{width}.png"));
                            // Index 1 switches to the main-computer tab.
                            Tree(w).OfType<TabControl>().Single().SelectedIndex = 1;
                            w.UpdateLayout();
                            tabsScroll.ScrollToTop(); w.UpdateLayout();
                            if (!Equals(Find<ComboBox>(w, "LanHostCompany").SelectedItem, p)) throw new Exception("Main company missing.");
                            Render(w, Path.Combine(output, $"lan-master-{language}-{width}.png"));
                            Find<Button>(w, "LanConnect").BringIntoView(); w.UpdateLayout();
                            var button = Find<Button>(w, "LanConnect");
                            var buttonTop = button.TranslatePoint(new(), w).Y;
                            // At a height of 480, the whole Connect button must lie between the
                            // top and bottom of the window.
                            if (buttonTop < 0 || buttonTop + button.ActualHeight > w.ActualHeight) throw new Exception("Enable button not reachable at compact height.");
                            Render(w, Path.Combine(output, $"lan-actions-{language}-{width}.png"));
                        }
                        catch (Exception ex) { failure = ex; }
                        finally { w.Close(); }
                    }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    w.ShowDialog();
                    if (failure is not null) throw failure;
                });
        }
        finally { owner.Close(); L.SetLanguage("ar", persist: false); }
    }

    /// <summary>
    /// Depth-first, pre-order recursive walk that yields the root and then each visual descendant.
    /// </summary>
    private static IEnumerable<DependencyObject> Tree(DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Tree(System.Windows.Media.VisualTreeHelper.GetChild(root, i)))
                yield return child;
    }
    /// <summary>
    /// Single throws when no control, or more than one control, of type T carries the id.
    /// </summary>
    private static T Find<T>(DependencyObject root, string id) where T : DependencyObject =>
        Tree(root).OfType<T>().Single(c => AutomationProperties.GetAutomationId(c) == id);

    private static void Render(Window window, string path)
    {
        window.UpdateLayout();
        // The bitmap is sized from the window's actual size truncated to whole pixels at 96 DPI,
        // so a 640-wide window produces a 640-pixel-wide PNG.
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
            (int)window.ActualWidth, (int)window.ActualHeight, 96, 96,
            System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
        png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        png.Save(stream);
    }
}
