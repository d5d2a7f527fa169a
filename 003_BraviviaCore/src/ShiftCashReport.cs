/*
 * Immutable records that hold a cash shift's per-currency counts and balances, plus whole-number
 * totals, with nullable fields where a value may be absent.
 */
using System.Collections.Generic;

namespace Bravivia.Core;

/// <summary>
/// Rate defaults to 1 when not given.
/// </summary>
public sealed record ShiftCashCount(string Currency, decimal Amount, decimal Rate = 1);

public sealed record ShiftCashBalance(
    string Currency, decimal? Opening, decimal Movements,
    decimal? Expected, decimal? Actual, decimal? Difference,
    decimal? OpeningRate, decimal? ActualRate);

public sealed record ShiftCashReport(
    long Id, string User, string Opened, string? Closed, string? Note,
    long OpeningBase, long? ExpectedBase, long? ActualBase,
    bool OpeningCountsKnown, bool ActualCountsKnown,
    IReadOnlyList<ShiftCashBalance> Currencies);
