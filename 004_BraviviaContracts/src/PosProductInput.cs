namespace Bravivia.Contracts;

/// <summary>POS layout: a product with its desired order and visibility.</summary>
public sealed record PosProductInput(long Id, int Order, bool Visible);
