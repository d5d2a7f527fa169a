/*
 * A window that signs a company administrator in, loads the company's cloud subscription, and
 * starts checkout to buy or renew it. Every server call goes through Run, which lets one action
 * run at a time and updates the buttons when it ends. Authorized supplies the credentials, either
 * from the app's running sync worker or from a session created by SignIn and renewed in memory.
 * Refresh fills in the summary and status, and Purchase opens the checkout page and starts a
 * 10-second poll that Refresh stops once no purchase is pending. Closing the window cancels every
 * pending call and clears the password.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Bravivia.Core;
using Bravivia.Infrastructure;

namespace Bravivia.Desktop;

// Company-scoped subscription and payment manager. It opens from either the
// sign-in errors that indicate an expired/unpaid/quota state, or from an
// already authenticated workspace.
internal sealed class SubscriptionWindow : Window
{
    /// <summary>
    /// Set only for hybrid-mode profiles, through CloudEndpointMigration.Candidate; when null,
    /// SignIn skips its tenant check and the default endpoint is used.
    /// </summary>
    private readonly DatabaseProfile? _profile;
    private readonly string _apiUrl;
    private readonly TextBox _tenant = new();
    private readonly TextBox _username = new() { Text = "admin" };
    private readonly PasswordInput _password = new();
    private readonly TextBlock _summary = Ui.Text("", 20, bold: true);
    private readonly TextBlock _details = Ui.Text("", 15, bold: false);
    private readonly TextBlock _status = Ui.Text("", 14, bold: false);
    private readonly StackPanel _signIn = new();
    private readonly Button _buy;
    private readonly Button _refresh;
    private readonly Button _login;
    /// <summary>
    /// Cancelled on close; its token goes to every server call.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// The app's sync worker, reused only when asked for and when its profile matches this one; its
    /// cloud session then replaces the sign-in form.
    /// </summary>
    private readonly SynchronizationWorker? _worker;
    /// <summary>
    /// _busy makes Run ignore a new action while one is running. _closed lets async code that ends
    /// after closing skip touching the UI.
    /// </summary>
    private bool _busy, _closed;
    private CloudLoginResult? _session;
    private CompanySubscription? _subscription;

    /// <summary>
    /// Returns the English text when the app is in English, otherwise the Arabic text.
    /// </summary>
    private static string S(string ar, string en) => L.IsEnglish ? en : ar;

    public SubscriptionWindow(Window owner, DatabaseProfile? profile = null, string? username = null, string? password = null,
        bool useCurrentSession = false)
    {
        LocalPreview.RequireFullInstallation();
        Owner = owner;
        _profile = profile is { Mode: DatabaseMode.Hybrid } ? CloudEndpointMigration.Candidate(profile) : null;
        _apiUrl = _profile?.ApiUrl ?? "https://cloud.example";
        _worker = useCurrentSession && App.SyncWorker?.Profile.ProfileId == _profile?.ProfileId ? App.SyncWorker : null;
        // Implicit styles keyed by the Window type do not reach subclasses, so the style is looked
        // up and assigned explicitly.
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Title = S("الاشتراك وتفعيل ميزان", "Bravivia subscription & activation");
        Width = 620;
        Height = 650;
        MinWidth = 420;
        MinHeight = 420;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = Brand.Logo;
        var root = new DockPanel { Margin = new Thickness(22) };
        _buy = Ui.Button(S("شراء / تجديد الاشتراك", "Purchase / renew subscription"), () => Run(Purchase), primary: false, id: "PurchaseSubscription");
        _buy.IsEnabled = false; // Enabled once the subscription has loaded.
        _refresh = Ui.Button(S("تحديث حالة الدفع", "Check payment status"), () => Run(Refresh), primary: true, id: "RefreshSubscription");
        _refresh.IsEnabled = false; // Available after sign-in.
        var buttons = new StackPanel();
        buttons.Children.Add(_status);
        buttons.Children.Add(Ui.Row(_buy, _refresh, Ui.Button(S("إغلاق", "Close"), Close, primary: true)));
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        var content = new StackPanel();
        content.Children.Add(Ui.Text(S("شركتك، باشتراك سنوي واضح", "Your company, with one annual subscription"), 24, bold: true));
        // The details appear only once the subscription has loaded.
        _details.Visibility = Visibility.Collapsed;
        content.Children.Add(_summary);
        content.Children.Add(_details);
        content.Children.Add(Ui.Text(S("يتم الدفع عبر Whish في صفحة آمنة. يُفعّل الاشتراك تلقائيًا بعد تحقق الخادم من الدفع؛ لا يُعتمد الرجوع من صفحة الدفع وحده.", "Pay through Whish on a secure checkout page. Your subscription activates automatically after the server verifies payment."), 14, bold: false));
        _tenant.Text = _profile?.TenantCode ?? "";
        // Tenant and username are Latin identifiers. Pinning them LTR keeps
        // Arabic from reordering them in the window's right-to-left layout.
        _tenant.FlowDirection = _username.FlowDirection = FlowDirection.LeftToRight;
        // Username comes from the argument, then from the profile, then falls back to "admin".
        _username.Text = username ?? _profile?.Username ?? "admin";
        _password.Password = password ?? "";
        // Each sign-in field gets a label and its own automation id.
        void Field(string label, Control control, string id)
        {
            _signIn.Children.Add(Ui.Text(label, 14, bold: false));
            AutomationProperties.SetAutomationId(control, id);
            _signIn.Children.Add(control);
        }
        Field(S("رمز الشركة", "Company code"), _tenant, "BillingTenant");
        Field(S("اسم المستخدم", "Username"), _username, "BillingUsername");
        Field(S("كلمة مرور المدير", "Administrator password"), _password, "BillingPassword");
        _login = Ui.Button(S("عرض الاشتراك", "View subscription"), () => Run(SignIn), primary: false, id: "BillingSignIn");
        _signIn.Children.Add(_login);
        content.Children.Add(_signIn);
        root.Children.Add(Ui.Scroll(content));
        Content = root;
        // Focuses the company code while it is empty, otherwise the password.
        InitialFocus.Prefer(this, _tenant.Text.Length == 0 ? _tenant : _password);
        // Ticks that come while an action is running are skipped, not queued.
        _poll.Tick += (_, _) => { if (!_busy) Run(Refresh); };
        Closed += (_, _) =>
        {
            // Set before cancelling, so the OperationCanceledException this causes in pending
            // calls matches Run's filter and is ignored.
            _closed = true;
            _poll.Stop();
            _lifetime.Cancel();
            // A password pre-filled by the sign-in window must not survive
            // closing this one.
            _password.Clear();
        };
        // With a reused worker session, the subscription loads at once. A password passed in signs
        // in straight away. Otherwise only the public plan and price are shown.
        Loaded += (_, _) =>
        {
            // Smoke runs do not contact the server.
            if (App.IsSmoke) return;
            if (_worker is not null)
            {
                _signIn.Visibility = Visibility.Collapsed;
                Run(Refresh);
                return;
            }

            if (!string.IsNullOrEmpty(password)) Run(SignIn);
            else Run(LoadPlan);
        };
    }

    /// <summary>
    /// Because this is async void, every exception must be caught here. Errors other than
    /// cancellation after close are shown, through L.T, in the status line.
    /// </summary>
    private async void Run(Func<Task> action)
    {
        if (_busy) return;
        _busy = true;
        _refresh.IsEnabled = _login.IsEnabled = _buy.IsEnabled = false;
        try
        {
            await action();
        }
        catch (OperationCanceledException) when (_closed)
        {
        }
        catch (Exception error)
        {
            if (!_closed) _status.Text = L.T(error.Message);
        }
        finally
        {
            _busy = false;
            if (!_closed)
            {
                // Purchase is offered only for a loaded subscription whose billing mode is
                // "whish". Refresh needs either the worker or a session.
                _buy.IsEnabled = _subscription is { BillingMode: "whish" };
                _refresh.IsEnabled = _worker is not null || _session is not null;
                _login.IsEnabled = true;
            }
        }
    }

    private async Task LoadPlan()
    {
        var plan = await CloudCommerce.GetPlanAsync(_apiUrl, _lifetime.Token);
        if (_closed) return;
        // With a 14-day trial this reads "14-day trial · " followed by the annual price built from
        // minor units by Price.
        _summary.Text = S($"تجربة {plan.TrialDays} يومًا · ", $"{plan.TrialDays}-day trial · ")
                      + Price(plan.AnnualPriceMinor, plan.Currency);
    }

    private static string Price(long minor, string currency) =>
        Ui.InputAmount(minor, currency) + " " + currency + S(" / سنة", " / year");

    private async Task SignIn()
    {
        _status.Text = S("جارٍ التحقق من حساب الشركة…", "Checking your company account…");
        _session = await CloudCommerce.SignInForBillingAsync(_apiUrl, _tenant.Text.Trim(), _username.Text.Trim(), _password.Password,
            _lifetime.Token);
        // A configured profile is a binding instruction, not merely a prefill. A
        // valid account from another company must not bill or create a renewal for it.
        if (_profile?.TenantId is string expected &&
            (!Guid.TryParse(expected, out var expectedTenant) ||
             !Guid.TryParse(_session.TenantId, out var actualTenant) ||
             expectedTenant != actualTenant))
        {
            // Clearing the session means Refresh and Purchase cannot use it. A tenant id that
            // fails to parse as a GUID on either side also fails this check.
            _session = null;
            throw new BusinessException(S("حساب الشركة لا يطابق هذا الاتصال. اختر الشركة الصحيحة أولًا.", "This account does not match the selected company. Select the correct company first."));
        }

        // Only the "admin" role is accepted; any other role drops the session.
        if (_session.User.Role != "admin")
        {
            _session = null;
            throw new BusinessException(S("يلزم حساب مدير لإدارة الاشتراك.", "Sign in as an administrator to manage the subscription."));
        }

        // The password has already been exchanged for tokens. Don't leave it
        // in the password box any longer than can be helped.
        _password.Clear();
        // Hide the sign-in form once signed in.
        _signIn.Visibility = Visibility.Collapsed;
        await Refresh();
    }

    /// <summary>
    /// Gives the action the API URL, access token, tenant id and cancellation token. The worker
    /// path takes the URL and session from the worker, and the local path uses the signed-in
    /// session.
    /// </summary>
    private async Task<T> Authorized<T>(Func<string, string, string, CancellationToken, Task<T>> action)
    {
        if (_worker is not null)
            return await _worker.WithCloudSessionAsync((profile, session, token) => action(profile.ApiUrl, session.AccessToken, session.TenantId, token),
                _lifetime.Token);

        if (_session is null)
            throw new BusinessException(S("سجّل الدخول لعرض الاشتراك.", "Sign in to view your subscription."));

        // A token expiring within one minute is renewed first; for example, one with 30 seconds
        // left is renewed before the call.
        if (_session.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1))
        {
            // Renew the short-lived access token with the refresh token kept in memory.
            using var client = CloudEnrollment.Client(_apiUrl);
            using var response = await client.PostAsJsonAsync("api/v1/auth/refresh", new { refreshToken = _session.RefreshToken }, _lifetime.Token);
            if (!response.IsSuccessStatusCode)
            {
                // A failed renewal drops the session and shows the sign-in form again, so the user
                // has to enter the password anew.
                _session = null;
                _signIn.Visibility = Visibility.Visible;
                throw new BusinessException(S("سجّل الدخول مجددًا لإدارة الاشتراك.", "Sign in again to manage your subscription."));
            }

            // The whole session, including the next refresh token, is replaced by the response; an
            // empty body throws.
            _session = await response.Content.ReadFromJsonAsync<CloudLoginResult>(_lifetime.Token)
                       ?? throw new BusinessException("The subscription sign-in response was empty.");
        }

        return await action(_apiUrl, _session.AccessToken, _session.TenantId, _lifetime.Token);
    }

    private async Task Refresh()
    {
        var subscription = await Authorized(async (api, token, tenant, cancel) =>
        {
            var current = await CloudCommerce.GetSubscriptionAsync(api, token, cancel);
            // Reconcile against the expiry known before this refresh, if any.
            CloudCommerce.ReconcilePurchaseRetry(api, tenant, _subscription?.ExpiresAt ?? current.ExpiresAt, current);
            return current;
        });
        if (_closed) return;
        // Stored before the text is built so that Run's finally block can decide, from its billing
        // mode, whether to enable Purchase.
        _subscription = subscription;
        _details.Visibility = Visibility.Visible;
        string Status() => subscription.Status switch
        {
            "trial" => S("النسخة التجريبية", "Trial"),
            "active" => S("الاشتراك مفعّل", "Subscription active"),
            "expired" => S("انتهت مدة الاشتراك", "Subscription expired"),
            "suspended" => S("الاشتراك موقوف", "Subscription suspended"),
            _ => subscription.Status
        };
        _summary.Text = Status() + " · " + Price(subscription.AnnualPriceMinor, subscription.Currency);
        // The date is shown in local time in the current culture's short date format; with no
        // expiry, only the access line appears.
        _details.Text = (subscription.ExpiresAt is DateTimeOffset until
                ? S("صالح حتى: ", "Valid until: ") + until.ToLocalTime().ToString("d")
                : "") + Environment.NewLine +
            (subscription.CanUseSoftware
                ? S("الوضع الهجين مفعّل: عمل محلي ومزامنة سحابية.", "Hybrid access: local work with cloud synchronization.")
                : S("يمكنك التجديد هنا حتى بعد انتهاء التجربة. بيانات شركتك محفوظة.", "Renew here even after your trial expires. Your company data is retained."));
        // The status is chosen in this order: a pending purchase, then an unavailable billing
        // mode, then an active subscription, else empty. The next check overwrites it when no
        // purchase is pending and the last one failed, was cancelled or expired.
        if (subscription.PendingPurchase is not null)
            _status.Text = S("الدفع قيد الانتظار. أكمل الدفع ثم اضغط تحديث الحالة.", "Payment is pending. Complete checkout, then check payment status.");
        else if (subscription.BillingMode != "whish")
            _status.Text = S("خدمة الدفع غير متاحة حاليًا. حاول لاحقًا.", "Checkout is currently unavailable. Please try later.");
        else if (subscription.Status == "active")
            _status.Text = S("الاشتراك مفعّل. يمكنك إغلاق هذه النافذة والدخول إلى الشركة.", "Subscription active. Close this window and sign in to your company.");
        else
            _status.Text = "";
        if (subscription.PendingPurchase is null && subscription.LastPurchase?.Status is "failed" or "cancelled" or "expired")
            _status.Text = S("لم تكتمل محاولة الدفع السابقة. يمكنك بدء محاولة دفع جديدة.", "The previous payment did not complete. You can start a new checkout.");
        // Polling keeps running only while the server reports a pending purchase.
        if (subscription.PendingPurchase is null)
            _poll.Stop();
    }

    private async Task Purchase()
    {
        // Needs a loaded subscription, whose current expiry is sent with the purchase.
        if (_subscription is null) return;
        var result = await Authorized((api, token, tenant, cancel) =>
            CloudCommerce.PurchaseAsync(api, token, tenant, _subscription.ExpiresAt, cancel));
        if (_closed) return;
        if (result.CheckoutUrl is not null)
        {
            // The URL returned by CloudCommerce.ValidateCheckoutUrl is opened in the default
            // browser through the shell, and polling then watches for activation.
            Process.Start(new ProcessStartInfo(CloudCommerce.ValidateCheckoutUrl(result.CheckoutUrl).AbsoluteUri) { UseShellExecute = true });
            _status.Text = S("أكمل الدفع في المتصفح. سنحدّث حالة التفعيل تلقائيًا؛ يمكنك أيضًا الضغط على تحديث حالة الدفع.", "Complete payment in your browser. Activation will update automatically; you can also check payment status here.");
            _poll.Start();
        }
        else
        {
            // With no checkout URL, the subscription is reloaded straight away to show the
            // outcome.
            await Refresh();
        }
    }
}
