/*
 * Builds a modal dialog that collects company, owner, currency and administrator details, reads
 * the trial and subscription plan from a registration server, and then creates the company there
 * before enrolling a local workspace. The constructor lays out the form, restores an interrupted
 * registration draft if one exists, and loads the plan once the window is shown. Create is the
 * main path: if no plan has loaded it only retries loading, otherwise it validates input, calls
 * RegisterAsync and then CompleteEnrollmentAsync, and closes with ProfilePath set. The flags _busy
 * and _closed and the _lifetime token are shared by every async step, so no UI is touched once the
 * window has closed. ConnectExisting is an alternative path that takes its profile from a
 * DatabaseWizard instead.
 */
using System.Net.Mail;
using Bravivia.Core;
using Bravivia.Infrastructure;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Bravivia.Desktop;

/// <summary>Hosted registration. The server owns IDs, pricing and records; no database credentials are ever asked for.</summary>
internal sealed class CompanyRegistrationWindow : Window
{
    private readonly TextBox _name = new(), _code = new(), _owner = new(), _email = new(), _phone = new();
    private readonly TextBox _username = new() { Text = "admin" };
    private readonly PasswordInput _password = new();
    private readonly ComboBox _currency = new();
    private readonly CheckBox _consent = new();
    private readonly Button _create;
    private readonly TextBlock _plan = Ui.Text("", 16, true), _status = Ui.Text("", 14);
    private readonly StackPanel _fields = new();
    private readonly WrapPanel _form = new();
    /// <summary>
    /// Cancelled when the window closes and passed to every server call, so requests still pending
    /// stop instead of finishing against a dead dialog.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Stays null until GetPlanAsync succeeds; Create reads null as "load the plan again" rather
    /// than "register".
    /// </summary>
    private CloudPlan? _loadedPlan;
    /// <summary>
    /// Default endpoint, replaced by the draft's ApiUrl when an interrupted registration is
    /// resumed.
    /// </summary>
    private string _apiUrl = "https://registration-service.example";
    /// <summary>
    /// _busy blocks a second Create while one is running; _closed is set by the Closed handler and
    /// checked after each await.
    /// </summary>
    private bool _busy, _closed;
    /// <summary>
    /// Assigned only on the two success paths, just before DialogResult is set to true.
    /// </summary>
    public string? ProfilePath { get; private set; }
    public string Username => _username.Text.Trim();
    /// <summary>
    /// Returns the English text when L.IsEnglish is true, otherwise the Arabic text.
    /// </summary>
    private static string S(string ar, string en) => L.IsEnglish ? en : ar;

    public CompanyRegistrationWindow(Window owner)
    {
        LocalPreview.RequireFullInstallation();
        Owner = owner;
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Title = S("إنشاء شركة وتجربة ميزان", "Create your company & try Bravivia");
        Width = 760;
        Height = 790;
        MinWidth = 420;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = Brand.Logo;
        var root = new DockPanel { Margin = new Thickness(20) };
        var intro = new StackPanel();
        intro.Children.Add(Ui.Text(S("ابدأ شركتك، واعمل من أي مكان", "Start your company. Work anywhere."), 25, true));
        intro.Children.Add(Ui.Text(S("تُنشأ شركتك على خادم ميزان، مع نسخة محلية تعمل دون إنترنت وتُزامن تلقائيًا عند الاتصال.", "Your company is created on Bravivia's server, with a local copy that works offline and synchronizes when connected."), 14));
        intro.Children.Add(_plan);
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);
        var footer = new StackPanel();
        footer.Children.Add(_status);
        _create = Ui.Button(S("إنشاء الشركة وبدء التجربة", "Create company & start trial"), Create, false, "RegisterCompany");
        // Stays disabled until ShowPlan finds registration enabled, or until a failed load turns
        // it into a retry button.
        _create.IsEnabled = false;
        _create.IsDefault = true;
        footer.Children.Add(Ui.Row(_create, Ui.Button(S("إلغاء", "Cancel"), Close, true)));
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        _fields.Children.Add(_form);
        Add(_form, S("اسم الشركة", "Company name"), _name, "RegistrationName");
        Add(_form, S("رمز الشركة للدخول — أحرف إنجليزية وأرقام", "Company sign-in code — letters and numbers"), _code, "RegistrationCode");
        // MaxLength 80 matches the 80-character ceiling that Create's code pattern enforces.
        _code.FlowDirection = FlowDirection.LeftToRight; _code.MaxLength = 80; _name.MaxLength = 120;
        Add(_form, S("اسم صاحب الحساب", "Account owner's name"), _owner, "RegistrationOwner");
        Add(_form, S("البريد الإلكتروني", "Email address"), _email, "RegistrationEmail");
        _email.FlowDirection = FlowDirection.LeftToRight; _email.MaxLength = 254;
        Add(_form, S("رقم الهاتف — اختياري", "Phone number — optional"), _phone, "RegistrationPhone");
        _phone.FlowDirection = FlowDirection.LeftToRight; _phone.MaxLength = 40;
        // SelectedValuePath makes SelectedValue the currency code string, which Create casts to
        // string and a resumed draft assigns back.
        _currency.ItemsSource = CurrencyCatalog.All.Select(c => new Choice(c.Code, c.Code + " — " + c.Name)).ToList();
        _currency.SelectedValuePath = nameof(Choice.Value); _currency.SelectedValue = "USD";
        Add(_form, S("العملة الأساسية — ثابتة بعد الإنشاء", "Base currency — fixed after creation"), _currency, "RegistrationCurrency");
        Add(_form, S("اسم مستخدم المدير", "Administrator username"), _username, "RegistrationUsername");
        _username.FlowDirection = FlowDirection.LeftToRight; _username.MaxLength = 80;
        Add(_form, S("كلمة المرور — 8 أحرف على الأقل", "Password — at least 8 characters"), _password, "RegistrationPassword");
        _fields.Children.Add(Ui.Text(S("كلمة المرور نفسها للكمبيوتر والويب والهاتف. لا تحتاج بيانات اتصال قاعدة البيانات.", "Use the same password on desktop, web and mobile. No database connection credentials are needed.")));
        _consent.Content = Ui.Text(S("أوافق على تسجيل الشركة وبيانات التواصل على خادم ميزان ومزامنة بيانات العمل معه.", "I agree to register this company and contact details on Bravivia's server and synchronize business data with it."));
        AutomationProperties.SetAutomationId(_consent, "RegistrationConsent");
        _fields.Children.Add(_consent);
        var connect = Ui.Button(S("لدي شركة بالفعل — ربط هذا الكمبيوتر", "Already have a company? Connect this computer"), ConnectExisting, true, "ConnectExistingCompany");
        _fields.Children.Add(connect);
        root.Children.Add(Ui.Scroll(_fields));
        Content = root;
        InitialFocus.Prefer(this, _name);
        // Narrow dialogs keep every label/control pair above Save and Cancel.
        _form.SizeChanged += (_, _) => 
        {
            // At a form width of 700 there are 2 columns and each child gets 700/2 - 8 = 342; at
            // 500 there is 1 column of 492. Math.Max stops the width going negative on a very
            // narrow form.
            var columns = _form.ActualWidth >= 560 ? 2 : 1;
            foreach (var child in _form.Children.OfType<FrameworkElement>()) child.Width = Math.Max(0, _form.ActualWidth / columns - 8);
        };
        // Resume an interrupted registration; retrying with the same password does not duplicate the company.
        if (CloudCommerce.PendingRegistration() is { } draft)
        {
            // Every field except the password and the consent box is restored, so the user must
            // re-enter the password.
            _apiUrl = draft.ApiUrl;
            var r = draft.Request; _name.Text = r.Name; _code.Text = r.Code; _owner.Text = r.OwnerName;
            _email.Text = r.Email; _phone.Text = r.Phone; _currency.SelectedValue = r.Currency; _username.Text = r.Username;
            _status.Text = S("يوجد إعداد لم يكتمل. أدخل كلمة المرور نفسها ثم تابع؛ لن تُنشأ شركة مكررة ولن تبدأ التجربة من جديد.", "An interrupted setup is ready to resume. Enter the same password and continue; retrying will not create a duplicate company or restart the trial.");
        }
        // In smoke mode no plan request is made, so the create button stays disabled unless
        // ShowPlan is called directly.
        Loaded += async (_, _) => { if (!App.IsSmoke) await LoadPlan(); };
        // _closed is set before Cancel so the catch filters, which test _closed, already see the
        // window as closed when cancellation arrives.
        Closed += (_, _) => { _closed = true; _lifetime.Cancel(); };
    }

    private static void Add(Panel panel, string label, Control value, string id)
    {
        var item = new StackPanel { Margin = new Thickness(4) };
        // A minimum label height helps the controls in two side-by-side columns start at the same
        // height.
        var text = Ui.Text(label); text.MinHeight = 34; item.Children.Add(text);
        AutomationProperties.SetAutomationId(value, id); item.Children.Add(value); panel.Children.Add(item);
    }

    internal void ShowPlan(CloudPlan plan)
    {
        _loadedPlan = plan;
        _plan.Text = S($"تجربة {plan.TrialDays} يومًا · {Ui.InputAmount(plan.AnnualPriceMinor, plan.Currency)} {plan.Currency} سنويًا",
            $"{plan.TrialDays}-day trial · {Ui.InputAmount(plan.AnnualPriceMinor, plan.Currency)} {plan.Currency} per year");
        // Stays disabled while a registration is in progress even if a plan arrives.
        _create.IsEnabled = plan.RegistrationEnabled && !_busy;
    }

    private async Task LoadPlan()
    {
        _plan.Text = S("جارٍ تحميل تفاصيل التجربة والاشتراك…", "Loading trial and subscription details…");
        // The plan is applied only if the window is still open after the await.
        try { var plan = await CloudCommerce.GetPlanAsync(_apiUrl, _lifetime.Token); if (!_closed) ShowPlan(plan); }
        catch (OperationCanceledException) when (_closed) { }
        catch (Exception ex)
        {
            if (_closed) return;
            // Any non-cancellation failure, or a cancellation while still open, lands here and
            // offers a retry.
            _plan.Text = S("يلزم اتصال بالإنترنت لإنشاء الشركة.", "Connect to the internet to create your company."); _status.Text = L.T(ex.Message);
            _create.Content = S("إعادة الاتصال", "Retry connection"); _create.IsEnabled = true;
        }
    }

    private async void Create()
    {
        if (_busy) return;
        if (_loadedPlan == null)
        {
            await LoadPlan();
            // The caption goes back to "Create" only once a plan has loaded; this click never
            // registers.
            if (_loadedPlan != null) _create.Content = S("إنشاء الشركة وبدء التجربة", "Create company & start trial");
            return;
        }
        try
        {
            if (!_loadedPlan.RegistrationEnabled) throw new BusinessException(S("إنشاء الشركات غير متاح حاليًا. حاول لاحقًا.", "Company registration is currently unavailable. Please try later."));
            // Validation failures throw BusinessException, which the catch below shows in the
            // status line. _busy is not yet set, so the finally block leaves the form enabled.
            if (_name.Text.Trim().Length < 2 || _owner.Text.Trim().Length < 2) throw new BusinessException(S("أدخل اسم الشركة واسم صاحب الحساب.", "Enter the company name and account owner's name."));
            // The first character must be a letter or digit, followed by 2 to 79 letters, digits,
            // underscores or hyphens, for a total of 3 to 80. "a-1" passes, while "ab" and "-ab"
            // fail.
            if (!Regex.IsMatch(_code.Text.Trim(), "^[A-Za-z0-9][A-Za-z0-9_-]{2,79}$")) throw new BusinessException(S("رمز الشركة يجب أن يتكون من 3 إلى 80 حرفًا إنجليزيًا أو رقمًا أو شرطة.", "Company code must contain 3–80 letters, numbers, hyphens or underscores."));
            if (!MailAddress.TryCreate(_email.Text.Trim(), out var email) || email.Address != _email.Text.Trim()) throw new BusinessException(S("أدخل بريدًا إلكترونيًا صالحًا.", "Enter a valid email address."));
            if (_username.Text.Trim().Length == 0 || _password.Password.Length is < 8 or > 128) throw new BusinessException(S("أدخل اسم المستخدم وكلمة مرور من 8 إلى 128 حرفًا.", "Enter a username and a password of 8–128 characters."));
            if (_consent.IsChecked != true) throw new BusinessException(S("وافق على تسجيل الشركة والمزامنة للمتابعة.", "Agree to company registration and synchronization to continue."));
            // The form is locked before the first await so its values cannot change during the two
            // server calls.
            _busy = true; _fields.IsEnabled = false; _create.IsEnabled = false;
            _status.Text = S("جارٍ إنشاء الشركة على الخادم…", "Creating your company on the server…");
            // The draft is built once and passed to both server calls, so registration and
            // enrollment use the same data.
            var draft = CloudCommerce.PrepareRegistration(_apiUrl, _code.Text, _name.Text, (string)_currency.SelectedValue, _username.Text, _password.Password, _owner.Text, _email.Text, _phone.Text);
            var registration = await CloudCommerce.RegisterAsync(draft, _lifetime.Token);
            if (_closed) return;
            _status.Text = S("تم تسجيل الشركة. جارٍ تنزيل النسخة المحلية والتحقق منها…", "Company registered. Downloading and verifying your local workspace…");
            // The second step runs only after the server has confirmed the registration.
            var profile = await CloudCommerce.CompleteEnrollmentAsync(draft, registration, _lifetime.Token);
            if (_closed) return;
            ProfilePath = DatabaseProfiles.FileName(profile);
            // Do not retain the new administrator's password in this modal.
            _password.Clear();
            // Setting DialogResult closes the modal and tells the owner to read ProfilePath and
            // Username.
            DialogResult = true;
        }
        catch (OperationCanceledException) when (_closed) { }
        catch (Exception ex) { if (!_closed) { App.Log(ex); _status.Text = L.T(ex.Message) + Environment.NewLine + S("يمكنك إعادة المحاولة بأمان بالرمز نفسه وكلمة المرور نفسها.", "You can safely retry with the same company code and password."); } }
        finally { _busy = false; if (!_closed) { _fields.IsEnabled = true; _create.IsEnabled = true; } }
    }

    private void ConnectExisting()
    {
        // The wizard opens in Hybrid mode; a canceled wizard, or one without a profile path,
        // leaves this dialog open and unchanged.
        var wizard = new DatabaseWizard(this, defaultMode: DatabaseMode.Hybrid);
        if (wizard.ShowDialog() == true && wizard.ProfilePath != null)
        { ProfilePath = wizard.ProfilePath; _username.Text = wizard.Username; DialogResult = true; }
    }
}
