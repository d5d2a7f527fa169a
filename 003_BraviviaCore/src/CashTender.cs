/*
 * Converts cash or card receipts into payment legs that settle an invoice balance held as whole
 * units of a basis currency, and reports any overpayment as change. Calculate and CalculateMixed
 * build a receipt list and pass it to CalculateReceipts. That method allows only USD and LBP and
 * builds a rate table from a single dollar rate. CalculateCurrencies then checks its inputs and
 * converts each receipt into the basis with Money.Convert, summing the results. Any excess over
 * the remaining balance becomes one cash leg flagged as change, and the calculation fails if that
 * change cannot be paid exactly in the chosen change currency.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bravivia.Core;

public static class CashTender
{
    /// <summary>Calculate a cash tender from a single receipt. Amounts stay
    /// exact in minor units and non-negative; any overpayment becomes one
    /// cash change leg.</summary>
    public static TenderCalculation Calculate(long remaining, string basis, decimal received, string currency, decimal dollarRate, string changeCurrency, string method = "cash")
        => CalculateReceipts(remaining, basis, [(received, currency)], dollarRate, changeCurrency, method);

    /// <summary>Calculate a split cash/card tender. USD and LBP can be entered
    /// together; the configured sale basis settles the invoice exactly and any
    /// overpayment is available as one cash change receipt.</summary>
    public static TenderCalculation CalculateMixed(long remaining, string basis, decimal usd, decimal lbp, decimal dollarRate, string changeCurrency, string method = "cash")
    {
        // Negative amounts are refused here, before zero fields are dropped, so an entry in only
        // one currency is still accepted.
        if (usd < 0 || lbp < 0)
            throw new BusinessException("المبلغ المستلم لا يمكن أن يكون سالبًا.");

        var receipts = new List<(decimal Amount, string Currency)>();
        if (usd > 0)
            receipts.Add((usd, "USD"));
        if (lbp > 0)
            receipts.Add((lbp, "LBP"));
        if (receipts.Count == 0)
            throw new BusinessException("أدخل المبلغ المستلم بالدولار أو بالليرة.");
        return CalculateReceipts(remaining, basis, receipts, dollarRate, changeCurrency, method);
    }

    private static TenderCalculation CalculateReceipts(long remaining, string basis, IReadOnlyList<(decimal Amount, string Currency)> receipts, decimal dollarRate, string changeCurrency, string method)
    {
        // The basis currency gets 1. With basis LBP, USD gets dollarRate; with basis USD, LBP gets
        // 1/dollarRate.
        decimal LegacyRate(string code) => code == basis
            ? 1m
            : dollarRate > 0
                ? (code == "USD" ? dollarRate : 1m / dollarRate)
                : throw new BusinessException("حدد سعر الدولار قبل استخدام العملة الأخرى.");
        if (basis is not "USD" and not "LBP" || receipts.Any(r => r.Currency is not "USD" and not "LBP")
            || changeCurrency is not "USD" and not "LBP")
            throw new BusinessException("Use configured currency rates for this currency.");
        // If dollarRate is not positive, the table holds only the basis, so a receipt or change in
        // the other currency later fails inside Rate with the exchange-rate error.
        var rates = new Dictionary<string, decimal> { [basis] = 1m };
        if (dollarRate > 0) { rates["USD"] = LegacyRate("USD"); rates["LBP"] = LegacyRate("LBP"); }
        return CalculateCurrencies(remaining, basis, receipts, rates, changeCurrency, method);
    }

    /// <summary>
    /// Rates are keyed by currency code, and the basis is always treated as 1 whatever the table
    /// holds; a missing or non-positive rate for any other currency throws.
    /// </summary>
    public static TenderCalculation CalculateCurrencies(long remaining, string basis, IReadOnlyList<(decimal Amount, string Currency)> receipts, IReadOnlyDictionary<string, decimal> rates, string changeCurrency, string method = "cash")
    {
        decimal Rate(string code) => code == basis
            ? 1m
            : rates.TryGetValue(code, out var r) && r > 0
                ? r
                : throw new BusinessException("حدد سعر الصرف / Configure exchange rate: " + code);
        Money.Valid(remaining, false);
        if (remaining == 0)
            throw new BusinessException("الفاتورة مسددة؛ لا تضف دفعة أخرى.");
        if (method != "cash" && method != "card")
            throw new BusinessException("طريقة الدفع غير صالحة.");
        CurrencyCatalog.Get(basis);
        CurrencyCatalog.Get(changeCurrency);
        // Between 1 and 20 receipts are accepted.
        if (receipts.Count is 0 or > 20)
            throw new BusinessException("أدخل الدفعات / Enter received amounts.");

        var payments = new List<Payment>();
        long applied = 0;
        foreach (var (received, currency) in receipts)
        {
            // Each receipt must be positive and carry no more decimals than its currency's
            // MinorDigits, so with 2 digits 10.123 is rejected.
            if (received <= 0 || decimal.Round(received, CurrencyCatalog.Get(currency).MinorDigits) != received)
                throw new BusinessException("أدخل مبلغًا موجبًا بدقة عملة الدفع.");
            var rate = Rate(currency);
            var amt = Money.Convert(received, currency, basis, rate);
            // Conversion can round a tiny receipt down to zero, and such a receipt is refused
            // rather than added as an empty leg.
            if (amt <= 0) throw new BusinessException("المبلغ صغير جدًا بعد التحويل.");
            // checked makes an overflowing sum throw instead of wrapping.
            applied = checked(applied + amt);
            Money.Valid(applied, false);
            payments.Add(new Payment(method, received, currency, rate, false));
        }
        // Example: remaining 5000 and applied 7000 give change 2000, and the result's Applied is
        // 5000.
        var change = System.Math.Max(0, applied - remaining);
        // Only cash may exceed the balance, because change is always returned as cash.
        if (change > 0 && method != "cash")
            throw new BusinessException("دفعة البطاقة يجب ألا تتجاوز المستحق؛ لا يوجد باقٍ نقدي للبطاقة.");
        decimal changeAmount = 0m;
        if (change > 0)
        {
            var cashRate = Rate(changeCurrency);
            // The change is converted back to major units, divided by the change currency's rate
            // and rounded away from zero to that currency's digits.
            changeAmount = decimal.Round(Money.Major(change, basis) / cashRate, CurrencyCatalog.Get(changeCurrency).MinorDigits, System.MidpointRounding.AwayFromZero);
            // Converting the rounded amount back must reproduce the change exactly; otherwise the
            // invoice would not settle to the unit, and the basis currency is suggested instead.
            if (changeAmount <= 0 || Money.Convert(changeAmount, changeCurrency, basis, cashRate) != change)
                throw new BusinessException("لا يمكن رد الباقي بهذه العملة بدقتها المتاحة. اختر " + basis + " للباقي لتسديد الفاتورة بدقة.");
            payments.Add(new Payment("cash", changeAmount, changeCurrency, cashRate, true));
        }
        // Received is the total of all receipts, and Applied is the part that settles the invoice.
        return new TenderCalculation(applied, applied - change, change, payments, changeCurrency, changeAmount);
    }
}
