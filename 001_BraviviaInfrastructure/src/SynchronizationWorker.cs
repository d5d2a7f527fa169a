using System.Net.Http.Json;
using System.Security.Cryptography;
using Bravivia.Contracts.Api;
using Bravivia.Core;

namespace Bravivia.Infrastructure;

/// <summary>
/// Keeps a Hybrid replica in step with the online service for the signed-in user: uploads the
/// user's queued commands in order, marks the ones the service refuses as conflicts, then
/// downloads and applies the service's feed. It runs every 30 seconds and on request; one run at a
/// time holds the operation lock.
/// </summary>
public sealed class SynchronizationWorker : IAsyncDisposable
{
    static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// One synchronization run at a time; WithSynchronizationPausedAsync holds the same lock.
    /// </summary>
    readonly SemaphoreSlim operation = new(1, 1);
    readonly CancellationTokenSource _lifetime = new();
    readonly long _userId;
    readonly Task _loop;

    public DatabaseProfile Profile { get; private set; }
    public SynchronizationHealth Health { get; private set; }
    /// <summary>Raised on the worker's thread whenever Health changes.</summary>
    public event Action<SynchronizationHealth>? Changed;

    public SynchronizationWorker(DatabaseProfile profile, long userId)
    {
        Profile = profile; _userId = userId;
        // Shown as offline until the first run reports.
        Health = new(profile.SyncPaused ? "paused" : "offline", 0, 0, 0, null, null);
        // The loop starts immediately, so the first run does not wait for the interval.
        _loop = Task.Run(LoopAsync);
    }

    async Task LoopAsync()
    {
        while (!_lifetime.IsCancellationRequested)
        {
            try { await SynchronizeNowAsync(_lifetime.Token); }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { return; }
            catch (Exception) { }
            try { await Task.Delay(Interval, _lifetime.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Pausing is kept in the profile, so it outlasts the program.</summary>
    public void SetPaused(bool paused)
    {
        Profile = Profile with { SyncPaused = paused };
        // A profile that was never saved to disk is changed in memory only.
        if (File.Exists(DatabaseProfiles.FileName(Profile))) DatabaseProfiles.Save(Profile);
        Report(Health with { State = paused ? "paused" : "offline" });
        // Resuming synchronizes at once in the background; failures show up only through Health.
        if (!paused) _ = Task.Run(async () => { try { await SynchronizeNowAsync(_lifetime.Token); } catch (Exception) { } });
    }

    public async Task SynchronizeNowAsync(CancellationToken token)
    {
        // Checked before taking the lock, so a paused worker never waits behind a running one.
        if (Profile.SyncPaused) { Report(Health with { State = "paused" }); return; }
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
        await operation.WaitAsync(linked.Token);
        try { await RunAsync(linked.Token); }
        catch (Exception error) when (error is HttpRequestException or BusinessException or TaskCanceledException && !linked.IsCancellationRequested)
        {
            Report(Health with { State = error is BusinessException && Health.Conflicts > 0 ? "conflict" : "offline", Error = error.Message, Online = false });
            throw;
        }
        finally { operation.Release(); }
    }

    async Task RunAsync(CancellationToken token)
    {
        var session = await SessionAsync(token);
        using var store = await DatabaseProfiles.OpenAsync(Profile, token);
        CloudOfflineAuthority.Attach(store, Profile);
        store.ResumeAuthenticatedSession(_userId);
        // A renewed session carries a renewed lease for this replica.
        if (store.SynchronizationBinding is { } binding && session.OfflineUntil > binding.OfflineUntil)
        {
            // The lease is only ever extended; an older session never shortens it.
            store.UpdateSynchronizationAuthorization(binding with { OfflineUntil = session.OfflineUntil });
            Profile = Profile with { OfflineAuthorizedUntil = session.OfflineUntil };
            DatabaseProfiles.Save(Profile);
        }
        using var client = CloudEnrollment.Client(Profile.ApiUrl, session.AccessToken);
        var status = store.SynchronizationStatus();
        Report(new("uploading", status.Pending, status.Conflicts, status.Cursor, Health.LastSuccess, null, true));
        // Uploads only while there is no conflict and the next queued command belongs to this
        // worker's user; another user's commands wait for that user's session.
        while (status.Conflicts == 0 && store.NextSynchronizationActor() == _userId)
        {
            var batch = store.PendingSyncCommandsInOrder();
            using var response = await client.PostAsJsonAsync(ApiRoutes.SyncUpload, new SyncUploadRequest(batch.ToArray()), CloudEnrollment.Json, token);
            await CloudEnrollment.RequireSuccess(response, token);
            var upload = await response.Content.ReadFromJsonAsync<SyncUploadResponse>(CloudEnrollment.Json, token) ?? throw new BusinessException("The online service sent no upload receipt.");
            foreach (var receipt in upload.Results)
            {
                // Receipts are taken in order. The first refusal is marked as a conflict and ends
                // the batch; the receipts after it are left pending, and the conflict ends the
                // upload loop.
                if (receipt.Status is "applied" or "replayed") store.AcknowledgeSyncCommand(receipt.OperationId);
                else { store.MarkSyncConflict(receipt.OperationId, receipt.Error ?? "Synchronization conflict."); Log(receipt.OperationId + ": " + receipt.Error); break; }
            }
            status = store.SynchronizationStatus();
            // An empty receipt list ends the loop instead of sending the same batch again.
            if (upload.Results.Length == 0) break;
        }
        // The feed is applied only when nothing is pending or in conflict, so local work is
        // uploaded before server changes land on it.
        if (status.Pending == 0 && status.Conflicts == 0)
        {
            Report(new("downloading", 0, 0, status.Cursor, Health.LastSuccess, null, true));
            while (true)
            {
                // The feed stops at a change of online permissions until the accounts are refreshed.
                if (store.SynchronizationStatus().RequiresIdentityRefresh) store.ApplySynchronizationIdentities(await CloudEnrollment.IdentitiesAsync(Profile.ApiUrl, session.AccessToken, token));
                // Pages of 100 after the store's cursor. The cursor is read again each time,
                // because applying a page moves it.
                using var response = await client.GetAsync(ApiRoutes.SyncDownload + "?after=" + store.SynchronizationStatus().Cursor + "&limit=100", token);
                await CloudEnrollment.RequireSuccess(response, token);
                var page = await response.Content.ReadFromJsonAsync<SyncDownloadResponse>(CloudEnrollment.Json, token) ?? throw new BusinessException("The online service sent no changes.");
                if (page.Entries.Length > 0) store.ApplySyncFeed(page.Entries);
                // Continues while the service has more pages or accounts still need refreshing.
                if (!page.HasMore && !store.SynchronizationStatus().RequiresIdentityRefresh) break;
            }
        }
        status = store.SynchronizationStatus();
        Report(new(status.Conflicts > 0 ? "conflict" : status.Pending > 0 ? "uploading" : "up-to-date", status.Pending, status.Conflicts, status.Cursor, DateTimeOffset.UtcNow, null, true));
    }

    /// <summary>The user's online session, renewed with its refresh token shortly before it expires.</summary>
    async Task<CloudLoginResult> SessionAsync(CancellationToken token)
    {
        var session = CloudSessions.Load(Profile, _userId) ?? throw new BusinessException("Connect to the internet and sign in with your company password to verify offline access. Your saved work is preserved.");
        // Renewed once less than a minute is left.
        if (session.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1)) return session;
        using var client = CloudEnrollment.Client(Profile.ApiUrl);
        using var response = await client.PostAsJsonAsync(ApiRoutes.Refresh, new RefreshRequest(session.RefreshToken), CloudEnrollment.Json, token);
        await CloudEnrollment.RequireSuccess(response, token);
        var renewed = await response.Content.ReadFromJsonAsync<CloudLoginResult>(CloudEnrollment.Json, token) ?? throw new BusinessException("The online renewal response was empty.");
        // Saved at once, so the next run uses the renewed tokens.
        CloudSessions.SaveFromServer(Profile, renewed);
        return renewed;
    }

    /// <summary>Signs the current user in online for this replica, then synchronizes.</summary>
    public async Task AuthenticateAsync(string tenant, string user, string password, CancellationToken token)
    {
        var login = await CloudEnrollment.SignInAsync(Profile.ApiUrl, tenant, user, password, DatabaseMode.Hybrid, Profile.LocalDatabaseId ?? "", Store.DatabaseSchemaVersion, token, Profile.CloudInstallationId);
        CloudEnrollment.RequireReplicaMembership(login); CloudSessions.Validate(Profile, login);
        // Another user's sign-in is refused before it can replace this worker's saved session.
        if (login.User.Id != _userId) throw new BusinessException("The saved cloud session belongs to another user. Sign in again.");
        CloudSessions.SaveFromServer(Profile, login);
        await SynchronizeNowAsync(token);
    }

    /// <summary>Unlocking the program signs in again through the Hybrid sign-in.</summary>
    public async Task<DatabaseProfile> ReauthenticateAsync(Store store, string user, string password, bool pin)
    {
        Profile = await CloudEnrollment.LoginAsync(Profile, store, user, password, pin, _lifetime.Token);
        return Profile;
    }

    public async Task<T> WithCloudSessionAsync<T>(Func<DatabaseProfile, CloudLoginResult, CancellationToken, Task<T>> action, CancellationToken token = default) =>
        await action(Profile, await SessionAsync(token), token);

    /// <summary>Runs the action while no synchronization can start.</summary>
    public async Task<T> WithSynchronizationPausedAsync<T>(Func<DatabaseProfile, Task<T>> action)
    {
        await operation.WaitAsync(_lifetime.Token);
        try { return await action(Profile); }
        finally { operation.Release(); }
    }

    void Report(SynchronizationHealth health)
    {
        Health = health;
        if (health.Error is { } error) Log(error);
        Changed?.Invoke(health);
    }

    void Log(string line)
    {
        try
        {
            var folder = Path.Combine(DatabaseProfiles.Root, "Diagnostics"); Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, Profile.ProfileId + "-sync.log"), DateTimeOffset.UtcNow.ToString("O") + " " + line + Environment.NewLine);
        }
        catch (IOException) { }
    }

    /// <summary>Cancels a run in progress without waiting for the operation lock.</summary>
    public async ValueTask DisposeAsync()
    {
        // The loop ends at its next cancellation point; an upload already in progress is cancelled
        // through the linked token.
        _lifetime.Cancel();
        try { await _loop; } catch (OperationCanceledException) { }
    }
}

/// <summary>Replacement is the profile of the fresh replica; the archive keeps the old one's data.</summary>
public sealed record ReplicaRecoveryResult(DatabaseProfile Replacement, string ArchivePath, string ArchiveSha256);

public static class ReplicaRecovery
{
    /// <summary>
    /// Archives the replica with its unuploaded work, enrols a fresh replica from the server and
    /// retires the old one, which then refuses all work.
    /// </summary>
    public static async Task<ReplicaRecoveryResult> ReplaceWithServerAsync(DatabaseProfile profile, Store store, string user, string password)
    {
        if (profile.Mode != DatabaseMode.Hybrid) throw new BusinessException("Choose this computer's registered hybrid company.");
        // The review is taken before the snapshot; its queue hash is recorded when the replica is
        // retired.
        var review = store.ExportSynchronizationReview();
        var folder = Path.Combine(DatabaseProfiles.Root, "ReplicaArchives"); ProtectedConfiguration.RestrictDirectory(folder);
        // The GUID keeps two recoveries within the same second from writing the same file.
        var archive = Path.Combine(folder, profile.ProfileId + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N") + ".snapshot");
        await Task.Run(() => store.Snapshot(archive));
        string sha;
        // The archive's hash is stored with the retirement, so the archive can later be matched to
        // this replica.
        await using (var file = File.OpenRead(archive)) sha = Convert.ToHexString(await SHA256.HashDataAsync(file));
        // Enrolment comes before retirement: if enrolment fails, the old replica is still usable.
        var replacement = await CloudEnrollment.EnrollAsync(profile.ApiUrl, profile.TenantCode ?? "", user, password, DatabaseMode.Hybrid);
        store.RetireSynchronizationReplica(replacement.ProfileId, sha, review.QueueHash);
        DatabaseProfiles.Save(profile with { RetiredToProfileId = replacement.ProfileId });
        return new(replacement, archive, sha);
    }
}
