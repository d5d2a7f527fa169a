/*
 * Input records for catalog changes: named items, product units with a conversion factor, list
 * prices and extra barcodes.
 */
namespace Bravivia.Contracts;

public sealed record NamedInput(long Id, string Name, bool Active = true);
/// <summary>
/// Nullable flags let a caller omit the purchase or sale default instead of giving true or false.
/// </summary>
public sealed record UnitInput(
    long ProductId, string Name, decimal Factor,
    bool? PurchaseDefault = null, bool? SaleDefault = null);
public sealed record PriceInput(long ProductId, string Unit, long ListId, long Price);
public sealed record BarcodesInput(long ProductId, string[] Additional);
