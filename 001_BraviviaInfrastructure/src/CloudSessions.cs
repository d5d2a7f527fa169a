namespace Bravivia.Infrastructure;

/// <summary>The online sessions kept on this computer, one per profile and user, in protected files.</summary>
public static class CloudSessions
{
    static string PathOf(DatabaseProfile profile, long userId) => Path.Combine(DatabaseProfiles.Root, "Sessions", profile.ProfileId + "-" + userId + ".protected");

    public static CloudLoginResult? Load(DatabaseProfile profile, long userId)
    {
        var path = PathOf(profile, userId);
        if (!File.Exists(path)) return null;
        var session = ProtectedConfiguration.Read<CloudLoginResult>(path);
        if (session.User.Id != userId) throw new Core.BusinessException("The saved cloud session belongs to another user. Sign in again.");
        return session;
    }

    public static void Save(DatabaseProfile profile, CloudLoginResult login) { Validate(profile, login); ProtectedConfiguration.Save(PathOf(profile, login.User.Id), login); }

    /// <summary>A session just issued by the service also sets the verified clock.</summary>
    public static void SaveFromServer(DatabaseProfile profile, CloudLoginResult login) { Save(profile, login); CloudOfflineAuthority.Checkpoint(profile, login.ServerTimeUtc); }

    /// <summary>The sign-in must be for the profile's own company, database and device.</summary>
    public static void Validate(DatabaseProfile profile, CloudLoginResult login)
    {
        if (profile.TenantId is not null && !Same(profile.TenantId, login.TenantId) || profile.LocalDatabaseId is not null && !Same(profile.LocalDatabaseId, login.LocalDatabaseId)
            || profile.DeviceId is not null && !Same(profile.DeviceId, login.DeviceId))
            throw new Core.BusinessException("This sign-in belongs to another company or device. Open the company this connection was made for.");
    }

    /// <summary>Two identifiers name the same GUID, whatever their case or format.</summary>
    public static bool Same(string? left, string? right) => Guid.TryParse(left, out var a) && Guid.TryParse(right, out var b) && a == b;
}
