using System.Data;

namespace Bravivia.Core;

/// <summary>
/// Back-office stat-card and chart aggregates.
/// </summary>
public sealed record DashboardData
{
    /// <summary>
    /// Range bounds are kept as strings exactly as supplied, not parsed as dates.
    /// </summary>
    public required string From { get; init; }
    public required string To { get; init; }
    /// <summary>
    /// When false, cost-based figures such as Cost, Profit and Margin are presumably meant to stay
    /// hidden from the viewer.
    /// </summary>
    public bool CanSeeCosts { get; init; }
    // ---- Stat cards -------------------------------------------------------
    /// <summary>Gross sales before discounts and returns.</summary>
    public long Revenue { get; init; }
    /// <summary>Cost of settled invoice collection retained after returns.</summary>
    public long Cost { get; init; }
    /// <summary>
    /// Derived on every read, so it always matches the Revenue and Cost it was built from.
    /// </summary>
    public long Profit => Revenue - Cost;
    /// <summary>
    /// Zero revenue yields a 0% margin instead of dividing by zero. Revenue 2,000 and cost 1,500
    /// give profit 500 and margin 25; a loss gives a negative margin.
    /// </summary>
    public decimal Margin => Revenue == 0 ? 0m : 100m * Profit / Revenue;
    /// <summary>Gross sales before returns in the comparison window.</summary>
    public long PreviousRevenue { get; init; }
    public int Invoices { get; init; }
    public int Paid { get; init; }
    public int Unpaid { get; init; }
    public int Partial { get; init; }
    public int ReturnedInvoices { get; init; }
    public long AverageInvoice { get; init; }
    public long Discounts { get; init; }
    /// <summary>Returned cost at the same retail price used for gross sales.</summary>
    public long Returns { get; init; }
    public long Refunds { get; init; }
    /// <summary>Net cash outflow for the period, calculated with the finance KPI contract.</summary>
    public long Expenses { get; init; }
    public long InventoryValue { get; init; }
    public decimal AvailableQuantity { get; init; }
    public long Receivables { get; init; }
    public long Payables { get; init; }
    public long AssetCost { get; init; }
    public long Depreciation { get; init; }
    /// <summary>
    /// Can go negative if recorded depreciation exceeds asset cost; nothing here clamps it.
    /// </summary>
    public long AssetBookValue => AssetCost - Depreciation;
    public long PendingDepreciation { get; init; }

    /// <summary>Sale lines whose cost is unknown (barcode product since deleted; free-text line).</summary>
    public int MissingCosts { get; init; }

    /// <summary>Pre-v18 returned cost. Lifetime total is exact; per-period precise only post-v18.</summary>
    public long UnallocatedLegacyReturns { get; init; }

    // ---- Ranking tables ----

    /// <summary>One row per day in the window.</summary>
    public DataTable Trends { get; init; } = new();
    /// <summary>
    /// Each table defaults to an empty instance, so callers can iterate without null checks.
    /// </summary>
    public DataTable RecentInvoices { get; init; } = new();
    public DataTable Products { get; init; } = new();
    public DataTable Categories { get; init; } = new();
    public DataTable Inventory { get; init; } = new();
    public DataTable InventoryCategories { get; init; } = new();
}
