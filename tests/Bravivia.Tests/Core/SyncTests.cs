/*
 * Checks two-way synchronization between a server store and a replica made from its snapshot. Work
 * on the replica is queued as named commands. The server replays them in order, each acknowledged
 * afterwards, and sending the same operation again is reported as Replayed. Server changes come
 * back as a feed read from the replica's cursor. A command the server refuses is parked as a
 * conflict, and the replica refuses feeds while that conflict stands.
 */
using System.Globalization;

namespace Bravivia.Tests.Core;

public class SyncTests
{
    [Fact]
    public void ReplicaCommandsReplayOnTheServerAndTheFeedBringsServerWorkBack()
    {
        var tenant = Guid.NewGuid().ToString("N");
        using var server = TestCompany.Create();
        server.SetSyncServerContext(tenant);
        var tea = TestCompany.Product(server, "Tea");
        var file = Path.Combine(TestCompany.Folder(), "replica.db");
        // The replica starts as a copy of the server database. It is then bound to the same tenant
        // with a new installation id, its own database id and an expiry a day ahead.
        server.Snapshot(file);
        using var client = Store.Open(file);
        client.Login("admin", TestCompany.Password);
        client.BindSynchronization(new SyncBinding(tenant, Guid.NewGuid().ToString("N"), client.DatabaseId, 2, DateTimeOffset.UtcNow.AddDays(1)));
        client.ApplySynchronizationIdentities(server.ExportSynchronizationIdentities() with { OfflineUserIds = [server.User!.Id] });

        var coffee = client.SaveProduct(0, "Coffee", "", "Drinks", "piece", 300, 0);
        client.AdjustStock(coffee, 10, 100, "opening", opening: true);
        client.OpenShift(0);
        client.PostDocument("sale", [new CartLine(coffee, 2)], [new Payment("cash", 6m)]);
        var oven = client.RegisterAsset("Oven", "Kitchen", 12_000, DateTime.Today.AddMonths(-2).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), 12, "straight");
        client.PostDepreciation(Store.Today, oven);
        client.SaveJournalEntry(0, 0, Store.Today, "Owner expense", [new JournalEntryLine("6000", "USD", 1, 5, 0), new JournalEntryLine("3000", "USD", 1, 0, 5)], false, true);
        // New ids made on the replica fall between 20 and 30 billion.
        Assert.True(coffee > 20_000_000_000 && coffee < 30_000_000_000);

        var pending = client.PendingSyncCommands();
        // Every call above was queued once, in call order, under its method name.
        Assert.Equal(["SaveProduct", "AdjustStock", "OpenShift", "PostDocument", "RegisterAsset", "PostDepreciation", "SaveJournalEntry"], pending.Select(c => c.Method));
        foreach (var command in pending)
        {
            Assert.False(server.ApplySyncCommand(command).Replayed);
            client.AcknowledgeSyncCommand(command.OperationId);
        }
        // The first command, sent again, is recognised by its operation id and not applied twice.
        Assert.True(server.ApplySyncCommand(pending[0]).Replayed);
        // 10 opening units at 100 less the 2 sold leave 8_000 and 800 on the server. 12_000 over
        // 12 months gives 2_000 for the two months past.
        Assert.Equal((8_000L, 800L), (server.Product(coffee).Stock, server.Product(coffee).Value));
        Assert.Equal(2_000L, server.FixedAssets().Single().Accumulated);
        foreach (var account in new[] { "1100", "1300", "1500", "1590", "3000", "4000", "6000" })
            Assert.Equal(TestCompany.Balance(client, account), TestCompany.Balance(server, account));
        TestCompany.AssertReconciled(server);

        server.SaveProduct(tea, "Green tea", "", "Drinks", "piece", 275, 0);
        // Applies the server changes after the replica's cursor, after which the cursor equals the
        // newest feed entry.
        client.ApplySyncFeed(server.ReadSyncFeed(client.SynchronizationStatus().Cursor));
        Assert.Equal(("Green tea", 275L), (client.Product(tea).Name, client.Product(tea).Price));
        Assert.Equal(server.ReadSyncFeed(0, 500).Last().Cursor, client.SynchronizationStatus().Cursor);

        client.SaveProduct(coffee, "Coffee beans", "", "Drinks", "piece", 300, 0);
        // Both sides rename coffee, so the replica's queued rename no longer matches the server
        // and is refused.
        server.SaveProduct(coffee, "Espresso", "", "Drinks", "piece", 320, 0);
        var stale = client.PendingSyncCommands().Single();
        var refused = Assert.Throws<BusinessException>(() => server.ApplySyncCommand(stale));
        // Marking the conflict takes the command out of pending: 0 pending, 1 conflict.
        client.MarkSyncConflict(stale.OperationId, refused.Message);
        Assert.Equal((0, 1), (client.SynchronizationStatus().Pending, client.SynchronizationStatus().Conflicts));
        Assert.Equal("SaveProduct", client.SynchronizationConflicts().Single().Method);
        Assert.Empty(client.PendingSyncCommands());
        Assert.Throws<BusinessException>(() => client.ApplySyncFeed(server.ReadSyncFeed(client.SynchronizationStatus().Cursor)));
        // Retrying returns the same operation to the pending queue and empties the conflict list.
        client.RetrySynchronizationConflict(stale.OperationId);
        Assert.Equal(stale.OperationId, client.PendingSyncCommands().Single().OperationId);
        Assert.Empty(client.SynchronizationConflicts());
    }
}
