namespace Bravivia.Contracts.Api;

/// <summary>
/// Paths of the online service, relative to a profile's ApiUrl.
/// </summary>
public static class ApiRoutes
{
    public const string Refresh = "api/v1/auth/refresh";
    public const string LanPublishDatabase = "api/v1/lan/publish-database";
    public const string LanConnectDatabase = "api/v1/lan/connect-database";
    public const string LanRenewTerminal = "api/v1/lan/renew-native-terminal";
}
