/*
 * One payment entry; Rate defaults to 1 and IsChange to false.
 */
namespace Bravivia.Contracts;

public sealed record PaymentInput(
    string Method,
    decimal Amount,
    string Currency,
    decimal Rate = 1m,
    bool IsChange = false
);
