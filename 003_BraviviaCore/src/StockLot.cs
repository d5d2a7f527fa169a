namespace Bravivia.Core;

/// <summary>One stock batch of a product in a warehouse; quantity is stored in thousandths.</summary>
public record StockLot(long Id, long ProductId, string Product, string Unit, long WarehouseId, string Warehouse, string Code, string? Expiry, long Quantity, decimal UnitCost)
{
    /// <summary>
    /// Thousandths to units, e.g. Quantity 1500 gives Balance 1.5.
    /// </summary>
    public decimal Balance => Quantity / 1000m;

    /// <summary>
    /// A null Expiry never expires. The ordinal compare is correct only if both dates share one
    /// year-first, fixed-width format.
    /// </summary>
    public bool Expired => Expiry != null && string.CompareOrdinal(Expiry, Store.Today) < 0;
}
