/*
 * Quotes carts, checks who may collect customer payments and lists their outstanding balances,
 * keeps currency rates and the secondary currency, and registers, edits and schedules depreciation
 * for fixed assets. Methods that change data open a BeginSyncCommand, check the user's role with
 * Need, and then write inside Atomic together with an Audit entry. QuoteDetails loads all the rows
 * it needs in a few batched queries and then prices each product from in-memory dictionaries. For
 * depreciation, PendingDepreciation reads every asset through FixedAssets, builds each schedule
 * with DepreciationSchedule, and that schedule comes from the static CalculateDepreciation with
 * posted periods marked.
 */
using System.Data;
using System.Globalization;

namespace Bravivia.Core;

public sealed partial class Store
{
    public CartQuote QuoteDetails(IReadOnlyList<CartLine> lines, int discountBps = 0, long flatDiscount = 0)
    {
        // Discounts are in basis points, where 10000 means 100%. A percentage discount and a flat
        // discount cannot both be positive in one quote.
        var u = Need(); if (discountBps is < 0 or > 10000 || flatDiscount < 0 || (flatDiscount > 0 && discountBps > 0)) throw new BusinessException("الخصم غير صالح.");
        // More than 500 lines is rejected. An empty cart still parses tax_bps first, so a
        // malformed setting throws before the zero quote is returned.
        if (lines.Count > 500) throw new BusinessException("الفاتورة فارغة أو نوعها غير صالح.");
        var taxBps = int.Parse(Setting("tax_bps"), CultureInfo.InvariantCulture);
        // Returning here also avoids building an empty IN () list for the queries below.
        if (lines.Count == 0) return new(0, 0, 0, []);
        // Each distinct product id becomes one named parameter. For example, ids [7,7,9] give
        // ("p0",7) and ("p1",9), and names becomes "$p0,$p1". The same parameter set is reused by
        // all three IN queries.
        var parameters = lines.Select(l => l.ProductId).Distinct().ToArray().Select((id, i) => ("p" + i, (object)id)).ToArray();
        var names = string.Join(",", parameters.Select(p => "$" + p.Item1));
        var products = Table("SELECT * FROM products WHERE id IN (" + names + ")", parameters).Rows.Cast<DataRow>().Select(ReadProduct).ToDictionary(p => p.Id);
        // Units are keyed by product id and then by unit name, ignoring case. The factor is stored
        // as text and parsed with the invariant culture.
        var units = Table("SELECT * FROM product_units WHERE product_id IN (" + names + ")", parameters).Rows.Cast<DataRow>().GroupBy(r => (long)r["product_id"]).ToDictionary(g => g.Key, g => g.ToDictionary(r => (string)r["name"], r => new ProductUnit((string)r["name"], decimal.Parse((string)r["factor"], CultureInfo.InvariantCulture), (long)r["purchase_default"] == 1, (long)r["sale_default"] == 1), StringComparer.OrdinalIgnoreCase));
        var activeLists = Table("SELECT id FROM price_lists WHERE active=1").Rows.Cast<DataRow>().Select(r => (long)r[0]).ToHashSet();
        // Prices are keyed by (product, list) and then by unit name, ignoring case. The lookup
        // passed to ResolveSellingPrice returns null when no entry exists.
        var prices = Table("SELECT product_id,unit,list_id,price FROM product_prices WHERE product_id IN (" + names + ")", parameters).Rows.Cast<DataRow>().GroupBy(r => ((long)r["product_id"], (long)r["list_id"])).ToDictionary(g => g.Key, g => g.ToDictionary(r => (string)r["unit"], r => (long)r["price"], StringComparer.OrdinalIgnoreCase));
        long subtotal = 0, taxTotal = 0; var rows = new List<CartQuoteRow>(); var lineTotals = new List<long>();
        // Units and prices come from the rows loaded above, resolved the way SellingPrice resolves
        // them.
        ProductUnit UnitConfig(Product p, string? name) => name is null ? new(p.Unit, 1, false, false)
            : units.TryGetValue(p.Id, out var named) && named.TryGetValue(name.Trim(), out var unit) ? unit
            : name.Trim().Equals(p.Unit, StringComparison.OrdinalIgnoreCase) ? new(p.Unit, 1, false, false) : throw new BusinessException("الوحدة غير معرّفة لهذا الصنف: " + name);
        // An explicit line price always wins. Without one, the line's price list must be in the
        // active set, otherwise the quote fails.
        long Rate(Product p, CartLine l) => l.Price ?? (activeLists.Contains(l.PriceListId)
            ? ResolveSellingPrice(p, UnitConfig(p, l.Unit), l.PriceListId, (unit, list) => prices.TryGetValue((p.Id, list), out var byUnit) && byUnit.TryGetValue(unit, out var price) ? price : null)
            : throw new BusinessException("قائمة الأسعار غير متاحة."));
        foreach (var g in lines.GroupBy(l => l.ProductId))
        {
            if (!products.TryGetValue(g.Key, out var p)) throw new BusinessException("الصنف غير موجود.");
            // The first line's unit is used to check the summed quantity further down.
            var sale = g.First(); ValidateGroup(g);
            // All lines of one product must resolve to the same rate. Two lines priced 250 and 260
            // throw.
            var lineRates = g.Select(l => Rate(p, l)).Distinct().ToList(); if (lineRates.Count != 1) throw new BusinessException("كرر الصنف بسعر واحد في الفاتورة.");
            var rate = lineRates[0]; Money.Valid(rate);
            // The converted quantities are thrown away, so these calls only matter for any
            // exception they raise.
            foreach (var l in g) _ = ConvertBaseQuantity(l.Quantity, UnitConfig(p, l.Unit).Factor);
            var qty = g.Sum(l => l.Quantity); var scaledQuantity = Money.Quantity(qty);
            _ = ConvertBaseQuantity(qty, UnitConfig(p, sale.Unit).Factor);
            // Quantity is scaled by 1000 through Money.Quantity, so dividing by 1000 gets back to
            // money units. The percentage discount in basis points is applied to each product's
            // total before rounding. For example, rate 250, qty 2 (scaledQuantity 2000) and 1000 bps give
            // 250*2000/1000*0.9 = 450.
            var total = Money.Round((decimal)rate * scaledQuantity / 1000m * (10000 - discountBps) / 10000m);
            lineTotals.Add(total);
            subtotal = checked(subtotal + total);
            // The row amount is rate times quantity before any discount. Tax is rounded per
            // product and then added up, so it can differ slightly from tax on the subtotal.
            taxTotal = checked(taxTotal + Money.Round(total * taxBps / 10000m)); rows.Add(new(p.Id, p.Name, qty, rate, Money.Round(rate * qty)));
        }
        // A flat discount is spread across the per-product totals by ApplyFlatDiscount. Subtotal
        // and tax are then rebuilt from the discounted totals, again rounding tax per product.
        if (flatDiscount > 0)
        {
            var discounted = ApplyFlatDiscount(lineTotals, flatDiscount);
            subtotal = discounted.Sum();
            taxTotal = discounted.Sum(t => Money.Round(t * taxBps / 10000m));
        }
        // The grand total is overflow-checked and passed through Money.Valid before the quote is
        // built.
        Money.Valid(checked(subtotal + taxTotal));
        return new(subtotal, taxTotal, subtotal + taxTotal, rows);
    }
    /// <summary>
    /// Admins and accountants may always collect. Cashiers may collect only when their discount
    /// permission allows customer payments. Every other role gets false.
    /// </summary>
    public bool CanCollectCustomerPayments()
    {
        var u = Need();
        return u.Role is "admin" or "accountant" || (u.Role == "cashier" && ReadDiscountPermission(u.Id).CollectCustomerPayments);
    }
    void RequireCustomerCollection()
    {
        if (!CanCollectCustomerPayments()) throw new BusinessException("ليست لديك صلاحية لتحصيل دفعات العملاء.");
    }
    /// <summary>
    /// A customer's outstanding amount adds up only the positive values of total-paid-returned over
    /// non-deleted sale documents, so overpaid invoices count as 0. The LEFT JOIN and COALESCE give
    /// 0 to customers with no sales.
    /// </summary>
    public IReadOnlyList<CollectionCustomer> CollectionCustomers()
    {
        RequireCustomerCollection();
        return Table("SELECT c.id,c.name,c.phone,COALESCE(SUM(CASE WHEN d.total-d.paid-d.returned>0 THEN d.total-d.paid-d.returned ELSE 0 END),0) outstanding FROM contacts c LEFT JOIN documents d ON d.contact_id=c.id AND d.kind='sale' AND d.deleted_at IS NULL WHERE c.kind='customer' GROUP BY c.id,c.name,c.phone ORDER BY c.name")
        .Rows.Cast<DataRow>().Select(r => new CollectionCustomer((long)r["id"], (string)r["name"], (string)r["phone"], (long)r["outstanding"])).ToList();
    }
    /// <summary>
    /// Non-cashiers go through GetDocument. Cashiers only reach documents that are sales to a
    /// customer contact.
    /// </summary>
    public Document GetCollectionDocument(long id)
    {
        RequireCustomerCollection();
        if (User?.Role != "cashier") return GetDocument(id);
        if (ScalarLong("SELECT COUNT(*) FROM documents d JOIN contacts c ON c.id=d.contact_id WHERE d.id=$id AND d.kind='sale' AND c.kind='customer'", ("id", id)) != 1) throw new BusinessException("ليست لديك صلاحية لتحصيل دفعات العملاء.");
        return ReadDocument(id, true);
    }
    /// <summary>
    /// A customer contact lists unpaid sales, and any other kind lists unpaid purchases. Cashiers
    /// are refused for contacts that are not customers. Invoices come oldest first, by date and
    /// then id.
    /// </summary>
    public ContactPaymentAccount ContactUnpaidInvoices(long contactId)
    {
        RequireCustomerCollection();
        var c = Table("SELECT name,kind FROM contacts WHERE id=$id", ("id", contactId)); if (c.Rows.Count != 1) throw new BusinessException("جهة الاتصال غير موجودة.");
        var r = c.Rows[0]; var kind = (string)r["kind"]; if (User?.Role == "cashier" && kind != "customer") throw new BusinessException("ليست لديك صلاحية لتحصيل دفعات العملاء.");
        var documentKind = kind == "customer" ? "sale" : "purchase";
        var rows = Table("SELECT id,number,date,total,paid,returned,total-paid-returned outstanding FROM documents WHERE contact_id=$id AND kind=$kind AND deleted_at IS NULL AND total-paid-returned>0 ORDER BY date,id", ("id", contactId), ("kind", documentKind))
            .Rows.Cast<DataRow>().Select(x => new ContactUnpaidInvoice((long)x["id"], (string)x["number"], (string)x["date"], (long)x["total"], (long)x["paid"], (long)x["returned"], (long)x["outstanding"])).ToList();
        return new(contactId, (string)r["name"], kind, Currency, rows.Sum(i => i.Outstanding), rows);
    }
    /// <summary>
    /// The stored setting is used when it is supported and differs from the base currency.
    /// Otherwise the fallback is LBP for a USD base, and USD for any other base.
    /// </summary>
    public string SecondaryCurrency => Setting("secondary_currency") is { } s && CurrencyCatalog.IsSupported(s) && s != Currency
        ? s : Currency == "USD" ? "LBP" : "USD";
    /// <summary>
    /// Rates are read as invariant text, and the base currency is always forced to 1. For a USD or
    /// LBP base, a positive exchange_rate setting overrides the table rate of the other currency in
    /// that pair. For example, with a USD base and exchange_rate 89500, LBP becomes 89500.
    /// </summary>
    public IReadOnlyDictionary<string, decimal> CurrencyRates()
    {
        Need();
        var rows = Table("SELECT code,rate FROM currency_rates")
            .Rows.Cast<DataRow>()
            .ToDictionary(r => (string)r[0], r => decimal.Parse(
                Convert.ToString(r[1], CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture), StringComparer.Ordinal);
        rows[Currency] = decimal.One;
        if ((Currency is "USD" or "LBP")
            && decimal.TryParse(Setting("exchange_rate"), NumberStyles.Number, CultureInfo.InvariantCulture, out var legacy)
            && legacy > 0)
            rows[Currency == "USD" ? "LBP" : "USD"] = legacy;
        return rows;
    }
    public decimal CurrencyRate(string code)
    {
        // The return value is ignored; only an exception raised for the code matters here.
        CurrencyCatalog.Get(code);
        return CurrencyRates().TryGetValue(code, out var rate) && rate > 0
            ? rate : throw new BusinessException("حدد سعر الصرف أولًا / Configure an exchange rate first: " + code);
    }
    /// <summary>
    /// Both rates come from CurrencyRate, so an unknown code, or one with a missing or non-positive
    /// rate, throws before any arithmetic.
    /// </summary>
    public decimal ConvertCurrency(decimal amount, string from, string to) => amount * CurrencyRate(from) / CurrencyRate(to);
    public void SetCurrencyRate(string code, decimal rate)
    {
        using (BeginSyncCommand(nameof(SetCurrencyRate), new { code, rate }))
        {
            Need("admin", "accountant"); CurrencyCatalog.Get(code);
            // A rate must be above 0 and at most one billion, and the base currency's rate must be
            // exactly 1.
            if (rate <= 0 || rate > 1_000_000_000 || (code == Currency && rate != decimal.One))
                throw new BusinessException("سعر الصرف غير صالح / Invalid exchange rate.");
            Atomic(() => { Execute("INSERT INTO currency_rates(code,rate,updated) VALUES($c,$r,$t) ON CONFLICT(code) DO UPDATE SET rate=excluded.rate,updated=excluded.updated", ("c", code), ("r", rate.ToString(CultureInfo.InvariantCulture)), ("t", Now));
                // With a USD or LBP base, a rate for the other currency of that pair is also
                // written to exchange_rate, which CurrencyRates reads as an override. The
                // dollar_rate setting is deleted at the same time.
                if (Currency is "USD" or "LBP" && code != Currency && code is "USD" or "LBP")
                {
                    Execute("UPDATE settings SET value=$r WHERE key='exchange_rate'", ("r", rate.ToString(CultureInfo.InvariantCulture)));
                    Execute("DELETE FROM settings WHERE key='dollar_rate'");
                }
                Audit("currency_rate_changed", code + " | " + rate.ToString(CultureInfo.InvariantCulture)); return 0; });
        }
    }
    public void SetSecondaryCurrency(string code)
    {
        using (BeginSyncCommand(nameof(SetSecondaryCurrency), new { code }))
        {
            Need("admin"); CurrencyCatalog.Get(code);
            // Only the admin role may change this, and the base currency cannot also be the
            // secondary currency.
            if (code == Currency) throw new BusinessException("اختر عملة ثانية مختلفة / Choose a different secondary currency.");
            Atomic(() => { Execute("INSERT INTO settings(key,value) VALUES('secondary_currency',$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value", ("v", code)); Audit("secondary_currency_changed", code); return 0; });
        }
    }
    string AssetAccount => Setting("asset_account");
    string DepreciationContra => Setting("asset_contra");
    string DepreciationExpense => Setting("asset_expense");
    /// <summary>
    /// For each of the three asset accounts, a "0" is appended to the code until it is unused, so a
    /// taken 1500 becomes 15000. The chosen code is then saved in settings, which AssetAccount and
    /// its siblings read.
    /// </summary>
    void EnsureAssetAccounts()
    {
        foreach (var (key, code, name, type) in new[] {("asset_account","1500","الأصول الثابتة","asset"),
            ("asset_contra","1590","مجمع إهلاك الأصول","asset"), ("asset_expense","6200","مصروف إهلاك الأصول","expense")})
        {
            var c = code; while (ScalarLong("SELECT COUNT(*) FROM accounts WHERE code=$c", ("c", c)) > 0) c += "0";
            Execute("INSERT INTO accounts VALUES($c,$n,$t)", ("c", c), ("n", name), ("t", type));
            Execute("INSERT INTO settings VALUES($k,$v)", ("k", key), ("v", c));
        }
    }
    /// <summary>
    /// Accumulated depreciation is the sum of all rows posted for the asset. activeOnly limits the
    /// list to active assets.
    /// </summary>
    public IReadOnlyList<FixedAsset> FixedAssets(bool activeOnly = false)
    { Need("admin", "accountant"); return Table("SELECT a.*,COALESCE((SELECT SUM(amount) FROM asset_depreciation WHERE asset_id=a.id),0) accumulated FROM fixed_assets a" + (activeOnly ? " WHERE active=1" : "") + " ORDER BY name")
        .Rows.Cast<DataRow>().Select(r => new FixedAsset((long)r["id"], (string)r["name"], (string)r["category"], (long)r["cost"], (string)r["purchased"], Convert.ToInt32(r["life_months"], CultureInfo.InvariantCulture), (string)r["method"], (long)r["residual"], (long)r["accumulated"], (long)r["active"] == 1, (string)r["note"])).ToList(); }
    public long RegisterAsset(string name, string category, long cost, string purchased, int lifeMonths, string method, long residual = 0, string funding = "3000", string note = "")
    {
        using (BeginSyncCommand(nameof(RegisterAsset), new { name, category, cost, purchased, lifeMonths, method, residual, funding, note }))
        {
            Need("admin", "accountant"); Required(name, "اسم الأصل"); Money.Valid(cost, true); Money.Valid(residual);
            // The residual must be below cost, the life must be 1 to 1200 months, the method must
            // be straight or declining, and funding must be one of the three listed account codes.
            if (residual >= cost || lifeMonths is < 1 or > 1200 || method is not ("straight" or "declining") ||
                funding is not ("3000" or "1100" or "1120") || category.Length > 100 || note.Length > 500)
                throw new BusinessException("بيانات الأصل أو عمره أو قيمته المتبقية غير صالحة.");
            return Atomic(() =>
            {
                var date = CheckDate(purchased);
                // The acquisition journal debits the asset account and credits the funding account
                // with the full cost.
                var journal = Journal(date, "اقتناء أصل: " + name, "asset", null,
                    new[] { new Posting(AssetAccount, cost, 0), new Posting(funding, 0, cost) });
                Execute("INSERT INTO fixed_assets(name,category,cost,purchased,life_months,method,residual,acquisition_journal,note) VALUES($n,$c,$v,$d,$l,$m,$r,$j,$note)",
                    ("n", name.Trim()), ("c", category.Trim()), ("v", cost), ("d", date), ("l", lifeMonths),
                    ("m", method), ("r", residual), ("j", journal), ("note", note));
                var id = Id;
                // Any funding other than 3000 also records a payment at rate 1: 1100 is recorded
                // as cash and 1120 as card, with the cost converted to major units.
                if (funding != "3000") RecordPayment(null, journal, CurrentShift, new(new(funding == "1100" ? "cash" : "card", Money.Major(cost, Currency), Currency, decimal.One, false), cost), date, -1);
                Audit("asset_registered", id + " | " + name); return id;
            });
        }
    }
    public void EditAsset(long id, string name, string category, string note, bool active)
    {
        using (BeginSyncCommand(nameof(EditAsset), new { id, name, category, note, active }))
        {
            Need("admin", "accountant"); Required(name, "اسم الأصل");
            if (category.Length > 100 || note.Length > 500) throw new BusinessException("بيانات الأصل طويلة جدًا.");
            // If the update touches anything other than exactly one row, the asset is reported as
            // not found.
            Atomic(() => { if (Execute("UPDATE fixed_assets SET name=$n,category=$c,note=$t,active=$a WHERE id=$id",
                ("n", name.Trim()), ("c", category.Trim()), ("t", note), ("a", active ? 1 : 0), ("id", id)) != 1)
                throw new BusinessException("الأصل غير موجود.");
                Audit("asset_edited", id.ToString(CultureInfo.InvariantCulture)); return 0; });
        }
    }
    /// <summary>
    /// Each period's amount is the cumulative target minus what is already accumulated, so rounding
    /// never drifts. With the straight method, cost 1000, residual 100 and 3 months give targets
    /// 300, 600 and 900. With the declining method, the rate is min(1, 2/life) of the remaining
    /// cost, capped at cost minus residual, and the last month is forced to the full base. For
    /// example, cost 1000, residual 100 and 4 months give targets 500, 750, 875 and 900. Each due
    /// date is the purchase date plus n months.
    /// </summary>
    public static IReadOnlyList<DepreciationPeriod> CalculateDepreciation(FixedAsset asset)
    {
        var d = DateOnly.ParseExact(asset.Purchased, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var rows = new List<DepreciationPeriod>(); var accumulated = 0L;
        for (var n = 1; n <= asset.LifeMonths; n++)
        {
            var target = asset.Method == "straight"
                ? Money.Round((decimal)(asset.Cost - asset.Residual) * n / asset.LifeMonths)
                : n == asset.LifeMonths ? asset.Cost - asset.Residual
                : Math.Min(asset.Cost - asset.Residual, accumulated + Money.Round((asset.Cost - accumulated) * Math.Min(1, decimal.Divide(2, asset.LifeMonths))));
            var amount = target - accumulated; accumulated = target;
            rows.Add(new(n, d.AddMonths(n).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), amount, accumulated, asset.Cost - accumulated, false));
        }
        return rows;
    }
    public IReadOnlyList<DepreciationPeriod> DepreciationSchedule(long id)
    {
        // This goes through FixedAssets, so only admins and accountants can read a schedule.
        var asset = FixedAssets().SingleOrDefault(a => a.Id == id) ?? throw new BusinessException("الأصل غير موجود.");
        var posted = Table("SELECT period FROM asset_depreciation WHERE asset_id=$id", ("id", id)).Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0], CultureInfo.InvariantCulture)).ToHashSet();
        // A period counts as posted when its amount is zero or when a depreciation row already
        // exists for it.
        return CalculateDepreciation(asset).Select(p => p with { Posted = p.Amount == 0 || posted.Contains(p.Period) }).ToList();
    }
    public long PendingDepreciation(string through)
    {
        Need("admin", "accountant");
        // The through date must be in yyyy-MM-dd form and no later than today.
        if (!DateOnly.TryParseExact(through, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) || d > DateOnly.ParseExact(Today, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None))
            throw new BusinessException("تاريخ الإهلاك غير صالح.");
        // The sum covers unposted amounts due on or before that date for every asset, inactive
        // ones included. Comparing the dates as strings works because both use the fixed
        // yyyy-MM-dd form.
        return FixedAssets().Sum(a => DepreciationSchedule(a.Id).Where(p => !p.Posted && string.CompareOrdinal(p.Due, through) <= 0).Sum(p => p.Amount));
    }
}
