/*
 * Enrolls and signs in Windows terminals that use a company database hosted by a main computer on
 * the local network, and turns a registered hybrid computer into that main computer. ConnectAsync
 * and RenewAsync sign in to the online service, call Pair to get and verify a signed grant with
 * connection details, then call Complete to cross-check the local store and save the session, a
 * per-user lease and the profile. LoginAsync tries the same online path within five seconds and
 * falls back to a local login that needs a saved lease. A denial marker, written when the service
 * refuses access, blocks offline use until Complete deletes it after a successful online check.
 */
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Bravivia.Contracts;
using Bravivia.Core;

namespace Bravivia.Infrastructure;

[SupportedOSPlatform("windows")]
public static class LanEnrollment
{
    /// <summary>
    /// Per-profile, per-user lease file, for example profile "abc" and user 7 give
    /// "abc-7.protected"; Complete writes it and LoginAsync reads it for offline unlock.
    /// </summary>
    private static string LeasePath(DatabaseProfile p, long user) =>
        Path.Combine(DatabaseProfiles.Root,"LanAuthority",p.ProfileId+"-"+user+".protected");

    /// <summary>
    /// The marker name hashes the trimmed, upper-cased username with SHA-256, so " alice" and
    /// "ALICE" share one marker and the raw name never appears in the file name.
    /// </summary>
    private static string DenialPath(DatabaseProfile p, string username) =>
        Path.Combine(DatabaseProfiles.Root,"LanAuthority",p.ProfileId+"-"+
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(username.Trim().ToUpperInvariant())))+".denied");

    internal static bool AccessWasDenied(DatabaseProfile p,string username)=>File.Exists(DenialPath(p,username));

    /// <summary>
    /// Only the file's existence is checked anywhere; the text is informational.
    /// </summary>
    private static void Denied(DatabaseProfile profile,string username)
    {
        var denial=DenialPath(profile,username);
        ProtectedConfiguration.RestrictDirectory(Path.GetDirectoryName(denial));
        File.WriteAllText(denial,"Online access denied; verify online before offline use.");
    }

    public static async Task<DatabaseProfile> ConnectAsync(string companyCode,string address,string username,string password,CancellationToken token=default)
    {
        companyCode=companyCode.Trim();address=address.Trim();
        // The company code must be 1 to 80 characters after trimming, and the address must pass
        // IsPrivateAddress.
        if(companyCode.Length is <1 or >80||!LanOfflineAuthority.IsPrivateAddress(address))
            throw new BusinessException("Enter your company code and the main computer's local IP address.");
        var folder=Path.Combine(DatabaseProfiles.Root,"LanEnrollments");ProtectedConfiguration.RestrictDirectory(folder);
        // Keying on the upper-cased code plus the address means reconnecting to the same code and
        // address reuses the stored ProfileId and InstallationId, while a different address
        // creates a new identity and profile.
        var target=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(companyCode.ToUpperInvariant()+"\n"+address)));
        var identityPath=Path.Combine(folder,target+".protected");
        var identity=File.Exists(identityPath)
            ? ProtectedConfiguration.Read<EnrollmentIdentity>(identityPath)
            : new(Guid.NewGuid().ToString("N"),Guid.NewGuid().ToString("N"));
        // Saving before sign-in keeps freshly generated ids for the next attempt even if sign-in
        // fails.
        ProtectedConfiguration.Save(identityPath,identity);
        string profilePath=Path.Combine(DatabaseProfiles.ProfilesFolder,identity.ProfileId+".bravivia");
        var existing=File.Exists(profilePath)?DatabaseProfiles.Load(profilePath):null;
        // Without an existing profile, the empty GUID string is sent as the local database id.
        var login=await CloudEnrollment.SignInAsync("https://cloud.example",companyCode,username,password,
            DatabaseMode.Cloud,existing?.LocalDatabaseId??Guid.Empty.ToString(),Store.DatabaseSchemaVersion,token,identity.InstallationId);
        var basis=existing??new DatabaseProfile {ProfileId=identity.ProfileId,Mode=DatabaseMode.Lan,ApiUrl="https://cloud.example",
            TenantCode=companyCode,CloudInstallationId=identity.InstallationId};
        // Pair runs with provision left true, so it requests full connection details from
        // connect-database.
        var connected=await Pair(basis,login,address,username,token);
        // The local login uses the same credentials, so Complete can compare the store's user with
        // the cloud user.
        using var store=Store.OpenMySql(connected.Connection!);store.Login(username,password);Complete(connected,login,store);return connected;
    }

    /// <summary>
    /// With provision true the service supplies the connection details; with false only the grant
    /// is renewed and the stored connection details are reused, failing if the profile has none.
    /// </summary>
    private static async Task<DatabaseProfile> Pair(DatabaseProfile profile,CloudLoginResult login,string address,string username,CancellationToken token,bool provision=true)
    {
        CloudEnrollment.RequireReplicaMembership(login);
        // The server-reported time, not the local clock, is used when checking the grant.
        var now=login.ServerTimeUtc??throw new BusinessException("The online service did not provide verified time.");
        // Session validation applies only once the profile is bound to a tenant; a first
        // enrollment has no TenantId yet.
        if(profile.TenantId is not null) CloudSessions.Validate(profile,login);
        using var client=CloudEnrollment.Client("https://cloud.example",login.AccessToken);
        using var response=await client.PostAsJsonAsync(provision?"api/v1/lan/connect-database":"api/v1/lan/renew-native-terminal",new LanConnectRequest(address),token);
        await CloudEnrollment.RequireSuccess(response,token);
        LanConnectResult connection;
        if(provision)
        {
            connection=await response.Content.ReadFromJsonAsync<LanConnectResult>(LanAuthority.Json,token)??throw new BusinessException("The main computer configuration was empty.");
        }
        else
        {
            var renewal=await response.Content.ReadFromJsonAsync<LanRenewResult>(LanAuthority.Json,token)??throw new BusinessException("The terminal authorization was empty.");
            var existing=profile.Connection??throw new BusinessException("An administrator must connect this Windows terminal first.");
            connection=new LanConnectResult(new LanDatabaseAccess(existing.Host,existing.Port,existing.Database,existing.Username,existing.Password,existing.ServerCertificateSha256),
                renewal.Grant,renewal.PublicKey);
        }
        // The grant is checked with the public key delivered in the same response, at the server
        // time from the login.
        var access=connection.Connection;var grant=LanAuthority.Verify(connection.Grant,[connection.PublicKey],now);
        LanAuthority.RequireBinding(grant,login.TenantId,login.LocalDatabaseId,grant.HostDeviceId,access.CertificateSha256);
        // The grant must be a terminal grant for this device, user and role, and the returned
        // address must equal the one requested; during renewal that is the stored host.
        if(grant.Kind!="terminal"||!CloudSessions.Same(grant.DeviceId,login.DeviceId)||grant.UserId!=login.User.Id||grant.Role!=login.User.Role||
           access.Address!=address)throw new BusinessException("The main-computer connection does not match this company account.");
        // A copy of the profile is returned and nothing is saved here; DeviceSyncToken is cleared.
        return profile with
        {
            Mode=DatabaseMode.Lan,Company=login.Company,TenantId=login.TenantId,DeviceId=login.DeviceId,
            LocalDatabaseId=login.LocalDatabaseId,IdNamespace=login.IdNamespace,SchemaVersion=login.SchemaVersion,
            Username=username,CloudUserId=login.User.Id,RefreshToken=login.RefreshToken,DeviceSyncToken=null,
            OfflineAuthorizedUntil=login.OfflineUntil,
            Connection=new MySqlConnectionOptions(access.Address,access.Port,access.Database,access.Username,access.Password,
                true,10,null,access.CertificateSha256),
            LanAuthority=new LanTerminalAuthority(connection.Grant,connection.PublicKey,grant.HostDeviceId,grant.HostNamespace)
        };
    }

    /// <summary>
    /// Order matters: identities are checked before any file is written, and the profile is saved
    /// last.
    /// </summary>
    private static void Complete(DatabaseProfile profile,CloudLoginResult login,Store store)
    {
        // Because && binds tighter than ||, a database mismatch needs both unequal ids and
        // CloudSessions.Same returning false; any user id or role difference fails on its own.
        if(store.DatabaseId!=profile.LocalDatabaseId&&!CloudSessions.Same(store.DatabaseId,profile.LocalDatabaseId) ||
           store.User?.Id!=login.User.Id||store.User.Role!=login.User.Role)
            throw new BusinessException("The main computer has a different company or account. Refresh its cloud synchronization first.");
        CloudSessions.SaveFromServer(profile,login);CloudOfflineAuthority.Attach(store,profile);
        // A successful online check clears any denial marker for this user.
        var denial=DenialPath(profile,login.User.Username);if(File.Exists(denial))File.Delete(denial);CommercialWorkspace.Require(store,profile);
        ProtectedConfiguration.RestrictDirectory(Path.GetDirectoryName(LeasePath(profile,login.User.Id)));
        // The lease is keyed by the cloud user id; the check above guarantees it equals the
        // store's user id, which LoginAsync later uses to find it.
        ProtectedConfiguration.Save(LeasePath(profile,login.User.Id),profile.LanAuthority!);
        DatabaseProfiles.Save(profile);
    }

    /// <summary>
    /// With pin true the online attempt is skipped entirely and only the offline path runs.
    /// </summary>
    public static async Task<DatabaseProfile> LoginAsync(DatabaseProfile profile,Store store,string username,string password,bool pin,CancellationToken token=default)
    {
        if(profile.Mode!=DatabaseMode.Lan)throw new BusinessException("Select a paired local-network company.");
        CloudLoginResult? verifiedSession=null;
        // Quick offline unlock needs no cloud command.
        if(!pin)
        {
            // The online attempt is limited to five seconds while still honoring the caller's
            // token.
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(5));
            // Network errors and the local timeout fall through to offline login, caller
            // cancellation propagates, and access denial writes the marker, logs out and rethrows;
            // other business errors propagate.
            try
            {
                var login=await CloudEnrollment.SignInAsync(profile.ApiUrl,profile.TenantCode,username,password,DatabaseMode.Cloud,
                    profile.LocalDatabaseId,Store.DatabaseSchemaVersion,timeout.Token,profile.CloudInstallationId);
                verifiedSession=login;
                var connected=await Pair(profile,login,profile.Connection!.Host,username,timeout.Token,provision:false);
                // If the rebuilt connection differs from the stored one, sign-in stops instead of
                // switching hosts.
                if(connected.Connection!=profile.Connection)throw new BusinessException("The main computer connection changed. Close and reconnect this LAN company before continuing.");
                store.Login(username,password);Complete(connected,login,store);return connected;
            }
            catch(HttpRequestException){}
            catch(OperationCanceledException) when(!token.IsCancellationRequested){}
            catch(BusinessException ex) when(CloudEnrollment.IsAccessDenied(ex))
            {Denied(profile,username);store.Logout();throw;}
        }
        // The marker blocks both password and PIN offline logins.
        if(File.Exists(DenialPath(profile,username)))throw new BusinessException("Online access was denied for this account. Sign in online with your current password before using offline access.");
        store.Login(username,password,pin);
        // verifiedSession is set here only if online sign-in succeeded but a later step failed on
        // network or timeout; the local user must then still match the cloud id and role.
        if(verifiedSession is not null&&(store.User.Id!=verifiedSession.User.Id||store.User.Role!=verifiedSession.User.Role))
        {Denied(profile,username);store.Logout();throw new BusinessException("Your online account permissions changed. Reconnect to refresh them before working locally.");}
        var leasePath=LeasePath(profile,store.User.Id);
        // Offline work requires a lease saved by an earlier successful online sign-in of this
        // user.
        if(!File.Exists(leasePath)){store.Logout();throw new BusinessException("This account must sign in online once on this terminal before working during an internet outage.");}
        // The per-user lease replaces whatever LanAuthority the profile held.
        var leased=profile with{LanAuthority=ProtectedConfiguration.Read<LanTerminalAuthority>(leasePath)};
        CloudOfflineAuthority.Attach(store,leased);CommercialWorkspace.Require(store,leased);DatabaseProfiles.Save(leased);return leased;
    }

    /// <summary>
    /// Renews with the stored refresh token; an access denial writes the marker but leaves the
    /// store signed in.
    /// </summary>
    public static async Task<DatabaseProfile> RenewAsync(DatabaseProfile profile,Store store,CancellationToken token=default)
    {
        var user=store.User??throw new BusinessException("Sign in before renewing this terminal.");
        try
        {
            var old=CloudSessions.Load(profile,user.Id)??throw new BusinessException("Sign in online again to renew this terminal.");
            using var client=CloudEnrollment.Client(profile.ApiUrl);
            using var response=await client.PostAsJsonAsync("api/v1/auth/refresh",new{RefreshToken=old.RefreshToken},token);
            await CloudEnrollment.RequireSuccess(response,token);
            var login=await response.Content.ReadFromJsonAsync<CloudLoginResult>(CloudEnrollment.Json,token)
                      ?? throw new BusinessException("The online renewal response was empty.");
            // The refreshed session is validated and saved before the grant renewal is requested.
            CloudSessions.Validate(profile,login);CloudSessions.Save(profile,login);
            var updated=await Pair(profile,login,profile.Connection!.Host,user.Username,token,provision:false);
            // Cancellation is checked once more so that no files are written after the caller
            // cancels.
            token.ThrowIfCancellationRequested();Complete(updated,login,store);return updated;
        }
        catch(BusinessException ex) when(CloudEnrollment.IsAccessDenied(ex)) {Denied(profile,user.Username);throw;}
    }

    /// <summary>
    /// Only for hybrid profiles and administrators; the store is closed before local MySQL is
    /// reconfigured.
    /// </summary>
    public static async Task EnableMasterAsync(DatabaseProfile profile,string address,string username,string password,CancellationToken token=default)
    {
        if(profile.Mode!=DatabaseMode.Hybrid)throw new BusinessException("Choose this computer's registered hybrid company.");
        DatabaseProfile updated;long administrator;
        using(var store=await DatabaseProfiles.OpenAsync(profile,token))
        {
            updated=await CloudEnrollment.LoginAsync(profile,store,username,password,false,token);CommercialWorkspace.Require(store,updated);
            if(store.User!.Role!="admin")throw new BusinessException("Only a company administrator can enable the main computer.");
            administrator=store.User.Id;
            var backups=Path.Combine(DatabaseProfiles.Root,"LanSetupBackups");ProtectedConfiguration.RestrictDirectory(backups);
            // The UTC timestamp plus a GUID keeps repeated runs from overwriting earlier
            // snapshots.
            store.Snapshot(Path.Combine(backups,profile.ProfileId+"-"+DateTime.UtcNow.ToString("yyyyMMddHHmmss")+"-"+Guid.NewGuid().ToString("N")+".snapshot"));
        }
        await LocalMySql.ConfigureLanAsync(address,token);
        var access=await LocalMySql.CreateLanConnectionAsync(updated,address,token);
        // The access token comes from the session saved by the administrator's login above.
        var session=CloudSessions.Load(updated,administrator)??throw new BusinessException("Sign in online again to finish main-computer setup.");
        using var client=CloudEnrollment.Client(updated.ApiUrl,session.AccessToken);
        using var response=await client.PostAsJsonAsync("api/v1/lan/publish-database",
            new LanPublishRequest(new LanDatabaseAccess(access.Host,access.Port,access.Database,access.Username,access.Password,access.ServerCertificateSha256)),token);
        await CloudEnrollment.RequireSuccess(response,token);
    }

    /// <summary>
    /// Per company code and address, persisted so repeated connections keep the same profile and
    /// installation ids.
    /// </summary>
    private sealed record EnrollmentIdentity(string ProfileId,string InstallationId);
}

/// <summary>
/// Grant, trusted key and host identity, stored in the profile and in each user's lease file.
/// </summary>
public sealed record LanTerminalAuthority(SignedLanGrant Grant,LanPublicKey TrustedKey,string HostDeviceId,int HostNamespace);
