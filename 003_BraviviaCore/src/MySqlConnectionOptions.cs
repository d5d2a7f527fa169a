using MySqlConnector;

namespace Bravivia.Core;

/// <summary>
/// A MySQL server account and database. With RequireTls the connection refuses plain text; a CA
/// file makes the server's chain be verified, ServerCertificateSha256 pins the server's own
/// certificate instead (checked when the store opens the connection), and with neither the
/// server's certificate and host name are verified against the system's trusted roots.
/// </summary>
public sealed record MySqlConnectionOptions(string Host, uint Port, string Database, string Username, string Password, bool RequireTls, int ConnectTimeout = 10, string? CaCertificatePath = null, string? ServerCertificateSha256 = null)
{
    public string BuildConnectionString() => new MySqlConnectionStringBuilder
    {
        Server = Host, Port = Port, Database = Database, UserID = Username, Password = Password,
        SslMode = !RequireTls ? MySqlSslMode.Preferred : ServerCertificateSha256 is not null ? MySqlSslMode.Required : CaCertificatePath is not null ? MySqlSslMode.VerifyCA : MySqlSslMode.VerifyFull,
        SslCa = CaCertificatePath ?? "", ConnectionTimeout = (uint)Math.Max(1, ConnectTimeout),
        AllowUserVariables = true, GuidFormat = MySqlGuidFormat.None, CharacterSet = "utf8mb4"
    }.ConnectionString;
}
