namespace Bravivia.Core;

/// <summary>
/// A non-current asset that stays on the balance sheet and has its cost spread over its
/// useful life, so a purchase does not have to be expensed in the month it was bought.
/// </summary>
public record FixedAsset(
    long Id,
    string Name,
    string Category,
    long Cost,
    string Purchased,
    int LifeMonths,
    string Method,
    long Residual,
    long Accumulated,
    bool Active,
    string Note)
{
    /// <summary>What the asset is still worth in the books.</summary>
    public long BookValue => Cost - Accumulated;
}
