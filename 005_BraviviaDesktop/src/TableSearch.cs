using System.Data;
using System.Windows.Controls;
using System.Windows.Data;

namespace Bravivia.Desktop;

internal static class TableSearch
{
    // Escapes the pattern metacharacters of a DataView filter literal:
    // [brackets] are character classes and % * are wildcards, so a typed % would
    // otherwise match every row. Each metacharacter is bracketed on its own.
    internal static string Contains(string term, params string[] columns)
    {
        term = term.Trim();
        // A blank term returns an empty filter, which a DataView reads as no filter at all.
        if (term.Length == 0) return "";
        var literal = string.Concat(term.Select(c => c switch
        { '\'' => "''", '[' => "[[]", ']' => "[]]", '%' => "[%]", '*' => "[*]", _ => c.ToString() }));
        // Column names are bracketed with backslash and ] escaped. Example: term a%b on Name gives
        // ([Name] LIKE '%a[%]b%').
        return "(" + string.Join(" OR ", columns.Select(c =>
            $"[{c.Replace("\\", "\\\\").Replace("]", "\\]")}] LIKE '%{literal}%'")) + ")";
    }

    // Preserves the current row while changing DataView.RowFilter, falling back
    // to the first visible row when the old one is filtered out.
    internal static void Apply(DataGrid grid, DataView view, string filter)
    {
        // Unchanged filters return early, keeping the selection and avoiding a refresh.
        if (view.RowFilter == filter) return;
        var selected = (grid.SelectedItem as DataRowView)?.Row;
        // Deferring refresh makes the grid rebuild once after the filter change.
        using (CollectionViewSource.GetDefaultView(view).DeferRefresh())
        view.RowFilter = filter;
        // Rows are matched by DataRow, since the DataRowView wrappers can differ after
        // refiltering; with no rows left the selection is null.
        grid.SelectedItem = view.Cast<DataRowView>().FirstOrDefault(r => r.Row == selected) ?? view.Cast<DataRowView>().FirstOrDefault();
    }
}
