/*
 * Exercises the company store on MariaDB through the same operations used on SQLite files. It
 * creates and opens a company; posts, returns and deletes documents; moves and counts stock
 * between warehouses; and compares report output with a SQLite company. It also migrates a SQLite
 * company in and snapshots one back out. Quantities come back times 1,000 and amounts in minor
 * units, so buying 10 at 100 shows as stock 10_000 and value 1_000. Most tests end by checking
 * that the ledger, products, movements and lots reconcile.
 */
using System.Data;
using MySqlConnector;

namespace Bravivia.Tests.MySql;

public class MySqlStoreTests
{
    [Fact]
    public void CompanyIsCreatedOnceAndOpensThroughItsOptions()
    {
        var database = TestMySql.NewDatabase();
        Store.CreateMySql(database, "Server Co", "EUR", "owner", TestCompany.Password).Dispose();
        // A second create in the same database is refused.
        Assert.Throws<BusinessException>(() => Store.CreateMySql(database, "Again", "EUR", "owner", TestCompany.Password));
        var builder = new MySqlConnectionStringBuilder(database);
        using var store = Store.OpenMySql(new MySqlConnectionOptions(builder.Server, builder.Port, builder.Database, builder.UserID, builder.Password, false));

        Assert.True(store.IsMySql);
        Assert.Equal(("Server Co", "EUR"), (store.Company, store.Currency));
        // Signing in as OWNER matches the owner account, so the name is matched regardless of
        // case, and that account has the admin role.
        Assert.Equal("admin", store.Login("OWNER", TestCompany.Password).Role);
        // A fresh empty database holds no company and cannot be opened.
        Assert.Throws<BusinessException>(() => Store.OpenMySql(TestMySql.NewDatabase()));
    }

    [Fact]
    public void DocumentsMoveStockAndJournalsAndDeletionRestoresThem()
    {
        using var store = TestMySql.Create();
        var tea = TestCompany.Product(store, "Tea");
        TestCompany.Buy(store, tea, 10, 100);
        var sale = TestCompany.Sell(store, tea, 4, 10m);
        // This returns one of the four units sold, keyed by the sale's single line id.
        store.ReturnDocument(sale, new Dictionary<long, decimal> { [store.GetDocument(sale).Lines.Single().Id] = 1 }, "damaged");
        // Stock goes 10 to 6 after the sale and to 7 after the return. Value goes 1_000 to 600 to
        // 700, at 100 a unit.
        Assert.Equal((7_000L, 700L), (store.Product(tea).Stock, store.Product(tea).Value));
        // The three units kept, at the default price of 250, give 750 of sales. That is a credit,
        // so it is negative as debit minus credit.
        Assert.Equal(-750L, TestCompany.Balance(store, "4000"));

        // Deletion takes the day's password and a reason.
        store.DeleteDocument(sale, Store.InvoiceDeletionPassword(DateOnly.FromDateTime(DateTime.Today)), "entered twice");

        Assert.Throws<BusinessException>(() => store.GetDocument(sale));
        // Deleting the sale also undoes its return: stock and value match the purchase alone.
        Assert.Equal((10_000L, 1_000L), (store.Product(tea).Stock, store.Product(tea).Value));
        Assert.Equal(0L, TestCompany.Balance(store, "4000"));
        TestCompany.AssertReconciled(store);
        // The audit table refuses deletion at the database itself.
        Assert.Throws<MySqlException>(() => store.Execute("DELETE FROM audit"));
    }

    [Fact]
    public void TransferAndCountMoveLotsBetweenWarehouses()
    {
        using var store = TestMySql.Create();
        var tea = TestCompany.Product(store, "Tea");
        TestCompany.Buy(store, tea, 10, 100);
        // Id 0 creates a new warehouse and returns its id, while warehouse 1 holds the purchase.
        var branch = store.SaveWarehouse(0, "Branch");
        store.TransferStock(1, branch, [new StockTransferLine(tea, 3)], "restock");
        var lot = store.Lots(branch).Single(l => l.ProductId == tea);
        Assert.Equal(3_000L, lot.Quantity);

        // Counting 2 where the lot held 3, at 100, writes off one unit.
        store.PostStockCount(branch, [new StockCountLine(lot.Id, 3, 2, 100)], "branch count");

        Assert.Equal((7_000L, 2_000L), (store.AvailableStock(tea, 1), store.AvailableStock(tea, branch)));
        // That unit's cost, 100, lands as a debit on account 6100.
        Assert.Equal(100L, TestCompany.Balance(store, "6100"));
        TestCompany.AssertReconciled(store);
    }

    [Fact]
    public void ReportsGiveTheSameFiguresAsOnSqlite()
    {
        using var sqlite = TestCompany.Create();
        using var mysql = TestMySql.Create();
        foreach (var store in new[] { sqlite, mysql })
        {
            var tea = TestCompany.Product(store, "Tea");
            // A box holds 12 base units, so buying 2 boxes at 1_150 a box brings in 24 units.
            store.SaveUnit(tea, "box", 12);
            TestCompany.Buy(store, tea, 2, 1_150, "box");
            TestCompany.Sell(store, tea, 5, 12.5m);
        }
        // Each row becomes its values in invariant culture joined by a bar, so the two providers
        // are compared by rendered values rather than column types.
        string Text(DataTable table) => string.Join("\n", table.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)))));
        Assert.Equal(Text(sqlite.TrialBalance(Store.Today)), Text(mysql.TrialBalance(Store.Today)));
        Assert.Equal(Text(sqlite.InventoryReport()), Text(mysql.InventoryReport()));
        Assert.Equal(Text(sqlite.BusinessDashboard(Store.Today, Store.Today).Products), Text(mysql.BusinessDashboard(Store.Today, Store.Today).Products));
    }

    [Fact]
    public void SqliteCompanyMigratesAndVerifies()
    {
        using var source = TestCompany.Create();
        var tea = TestCompany.Product(source, "Tea");
        TestCompany.Buy(source, tea, 10, 100);
        TestCompany.Sell(source, tea, 4, 10m);
        // This closes the SQLite company before its file is migrated, while source.Path stays
        // readable.
        source.Dispose();
        var database = TestMySql.NewDatabase();

        var result = SqliteMySqlMigration.Migrate(source.Path, database, Path.Combine(TestCompany.Folder(), "verify.db"), "admin", TestCompany.Password);

        Assert.True(result.Verified);
        // The two documents are the purchase and the sale.
        Assert.Contains(result.Tables, t => t.Table == "documents" && t.Rows == 2);
        using var migrated = Store.OpenMySql(database);
        migrated.Login("admin", TestCompany.Password);
        Assert.Equal(6_000L, migrated.Product(tea).Stock);
        TestCompany.AssertReconciled(migrated);
        // Migrating into a database that already holds the company is refused.
        Assert.Throws<BusinessException>(() => SqliteMySqlMigration.Migrate(source.Path, database, Path.Combine(TestCompany.Folder(), "again.db"), "admin", TestCompany.Password));
    }

    [Fact]
    public void SnapshotOfAMySqlCompanyOpensAsASqliteFile()
    {
        using var store = TestMySql.Create();
        var tea = TestCompany.Product(store, "Tea");
        TestCompany.Buy(store, tea, 10, 100);
        var file = Path.Combine(TestCompany.Folder(), "copy.db");

        // Writes the MariaDB company out as a SQLite file, which then opens as an ordinary
        // company.
        store.Snapshot(file);

        using var copy = Store.Open(file);
        copy.Login("admin", TestCompany.Password);
        Assert.False(copy.IsMySql);
        Assert.Equal((10_000L, 1_000L), (copy.Product(tea).Stock, copy.Product(tea).Value));
        TestCompany.AssertReconciled(copy);
    }
}
