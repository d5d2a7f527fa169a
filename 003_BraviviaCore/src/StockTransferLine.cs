namespace Bravivia.Core;

/// <summary>A line to transfer.</summary>
public record StockTransferLine(long ProductId, decimal Quantity, string Unit = null, string BatchCode = null);
