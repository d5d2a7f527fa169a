/*
 * Immutable data records for LAN database access: a grant, its signed form and a public key, plus
 * requests to authorize a host or terminal, publish or connect, and the results returned for
 * connect and renew.
 */
namespace Bravivia.Contracts;

public sealed record LanGrant(
    int Version,
    string Issuer,
    string Kind,
    string TenantId,
    string DatabaseId,
    string HostDeviceId,
    int HostNamespace,
    string CertificateSha256,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    string? DeviceId = null,
    long? UserId = null,
    string? Role = null);

public sealed record SignedLanGrant(string KeyId, string Payload, string Signature);

public sealed record LanPublicKey(string KeyId, string X, string Y);

public sealed record LanHostAuthorizationRequest(string CertificateSha256);

public sealed record LanTerminalAuthorizationRequest(SignedLanGrant Host);

public sealed record LanDatabaseAccess(
    string Address,
    uint Port,
    string Database,
    string Username,
    string Password,
    string CertificateSha256)
{
    /// <summary>
    /// Record types otherwise print every property in ToString, so this fixed text keeps the
    /// address, username and password out of logs and string formatting.
    /// </summary>
    public override string ToString() => "LAN database access (credentials protected)";
}

public sealed record LanPublishRequest(LanDatabaseAccess Connection);

public sealed record LanConnectRequest(string Address);

public sealed record LanConnectResult(LanDatabaseAccess Connection, SignedLanGrant Grant, LanPublicKey PublicKey);

public sealed record LanRenewResult(SignedLanGrant Grant, LanPublicKey PublicKey);
