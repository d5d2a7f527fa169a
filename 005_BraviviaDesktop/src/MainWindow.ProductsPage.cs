using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Bravivia.Core;
namespace Bravivia.Desktop;

public sealed partial class MainWindow : Window
{
    void ApplySidebarVisibility()
    {
        bool compact = CompactShell;
        bool open = compact ? _compactSidebarOpen : _store.SidebarVisible;
        _sidebar.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
        // The fixed sidebar column only takes width in the wide layout. In compact mode the column
        // is 0 and the sidebar overlays the content, spanning two columns on the right at z-index
        // 10.
        _sidebarColumn.Width = new GridLength(!compact && open ? 222 : 0);
        _sidebar.Width = compact ? 222 : double.NaN;
        _sidebar.HorizontalAlignment = compact ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
        Grid.SetColumnSpan(_sidebar, compact ? 2 : 1);
        Panel.SetZIndex(_sidebar, 10);
        _sidebarClose.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
        string label = open ? "إخفاء القائمة الجانبية" : "إظهار القائمة الجانبية";
        _sidebarToggle.ToolTip = label;
        AutomationProperties.SetName(_sidebarToggle, label);
    }

    void OnInput(object? sender, PreProcessInputEventArgs e)
    {
        // Only mouse, keyboard and touch input counts as user activity for the idle timestamp.
        if (e.StagingItem.Input is MouseEventArgs or KeyboardEventArgs or TouchEventArgs) _lastInput = DateTime.Now;
    }

    void AddNav(StackPanel p, string label, Action action, string id)
    {
        // Nav labels are "icon, two spaces, text". Only the first double space splits them, and a
        // label without one is used whole as both icon and text.
        string[] parts = label.Split("  ", 2, StringSplitOptions.None);
        var grid = new Grid { FlowDirection = System.Windows.FlowDirection.LeftToRight };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
        var icon = Ui.Text(parts[0], 18, false);
        icon.TextAlignment = TextAlignment.Center;
        icon.Foreground = Brushes.White;
        icon.FlowDirection = System.Windows.FlowDirection.LeftToRight;
        AutomationProperties.SetAutomationId(icon, "NavIcon_" + id);
        Grid.SetColumn(icon, 1);
        grid.Children.Add(icon);
        var text = Ui.Text(parts.Length > 1 ? parts[1] : label, 15, false);
        text.FlowDirection = L.Flow;
        text.TextAlignment = L.Alignment;
        text.HorizontalAlignment = L.IsEnglish ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        text.Foreground = Brushes.White;
        AutomationProperties.SetAutomationId(text, "NavText_" + id);
        grid.Children.Add(text);
        var b = Ui.Button("", () =>
        {
            foreach (Button nav in _navigation) nav.Background = Brushes.Transparent;
            // The button is found again by automation id, so each id must be unique among the nav
            // buttons or First picks the wrong one.
            _navigation.First(n => AutomationProperties.GetAutomationId(n) == id).SetResourceReference(Control.BackgroundProperty, "NavSelected");
            action();
            // In compact mode, choosing a page closes the overlay sidebar.
            if (CompactShell) { _compactSidebarOpen = false; ApplySidebarVisibility(); }
        }, false, id);
        b.Content = grid;
        b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        b.Padding = new Thickness(10, 9, 10, 9);
        b.Background = Brushes.Transparent;
        b.Margin = new Thickness(10, 3, 10, 3);
        b.MinHeight = 48;
        _navigation.Add(b);
        p.Children.Add(b);
    }

    /// <summary>
    /// Exiting needs no confirmation when both the sale cart and the purchase cart are empty.
    /// </summary>
    bool ConfirmExit() => _cart.Count == 0 && _purchase.Count == 0 || Ui.Confirm("توجد سلة غير مسجلة. هل تريد الخروج وفقدانها؟");

    void SignOut()
    {
        if (!ConfirmExit()) return;
        SwitchCompany = true;
        Close();
    }

    void SetPage(string title, UIElement content, Action refresh)
    {
        _scanNotice.Dismiss();
        // The selected nav button is found from the refresh method's name. For this to work, nav
        // ids must match page method names, with Pos mapped to "POS".
        string selectedId = refresh.Method.Name == nameof(Pos) ? "POS" : refresh.Method.Name;
        foreach (Button navigation in _navigation)
        {
            if (AutomationProperties.GetAutomationId(navigation) == selectedId)
                navigation.SetResourceReference(Control.BackgroundProperty, "NavSelected");
            else
                navigation.Background = Brushes.Transparent;
        }
        _title.Text = title;
        _title.ToolTip = title;
        // Pages that are not already scroll viewers are wrapped in a viewport, so every page can
        // scroll.
        _content.Content = content is FrameworkElement directPage && content is not ScrollViewer ? new PageViewport(directPage) : content;
        _refresh = refresh;
    }

    void AutoBackup()
    {
        if (App.IsSmoke) return;
        // No automatic backup runs for the cashier role or in smoke runs.
        if (_store.User.Role == "cashier") return;
        string folder = Path.Combine(App.Data, "Backups");
        Directory.CreateDirectory(folder);
        // The first 8 hex characters of the store path's SHA-256 hash separate companies whose
        // database files share a name.
        string company = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(_store.Path)))[..8];
        string file = Path.Combine(folder, Path.GetFileNameWithoutExtension(_store.Path) + "-" + company + "-" + Store.Today + ".snapshot");
        // At most one snapshot is made per company per day. An existing file for today is never
        // overwritten.
        if (!File.Exists(file)) _store.Snapshot(file);
    }

    void ShowTable(string title, DataTable table, params string[] totalColumns)
    {
        var win = new Window { Title = title, Owner = this, Width = 950, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var panel = new DockPanel { Margin = new Thickness(16) };
        DataGrid grid = Ui.Grid(table);
        WrapPanel tools = Ui.Row(Ui.Button("تصدير CSV", () => Ui.Export(grid, title), true, null), Ui.Button("إغلاق", win.Close, true, null));
        DockPanel.SetDock(tools, Dock.Bottom);
        panel.Children.Add(tools);
        panel.Children.Add(totalColumns.Length == 0 ? grid : TableTotals.Wrap(grid, _baseCurrency, totalColumns));
        win.Content = panel;
        win.ShowDialog();
    }

    void OpenShiftDialog() => OpenShiftForm().ShowDialog();

    internal void Products()
    {
        var dock = new DockPanel();
        var table = _store.InventoryReport(false);
        var tableAll = Ui.Display(table, _baseCurrency, "القيمة", "سعر البيع");
        DataView view = tableAll.DefaultView;
        var grid = Ui.Grid(tableAll);
        AutomationProperties.SetAutomationId(grid, "ProductList");
        grid.SelectionMode = DataGridSelectionMode.Extended;
        grid.SelectionUnit = DataGridSelectionUnit.FullRow;
        grid.FrozenColumnCount = 1;
        AddProductSelectionColumn(grid);
        _productGrid = grid;
        var search = new TextBox { Text = _productSearch, Width = 250, ToolTip = L.T("البحث بالاسم أو الباركود") };
        AutomationProperties.SetAutomationId(search, "ProductSearch");
        var state = new ComboBox { Width = 170, ItemsSource = new[] { new Choice("active", "الأصناف النشطة"), new Choice("archived", "الأصناف المؤرشفة"), new Choice("all", "كل الأصناف") }, SelectedValuePath = "Value", SelectedValue = _productFilter };
        AutomationProperties.SetAutomationId(state, "ProductState");
        search.TextChanged += (_, _) => { _productSearch = search.Text; view.RowFilter = ProductFilter(search.Text, _productFilter); };
        state.SelectionChanged += (_, _) => { _productFilter = state.SelectedValue?.ToString() ?? "active"; view.RowFilter = ProductFilter(_productSearch, _productFilter); };
        search.Loaded += (_, _) => view.RowFilter = ProductFilter(_productSearch, _productFilter);
        var tools = new WrapPanel();
        tools.Children.Add(Ui.Button(L.IsEnglish ? "Barcode labels" : "ملصقات الباركود", () => BarcodeLabels(view), true, "ProductBarcodeLabels"));
        tools.Children.Add(Ui.Button("إضافة صنف", () => ProductForm(null).ShowDialog(), false, "AddProduct"));
        tools.Children.Add(Ui.Button("إضافة مشروب / وصفة", () => ProductForm(null, "recipe").ShowDialog(), false, "AddRecipeProduct"));
        tools.Children.Add(Ui.Button("إضافة خدمة", () => ProductForm(null, "service").ShowDialog(), false, "AddServiceProduct"));
        tools.Children.Add(Ui.Button("إضافة أصل ثابت", () => AddFixedAssetFromProduct(view), true, "RegisterAssetFromProducts"));
        tools.Children.Add(Ui.Button("تعديل", () => EditProduct(view), true, "EditProduct"));
        tools.Children.Add(Ui.Button("حذف / أرشفة", () => RemoveSelectedProduct(view), true, "RemoveProduct"));
        tools.Children.Add(Ui.Button("المكونات / الوصفة", () => EditRecipeProduct(view), true, "EditRecipe"));
        tools.Children.Add(Ui.Button("رصيد / تسوية", () => AdjustStock(view), true));
        tools.Children.Add(Ui.Button("تصدير", () => Ui.Export(grid, "المنتجات"), true));
        tools.Children.Add(state);
        tools.Children.Add(search);
        tools.Children.Add(Ui.Button("وحدات / باركودات / أسعار", () => ProductOptions(view), true, "ProductOptions"));
        if (_store.User.Role == "admin") tools.Children.Add(Ui.Button("استيراد Excel / CSV", () => Import(view), true, "ImportProducts"));
        KeyboardActions.Toolbar(grid, tools, "تعديل", "حذف / أرشفة", "المكونات / الوصفة", "رصيد / تسوية", "وحدات / باركودات / أسعار", "كشف حساب");
        DockPanel.SetDock(tools, Dock.Top);
        dock.Children.Add(tools);
#if false // The label job is BarcodeLabels → BarcodeLabelWindow (ProductBarcodeLabel); this body needs Code128Renderer, App.BarcodeRegex and ProductKind, which exist nowhere.
        KeyboardActions.Add(grid, new RowAction(L.IsEnglish ? "Print barcode" : "طباعة الباركود", () =>
        {
            if (Lookup(grid, view, "id") is not long id) return;
            var product = _store.Products().First(p => p.Id == id);
            if (product.Barcode.Length == 0) { Ui.Warn("هذا الصنف بلا باركود."); return; }
            var doc = new FlowDocument { PagePadding = new Thickness(30) };
            var box = new Border { Width = 260, Padding = new Thickness(14), BorderBrush = Brushes.Black, BorderThickness = new Thickness(2) };
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = product.Name, FontSize = 18, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center });
            content.Children.Add(new TextBlock { Text = "Sample Shop — متجر تجريبي", FontSize = 11, TextAlignment = TextAlignment.Center });
            var match = App.BarcodeRegex().Match(product.Barcode);
            // A scale barcode gets a taller bar image (84 instead of 58) inside the same 260-unit
            // width.
            var code = new Code128Renderer(260, match.Success ? 84 : 58).Render(product.Barcode);
            content.Children.Add(new Image { Source = code.Image, Width = code.WidthUnits, Height = code.HeightUnits, Margin = new Thickness(0, 8, 0, 4) });
            content.Children.Add(new TextBlock { Text = product.Barcode, TextAlignment = TextAlignment.Center } );
            if (match.Success)
            {
                // The second capture group of the scale barcode is read as an integer in
                // thousandths of the base unit. For example, "01500" becomes 1.5.
                decimal quantity = decimal.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) / 1000;
                content.Children.Add(new TextBlock { Text = (L.IsEnglish ? "Scale weight/volume: " : "وزن/حجم الميزان: ") + quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), TextAlignment = TextAlignment.Center });
                if (product.Kind == ProductKind.Service)
                {
                    // Scale barcodes carry the quantity in thousandths, so quantity is in hours
                    // here; hours wrap at 24 and minutes and seconds come from the fraction.
                    // Example: 1.5 gives 1 hour, 30 minutes, 0 seconds, and 0.25 gives 0 hours, 15
                    // minutes.
                    int hours = (int)(quantity % 24), minutes = (int)(quantity * 60 % 60), seconds = (int)(quantity * 3600 % 60);
                    // At 24 hours or more the label shows hours and minutes, but hours is taken
                    // modulo 24, so exactly 24.5 prints "30m". Below 24 the label shows minutes
                    // and seconds only, so 1.5 prints "30:00".
                    string time = quantity >= 24 ? hours > 0 ? hours + "h " + minutes + "m" : minutes + "m" : minutes + ":" + seconds.ToString("00");
                    content.Children.Add(new TextBlock { Text = time, FontSize = 18, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center });
                }
            }
            box.Child = content;
            doc.Blocks.Add(new BlockUIContainer(box));
            var preview = new Window { Title = "ملصق الباركود", Owner = this, Width = 360, Height = 560, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            var print = Ui.Button("طباعة", () => { var d = new PrintDialog(); if (d.ShowDialog() == true) { doc.PageWidth = d.PrintableAreaWidth; doc.PageHeight = d.PrintableAreaHeight; d.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "ملصق باركود"); } });
            preview.Content = new DockPanel { Children = { Ui.Row(print, Ui.Button("إغلاق", preview.Close)), new FlowDocumentScrollViewer { Document = doc } } };
            ((DockPanel)preview.Content).Children[0].SetValue(DockPanel.DockProperty, Dock.Bottom);
            preview.ShowDialog();
        }, Key.None, ModifierKeys.None));
#endif
        KeyboardActions.Add(grid, new RowAction(L.IsEnglish ? "Print barcode" : "طباعة الباركود", () => BarcodeLabels(view), Key.None, ModifierKeys.None));
        tools.Children.Add(Ui.Button("مادة خام جديدة", () => ProductForm(null, "raw").ShowDialog(), false, "AddRawProduct"));
        ToolbarMenu.Group(tools, "إنشاء", "ProductCreate", ["AddProduct", "AddRawProduct", "AddRecipeProduct", "AddServiceProduct", "RegisterAssetFromProducts"], true, null);
        ToolbarMenu.Group(tools, "إجراءات", "ProductActions", ["ProductBarcodeLabels", "EditRecipe", "رصيد / تسوية", "ProductOptions", "RemoveProduct"], false, selectedProductAction);
        ToolbarMenu.Group(tools, "أدوات", "ProductTools", ["تصدير", "ImportProducts"], false, null);
        bool selectedProductAction(Button button) => !ToolbarMenu.HasAction(button, "EditProduct", "RemoveProduct", "AddFixedAssetFromProduct") || grid.SelectedItem != null;
        var selectedCount = Ui.Text("", 13, true);
        AutomationProperties.SetAutomationId(selectedCount, "ProductSelectionCount");
        var selectVisible = Ui.Button("تحديد المعروض", () => SelectVisibleProducts(view), true, "SelectVisibleProducts");
        var clearSelection = Ui.Button("إلغاء التحديد", () => ClearProductSelection(grid, view), true, "ClearProductSelection");
        var removeSelected = Ui.Button("حذف المحدد", () => RemoveSelectedProducts(view), true, "RemoveSelectedProducts");
        var removeAll = Ui.Button("حذف كل الأصناف", () => RemoveAllProducts(view), true, "RemoveAllProducts");
        removeAll.ToolTip = L.T("يشمل كل أصناف الشركة، بما فيها المؤرشفة، ولا يتقيّد بالبحث الحالي.");
        grid.SelectionChanged += (_, _) => RefreshSelectionSummary(grid, view, selectedCount, selectVisible, clearSelection, removeSelected, removeAll);
        view.ListChanged += (_, _) => RefreshSelectionSummary(grid, view, selectedCount, selectVisible, clearSelection, removeSelected, removeAll);
        foreach (FrameworkElement element in new FrameworkElement[] { selectedCount, selectVisible, clearSelection, removeSelected, removeAll }) tools.Children.Add(element);
        ToolbarMenu.Group(tools, "التحديد", "ProductSelection", ["SelectVisibleProducts", "ClearProductSelection", "RemoveSelectedProducts", "RemoveAllProducts"], false, null);
        RefreshSelectionSummary(grid, view, selectedCount, selectVisible, clearSelection, removeSelected, removeAll);
        // Search, state filter and the Create menu are moved to positions 0, 1 and 2 after the
        // groups have been built. The groups change the toolbar's children, so this order must
        // stay last.
        tools.Children.Remove(search);
        tools.Children.Insert(0, search);
        tools.Children.Remove(state);
        tools.Children.Insert(1, state);
        var createGroup = tools.Children.OfType<ToolbarMenu>().Single(m => AutomationProperties.GetAutomationId(m) == "ProductCreate");
        tools.Children.Remove(createGroup);
        tools.Children.Insert(2, createGroup);
        bool? compactToolbar = null;
        // Original button contents are captured once, so toggling compact mode can always restore
        // the full labels.
        var actionButtons = tools.Children.OfType<Button>().Select(button => (button, button.Content, AutomationProperties.GetAutomationId(button))).ToArray();
        void applyCompactToolbar()
        {
            bool compact = dock.ActualWidth < 1120;
            // Labels are rebuilt only when the layout crosses the 1120-unit width, not on every
            // resize.
            if (compact == compactToolbar) return;
            compactToolbar = compact;
            foreach ((Button button, object content, string id) in actionButtons)
            {
                button.Content = compact ? Ui.CompactActionLabel(id, content) : content;
                AutomationProperties.SetName(button, Ui.Plain(content));
                ToolTipService.SetToolTip(button, compact ? Ui.Plain(content) : null);
            }
        }
        dock.SizeChanged += (_, _) => applyCompactToolbar();
        applyCompactToolbar();
        string productNoticeText = (_productNotice.Length > 0 ? _productNotice + "\n" : "") + L.T("أدخل المخزون الافتتاحي من «إجراءات ← رصيد / تسوية». لاستعادة صنف مؤرشف اختره ثم «تعديل» وحدد «الصنف نشط».");
        var note = Ui.Text(productNoticeText, 12, false);
        DockPanel.SetDock(note, Dock.Bottom);
        dock.Children.Add(note);
        dock.Children.Add(Ui.Card(TableTotals.Wrap(grid, _baseCurrency, "القيمة"), new Thickness(4)));
        PositionProductActions(grid, tools);
        SetPage("الأصناف والمخزون", dock, Products);
    }

    internal FormWindow ProductRemovalForm(long id)
    {
        // A product still held in either open cart cannot be removed or archived.
        if (_cart.Any(l => l.ProductId == id) || _purchase.Any(l => l.ProductId == id))
            throw new BusinessException("احذف الصنف من سلة البيع أو الشراء الحالية قبل حذفه أو أرشفته.");
        ProductRemovalInfo preview = _store.PreviewProductRemoval(id);
        return new(
            (preview.Archive ? "أرشفة الصنف: " : "حذف الصنف نهائيًا: ") + preview.Name,
            [],
            _ =>
            {
                ProductRemovalInfo done = _store.RemoveProduct(id);
                _productNotice = (done.Archive ? "تمت أرشفة الصنف: " : "تم حذف الصنف نهائيًا: ") + done.Name;
                Products();
            },
            this,
            preview.Archive ? "أرشفة الصنف" : "حذف نهائي",
            preview.Reason);
    }

    void EditProduct(Product product, string defaultKind = "stock") => ProductForm(product, defaultKind).ShowDialog();

#if false // ProductForm is built around ProductFormScope (MainWindow.Products.cs): this body needs RecipeEditor, EditProduct, ProductKind and some 60 other names the current Core and desktop lack.
    internal FormWindow ProductForm(Product? product, string defaultKind = "stock", Action<long>? saved = null)
    {
        var currency = Ui.ViewCurrency(_baseCurrency);
        string kind = product?.Kind ?? defaultKind;
        string originalPrice = Ui.ViewInput(product?.Price ?? 0, _baseCurrency);
        ProductSellingPrices? tiers = product is null ? null : _store.ProductSellingPrices(product.Id);
        string originalCost = Ui.ViewInput(Money.Round(product?.LastCost ?? 0), _baseCurrency);
        // A product that already has stock can only switch between stock and raw kinds. Recipe and
        // service kinds are offered only otherwise.
        Choice[] kinds = product?.IsStocked == true
            ? [new Choice("stock", "صنف مخزون"), new Choice("raw", "مادة خام")]
            : [new Choice("stock", "صنف مخزون"), new Choice("raw", "مادة خام"), new Choice("recipe", "صنف محضّر بوصفة — مثل قهوة إسبريسو"), new Choice("service", "خدمة دون مخزون — مثل البلياردو")];
        RecipeEditor? recipeEditor = null;
        Frame? recipeTab = null;
        var form = new FormWindow(
            product is null
                ? kind == "service" ? "خدمة جديدة"
                    : kind == "recipe" ? "مشروب / وصفة جديدة"
                    : kind == "raw" ? "مادة خام جديدة" : "صنف جديد"
                : "تعديل الصنف",
            [
                new Field("name", "اسم الصنف / الخدمة", product?.Name ?? ""),
                new Field("kind", product is not null && !product.IsStocked ? "نوع الصنف — ثابت بعد الإنشاء" : "نوع الصنف", kind, kinds),
                new Field("barcode", "الباركود (اختياري)", product?.Barcode ?? ""),
                new Field("category", "التصنيف — اختر تصنيفًا سابقًا أو اكتب تصنيفًا جديدًا", product?.Category ?? (kind == "recipe" ? "مشروبات" : kind == "service" ? "خدمات" : kind == "raw" ? "مواد خام" : ""), _store.Products().Select(p => p.Category).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(c => c).Select(c => new Choice(c, c)).ToList(), editable: true),
                new Field("unit", "الوحدة الأساسية — مثل قطعة أو كغ أو ساعة", product?.Unit ?? (kind == "recipe" ? "فنجان" : kind == "service" ? "ساعة" : "قطعة")),
                new Field("price", L.IsEnglish ? "Retail price / base unit — " + currency : "سعر المفرق / الوحدة الأساسية — " + currency, originalPrice),
                new Field("wholesale", L.IsEnglish ? "Wholesale — " + currency : "الجملة — " + currency, WholesaleInput(tiers?.Wholesale)),
                new Field("wholesale2", L.IsEnglish ? "Wholesale 2 — " + currency : "جملة الجملة — " + currency, WholesaleInput(tiers?.Wholesale2)),
                new Field("referenceCost", L.IsEnglish ? "Reference cost / base unit (does not revalue stock) — " + currency : "الكلفة المرجعية / الوحدة الأساسية (لا تغيّر قيمة المخزون) — " + currency, originalCost),
                new Field("minimum", "الحد الأدنى للمخزون — صفر للخدمة", (product?.Minimum / 1000m ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture)),
                new Field("showInPos", "إظهار في نقطة البيع", (product is null ? kind != "raw" : _store.IsProductShownInPos(product.Id)) ? "1" : "0", Check: true),
                new Field("active", "الصنف نشط", product is null || product.Active ? "1" : "0", Check: true)
            ],
            form =>
            {
                string meaningfulInput(string field) => field switch
                {
                    "barcode" => form.TextInput("barcode").Trim(),
                    "category" => form.IsSelected("category") ? form.Choice("category") : form.EditableInput("category").Trim(),
                    _ => form.Text(field).Trim()
                };
                Func<string[]> trackedValues = () =>
                [
                    meaningfulInput("name"),
                    meaningfulInput("barcode"),
                    meaningfulInput("category"),
                    meaningfulInput("unit"),
                    meaningfulInput("price"),
                    meaningfulInput("wholesale"),
                    meaningfulInput("wholesale2"),
                    meaningfulInput("referenceCost"),
                    meaningfulInput("minimum"),
                    form.Check("showInPos") ? "1" : "0",
                    form.Check("active") ? "1" : "0"
                ];
                string[] baseline = trackedValues();
                bool confirmedDiscard = false;
                // A draft counts as unsaved only when some tracked field differs from the baseline
                // captured on the first save attempt. A modified recipe or form draft alone is not
                // enough.
                bool hasUnsavedWork() => (FormGuard.HasDraft(form) || recipeEditor?.Modified == true) && !trackedValues().SequenceEqual(baseline);
                form.TabChanging += () =>
                {
                    if (!hasUnsavedWork()) return true;
                    if (confirmedDiscard || Ui.Confirm("تحتوي بيانات المنتج أو الوصفة على تغييرات لم تُحفظ. هل تريد مغادرة التبويب وفقدان هذه التغييرات؟", form))
                    {
                        // Once the user agrees to discard, later tab switches during this save
                        // callback are not asked again.
                        confirmedDiscard = true;
                        return true;
                    }
                    return false;
                };
                string selectedKind = form.Choice("kind");
                var typedPrice = Ui.Minor(form.Text("price"), _baseCurrency);
                var wholesale = form.Text("wholesale").Length == 0 ? (long?)null : Ui.Minor(form.Text("wholesale"), _baseCurrency);
                var wholesale2 = form.Text("wholesale2").Length == 0 ? (long?)null : Ui.Minor(form.Text("wholesale2"), _baseCurrency);
                // The stored price is kept when the retail and both wholesale inputs convert to
                // the same minor units as when the form opened. This stops the view-currency round
                // trip from rewriting a price the user never touched.
                bool priceUnchanged = product is not null && typedPrice == Ui.Minor(originalPrice, _baseCurrency)
                    && wholesale == tiers?.Wholesale && wholesale2 == tiers?.Wholesale2;
                var price = priceUnchanged ? product!.Price : typedPrice;
                ProductSellingPrices? pricing = wholesale is null && wholesale2 is null ? null
                    : new ProductSellingPrices(wholesale, wholesale2 ?? wholesale);
                // Services always get a minimum of 0. An empty minimum for other kinds is stored
                // as null.
                long? minimum = selectedKind == "service" ? 0
                    : form.Text("minimum").Length == 0 ? null : Ui.Quantity(form.Text("minimum"));
                var categoryChoice = form.Choice("category");
                var category = form.IsSelected("category") ? categoryChoice : form.EditableInput("category").Trim();
                var barcode = form.TextInput("barcode").Trim();
                string name = form.Text("name").Trim(), unit = form.Text("unit");
                bool position = form.Check("showInPos");
                string unitDisplay = form.TextInput("unit");
                bool active = form.Check("active");
                decimal originalReferenceCost = product?.LastCost > 0 ? Money.Round(product.LastCost) : 0;
                // An empty reference cost keeps the current cost, which then does not count as a
                // change.
                decimal typedReferenceCost = form.Text("referenceCost").Length == 0 ? originalReferenceCost : decimal.Parse(form.Text("referenceCost"));
                // Confirmation is needed only for a positive cost that differs, in minor units,
                // from the stored one. New products ask for it whenever any positive cost is
                // entered.
                bool referenceCostRequired = typedReferenceCost > 0 && (product is null || Ui.Minor(form.Text("referenceCost"), _baseCurrency) != Ui.Minor(originalReferenceCost, _baseCurrency));
                if (referenceCostRequired && !AdminConfirmation.Confirm(this, "تغيير الكلفة المرجعية", "تغيير الكلفة المرجعية للوحدة الأساسية لا يعيد تقييم الرصيد القائم ولا يحفظ تاريخ تغيير الكلفة."))
                    throw new BusinessException("لم تُحفظ الكلفة المرجعية الجديدة.");
                // -1 means "leave the reference cost alone". Later steps write the cost only when
                // this value is zero or more, or above zero for a new product.
                var referenceCost = referenceCostRequired ? typedReferenceCost : -1m;
                // For an existing product with no tier prices and nothing else changed, the store
                // is never touched and only the saved callback runs.
                if (product is not null && pricing is null && product.Price == price && product.Active == active && product.Category == category && product.Name == name && product.Barcode == barcode && product.Unit == unit && product.Minimum == minimum && _store.IsProductShownInPos(product.Id) == position && (!referenceCostRequired || product.LastCost == referenceCost))
                {
                    saved?.Invoke(product.Id);
                    return;
                }
                string adminReason = "";
                if (recipeEditor is not null && recipeEditor.Modified)
                {
                    var components = recipeEditor.Components();
                    if (selectedKind == product?.Kind && product.Active && recipeEditor.AllowPartialSave(out string leftoverComponent, out decimal leftoverFraction))
                    {
                        if (!BusinessWarning.Confirm(this, "مكونات غير كاملة في الوصفة", "لن يُخصم «" + leftoverComponent + "» (باقٍ " + leftoverFraction + ") في البيع القادم — سيكمِّل مكانه مكوّن آخر في الوصفة وإلا ستبقى الحصة معلّقة في حساب الضيوف. هل تريد الحفظ؟"))
                            throw new BusinessException("لم تُحفظ التغييرات على المكونات.");
                    }
                    else
                    if (product is not null && components.Length == 0 && product.Kind != ProductKind.Recipe && Store.HasStockDisplayPrepTask(product.Id))
                    {
                        if (!BusinessWarning.Confirm(this, "منتج محضّر بلا وصفة", "سيتحوّل «" + product.Name + "» إلى منتج محضّر بلا وصفة، فلن تُولَّد مهمّة تحضير رغم إظهاره في قائمة التحضير. هل تريد الحفظ؟"))
                            throw new BusinessException("لم تُحفظ التغييرات على المكونات.");
                    }
                    // A recipe that would depend on itself through nested components is refused
                    // before any write.
                    if (product is not null && _store.WouldProductRecipeCycle(product.Id, [.. components.Select(c => new RecipeComponentInput(c.ProductId, c.Quantity))]))
                        throw new BusinessException("هذا المكوّن سيجعل الوصفة تعتمد على نفسها عبر مكوّنات وسيطة. احذف المكوّن الدائري أولًا.");
                    if (product is null)
                    {
                        // For a new product with a recipe, nothing is written here. The collected
                        // values are parked on the recipe tab's Tag, and 0 is passed to the
                        // callback instead of an id.
                        recipeTab!.Tag = (name, selectedKind, category, unit, price, referenceCost, barcode, unitDisplay, minimum, active, position, components);
                        saved?.Invoke(0);
                    }
                    else
                    {
                        // Notices are snapshotted before the edit and restored inside the same
                        // transaction. Store notices raised by the edit itself are therefore not
                        // kept.
                        NoticeSnapshot notices = Store.SnapshotNotices();
                        var benefit = _store.ProductRecipeBenefit(product.Id, price);
                        adminReason = BusinessAuthorization.RecipeChangeReason(_store, "تعديل وصفة " + product.Name, benefit.OpeningAboveAverageCost, benefit.StockAboveAverageCost);
                        // An empty reason means the authorisation was refused or cancelled, so the
                        // save stops before any transaction opens.
                        if (adminReason.Length == 0) return;
                        Exec exec = new(OperationLog.StartProduct("تعديل الصنف", product.Name, price, product.Id));
                        var transaction = _store.BeginTransaction();
                        try
                        {
                            if (adminReason.Length > 0) _store.RecordProductRecipeAudit(product.Id, adminReason, benefit.OpeningAboveAverageCost, benefit.StockAboveAverageCost, auditLog: exec.Log, transaction: transaction);
                            _store.Begin(exec.Log);
                            // The product counts as shown in the sales screen only when it is
                            // active and its category is visible there. The same combined test is
                            // repeated for the category passed down below.
                            _store.EditProduct(product.Id, name, selectedKind, category, unit, price, Rate(), 0, barcode, minimum, active && _store.CategoryShownInPos(category), unitDisplay, position, transaction: transaction);
                            if (pricing is not null) _store.SetProductSellingPrices(product.Id, pricing, exec.Log, transaction);
                            if (selectedKind == ProductKind.Recipe) _store.SaveRecipe(product.Id, components, exec.Log, transaction);
                            else if (components.Length == 0) _store.RemoveRecipe(product.Id, exec.Log, transaction);
                            if (referenceCost >= 0) _store.SetProductReferenceCost(product.Id, referenceCost, exec.Log, transaction);
                            Store.RestoreNotices(notices, transaction);
                            string cascadedCategory = active && _store.CategoryShownInPos(category) ? category : "";
                            if (selectedKind == ProductKind.Service) ParkedOnly(cascadedCategory, minimum ?? 0, null);
                            else if (selectedKind == ProductKind.Recipe && components.Length > 0) _store.UpdateRecipeCartStock(product.Id, null, cascadedCategory, minimum, null, transaction);
                            transaction.Commit();
                            _productNotice = "تم تحديث المنتج.";
                            saved?.Invoke(product.Id);
                            Products();
                        }
                        catch
                        {
                            transaction.Rollback();
                            // After a rollback the cached product data may hold values from the
                            // failed writes, so the cache is dropped before the error is rethrown.
                            _store.InvalidateProductDataCache();
                            throw;
                        }
                    }
                }
                else if (product is not null)
                {
                    string recipeReason = _store.ProductRecipeChangeAdminRequired(product.Id, price);
                    adminReason = BusinessAuthorization.RecipeChangeReason(_store, "تعديل وصفة " + product.Name, recipeReason);
                    if (adminReason.Length == 0) return;
                    Exec exec = new(OperationLog.StartProduct("تعديل الصنف", product.Name, price, product.Id));
                    var transaction = _store.BeginTransaction();
                    try
                    {
                        if (adminReason.Length > 0) _store.RecordProductRecipeAudit(product.Id, adminReason, recipeReason.Length > 0, false, auditLog: exec.Log, transaction: transaction);
                        _store.EditProduct(product.Id, name, selectedKind, category, unit, price, Rate(), 0, barcode, minimum, active && _store.CategoryShownInPos(category), unitDisplay, position, exec.Log, transaction);
                        if (pricing is not null) _store.SetProductSellingPrices(product.Id, pricing, exec.Log, transaction);
                        if (referenceCost >= 0) _store.SetProductReferenceCost(product.Id, referenceCost, exec.Log, transaction);
                        string cascadedCategory = active && _store.CategoryShownInPos(category) ? category : "";
                        if (selectedKind == ProductKind.Service) ParkedOnly(cascadedCategory, minimum ?? 0, null);
                        else _store.UpdateRecipeCartStock(product.Id, null, cascadedCategory, minimum, null, transaction);
                        transaction.Commit();
                        // The form is closed before the product list is rebuilt and closed again
                        // through RequestClose afterwards. Keep both calls if you reorder these
                        // steps.
                        form.Close();
                        _productNotice = "تم تحديث المنتج.";
                        saved?.Invoke(product.Id);
                        Products();
                        form.RequestClose();
                    }
                    catch
                    {
                        transaction.Rollback();
                        _store.InvalidateProductDataCache();
                        throw;
                    }
                }
                // Existing products were fully handled above. New recipe products are deferred
                // through the Tag, so only a plain new product reaches AddProduct.
                if (product is not null || recipeEditor is not null && recipeEditor.Modified) return;
                long id = _store.AddProduct(name, selectedKind, category, unit, price, Rate(), 0, barcode, minimum, unitDisplay: unitDisplay, showInPos: position && active && _store.CategoryShownInPos(category), recipeAdminReason: adminReason);
                if (pricing is not null) _store.SetProductSellingPrices(id, pricing);
                if (referenceCost > 0) _store.SetProductReferenceCost(id, referenceCost);
                // A new product is always created first and then archived when "active" is
                // unticked, rather than being created inactive.
                if (!active) _store.SetProductActive(id, false);
                saved?.Invoke(id);
            }, this, "حفظ",
            kind == "service" ? "مثال: طاولة بلياردو 1، الوحدة ساعة، والسعر لكل ساعة. في نقطة البيع استخدم «الكمية»: 0.5 لنصف ساعة أو 1.5 لساعة ونصف. أدخل المدة يدويًا؛ لا يوجد مؤقت تلقائي." : null);
        var barcodeBox = (TextBox)form.FieldControl("barcode");
        var barcodeParent = (Panel)barcodeBox.Parent;
        int barcodePosition = barcodeParent.Children.IndexOf(barcodeBox);
        barcodeParent.Children.Remove(barcodeBox);
        var barcodeRow = new DockPanel();
        var generate = Ui.Button(L.IsEnglish ? "Generate" : "توليد", () => { barcodeBox.Text = _store.NewProductBarcode(); barcodeBox.CaretIndex = barcodeBox.Text.Length; barcodeBox.Focus(); }, true, "GenerateProductBarcode");
        DockPanel.SetDock(generate, Dock.Right);
        barcodeRow.Children.Add(generate);
        barcodeRow.Children.Add(barcodeBox);
        barcodeParent.Children.Insert(barcodePosition, barcodeRow);
        var showInPos = (CheckBox)form.FieldControl("showInPos");
        bool visibilityChosen = false;
        showInPos.ToolTip = L.T("إلغاء التحديد يخفي الصنف من نقطة البيع ومن البحث بالباركود فيها، مع بقائه في المشتريات والمخزون والوصفات. يجب أيضًا أن يكون الصنف نشطًا وتصنيفه ظاهرًا في إعدادات نقطة البيع.");
        showInPos.Click += (_, _) => visibilityChosen = true;
        ((ComboBox)form.FieldControl("kind")).IsEnabled = product is null || product.IsStocked;
        ((ComboBox)form.FieldControl("kind")).SelectionChanged += (_, _) =>
        {
            if (form.Choice("kind") is ProductKind.Service or ProductKind.Recipe)
            {
                var minimum = (TextBox)form.FieldControl("minimum");
                if (form.Text("minimum").Length == 0) minimum.Text = "0";
            }
            if (form.Choice("kind") == ProductKind.Recipe)
            {
                // A recipe defaults to being shown in the sales screen and raw material to hidden,
                // unless the user already clicked the checkbox. Both kinds lock the checkbox.
                if (!visibilityChosen) showInPos.IsChecked = true;
                showInPos.IsEnabled = false;
            }
            else if (form.Choice("kind") == ProductKind.Raw)
            {
                if (!visibilityChosen) showInPos.IsChecked = false;
                showInPos.IsEnabled = false;
            }
            else
                showInPos.IsEnabled = true;
        };
        ConfigureRecipeForForm();

        void ConfigureRecipeForForm()
        {
            if (product?.Kind != ProductKind.Recipe && form.Choice("kind") != ProductKind.Recipe)
                return;
            try
            {
                var components = product is null
                    ? new List<RecipeComponent>()
                    : _store.RecipeComponents(product.Id).ToList();
                recipeEditor = new RecipeEditor(
                    () => _store.Products().Where(p => (product is null || p.Id != product.Id) && p.Kind != ProductKind.Recipe).ToArray(),
                    c => c.ProductId,
                    c => c.Name,
                    c => c.Kind,
                    c => c.Available,
                    c => c.Quantity,
                    c => c.Unit,
                    c => _store.ExpandedRecipeComponents([(c.ProductId, Store.MoneyScale)]),
                    c => c.ResultQuantity,
                    c => c.ResultUnit,
                    (c, _) => [.. _store.RecipeComponents(c.ProductId).Select(ingredient =>
                    {
                        // When the units differ, quantities are scaled by the ratio of unit steps.
                        // A zero ingredient step is treated as 1 to avoid dividing by zero.
                        decimal factor = ingredient.ProductUnit == ingredient.IngredientUnit
                            ? 1
                            : (decimal)ingredient.ProductUnitStep / (ingredient.IngredientUnitStep == 0 ? 1 : ingredient.IngredientUnitStep);
                        return new StockNeed(ingredient.ProductId, ingredient.Name, ((decimal)c.Quantity * Store.MoneyScale) / factor, ingredient.IngredientUnit, c.Name, (int)c.Quantity, c.Unit);
                    })]);
                RecipeEditorView view = new(recipeEditor);
                components.ForEach(c => view.AddComponent(c.ProductId, (decimal)c.Quantity));
                // Loading the existing components must not mark the recipe as edited.
                view.Modified = false;
                Price.Configure(view.QuantityBox, Price.Kind.Quantity);
                BusinessLimits.Apply(view.QuantityBox, BusinessLimitKind.Time);
                TabItem tab = new() { Header = "المكونات والوصفة", Content = view, FlowDirection = L.Flow, ToolTip = L.T("بعد التعديل استخدم Ctrl+S لحفظ التغييرات.") };
                form.AddTab(tab);
                recipeTab = new Frame();
                tab.SetResourceReference(ToolTipService.ToolTipProperty, ProductGuide.FormulaHelp);
                void applyVisibility()
                {
                    bool hasComponents = recipeEditor.Count > 0;
                    bool showingRecipe = form.Choice("kind") == ProductKind.Recipe || hasComponents;
                    if (showingRecipe && !visibilityChosen) showInPos.IsChecked = true;
                    if (showingRecipe)
                    {
                        // Any product showing a recipe, by kind or by having components, is forced
                        // into the sales screen and the checkbox is locked.
                        showInPos.IsChecked = true;
                        showInPos.IsEnabled = false;
                        Scroll.Forget(showInPos);
                    }
                    else if (form.Choice("kind") != ProductKind.Raw)
                        showInPos.IsEnabled = true;
                }
                applyVisibility();
                recipeEditor.Changed += applyVisibility;
                ((ComboBox)form.FieldControl("kind")).SelectionChanged += (_, _) => applyVisibility();
            }
            catch (Exception ex)
            {
                // If the recipe tab cannot be built, the error is shown as a warning and the
                // product form still opens without that tab.
                Ui.Warn(ex.Message);
            }
        }
        return form;
    }
#endif
}
