namespace Bravivia.Desktop;

internal static partial class Ui
{
    /// <summary>Shows the grid's rows whose text columns contain the search text.</summary>
    public static void Filter(DataGrid grid, string text)
    {
        if (grid.ItemsSource is DataView view)
            TableSearch.Apply(grid, view, TableSearch.Contains(text, VisibleColumns(view.Table!).Where(c => c.DataType == typeof(string)).Select(c => c.ColumnName).ToArray()));
    }

    /// <summary>Reports a failure as Try does: business errors as information, others logged first.</summary>
    public static void Error(Window owner, Exception ex)
    {
        if (ex is Bravivia.Core.BusinessException) { L.Message(ex.Message, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Information); return; }
        App.Log(ex);
        L.Message("تعذر إكمال العملية: " + ex.Message, "ميزان", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
