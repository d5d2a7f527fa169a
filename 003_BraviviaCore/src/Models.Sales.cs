using System.Text.Json.Serialization;

namespace Bravivia.Core;

/// <summary>One line in a sale cart.</summary>
public record CartLine(
    long ProductId,
    decimal Quantity,
    long? Price = null,
    string? Unit = null,
    string? BatchCode = null,
    string? Expiry = null,
    long PriceListId = 1);

/// <summary>One payment tender on a sale.</summary>
public record Payment(
    string Method,
    decimal Amount,
    string Currency = "USD",
    decimal Rate = 1m,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool IsChange = false);
