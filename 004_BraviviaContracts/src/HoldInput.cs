namespace Bravivia.Contracts;

/// <summary>
/// Input for holding a cart: a named set of cart lines and the warehouse
/// they are sold from.
/// </summary>
public sealed record HoldInput(string Name, CartLineInput[] Lines, long WarehouseId = 1);
