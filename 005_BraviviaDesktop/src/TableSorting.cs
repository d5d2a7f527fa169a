/*
 * Replaces a WPF DataGrid's built-in sorting with sort expressions on the bound DataView. Clicking
 * a header toggles between ascending and descending. A text column whose usable values all parse
 * as numbers, or all as dates, gets a hidden typed key column, which is then reused, so it sorts
 * by value. A hidden per-table sequence column breaks ties so that equal keys keep their original
 * row order.
 */
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Windows.Controls;

namespace Bravivia.Desktop;

static class TableSorting
{
    /// <summary>
    /// Marks helper columns so that Visible excludes them; only the boolean true counts.
    /// </summary>
    internal const string InternalColumn = "Bravivia.InternalColumn";
    const string SortColumn = "Bravivia.SortColumn";
    const string MoneyColumn = "Bravivia.MoneyColumn";
    const string SequenceColumn = "Bravivia.SequenceColumn";

    internal static bool Visible(DataColumn column) => !Equals(column.ExtendedProperties[InternalColumn], true);

    /// <summary>
    /// Copies values by row index, so source needs at least as many rows as target, in the same
    /// order. The display column then sorts by the key and reports it as its money source.
    /// </summary>
    internal static void AddMoneyKey(DataTable target, DataColumn display, DataTable source, string sourceName)
    {
        var key = AddInternal(target, typeof(long));
        for (var i = 0; i < target.Rows.Count; i++) target.Rows[i][key] = source.Rows[i][sourceName];
        display.ExtendedProperties[SortColumn] = key.ColumnName;
        display.ExtendedProperties[MoneyColumn] = key.ColumnName;
    }

    /// <summary>
    /// Returns the stored key if it still exists, otherwise the column itself when it is long, int
    /// or decimal, and null for anything else.
    /// </summary>
    internal static DataColumn? MoneySource(DataTable table, string name)
    {
        var display = table.Columns[name];
        if (display == null || !Visible(display)) return null;
        if (display.ExtendedProperties[MoneyColumn] is string key
            && table.Columns[key] is { } source) return source;
        return display.DataType == typeof(long) || display.DataType == typeof(int) || display.DataType == typeof(decimal)
            ? display : null;
    }

    static DataColumn AddInternal(DataTable table, Type type)
    {
        // Adds underscores until the name is unique, e.g. "__bravivia_sort_5" becomes
        // "__bravivia_sort_5_" when taken.
        var name = "__bravivia_sort_" + table.Columns.Count;
        while (table.Columns.Contains(name)) name += "_";
        var column = table.Columns.Add(name, type);
        column.ColumnMapping = MappingType.Hidden;
        column.ExtendedProperties[InternalColumn] = true;
        return column;
    }

    /// <summary>
    /// Returns the column name for the Sort expression. A key built earlier is reused, and
    /// non-string columns sort directly.
    /// </summary>
    static string Member(DataTable table, DataColumn column)
    {
        if (column.ExtendedProperties[SortColumn] is string member
            && table.Columns.Contains(member)) return member;
        if (column.DataType != typeof(string)) return column.ColumnName;
        var rows = table.Rows.Cast<DataRow>().Where(r =>
            r.RowState != DataRowState.Deleted && r[column] != DBNull.Value
            && !string.IsNullOrWhiteSpace((string)r[column]) && (string)r[column] != "—").ToArray();
        // When no values are usable, or the name contains one of these three substrings, the
        // column sorts as plain text.
        if (rows.Length == 0 || column.ColumnName.Contains("باركود") || column.ColumnName.Contains("رمز")
            || column.ColumnName.Contains("رقم")) return column.ColumnName;
        DataColumn? key = null;
        // Numbers are tried before dates, and every usable row must parse. Blank, dash and deleted
        // rows keep DBNull in the key.
        if (rows.All(r => Number((string)r[column], out _)))
        {
            key = AddInternal(table, typeof(decimal));
            foreach (var row in rows)
            {
                Number((string)row[column], out var value);
                row[key] = value;
            }
        }
        else if (rows.All(r => Date((string)r[column], out _)))
        {
            key = AddInternal(table, typeof(DateTime));
            foreach (var row in rows)
            {
                Date((string)row[column], out var value);
                row[key] = value;
            }
        }
        if (key == null) return column.ColumnName;
        column.ExtendedProperties[SortColumn] = key.ColumnName;
        return key.ColumnName;
    }

    static bool Number(string text, out decimal value)
    {
        // "USD 1,250.50" becomes "1,250.50", and NumberStyles.Number accepts the thousands
        // separator.
        text = text.Replace("LBP", "", StringComparison.Ordinal).Replace("USD", "", StringComparison.Ordinal)
            .Replace("$", "").Replace("%", "").Trim();
        return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Values in any other layout make the column sort as text.
    /// </summary>
    static bool Date(string text, out DateTime value) => DateTime.TryParseExact(text,
        new[] { "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy", "d/M/yyyy" },
        CultureInfo.InvariantCulture, DateTimeStyles.None, out value);

    /// <summary>
    /// Escapes backslash and closing bracket so that the name stays a single identifier in the
    /// DataView expression.
    /// </summary>
    static string Quote(string column) => "[" + column.Replace("\\", "\\\\").Replace("]", "\\]") + "]";

    internal static void Attach(DataGrid grid)
    {
        // State shared by both handlers for this grid.
        string? selectedColumn = null;
        ListSortDirection? direction = null;

        void Sort(DataView view, DataGridColumn column)
        {
            var table = view.Table!;
            var data = table.Columns[selectedColumn!];
            if (data == null) return;
            var member = Member(table, data);
            // Built once per table from row indexes. Rows added later leave it DBNull.
            if (table.ExtendedProperties[SequenceColumn] is not string sequence
                || !table.Columns.Contains(sequence))
            {
                var stableOrder = AddInternal(table, typeof(long));
                sequence = stableOrder.ColumnName;
                for (var i = 0; i < table.Rows.Count; i++)
                    if (table.Rows[i].RowState != DataRowState.Deleted) table.Rows[i][stableOrder] = i;
                table.ExtendedProperties[SequenceColumn] = sequence;
            }
            // Reordering can lose the selection, so it is restored afterwards by matching the
            // underlying DataRow.
            var selected = grid.SelectedItem is DataRowView r ? r.Row : null;
            view.Sort = Quote(member) + (direction == ListSortDirection.Descending ? " DESC" : " ASC")
                + ", " + Quote(sequence) + " ASC";
            foreach (var c in grid.Columns) c.SortDirection = null;
            column.SortDirection = direction;
            if (selected != null) grid.SelectedItem = view.Cast<DataRowView>().FirstOrDefault(r => r.Row == selected);
        }

        grid.Sorting += (_, e) =>
        {
            if ((grid.ItemsSource as DataView) is not { } view
                || !view.Table!.Columns.Contains(e.Column.SortMemberPath)) return;
            e.Handled = true;
            // Clicking the same column while it is ascending makes it descending; any other click
            // starts ascending.
            direction = selectedColumn == e.Column.SortMemberPath && direction == ListSortDirection.Ascending
                ? ListSortDirection.Descending : ListSortDirection.Ascending;
            selectedColumn = e.Column.SortMemberPath;
            Sort(view, e.Column);
        };
        // Regenerated columns lose their sort arrows, so the saved sort is reapplied, or forgotten
        // if its column is gone.
        grid.AutoGeneratedColumns += (_, _) =>
        {
            if (selectedColumn == null || direction == null
                || (grid.ItemsSource as DataView) is not { } view) return;
            var column = grid.Columns.FirstOrDefault(c => c.SortMemberPath == selectedColumn);
            if (column == null)
            {
                selectedColumn = null;
                direction = null;
            }
            else Sort(view, column);
        };
    }
}
