using Bravivia.Core;

namespace Bravivia.Infrastructure;

/// <summary>
/// One company connection kept on this computer as &lt;ProfileId&gt;.bravivia. Secrets (database
/// password, tokens) are part of it, so the file is protected like every .protected file.
/// </summary>
public sealed record DatabaseProfile
{
    public string ProfileId { get; init; } = Guid.NewGuid().ToString("N");
    public DatabaseMode Mode { get; init; }
    public string Company { get; init; } = "";
    public MySqlConnectionOptions? Connection { get; init; }
    /// <summary>The snapshot a migration started from; null otherwise.</summary>
    public string? LegacySource { get; init; }
    public string ApiUrl { get; init; } = "";
    public string? TenantCode { get; init; }
    public string? TenantId { get; init; }
    public string? DeviceId { get; init; }
    public string? LocalDatabaseId { get; init; }
    public int IdNamespace { get; init; }
    public int SchemaVersion { get; init; }
    public string? Username { get; init; }
    public long CloudUserId { get; init; }
    public string? RefreshToken { get; init; }
    public string? DeviceSyncToken { get; init; }
    public DateTimeOffset OfflineAuthorizedUntil { get; init; }
    public string? CloudInstallationId { get; init; }
    public LanTerminalAuthority? LanAuthority { get; init; }
    /// <summary>Set on a replica replaced by a fresh one; names the replacement's profile.</summary>
    public string? RetiredToProfileId { get; init; }
    public bool SyncPaused { get; init; }
}
