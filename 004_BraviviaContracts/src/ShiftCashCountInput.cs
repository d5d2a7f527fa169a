/*
 * One counted cash amount in a currency, with Rate defaulting to 1.
 */
namespace Bravivia.Contracts;

public sealed record ShiftCashCountInput(
    string Currency,
    decimal Amount,
    decimal Rate = 1m
);
