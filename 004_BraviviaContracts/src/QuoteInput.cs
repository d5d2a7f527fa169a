/*
 * Input for a quote on cart lines, with optional discounts.
 */
namespace Bravivia.Contracts;

/// <summary>
/// Both discounts default to zero when omitted.
/// </summary>
public sealed record QuoteInput(CartLineInput[] Lines, int DiscountBps = 0, long FlatDiscount = 0L);
