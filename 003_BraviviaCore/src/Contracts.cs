namespace Bravivia.Core;

/// <summary>
/// Each posting carries both a debit and a credit amount; ContactId stays null unless the entry
/// concerns a contact.
/// </summary>
public record Posting(
    string Account,
    long Debit,
    long Credit,
    long? ContactId = null);

/// <summary>
/// UnitFactor must not be zero, since both display properties divide by it.
/// </summary>
public record DocumentLine(
    long Id,
    long ProductId,
    string Name,
    long Quantity,       // base units, in thousandths
    long Net,
    long Tax,
    long Cost,
    long ReturnedQty,    // returned base quantity
    bool IsRecipe = false,
    long UnitPrice = 0,
    string Unit = "",
    decimal UnitFactor = 1m,
    string? BatchCode = null,
    string? Expiry = null)
{
    // Quantities are scaled thousandths; the friendly number
    // is Quantity over the thousand and then over the selling
    // unit's conversion factor.
    public decimal DisplayQuantity =>
        Quantity / 1000m / UnitFactor;
    /// <summary>
    /// Same scale as DisplayQuantity: ReturnedQty 1500 with UnitFactor 1.5 shows as 1.
    /// </summary>
    public decimal DisplayReturned =>
        ReturnedQty / 1000m / UnitFactor;
}

public record RecipePart(long IngredientId, decimal Quantity, string? Unit = null);
