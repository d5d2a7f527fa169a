using System.Data;

namespace Bravivia.Tests.Core;

public class ShellPageTests
{
    [Fact]
    public void ReportsPageKindsCarryTheirSourceDocuments()
    {
        using var store = TestCompany.Create();
        var product = TestCompany.Product(store, "Tea", 1000);
        TestCompany.Buy(store, product, 5, 400);
        var sale = TestCompany.Sell(store, product, 2, 20);
        store.ReturnDocument(sale, new Dictionary<long, decimal> { [store.GetDocument(sale).Lines.Single().Id] = 1 }, "damaged");
        var today = DateTime.Today;

        var sales = store.Report("sales", today, today).Rows.Cast<DataRow>().Single();
        Assert.Equal((sale, "الفاتورة " + store.GetDocument(sale).Number, 2000L), ((long)sales["رقم السند"], (string)sales["المستند"], (long)sales["الإجمالي"]));
        var ledger = store.Report("ledger", today, today, "4000").Rows.Cast<DataRow>().Where(r => (long)r["رقم السند"] != 0).ToArray();
        Assert.Equal(["الفاتورة " + store.GetDocument(sale).Number, "المرتجع " + store.GetDocument(sale).Number], ledger.Select(r => (string)r["المستند"]));
        Assert.All(ledger, r => Assert.Equal(sale, (long)r["رقم السند"]));
        Assert.Equal(1600L, store.Report("stock", today, today).Rows.Cast<DataRow>().Sum(r => (long)r["القيمة"]));
        foreach (var kind in new[] { "trial", "income", "balance", "purchases", "movements", "reconcile" })
            Assert.NotEmpty(store.ReportSummary(kind) + store.Report(kind, today, today).Columns.Count);
        Assert.Throws<BusinessException>(() => store.Report("ledger", today, today));
        Assert.Throws<BusinessException>(() => store.Report("cash", today, today));
        Assert.Throws<BusinessException>(() => store.ReportSummary("cash"));
    }
}
