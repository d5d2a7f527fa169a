/*
 * Immutable records carry product pricing, per-product sale prices, product removal requests with
 * batch counts, and a purchase cart quote made of per-product rows plus net, tax and total
 * amounts.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bravivia.Core;

public sealed record ProductPricing(decimal? Cost = null, long? Wholesale = null, long? Wholesale2 = null)
{
}

public sealed record ProductSalePrices(long ProductId, long Retail, long? Wholesale = null, long? Wholesale2 = null)
{
}

public record ProductRemovalInfo(
    long Id,
    string? Name,
    bool Archive,
    string? Reason)
{
}

public sealed record ProductRemovalBatchInfo(
    IReadOnlyList<ProductRemovalInfo> Items)
{
    public int Total => Items.Count;

    /// <summary>
    /// Items with Archive false count as deletions and the rest as archivals, so DeleteCount plus
    /// ArchiveCount always equals Total; each count rescans Items on every read.
    /// </summary>
    public int DeleteCount => Items.Count(item => !item.Archive);

    public int ArchiveCount => Items.Count(item => item.Archive);
}

public sealed record PurchaseCartQuoteRow(
    long ProductId,
    string Name,
    decimal Quantity,
    long Price,
    long DisplayTotal,
    string Unit,
    string BaseUnit,
    decimal BaseQuantity,
    ProductSalePrices SellingPrices)
{
}

public sealed record PurchaseCartQuote(
    long Net,
    long Tax,
    long Total,
    IReadOnlyList<PurchaseCartQuoteRow> Rows)
{
}
