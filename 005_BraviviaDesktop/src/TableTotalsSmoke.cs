/*
 * Runs a smoke test of the totals footer that TableTotals wraps around a data grid. It builds a
 * small table of amounts in minor units, shows it in an off-screen right-to-left window, and runs
 * five named checks through the caller's Check callback. Each check changes the grid by sorting,
 * filtering, editing raw values, swapping the source, resizing, scrolling, hiding columns or
 * unloading. It then calls Pump so bindings and layout settle before footer text is read by
 * automation id. The window, grid and footer are shared across checks, and the global Ui currency
 * and rate are saved first and restored in the finally block.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Bravivia.Desktop;

internal static class TableTotalsSmoke
{
    /// <summary>
    /// Yields the root and then every descendant depth-first, each parent before its children, by
    /// recursing into each child. The walk is lazy, so callers using First stop as soon as they
    /// find a match.
    /// </summary>
    static IEnumerable<DependencyObject> Children(DependencyObject root)
    {
        yield return root;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            foreach (var child in Children(VisualTreeHelper.GetChild(root, index))) yield return child;
    }

    /// <summary>
    /// First throws when no descendant matches, and that exception fails the enclosing check.
    /// </summary>
    static T Find<T>(DependencyObject root, string id) where T : DependencyObject =>
        Children(root).OfType<T>().First(child => AutomationProperties.GetAutomationId(child) == id);

    /// <summary>
    /// Waits until the dispatcher has drained work above ApplicationIdle, forces a layout pass,
    /// then waits again. This makes collection-view refreshes and the layout they trigger visible
    /// before assertions read the tree.
    /// </summary>
    static void Pump(Window window)
    {
        window.Dispatcher.Invoke(static () => { }, DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
        window.Dispatcher.Invoke(static () => { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Footer cells are found by automation id, which is the prefix followed by the column's name.
    /// </summary>
    static string Total(DependencyObject root, string column) =>
        Find<TextBlock>(root, "TableTotal_" + column).Text;

    /// <summary>
    /// Money values are whole minor units, so 1234 shows as 12.34. With profit, the three rows sum
    /// to 9900 total, 5950 cost and 3950 profit. Without profit, the profit column and the third
    /// row are left out, so the row values line up with the shorter column list.
    /// </summary>
    static DataTable Source(bool profit = true)
    {
        var table = new DataTable();
        table.Columns.Add("الرقم", typeof(long));
        table.Columns.Add("الجهة", typeof(string));
        table.Columns.Add("الإجمالي", typeof(long));
        table.Columns.Add("التكلفة", typeof(long));
        if (profit) table.Columns.Add("مجمل الربح", typeof(long));
        table.Columns.Add("سعر الوحدة", typeof(long));
        if (profit)
        {
            table.Rows.Add(1, "ألف", 1234L, 1000L, 234L, 100L);
            table.Rows.Add(2, "باء", 8766L, 5000L, 3766L, 100L);
            table.Rows.Add(3, "ألف", -100L, -50L, -50L, 100L);
        }
        else
        {
            table.Rows.Add(1, "ألف", 1234L, 1000L, 100L);
            table.Rows.Add(2, "باء", 8766L, 5000L, 100L);
        }
        return table;
    }

    /// <summary>
    /// The unit-price column is passed here as money, yet the column list given to TableTotals.Wrap
    /// in Run leaves it out.
    /// </summary>
    static DataTable Display(DataTable source) =>
        Ui.Display(source, "USD", "الإجمالي", "التكلفة", "مجمل الربح", "سعر الوحدة");

    /// <summary>
    /// Clicks a column header through UI Automation. A peer is created for the header row, then a
    /// header item peer for the column whose SortMemberPath matches, and Invoke on it acts like a
    /// user click. Single throws if zero or several columns match.
    /// </summary>
    static void Sort(DataGrid grid, string column)
    {
        var headers = (DataGridColumnHeadersPresenterAutomationPeer)UIElementAutomationPeer.CreatePeerForElement(
            Children(grid).OfType<DataGridColumnHeadersPresenter>().First())!;
        var target = grid.Columns.Single(item => item.SortMemberPath == column);
        ((IInvokeProvider)new DataGridColumnHeaderItemAutomationPeer(target.Header, target, headers)).Invoke();
    }

    /// <summary>
    /// Fails when a visible footer cell is more than one pixel off its header's left edge or width
    /// in window coordinates. It also fails when the footer border passes the window's left, right
    /// or bottom edge. The automation id without its prefix must equal exactly one header's
    /// SortMemberPath.
    /// </summary>
    static void Alignment(Window window, DataGrid grid)
    {
        var cells = Children(window).OfType<TextBlock>()
            .Where(text => AutomationProperties.GetAutomationId(text).StartsWith("TableTotal_", StringComparison.Ordinal) && text.IsVisible)
            .ToArray();
        foreach (var cell in cells)
        {
            var name = AutomationProperties.GetAutomationId(cell)["TableTotal_".Length..];
            var header = Children(grid).OfType<DataGridColumnHeader>().Single(item => item.Column?.SortMemberPath == name);
            var headerBounds = header.TransformToAncestor(window).TransformBounds(new Rect(header.RenderSize));
            var cellBounds = cell.TransformToAncestor(window).TransformBounds(new Rect(cell.RenderSize));
            if (Math.Abs(headerBounds.Left - cellBounds.Left) > 1 || Math.Abs(headerBounds.Width - cellBounds.Width) > 1)
                throw new Exception($"Footer is not aligned with column {name}: {headerBounds} / {cellBounds}");
        }
        var footer = Find<Border>(window, "TableTotalsFooter");
        var footerBounds = footer.TransformToAncestor(window).TransformBounds(new Rect(footer.RenderSize));
        if (footerBounds.Bottom > window.ActualHeight || footerBounds.Left < 0 || footerBounds.Right > window.ActualWidth)
            throw new Exception("Summary is clipped by the window");
    }

    /// <summary>
    /// Draws the window at 96 DPI into a bitmap of its actual size and writes it to folder as
    /// name.png, replacing any existing file.
    /// </summary>
    static void Render(Window window, string folder, string name)
    {
        Pump(window);
        var bitmap = new RenderTargetBitmap(
            (int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(folder, name + ".png"));
        encoder.Save(stream);
    }

    internal static void Run(Action<string, Action> Check, string folder)
    {
        // Saved so the finally block can put the process-wide settings back.
        var currency = Ui.DisplayCurrency;
        var rate = Ui.DollarRate;
        Ui.DisplayCurrency = "USD";
        Ui.DollarRate = 89500m;
        var data = Display(Source(true));
        var grid = Ui.Grid(data);
        var totals = TableTotals.Wrap(grid, "USD", new[] { "الإجمالي", "التكلفة", "مجمل الربح" });
        // Placed far off-screen and kept out of the taskbar so it lays out and renders unseen;
        // right-to-left is the layout that Alignment measures.
        var window = new Window
        {
            Content = totals,
            Width = 1000,
            Height = 480,
            FlowDirection = FlowDirection.RightToLeft,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -20000,
            Top = -20000,
            ShowInTaskbar = false,
        };
        window.Show();
        Pump(window);
        try
        {
            Check("Financial footer sums original minor units and follows filtered rows, sorting and typed value edits without fake invoices", () =>
            {
                // Trace: 1234+8766-100 = 9900 gives 99.00; 1000+5000-50 = 5950 gives 59.50;
                // 234+3766-50 = 3950 gives 39.50. The negative third row must reduce each sum.
                if (Total(window, "الإجمالي") != "99.00 $" || Total(window, "التكلفة") != "59.50 $" || Total(window, "مجمل الربح") != "39.50 $")
                    throw new Exception("Wrong initial totals");
                // The unit-price column is not in the Wrap list, so no footer cell may carry its
                // id.
                if (grid.Items.Count != 3 || Children(totals).OfType<TextBlock>().Any(text => AutomationProperties.GetAutomationId(text) == "TableTotal_سعر الوحدة"))
                    throw new Exception("Footer changed data rows or added nonadditive unit prices");
                // Sorting twice by the same header toggles the direction; the same row object must
                // stay selected and the total must stay 99.00.
                grid.SelectedIndex = 0;
                var selected = grid.SelectedItem;
                Sort(grid, "الإجمالي");
                Pump(window);
                Sort(grid, "الإجمالي");
                Pump(window);
                if (grid.Items.Count != 3 || selected != grid.SelectedItem || Total(window, "الإجمالي") != "99.00 $")
                    throw new Exception("Sorting changed totals or selection");
                // Keeps rows 1 and 3. The total becomes 1234-100 = 1134, shown as 11.34, and
                // profit becomes 234-50 = 184, shown as 1.84.
                TableSearch.Apply(grid, data.DefaultView, "[الجهة] = 'ألف'");
                Pump(window);
                if (Total(window, "الإجمالي") != "11.34 $" || Total(window, "مجمل الربح") != "1.84 $")
                    throw new Exception("Totals ignore current filter");
                // The display cell now holds non-numeric text while the raw column gets 2234. The
                // expected 2234-100 = 2134, shown as 21.34, shows that the sum comes from the raw
                // column and follows the edit under the current filter.
                data.Rows[0]["الإجمالي"] = "formatted text deliberately replaced";
                data.Rows[0][TableSorting.MoneySource(data, "الإجمالي")] = 2234L;
                Pump(window);
                if (Total(window, "الإجمالي") != "21.34 $")
                    throw new Exception("Totals parsed text or ignored raw value edits");
                // A filter that matches nothing must give 0.00, not a blank; the empty filter
                // afterwards brings back all three rows.
                data.DefaultView.RowFilter = "1 = 0";
                Pump(window);
                if (Total(window, "الإجمالي") != "0.00 $" || Total(window, "مجمل الربح") != "0.00 $")
                    throw new Exception("Empty results did not reset to zero");
                data.DefaultView.RowFilter = "";
                Pump(window);
            });
            Check("Footer uses full precision before currency conversion and handles sums larger than Int64", () =>
            {
                var table = Source(true);
                table.Rows.Clear();
                // Two long.MaxValue rows sum to 18446744073709551614 minor units, beyond Int64, so
                // the footer must accumulate in a wider type to print 184,467,440,737,095,516.14.
                table.Rows.Add(1, "ألف", long.MaxValue, 0, 0, 0);
                table.Rows.Add(2, "باء", long.MaxValue, 0, 0, 0);
                grid.ItemsSource = Display(table).DefaultView;
                Pump(window);
                if (Total(window, "الإجمالي") != "184,467,440,737,095,516.14 $")
                    throw new Exception("Aggregate overflowed or rounded minor units");
                // At rate 3, each 20-minor-unit row is 0.20 USD, or 0.6 LBP, which alone rounds to
                // 1. Summing raw amounts first gives 0.40 × 3 = 1.2, which rounds to 1, while
                // adding the rounded cells would give 2.
                Ui.DisplayCurrency = "LBP";
                Ui.DollarRate = 3m;
                table.Rows.Clear();
                table.Rows.Add(1, "ألف", 20, 0, 0, 0);
                table.Rows.Add(2, "باء", 20, 0, 0, 0);
                grid.ItemsSource = Display(table).DefaultView;
                Pump(window);
                if (Total(window, "الإجمالي") != "1 LBP")
                    throw new Exception("Footer summed two rounded 1 LBP cells instead of original 1.2 LBP total");
                Ui.DisplayCurrency = "USD";
                Ui.DollarRate = 89500m;
            });
            Check("Missing private fields stay omitted and unknown profits are distinguishable from zero", () =>
            {
                var table = Source(true);
                // With every profit null, the footer must show a dash rather than 0.00.
                foreach (DataRow row in table.Rows) row["مجمل الربح"] = DBNull.Value;
                var shown = Display(table);
                grid.ItemsSource = shown.DefaultView;
                Pump(window);
                if (Total(window, "مجمل الربح") != "—")
                    throw new Exception("Unknown historical profits were fabricated as zero");
                // Only row 1 gets a raw profit, so the footer must show the partial 2.34 with an
                // asterisk and a tooltip containing the given word.
                shown.Rows[0][TableSorting.MoneySource(shown, "مجمل الربح")] = 234L;
                Pump(window);
                if (Total(window, "مجمل الربح") != "2.34 $ *" || !Find<TextBlock>(window, "TableTotal_مجمل الربح").ToolTip.ToString()!.Contains("المعروفة", StringComparison.Ordinal))
                    throw new Exception("Partially known profit is not marked visibly");
                // A source without a profit column must leave no profit cell, even though profit
                // is still in the Wrap list.
                grid.ItemsSource = Display(Source(false)).DefaultView;
                Pump(window);
                if (Children(window).OfType<TextBlock>().Any(text => AutomationProperties.GetAutomationId(text) == "TableTotal_مجمل الربح"))
                    throw new Exception("Unavailable profit was exposed");
                // A list naming only an absent column leaves nothing to sum, so the whole footer
                // border must collapse. The next lines restore the original list and data for the
                // following checks.
                totals.SetColumns(new[] { "غير موجود" });
                Pump(window);
                if (Find<Border>(window, "TableTotalsFooter").Visibility != Visibility.Collapsed)
                    throw new Exception("An empty amount policy still shows a footer");
                totals.SetColumns(new[] { "الإجمالي", "التكلفة", "مجمل الربح" });
                grid.ItemsSource = Display(Source(true)).DefaultView;
                Pump(window);
            });
            Check("RTL footer remains under resized, reordered and horizontally scrolled columns on a 640 pixel window", () =>
            {
                // Columns 180 pixels wide in a 640-pixel window force horizontal overflow, which
                // the ScrollableWidth test confirms before scrolling is tried.
                window.Width = 640;
                foreach (var column in grid.Columns.Where(column => column.Visibility == Visibility.Visible))
                    column.Width = 180;
                Pump(window);
                Alignment(window, grid);
                var viewer = Children(grid).OfType<ScrollViewer>().First();
                if (viewer.ScrollableWidth <= 0)
                    throw new Exception("Test did not create horizontal overflow");
                var footer = Find<Border>(window, "TableTotalsFooter");
                // The footer's vertical position is recorded so that scrolling the rows can later
                // be shown not to move it.
                var top = footer.TranslatePoint(new Point(), window).Y;
                viewer.ScrollToHorizontalOffset(viewer.ScrollableWidth / 2);
                Pump(window);
                Alignment(window, grid);
                // Moving the total column and widening the cost column change both order and
                // width, and the footer must follow both.
                grid.Columns.Single(column => column.SortMemberPath == "الإجمالي").DisplayIndex = 2;
                grid.Columns.Single(column => column.SortMemberPath == "التكلفة").Width = 210;
                Pump(window);
                Alignment(window, grid);
                viewer.ScrollToBottom();
                Pump(window);
                if (Math.Abs(footer.TranslatePoint(new Point(), window).Y - top) > 1)
                    throw new Exception("Footer moves with data scrolling");
                // Hiding the cost column must drop its footer cell, and showing it again must
                // bring back the same 59.50 total.
                var cost = grid.Columns.Single(column => column.SortMemberPath == "التكلفة");
                cost.Visibility = Visibility.Collapsed;
                Pump(window);
                if (Children(window).OfType<TextBlock>().Any(text => AutomationProperties.GetAutomationId(text) == "TableTotal_التكلفة"))
                    throw new Exception("Hidden cost column leaked in footer");
                cost.Visibility = Visibility.Visible;
                Pump(window);
                if (Total(window, "التكلفة") != "59.50 $")
                    throw new Exception("Shown column did not return");
                Render(window, folder, "83-financial-totals-640");
                // Star widths at 1100 pixels let the columns share the wider window, so the second
                // snapshot is taken with no horizontal offset.
                window.Width = 1100;
                foreach (var column in grid.Columns)
                    column.Width = new DataGridLength(1, DataGridLengthUnitType.Star);
                viewer.ScrollToHorizontalOffset(0);
                Pump(window);
                Alignment(window, grid);
                Render(window, folder, "83-financial-totals-1100");
            });
            Check("Footer reconnects after unload and source replacement without keeping the previous table subscription", () =>
            {
                // The old view is kept so that changing its filter after replacement shows whether
                // the footer still listens to it.
                var previous = (DataView)grid.ItemsSource;
                // Removing the content unloads the footer; while it is detached, the old view is
                // filtered empty and a new source is bound.
                window.Content = null;
                Pump(window);
                previous.RowFilter = "1 = 0";
                var table = Display(Source(true));
                // Dropping the third row (-100) leaves 1234+8766 = 10000, shown as 100.00.
                table.Rows.RemoveAt(2);
                grid.ItemsSource = table.DefaultView;
                window.Content = totals;
                Pump(window);
                if (Total(window, "الإجمالي") != "100.00 $")
                    throw new Exception("Reloaded footer did not bind replacement data");
                // Clearing the old view's filter must leave the total unchanged, because only the
                // new table may drive it.
                previous.RowFilter = "";
                Pump(window);
                if (Total(window, "الإجمالي") != "100.00 $")
                    throw new Exception("Old source still controls totals");
                // Removing the first row leaves 8766, shown as 87.66, and one grid item.
                table.Rows.RemoveAt(0);
                Pump(window);
                if (Total(window, "الإجمالي") != "87.66 $" || grid.Items.Count != 1)
                    throw new Exception("Deleting a row did not update totals");
            });
        }
        finally
        {
            // Runs even after a failed check, so the window closes and the global currency and
            // rate go back to their saved values.
            window.Close();
            Ui.DisplayCurrency = currency;
            Ui.DollarRate = rate;
        }
    }
}
