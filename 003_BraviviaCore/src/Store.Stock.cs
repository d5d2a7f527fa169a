using System.Data;
using System.Globalization;

namespace Bravivia.Core;

public sealed partial class Store
{
    public bool AllowNegativeStock => Setting("allow_negative_stock") == "1";

    public void SetAllowNegativeStock(bool allowed)
    {
        using var _ = BeginSyncCommand(nameof(SetAllowNegativeStock), new { allowed });
        Need("admin");
        Atomic(() =>
        {
            Execute("INSERT INTO settings(key,value) VALUES('allow_negative_stock',$v) ON CONFLICT(key) DO UPDATE SET value=excluded.value", ("v", allowed ? "1" : "0"));
            Audit("negative_stock_policy", allowed ? "allowed" : "refused");
            return 0;
        });
    }

    /// <summary>
    /// The base unit comes first, then the conversion units by factor.
    /// </summary>
    public IReadOnlyList<ProductUnit> Units(long productId)
    {
        Need();
        var product = ProductById(productId);
        return Table("SELECT name,factor,purchase_default,sale_default FROM product_units WHERE product_id=$p", ("p", productId)).Rows.Cast<DataRow>()
            .Select(r => new ProductUnit((string)r["name"], InvariantDecimal(r["factor"]), Convert.ToInt64(r["purchase_default"]) == 1, Convert.ToInt64(r["sale_default"]) == 1))
            .OrderBy(u => u.Name.Equals(product.Unit, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(u => u.Factor).ThenBy(u => u.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// A named unit must be defined for the product. Without a name, purchase callers get the
    /// purchase default and sale callers the sale default, falling back to the base unit.
    /// </summary>
    public ProductUnit Unit(long productId, string? name = null, bool purchase = true)
    {
        var product = ProductById(productId);
        var units = Units(productId);
        var baseUnit = units.FirstOrDefault(u => u.Name.Equals(product.Unit, StringComparison.OrdinalIgnoreCase)) ?? new ProductUnit(product.Unit, 1m, false, false);
        if (name is null) return units.FirstOrDefault(u => purchase ? u.PurchaseDefault : u.SaleDefault) ?? baseUnit;
        return units.FirstOrDefault(u => u.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? (name.Trim().Equals(product.Unit, StringComparison.OrdinalIgnoreCase) ? baseUnit : throw new BusinessException("الوحدة غير معرّفة لهذا الصنف: " + name));
    }

    public void SaveUnit(long productId, string name, decimal factor, bool? purchaseDefault = null, bool? saleDefault = null)
    {
        using var _ = BeginSyncCommand(nameof(SaveUnit), new { productId, name, factor, purchaseDefault, saleDefault });
        Need("admin", "accountant"); Required(name, "الوحدة");
        var clean = name.Trim();
        if (clean.Length > 50) throw new BusinessException("اسم الوحدة طويل جدًا.");
        Atomic(() =>
        {
            var product = ProductById(productId);
            if (product.Kind == "recipe" && !clean.Equals(product.Unit, StringComparison.OrdinalIgnoreCase))
                throw new BusinessException("الصنف المحضّر يُباع بوحدته الأساسية فقط.");
            ValidateUnitConversion(product.Unit, clean, factor);
            if (Execute("UPDATE product_units SET factor=$f WHERE product_id=$p AND name=$n", ("f", factor.ToString(CultureInfo.InvariantCulture)), ("p", productId), ("n", clean)) == 0)
                Execute("INSERT INTO product_units(product_id,name,factor,purchase_default,sale_default) VALUES($p,$n,$f,0,0)", ("p", productId), ("n", clean), ("f", factor.ToString(CultureInfo.InvariantCulture)));
            // A unit made the default takes the flag from every other unit of the product.
            foreach (var (column, flag) in new[] { ("purchase_default", purchaseDefault), ("sale_default", saleDefault) })
            {
                if (flag is not bool value) continue;
                if (value) Execute("UPDATE product_units SET " + column + "=0 WHERE product_id=$p", ("p", productId));
                Execute("UPDATE product_units SET " + column + "=$v WHERE product_id=$p AND name=$n", ("v", value ? 1 : 0), ("p", productId), ("n", clean));
            }
            Audit("product_unit_saved", productId.ToString(CultureInfo.InvariantCulture) + " | " + clean + " = " + factor.ToString(CultureInfo.InvariantCulture));
            return 0;
        });
    }

    /// <summary>The factor-1 row of the stock unit, which unit prices refer to.</summary>
    void EnsureUnits(long productId, string baseUnit) =>
        Execute("INSERT OR IGNORE INTO product_units(product_id,name,factor) VALUES($p,$u,'1')", ("p", productId), ("u", baseUnit));

    /// <summary>
    /// Two standard units of one dimension must use their real ratio; for example a kg alias of a
    /// gram product has factor 1000.
    /// </summary>
    static void ValidateUnitConversion(string unit, string alias, decimal factor)
    {
        if (factor <= 0 || factor > 1_000_000 || decimal.Round(factor, 9) != factor) throw new BusinessException("عامل تحويل الوحدة غير صالح.");
        if (alias.Trim().Equals(unit.Trim(), StringComparison.OrdinalIgnoreCase) && factor != 1) throw new BusinessException("وحدة التخزين عاملها 1.");
        if (StandardUnit(unit) is { } stored && StandardUnit(alias) is { } other && (stored.Dimension != other.Dimension || other.Factor / stored.Factor != factor))
            throw new BusinessException("عامل التحويل لا يطابق الوحدتين: " + alias + " / " + unit);
    }

    /// <summary>Converts an entered quantity to thousandths of the base unit.</summary>
    public long BaseQuantity(long productId, decimal qty, string? unit)
    {
        Money.Quantity(qty);
        return ConvertBaseQuantity(qty, unit is null ? 1m : Unit(productId, unit).Factor);
    }

    /// <summary>
    /// The result must be a whole number of thousandths; a quantity that would need a fraction of
    /// one is refused rather than rounded.
    /// </summary>
    static long ConvertBaseQuantity(decimal qty, decimal factor)
    {
        var value = qty * factor * 1000m;
        if (value <= 0 || value > Money.Max || decimal.Round(value) != value) throw new BusinessException("الكمية لا تتحول بدقة إلى وحدة التخزين؛ اختر كمية أو وحدة أخرى.");
        return (long)value;
    }

    public IReadOnlyList<string> Barcodes(long productId)
    {
        Need();
        return Table("SELECT barcode FROM product_barcodes WHERE product_id=$p ORDER BY is_primary DESC,barcode", ("p", productId)).Rows.Cast<DataRow>().Select(r => (string)r[0]).ToList();
    }

    /// <summary>
    /// Cost of the first qty base units taken out of stock: the average cost while stock lasts and
    /// the last cost beyond it. The figure is cumulative, so the cost of a later part is
    /// CostThrough(total) minus CostThrough(earlier part).
    /// </summary>
    long CostThrough(Product product, long qty)
    {
        if (qty <= 0) return 0;
        if (product.Stock <= 0) return Money.Round(qty * product.LastCost / 1000m);
        if (qty <= product.Stock) return Money.Round((decimal)product.Value * qty / product.Stock);
        return checked(product.Value + Money.Round((qty - product.Stock) * product.LastCost / 1000m));
    }

    long? NextMovementId => SyncIdentitiesEnabled ? AllocateSyncId("movements") : null;

    /// <summary>
    /// Records one stock movement and applies it to the product's stock, value and last cost and to
    /// its lots. When stock crosses zero the value is rescaled; the difference is posted as a
    /// stock_valuation journal and a zero-quantity movement right after this one.
    /// </summary>
    void Movement(Product product, long qty, long value, long? journal, long? document, string date, string reason, bool sale, long warehouse,
        string? batchCode = null, string? expiry = null, long? lineId = null, long? originalLotId = null, IReadOnlyDictionary<long, long>? overrideLots = null,
        bool allowNegative = false, bool includeExpired = false)
    {
        var current = ProductById(product.Id);
        long stock = current.Stock, before = current.Value, nextStock = checked(stock + qty), nextValue = checked(before + value), correct = nextValue;
        if (qty != 0)
        {
            if (nextStock == 0) correct = 0;
            else if (qty > 0 && stock < 0) correct = nextStock < 0 ? Money.Round(before * (decimal)nextStock / stock) : Money.Round(value * (decimal)nextStock / qty);
        }
        var cost = current.LastCost;
        if (qty > 0 && nextStock > 0) cost = correct * 1000m / nextStock;
        else if (qty > 0 && nextStock == 0) cost = value * 1000m / qty;
        var lots = ChangeLots(product.Id, qty, warehouse, batchCode, expiry, allowNegative || sale && AllowNegativeStock, includeExpired, null, overrideLots);
        Execute("INSERT INTO movements(product_id,document_id,journal_id,qty,value,date,reason,warehouse_id) VALUES($p,$d,$j,$q,$v,$t,$r,$w)",
            ("p", product.Id), ("d", document), ("j", journal), ("q", qty), ("v", value), ("t", date), ("r", reason), ("w", warehouse));
        // Returns pass the original document line, so their lot moves answer to that line.
        RecordLotChanges(Id, lineId ?? originalLotId, lots);
        if (correct != nextValue)
        {
            var adjustment = correct - nextValue;
            var valuation = Journal(date, "تسوية تقييم المخزون: " + current.Name, "stock_valuation", document,
                adjustment > 0 ? [new Posting("1300", adjustment, 0), new Posting("5000", 0, adjustment)] : [new Posting("5000", -adjustment, 0), new Posting("1300", 0, -adjustment)]);
            Execute("INSERT INTO movements(product_id,document_id,journal_id,qty,value,date,reason,warehouse_id) VALUES($p,$d,$j,0,$v,$t,$r,$w)",
                ("p", product.Id), ("d", document), ("j", valuation), ("v", adjustment), ("t", date), ("r", "تسوية تقييم المخزون"), ("w", warehouse));
        }
        Execute("UPDATE products SET stock=$s,value=$v,last_cost=$c WHERE id=$id", ("s", nextStock), ("v", correct), ("c", cost.ToString(CultureInfo.InvariantCulture)), ("id", product.Id));
    }

    /// <summary>
    /// Fills last_cost for files upgraded from a schema without it: the average cost of stock on
    /// hand, else the cost of the latest receipt.
    /// </summary>
    void BackfillProductCosts()
    {
        foreach (DataRow row in Table("SELECT id,stock,value FROM products").Rows)
        {
            long stock = (long)row["stock"], value = (long)row["value"];
            decimal? cost = stock > 0 ? value * 1000m / stock : null;
            if (cost is null && Table("SELECT qty,value FROM movements WHERE product_id=$p AND qty>0 ORDER BY id DESC LIMIT 1", ("p", row["id"])).Rows.Cast<DataRow>().FirstOrDefault() is { } last)
                cost = (long)last["value"] * 1000m / (long)last["qty"];
            if (cost is decimal known) Execute("UPDATE products SET last_cost=$c WHERE id=$p", ("c", known.ToString(CultureInfo.InvariantCulture)), ("p", row["id"]));
        }
    }
}
