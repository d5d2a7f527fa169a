/*
 * Immutable input records for opening and closing a cash shift, single stock adjustments,
 * warehouse stock counts and stock transfers; they only carry data.
 */
namespace Bravivia.Contracts;

public sealed record ShiftOpenInput(long Opening, ShiftCashCountInput[]? CashCounts = null);

public sealed record ShiftCloseInput(long Actual, string Note = "", ShiftCashCountInput[]? CashCounts = null);

/// <summary>
/// When WarehouseId is omitted it is 1, Opening is false, and Unit, BatchCode and Expiry are null.
/// </summary>
public sealed record StockAdjustmentInput(
    long ProductId,
    decimal Quantity,
    long UnitCost,
    string Reason,
    bool Opening = false,
    string? Unit = null,
    long WarehouseId = 1,
    string? BatchCode = null,
    string? Expiry = null);

/// <summary>
/// Each line gives one lot's expected and actual quantities and its unit cost.
/// </summary>
public sealed record StockCountLineInput(long LotId, decimal Expected, decimal Actual, decimal UnitCost);

public sealed record StockCountInput(long WarehouseId, StockCountLineInput[] Lines, string Reason, bool Opening = false);

public sealed record StockTransferLineInput(long ProductId, decimal Quantity, string? Unit = null, string? BatchCode = null);

public sealed record StockTransferInput(long Source, long Destination, StockTransferLineInput[] Lines, string Reason);
