using Bravivia.Core;

namespace Bravivia.Infrastructure;

/// <summary>
/// The clock and lease checks of a registered company's store. The clock is the device's, trusted
/// only while it stays within five minutes of the service's time seen at the last sign-in and never
/// runs backwards past the latest time it showed.
/// </summary>
public static class CloudOfflineAuthority
{
    internal sealed record ClockCheckpoint(DateTimeOffset ServerTime, DateTimeOffset LocalTime, DateTimeOffset LastSeen);
    static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(5);
    static string PathOf(DatabaseProfile profile) => Path.Combine(DatabaseProfiles.Root, "Clock", profile.ProfileId + ".protected");

    /// <summary>Sets the store's authorization hooks for the profile, or clears them.</summary>
    public static void Attach(Store store, DatabaseProfile? profile)
    {
        if (profile?.Mode is not (DatabaseMode.Hybrid or DatabaseMode.Lan))
        {
            store.SynchronizationAuthorizationClock = null; store.SynchronizationAuthorizationCheckpoint = null; store.LanSynchronizationAuthorization = null;
            return;
        }
        store.SynchronizationAuthorizationClock = _ => Now(profile);
        store.SynchronizationAuthorizationCheckpoint = binding =>
        {
            if (binding.OfflineUntil <= Now(profile)) throw new BusinessException("Offline authorization expired. Connect to renew access. Your saved work is preserved.");
        };
        store.LanSynchronizationAuthorization = profile.LanAuthority is { } lan ? System.Text.Json.JsonSerializer.Serialize(lan.Grant, LanAuthority.Json) : null;
    }

    /// <summary>Records the service's time as seen now, after a sign-in.</summary>
    internal static void Checkpoint(DatabaseProfile profile, DateTimeOffset? serverTime)
    {
        if (serverTime is not DateTimeOffset server) return;
        var local = DateTimeOffset.UtcNow;
        if ((local - server).Duration() > Tolerance) throw new BusinessException("The device date and time differ from the server. Correct them and sign in again. Your saved work is preserved.");
        ProtectedConfiguration.Save(PathOf(profile), new ClockCheckpoint(server, local, local));
    }

    /// <summary>The verified time for the profile; refuses a clock that moved backwards.</summary>
    internal static DateTimeOffset Now(DatabaseProfile profile)
    {
        var path = PathOf(profile);
        if (!File.Exists(path)) throw new BusinessException("The device clock could not be verified. Connect to the internet and sign in again. Your saved work is preserved.");
        var checkpoint = ProtectedConfiguration.Read<ClockCheckpoint>(path);
        var now = DateTimeOffset.UtcNow;
        if (now < checkpoint.LastSeen - Tolerance || now < checkpoint.LocalTime - Tolerance)
            throw new BusinessException("The device clock moved backwards. Correct the date and time, connect to the internet, and sign in again. Your saved work is preserved.");
        // The latest time is kept once a minute; that is fine enough for a five-minute tolerance
        // and keeps a file write off every store call.
        if (now > checkpoint.LastSeen.AddMinutes(1)) ProtectedConfiguration.Save(path, checkpoint with { LastSeen = now });
        return now;
    }
}

/// <summary>
/// Sales and accounting open only for a registered company: a Hybrid replica or a LAN terminal
/// whose lease from a paid sign-in still holds against the verified clock.
/// </summary>
public static class CommercialWorkspace
{
    public static void Require(Store store, DatabaseProfile? profile = null)
    {
        if (profile?.Mode is not (DatabaseMode.Hybrid or DatabaseMode.Lan))
            throw new BusinessException("Connect a registered company with an active trial or subscription to use sales and accounting. Your existing local data remains available for backup and migration.");
        if (store.User is null) throw new BusinessException("Sign in before opening this company.");
        var now = CloudOfflineAuthority.Now(profile);
        if (profile.OfflineAuthorizedUntil <= now) throw new BusinessException("Offline authorization expired. Connect to renew access. Your saved work is preserved.");
        if (!CloudSessions.Same(store.DatabaseId, profile.LocalDatabaseId)) throw new BusinessException("The selected server is not the paired company database. No data was changed.");
        if (profile.Mode == DatabaseMode.Hybrid)
        {
            var binding = store.SynchronizationBinding ?? throw new BusinessException("The installation's company binding is missing. Connect and verify access; saved work is preserved.");
            if (!CloudSessions.Same(binding.TenantId, profile.TenantId) || !CloudSessions.Same(binding.DeviceId, profile.DeviceId))
                throw new BusinessException("Connect a registered company with an active trial or subscription to use sales and accounting. Your existing local data remains available for backup and migration.");
            if (binding.OfflineUntil <= now) throw new BusinessException("Offline authorization expired. Connect to renew access. Your saved work is preserved.");
            return;
        }
        var lan = profile.LanAuthority ?? throw new BusinessException("Pair this terminal with the registered main computer before opening the company.");
        var grant = LanAuthority.Verify(lan.Grant, [lan.TrustedKey], now);
        LanAuthority.RequireBinding(grant, profile.TenantId ?? "", profile.LocalDatabaseId ?? "", lan.HostDeviceId, profile.Connection?.ServerCertificateSha256 ?? "");
    }
}
