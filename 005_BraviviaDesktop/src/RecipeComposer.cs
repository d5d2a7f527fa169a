/*
 * Builds an editable recipe as a list of ingredient rows and returns it through Parts as
 * RecipePart values. A search box filters the ingredient combo by name and barcodes. Picking an
 * ingredient loads its units and resets the quantity to 1. Add, Enter, or Parts with a pending
 * edit then insert or replace that ingredient's row; Edit loads a row back into the editor and
 * Remove drops it. All handlers share the _setting and _pending flags, and after each list change
 * Estimate refreshes the cost line and Note the stock deduction.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Bravivia.Core;

namespace Bravivia.Desktop;

internal sealed class RecipeComposer : DockPanel
{
    /// <summary>
    /// Rows are records, so Add swaps in a new instance rather than changing one; at most one row
    /// exists per Id.
    /// </summary>
    private sealed record IngredientRow(long Id, string Name, string Unit, decimal Quantity) : IIdentifiedRow;

    private readonly Store _store;
    /// <summary>
    /// Keyed by product id and holding stocked products whether active or not, so rows for archived
    /// ingredients still resolve.
    /// </summary>
    private readonly Dictionary<long, Product> _products;
    private readonly ObservableCollection<IngredientRow> _rows = new();
    private readonly TextBox _search = new() { ToolTip = L.T("اسم المادة الخام أو الباركود") };
    private readonly ComboBox _ingredient = new(), _unit = new() { MinWidth = 120 };
    private readonly AmountBox _quantity = new() { Text = "1", MinWidth = 110 };
    private readonly DataGrid _grid;
    private readonly TextBlock _estimate = Ui.Text("", 14, true), _note = Ui.Text("", 12);
    private readonly Button _add;
    /// <summary>
    /// _setting is true while code rather than the user changes the controls, so handlers skip
    /// marking _pending; _pending means the editor holds an ingredient, unit or quantity not yet in
    /// _rows.
    /// </summary>
    private bool _setting, _pending;
    /// <summary>
    /// Unit last chosen in the editor; Note stays silent while it is empty.
    /// </summary>
    private string _selectedUnit = "";

    public RecipeComposer(Store store, IReadOnlyList<RecipePart>? existing = null)
    {
        _store = store;
        // Archived ingredients stay known so an existing recipe can still list them; only active
        // stock items and raw materials are offered, searchable by name and every barcode.
        _products = store.Products(activeOnly: false).Where(p => p.IsStocked).ToDictionary(p => p.Id);
        var barcodes = store.ProductBarcodeIndex();
        var catalog = _products.Values.Where(p => p.Active).ToList();
        var choices = catalog.Select(e => new Choice(e.Id.ToString(CultureInfo.InvariantCulture), e.Name)).ToList();
        // Search text per active product: its name followed by all its barcodes, so one substring
        // test covers both.
        var tokens = catalog.ToDictionary(e => e.Id, e => e.Name + " " + string.Join(" ", barcodes.GetValueOrDefault(e.Id) ?? []));
        var view = new ListCollectionView(choices);
        _ingredient.ItemsSource = view;
        // Preselects the first active product; with none, the constructor's last step disables
        // Add.
        _ingredient.SelectedIndex = choices.Count > 0 ? 0 : -1;
        AutomationProperties.SetAutomationId(_search, "RecipeSearch");
        AutomationProperties.SetAutomationId(_ingredient, "RecipeIngredient");
        AutomationProperties.SetAutomationId(_unit, "RecipeUnit");
        AutomationProperties.SetAutomationId(_quantity, "RecipeQuantity");
        var top = new StackPanel();
        top.Children.Add(Ui.Text("المواد الخام اللازمة لتحضير وحدة واحدة", 18, true));
        top.Children.Add(Ui.Text("ابحث عن المادة، اختر وحدتها، ثم أدخل الكمية. مثال: 18 غرامًا من البن وكوب واحد.", 12));
        top.Children.Add(_search);
        top.Children.Add(_ingredient);
        _add = Ui.Button("إضافة / تحديث المكون", Add, primary: true, id: "AddRecipeIngredient");
        var picks = new WrapPanel();
        static StackPanel Field(string label, Control control) => new() { Margin = new(0, 0, 8, 0), Children = { Ui.Text(label, 12), control } };
        picks.Children.Add(Field("الوحدة", _unit));
        picks.Children.Add(Field("الكمية لكل وحدة محضّرة", _quantity));
        _add.VerticalAlignment = VerticalAlignment.Bottom;
        picks.Children.Add(_add);
        top.Children.Add(picks);
        top.Children.Add(_note);
        DockPanel.SetDock(top, Dock.Top);
        Children.Add(top);

        var bottom = new StackPanel();
        bottom.Children.Add(_estimate);
        bottom.Children.Add(Ui.Row(Ui.Button("تعديل المكون", Edit, primary: true), Ui.Button("حذف المكون", Remove, primary: true)));
        DockPanel.SetDock(bottom, Dock.Bottom);
        Children.Add(bottom);

        // Columns are defined by hand and ItemsSource is replaced by _rows, so the grid shows the
        // observable rows, not the DataTable.
        _grid = Ui.Grid(new DataTable());
        _grid.AutoGenerateColumns = false;
        _grid.ItemsSource = _rows;
        AutomationProperties.SetAutomationId(_grid, "RecipeParts");
        _grid.Columns.Add(new DataGridTextColumn { Header = L.T("المكون"), Binding = new Binding(nameof(IngredientRow.Name)), Width = new DataGridLength(2, DataGridLengthUnitType.Star), MinWidth = 140 });
        _grid.Columns.Add(new DataGridTextColumn { Header = L.T("الوحدة"), Binding = new Binding(nameof(IngredientRow.Unit)), MinWidth = 75 });
        _grid.Columns.Add(new DataGridTextColumn { Header = L.T("الكمية"), Binding = new Binding(nameof(IngredientRow.Quantity)) { StringFormat = "#,##0.###" }, MinWidth = 85 });
        Children.Add(_grid);
        KeyboardActions.Configure(_grid, new RowAction("تعديل المكون", Edit, Key.F2), new RowAction("اختيار المكون", Edit, Key.Enter), new RowAction("حذف المكون", Remove, Key.Delete));
        KeyboardActions.OpenOnDoubleClick(_grid, Edit);

        _ingredient.SelectionChanged += (_, _) => SelectIngredient();
        // Only user-driven unit changes are recorded and marked pending; programmatic ones arrive
        // with _setting set and are ignored.
        _unit.SelectionChanged += (_, _) => { if (!_setting && _unit.SelectedItem is string unit) { _selectedUnit = unit; _pending = true; Note(); } };
        // Note runs even for programmatic changes, so the deduction text always follows the
        // quantity box.
        _quantity.TextChanged += (_, _) => { if (!_setting) _pending = true; Note(); };
        _search.TextChanged += (_, _) =>
        {
            _setting = true;
            try
            {
                var selected = _ingredient.SelectedItem;
                // Trimmed, case-insensitive substring match; an empty search matches every
                // product, and typing part of a barcode keeps only products whose barcode contains
                // it.
                view.Filter = item => item is Choice c && tokens[long.Parse(c.Value, CultureInfo.InvariantCulture)].Contains(_search.Text.Trim(), StringComparison.OrdinalIgnoreCase);
                view.Refresh();
                // Keeps the current choice if it still passes the filter, else takes the first
                // match, or null when nothing matches.
                _ingredient.SelectedItem = selected is not null && view.Contains(selected) ? selected : view.Cast<Choice>().FirstOrDefault();
                // Runs under _setting so a selection moved by filtering is not marked pending.
                SelectIngredient();
            }
            finally { _setting = false; }
            _note.Text = _ingredient.SelectedItem is null ? "لا توجد مادة مطابقة. أضف المادة الخام أولًا من الأصناف والمخزون." : "";
            // Add needs a selected ingredient, so it is disabled while the search matches nothing.
            _add.IsEnabled = _ingredient.SelectedItem is not null;
        };
        _quantity.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; Ui.Try(Add); } };

        // The initial unit load is programmatic, so it does not leave _pending set.
        _setting = true;
        try { SelectIngredient(); }
        finally { _setting = false; }
        foreach (var part in existing ?? [])
        {
            // Each existing part must name a stocked product or the indexer throws
            // KeyNotFoundException; a missing stored unit falls back to the product's own unit,
            // and inactive products get a suffix on their name.
            var p = _products[part.IngredientId];
            _rows.Add(new(part.IngredientId, p.Name + (p.Active ? "" : " (مؤرشف)"), part.Unit ?? p.Unit, part.Quantity));
        }
        Estimate();
        if (choices.Count == 0) { _note.Text = "أضف المواد الخام أولًا من الأصناف والمخزون، مثل البن والكوب."; _add.IsEnabled = false; }
    }

    internal void FocusSearch() { _search.Focus(); _search.SelectAll(); }
    internal IReadOnlyList<RecipePart> Parts(bool commitPending = true)
    {
        // A pending edit is committed first; a BusinessException from Add propagates and no list
        // is returned.
        if (commitPending && _pending) Add();
        return _rows.Select(r => new RecipePart(r.Id, r.Quantity, r.Unit)).ToList();
    }
    private long? Selected => _ingredient.SelectedItem is Choice c ? long.Parse(c.Value, CultureInfo.InvariantCulture) : null;

    /// <summary>
    /// Reloads units for the selection, defaults to the product's unit and resets quantity to 1.
    /// The caller's _setting is saved and restored, so only a call made while it was false, a user
    /// pick, marks the editor pending.
    /// </summary>
    private void SelectIngredient()
    {
        var setting = _setting;
        _setting = true;
        try
        {
            // No selection clears the unit list and unit, which makes Note return early.
            if (Selected is not { } id) { _unit.ItemsSource = null; _selectedUnit = ""; return; }
            _unit.ItemsSource = _store.Units(id).Select(u => u.Name).ToList();
            _unit.SelectedItem = _products[id].Unit;
            _selectedUnit = (string)_unit.SelectedItem;
            _quantity.Text = "1";
            _pending = !setting;
        }
        finally { _setting = setting; }
        Note();
    }

    private void Note()
    {
        // With nothing selected or no unit, the previous note text stays.
        if (Selected is not { } id || _selectedUnit.Length == 0) return;
        try
        {
            // The quantity is converted through BaseQuantity and divided by 1000 for display; a
            // bad quantity or unit throws BusinessException, and the catch shows the input hint
            // instead.
            var amount = (decimal)_store.BaseQuantity(id, Money.Parse(_quantity.Text), _selectedUnit) / 1000m;
            _note.Text = "يُخصم " + amount.ToString("#,##0.###", CultureInfo.InvariantCulture) + " " + _products[id].Unit +
                " من المخزون لكل وحدة مباعة." + (_pending ? " سيُضاف هذا المكون عند الحفظ." : "");
        }
        catch (BusinessException) { _note.Text = "أدخل كمية موجبة، حتى ثلاث منازل عشرية."; }
    }

    /// <summary>
    /// Commits the editor: validates, inserts a row or replaces the same ingredient's row in place,
    /// selects it, clears _pending and refreshes Estimate and Note. Any exception leaves _rows
    /// unchanged.
    /// </summary>
    private void Add()
    {
        var id = Selected ?? throw new BusinessException("اختر مادة خام من نتائج البحث أولًا.");
        if (_unit.SelectedItem is not string unit) throw new BusinessException("اختر مادة خام من نتائج البحث أولًا.");
        var quantity = Money.Parse(_quantity.Text);
        // The result is unused; any exception it raises stops Add before the row list changes.
        _store.BaseQuantity(id, quantity, unit);
        var existing = _rows.FirstOrDefault(r => r.Id == id);
        // The 50-row cap applies only to new ingredients; updating a listed one is allowed at the
        // limit.
        if (existing is null && _rows.Count >= 50) throw new BusinessException("الحد الأقصى للوصفة 50 مكونًا.");
        var row = new IngredientRow(id, _products[id].Name, unit, quantity);
        if (existing is null) _rows.Add(row);
        else _rows[_rows.IndexOf(existing)] = row;
        _grid.SelectedItem = row;
        _grid.ScrollIntoView(row);
        _pending = false;
        Estimate();
        Note();
    }

    private void Edit()
    {
        // Single throws if no row matches the id taken from the grid selection.
        var row = _rows.Single(r => r.Id == Ui.Selected(_grid, "الرقم"));
        _setting = true;
        try
        {
            // Clearing the search removes the filter first, so every active ingredient is back in
            // the combo for the lookup; archived ones never are, hence the exception.
            _search.Clear();
            _ingredient.SelectedItem = _ingredient.Items.OfType<Choice>().FirstOrDefault(c => c.Value == row.Id.ToString(CultureInfo.InvariantCulture));
            if (_ingredient.SelectedItem is null) throw new BusinessException("المكون مؤرشف. احذفه من الوصفة أو أعد تفعيله أولًا.");
            _unit.SelectedItem = row.Unit;
            _selectedUnit = row.Unit;
            _quantity.Text = row.Quantity.ToString(CultureInfo.InvariantCulture);
            // A freshly loaded row equals what the list already holds, so it is not pending.
            _pending = false;
        }
        finally { _setting = false; }
        _quantity.Focus();
        _quantity.SelectAll();
        Note();
    }

    private void Remove()
    {
        var row = _rows.Single(r => r.Id == Ui.Selected(_grid, "الرقم"));
        var index = _grid.SelectedIndex;
        _rows.Remove(row);
        // Keeps the selection at the same position, or on the new last row if the last one was
        // removed; an empty grid selects nothing.
        if (_grid.Items.Count > 0) _grid.SelectedIndex = Math.Min(index, _grid.Items.Count - 1);
        // Parts will not re-add whatever the editor still shows after a removal.
        _pending = false;
        Estimate();
    }

    private void Estimate()
    {
        // Each row costs UnitCost × Quantity × the unit's Factor, rounded per row before summing;
        // cost 0.5, quantity 2, factor 3 gives 3 for that row.
        var total = _rows.Sum(r => Money.Round(_products[r.Id].UnitCost * r.Quantity * _store.Unit(r.Id, r.Unit).Factor));
        _estimate.Text = "التكلفة التقديرية للوحدة: " + Ui.Amount(total, _store.Currency) + " • المكونات: " + _rows.Count;
    }
}
