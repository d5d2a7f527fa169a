/*
 * Holds an invoice's revenue, cost and lines, deriving profit and percentage margin.
 */
using System.Data;

namespace Bravivia.Core;

public record InvoiceProfit(long Revenue, long Cost, bool HasLegacyReturns, DataTable Lines)
{
    public long Profit => Revenue - Cost;
    /// <summary>
    /// Zero revenue yields 0 margin; revenue 200, cost 150 gives 25.
    /// </summary>
    public decimal Margin => Revenue == 0 ? 0m : 100m * Profit / Revenue;
}
