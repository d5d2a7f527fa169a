/*
 * Lets the user drag rows of a DataGrid bound to DataRowViews to reorder them, and runs a smoke
 * check of the local preview isolation rules. Pressing the mouse on a row records a candidate row.
 * Moving past the system drag threshold starts a Move drag that carries the grid and the row.
 * DragOver hit-tests the pointer to draw an adorner line above or below a row, and a timer scrolls
 * the grid while the pointer stays near its top or bottom edge. Drop rewrites the existing "Order"
 * values in the new row sequence.
 */
using System.Data;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Bravivia.Infrastructure;

namespace Bravivia.Desktop;

internal sealed partial class PosRowDrag
{
    /// <summary>
    /// Private clipboard format, so only payloads built by Data are recognised by Accept.
    /// </summary>
    private const string Format = "Bravivia.PosLayout.Row";
    /// <summary>
    /// The payload carries the source grid so that Accept can reject rows dragged in from any other
    /// grid.
    /// </summary>
    private sealed record Payload(DataGrid Grid, DataRow Row);
    private readonly DataGrid _grid;
    private readonly System.Windows.Threading.DispatcherTimer _scroll;
    /// <summary>
    /// Set on mouse down and cleared on mouse up, on a move without the button pressed, on drag
    /// start and on unload, so only a fresh press can start a drag.
    /// </summary>
    private DataRow? _candidate;
    private Point _origin;
    /// <summary>
    /// -1 scrolls up, 1 scrolls down and 0 stops. DragOver sets it and ClearTarget resets it.
    /// </summary>
    private int _scrollDirection;
    private DropLine? _line;
    private AdornerLayer? _layer;
    /// <summary>
    /// Kept so that timer ticks can move the drop line after scrolling even when no new DragOver
    /// event arrives.
    /// </summary>
    private Point _lastPoint;
    private PosRowDrag(DataGrid grid)
    {
        _grid = grid;
        grid.AllowDrop = true;
        _scroll = new(System.Windows.Threading.DispatcherPriority.Input, grid.Dispatcher) { Interval = TimeSpan.FromMilliseconds(75) };
        _scroll.Tick += (_, _) =>
        {
            if (Find<ScrollViewer>(_grid) is not { } viewer || _scrollDirection is 0) return;
            if (_scrollDirection < 0) viewer.LineUp(); else viewer.LineDown();
            // Layout is updated first so that ShowTarget hit-tests the row containers at their
            // scrolled positions.
            _grid.UpdateLayout();
            ShowTarget(_lastPoint);
        };
        grid.PreviewMouseLeftButtonDown += (_, e) =>
        {
            _candidate = null;
            if (CanStart(e.OriginalSource as DependencyObject, grid, out var row))
            {
                _candidate = row;
                _origin = e.GetPosition(grid);
            }
        };
        grid.PreviewMouseLeftButtonUp += (_, _) => _candidate = null;
        grid.PreviewMouseMove += (_, e) =>
        {
            if (e.LeftButton is not MouseButtonState.Pressed) { _candidate = null; return; }
            if (_candidate is not { } source || !PastThreshold(_origin, e.GetPosition(grid))) return;
            _candidate = null;
            // Pending cell and row edits are committed before dragging. If either commit fails,
            // the drag is abandoned, and because the candidate is already cleared it is not
            // retried until the next press.
            if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true)) return;
            e.Handled = true;
            // DoDragDrop blocks until the drop or cancel, and the finally block removes the line
            // and stops the timer in both cases.
            try { DragDrop.DoDragDrop(grid, Data(grid, source), DragDropEffects.Move); }
            finally { ClearTarget(); }
        };
        grid.DragOver += (_, e) =>
        {
            e.Handled = true;
            e.Effects = DragDropEffects.None;
            if (!Accept(e.Data, out var source) || (e.AllowedEffects & DragDropEffects.Move) is 0)
            { ClearTarget(); return; }
            _lastPoint = e.GetPosition(grid);
            if (!ShowTarget(_lastPoint)) { ClearTarget(); return; }
            e.Effects = DragDropEffects.Move;
            var viewer = Find<ScrollViewer>(grid);
            var bounds = viewer?.TransformToAncestor(grid).TransformBounds(new Rect(viewer.RenderSize)) ?? new(grid.RenderSize);
            // Auto-scroll zones use the scroll viewer's bounds. With Top 0 and Bottom 400, Y 30
            // gives -1, Y 380 gives 1 (above 370), and Y 200 gives 0.
            _scrollDirection = _lastPoint.Y < bounds.Top + 44 ? -1 : _lastPoint.Y > bounds.Bottom - 30 ? 1 : 0;
            if (_scrollDirection is not 0) _scroll.Start(); else _scroll.Stop();
        };
        grid.DragLeave += (_, e) =>
        {
            var point = e.GetPosition(grid);
            // DragLeave also fires when the pointer crosses between child elements, so the target
            // is cleared only when the point is really outside the grid.
            if (point.X < 0 || point.Y < 0 || point.X > grid.ActualWidth || point.Y > grid.ActualHeight)
                ClearTarget();
        };
        grid.Drop += (_, e) =>
        {
            e.Handled = true;
            e.Effects = DragDropEffects.None;
            // The drop target is recomputed from the drop point rather than taken from the drawn
            // line.
            if (Accept(e.Data, out var source)
                && (e.AllowedEffects & DragDropEffects.Move) is not 0
                && Target(e.GetPosition(grid), out var target, out var after, out double _)
                && Move(grid, source, target, after)) e.Effects = DragDropEffects.Move;
            ClearTarget();
        };
        grid.Unloaded += (_, _) => { _candidate = null; ClearTarget(); };
    }
    /// <summary>
    /// The handler lambdas capture the instance, so the grid's events keep it alive even though
    /// Attach discards the reference.
    /// </summary>
    internal static void Attach(DataGrid grid) => new PosRowDrag(grid);
    internal static bool PastThreshold(Point from, Point to)
        => Math.Abs(to.X - from.X) >= SystemParameters.MinimumHorizontalDragDistance
        || Math.Abs(to.Y - from.Y) >= SystemParameters.MinimumVerticalDragDistance;
    /// <summary>
    /// Walks up from the clicked element. Buttons, text boxes, combo boxes, scrollbars and checkbox
    /// cells return false so that their clicks keep working. A row counts only when this grid owns
    /// it and its item is a DataRowView.
    /// </summary>
    internal static bool CanStart(DependencyObject? source, DataGrid grid, out DataRow? item)
    {
        item = null;
        for (var node = source; node is not null && node != grid; node = Parent(node))
        {
            if (node is ButtonBase or TextBox or ComboBox or ScrollBar) return false;
            if (node is DataGridCell { Column: DataGridCheckBoxColumn }) return false;
            if (node is DataGridRow r)
            {
                if (ItemsControl.ItemsControlFromItemContainer(r) != grid || r.Item is not DataRowView row) return false;
                item = row.Row; return true;
            }
        }
        return false;
    }
    internal static IDataObject Data(DataGrid grid, DataRow row) => new DataObject(Format, new Payload(grid, row));
    /// <summary>
    /// Also rejects a payload whose row is no longer among the grid's current items.
    /// </summary>
    private bool Accept(IDataObject data, out DataRow? row)
    {
        row = null;
        if (!data.GetDataPresent(Format) || data.GetData(Format) is not Payload
            { Grid: var grid, Row: var candidate } || grid != _grid || !_grid.Items.OfType<DataRowView>().Any(item => item.Row == candidate)) return false;
        row = candidate;
        return true;
    }
    /// <summary>
    /// Reorders by handing out the existing Order values again. For view order A,B,C,D with Orders
    /// 10,20,30,40, dropping A after C gives B,C,A,D, which then takes 10,20,30,40, so A becomes
    /// 30. Only values of the rows in the view are reused.
    /// </summary>
    internal static bool Move(DataGrid grid, DataRow? source, DataRow? target, bool after)
    {
        if (source is null || target is null || source == target || source.Table != target.Table
            || !grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true)) return false;
        var rows = grid.Items.OfType<DataRowView>().Select(item => item.Row).ToList();
        if (!rows.Contains(source) || !rows.Contains(target)) return false;
        var original = rows.ToArray();
        // Every row in the view needs an integer "Order", or the cast throws. The values are
        // sorted on their own, apart from the view order.
        var orders = rows.Select(row => (int)row["Order"]!).Order().ToArray();
        rows.Remove(source);
        var index = rows.IndexOf(target) + (after ? 1 : 0);
        rows.Insert(index, source);
        // A drop that leaves the sequence unchanged, such as on the upper half of the row just
        // below the source, writes nothing and returns false.
        if (rows.SequenceEqual(original)) return false;
        for (var i = 0; i < rows.Count; i++) rows[i]["Order"] = orders[i];
        // The index is looked up again after the writes, because the view can re-sort once Order
        // changes.
        var selected = grid.Items.OfType<DataRowView>().Select((item, index) => (item, index))
            .Single(pair => pair.item.Row == source).index;
        grid.UnselectAll();
        grid.SelectedIndex = selected;
        grid.CurrentCell = new(grid.SelectedItem, grid.Columns.Last());
        grid.ScrollIntoView(grid.SelectedItem);
        grid.Focus();
        return true;
    }
    /// <summary>
    /// Chooses a side by the row's midpoint. For a row with Top 100 and Height 30, Y 114 targets
    /// before it with y 100, and Y 115 targets after it with y 130.
    /// </summary>
    private bool Target(Point point, out DataRow? target, out bool after, out double y)
    {
        target = null; after = false; y = 0;
        for (var node = _grid.InputHitTest(point) as DependencyObject; node is not null && node != _grid; node = Parent(node))
        {
            if (node is ScrollBar or DataGridColumnHeader) return false;
            if (node is not DataGridRow { Item: DataRowView { } item } row) continue;
            // Do not accept a target inherited from some other DataGrid in this
            // window; crossing it would persist one product's layout under another.
            if (ItemsControl.ItemsControlFromItemContainer(row) != _grid) return false;
            var bounds = row.TransformToAncestor(_grid).TransformBounds(new(row.RenderSize));
            target = item.Row;
            after = point.Y >= bounds.Top + bounds.Height / 2;
            y = after ? bounds.Bottom : bounds.Top;
            return true;
        }
        // In blank space after the last row, only the empty space below content
        // means "last"; it must not swallow resize-grip clicks or scrollbar gestures.
        if (_grid.Items.Count is 0
            || _grid.ItemContainerGenerator.ContainerFromIndex(_grid.Items.Count - 1) is not DataGridRow { Item: DataRowView lastItem } last) return false;
        var lastBounds = last.TransformToAncestor(_grid).TransformBounds(new(last.RenderSize));
        // Only the area below the last row and still inside the grid counts as dropping after it.
        if (point.Y < lastBounds.Bottom || point.X < 0 || point.X > _grid.ActualWidth || point.Y > _grid.ActualHeight) return false;
        target = lastItem.Row;
        after = true;
        y = lastBounds.Bottom;
        return true;
    }
    private bool ShowTarget(Point point)
    {
        if (!Target(point, out _, out _, out var y)) return false;
        _layer ??= AdornerLayer.GetAdornerLayer(_grid);
        // With no adorner layer, the target is still valid, so the drag stays allowed without a
        // line.
        if (_layer is null) return true;
        if (_line is null)
        {
            _line = new(_grid);
            _layer.Add(_line);
        }
        // Clamped so the 3-pixel line stays inside the grid at its top and bottom edges.
        _line.Y = Math.Clamp(y, 1, _grid.ActualHeight - 1);
        _line.InvalidateVisual();
        return true;
    }
    private void ClearTarget()
    {
        _scroll.Stop();
        _scrollDirection = 0;
        if (_line is not null) _layer?.Remove(_line);
        // The layer is cleared too, so the next ShowTarget looks it up again.
        _line = null; _layer = null;
    }
    /// <summary>The first visual descendant of the given type, searched breadth first.</summary>
    internal static T? Find<T>(DependencyObject root) where T : DependencyObject
    {
        // The root itself is never returned, and children are listed only for Visual and Visual3D
        // nodes.
        var queue = new Queue<DependencyObject>([root]);
        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            if (node != root && node is T found) return found;
            if (node is Visual or System.Windows.Media.Media3D.Visual3D)
                for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) queue.Enqueue(VisualTreeHelper.GetChild(node, i));
        }
        return null;
    }
    /// <summary>
    /// Non-visual elements such as text content have no visual parent, so the walk falls back to
    /// the logical tree for them.
    /// </summary>
    private static DependencyObject? Parent(DependencyObject node)
        => node is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
    private sealed class DropLine : Adorner
    {
        internal double Y;
        /// <summary>
        /// Not hit-testable, so the line never becomes the hit-test result under the pointer.
        /// </summary>
        internal DropLine(UIElement target) : base(target) => IsHitTestVisible = false;
        protected override void OnRender(DrawingContext dc)
        {
            var pen = new Pen(Themes.Brush("Accent"), 3);
            // Inset 4 pixels on each side. Math.Max keeps the end at or after the start when the
            // grid is very narrow.
            dc.DrawLine(pen, new(4, Y), new(Math.Max(4, ActualWidth - 4), Y));
        }
    }
}
/// <summary>Checks that a local preview installation is opt-in through its
/// marker file and exposes only its shipped demo database, never profiles,
/// sibling folders or paths that escape the companies folder.</summary>
internal static class PreviewIsolationSmoke
{
    /// <summary>
    /// Builds a throwaway tree under a unique folder in the output directory. Each named check
    /// passes when its action returns and fails when it throws.
    /// </summary>
    internal static void Run(Action<string, Action> check, string output)
    {
        string root = Path.Combine(output, "preview-isolation-" + Guid.NewGuid().ToString("N"));
        string companies = Path.Combine(root, "Data", "Companies");
        Directory.CreateDirectory(companies);
        string demo = Path.Combine(companies, "products-demo.db");
        // The fixtures are plain text, so the checks must pass without opening any file as a
        // database.
        File.WriteAllText(demo, "isolated demo fixture; never opened as a database");
        string foreign = Path.Combine(root, "outside.db");
        File.WriteAllText(foreign, "existing company fixture");
        string profile = Path.Combine(companies, "existing.bravivia");
        File.WriteAllText(profile, "not a real profile");
        // A shared prefix is still a different sibling directory.
        string sibling = Path.Combine(root, "Data", "Companies-other");
        Directory.CreateDirectory(sibling);
        string nearby = Path.Combine(sibling, "real.db");
        File.WriteAllText(nearby, "existing company fixture");
        check("Local preview marker is opt-in and smoke execution bypasses it", () =>
        {
            if (LocalPreview.IsEnabled(root, false)) throw new("Marker-free installation was restricted.");
            // The LOCAL_PREVIEW_ONLY file at the root turns the preview on, while passing true for
            // the second argument must still report it off.
            File.WriteAllText(Path.Combine(root, "LOCAL_PREVIEW_ONLY"), "Local demo only");
            if (!LocalPreview.IsEnabled(root, false) || LocalPreview.IsEnabled(root, true))
                throw new("Preview/smoke marker policy is incorrect.");
        });
        check("Local preview exposes only its demo database and rejects profiles and escaped paths", () =>
        {
            if (!LocalPreview.AllowsCompany(root, demo)) throw new("Demo database was hidden.");
            // Probes a file outside Companies, a non-.db profile, a sibling folder sharing the
            // prefix, a ".." escape and a database file that does not exist.
            foreach (var path in new[] { foreign, profile, nearby, Path.Combine(companies, "..", "..", "outside.db"), Path.Combine(companies, "missing.db") })
                if (LocalPreview.AllowsCompany(root, path)) throw new("An external or non-database path was allowed.");
            var files = LocalPreview.CompanyFiles(root);
            if (files.Count != 1 || files[0] != demo) throw new("Preview offered more than its shipped demo.");
            // Confirms the checks left the file outside Companies unchanged.
            if (File.ReadAllText(foreign) != "existing company fixture") throw new("External fixture was changed.");
        });
    }
}
