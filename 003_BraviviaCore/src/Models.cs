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
