using System.Data;

namespace Bravivia.Tests;

/// <summary>Throwaway SQLite companies for the tests, signed in as their administrator.</summary>
static class TestCompany
{
    public const string Password = "Admin-pass1";

    public static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "bravivia-tests", Guid.NewGuid().ToString("N"))).FullName;

    public static Store Create(string currency = "USD")
    {
        var store = Store.Create(Path.Combine(Folder(), "company.db"), "Test Co", currency, "admin", Password);
        store.Login("admin", Password);
        return store;
    }

    public static long Product(Store store, string name, long price = 250, string unit = "piece", string kind = "stock", string barcode = "") =>
        store.SaveProduct(0, name, barcode, "Drinks", unit, price, 0, true, kind);

    /// <summary>A cash purchase of qty base units at unitCost minor units each.</summary>
    public static long Buy(Store store, long product, decimal qty, long unitCost, string? unit = null) =>
        store.PostDocument("purchase", [new CartLine(product, qty, unitCost, unit)], [new Payment("cash", qty * unitCost / 100m, "USD")]);

    public static long Sell(Store store, long product, decimal qty, decimal paid)
    {
        if (store.CurrentShift is null) store.OpenShift(0);
        return store.PostDocument("sale", [new CartLine(product, qty)], [new Payment("cash", paid, "USD")]);
    }

    /// <summary>Debit minus credit of an account over every posted journal.</summary>
    public static long Balance(Store store, string account) =>
        store.TrialBalance(Store.Today).Rows.Cast<DataRow>().Where(r => (string)r["الحساب"] == account).Select(r => (long)r["الرصيد"]).Single();

    /// <summary>Every reconciliation difference is zero: ledger, products, movements and lots agree.</summary>
    public static void AssertReconciled(Store store)
    {
        Assert.All(store.Reconciliation().Rows.Cast<DataRow>(), r => Assert.Equal(0L, (long)r["الفرق"]));
        Assert.All(store.LocationReconciliation().Rows.Cast<DataRow>(), r => Assert.Equal(0m, Convert.ToDecimal(r["الفرق"])));
    }
}
