namespace Bravivia.Core;

/// <summary>A single physical-count line: what the books say vs. what was counted.</summary>
public record StockCountLine(long LotId, decimal Expected, decimal Actual, decimal UnitCost);
