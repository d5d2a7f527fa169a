namespace Bravivia.Contracts;

/// <summary>POS layout: a category with its desired order and visibility.</summary>
public sealed record PosCategoryInput(string Name, int Order, bool Visible);
