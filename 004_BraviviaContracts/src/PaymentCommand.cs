namespace Bravivia.Contracts;

/// <summary>
/// Attach payment entries to an existing sale or purchase document.
/// </summary>
public sealed record PaymentCommand(
    long Id,
    PaymentInput[] Payments
);
