/*
 * Exercises the company file lifecycle: creating it once, reopening and logging in, writing a
 * snapshot and a password-protected backup, restoring both into new files, and forking a snapshot
 * into a standalone company.
 */
namespace Bravivia.Tests.Core;

public class CompanyFileTests
{
    [Fact]
    public void CompanyFileOpensSnapshotsBacksUpRestoresAndForks()
    {
        var folder = TestCompany.Folder();
        var path = Path.Combine(folder, "shop.db");
        long tea;
        using (var created = Store.Create(path, "Shop", "USD", "admin", TestCompany.Password))
        {
            created.Login("admin", TestCompany.Password);
            tea = TestCompany.Product(created, "Tea");
            TestCompany.Buy(created, tea, 5, 100);
        }
        // Creating a company where the file already exists is rejected.
        Assert.Throws<BusinessException>(() => Store.Create(path, "Again", "USD", "admin", TestCompany.Password));

        using var store = Store.Open(path);
        store.Login("admin", TestCompany.Password);
        Assert.Equal(("Shop", 5_000L), (store.Company, store.Product(tea).Stock));
        var snapshot = Path.Combine(folder, "copy.snapshot");
        store.Snapshot(snapshot);
        // A snapshot will not overwrite an existing file.
        Assert.Throws<BusinessException>(() => store.Snapshot(snapshot));
        var backup = Path.Combine(folder, "copy.bak");
        store.Backup(backup, "backup-pass");

        // A wrong backup password fails the restore and leaves no target file behind.
        Assert.Throws<BusinessException>(() => Store.Restore(backup, Path.Combine(folder, "wrong.db"), "other-pass"));
        Assert.False(File.Exists(Path.Combine(folder, "wrong.db")));
        foreach (var (source, password, target) in new[] { (backup, "backup-pass", "restored.db"), (snapshot, "", "from-snapshot.db") })
        {
            Store.Restore(source, Path.Combine(folder, target), password);
            using var restored = Store.Open(Path.Combine(folder, target));
            restored.Login("admin", TestCompany.Password);
            // Restores from either source keep the original DatabaseId and the 5 pieces of stock.
            Assert.Equal((5_000L, store.DatabaseId), (restored.Product(tea).Stock, restored.DatabaseId));
        }

        // A fork records the source DatabaseId but gets a new one of its own, with the data
        // intact.
        var fork = Store.CreateStandaloneFork(snapshot, Path.Combine(folder, "fork.db"), "admin", TestCompany.Password);
        Assert.Equal(store.DatabaseId, fork.SourceDatabaseId);
        using var forked = Store.Open(fork.Path);
        forked.Login("admin", TestCompany.Password);
        Assert.Equal((fork.NewDatabaseId, 5_000L), (forked.DatabaseId, forked.Product(tea).Stock));
        Assert.NotEqual(store.DatabaseId, forked.DatabaseId);
    }
}
