/*
 * Lays children out as a grid of equal-width cells whose column count follows the available width;
 * each row is as tall as its tallest child, or the fixed CellHeight when one is set.
 * MeasureOverride computes _columns and _heights, and ArrangeOverride reuses both, so arrange
 * depends on the preceding measure.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bravivia.Desktop;

internal sealed class DashboardRow : Panel
{
    public int MaxColumns { get; init; } = 5;
    public double MinimumCellWidth { get; init; } = 200;
    public double CellHeight { get; init; } = double.NaN;
    public double Gap { get; init; } = 12;

    private int _columns = 1;
    private double[] _heights = [];

    protected override Size MeasureOverride(Size available)
    {
        if (InternalChildren.Count == 0) return default;
        // An unbounded width, such as inside a horizontal scroller, falls back to 1100.
        var width = double.IsInfinity(available.Width) ? 1100 : Math.Max(1, available.Width);
        // With width 1100, Gap 12 and MinimumCellWidth 200: 1112 / 212 = 5.2, giving 5 columns,
        // then capped by MaxColumns and the child count and never below 1.
        _columns = Math.Max(1, Math.Min(Math.Min(MaxColumns, InternalChildren.Count), (int)((width + Gap) / (MinimumCellWidth + Gap))));
        var cellWidth = Math.Max(1, (width - Gap * (_columns - 1)) / _columns);
        // Ceiling division: 7 children in 3 columns gives 3 rows.
        _heights = new double[(InternalChildren.Count + _columns - 1) / _columns];
        for (var i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            child.Measure(new Size(cellWidth, double.IsNaN(CellHeight) ? double.PositiveInfinity : CellHeight));
            var row = i / _columns;
            _heights[row] = Math.Max(_heights[row], double.IsNaN(CellHeight) ? child.DesiredSize.Height : CellHeight);
        }
        return new Size(width, _heights.Sum() + Gap * Math.Max(0, _heights.Length - 1));
    }

    protected override Size ArrangeOverride(Size final)
    {
        // Cell width is recomputed from the final width, but the column count and row heights come
        // from the last measure.
        var cellWidth = Math.Max(1, (final.Width - Gap * (_columns - 1)) / _columns);
        var top = 0d;
        for (var row = 0; row < _heights.Length; row++)
        {
            for (var column = 0; column < _columns; column++)
            {
                var index = row * _columns + column;
                if (index >= InternalChildren.Count) break;
                InternalChildren[index].Arrange(new Rect(column * (cellWidth + Gap), top, cellWidth, _heights[row]));
            }
            top += _heights[row] + Gap;
        }
        return final;
    }
}
