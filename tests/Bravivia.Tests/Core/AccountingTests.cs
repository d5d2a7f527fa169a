/*
 * Tests the store's accounting directly: manual journals, journal drafts in foreign currency,
 * reversals, period closing, ledgers and statements, contact balances, fixed-asset depreciation
 * and sales dashboards. Report tables are read by their column names as they stand, and monetary
 * amounts are in hundredths.
 */
using System.Data;
using System.Globalization;

namespace Bravivia.Tests.Core;

public class AccountingTests
{
    /// <summary>
    /// A date offset from today, in invariant yyyy-MM-dd.
    /// </summary>
    static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Returns the amount for one account in a report table. Single throws if the account appears
    /// in no row or in more than one.
    /// </summary>
    static long Amount(DataTable table, string account) => table.Rows.Cast<DataRow>().Where(r => (string)r["الحساب"] == account).Select(r => (long)r["المبلغ"]).Single();

    [Fact]
    public void JournalsDraftsReversalsAndClosedPeriodsKeepTheBooks()
    {
        using var store = TestCompany.Create();
        store.SetCurrencyRate("EUR", 1.1m);
        store.AddAccount("6300", "Rent", "expense");
        var rent = store.ManualJournal(Day(-2), "rent", [new Posting("6300", 500, 0), new Posting("1100", 0, 500)]);
        // Saving with id 0 and the final false keeps the entry as a draft, so it has no journal id
        // and 6000 stays at zero.
        var draft = store.SaveJournalEntry(0, 0, Store.Today, "Supplies in euros", [new JournalEntryLine("6000", "EUR", 1.1m, 10, 0, "receipt 7"), new JournalEntryLine("3000", "USD", 1, 0, 11)], false, false);
        Assert.Equal((draft.Id, (long?)null), (store.JournalDrafts().Single().Id, draft.JournalId));
        Assert.Equal(0L, TestCompany.Balance(store, "6000"));
        // A revision that does not match the draft's is refused.
        Assert.Throws<BusinessException>(() => store.SaveJournalEntry(draft.Id, draft.Revision + 1, Store.Today, "stale", draft.Lines, false, true));
        var posted = store.SaveJournalEntry(draft.Id, draft.Revision, Store.Today, "Supplies in euros", draft.Lines, false, true);
        Assert.Empty(store.JournalDrafts());
        var detail = store.JournalDetails(posted.JournalId!.Value).Rows[0];
        // 10 EUR at rate 1.1 posts 10 × 1.1 × 100 = 1_100 in base hundredths. The foreign amount
        // is kept as "10" alongside the EUR code.
        Assert.Equal(("6000", 1_100L, "EUR", "10"), ((string)detail["الحساب"], (long)detail["مدين"], (string)detail["العملة"], (string)detail["مدين بالعملة"]));
        // Once posted, the entry can no longer be saved back as a draft.
        Assert.Throws<BusinessException>(() => store.SaveJournalEntry(draft.Id, posted.Revision, Store.Today, "edit", draft.Lines, false, false));

        var reversal = store.ReverseJournal(posted.JournalId.Value, "wrong account");
        Assert.Equal("EUR", store.JournalDetails(reversal).Rows[0]["العملة"]);
        // A journal can be reversed only once.
        Assert.Throws<BusinessException>(() => store.ReverseJournal(posted.JournalId.Value, "again"));
        Assert.Equal((500L, 0L, -500L), (TestCompany.Balance(store, "6300"), TestCompany.Balance(store, "6000"), TestCompany.Balance(store, "1100")));

        var ledger = store.Ledger("6300", Day(-1), Store.Today);
        // The window starts after the rent date, yet its single row carries a balance of 500. The
        // running balance therefore includes postings made before the window.
        Assert.Equal((1, 500L), (ledger.Rows.Count, (long)ledger.Rows[0]["الرصيد"]));
        Assert.Equal(500L, Amount(store.IncomeStatement(Day(-2), Store.Today), "6300"));
        var balance = store.BalanceSheet(Store.Today);
        Assert.Equal((-500L, -500L), (Amount(balance, "1100"), Amount(balance, "3999")));

        store.ClosePeriod(Day(-1));
        // Journals dated on or before the closed day are refused.
        Assert.Contains("مغلقة", Assert.Throws<BusinessException>(() => store.ManualJournal(Day(-1), "late", [new Posting("6300", 1, 0), new Posting("1100", 0, 1)])).Message);
        // Closing an earlier day than the one already closed is refused.
        Assert.Throws<BusinessException>(() => store.ClosePeriod(Day(-2)));
        // Reversing rent dated inside the closed period still succeeds, and the ledger shows the
        // reversal dated today.
        store.ReverseJournal(rent, "refunded");
        Assert.Equal((0L, Store.Today), (TestCompany.Balance(store, "1100"), (string)store.Ledger("1100", Store.Today, Store.Today).Rows[1]["التاريخ"]));
        Assert.Contains(store.AuditLog().Rows.Cast<DataRow>(), r => (string)r["العملية"] == "period_closed" && (string)r["التفاصيل"] == Day(-1));
        TestCompany.AssertReconciled(store);
    }

    [Fact]
    public void ContactStatementRunsTheCustomerBalance()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        TestCompany.Buy(store, tea, 10, 100);
        var customer = store.SaveContact(0, "Customer", "customer", "", 500);
        Assert.Equal(customer, store.SaveContact(customer, "Customer Ltd", "customer", "555", 2_000));
        store.OpenShift(0);
        var sale = store.PostDocument("sale", [new CartLine(tea, 4)], [new Payment("cash", 2m)], customer);
        // Balance is 1_000 - 200 cash - 500 card = 300. The statement runs 0 at opening, 800 after
        // the sale less its cash, and 300 after the card payment.
        store.PayDocument(sale, [new Payment("card", 5m)]);

        var contact = store.Contacts("customer").Single();
        Assert.Equal(("Customer Ltd", 2_000L, 300L), (contact.Name, contact.Limit, contact.Balance));
        var statement = store.ContactStatement(customer, Store.Today, Store.Today);
        Assert.Equal([0L, 800L, 300L], statement.Rows.Cast<DataRow>().Select(r => (long)r["الرصيد"]));
    }

    [Fact]
    public void FixedAssetDepreciatesOnItsSchedule()
    {
        using var store = TestCompany.Create();
        // 12_000 over 12 months straight-line gives 1_000 a month, paid from account 1100.
        var oven = store.RegisterAsset("Oven", "Kitchen", 12_000, DateTime.Today.AddMonths(-3).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), 12, "straight", 0, "1100");
        Assert.Equal(Enumerable.Repeat(1_000L, 12), store.DepreciationSchedule(oven).Select(p => p.Amount));
        Assert.Equal(3_000L, store.PendingDepreciation(Store.Today));

        // Three months have elapsed, so 3_000 is posted once. A second run the same day posts
        // nothing.
        Assert.Equal(3_000L, store.PostDepreciation(Store.Today));
        Assert.Equal(0L, store.PostDepreciation(Store.Today));
        store.EditAsset(oven, "Big oven", "Kitchen", "serviced", true);

        var asset = store.FixedAssets().Single();
        // Book value is 12_000 - 3_000 = 9_000.
        Assert.Equal(("Big oven", 3_000L, 9_000L), (asset.Name, asset.Accumulated, asset.BookValue));
        Assert.Equal(3, store.DepreciationSchedule(oven).Count(p => p.Posted));
        Assert.Equal(4, store.AssetHistory(oven).Rows.Count);
        Assert.Equal((-12_000L, -3_000L, 3_000L), (TestCompany.Balance(store, "1100"), TestCompany.Balance(store, "1590"), TestCompany.Balance(store, "6200")));
        TestCompany.AssertReconciled(store);
    }

    [Fact]
    public void ReportsCountSalesReturnsAndRefunds()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        var idle = TestCompany.Product(store, "Idle");
        TestCompany.Buy(store, tea, 10, 100);
        var sale = TestCompany.Sell(store, tea, 4, 10m);
        store.ReturnDocument(sale, new Dictionary<long, decimal> { [store.GetDocument(sale).Lines.Single().Id] = 1 }, "damaged");
        var today = Store.Today;

        var board = store.BusinessDashboard(today, today);
        // Revenue is 1_000 - 250 = 750 and cost is 3 × 100 = 300, with the returned unit counted
        // as both a return and a refund.
        Assert.Equal((750L, 300L, 1, 250L, 250L), (board.Revenue, board.Cost, board.Invoices, board.Returns, board.Refunds));
        // In this setup the drawer reads 250 below zero, so adding 1_000 gives 750. Stock value is
        // the 7 remaining units × 100 = 700.
        Assert.Equal((750L, 1L, 750L, 700L), (store.Dashboard().Today, store.Dashboard().SalesCount, store.Dashboard().CashDrawer + 1_000, store.Dashboard().StockValue));
        // The product with no sales comes first.
        Assert.Equal(idle, (long)store.LeastSellingProducts(today, today).Rows[0]["الرقم"]);
        Assert.Equal(sale, (long)store.DashboardInvoiceDetails(today, today, tea).Rows.Cast<DataRow>().Single()["الرقم"]);
        Assert.Equal(250L, (long)store.DashboardReturns(today, today).Rows.Cast<DataRow>().Single()["الإجمالي"]);
        Assert.Equal(250L, (long)store.DashboardRefunds(today, today).Rows.Cast<DataRow>().Single()["الإجمالي"]);
        var register = store.InvoiceRegister("sale", today, today).Rows.Cast<DataRow>().Single();
        // Gross profit is 750 - 300 = 450.
        Assert.Equal(("مسددة", 450L), ((string)register["الحالة"], (long)register["مجمل الربح"]));
        // The return line is listed before the sale line.
        Assert.Equal(["مرتجع", "بيع"], store.InvoiceItems("sale", today, today).Lines.Rows.Cast<DataRow>().Select(r => (string)r["الحركة"]));
        var profit = store.InvoiceProfitability(sale);
        Assert.Equal((750L, 300L, 450L), (profit.Revenue, profit.Cost, profit.Profit));
        // A range that ends tomorrow is refused.
        Assert.Throws<BusinessException>(() => store.BusinessDashboard(today, DateTime.Today.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
    }
}
