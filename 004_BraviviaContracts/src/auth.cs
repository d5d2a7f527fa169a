/*
 * Declares immutable input records for user, settings, password, PIN, cash-movement and period
 * requests; as records they compare by value.
 */
namespace Bravivia.Contracts;

/// <summary>
/// Omitted Active, Pin and ClearPin default to true, null and false.
/// </summary>
public sealed record UserInput(long Id, string Username, string Name, string Password, string Role, bool Active = true, string? Pin = null, bool ClearPin = false);
public sealed record SettingsInput(string Company, string Address, string Phone, string TaxNumber, int TaxBps, decimal ExchangeRate, string Footer, int LockMinutes);
public sealed record IdInput(long Id);
public sealed record BooleanInput(bool Value);
public sealed record PasswordInput(string OldPassword, string NewPassword);
public sealed record PinInput(string CurrentPassword, string Pin);
/// <summary>
/// Omitted Method defaults to "cash" and Original to null.
/// </summary>
public sealed record CashMovementInput(long Amount, bool Incoming, string Counterpart, string Reason, string Method = "cash", PaymentInput? Original = null);
public sealed record PeriodInput(string Through);
