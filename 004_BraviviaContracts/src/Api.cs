namespace Bravivia.Contracts.Api;

/// <summary>
/// Paths of the online service, relative to a profile's ApiUrl.
/// </summary>
public static class ApiRoutes
{
    public const string SignIn = "api/v1/auth/sign-in";
    public const string BillingSignIn = "api/v1/auth/billing-sign-in";
    public const string Refresh = "api/v1/auth/refresh";
    public const string Plan = "api/v1/plan";
    public const string Registrations = "api/v1/registrations";
    public const string Subscription = "api/v1/subscription";
    public const string Purchases = "api/v1/subscription/purchases";
    public const string SyncSeed = "api/v1/sync/seed";
    public const string SyncIdentities = "api/v1/sync/identities";
    public const string SyncUpload = "api/v1/sync/upload";
    public const string SyncDownload = "api/v1/sync/download";
    public const string LanPublishDatabase = "api/v1/lan/publish-database";
    public const string LanConnectDatabase = "api/v1/lan/connect-database";
    public const string LanRenewTerminal = "api/v1/lan/renew-native-terminal";
    public const string Workspace = "workspace/";
}

/// <summary>
/// Mode says what the sign-in is for (Hybrid replica, Lan terminal, Cloud); LocalDatabaseId is
/// the company database the device already holds, empty on first enrolment.
/// </summary>
public sealed record SignInRequest(string TenantCode, string Username, string Password, string Mode, string LocalDatabaseId, int SchemaVersion, string? InstallationId);

public sealed record RefreshRequest(string RefreshToken);

/// <summary>
/// ExpectedExpiry is the expiry the buyer saw, so a retried purchase of the same renewal reuses
/// its IdempotencyKey rather than starting a second one.
/// </summary>
public sealed record PurchaseRequest(string TenantId, DateTimeOffset? ExpectedExpiry, string IdempotencyKey);

/// <summary>The body of every refusal: a stable code for the program and a message for people.</summary>
public sealed record ServiceError(string Error, string Message);
