/*
 * Runs one purchase, one sale and a partial return through a fresh company, then checks each kind
 * of Store.Report: its figures and the source-document ids on its rows. Amounts are in hundredths.
 * Five units are bought at 400 each, two are sold at 10.00 for 2_000, and one of those comes back.
 */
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
        // Returns one unit of the sale's single line, keyed by the line's id.
        store.ReturnDocument(sale, new Dictionary<long, decimal> { [store.GetDocument(sale).Lines.Single().Id] = 1 }, "damaged");
        var today = DateTime.Today;

        var sales = store.Report("sales", today, today).Rows.Cast<DataRow>().Single();
        // The sales row keeps the sale's full 2_000 after the return and links to the sale's id.
        Assert.Equal((sale, "الفاتورة " + store.GetDocument(sale).Number, 2000L), ((long)sales["رقم السند"], (string)sales["المستند"], (long)sales["الإجمالي"]));
        // Only rows with a source document are kept: the invoice and then the return, both
        // pointing at the sale.
        var ledger = store.Report("ledger", today, today, "4000").Rows.Cast<DataRow>().Where(r => (long)r["رقم السند"] != 0).ToArray();
        Assert.Equal(["الفاتورة " + store.GetDocument(sale).Number, "المرتجع " + store.GetDocument(sale).Number], ledger.Select(r => (string)r["المستند"]));
        Assert.All(ledger, r => Assert.Equal(sale, (long)r["رقم السند"]));
        // Four units remain at 400 each: 5 bought, 2 sold, 1 returned.
        Assert.Equal(1600L, store.Report("stock", today, today).Rows.Cast<DataRow>().Sum(r => (long)r["القيمة"]));
        DataRow[] Rows(string kind) => store.Report(kind, today, today).Rows.Cast<DataRow>().ToArray();
        long Amount(string kind, string account) => (long)Rows(kind).Single(r => (string)r["الحساب"] == account)["المبلغ"];
        Assert.Equal((6_200L, 6_200L), (Rows("trial").Sum(r => (long)r["مدين"]), Rows("trial").Sum(r => (long)r["دائن"])));
        // Net sales are 2_000 - 1_000 = 1_000 and net cost is 800 - 400 = 400. The 600 difference
        // shows in the balance report under 3999.
        Assert.Equal((1_000L, 400L, 600L), (Amount("income", "4000"), Amount("income", "5000"), Amount("balance", "3999")));
        Assert.Equal(2_000L, (long)Rows("purchases").Single()["الإجمالي"]);
        // Quantities come newest first: the return's +1, the sale's -2, then the purchase's +5.
        Assert.Equal([1d, -2d, 5d], Rows("movements").Select(r => (double)r["الكمية"]));
        Assert.All(Rows("reconcile"), r => Assert.Equal(0L, (long)r["الفرق"]));
        // A ledger without an account is refused, and so is the unknown kind cash, in both Report
        // and ReportSummary.
        Assert.Throws<BusinessException>(() => store.Report("ledger", today, today));
        Assert.Throws<BusinessException>(() => store.Report("cash", today, today));
        Assert.Throws<BusinessException>(() => store.ReportSummary("cash"));
    }
}
