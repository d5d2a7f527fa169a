namespace Bravivia.Core;

public record Product(long Id, string Name, string Barcode, string Category, string Unit,
    long Price, long Stock, long Value, long Minimum, bool Active,
    string Kind = "stock", decimal LastCost = 0, bool CanSell = false, decimal? CostOverride = null)
{
    /// <summary>
    /// Only the "stock" and "raw" kinds count as stocked.
    /// </summary>
    public bool IsStocked => Kind is "stock" or "raw";
    /// <summary>
    /// Stock counts thousandths of a unit, so 2500 gives 2.5.
    /// </summary>
    public decimal Quantity => Stock / 1000m;
    // The average cost per unit from the stock value; LastCost is the fallback.
    public decimal UnitCost => CostOverride ?? (Stock > 0 || (Stock < 0 && Value < 0) ? Value * 1000m / Stock : LastCost);
}

public record Contact(long Id, string Name, string Kind, string Phone, long Limit, long Balance);

/// <summary>
/// A selling or purchase unit of a product; Factor is how many base units one of it holds.
/// </summary>
public record ProductUnit(string Name, decimal Factor, bool PurchaseDefault, bool SaleDefault);

public record NamedOption(long Id, string Name, bool Active);

/// <summary>
/// POS screen layout: the order and visibility of categories and products.
/// </summary>
public record PosLayout(IReadOnlyList<PosCategory> Categories, IReadOnlyList<PosProduct> Products);
public record PosCategory(string Name, int Order, bool Visible);
public record PosProduct(long Id, int Order, bool Visible);
