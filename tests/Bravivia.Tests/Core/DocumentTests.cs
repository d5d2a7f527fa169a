/*
 * Posts purchases, sales, returns and deletions, and checks stock, lot quantities, line costs and
 * account balances after each, ending with TestCompany.AssertReconciled.
 */
using System.Data;

namespace Bravivia.Tests.Core;

public class DocumentTests
{
    [Fact]
    public void PurchaseThenSaleMovesStockLotsCostsAndJournals()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        TestCompany.Buy(store, tea, 10, 100);
        // 10 pieces at 100 cents each give 10_000 thousandths worth 1_000.
        Assert.Equal((10_000L, 1_000L), (store.Product(tea).Stock, store.Product(tea).Value));
        Assert.Equal(10_000L, store.Lots(1).Single(l => l.ProductId == tea).Quantity);

        var sale = TestCompany.Sell(store, tea, 4, 10m);
        var product = store.Product(tea);
        // Selling 4 at 250 takes 1_000 and costs 4 × 100 = 400, leaving 6 pieces worth 600 with a
        // last cost of 100.
        Assert.Equal((6_000L, 600L, 100m), (product.Stock, product.Value, product.LastCost));
        Assert.Equal(400L, store.GetDocument(sale).Lines.Single().Cost);
        Assert.Equal(6_000L, store.AvailableStock(tea));
        // Account 1300 follows the stock value, 4000 holds the 1_000 sale as a credit, and 5000
        // holds the 400 cost.
        Assert.Equal(600L, TestCompany.Balance(store, "1300"));
        Assert.Equal(-1_000L, TestCompany.Balance(store, "4000"));
        Assert.Equal(400L, TestCompany.Balance(store, "5000"));
        TestCompany.AssertReconciled(store);
    }

    [Fact]
    public void SaleReturnPutsStockBackAndRefunds()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        TestCompany.Buy(store, tea, 10, 100);
        var sale = TestCompany.Sell(store, tea, 4, 10m);
        var line = store.GetDocument(sale).Lines.Single();

        store.ReturnDocument(sale, new Dictionary<long, decimal> { [line.Id] = 1 }, "damaged");

        var document = store.GetDocument(sale);
        // Returning 1 of the 4 pieces refunds 250, so 750 stays paid and revenue drops to 750,
        // while the piece goes back into its lot at cost 100.
        Assert.Equal((250L, 750L), (document.Returned, document.Paid));
        Assert.Equal((7_000L, 700L), (store.Product(tea).Stock, store.Product(tea).Value));
        Assert.Equal(-750L, TestCompany.Balance(store, "4000"));
        Assert.Equal(7_000L, store.Lots(1).Single(l => l.ProductId == tea).Quantity);
        TestCompany.AssertReconciled(store);
    }

    [Fact]
    public void DeletingASaleRestoresStockRemovesJournalsAndKeepsTheTombstone()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        TestCompany.Buy(store, tea, 10, 100);
        var key = Guid.NewGuid().ToString("N");
        store.OpenShift(0);
        var sale = store.PostDocument("sale", [new CartLine(tea, 4)], [new Payment("cash", 10m)], requestKey: key);

        // The deletion password is derived from today's date by Store.InvoiceDeletionPassword.
        store.DeleteDocument(sale, Store.InvoiceDeletionPassword(DateOnly.FromDateTime(DateTime.Today)), "entered twice");

        Assert.Throws<BusinessException>(() => store.GetDocument(sale));
        Assert.Equal((10_000L, 1_000L), (store.Product(tea).Stock, store.Product(tea).Value));
        Assert.Equal(10_000L, store.Lots(1).Single(l => l.ProductId == tea).Quantity);
        Assert.Equal(0L, TestCompany.Balance(store, "4000"));
        Assert.Contains(store.AuditLog().Rows.Cast<DataRow>(), r => (string)r["العملية"] == "invoice_deleted");
        // Deleting writes one backup into a Backups folder beside the company file.
        Assert.Single(Directory.GetFiles(Path.Combine(Path.GetDirectoryName(store.Path)!, "Backups")));
        TestCompany.AssertReconciled(store);
        // The request key outlives the deleted sale, so reposting with it fails, and the message
        // refers to the deletion.
        var again = Assert.Throws<BusinessException>(() => store.PostDocument("sale", [new CartLine(tea, 4)], [new Payment("cash", 10m)], requestKey: key));
        Assert.Contains("حُذفت", again.Message);
    }
}
