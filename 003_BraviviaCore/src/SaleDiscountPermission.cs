/*
 * Immutable positional record holding a UserId; every omitted field defaults to zero, null or
 * false.
 */
namespace Bravivia.Core;

public sealed record SaleDiscountPermission(long UserId, int MaximumBps = 0, string? StartsAt = null, string? EndsAt = null, bool Exact = false, long MaximumAmount = 0, bool CollectCustomerPayments = false);
