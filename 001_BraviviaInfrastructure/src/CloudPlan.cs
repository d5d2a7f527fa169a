/*
 * Immutable record bundling trial length, annual price, currency, billing mode and a registration
 * flag.
 */
namespace Bravivia.Infrastructure;

public sealed record CloudPlan(
    int TrialDays,
    long AnnualPriceMinor,
    string Currency,
    string BillingMode,
    bool RegistrationEnabled);
