/*
 * Builds the main window's product screens: the add/edit form for every product kind, the recipe
 * editor window, the bulk removal review, the product list's row filter, and the handlers behind
 * the product list toolbar. Each dialog keeps its state in a scope object whose handlers are wired
 * before the window is returned, and the caller shows it. Saves go through _store, and the form
 * then calls _refresh so the window reloads. The list actions read the current row through
 * SelectedProduct, which needs _productGrid to be set.
 */
using System.Windows.Automation;
using Bravivia.Core;

namespace Bravivia.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The product list grid. While it is null, SelectedProduct raises a BusinessException, and the
    /// bulk selection handlers dereference it with the null-forgiving operator.
    /// </summary>
    DataGrid? _productGrid;

    private sealed partial class ProductFormScope
    {
        public MainWindow owner;
        public Product? product;
        public FormWindow form;
        public TextBox barcodeBox;
        public CheckBox showInPos;
        public bool visibilityChosen;
        /// <summary>
        /// Stays null until a recipe editor is created. The save handler treats null as no
        /// ingredients, so such a recipe goes through SaveProduct instead of SaveRecipeProduct.
        /// </summary>
        public RecipeComposer? recipeEditor;
        public TabItem? recipeTab;
    }

    /// <summary>
    /// Adds or edits a product of any kind. Amounts are typed in the view currency; an amount left
    /// as shown keeps its stored value, so the currency round trip never rewrites it. A recipe
    /// with ingredients is saved with its recipe in one transaction.
    /// </summary>
    internal FormWindow ProductForm(Product? product, string defaultKind = "stock", Action<long>? saved = null)
    {
        // The scope carries the state shared by the form's save delegate and its event handlers,
        // which run long after this method returns.
        var s = new ProductFormScope { owner = this, product = product };
        var currency = Ui.ViewCurrency(_baseCurrency);
        string kind = product?.Kind ?? defaultKind;
        var tiers = product is null ? null : _store.ProductSellingPrices(product.Id);
        // A missing amount gives an empty box. The text produced here is kept and compared on
        // save, so an untouched box can be recognised.
        string input(long? amount) => amount is long value ? Ui.ViewInput(value, _baseCurrency) : "";
        // A new product shows a zero retail price, while missing wholesale tiers leave their boxes
        // empty. The last cost is rounded before display, and that rounded text is what counts as
        // unchanged.
        string price = input(product?.Price ?? 0), wholesale = input(tiers?.Wholesale), wholesale2 = input(tiers?.Wholesale2), cost = input(Money.Round(product?.LastCost ?? 0));
        // A new product is shown in the POS unless it is a raw material. An existing product
        // counts as shown unless its POS layout entry has Visible set to false, so a product with
        // no layout entry is shown.
        bool shown = product is null ? kind != "raw" : _store.GetPosLayout().Products.FirstOrDefault(p => p.Id == product.Id)?.Visible != false;
        // A product that already has stock can only switch between stock and raw kinds.
        Choice[] kinds = product?.IsStocked == true
            ? [new Choice("stock", "صنف مخزون"), new Choice("raw", "مادة خام")]
            : [new Choice("stock", "صنف مخزون"), new Choice("raw", "مادة خام"), new Choice("recipe", "صنف محضّر بوصفة — مثل قهوة إسبريسو"), new Choice("service", "خدمة دون مخزون — مثل البلياردو")];
        // Category suggestions skip empty names, drop case-insensitive duplicates and are sorted.
        // The field is editable, so a new category can still be typed.
        var categories = _store.Products().Select(p => p.Category).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c).Select(c => new Choice(c, c)).ToList();
        s.form = new FormWindow(
            product is null ? kind == "service" ? "خدمة جديدة" : kind == "recipe" ? "مشروب / وصفة جديدة" : kind == "raw" ? "مادة خام جديدة" : "صنف جديد" : "تعديل الصنف",
            [
                new Field("name", "اسم الصنف / الخدمة", product?.Name ?? ""),
                new Field("kind", product is not null && !product.IsStocked ? "نوع الصنف — ثابت بعد الإنشاء" : "نوع الصنف", kind, kinds),
                new Field("barcode", "الباركود (اختياري)", product?.Barcode ?? ""),
                new Field("category", "التصنيف — اختر تصنيفًا سابقًا أو اكتب تصنيفًا جديدًا", product?.Category ?? (kind == "recipe" ? "مشروبات" : kind == "service" ? "خدمات" : kind == "raw" ? "مواد خام" : ""), categories, Editable: true),
                new Field("unit", "الوحدة الأساسية — مثل قطعة أو كغ أو ساعة", product?.Unit ?? (kind == "recipe" ? "فنجان" : kind == "service" ? "ساعة" : "قطعة")),
                new Field("price", L.IsEnglish ? "Retail price / base unit — " + currency : "سعر المفرق / الوحدة الأساسية — " + currency, price),
                new Field("wholesale", L.IsEnglish ? "Wholesale — " + currency : "الجملة — " + currency, wholesale, Numeric: true),
                new Field("wholesale2", L.IsEnglish ? "Wholesale 2 — " + currency : "جملة الجملة — " + currency, wholesale2, Numeric: true),
                new Field("referenceCost", L.IsEnglish ? "Reference cost / base unit (does not revalue stock) — " + currency : "الكلفة المرجعية / الوحدة الأساسية (لا تغيّر قيمة المخزون) — " + currency, cost, Numeric: true),
                new Field("minimum", "الحد الأدنى للمخزون — صفر للخدمة", (product?.Minimum / 1000m ?? 0).ToString(CultureInfo.InvariantCulture)),
                new Field("showInPos", "إظهار في نقطة البيع", shown ? "1" : "0", Flag: true),
                new Field("active", "الصنف نشط", product is null || product.Active ? "1" : "0", Flag: true)
            ],
            f =>
            {
                string selected = f.Get("kind");
                // An empty box yields null. A box still reading exactly the text the form showed
                // yields the stored value untouched, so nothing passes through the currency
                // conversion. Any other text is converted to the base currency.
                long? amount(string key, long? stored, string text) => f.Get(key).Length == 0 ? null : f.Get(key) == text ? stored : Ui.ToBase(f.Get(key), currency, _baseCurrency);
                // The reference cost is sent only when it was changed, and only stock and raw
                // materials carry one; recipes take their cost from the ingredients.
                decimal? referenceCost = selected is "stock" or "raw" && f.Get("referenceCost") != cost ? amount("referenceCost", null, cost) : null;
                var pricing = new ProductPricing(referenceCost, amount("wholesale", tiers?.Wholesale, wholesale), amount("wholesale2", tiers?.Wholesale2, wholesale2));
                // An empty retail price box saves the product with a price of 0.
                long retail = amount("price", product?.Price, price) ?? 0;
                // The box showed the stored minimum divided by 1000. Services and an empty box
                // save a minimum of 0.
                decimal minimum = selected == "service" || f.Get("minimum").Length == 0 ? 0 : f.Number("minimum");
                bool visible = f.Get("showInPos") == "1", active = f.Get("active") == "1";
                // Ingredients are read only when the kind selected at save time is recipe. Every
                // other kind saves with no parts.
                IReadOnlyList<RecipePart> parts = selected == "recipe" ? s.recipeEditor?.Parts(true) ?? [] : [];
                // Only a recipe with at least one ingredient takes the recipe path. A recipe with
                // no parts is saved through SaveProduct with its kind passed as "recipe".
                long id = parts.Count > 0
                    ? _store.SaveRecipeProduct(product?.Id ?? 0, f.Get("name"), f.Get("barcode"), f.Get("category"), f.Get("unit"), retail, minimum, active, parts, visible, pricing)
                    : _store.SaveProduct(product?.Id ?? 0, f.Get("name"), f.Get("barcode"), f.Get("category"), f.Get("unit"), retail, minimum, active, selected, visible, pricing);
                // The update notice is set only when editing. Adding a product leaves it
                // unchanged.
                if (product is not null) _productNotice = "تم تحديث المنتج.";
                // The caller's callback receives the new or existing id before the main window
                // refreshes.
                saved?.Invoke(id);
                _refresh?.Invoke();
            }, this, "حفظ",
            kind == "service" ? "مثال: طاولة بلياردو 1، الوحدة ساعة، والسعر لكل ساعة. في نقطة البيع استخدم «الكمية»: 0.5 لنصف ساعة أو 1.5 لساعة ونصف. أدخل المدة يدويًا؛ لا يوجد مؤقت تلقائي." : null);
        // The barcode box gets a button beside it that suggests an unused barcode.
        s.barcodeBox = (TextBox)s.form.FieldControl("barcode");
        // The barcode box is taken out of its panel and put back at the same index inside a
        // DockPanel, so the field keeps its place in the form.
        var barcodeParent = (Panel)s.barcodeBox.Parent;
        int position = barcodeParent.Children.IndexOf(s.barcodeBox);
        barcodeParent.Children.Remove(s.barcodeBox);
        var generate = Ui.Button(L.IsEnglish ? "Generate" : "توليد", s.SuggestBarcode, true, "GenerateProductBarcode");
        // The Generate button is added first and docked right. The box, as the last child, fills
        // the rest of the row.
        DockPanel.SetDock(generate, Dock.Right);
        barcodeParent.Children.Insert(position, new DockPanel { Children = { generate, s.barcodeBox } });
        s.showInPos = (CheckBox)s.form.FieldControl("showInPos");
        // Click fires only on user clicks, not when IsChecked is set in code, so the handler
        // records a real user choice.
        s.showInPos.Click += s.OnVisibilityChosen;
        var kindBox = (ComboBox)s.form.FieldControl("kind");
        // An existing product that is not stocked, such as a recipe or service, cannot change
        // kind. This matches the "fixed after creation" label.
        kindBox.IsEnabled = product is null || product.IsStocked;
        kindBox.SelectionChanged += s.OnKindChanged;
        // Run once now so the form's initial layout matches the starting kind before it is shown.
        s.ApplyKind();
        return s.form;
    }

    /// <summary>The recipe of one product, in the units its ingredients were entered in.</summary>
    internal Window RecipeWindow(long id)
    {
        var product = _store.Product(id);
        var s = new RecipeScope { owner = this, id = id };
        // Stored quantities are scaled by 1000 and by the entered unit's factor, and this reverses
        // both. For example, Quantity 250000 with UnitFactor 1000 gives 0.25. A factor of 0 is
        // treated as 1, and an empty entered unit falls back to the ingredient's own unit.
        s.editor = new RecipeComposer(_store, _store.Recipe(id).Select(c => new RecipePart(c.Id, c.Quantity / 1000m / (c.UnitFactor == 0 ? 1 : c.UnitFactor), c.EnteredUnit.Length == 0 ? c.Unit : c.EnteredUnit)).ToList());
        s.window = new Window { Owner = this, Title = L.T("المكونات / الوصفة") + ": " + product.Name, Width = 780, Height = 720, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var actions = Ui.Row(Ui.Button("حفظ الوصفة", s.Save, false, "SaveRecipe"), Ui.Button("إغلاق", s.window.Close, true));
        // The actions row is docked to the bottom and added before the editor, so the editor fills
        // the remaining space.
        DockPanel.SetDock(actions, Dock.Bottom);
        s.window.Content = new DockPanel { Margin = new Thickness(20), Children = { actions, s.editor } };
        // Ctrl+S is bound to the Save command, which SaveExecuted handles like the save button.
        s.window.CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, s.SaveExecuted));
        s.window.InputBindings.Add(new KeyBinding(ApplicationCommands.Save, Key.S, ModifierKeys.Control));
        s.window.Loaded += s.Loaded;
        KeyboardActions.DialogKeys(s.window);
        return s.window;
    }

    /// <summary>
    /// Reviews the removal of several products: unused ones are deleted, used ones archived. The
    /// confirmation removes exactly the previewed products, with the archives the preview showed.
    /// </summary>
    internal Window ProductBulkRemovalWindow(IReadOnlyCollection<long> ids, bool allProducts = false)
    {
        // A set drops duplicate ids before the preview is built.
        var s = new BulkRemovalScope { owner = this, selected = ids.ToHashSet(), allProducts = allProducts };
        // This runs before the preview, so the preview reflects the products after any cart check.
        s.EnsureNotInCarts();
        s.preview = _store.PreviewProductsRemoval(s.selected);
        // The previewed ids are captured so the confirmation acts on exactly the products listed
        // here.
        s.capturedIds = s.preview.Items.Select(p => p.Id).ToArray();
        s.window = new Window { Owner = this, Title = L.T(allProducts ? "حذف كل الأصناف" : "حذف الأصناف المحددة"), Width = 860, Height = 620, WindowStartupLocation = WindowStartupLocation.CenterOwner, FlowDirection = L.Flow };
        KeyboardActions.DialogKeys(s.window);
        var header = new StackPanel();
        header.Children.Add(Ui.Text(allProducts ? "مراجعة حذف كل الأصناف" : "مراجعة حذف الأصناف المحددة", 22, true));
        header.Children.Add(Ui.Text(allProducts ? "يشمل كل أصناف الشركة، بما فيها المؤرشفة، ولا يتقيّد بالبحث الحالي." : "تُطبق العملية على الأصناف المحددة في هذه المعاينة فقط.", 14, false));
        var summary = Ui.Text(L.IsEnglish ? $"Selected: {s.preview.Total}  •  Delete permanently: {s.preview.DeleteCount}  •  Archive: {s.preview.ArchiveCount}" : $"المحدد: {s.preview.Total}  •  حذف نهائي: {s.preview.DeleteCount}  •  أرشفة: {s.preview.ArchiveCount}", 16, true);
        AutomationProperties.SetAutomationId(summary, "BulkRemovalSummary");
        header.Children.Add(summary);
        DockPanel.SetDock(header, Dock.Top);
        // Removing every product waits for the acknowledgement; an empty preview never enables it.
        s.acknowledge = new CheckBox { Content = L.T("أفهم أن هذه العملية تشمل كل أصناف الشركة المعروضة في المعاينة."), Margin = new Thickness(4, 10, 4, 6), Visibility = allProducts ? Visibility.Visible : Visibility.Collapsed };
        AutomationProperties.SetAutomationId(s.acknowledge, "ConfirmAllProducts");
        s.acknowledge.Checked += s.AcknowledgeChecked; s.acknowledge.Unchecked += s.AcknowledgeUnchecked;
        s.confirm = Ui.Button("تأكيد الحذف / الأرشفة", s.RemoveSelected, false, "ConfirmBulkRemoval");
        // When removing all products, the confirm button starts disabled and waits for the
        // acknowledgement. For a selection, it is enabled only when the preview lists at least one
        // product.
        s.confirm.IsEnabled = !allProducts && s.preview.Total > 0;
        var cancel = Ui.Button("إلغاء", s.window.Close, true, "CancelBulkRemoval");
        // IsCancel lets Escape trigger the cancel button.
        cancel.IsCancel = true;
        var footer = new StackPanel { Children = { s.acknowledge, Ui.Row(s.confirm, cancel), Ui.Text("الحذف النهائي لا يمكن التراجع عنه. قد تتحول أصناف إضافية إلى الأرشفة إذا سُجلت لها حركات قبل التأكيد.", 12, false) } };
        DockPanel.SetDock(footer, Dock.Bottom);
        var table = new DataTable(); table.Columns.Add("الصنف"); table.Columns.Add("الإجراء"); table.Columns.Add("السبب");
        foreach (var item in s.preview.Items) table.Rows.Add(item.Name, L.T(item.Archive ? "أرشفة" : "حذف نهائي"), L.T(item.Reason));
        var grid = Ui.Grid(table); AutomationProperties.SetAutomationId(grid, "BulkRemovalPreview");
        s.window.Content = new DockPanel { Margin = new Thickness(18), Children = { header, footer, grid } };
        // Focus starts on Cancel, so pressing Enter right away does not confirm a removal.
        InitialFocus.Prefer(s.window, cancel);
        return s.window;
    }

    /// <summary>The product list's filter: the chosen state, then name or barcode containing the search.</summary>
    static string ProductFilter(string search, string state)
    {
        // Quotes are doubled and the LIKE wildcards bracketed, so the text matches literally.
        var text = string.Concat(search.Trim().Select(c => c is '[' or ']' or '*' or '%' ? "[" + c + "]" : c == '\'' ? "''" : c.ToString()));
        // "archived" keeps only inactive rows, "all" adds no state condition, and any other state
        // keeps only active rows.
        var parts = new[] { state switch { "archived" => "[نشط] = 0", "all" => "", _ => "[نشط] = 1" },
            text.Length == 0 ? "" : $"([الصنف] LIKE '%{text}%' OR [الباركود] LIKE '%{text}%')" };
        // Empty conditions are dropped, so state "all" with an empty search returns "", which is
        // no filter.
        return string.Join(" AND ", parts.Where(p => p.Length > 0));
    }

    long SelectedProduct() => Ui.Selected(_productGrid ?? throw new BusinessException("اختر سطرًا أولًا."));
    void BarcodeLabels(DataView view) => new BarcodeLabelWindow(this, _store, SelectedProduct()).ShowDialog();
    void EditProduct(DataView view) => EditProduct(_store.Product(SelectedProduct()));
    void RemoveSelectedProduct(DataView view) => ProductRemovalForm(SelectedProduct()).ShowDialog();
    void EditRecipeProduct(DataView view) => RecipeWindow(SelectedProduct()).ShowDialog();
    void AdjustStock(DataView view) => StockDialog(SelectedProduct());
    void ProductOptions(DataView view) => ProductOptionsWindow(SelectedProduct()).ShowDialog();
    void Import(DataView view) => ImportProductsWindow().ShowDialog();

    /// <summary>Opens the asset form filled from the selected product: its name, category and unit cost.</summary>
    void AddFixedAssetFromProduct(DataView view)
    {
        var product = _store.Product(SelectedProduct());
        // The asset form is built empty and its boxes are then filled from the product. The cost
        // is the product's unit cost, rounded and shown in the view currency.
        var form = AssetForm();
        ((TextBox)form.FieldControl("name")).Text = product.Name;
        ((TextBox)form.FieldControl("category")).Text = product.Category;
        ((TextBox)form.FieldControl("cost")).Text = Ui.ViewInput(Money.Round(product.UnitCost), _baseCurrency);
        form.ShowDialog();
    }

    /// <summary>
    /// After saving, the combo's list is reloaded and the new list's id is selected. The dialog is
    /// owned by the window that contains the combo.
    /// </summary>
    void PriceListForm(ComboBox list) => new FormWindow("قائمة أسعار جديدة", [new Field("name", "اسم قائمة الأسعار")], f =>
    {
        var id = _store.SavePriceList(0, f.Get("name"));
        list.ItemsSource = _store.PriceLists(true);
        list.SelectedValue = id;
    }, Window.GetWindow(list), "حفظ").ShowDialog();

    void SelectVisibleProducts(DataView view)
    {
        // The selection is cleared first, then each row of the filtered view is added, so only
        // rows passing the current filter end up selected.
        _productGrid!.SelectedItems.Clear();
        foreach (DataRowView row in view) _productGrid.SelectedItems.Add(row);
    }
    void ClearProductSelection(DataGrid grid, DataView view) => grid.UnselectAll();
    void RemoveSelectedProducts(DataView view) =>
        ProductBulkRemovalWindow(_productGrid!.SelectedItems.OfType<DataRowView>().Select(r => Convert.ToInt64(r["الرقم"], CultureInfo.InvariantCulture)).ToArray()).ShowDialog();
    /// <summary>
    /// The ids come from the store's all-products preview, not the list on screen, and allProducts
    /// is passed as true.
    /// </summary>
    void RemoveAllProducts(DataView view) => ProductBulkRemovalWindow(_store.PreviewAllProductsRemoval().Items.Select(i => i.Id).ToArray(), true).ShowDialog();

    /// <summary>Shows how many listed products are selected and enables the selection actions to match.</summary>
    static void RefreshSelectionSummary(DataGrid grid, DataView view, TextBlock count, Button selectVisible, Button clear, Button removeSelected, Button removeAll)
    {
        int selected = grid.SelectedItems.Count;
        count.Text = L.IsEnglish ? $"{selected} selected of {view.Count}" : $"المحدد {selected} من {view.Count}";
        selectVisible.IsEnabled = view.Count > 0;
        removeSelected.IsEnabled = selected > 0;
        // This uses the table's row count, not the view's, so Remove All stays enabled even when
        // the filter hides every row.
        removeAll.IsEnabled = view.Table!.Rows.Count > 0;
    }

    /// <summary>The actions on one product follow the list: they are enabled only while a product is selected.</summary>
    static void PositionProductActions(DataGrid grid, Panel tools)
    {
        // Matching buttons are collected both from the toolbar itself and from inside its menus.
        // HasAction matches them against the listed keys.
        var actions = tools.Children.OfType<Button>().Concat(tools.Children.OfType<ToolbarMenu>().SelectMany(m => m.Actions))
            .Where(b => ToolbarMenu.HasAction(b, "ProductBarcodeLabels", "EditProduct", "RemoveProduct", "EditRecipe", "رصيد / تسوية", "ProductOptions")).ToArray();
        void apply() { foreach (var action in actions) action.IsEnabled = grid.SelectedItem != null; }
        grid.SelectionChanged += (_, _) => apply();
        // Applied once now, so the actions start disabled when nothing is selected.
        apply();
    }
}
