/*
 * Shows a WPF card with the company's subscription status, plan price, key dates and last-check
 * time, in Arabic or English. The constructor builds the controls and wires events. Render
 * rebuilds every text and date tile from the stored subscription and check time. RefreshAsync
 * calls the supplied loader with a token tied to the card's lifetime, stores the result, hands it
 * to the cache callback and re-renders; on failure it keeps the previous details and explains why.
 * A timer re-renders when a displayed expiry passes, and unloading stops the timer and cancels any
 * pending load.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Bravivia.Infrastructure;

namespace Bravivia.Desktop;

sealed class SettingsSubscriptionCard : Border
{
    /// <summary>
    /// When false, Render shows local-company text, and the refresh button is hidden and disabled.
    /// </summary>
    private readonly bool _cloud;
    /// <summary>
    /// When null, refresh is disabled and RefreshAsync returns at once.
    /// </summary>
    private readonly Func<CancellationToken, Task<CompanySubscription?>>? _load;
    /// <summary>
    /// Receives each successful result with its UTC check time, in the same shape as the
    /// constructor's cached and checkedAt parameters.
    /// </summary>
    private readonly Action<CompanySubscription?, DateTimeOffset> _cache;
    /// <summary>
    /// Cancelled on Unloaded, so a load still in flight gets this token's cancellation.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly DispatcherTimer _expiryTimer = new();
    private readonly TextBlock _status = Ui.Text("", 17, true);
    private readonly TextBlock _plan = Ui.Text("", 14, false);
    private readonly TextBlock _checked = Ui.Text("", 12, false);
    private readonly TextBlock _note = Ui.Text("", 13, false);
    private readonly WrapPanel _dates = new();
    private readonly Button _refresh;
    private CompanySubscription? _value;
    private DateTimeOffset? _checkedAt;
    /// <summary>
    /// _busy prevents overlapping refreshes. _unloaded is set on Unloaded and never cleared, which
    /// blocks later refreshes. _loaded gates arming the expiry timer in Render.
    /// </summary>
    private bool _busy, _unloaded, _loaded;

    /// <summary>
    /// Returns the English text when L.IsEnglish is true, otherwise the Arabic text.
    /// </summary>
    private static string S(string ar, string en) => L.IsEnglish ? en : ar;

    internal SettingsSubscriptionCard(
        bool cloud,
        Func<CancellationToken, Task<CompanySubscription?>>? load,
        Action manage,
        CompanySubscription? cached,
        DateTimeOffset? checkedAt,
        Action<CompanySubscription?, DateTimeOffset> cache,
        bool autoLoad)
    {
        _cloud = cloud;
        _load = load;
        _cache = cache;
        _value = cached;
        _checkedAt = checkedAt;
        Background = Brushes.White;
        BorderBrush = new SolidColorBrush(Color.FromRgb(215, 227, 243));
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(14);
        Padding = new Thickness(18);
        Margin = new Thickness(6, 14, 6, 4);
        AutomationProperties.SetAutomationId(this, "SettingsSubscriptionCard");

        var stack = new StackPanel();
        stack.Children.Add(Ui.Text(S("اشتراك الشركة", "Company subscription"), 21, true));
        _status.Foreground = Ui.Accent; AutomationProperties.SetAutomationId(_status, "SettingsSubscriptionStatus"); stack.Children.Add(_status);
        AutomationProperties.SetAutomationId(_plan, "SettingsSubscriptionPlan"); stack.Children.Add(_plan);
        AutomationProperties.SetAutomationId(_dates, "SettingsSubscriptionDates"); _dates.Margin = new Thickness(0, 8, 0, 6); stack.Children.Add(_dates);
        _note.Foreground = Ui.Muted; stack.Children.Add(_note);
        var buttons = new WrapPanel();
        buttons.Children.Add(Ui.Button(cloud ? S("إدارة الاشتراك والتجديد", "Manage subscription & renew") : S("إعداد الاتصال بالشركة", "Set up company connection"),
            () => { manage(); if (!_unloaded && _cloud) _ = RefreshAsync(); }, true, "SettingsSubscription"));
        _refresh = Ui.Button(S("تحديث الحالة", "Refresh status"), () => _ = RefreshAsync(), true, "RefreshSettingsSubscription");
        // Enabled only for cloud cards that have a loader.
        _refresh.IsEnabled = cloud && load is not null;
        _refresh.Visibility = cloud ? Visibility.Visible : Visibility.Collapsed;
        buttons.Children.Add(_refresh); stack.Children.Add(buttons);
        _checked.Foreground = Ui.Muted; AutomationProperties.SetAutomationId(_checked, "SettingsSubscriptionCheckedAt"); stack.Children.Add(_checked);
        Child = stack;
        _dates.SizeChanged += delegate
        {
            // Each date gets an equal share of the container width (at least a readable minimum), with one
            // column per 200 pixels of available width.
            var dateW = Math.Max(180, _dates.ActualWidth); var dateCols = Math.Max(1, (int)Math.Floor(dateW / 200));
            // For example, a width of 650 gives 3 columns of 206.7 each. A width of 100 is raised
            // to 180, giving 1 column clamped to 170.
            foreach (var date in _dates.Children.OfType<FrameworkElement>())
                date.Width = Math.Max(170, dateW / dateCols - 10);
        };
        _expiryTimer.Tick += delegate { Render(); };
        // The first render shows cached details at once; _loaded is still false, so no expiry
        // timer is armed yet.
        Render();
        Loaded += async (_, _) =>
        {
            // Rendering again with _loaded true lets Render arm the expiry timer.
            _loaded = true; Render();
            // Auto-check when the displayed end date has been REACHED too — otherwise the card keeps showing an
            // expired plan as "active" until the next manual refresh or five-minute interval elapses.
            if (autoLoad && cloud && load is not null && (!_checkedAt.HasValue || DateTimeOffset.UtcNow - _checkedAt.Value > TimeSpan.FromMinutes(5) || KnownEndReached()))
                await RefreshAsync();
        };
        // Cancelling the lifetime token makes an awaited load throw, and RefreshAsync's filtered
        // catch ignores it because _unloaded is already true.
        Unloaded += delegate { _loaded = false; _unloaded = true; _expiryTimer.Stop(); _lifetime.Cancel(); };
    }

    internal async Task RefreshAsync()
    {
        // Overlapping calls, calls after unload, local cards and cards without a loader do
        // nothing.
        if (_busy || _unloaded || !_cloud || _load is null) return;
        _busy = true;
        _refresh.IsEnabled = false;
        _note.Text = S("جارٍ التحقق من حالة الاشتراك…", "Checking subscription status…");
        try
        {
            var subscription = await _load(_lifetime.Token);
            // A result that arrives after unload is discarded, and the cache callback is not
            // called.
            if (_unloaded) return;
            _value = subscription;
            _checkedAt = DateTimeOffset.UtcNow;
            _cache(subscription, _checkedAt.Value);
            Render();
        }
        catch (OperationCanceledException) when (_unloaded) { }
        catch (Exception)
        {
            if (_unloaded) return;
            // Render must run first because it overwrites _note; the error note is then set on
            // top.
            Render();
            _note.Text = _value is null
                ? S("تعذر التحقق الآن. اتصل بالإنترنت أو افتح إدارة الاشتراك لتسجيل الدخول.", "Could not check now. Connect to the internet or open subscription management to sign in.")
                : S("تعذر التحديث. تُعرض آخر بيانات تم التحقق منها؛ قد تكون الحالة تغيّرت.", "Could not refresh. Showing the last verified details; the status may have changed.");
        }
        finally
        {
            _busy = false;
            // The button is re-enabled only while the card is still attached.
            if (!_unloaded) _refresh.IsEnabled = _load is not null;
        }
    }

    private void Render()
    {
        // Stopping the timer and clearing the tiles keeps repeated renders from stacking tiles or
        // leaving a stale timer.
        _expiryTimer.Stop();
        _dates.Children.Clear();
        var available = _cloud && _value is not null;
        // Plan, dates and check time are visible only for a cloud card with details.
        _dates.Visibility = _checked.Visibility = _plan.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        if (!_cloud)
        {
            _status.Text = S("شركة محلية", "Local company");
            _plan.Text = ""; _note.Text = S("لا يوجد اشتراك سحابي مرتبط بهذا الاتصال.", "No cloud subscription is linked to this connection.");
            _checked.Text = ""; return;
        }
        var value = _value;
        if (value is null)
        {
            _status.Text = S("لم يتم التحقق من الاشتراك بعد", "Subscription not checked yet");
            _plan.Text = "";
            _note.Text = S("اتصل لعرض حالة الاشتراك ومواعيده المؤكدة.", "Connect to view confirmed subscription status and dates.");
            _checked.Text = ""; return;
        }
        // A reached recorded expiry overrides the server's status text, prompting a refresh.
        _status.Text = KnownEndReached() ? S("بلغ الاشتراك موعد الانتهاء المحفوظ — حدّث الحالة", "Recorded expiry reached — refresh status") : value.Status switch
        {
            "trial" => S("فترة تجريبية", "Free trial"),
            "active" => S("الاشتراك فعّال", "Subscription active"),
            "expired" => S("انتهت الصلاحية — يلزم التجديد", "Expired — renewal needed"),
            "suspended" => S("الاشتراك موقوف", "Subscription suspended"),
            _ => S("الحالة غير متاحة", "Status unavailable")
        };
        var cadence = value.Plan switch
        {
            "annual" => S("الاشتراك السنوي", "Annual plan"),
            "trial" => S("تجربة مجانية — السعر السنوي بعد التجربة", "Free trial — annual price after trial"),
            "standard" => S("الخطة القياسية — السعر السنوي", "Standard plan — annual price"),
            _ => S("الاشتراك — السعر السنوي", "Subscription — annual price")
        };
        // The price is shown with as many decimals as the currency's MinorDigits, formatted with
        // the invariant culture.
        _plan.Text = $"{cadence} · {Bravivia.Core.Money.Major(value.AnnualPriceMinor, value.Currency).ToString("N" + Bravivia.Core.CurrencyCatalog.Get(value.Currency).MinorDigits, System.Globalization.CultureInfo.InvariantCulture)} {value.Currency}{S(" / سنة", " / year")}";
        AddDate(S("تاريخ تسجيل الشركة", "Company registered"), value.RegisteredAt, "SettingsRegisteredAt");
        // A trial without a paid start date shows "Not started yet" instead of "Not available".
        AddDate(S("تاريخ الاشتراك المدفوع", "Paid subscription started"), value.SubscribedAt, "SettingsSubscribedAt", value.Plan == "trial" ? S("لم يبدأ بعد", "Not started yet") : null);
        // Trials show TrialEndsAt, falling back to ExpiresAt. Other plans show RenewalDueAt,
        // falling back to ExpiresAt, with the label chosen by plan.
        AddDate(value.Plan == "trial" ? S("تنتهي التجربة", "Trial ends") : value.Plan == "annual" ? S("موعد التجديد التالي", "Next renewal due") : S("صالح حتى", "Valid until"), value.Plan == "trial" ? value.TrialEndsAt ?? value.ExpiresAt : value.RenewalDueAt ?? value.ExpiresAt, "SettingsRenewalDue");
        AddDate(S("آخر دفعة مؤكدة", "Last verified payment"), value.LastRenewedAt, "SettingsLastRenewedAt", value.Plan == "trial" ? S("لا توجد دفعة بعد", "No payment yet") : null);
        // A pending purchase takes priority. Next comes the missing-dates note for non-trial plans
        // without SubscribedAt; otherwise the note is blank.
        _note.Text = value.PendingPurchase is not null ? S("توجد عملية دفع بانتظار التأكيد. افتح إدارة الاشتراك لمتابعتها.", "A payment is awaiting confirmation. Open subscription management to continue.")
            : value.SubscribedAt is null && value.Plan != "trial" ? S("بعض التواريخ غير متاحة من الخادم. موعد الانتهاء أعلاه هو الموعد المرسل للاشتراك.", "Some dates are unavailable from the server. The expiry shown above is the subscription date reported by the server.") : "";
        // The check time is shown in local time with the en-GB or ar-LB culture; without one, the
        // card asks for a refresh.
        _checked.Text = _checkedAt.HasValue ? S("آخر تحقق: ", "Last checked: ") + _checkedAt.Value.ToLocalTime().ToString("dd MMM yyyy · HH:mm", L.IsEnglish ? System.Globalization.CultureInfo.GetCultureInfo("en-GB") : System.Globalization.CultureInfo.GetCultureInfo("ar-LB")) : S("تفاصيل محفوظة — يلزم التحديث", "Saved details — refresh needed");
        // If the server already claims an ACTIVE/trial subscription whose displayed expiry is still ahead, re-render
        // exactly when that expiry passes (otherwise the card keeps showing an expired plan as active); suspended
        // subscriptions have no lapse to defer to — they stay intentionally suspended until the server changes them.
        if (_loaded && !_unloaded && value.Status is "active" or "trial" && value.ExpiresAt is { } expiry && expiry > DateTimeOffset.UtcNow)
        {
            // The extra 100 ms lands the tick after the expiry, so KnownEndReached is true at the
            // next render. Waits are capped at one day: an expiry three days away ticks after one
            // day, re-renders and re-arms with the remaining time.
            var delay = expiry - DateTimeOffset.UtcNow + TimeSpan.FromMilliseconds(100);
            _expiryTimer.Interval = delay > TimeSpan.FromDays(1) ? TimeSpan.FromDays(1) : delay > TimeSpan.Zero ? delay : TimeSpan.FromMilliseconds(100);
            _expiryTimer.Start();
        }
    }

    /// <summary>
    /// True only for an active or trial status whose ExpiresAt is at or before now; expired and
    /// suspended statuses are never overridden.
    /// </summary>
    private bool KnownEndReached() => _value is { Status: "active" or "trial", ExpiresAt: { } expiry } && expiry <= DateTimeOffset.UtcNow;

    /// <summary>
    /// Adds one labelled date tile to _dates. The value falls back from the formatted local date,
    /// to the given missing text, to "Not available".
    /// </summary>
    private void AddDate(string label, DateTimeOffset? when, string id, string? missing = null)
    {
        var stack = new StackPanel { Margin = new Thickness(4, 4, 6, 4), MinHeight = 66 };
        var name = Ui.Text(label, 12, false); name.Foreground = Ui.Muted; stack.Children.Add(name);
        var value = Ui.Text(when?.ToLocalTime().ToString("dd MMM yyyy", L.IsEnglish ? System.Globalization.CultureInfo.GetCultureInfo("en-GB") : System.Globalization.CultureInfo.GetCultureInfo("ar-LB")) ?? missing ?? S("غير متاح", "Not available"), 16, true);
        AutomationProperties.SetAutomationId(value, id); stack.Children.Add(value);
        _dates.Children.Add(stack);
    }
}
