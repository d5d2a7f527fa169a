using System.Net.Http.Json;
using Bravivia.Contracts.Api;
using Bravivia.Core;

namespace Bravivia.Infrastructure;

/// <summary>A company's subscription as the online service reports it.</summary>
public sealed record CompanySubscription(string Status, string Plan, long AnnualPriceMinor, string Currency, string BillingMode, DateTimeOffset? ExpiresAt,
    DateTimeOffset? RegisteredAt, DateTimeOffset? SubscribedAt, DateTimeOffset? TrialEndsAt, DateTimeOffset? RenewalDueAt, DateTimeOffset? LastRenewedAt,
    bool CanUseSoftware, PendingPurchase? PendingPurchase, PendingPurchase? LastPurchase);

/// <summary>A started checkout; CheckoutUrl is the payment page, when the service has one.</summary>
public sealed record SubscriptionPurchase(string PurchaseId, string Status, string? CheckoutUrl);

/// <summary>A registration in progress, kept so an interrupted one can be resumed.</summary>
public sealed record RegistrationDraft(string ApiUrl, CompanyRegistration Request);

/// <summary>Registration of new companies and their subscription, through the online service.</summary>
public static class CloudCommerce
{
    sealed record PurchaseRetry(string TenantId, DateTimeOffset? ExpectedExpiry, string IdempotencyKey);
    sealed record Installation(string Id);
    static string DraftPath => Path.Combine(DatabaseProfiles.Root, "Registration", "pending.protected");
    static string RetryPath(string tenantId) => Path.Combine(DatabaseProfiles.Root, "Billing", tenantId + ".protected");
    static Uri? _checkoutService;

    /// <summary>This computer's installation id, made once and kept.</summary>
    internal static string InstallationId()
    {
        var path = Path.Combine(DatabaseProfiles.Root, "installation.protected");
        if (File.Exists(path)) return ProtectedConfiguration.Read<Installation>(path).Id;
        var id = Guid.NewGuid().ToString("N");
        ProtectedConfiguration.Save(path, new Installation(id));
        return id;
    }

    public static async Task<CloudPlan> GetPlanAsync(string apiUrl, CancellationToken token)
    {
        using var client = CloudEnrollment.Client(apiUrl);
        using var response = await client.GetAsync(ApiRoutes.Plan, token);
        await CloudEnrollment.RequireSuccess(response, token);
        return await response.Content.ReadFromJsonAsync<CloudPlan>(CloudEnrollment.Json, token) ?? throw new BusinessException("The online service sent no plan.");
    }

    /// <summary>The saved draft without its password, which is never stored.</summary>
    public static RegistrationDraft? PendingRegistration() => File.Exists(DraftPath) ? ProtectedConfiguration.Read<RegistrationDraft>(DraftPath) : null;

    /// <summary>
    /// A retry of the pending registration for the same company code keeps its operation id, so
    /// the service recognises it instead of creating a second company.
    /// </summary>
    public static RegistrationDraft PrepareRegistration(string apiUrl, string code, string name, string currency, string username, string password, string owner, string email, string phone)
    {
        var pending = PendingRegistration();
        var operation = pending is not null && pending.Request.Code.Equals(code.Trim(), StringComparison.OrdinalIgnoreCase) ? pending.Request.OperationId : Guid.NewGuid().ToString("N");
        var draft = new RegistrationDraft(apiUrl, new CompanyRegistration(operation, code.Trim(), name.Trim(), currency, username.Trim(), password, owner.Trim(), email.Trim(), phone.Trim(), InstallationId()));
        ProtectedConfiguration.Save(DraftPath, draft with { Request = draft.Request with { Password = "" } });
        return draft;
    }

    public static async Task<CompanyRegistrationResult> RegisterAsync(RegistrationDraft draft, CancellationToken token)
    {
        using var client = CloudEnrollment.Client(draft.ApiUrl);
        using var response = await client.PostAsJsonAsync(ApiRoutes.Registrations, draft.Request, CloudEnrollment.Json, token);
        await CloudEnrollment.RequireSuccess(response, token);
        return await response.Content.ReadFromJsonAsync<CompanyRegistrationResult>(CloudEnrollment.Json, token) ?? throw new BusinessException("The online service sent no registration.");
    }

    /// <summary>Enrols this computer in the registered company; the draft is dropped once that worked.</summary>
    public static async Task<DatabaseProfile> CompleteEnrollmentAsync(RegistrationDraft draft, CompanyRegistrationResult result, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var profile = await CloudEnrollment.EnrollAsync(draft.ApiUrl, result.TenantCode, draft.Request.Username, draft.Request.Password, DatabaseMode.Hybrid);
        File.Delete(DraftPath);
        return profile;
    }

    /// <summary>A sign-in for managing the subscription; it works for an unpaid company too.</summary>
    public static async Task<CloudLoginResult> SignInForBillingAsync(string apiUrl, string tenant, string user, string password, CancellationToken token)
    {
        using var client = CloudEnrollment.Client(apiUrl);
        using var response = await client.PostAsJsonAsync(ApiRoutes.BillingSignIn, new SignInRequest(tenant.Trim(), user.Trim(), password, DatabaseMode.Cloud.ToString(), "", Store.DatabaseSchemaVersion, InstallationId()), CloudEnrollment.Json, token);
        await CloudEnrollment.RequireSuccess(response, token);
        return await response.Content.ReadFromJsonAsync<CloudLoginResult>(CloudEnrollment.Json, token) ?? throw new BusinessException("The online sign-in response was empty.");
    }

    public static async Task<CompanySubscription> GetSubscriptionAsync(string apiUrl, string accessToken, CancellationToken token = default)
    {
        using var client = CloudEnrollment.Client(apiUrl, accessToken);
        using var response = await client.GetAsync(ApiRoutes.Subscription, token);
        await CloudEnrollment.RequireSuccess(response, token);
        return await response.Content.ReadFromJsonAsync<CompanySubscription>(CloudEnrollment.Json, token) ?? throw new BusinessException("The online service sent no subscription.");
    }

    /// <summary>
    /// A kept purchase attempt ends once nothing is pending any more or the expiry moved on from
    /// the one it was made for; a new purchase then starts afresh.
    /// </summary>
    public static void ReconcilePurchaseRetry(string apiUrl, string tenantId, DateTimeOffset? knownExpiry, CompanySubscription subscription)
    {
        var path = RetryPath(tenantId);
        if (!File.Exists(path)) return;
        var retry = ProtectedConfiguration.Read<PurchaseRetry>(path);
        if (subscription.PendingPurchase is null || subscription.ExpiresAt != retry.ExpectedExpiry || knownExpiry != retry.ExpectedExpiry) File.Delete(path);
    }

    /// <summary>Starts (or resumes) the checkout of the renewal after expectedExpiry.</summary>
    public static async Task<SubscriptionPurchase> PurchaseAsync(string apiUrl, string accessToken, string tenantId, DateTimeOffset? expectedExpiry, CancellationToken token)
    {
        var path = RetryPath(tenantId);
        var retry = File.Exists(path) ? ProtectedConfiguration.Read<PurchaseRetry>(path) : null;
        if (retry is null || retry.ExpectedExpiry != expectedExpiry) ProtectedConfiguration.Save(path, retry = new PurchaseRetry(tenantId, expectedExpiry, Guid.NewGuid().ToString("N")));
        using var client = CloudEnrollment.Client(apiUrl, accessToken);
        using var response = await client.PostAsJsonAsync(ApiRoutes.Purchases, new PurchaseRequest(tenantId, expectedExpiry, retry.IdempotencyKey), CloudEnrollment.Json, token);
        await CloudEnrollment.RequireSuccess(response, token);
        _checkoutService = client.BaseAddress;
        return await response.Content.ReadFromJsonAsync<SubscriptionPurchase>(CloudEnrollment.Json, token) ?? throw new BusinessException("The online service sent no checkout.");
    }

    /// <summary>Only a checkout page of the service the purchase was made with may be opened.</summary>
    public static Uri ValidateCheckoutUrl(string url)
    {
        if (_checkoutService is not { } service || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.UserInfo.Length > 0
            || !(uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback) || uri.Scheme != service.Scheme || !uri.Authority.Equals(service.Authority, StringComparison.OrdinalIgnoreCase))
            throw new BusinessException("The checkout address does not belong to the online service.");
        return uri;
    }
}
