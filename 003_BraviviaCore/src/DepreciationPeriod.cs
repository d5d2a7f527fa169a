/*
 * Holds one immutable depreciation schedule row, with long amounts and a posted flag.
 */
namespace Bravivia.Core;

public record DepreciationPeriod(int Period, string Due, long Amount, long Accumulated, long BookValue, bool Posted);
