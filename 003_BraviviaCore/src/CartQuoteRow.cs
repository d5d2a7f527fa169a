/*
 * Immutable value record for one quoted cart line, compared by value.
 */
namespace Bravivia.Core;

public sealed record CartQuoteRow(
    long ProductId, string Name, decimal Quantity, long Price, long DisplayTotal);
