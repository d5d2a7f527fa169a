/*
 * Checks the business rules a Store enforces. Each test builds a fresh company through TestCompany
 * and then calls the Store's posting, stock, user and period methods directly. Every refusal is
 * expected as a BusinessException. Several tests then read back stock, value, journals or settings
 * to show the refused call changed nothing. Stock quantities read back in thousandths of a unit,
 * so 2 units show as 2_000. Long money values are in hundredths, and decimal payments are in whole
 * currency units. TestCompany.AssertReconciled ends the stock tests as a cross-check.
 */
using System.Data;
using System.Globalization;

namespace Bravivia.Tests.Core;

public class RuleTests
{
    /// <summary>
    /// Formats today shifted by the given number of days as yyyy-MM-dd in the invariant culture,
    /// the date string the Store methods take: Day(-1) is yesterday and Day(1) is tomorrow.
    /// </summary>
    static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    [Fact]
    public void NegativeStockIsRefusedUntilAllowedAndTransfersNeverGoNegative()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        var branch = store.SaveWarehouse(0, "Branch");
        // Two units at cost 100 give stock 2_000 and value 200. The sale below asks for 3 units
        // paid 7.5, so each tea sells at 2.50.
        TestCompany.Buy(store, tea, 2, 100);
        store.OpenShift(0);
        // Negative stock is not yet allowed, so selling, writing off or transferring 3 of the 2
        // held are each refused.
        Assert.Throws<BusinessException>(() => store.PostDocument("sale", [new CartLine(tea, 3)], [new Payment("cash", 7.5m)]));
        Assert.Throws<BusinessException>(() => store.AdjustStock(tea, -3, 0, "lost"));
        Assert.Throws<BusinessException>(() => store.TransferStock(1, branch, [new StockTransferLine(tea, 3)], "move"));

        // Once negative stock is allowed the product can be sold and the same sale posts. Stock
        // falls to -1_000 and value to -100: the 2 units at 100 leave, plus one more unit at the
        // same cost.
        store.SetAllowNegativeStock(true);
        Assert.True(store.Product(tea).CanSell);
        store.PostDocument("sale", [new CartLine(tea, 3)], [new Payment("cash", 7.5m)]);
        Assert.Equal((-1_000L, -100L, -1_000L), (store.Product(tea).Stock, store.Product(tea).Value, store.AvailableStock(tea)));
        // A transfer still needs stock on hand, so even one unit out of a negative balance is
        // refused.
        Assert.Throws<BusinessException>(() => store.TransferStock(1, branch, [new StockTransferLine(tea, 1)], "move"));
        // Buying 3 at 120 brings stock to 2 units. The expected value is 240, those 2 units at 120
        // each, not -100 plus 360, so the shortfall is met at the new cost.
        TestCompany.Buy(store, tea, 3, 120);
        Assert.Equal((2_000L, 240L, 2_000L), (store.Product(tea).Stock, store.Product(tea).Value, store.AvailableStock(tea)));
        TestCompany.AssertReconciled(store);
    }

    [Fact]
    public void RolesLimitWhatEachUserMayDo()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        TestCompany.Buy(store, tea, 5, 100);
        // Sell passes the payment, here 2.50 for one unit. This admin's sale is later hidden from
        // the cashier.
        var adminSale = TestCompany.Sell(store, tea, 1, 2.5m);
        // An admin may not change their own role to cashier.
        Assert.Throws<BusinessException>(() => store.SaveUser(store.User!.Id, "admin", "Admin", "", "cashier", true));
        store.SaveUser(0, "cash", "Cashier", "Cashier-pass1", "cashier", true);
        store.SaveUser(0, "books", "Accountant", "Books-pass12", "accountant", true);

        // Login switches the signed-in user on the same store, and the cashier then opens a shift
        // of their own.
        store.Login("cash", "Cashier-pass1");
        store.OpenShift(0);
        var own = store.PostDocument("sale", [new CartLine(tea, 1)], [new Payment("cash", 2.5m)]);
        // A cashier reads cost as zero, both on the line of their own sale and in the product's
        // stock value.
        Assert.Equal(0L, store.GetDocument(own).Lines.Single().Cost);
        Assert.Equal(0L, store.Product(tea).Value);
        // A cashier may neither open another user's document nor post with an earlier date.
        Assert.Throws<BusinessException>(() => store.GetDocument(adminSale));
        Assert.Throws<BusinessException>(() => store.PostDocument("sale", [new CartLine(tea, 1)], [new Payment("cash", 2.5m)], date: Day(-1)));
        // Each action here is beyond the cashier role: buying, adjusting stock, saving products,
        // manual journals, cash movements, the trial balance, user and lot lists, and paying an
        // existing document.
        foreach (var refused in new Action[] { () => TestCompany.Buy(store, tea, 1, 100), () => store.AdjustStock(tea, 1, 100, "found"), () => store.SaveProduct(0, "X", "", "", "piece", 1, 0),
            () => store.ManualJournal(Store.Today, "x", []), () => store.CashMovement(100, true, "3000", "float"), () => store.TrialBalance(Store.Today), () => store.Users(), () => store.Lots(), () => store.PayDocument(own, [new Payment("cash", 1m)]) })
            Assert.Throws<BusinessException>(refused);

        // The accountant may not open shifts, close periods or change settings, yet may adjust
        // stock.
        store.Login("books", "Books-pass12");
        Assert.Throws<BusinessException>(() => store.OpenShift(0));
        Assert.Throws<BusinessException>(() => store.ClosePeriod(Day(-1)));
        Assert.Throws<BusinessException>(() => store.SaveSettings("Co", "", "", "", 0, 1, "", 10));
        store.AdjustStock(tea, 1, 100, "found");

        store.Login("admin", TestCompany.Password);
        // Signs in as admin only to look up the accountant's id by user name, then signs the
        // accountant in again.
        var accountant = (long)store.Users().Rows.Cast<DataRow>().Single(r => (string)r["المستخدم"] == "books")["الرقم"];
        store.Login("books", "Books-pass12");
        // A second Store on the same database file deactivates the accountant while the first
        // store still holds that session.
        using (var other = Store.Open(store.Path))
        {
            other.Login("admin", TestCompany.Password);
            other.SaveUser(accountant, "books", "Accountant", "", "accountant", false);
        }
        // The first store notices on its next call: the call is refused, User drops to null, and a
        // new sign-in is refused.
        Assert.Throws<BusinessException>(() => store.TrialBalance(Store.Today));
        Assert.Null(store.User);
        Assert.Throws<BusinessException>(() => store.Login("books", "Books-pass12"));
    }

    [Fact]
    public void InputTheCodeChecksIsRefused()
    {
        // Store.Create itself refuses an unknown currency code and a too-short admin password.
        Assert.Throws<BusinessException>(() => Store.Create(Path.Combine(TestCompany.Folder(), "x.db"), "Co", "XYZ", "admin", TestCompany.Password));
        Assert.Throws<BusinessException>(() => Store.Create(Path.Combine(TestCompany.Folder(), "y.db"), "Co", "USD", "admin", "short"));
        using var store = TestCompany.Create();
        // Barcode 111 is taken here so that the duplicate in the list below is refused.
        var tea = TestCompany.Product(store, "Tea", barcode: "111");
        var customer = store.SaveContact(0, "Customer", "customer", "", 100);
        TestCompany.Buy(store, tea, 10, 100);
        store.OpenShift(0);
        // Each entry breaks one rule. They are, in order: a duplicate barcode; a product figure
        // with four decimals; a zero or four-decimal quantity; an unknown unit or payment method;
        // a payment other than exactly the 2.50 due; a customer sale with no payment; a missing
        // warehouse; combined percentage and flat discounts; a future date; an unbalanced or
        // stock-account journal; a non-numeric account code; a cash movement to a sales account;
        // an asset whose last figure equals its cost; an unknown role; a non-digit PIN; and a tax
        // rate above 10_000 basis points.
        foreach (var refused in new Action[]
        {
            () => TestCompany.Product(store, "Copy", barcode: "111"),
            () => store.SaveProduct(0, "Odd", "", "", "piece", 100, 1.0005m),
            () => store.PostDocument("sale", [new CartLine(tea, 0)], [new Payment("cash", 1m)]),
            () => store.PostDocument("sale", [new CartLine(tea, 1.0001m)], [new Payment("cash", 1m)]),
            () => store.PostDocument("sale", [new CartLine(tea, 1, Unit: "crate")], [new Payment("cash", 1m)]),
            () => store.PostDocument("sale", [new CartLine(tea, 1)], [new Payment("cheque", 2.5m)]),
            () => store.PostDocument("sale", [new CartLine(tea, 1)], [new Payment("cash", 2.501m)]),
            () => store.PostDocument("sale", [new CartLine(tea, 1)], [new Payment("cash", 3m)]),
            () => store.PostDocument("sale", [new CartLine(tea, 1)], [new Payment("cash", 1m)]),
            () => store.PostDocument("sale", [new CartLine(tea, 1)], [], customer),
            () => store.PostDocument("sale", [new CartLine(tea, 1)], [new Payment("cash", 2.5m)], warehouseId: 9),
            () => store.PostDocument("sale", [new CartLine(tea, 1)], [new Payment("cash", 2m)], discountBps: 1000, flatDiscount: 25),
            () => store.PostDocument("sale", [new CartLine(tea, 1)], [new Payment("cash", 2.5m)], date: Day(1)),
            () => store.ManualJournal(Store.Today, "unbalanced", [new Posting("6000", 100, 0), new Posting("1100", 0, 90)]),
            () => store.ManualJournal(Store.Today, "stock", [new Posting("1300", 100, 0), new Posting("1100", 0, 100)]),
            () => store.AddAccount("12a4", "Bad", "asset"),
            () => store.CashMovement(100, true, "4000", "sales"),
            () => store.RegisterAsset("Van", "", 1_000, Store.Today, 12, "straight", 1_000),
            () => store.SaveUser(0, "new", "New", "New-pass12", "owner", true),
            () => store.SetUserPin(1, "12ab"),
            () => store.SaveSettings("Co", "", "", "", 10_001, 1, "", 10),
        })
            Assert.Throws<BusinessException>(refused);
        // After all the refusals the same sale, well formed, posts fully paid, so none of them
        // left the shift or stock unusable.
        Assert.Equal(0L, store.GetDocument(store.PostDocument("sale", [new CartLine(tea, 1)], [new Payment("cash", 2.5m)])).Outstanding);
    }

    [Fact]
    public void ClosedPeriodRefusesEarlierDatesAndMovesDueDepreciationPastIt()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        // 1_200 straight-line over 12 months is 100 a month, and a start two months and two days
        // ago makes two months due.
        var oven = store.RegisterAsset("Oven", "Kitchen", 1_200, DateTime.Today.AddMonths(-2).AddDays(-2).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), 12, "straight");
        // Closing through yesterday shuts that date and every earlier one, so a purchase or asset
        // dated yesterday is refused.
        store.ClosePeriod(Day(-1));
        Assert.Throws<BusinessException>(() => store.PostDocument("purchase", [new CartLine(tea, 1, 100)], [new Payment("cash", 1m)], date: Day(-1)));
        Assert.Throws<BusinessException>(() => store.RegisterAsset("Van", "", 1_000, Day(-1), 12, "straight"));
        // The 200 due still posts, but every history row after the first carries today's date,
        // moved out of the closed period.
        Assert.Equal(200L, store.PostDepreciation(Store.Today, oven));
        Assert.All(store.AssetHistory(oven).Rows.Cast<DataRow>().Skip(1), r => Assert.Equal(Store.Today, r["التاريخ"]));
    }

    [Fact]
    public void FailuresPartWayThroughLeaveNothingBehind()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        // Four units bought plus one found in batch B1 give stock 5_000 and value 500, the figures
        // checked after the failures.
        TestCompany.Buy(store, tea, 4, 100, null);
        store.AdjustStock(tea, 1, 100, "batch", batchCode: "B1");
        store.OpenShift(0);
        // Taken before the failing calls, to show afterwards that none of them posted a journal or
        // moved the document_high_water setting.
        var journals = store.Journals(Store.Today, Store.Today).Rows.Count;
        var highWater = store.Setting("document_high_water");

        // Each call fails part way through. The sale names held document 99, the adjustment takes
        // 2 from batch B1 which holds 1, and the recipe's second part is product 999.
        Assert.Throws<BusinessException>(() => store.PostDocument("sale", [new CartLine(tea, 1)], [new Payment("cash", 2.5m)], heldId: 99));
        Assert.Throws<BusinessException>(() => store.AdjustStock(tea, -2, 0, "broken", batchCode: "B1"));
        Assert.Throws<BusinessException>(() => store.SaveRecipeProduct(0, "Tea pot", "", "", "pot", 900, 0, true, [new RecipePart(tea, 1), new RecipePart(999, 1)]));

        // Stock, value, journal count, products, sales and the shift's expected cash all match
        // their earlier values, so each failed operation was undone whole.
        Assert.Equal((5_000L, 500L), (store.Product(tea).Stock, store.Product(tea).Value));
        Assert.Equal((journals, highWater), (store.Journals(Store.Today, Store.Today).Rows.Count, store.Setting("document_high_water")));
        Assert.Equal(["Tea"], store.Products().Select(p => p.Name));
        Assert.Empty(store.Documents("sale", Store.Today, Store.Today).Rows);
        Assert.Equal(0L, store.ShiftExpected(store.CurrentShift!.Value));
        TestCompany.AssertReconciled(store);
    }
}
