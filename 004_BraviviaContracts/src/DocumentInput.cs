namespace Bravivia.Contracts;

/// <summary>
/// The shape expected for a new document.
/// </summary>
public sealed record DocumentInput(
    string Kind,
    CartLineInput[] Lines,
    PaymentInput[] Payments,
    long? ContactId = null,
    int DiscountBps = 0,
    string? Date = null,
    string Note = "",
    long? HeldId = null,
    long WarehouseId = 1,
    ProductSalePricesInput[]? SellingPrices = null,
    long FlatDiscount = 0
);
