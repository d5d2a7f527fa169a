/*
 * Drives the point-of-sale path: multi-currency payments, discounts and quotes, a cashier's
 * limited rights, held sales, customer collections, cash movements, and shift closing with counts
 * per currency. Balances are checked by account number, in cents.
 */
using System.Data;

namespace Bravivia.Tests.Core;

public class PosTests
{
    [Fact]
    public void QuotesAndDocumentsTakeSeveralPaymentsInSeveralCurrencies()
    {
        using var store = TestCompany.Create();
        store.SaveSettings(store.Company, "", "", "", 1000, 1m / 89_500, "", 10);
        store.SetCurrencyRate("EUR", 1.1m);
        var tea = TestCompany.Product(store, "Tea");
        var cake = TestCompany.Product(store, "Cake", 400);
        var supplier = store.SaveContact(0, "Supplier", "supplier", "", 0);

        var purchase = store.PostDocument("purchase", [new CartLine(tea, 10, 100), new CartLine(cake, 5, 200)],
            [new Payment("cash", 5), new Payment("card", 5, "EUR", 1.1m), new Payment("cash", 89_500, "LBP", 1m / 89_500)], supplier);
        // Net 10 × 100 + 5 × 200 = 2_000 plus 10% gives 2_200; payments convert at their rates to
        // 500 + 550 + 100 = 1_150.
        Assert.Equal((2_200L, 1_150L), (store.GetDocument(purchase).Total, store.GetDocument(purchase).Paid));
        // The unpaid 1_050 sits in 2100, the 200 of tax in 1400, and the 2_000 net in 1300.
        Assert.Equal((-1_050L, 200L, 2_000L), (TestCompany.Balance(store, "2100"), TestCompany.Balance(store, "1400"), TestCompany.Balance(store, "1300")));
        store.PayDocument(purchase, [new Payment("cash", 10.50m)]);
        // Paying 10.50 clears 2100; cash account 1100 has paid out 500 + 100 + 1_050, and 1120
        // holds the 550 card payment.
        Assert.Equal((0L, -1_650L, -550L), (TestCompany.Balance(store, "2100"), TestCompany.Balance(store, "1100"), TestCompany.Balance(store, "1120")));

        CartLine[] cart = [new CartLine(tea, 2), new CartLine(cake, 1)];
        var quote = store.QuoteDetails(cart, 1000);
        // 2 × 250 + 400 = 900, less the 1000 bps discount, is 810; adding 81 of tax gives a total
        // of 891.
        Assert.Equal((810L, 81L, 891L), (quote.Net, quote.Tax, quote.Total));
        Assert.Equal((810L, 81L, 891L), store.Quote(cart, 1000));
        // 5 USD plus 400_000 LBP exceeds 891, so CalculateCurrencies adds change, given in LBP.
        var tender = CashTender.CalculateCurrencies(quote.Total, "USD", [(5m, "USD"), (400_000m, "LBP")], store.CurrencyRates(), "LBP");
        store.OpenShift(0);
        var sale = store.PostDocument("sale", cart, tender.Payments, discountBps: 1000);

        Assert.Equal((891L, 891L), (store.GetDocument(sale).Total, store.GetDocument(sale).Paid));
        Assert.Equal(["نقدي", "نقدي", "الباقي النقدي"], store.DocumentPayments(sale).Rows.Cast<DataRow>().Select(r => (string)r["الطريقة"]));
        Assert.Equal((-759L, -810L, -81L), (TestCompany.Balance(store, "1100"), TestCompany.Balance(store, "4000"), TestCompany.Balance(store, "2200")));
        Assert.Equal(891L, store.ShiftExpected(store.CurrentShift!.Value));
        TestCompany.AssertReconciled(store);
    }

    [Fact]
    public void CashierHoldsSalesWithinDiscountTermsAndCollectsCustomerPayments()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        TestCompany.Buy(store, tea, 10, 100);
        var customer = store.SaveContact(0, "Customer", "customer", "555", 1_000);
        store.SaveUser(0, "cash", "Cashier", "Cashier-pass1", "cashier", true);
        var cashier = (long)store.Users().Rows.Cast<DataRow>().Single(r => (string)r["المستخدم"] == "cash")["الرقم"];
        var now = DateTimeOffset.UtcNow;
        // The cashier may discount up to 1000 bps within a window from one hour before now to one
        // hour after, and may collect customer payments.
        store.SaveSaleDiscountPermission(new SaleDiscountPermission(cashier, 1000, now.AddHours(-1).ToString("O"), now.AddHours(1).ToString("O"), CollectCustomerPayments: true));
        store.Login("cash", "Cashier-pass1");
        store.OpenShift(0);

        Assert.Equal(1000, store.SaleDiscountAccess().MaximumBps);
        store.RequireSaleDiscount(1000);
        Assert.Throws<BusinessException>(() => store.RequireSaleDiscount(1500));
        // Posting fails above the granted discount, and also when a price is given on the line.
        Assert.Throws<BusinessException>(() => store.PostDocument("sale", [new CartLine(tea, 2)], [], customer, 1500));
        Assert.Throws<BusinessException>(() => store.PostDocument("sale", [new CartLine(tea, 2, 200)], [new Payment("cash", 4m)]));

        var held = store.Hold("Table 4", [new CartLine(tea, 2)]);
        Assert.Equal("Table 4", store.HeldSales().Rows.Cast<DataRow>().Single()["الاسم"]);
        var lines = store.LoadHeld(held);
        // Posting with heldId removes the held sale; 2 × 250 less 10% is 450, and paying 1 leaves
        // 350 outstanding on the customer.
        var sale = store.PostDocument("sale", lines, [new Payment("cash", 1m)], customer, 1000, heldId: held);
        Assert.Empty(store.HeldSales().Rows);
        store.DeleteHeld(store.Hold("Later", [new CartLine(tea, 1)]));
        Assert.Empty(store.HeldSales().Rows);

        Assert.Equal(350L, store.CollectionCustomers().Single(c => c.Id == customer).Outstanding);
        var account = store.ContactUnpaidInvoices(customer);
        Assert.Equal((350L, sale), (account.Outstanding, account.Invoices.Single().Id));
        Assert.Equal(350L, store.GetCollectionDocument(sale).Outstanding);
        store.PayDocument(sale, [new Payment("cash", 3.5m)]);
        Assert.Empty(store.ContactUnpaidInvoices(customer).Invoices);
        // The shift expects the 100 paid at the sale plus the 350 collected.
        Assert.Equal(450L, store.ShiftExpected(store.CurrentShift!.Value));

        store.Login("admin", TestCompany.Password);
        Assert.Equal((0L, -550L), (TestCompany.Balance(store, "1200"), TestCompany.Balance(store, "1100")));
        store.CashMovement(2_000, true, "3000", "owner float");
        store.CashMovement(300, false, "6000", "cleaning");
        // A cash-in of 2_000 from 3000 and a cash-out of 300 to 6000 take 1100 from -550 to 1_150.
        Assert.Equal((1_150L, -2_000L, 300L), (TestCompany.Balance(store, "1100"), TestCompany.Balance(store, "3000"), TestCompany.Balance(store, "6000")));
        TestCompany.AssertReconciled(store);
    }

    [Fact]
    public void ShiftClosesWithCountsInTwoCurrencies()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        TestCompany.Buy(store, tea, 10, 100);
        // Opening counts of 10 USD and 8 GBP at 1.25 come to 10 + 10 = 20, matching the 2_000
        // opening.
        var shift = store.OpenShift(2_000, [new ShiftCashCount("USD", 10), new ShiftCashCount("GBP", 8, 1.25m)]);
        store.PostDocument("sale", [new CartLine(tea, 2)], [new Payment("cash", 2.5m), new Payment("cash", 2, "GBP", 1.25m)]);
        store.CashMovement(500, false, "6000", "supplies", "cash", new Payment("cash", 4, "GBP", 1.25m));
        // The 500 sale (2.50 USD plus 2 GBP worth 2.50) and the 500 cash-out paid as 4 GBP cancel
        // out, leaving 2_000 expected.
        Assert.Equal(2_000L, store.ShiftExpected(shift));

        // 12.5 USD + 5.6 × 1.25 = 19.5, recorded as 1_950, which is 50 short.
        store.CloseShift(1_950, "short", [new ShiftCashCount("USD", 12.5m), new ShiftCashCount("GBP", 5.6m, 1.25m)]);

        Assert.Null(store.CurrentShift);
        var report = store.ShiftCashReports().Single();
        Assert.Equal((2_000L, 2_000L, (long?)1_950L, true, true), (report.OpeningBase, report.ExpectedBase!.Value, report.ActualBase, report.OpeningCountsKnown, report.ActualCountsKnown));
        // GBP: 8 at opening, +2 and -4 in movements, 6 expected against 5.6 counted; USD: 10 + 2.5
        // = 12.5, which matches.
        Assert.Equal([("GBP", 8m, -2m, 6m, 5.6m, -0.4m), ("USD", 10m, 2.5m, 12.5m, 12.5m, 0m)],
            report.Currencies.Select(c => (c.Currency, c.Opening!.Value, c.Movements, c.Expected!.Value, c.Actual!.Value, c.Difference!.Value)));
        Assert.Equal(-50L, store.Shifts().Rows[0]["الفرق"]);
        var usd = store.ShiftsInCurrency("USD").Rows[0];
        Assert.Equal((20m, 20m, 19.5m, -0.5m), ((decimal)usd["الافتتاحي"], (decimal)usd["المتوقع"], (decimal)usd["الفعلي"], (decimal)usd["الفرق"]));
    }
}
