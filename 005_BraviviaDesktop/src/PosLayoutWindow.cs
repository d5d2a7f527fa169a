/*
 * Lets the user set which product categories and products appear on the point-of-sale screen, and
 * in what order. Each change is saved to the store as soon as it is made. The constructor merges
 * the store's saved layout with the current product list into two DataTables, and each table is
 * shown in a grid sorted by its Order column. An edit to Order or Visible marks the window dirty
 * and queues one background call to ApplyPending, which commits grid edits, writes the whole
 * layout and then runs the applied callback. Closing the window or pressing the done button saves
 * anything still pending, while the undo button writes back the layout loaded at opening.
 */
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using Bravivia.Core;
using Binding = System.Windows.Data.Binding;
using BindingMode = System.Windows.Data.BindingMode;
using UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger;

namespace Bravivia.Desktop;

internal sealed class PosLayoutWindow : Window
{
    private readonly Store _store;
    /// <summary>
    /// Layout as loaded when the window opened; Undo saves it back unchanged.
    /// </summary>
    private readonly PosLayout _original;
    /// <summary>
    /// Optional callback run after each successful save or undo; if it throws, the error is logged
    /// and the call is retried on the next apply.
    /// </summary>
    private readonly Action _applied;
    private readonly DataGrid _categoryGrid;
    private readonly DataGrid _productGrid;
    private readonly DataTable _categories = new();
    private readonly DataTable _products = new();
    private readonly TextBlock _status = Ui.Text("التغييرات تُحفظ وتُطبق تلقائيًا", 12);
    /// <summary>
    /// Queued background save, kept so that further changes reuse it and so that a direct save,
    /// undo or close can abort it.
    /// </summary>
    private DispatcherOperation? _pending;
    /// <summary>
    /// Set by any Order or Visible change and cleared only after SavePosLayout succeeds.
    /// </summary>
    private bool _dirty;
    /// <summary>
    /// Blocks re-entry into ApplyPending while it commits grid edits, which can raise ColumnChanged
    /// again.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Set by Undo so the Closing handler does not save the edited layout over the restored one.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// The save worked but the applied callback threw; the next ApplyPending with nothing dirty
    /// retries only the callback.
    /// </summary>
    private bool _refreshPending;

    internal PosLayoutWindow(Window owner, Store store, Action? applied = null)
    {
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Owner = owner;
        _store = store; _applied = applied;
        Title = L.T("ترتيب وعرض أصناف نقطة البيع");
        Width = 900; Height = 680; MinWidth = 580; MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        PosLayout layout = store.GetPosLayout();
        _original = layout;
        IReadOnlyList<Product> products = store.Products();
        // Saved entries keyed by category name and product id; anything missing from them is
        // treated as new.
        Dictionary<string, PosCategory> savedCategories = layout.Categories.ToDictionary(c => c.Name, c => c);
        Dictionary<long, PosProduct> savedProducts = layout.Products.ToDictionary(p => p.Id, p => p);
        foreach (DataTable t in new[] { _categories, _products })
        {
            t.Columns.Add("Order", typeof(int));
            t.Columns.Add("Name");
            t.Columns.Add("Visible", typeof(bool));
        }
        _products.Columns.Add("Id", typeof(long));
        _products.Columns.Add("Category");
        // Saved categories keep their saved order and new ones sort last by name. Example: saved
        // Drinks at 0 and Food at 1 plus a new Bakery gives Drinks, Food, Bakery.
        foreach (string category in products.Select(p => p.Category).Distinct().OrderBy(c => savedCategories.TryGetValue(c, out PosCategory? saved) ? saved.Order : int.MaxValue).ThenBy(c => c, StringComparer.CurrentCulture).ToList())
        {
            // Order is the row index, so saved orders with gaps are renumbered 0, 1, 2 and so on;
            // a category with no saved entry starts visible.
            _categories.Rows.Add(_categories.Rows.Count, category, !savedCategories.TryGetValue(category, out PosCategory? saved) || saved.Visible);
        }
        // Products use the same rule, with id as the last tie-break so products that share a name
        // keep a stable order.
        foreach (Product product in products.OrderBy(p => savedProducts.TryGetValue(p.Id, out PosProduct? saved) ? saved.Order : int.MaxValue).ThenBy(p => p.Name, StringComparer.CurrentCulture).ThenBy(p => p.Id))
            _products.Rows.Add(_products.Rows.Count, product.Name, savedProducts.TryGetValue(product.Id, out PosProduct? saved) ? saved.Visible : product.Kind != "raw", product.Id, product.Category);
        DockPanel root = new() { Margin = new Thickness(14) };
        TextBlock heading = Ui.Text("رتّب التصنيفات والأصناف، واختر ما يظهر في نقطة البيع.", 19, bold: true);
        DockPanel.SetDock(heading, Dock.Top);
        root.Children.Add(heading);
        TextBlock note = Ui.Text("الإخفاء يخص نقطة البيع والبحث بالباركود فيها فقط. تبقى الأصناف متاحة للمشتريات والتقارير. إخفاء تصنيف يخفي جميع أصنافه.", 12);
        // Short windows drop the note and narrow windows shrink the heading; the tooltip set below
        // keeps the note text reachable.
        SizeChanged += (_, _) => { note.Visibility = ActualHeight < 600 ? Visibility.Collapsed : Visibility.Visible; heading.FontSize = ActualWidth < 700 ? 16 : 19; };
        DockPanel.SetDock(note, Dock.Bottom);
        root.Children.Add(note);

        TabControl tabs = new();
        _categoryGrid = List(_categories, "PosCategoryLayout");
        _productGrid = List(_products, "PosProductLayout");
        _status.MaxWidth = 260;
        _status.VerticalAlignment = VerticalAlignment.Center;
        AutomationProperties.SetAutomationId(_status, "PosLayoutSaveStatus");
        // Done closes the window only when ApplyPending succeeds; otherwise the window stays open
        // and the error shows in the status text.
        WrapPanel actions = Ui.Row(Ui.Button("تم", () => { if (ApplyPending()) DialogResult = true; }, toolId: "SavePosLayout"), Ui.Button("تراجع عن التغييرات", Undo, secondary: true, toolId: "UndoPosLayout"), _status);
        DockPanel.SetDock(actions, Dock.Bottom);
        root.Children.Add(actions);
        tabs.Items.Add(new TabItem { Header = L.T("التصنيفات"), Content = Panel(_categories, _categoryGrid, "Category") });
        tabs.Items.Add(new TabItem { Header = L.T("الأصناف"), Content = Panel(_products, _productGrid, "Product") });
        root.Children.Add(tabs);
        Content = root;
        KeyboardActions.DialogKeys(this);

        heading.ToolTip = note.Text;
        foreach (DataTable table in new[] { _categories, _products }) table.ColumnChanged += Changed;
        // Every close path except Undo saves first, and the window stays open if that save fails.
        Closing += (_, e) => { if (!_allowClose && !ApplyPending()) e.Cancel = true; };
        // Stops a queued save from running after the window is gone and unhooks the table
        // handlers.
        Closed += (_, _) => { _pending?.Abort(); foreach (DataTable t in new[] { _categories, _products }) t.ColumnChanged -= Changed; };
    }

    /// <summary>The layout is the company file's own, so an edit affects the views of that store.</summary>
    internal bool Affects(Store store) => ReferenceEquals(store, _store);

    private void Changed(object? sender, DataColumnChangeEventArgs e)
    {
        // Name edits are ignored because only order and visibility belong to the layout.
        if (e.Column?.ColumnName is not ("Order" or "Visible")) return;
        _dirty = true;
        _status.Text = "جارٍ حفظ التغييرات…";
        // During a save the change is only flagged; the running save reads the tables after its
        // commits.
        if (_saving) return;
        // A burst of changes, such as every Order write made by Sort, collapses into one queued
        // save.
        if (_pending?.Status is DispatcherOperationStatus.Pending) return;
        // Background priority lets the current edit and the view's re-sorting finish before the
        // save runs.
        _pending = Dispatcher.BeginInvoke(new Action(() => { _pending = null; ApplyPending(); }), DispatcherPriority.Background);
    }

    private bool ApplyPending()
    {
        // A call that arrives during a save, from a queued save or from Closing, reports success
        // without saving twice.
        if (_saving) return true;
        _pending?.Abort();
        _pending = null;
        try
        {
            _saving = true;
            foreach (DataGrid grid in new[] { _categoryGrid, _productGrid })
            {
                // Uncommitted cell or row edits would stay outside the DataTable; if either grid
                // refuses to commit, the save fails and asks the user to finish the row.
                if (!grid.CommitEdit(DataGridEditingUnit.Cell, true) || !grid.CommitEdit(DataGridEditingUnit.Row, true)) throw new BusinessException("أكمل تعديل السطر أولًا.");
            }
            if (!_dirty)
            {
                // Nothing new to save, but a callback that failed earlier gets another try.
                if (_refreshPending) NotifyApplied();
                return true;
            }
            // Reads Rows rather than the filtered view, so rows hidden by the search or category
            // filter are saved as well.
            PosLayout layout = new(_categories.Rows.Cast<DataRow>().Select(r => new PosCategory((string)r["Name"], (int)r["Order"], (bool)r["Visible"])).ToList(), _products.Rows.Cast<DataRow>().Select(r => new PosProduct((long)r["Id"], (int)r["Order"], (bool)r["Visible"])).ToList());
            _store.SavePosLayout(layout);
            _dirty = false;
            _status.Text = "تم الحفظ والتطبيق تلقائيًا";
            _status.ToolTip = null;
        }
        catch (Exception ex)
        {
            _status.Text = "لم تُحفظ التغييرات. اضغط «تم» لإعادة المحاولة.";
            _status.ToolTip = ex.Message;
            return false;
        }
        finally { _saving = false; }
        // Runs outside the try, so a failing callback does not report the save as failed.
        NotifyApplied();
        return true;
    }

    private void NotifyApplied()
    {
        try
        {
            _applied?.Invoke();
            _refreshPending = false;
        }
        catch (Exception ex)
        {
            App.Log(ex);
            _refreshPending = true;
            _status.Text = "تم الحفظ. اضغط «تم» لإعادة تحديث العرض.";
            _status.ToolTip = ex.Message;
        }
    }

    private void Undo()
    {
        _pending?.Abort(); _pending = null;
        try
        {
            // Writes back the layout loaded at opening, replacing everything saved since then.
            _store.SavePosLayout(_original);
            // _allowClose is set before DialogResult closes the window, so Closing skips
            // ApplyPending.
            _dirty = false; _allowClose = true; NotifyApplied(); DialogResult = false;
        }
        catch (Exception ex)
        {
            // On failure the window stays open and the edits remain.
            _status.Text = "تعذر التراجع. حاول مرة أخرى.";
            _status.ToolTip = ex.Message;
        }
    }

    private static DataGrid List(DataTable table, string id)
    {
        DataGrid grid = Ui.Grid(table);
        grid.AutoGenerateColumns = false;
        grid.IsReadOnly = false;
        grid.CanUserSortColumns = false;
        grid.CanUserAddRows = false;
        grid.Columns.Clear();
        // The PropertyChanged trigger writes a tick to the row at once, raising ColumnChanged
        // without leaving the cell.
        DataGridCheckBoxColumn visible = new() { Header = L.T("يظهر"), Binding = new Binding("Visible") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }, Width = 70 };
        CheckBoxAppearance.Apply(visible);
        grid.Columns.Add(visible);
        grid.Columns.Add(new DataGridTextColumn { Header = L.T("الاسم"), Binding = new Binding("Name"), IsReadOnly = true, Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // The view is sorted by Order and user sorting is off, so rows are shown in saved order
        // and a changed Order value moves its row at once.
        table.DefaultView.Sort = "Order ASC";
        AutomationProperties.SetAutomationId(grid, id);
        PosRowDrag.Attach(grid);
        return grid;
    }

    private static FrameworkElement Panel(DataTable table, DataGrid grid, string prefix)
    {
        DockPanel panel = new();
        TextBox search = new() { ToolTip = L.T("بحث بالاسم") };
        AutomationProperties.SetAutomationId(search, "PosLayout" + prefix + "Search");
        AutomationProperties.SetName(search, "بحث بالاسم");
        StackPanel filters = new();
        Grid filterRow = new();
        filterRow.ColumnDefinitions.Add(new ColumnDefinition());
        filterRow.Children.Add(search);
        filters.Children.Add(filterRow);
        ComboBox? category = null;
        // Only the product table has a Category column, so only the products tab gets a category
        // filter.
        if (table.Columns.Contains("Category"))
        {
            // The first choice, with value *, clears the category filter; an empty category name
            // gets its own label.
            Choice[] choices = [new Choice("*", "جميع التصنيفات"), .. table.Rows.Cast<DataRow>().Select(r => (string)r["Category"]).Distinct().Order(StringComparer.CurrentCulture).Select(c => new Choice(c, c.Length == 0 ? "بدون تصنيف" : c))];
            category = new ComboBox { ItemsSource = choices, DisplayMemberPath = "Label", SelectedValuePath = "Value", SelectedIndex = 0 };
            AutomationProperties.SetAutomationId(category, "PosLayoutProductCategory");
            filterRow.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(category, 1);
            filterRow.Children.Add(category);
        }
        search.TextChanged += (_, _) => Apply();
        if (category is not null) category.SelectionChanged += (_, _) => Apply();
        TextBlock hint = Ui.Text("اسحب الاسم إلى موضعه الجديد، أو استخدم الأسهم. تُطبق التغييرات مباشرةً.", 12);
        hint.Margin = new Thickness(4, 2, 4, 4);
        filters.Children.Add(hint);
        filters.Children.Add(Ui.Row(Ui.Button("↑ للأعلى", () => Move(-1), secondary: true, toolId: "Move" + prefix + "Up"), Ui.Button("↓ للأسفل", () => Move(1), secondary: true, toolId: "Move" + prefix + "Down"), Ui.Button("ترتيب أبجدي", Sort, secondary: true, toolId: "Sort" + prefix + "Name"), Ui.Button("إظهار الكل", ShowAll, secondary: true)));
        DockPanel.SetDock(filters, Dock.Top);
        panel.Children.Add(filters);
        panel.Children.Add(grid);
        // Selecting the first row on load lets the move buttons work without clicking a row first.
        grid.Loaded += (_, _) => { if (grid.SelectedItem is null && grid.Items.Count > 0) grid.SelectedIndex = 0; };
        return panel;

        void Apply()
        {
            string filter = TableSearch.Contains(search.Text, "Name");
            // Single quotes are doubled for the RowFilter syntax; O'Neil becomes [Category] =
            // 'O''Neil'. An empty part is left out of the AND.
            string categoryFilter = (category?.SelectedItem as Choice)?.Value is { } c && c != "*" ? "[Category] = '" + c.Replace("'", "''") + "'" : "";
            TableSearch.Apply(grid, table.DefaultView, string.Join(" AND ", new[] { filter, categoryFilter }.Where(s => s.Length > 0)));
        }

        // Swaps the Order value with the neighbouring row and keeps the moved row selected.
        void Move(int direction)
        {
            // Commits any open edit so the row being moved holds its current values.
            grid.CommitEdit(DataGridEditingUnit.Cell, true);
            grid.CommitEdit(DataGridEditingUnit.Row, true);
            if (grid.SelectedItem is not DataRowView current) return;
            // The index counts displayed rows, so under a filter the neighbour is the next visible
            // row, which may be several Order values away.
            int target = grid.SelectedIndex + direction;
            if (target < 0 || target >= grid.Items.Count) return;

            DataRow row = current.Row;
            DataRow neighbour = ((DataRowView)grid.Items[target]).Row;
            int order = (int)row["Order"];
            // Example: visible rows at Order 3 and 7, with 4 to 6 filtered out, moving down: the
            // selected row takes 7 and the other takes 3.
            row["Order"] = neighbour["Order"];
            neighbour["Order"] = order;
            // The sorted view has already moved the row, so it is found again by its DataRow
            // rather than by index.
            grid.SelectedItem = table.DefaultView.Cast<DataRowView>().Single(r => r.Row == row);
            grid.ScrollIntoView(grid.SelectedItem);
            grid.Focus();
        }

        // Copy the ascending order values onto the rows in name order.
        void Sort()
        {
            // Only rows in the current view take part, and hidden rows keep their places.
            List<DataRow> all = table.DefaultView.Cast<DataRowView>().Select(r => r.Row).ToList();
            int[] order = all.Select(r => (int)r["Order"]).Order().ToArray();
            List<DataRow> targets = all.OrderBy(r => (string)r["Name"], StringComparer.CurrentCulture).ToList();
            // Example: view rows B at 2, A at 5 and C at 9 give the slots 2, 5, 9, so A becomes 2,
            // B becomes 5 and C becomes 9.
            for (int i = 0; i < targets.Count; i++) targets[i]["Order"] = order[i];
        }

        void ShowAll()
        {
            // Shows only the rows that pass the current filter, working over a snapshot of the
            // view.
            foreach (DataRowView row in table.DefaultView.Cast<DataRowView>().ToList()) row["Visible"] = true;
        }
    }
}
