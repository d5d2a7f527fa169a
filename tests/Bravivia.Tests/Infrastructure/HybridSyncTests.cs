/*
 * Checks hybrid synchronization between two computers enrolled in one paid cloud company on the
 * local test service. Each computer gets its own installation, profile and signed-in store. A
 * SynchronizationWorker sends that store's queued work and applies what others sent, so the order
 * of SynchronizeNowAsync calls decides what each side sees. The tests cover a sale reaching the
 * second computer, a rename conflict with pausing and retry, and rebuilding a replica from the
 * server.
 */
using Bravivia.Infrastructure;

namespace Bravivia.Tests.Infrastructure;

[Collection("Local server")]
public class HybridSyncTests
{
    /// <summary>A computer enrolled in the company, its store open and signed in as the owner.</summary>
    static async Task<(DatabaseProfile Profile, Store Store)> Computer(string code)
    {
        // A new installation before each enrolment gives every computer its own identity, so two
        // profiles get different id namespaces.
        TestService.NewInstallation();
        var profile = await CloudEnrollment.EnrollAsync("https://cloud.example", code, "owner", TestCompany.Password, DatabaseMode.Hybrid);
        var store = await DatabaseProfiles.OpenAsync(profile);
        CloudOfflineAuthority.Attach(store, profile);
        // Returns the profile as updated by login, not the one from enrolment.
        return (await CloudEnrollment.LoginAsync(profile, store, "owner", TestCompany.Password, false), store);
    }

    [Fact]
    public async Task SaleOnOneComputerReachesTheOther()
    {
        var code = await TestService.Register(paid: true);
        var (profileA, a) = await Computer(code);
        var (profileB, b) = await Computer(code);
        using (a) using (b)
        {
            Assert.NotEqual(profileA.IdNamespace, profileB.IdNamespace);
            var tea = TestCompany.Product(a, "Tea");
            TestCompany.Buy(a, tea, 10, 100);
            TestCompany.Sell(a, tea, 4, 10m);
            await using var workerA = new SynchronizationWorker(profileA, a.User!.Id);
            await using var workerB = new SynchronizationWorker(profileB, b.User!.Id);

            // A sends its purchase and sale before B synchronizes.
            await workerA.SynchronizeNowAsync(default);
            await workerB.SynchronizeNowAsync(default);

            Assert.Equal(("up-to-date", 0), (workerA.Health.State, workerA.Health.Pending));
            // 10 bought less 4 sold leaves 6 units, 6_000 in thousandths, on B.
            Assert.Equal(6_000L, b.Product(tea).Stock);
            Assert.NotNull(workerB.Health.LastSuccess);
            TestCompany.AssertReconciled(b);
        }
    }

    [Fact]
    public async Task ConflictIsShownAndRetriedAndPauseHoldsUploads()
    {
        var code = await TestService.Register(paid: true);
        var (profileA, a) = await Computer(code);
        var (profileB, b) = await Computer(code);
        using (a) using (b)
        {
            await using var workerA = new SynchronizationWorker(profileA, a.User!.Id);
            await using var workerB = new SynchronizationWorker(profileB, b.User!.Id);
            var tea = TestCompany.Product(a, "Tea");
            await workerA.SynchronizeNowAsync(default);
            await workerB.SynchronizeNowAsync(default);

            // While paused, B keeps its rename queued. A's rename reaches the server first, so B's
            // arrives as a conflict.
            workerB.SetPaused(true);
            a.SaveProduct(tea, "Green tea", "", "Drinks", "piece", 300, 0);
            b.SaveProduct(tea, "Black tea", "", "Drinks", "piece", 280, 0);
            await workerB.SynchronizeNowAsync(default);
            Assert.Equal(("paused", 1), (workerB.Health.State, b.SynchronizationStatus().Pending));
            await workerA.SynchronizeNowAsync(default);
            workerB.SetPaused(false);
            await workerB.SynchronizeNowAsync(default);

            Assert.Equal("conflict", workerB.Health.State);
            var conflict = Assert.Single(b.SynchronizationConflicts());
            Assert.Equal("SaveProduct", conflict.Method);
            // Retrying queues the command again, but the server still holds A's rename, so it
            // comes back as the single conflict.
            b.RetrySynchronizationConflict(conflict.OperationId);
            Assert.Equal(1, b.SynchronizationStatus().Pending);
            await workerB.SynchronizeNowAsync(default);
            Assert.Equal((1, "conflict"), (b.SynchronizationStatus().Conflicts, workerB.Health.State));
        }
    }

    [Fact]
    public async Task ReplicaIsRebuiltFromTheServerAndTheOldOneRetired()
    {
        var code = await TestService.Register(paid: true);
        var (profile, store) = await Computer(code);
        using (store)
        {
            var tea = TestCompany.Product(store, "Tea");
            // Synchronizes once so the product is on the server, then disposes the worker, so the
            // rename after it is never sent.
            await using (var worker = new SynchronizationWorker(profile, store.User!.Id)) await worker.SynchronizeNowAsync(default);
            store.SaveProduct(tea, "Unsent name", "", "Drinks", "piece", 300, 0);

            // Recovery archives the old database, retires its profile in favour of the
            // replacement, and refuses further use of the old store.
            var result = await ReplicaRecovery.ReplaceWithServerAsync(profile, store, "owner", TestCompany.Password);

            Assert.True(File.Exists(result.ArchivePath));
            Assert.Equal(result.Replacement.ProfileId, DatabaseProfiles.Load(DatabaseProfiles.FileName(profile)).RetiredToProfileId);
            Assert.Contains("replaced", Assert.Throws<BusinessException>(() => store.Products()).Message);
            using var fresh = await DatabaseProfiles.OpenAsync(result.Replacement);
            fresh.Login("owner", TestCompany.Password);
            // The rebuilt replica holds the server's name, so the unsent rename is gone.
            Assert.Equal("Tea", fresh.Product(tea).Name);
        }
    }
}
