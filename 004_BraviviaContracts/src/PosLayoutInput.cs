namespace Bravivia.Contracts;

/// <summary>
/// POS layout: the category and product groupings for the ordering screen.
/// Categories and products carry an explicit display order and visibility.
/// </summary>
public sealed record PosLayoutInput(PosCategoryInput[] Categories, PosProductInput[] Products);
