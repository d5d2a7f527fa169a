/*
 * Result of a tender: received, applied and change totals, payment legs, and change amount.
 */
using System.Collections.Generic;

namespace Bravivia.Core;

public record TenderCalculation(long Received, long Applied, long Change, IReadOnlyList<Payment> Payments, string ChangeCurrency, decimal ChangeAmount);
