/*
 * Builds the product dialogs of the main window, all reading and writing through the shared
 * _store. The options window stacks tabs for units, extra barcodes and, for admins only, per-list
 * unit prices, and reopens the unit form to add or edit a unit. That form refuses a factor change
 * while the open sale cart or purchase still holds lines in that unit. The import window keeps one
 * captured row list that file, template and demo actions replace; each replacement reruns the
 * store's preview, and only a fully valid preview unlocks the commit. Deleting an invoice opens
 * its own window and refreshes the invoice list when it returns true.
 */
#pragma warning disable CS8632, IL2026, IL3050
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Bravivia.Core;
using Bravivia.Infrastructure;

namespace Bravivia.Desktop;

public sealed partial class MainWindow : Window
{
    internal Window ProductOptionsWindow(long productId)
    {
        // Single throws when no product has this id, so callers must pass an existing id; products
        // are read with the false argument used throughout this file.
        var p = _store.Products(false).Single(a => a.Id == productId);
        var w = new Window { Owner = this, Title = L.T("وحدات وباركودات وأسعار: ") + p.Name, Width = 980, Height = 720, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var dock = new DockPanel { Margin = new Thickness(20) };
        var h = Ui.Text(p.Name + " • وحدة التخزين: " + p.Unit, 24, true);
        DockPanel.SetDock(h, Dock.Top); dock.Children.Add(h);
        var tabs = new TabControl();

        var unitsPanel = new DockPanel();
        var unitGrid = Ui.Grid(new DataTable());
        AutomationProperties.SetAutomationId(unitGrid, "ProductUnits");
        // Rows are anonymous objects whose property names become the grid's column headers; the
        // edit button reads the unit-name property back by reflection, so renaming it here breaks
        // editing.
        void refreshUnits() => unitGrid.ItemsSource = _store.Units(p.Id).Select(u => new { الوحدة = u.Name, التحويل = u.Factor + " " + p.Unit, شراء_افتراضي = L.T(u.PurchaseDefault ? "1" : "0"), بيع_افتراضي = L.T(u.SaleDefault ? "1" : "0") }).ToList();
        // Both buttons reload the grid only when the unit form returns true; edit does nothing
        // without a selected row or when the name property is null.
        var unitButtons = Ui.Row(Ui.Button("وحدة جديدة", () => { if (UnitForm(p.Id).ShowDialog() == true) refreshUnits(); }, true, "AddProductUnit"), Ui.Button("تعديل الوحدة", () => { if (unitGrid.SelectedItem is { } row) { var unitName = row.GetType().GetProperty("الوحدة")!.GetValue(row)?.ToString(); if (unitName is not null && UnitForm(p.Id, unitName).ShowDialog() == true) refreshUnits(); } }));
        // Keyboard toolbar actions target the edit button by its caption, so this caption must
        // match the button's caption above.
        KeyboardActions.Toolbar(unitGrid, unitButtons, "تعديل الوحدة");
        DockPanel.SetDock(unitButtons, Dock.Top); unitsPanel.Children.Add(unitButtons); unitsPanel.Children.Add(unitGrid);
        tabs.Items.Add(new TabItem { Header = L.T("الوحدات والتحويل"), Content = unitsPanel });
        // Initial fill of the unit grid; later fills happen only after a saved unit form.
        refreshUnits();

        var barcodes = new StackPanel();
        barcodes.Children.Add(Ui.Text("الباركود الأساسي: " + (p.Barcode.Length == 0 ? "غير محدد" : p.Barcode), 18, true));
                barcodes.Children.Add(Ui.Text("أدخل باركودًا إضافيًا واحدًا في كل سطر. جميعها تعمل في البحث والمسح بنقطة البيع والمشتريات.", 14));
        // The primary barcode is left out of the box, so the box holds only the extra barcodes
        // that the save below replaces.
        var extras = new TextBox { Text = string.Join(Environment.NewLine, _store.Barcodes(productId).Where(x => x != p.Barcode)), AcceptsReturn = true, Height = 230, FlowDirection = FlowDirection.LeftToRight, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AutomationProperties.SetAutomationId(extras, "AdditionalBarcodes");
        barcodes.Children.Add(extras);
        // Splitting on both CR and LF with empty entries removed treats Windows line ends as one
        // break: "A1\r\n\r\n B2 " saves ["A1", "B2"]. Saving also closes the whole options window.
        barcodes.Children.Add(Ui.Button("حفظ الباركودات", () => { _store.SaveBarcodes(productId, extras.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)); w.Close(); }, false, "SaveBarcodes"));
        tabs.Items.Add(new TabItem { Header = L.T("الباركودات"), Content = barcodes });

        // The price-list tab is built only for the "admin" role; other users see units and
        // barcodes only.
        if (_store.User.Role == "admin")
        {
            var priceTab = new StackPanel();
            priceTab.Children.Add(Ui.Text("سعر خاص لكل قائمة ووحدة. عند غياب سعر خاص يُستخدم السعر الأساسي.", 15));
            // Index 0 preselects the first price list so loadPrice has a list to read on first
            // call.
            var list = new ComboBox { ItemsSource = _store.PriceLists(true), SelectedValuePath = "Id", DisplayMemberPath = "Name", SelectedIndex = 0 };
            AutomationProperties.SetAutomationId(list, "ProductPriceList");
            // Preselects the unit returned by the one-argument Unit overload, so the first price
            // shown is for that unit.
            var unit = new ComboBox { ItemsSource = _store.Units(productId).Select(u => u.Name).ToList(), SelectedItem = _store.Unit(productId).Name };
            AutomationProperties.SetAutomationId(unit, "PriceUnit");
            // Unit names are reloaded each time the drop-down opens, so units added in the units
            // tab appear here without reopening the window.
            unit.DropDownOpened += (_, _) => unit.ItemsSource = _store.Units(productId).Select(u => u.Name).ToList();
            var amount = new AmountBox();
            AutomationProperties.SetAutomationId(amount, "ListPriceAmount");
            void loadPrice()
            {
                // The box shows the price the list resolves for that unit: its own price, else the
                // price it inherits. If the selected value is not a long, list 1 is used.
                amount.Text = Ui.ViewInput(_store.SellingPrice(productId, unit.SelectedItem.ToString(), list.SelectedValue as long? ?? 1), _baseCurrency);
            }
            // Changing either the list or the unit reloads the shown price, keeping the box in
            // step with the pair that Save will write to.
            list.SelectionChanged += (_, _) => loadPrice(); unit.SelectionChanged += (_, _) => loadPrice();
            priceTab.Children.Add(list); priceTab.Children.Add(unit);
            priceTab.Children.Add(Ui.Text("السعر — " + Ui.ViewCurrency(_baseCurrency), 15));
            priceTab.Children.Add(amount);
            // The amount is converted from the display currency to base before storing, the
            // reverse of the conversion used when loading.
            priceTab.Children.Add(Ui.Row(Ui.Button("حفظ السعر", () => { _store.SetListPrice(productId, unit.SelectedItem.ToString(), (long)list.SelectedValue, Ui.ToBase(amount.Text, Ui.ViewCurrency(_baseCurrency), _baseCurrency)); Ui.Info("تم حفظ سعر القائمة لهذه الوحدة."); }, false, "SaveListPrice"), Ui.Button("قائمة أسعار جديدة", () => PriceListForm(list), true, "NewPriceList")));
            // Fills the amount box for the preselected list and unit before the tab is shown.
            loadPrice();
            tabs.Items.Add(new TabItem { Header = L.T("قوائم الأسعار"), Content = priceTab });
        }
        // The close bar and the tabs are both added to the dock; the tabs come last so they fill
        // the space left over.
        var closeBar = Ui.Row(Ui.Button("إغلاق", w.Close));
        DockPanel.SetDock(closeBar, Dock.Bottom); dock.Children.Add(closeBar);
        dock.Children.Add(tabs);
        w.Content = dock;
        return w;
    }
    internal FormWindow UnitForm(long productId, string? name = null)
    {
        // A null name opens the form for a new unit; otherwise the existing unit supplies the
        // starting factor and default flags.
        var p = _store.Products(false).Single(a => a.Id == productId);
        var existing = name is null ? null : _store.Unit(productId, name);
        // The factor defaults to 1 and is formatted with the invariant culture, so the field reads
        // "1" or "12.5" whatever the user's locale.
        return new FormWindow("وحدة وتحويل: " + p.Name, [
            new("name", "اسم الوحدة", name ?? ""),
            new("factor", "1 من هذه الوحدة = كم " + p.Unit + "؟", (existing?.Factor ?? 1m).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("purchase", "وحدة الشراء الافتراضية", existing?.PurchaseDefault == true ? "1" : "0", Flag: true),
            new("sale", "وحدة البيع الافتراضية", existing?.SaleDefault == true ? "1" : "0", Flag: true)], f =>
        {
            // The match uses the name as typed in the form, not the name the form opened with,
            // ignoring case, so typing "box" edits an existing "Box".
            var old = _store.Units(productId).FirstOrDefault(u => u.Name.Equals(f.Get("name"), StringComparison.OrdinalIgnoreCase));
            // Example: "Box" saved with factor 12 is changed to 24 while the cart holds a "box"
            // line of this product, so the save is refused. Lines with no unit count as the
            // product's storage unit.
            if (old is not null && old.Factor != f.Number("factor") && _cart.Concat(_purchase).Any(l => l.ProductId == productId && (l.Unit ?? p.Unit).Equals(old.Name, StringComparison.OrdinalIgnoreCase)))
                throw new BusinessException("أفرغ سلة الصنف قبل تغيير عامل وحدته.");
            // The flag fields hold "1" or "0", so only "1" sets a default.
            _store.SaveUnit(productId, f.Get("name"), f.Number("factor"), f.Get("purchase") == "1", f.Get("sale") == "1");
        }, this, "حفظ", "مثال: إذا كانت وحدة التخزين غرامًا، 1 كغ = 1,000 غرام. إذا كانت قطعة، يمكن تعريف كرتونة = 12 قطعة.");
    }
    internal Window ImportProductsWindow(IReadOnlyList<ProductImportRow>? initial = null)
    {
        var w = new Window { Owner = this, Title = L.T("استيراد الأصناف من Excel / CSV"), Width = 1080, Height = 740, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var dock = new DockPanel { Margin = new Thickness(16) };
        var controls = new StackPanel();
        var title = Ui.Text("استيراد الأصناف — معاينة قبل الحفظ", 22, true);
        controls.Children.Add(title);
        var explanation = L.IsEnglish ? "Prices are in " + _baseCurrency + ". The template includes 300 demonstration products across 20 categories. Sample prices are illustrative; no opening stock is imported." : "الأسعار بعملة " + _baseCurrency + ". القالب يحتوي 300 صنف تجريبي ضمن 20 تصنيفًا. الأسعار أمثلة للتجربة، ولا يُضاف رصيد مخزون.";
        var intro = Ui.Text(explanation, 14);
        intro.ToolTip = explanation;
        controls.Children.Add(intro);
        var update = new CheckBox { Content = L.T("تحديث الأصناف الموجودة حسب الباركود"), IsChecked = false, FontSize = 14, Margin = new Thickness(4, 6, 4, 6) };
        AutomationProperties.SetAutomationId(update, "ImportUpdateExisting");
        var report = Ui.Text("اختر الملف لمعاينته.", 14, true);
        AutomationProperties.SetAutomationId(report, "ImportSummary");
        // rows starts as the rows passed in, or empty, and is replaced by each file or demo load;
        // the selection handler and the commit read whatever list it holds at that moment.
        var grid = Ui.Grid(new DataTable()); AutomationProperties.SetAutomationId(grid, "ImportPreview"); var rows = initial ?? Array.Empty<ProductImportRow>();
        var details = Ui.Text("", 12); AutomationProperties.SetAutomationId(details, "ImportDetails");
        var detailScroll = Ui.Scroll(details); detailScroll.MaxHeight = 80;
        // Any change of grid selection shows the details of the selected row.
        grid.SelectionChanged += (_, _) => ShowImportDetails(grid, details, rows);
        var commit = Ui.Button("اعتماد الاستيراد", () =>
        {
            // Existing products are updated only when the update box is ticked; without it the
            // preview refuses them and commit stays disabled.
            var (inserted, updated) = _store.ImportProducts(rows, update.IsChecked == true);
            Ui.Info($"اكتمل الاستيراد: {inserted} صنف جديد، {updated} صنف محدث."); w.Close(); Products();
        }, false, "CommitProductImport");
        // The preview is Core's: each row with its error, refused rows keep commit disabled.
        // Prices stay in the base currency, as the file gives them.
        string source = "";
        void preview()
        {
            var table = new DataTable();
            // The row-number column is typed int so it sorts numerically; all other columns are
            // strings.
            foreach (var c in new[] { "الملف", "السطر", "الاسم", "الباركود", "التصنيف", "الوحدة", "السعر", "الملاحظات" }) table.Columns.Add(c, c == "السطر" ? typeof(int) : typeof(string));
            table.Columns["السعر"]!.Caption = "السعر (" + _baseCurrency + ")";
            // An empty row list skips the store call; the preview depends on the update flag, so
            // refused and accepted rows change when it is toggled.
            var checkedRows = rows.Count == 0 ? [] : _store.PreviewProductImport(rows, update.IsChecked == true);
            // The notes column shows the row's error if there is one, otherwise whether the row
            // will update an existing product or be added.
            foreach (var r in checkedRows) table.Rows.Add(source, r.Data.Row, r.Data.Name, r.Data.Barcode, r.Data.Category, r.Data.Unit, r.Data.Price.ToString(System.Globalization.CultureInfo.InvariantCulture), r.Error ?? L.T(r.ExistingId > 0 ? "تحديث صنف موجود" : "جاهز"));
            grid.ItemsSource = table.DefaultView;
            // Commit needs at least one row and no errors at all: 299 valid rows plus 1 invalid
            // keeps it disabled.
            commit.IsEnabled = checkedRows.Count > 0 && checkedRows.All(r => r.Error == null);
            // With no rows the report keeps its earlier text, such as the currency hint or the
            // missing-file message.
            if (checkedRows.Count > 0) report.Text = $"المعاينة: {checkedRows.Count(r => r.Error == null)} صالحة، {checkedRows.Count(r => r.Error != null)} تحتاج تصحيح. الافتراضي إضافة جديدة؛ ولن يُحدّث موجود إلا بعد تفعيل مفتاح التحديث. لم يُحفظ شيء بعد؛ استخدم زر اعتماد الاستيراد عند الاقتناع بالمعاينة.";
        }
        var fileTools = new WrapPanel();
        fileTools.Children.Add(Ui.Button("اختيار ملف", () =>
        {
            if (!Ui.Confirm(L.T("سيفتح النظام ملفًا ويحضّر معاينة. الحفظ لا يتم إلا بعد استخدام زر اعتماد الاستيراد."))) return;
            var file = Ui.FirstFile(w);
            if (file is null) { report.Text = "لا يوجد ملف مناسب."; return; }
            // The new rows replace the old ones before preview runs, and source labels each grid
            // row with the file's name.
            rows = ProductImportFile.Read(file.FullName); source = file.Name; preview();
            // The first row's name is shown only when the grid has items. Otherwise a hint is
            // shown.
            details.Text = rows.FirstOrDefault()?.Name is { } first && grid.Items.Count > 0 ? first : "اختر صنفًا من المعاينة لعرض بياناته كاملة.";
        }, true, "ChooseProductImport"));
        fileTools.Children.Add(Ui.Button("قالب Excel — 300 صنف", () => { if (Ui.SaveFile("products-300.xlsx", "Excel|*.xlsx") is { } p) ProductImportFile.WriteTemplate(p, _baseCurrency, L.Language); }, true, "SaveExcelProductTemplate"));
        fileTools.Children.Add(Ui.Button("قالب CSV — 300 صنف", () => { if (Ui.SaveFile("products-300.csv", "CSV UTF-8|*.csv") is {} p) ProductImportFile.WriteTemplate(p, _baseCurrency, L.Language); }, true, "SaveCsvProductTemplate"));
        // The demo rows replace the current list and take the demo label as their source; their
        // first name is shown in the details.
        fileTools.Children.Add(Ui.Button("معاينة 300 صنف تجريبي", () => { rows = ProductImportFile.DemoRows(_baseCurrency, L.Language); source = "قالب تجريبي"; preview(); details.Text = rows[0].Name; }, true, "PreviewDemoProducts"));
        ToolbarMenu.Group(fileTools, "القوالب والعرض التجريبي", "ProductTemplates", new[] { "SaveExcelProductTemplate", "SaveCsvProductTemplate", "PreviewDemoProducts" });
        var detailExpander=new Expander { Header=L.T("تفاصيل الصنف المحدد"),Content=detailScroll,IsExpanded=true,Margin=new Thickness(4),FontSize=13 };
        controls.Children.Add(fileTools); controls.Children.Add(update); controls.Children.Add(report); controls.Children.Add(detailExpander);
        // Ticking the box retitles the window and commit button and reruns the preview, because
        // the store accepts existing products only in update mode.
        update.Checked += (_, _) => { title.Text = "تحديث الأصناف الموجودة حسب الباركود"; commit.Content = L.T("اعتماد التحديث والإضافة"); intro.Text = update.IsChecked == true ? "سيقوم الاعتماد الثاني بتعديل الأصناف التي تطابق الباركود وإضافة الأصناف الجديدة. راجع الجدول أولاً." : "اختر الملف لمعاينته."; preview(); };
        // Unticking restores the insert-only captions and reruns the preview, so rows matching
        // existing products are refused again.
        update.Unchecked += (_, _) => { title.Text = "استيراد الأصناف — معاينة قبل الحفظ"; commit.Content = L.T("اعتماد الاستيراد"); intro.Text = "اختر الملف لمعاينته."; preview(); };
        DockPanel.SetDock(controls, Dock.Top); dock.Children.Add(controls);
        var actions = new WrapPanel(); actions.Children.Add(commit); actions.Children.Add(Ui.Button("إلغاء", w.Close, true, "CancelProductImport"));
        DockPanel.SetDock(actions, Dock.Bottom); dock.Children.Add(actions); dock.Children.Add(grid); w.Content = dock;
        // compact caches the last layout, so the panel and font are changed only when the state
        // flips; changes that alter the width return before anything is measured.
        bool? compact = null; w.SizeChanged += (_, e) => { if (e.WidthChanged) return; bool value = w.ActualWidth < 980 || w.ActualHeight < 680; if (value == compact) return; compact = value; fileTools.Orientation = value ? Orientation.Vertical : Orientation.Horizontal; grid.FontSize = value ? 10 : 12; };
        // The first row is selected once the window shows, so its details are on view.
        w.Loaded += (_, _) => { if (grid.Items.Count > 0) grid.SelectedIndex = 0; };
        // The opening preview shows any rows passed in as initial; with none, the grid stays empty
        // and commit stays disabled.
        report.Text = "الأسعار بعملة " + _baseCurrency + ". القالب يحتوي 300 صنف تجريبي ضمن 20 تصنيفًا. اختر الملف لمعاينته."; preview();
        return w;
    }

    private void DeleteInvoiceDialog(long id)
    {
        // The invoice list is reloaded only when the deletion window closes with a true result.
        if (new InvoiceDeletionWindow(this, _store, id).ShowDialog() == true) Invoices();
    }
}
