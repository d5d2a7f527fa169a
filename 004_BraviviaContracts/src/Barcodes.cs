namespace Bravivia.Contracts;

/// <summary>
/// A barcode value paired with the symbology a scanner should expect.
/// </summary>
public sealed record BarcodeSuggestion(string Value, string Format = "CODE_128");

/// <summary>
/// Dimensions of the label to print.
/// </summary>
public sealed record BarcodeLabelRequest(
    long ProductId,
    string? Barcode = null,
    decimal WidthMm = 50,
    decimal HeightMm = 30,
    int Dpi = 203,
    int Copies = 1,
    bool ShowName = true,
    bool ShowPrice = false,
    decimal MarginMm = 1.5m);
