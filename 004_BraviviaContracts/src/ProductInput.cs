namespace Bravivia.Contracts;

/// <summary>
/// The wire contract for product commands.
/// </summary>
public sealed record ProductInput(
    long Id,
    string Name,
    string Barcode,
    string Category,
    string Unit,
    long Price,
    decimal Minimum = 0m,
    bool Active = true,
    string Kind = "stock",
    bool? ShowInPos = null,
    ProductPricingInput? Pricing = null);
