namespace Bravivia.Contracts;

/// <summary>A currency code paired with its exchange rate.</summary>
public sealed record CurrencyRateInput(string Code, decimal Rate);

/// <summary>A currency code with no rate.</summary>
public sealed record CurrencyCodeInput(string Code);
