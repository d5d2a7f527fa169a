/*
 * Checks user sign-in rules and company settings on a fresh Store. The first test takes one
 * cashier through a PIN sign-in, a password change, lockout after repeated failures and unlocking
 * by an admin, then counts the failures in the audit log. The second saves company details,
 * display and receipt preferences and currency rates. It then checks how CashTender splits a
 * tender across currencies and works out change.
 */
using System.Data;

namespace Bravivia.Tests.Core;

public class UserAndSettingsTests
{
    [Fact]
    public void UsersSignInLockOutChangePasswordsAndUsePins()
    {
        using var store = TestCompany.Create();
        store.SaveUser(0, "cash", "Cashier", "Cashier-pass1", "cashier", true);
        // Finds the new user's id by user name in the Users table.
        var cashier = (long)store.Users().Rows.Cast<DataRow>().Single(r => (string)r["المستخدم"] == "cash")["الرقم"];
        store.SetUserPin(cashier, "1234");
        Assert.Equal("مفعّل", store.Users().Rows.Cast<DataRow>().Single(r => (long)r["الرقم"] == cashier)["PIN"]);
        store.Logout();
        Assert.Null(store.User);

        // A PIN sign-in returns the user's role and makes them the current user, and a cashier may
        // not list users.
        Assert.Equal(("cashier", cashier), (store.Login("cash", "1234", usePin: true).Role, store.User!.Id));
        Assert.Throws<BusinessException>(() => store.Users());
        Assert.Throws<BusinessException>(() => store.ChangePassword("wrong-pass1", "Cashier-pass2"));
        store.ChangePassword("Cashier-pass1", "Cashier-pass2");
        // Setting one's own PIN needs the current password, here the one just changed.
        store.SetOwnPin("Cashier-pass2", "5678");
        store.Logout();

        // The old password and the old PIN both fail, then three wrong passwords follow. After
        // those five failures even the right password is refused with the lock message.
        Assert.Throws<BusinessException>(() => store.Login("cash", "Cashier-pass1"));
        Assert.Throws<BusinessException>(() => store.Login("cash", "1234", usePin: true));
        for (var i = 0; i < 3; i++) Assert.Throws<BusinessException>(() => store.Login("cash", "bad-pass" + i));
        var locked = Assert.Throws<BusinessException>(() => store.Login("cash", "Cashier-pass2"));
        Assert.Contains("مقفل", locked.Message);

        store.Login("admin", TestCompany.Password);
        // Saving the user with an empty password unlocks the account and keeps the new password
        // and PIN, as both sign-ins below show.
        store.SaveUser(cashier, "cash", "Cashier", "", "cashier", true);
        store.Logout();
        Assert.Equal(cashier, store.Login("cash", "5678", usePin: true).Id);
        Assert.Equal(cashier, store.Login("cash", "Cashier-pass2").Id);
        store.Login("admin", TestCompany.Password);
        // Five failed_login entries, matching the five refused attempts made before the lock.
        Assert.Equal(5, store.AuditLog().Rows.Cast<DataRow>().Count(r => (string)r["العملية"] == "failed_login"));
    }

    [Fact]
    public void SettingsPreferencesAndCurrencyRatesAreKept()
    {
        using var store = TestCompany.Create();
        // The company form passes a new company's stored rate, 0 (no rate yet), back unchanged.
        store.SaveSettings("Fresh Co", "", "", "", 0, decimal.Parse(store.Setting("exchange_rate")), "", 10);
        Assert.Equal("Fresh Co", store.Company);
        store.SaveSettings("New Co", "Main street", "555", "TX-1", 1100, 1m / 89_500, "Thanks", 15);
        // tax_bps reads back as 1100, and the footer and auto-lock minutes are kept as given.
        Assert.Equal(("New Co", "1100", "Thanks", "15"), (store.Company, store.Setting("tax_bps"), store.Setting("receipt_footer"), store.Setting("auto_lock_minutes")));
        store.SetTheme("rose");
        store.SetShowPosCardPrices(false);
        store.SaveReceiptPreferences("80mm", false);
        Assert.Equal(("rose", false, "80mm", false), (store.Theme, store.ShowPosCardPrices, store.ReceiptPaper, store.ReceiptShowPayments));
        // An unknown theme or receipt paper is refused.
        Assert.Throws<BusinessException>(() => store.SetTheme("plaid"));
        Assert.Throws<BusinessException>(() => store.SaveReceiptPreferences("A5", true));

        // The dollar rate is LBP per USD, so 89_500 LBP converts to 1 USD.
        store.SetDollarRate(89_500);
        Assert.Equal(89_500m, store.DollarRate);
        Assert.Equal(1m, Math.Round(store.ConvertCurrency(89_500, "LBP", "USD"), 9));
        // Other rates are a currency's value in USD, so 10 EUR at 1.1 is 11 USD. The USD rate
        // itself cannot be set, and a currency without a rate cannot be converted.
        store.SetCurrencyRate("EUR", 1.1m);
        store.SetSecondaryCurrency("EUR");
        Assert.Equal(("EUR", 11m), (store.SecondaryCurrency, store.ConvertCurrency(10, "EUR", "USD")));
        Assert.Throws<BusinessException>(() => store.SetCurrencyRate("USD", 2));
        Assert.Throws<BusinessException>(() => store.ConvertCurrency(1, "GBP", "USD"));
        // Setting the LBP rate to 1/100_000 makes the dollar rate its inverse, 100_000.
        store.SetCurrencyRate("LBP", 1m / 100_000);
        Assert.Equal(100_000m, store.DollarRate);

        // 5 USD and 500,000 LBP against 10.00 due: 5.59 applied from the pounds, 0.59 back in pounds.
        var tender = CashTender.CalculateMixed(1_000, "USD", 5, 500_000, 89_500, "LBP");
        // 1_059 is received and 59 is change, paid as 0.59 × 89_500 = 52_805 LBP and recorded as a
        // third, change payment.
        Assert.Equal((1_059L, 59L, 52_805m), (tender.Received, tender.Change, tender.ChangeAmount));
        Assert.Equal([("USD", false), ("LBP", false), ("LBP", true)], tender.Payments.Select(p => (p.Currency, p.IsChange)));
        // 10 EUR at the stored 1.1 is 11.00 against 10.00 due, so 1.00 USD change.
        var euros = CashTender.CalculateCurrencies(1_000, "USD", [(10m, "EUR")], store.CurrencyRates(), "USD");
        Assert.Equal((1_100L, 100L, 1m), (euros.Received, euros.Change, euros.ChangeAmount));
        // 20 tendered by card against 10.00 due is refused.
        Assert.Throws<BusinessException>(() => CashTender.Calculate(1_000, "USD", 20, "USD", 0, "USD", "card"));
    }
}
