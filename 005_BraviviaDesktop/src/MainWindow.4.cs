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
        // Single throws if the product id is not found among the products returned.
        var p = _store.Products(false).Single(a => a.Id == productId);
        var w = new Window { Owner = this, Title = L.T("وحدات وباركودات وأسعار: ") + p.Name, Width = 980, Height = 720, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var dock = new DockPanel { Margin = new Thickness(20) };
        var h = Ui.Text(p.Name + " • وحدة التخزين: " + p.Unit, 24, true);
        DockPanel.SetDock(h, Dock.Top); dock.Children.Add(h);
        var tabs = new TabControl();

        var unitsPanel = new DockPanel();
        var unitGrid = Ui.Grid(new DataTable());
        AutomationProperties.SetAutomationId(unitGrid, "ProductUnits");
        // The anonymous property names become the grid column headers, and the edit button depends
        // on them. Default flags are shown as "1" or "0".
        void refreshUnits() => unitGrid.ItemsSource = _store.Units(p.Id).Select(u => new { الوحدة = u.Name, التحويل = u.Factor + " " + p.Unit, شراء_افتراضي = Ui.T(u.PurchaseDefault ? "1" : "0"), بيع_افتراضي = Ui.T(u.SaleDefault ? "1" : "0") }).ToList();
        // This reads the unit name back by reflection from the anonymous row built in
        // refreshUnits. The property name "الوحدة" must stay the same in both places.
        var unitButtons = Ui.Row(Ui.Button("وحدة جديدة", () => UnitForm(p.Id).Show(), true, "AddProductUnit"), Ui.Button("تعديل الوحدة", () => { if (unitGrid.SelectedItem is { } row) { var unitName = row.GetType().GetProperty("الوحدة")!.GetValue(row)?.ToString(); if (unitName is not null) UnitForm(p.Id, unitName).Show(); } }));
        KeyboardActions.Toolbar(unitGrid, unitButtons, "تعديل الوحدة");
        DockPanel.SetDock(unitButtons, Dock.Top); unitsPanel.Children.Add(unitButtons); unitsPanel.Children.Add(unitGrid);
        tabs.Items.Add(new TabItem { Header = L.T("الوحدات والتحويل"), Content = unitsPanel });
        refreshUnits();

        var barcodes = new StackPanel();
        barcodes.Children.Add(Ui.Text("الباركود الأساسي: " + (p.Barcode.Length == 0 ? "غير محدد" : p.Barcode), 18, true));
                barcodes.Children.Add(Ui.Text("أدخل باركودًا إضافيًا واحدًا في كل سطر. جميعها تعمل في البحث والمسح بنقطة البيع والمشتريات.", 14));
        // The primary barcode is left out of the text box so that saving does not store it again
        // as an extra.
        var extras = new TextBox { Text = string.Join(Environment.NewLine, _store.Barcodes(productId).Where(x => x != p.Barcode)), AcceptsReturn = true, Height = 230, FlowDirection = FlowDirection.LeftToRight, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AutomationProperties.SetAutomationId(extras, "AdditionalBarcodes");
        barcodes.Children.Add(extras);
        // Saving the barcodes also closes the whole options window.
        barcodes.Children.Add(Ui.Button("حفظ الباركودات", () => { _store.AddBarcodes(productId, extras.Text); w.Close(); }, false, "SaveBarcodes"));
        tabs.Items.Add(new TabItem { Header = L.T("الباركودات"), Content = barcodes });

        // The price-list tab is built only for the "admin" role. Other users see units and
        // barcodes only.
        if (_store.User.Role == "admin")
        {
            var priceTab = new StackPanel();
            priceTab.Children.Add(Ui.Text("سعر خاص لكل قائمة ووحدة. عند غياب سعر خاص يُستخدم السعر الأساسي.", 15));
            var list = new ComboBox { ItemsSource = _store.PriceLists(true), SelectedValuePath = "Id", DisplayMemberPath = "Name", SelectedIndex = 0 };
            AutomationProperties.SetAutomationId(list, "ProductPriceList");
            var unit = new ComboBox { ItemsSource = _store.Units(productId).Select(u => u.Name).ToList(), SelectedItem = _store.Unit(productId).Name };
            AutomationProperties.SetAutomationId(unit, "PriceUnit");
            // The unit list is reloaded each time it opens, so units added through UnitForm while
            // this window is open show up.
            unit.DropDownOpened += (_, _) => unit.ItemsSource = _store.Units(productId).Select(u => u.Name).ToList();
            var amount = new AmountBox();
            AutomationProperties.SetAutomationId(amount, "ListPriceAmount");
            void loadPrice()
            {
                // The cast assumes a price list is selected. SelectedIndex = 0 picks the first
                // list when at least one exists.
                var price = _store.ListPrice(productId, (long)list.SelectedValue, unit.SelectedItem.ToString());
                // With no list-specific price, the box shows the normal sale price for that unit.
                // If the selected value is not a long, list 1 is used.
                amount.Amount = price is null ? _store.SaleUnitPrice(productId, unit.SelectedItem.ToString(), (int)(list.SelectedValue as long? ?? 1)) : _store.DisplayToBase(price.Value);
            }
            list.SelectionChanged += (_, _) => loadPrice(); unit.SelectionChanged += (_, _) => loadPrice();
            priceTab.Children.Add(list); priceTab.Children.Add(unit);
            priceTab.Children.Add(Ui.Text("السعر — " + Ui.ViewCurrency(_baseCurrency), 15));
            priceTab.Children.Add(amount);
            // The amount is converted from base to display currency before storing, the reverse of
            // the conversion used when loading.
            priceTab.Children.Add(Ui.Row(Ui.Button("حفظ السعر", () => { _store.SetListPrice(productId, (long)list.SelectedValue, unit.SelectedItem.ToString(), _store.BaseToDisplay(amount.Amount)); Ui.Info("تم حفظ سعر القائمة لهذه الوحدة."); }, false, "SaveListPrice"), Ui.Button("قائمة أسعار جديدة", PriceListForm, true, "NewPriceList")));
            loadPrice();
            tabs.Items.Add(new TabItem { Header = L.T("قوائم الأسعار"), Content = priceTab });
        }
        var closeBar = Ui.Row(Ui.Button("إغلاق", w.Close));
        DockPanel.SetDock(closeBar, Dock.Bottom); dock.Children.Add(closeBar);
        dock.Children.Add(tabs);
        w.Content = dock;
        return w;
    }
    internal FormWindow UnitForm(long productId, string? name = null)
    {
        var p = _store.Products(false).Single(a => a.Id == productId);
        var existing = name is null ? null : _store.Unit(productId, name);
        return new FormWindow("وحدة وتحويل: " + p.Name, [
            new("name", "اسم الوحدة", name ?? ""),
            new("factor", "1 من هذه الوحدة = كم " + p.Unit + "؟", (existing?.Factor ?? 1m).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("purchase", "وحدة الشراء الافتراضية", existing?.PurchaseDefault == true ? "1" : "0", choice: true),
            new("sale", "وحدة البيع الافتراضية", existing?.SaleDefault == true ? "1" : "0", choice: true)], f =>
        {
            // Unit names are matched without regard to case, so "Box" and "box" are the same unit
            // here.
            var old = _store.Units(productId).FirstOrDefault(u => u.Name.Equals(f.Get("name"), StringComparison.OrdinalIgnoreCase));
            // A factor change is refused while any sale-cart or purchase line for this product
            // still uses this unit. Those lines were priced and counted with the old factor. A
            // line with no unit counts as the stock unit.
            if (old is not null && old.Factor != f.Number("factor") && _cart.Concat(_purchase).Any(l => l.ProductId == productId && (l.Unit ?? p.Unit).Equals(old.Name, StringComparison.OrdinalIgnoreCase)))
                throw new BusinessException("أفرغ سلة الصنف قبل تغيير عامل وحدته.");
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
        // The handlers below all share `rows`. Choosing a file or the demo replaces it, and commit
        // saves whatever it holds at that moment.
        var grid = Ui.Grid(new DataTable()); AutomationProperties.SetAutomationId(grid, "ImportPreview"); var rows = initial ?? Array.Empty<ProductImportRow>();
        var details = Ui.Text("", 12); AutomationProperties.SetAutomationId(details, "ImportDetails");
        var detailScroll = Ui.Scroll(details); detailScroll.MaxHeight = 80;
        grid.SelectionChanged += (_, _) =>
        {
            // This guards against a grid index that falls outside `rows`, since the grid and
            // `rows` are reassigned separately.
            if (grid.SelectedItem is null || grid.SelectedIndex < 0 || grid.SelectedIndex >= rows.Count) return;
            var r = rows[grid.SelectedIndex]; details.Text = r.Name + Environment.NewLine + r.Describe(); r.DisplayDetails(_baseCurrency,11,25);
        };
        var commit = Ui.Button("اعتماد الاستيراد", () =>
        {
            // Commit is refused unless the update box is ticked, so saving always runs with
            // updates of existing products allowed.
            if (update.IsChecked != true) { Ui.Warn("فعّل التحديث قبل اعتماد الملف الذي يحتوي أصنافًا موجودة."); return; }
            var (inserted, updated, skipped) = _store.CommitImport(rows, true);
            Ui.Info($"اكتمل الاستيراد: {inserted} صنف جديد، {updated} صنف محدث، {skipped} سطر متجاوز."); w.Close();
        }, false, "CommitProductImport");
        var fileTools = new WrapPanel();
        fileTools.Children.Add(Ui.Button("اختيار ملف", () =>
        {
            // Nothing is read until the user confirms. The preview itself never saves anything.
            if (!LibrarySafety.ConfirmAutomation(w, L.T("تأكيد اختيار ملف استيراد"), L.T("سيفتح النظام ملفًا ويحضّر معاينة. الحفظ لا يتم إلا بعد استخدام زر اعتماد الاستيراد."))) return;
            var file = Ui.FirstFile(w);
            if (file is null) { report.Text = "لا يوجد ملف مناسب."; return; }
            rows = ProductExchange.ReadFile(file);
            grid.ItemsSource = rows.Select(r => new { الملف = file.Name, السطر = r.Line, الاسم = r.Name, الباركود = r.Barcode, المعرف = r.ExternalId, الرمز = r.Code, الوحدة = r.Unit, سعر_الشراء = r.PurchasePrice, سعر_البيع = r.SalePrice, التصنيف = r.Category, الحالة = r.Valid ? "جاهز" : string.Join("؛ ", r.Errors) });
            // The first valid row's name is shown only when the grid has items. Otherwise a hint
            // is shown.
            details.Text = rows.FirstOrDefault(r => r.Valid)?.Name is { } first && grid.Items.Count > 0 ? first : "اختر صنفًا من المعاينة لعرض بياناته كاملة.";
            rows.Where(r=>r.Valid).Take(1).ToList().ForEach(r=>r.DisplayDetails(_baseCurrency,11,25));
            report.Text = $"المعاينة: {rows.Count(r => r.Valid)} صالحة، {rows.Count(r => !r.Valid)} تحتاج تصحيح. الافتراضي إضافة جديدة؛ ولن يُحدّث موجود إلا بعد تفعيل مفتاح التحديث. لم يُحفظ شيء بعد؛ استخدم زر اعتماد الاستيراد عند الاقتناع بالمعاينة.";
        }, true, "ChooseProductImport"));
        fileTools.Children.Add(Ui.Button("قالب Excel — 300 صنف", () => { var t = ProductExchange.ExcelTemplate(); if (Ui.SaveFile(t.Name, "Excel|*.xlsx") is { } p) { ExchangeTemplates.WriteExcel(p); } }, true, "SaveExcelProductTemplate"));
        fileTools.Children.Add(Ui.Button("قالب CSV — 300 صنف", () => { var t=ExchangeTemplates.ProductCsv(); if (Ui.SaveFile(t.Name,"CSV UTF-8|*.csv") is {} p) ExchangeTemplates.WriteCsv(p,t.Recognized); }, true, "SaveCsvProductTemplate"));
        fileTools.Children.Add(Ui.Button("معاينة 300 صنف تجريبي", () => { rows = ProductExchange.ParseCsv(ProductExchange.DemoCsv()); grid.ItemsSource = rows.Select(r => new { الملف = "قالب تجريبي", السطر = r.Line, الاسم = r.Name, الباركود = r.Barcode, المعرف = r.ExternalId, الرمز = r.Code, الوحدة = r.Unit, سعر_الشراء = r.PurchasePrice, سعر_البيع = r.SalePrice, التصنيف = r.Category, الحالة = r.Valid ? "جاهز" : string.Join("؛ ", r.Errors) }); details.Text = rows[0].Name; rows[0].DisplayDetails(_baseCurrency,11,25); report.Text = $"المعاينة: {rows.Count(r => r.Valid)} صالحة، {rows.Count(r => !r.Valid)} تحتاج تصحيح. الافتراضي إضافة جديدة؛ ولن يُحدّث موجود إلا بعد تفعيل مفتاح التحديث. لم يُحفظ شيء بعد؛ استخدم زر اعتماد الاستيراد عند الاقتناع بالمعاينة."; }, true, "PreviewDemoProducts"));
        ToolbarMenu.Group(fileTools, "القوالب والعرض التجريبي", "ProductTemplates", new[] { "SaveExcelProductTemplate", "SaveCsvProductTemplate", "PreviewDemoProducts" });
        var detailExpander=new Expander { Header=L.T("تفاصيل الصنف المحدد"),Content=detailScroll,IsExpanded=true,Margin=new Thickness(4),FontSize=13 };
        controls.Children.Add(fileTools); controls.Children.Add(update); controls.Children.Add(report); controls.Children.Add(detailExpander);
        update.Checked += (_, _) => { title.Text = "تحديث الأصناف الموجودة حسب الباركود"; commit.Content = L.T("اعتماد التحديث والإضافة"); intro.Text = update.IsChecked == true ? "سيقوم الاعتماد الثاني بتعديل الأصناف التي تطابق الباركود وإضافة الأصناف الجديدة. راجع الجدول أولاً." : "اختر الملف لمعاينته."; };
        update.Unchecked += (_, _) => { title.Text = "استيراد الأصناف — معاينة قبل الحفظ"; commit.Content = L.T("اعتماد الاستيراد"); intro.Text = "اختر الملف لمعاينته."; };
        DockPanel.SetDock(controls, Dock.Top); dock.Children.Add(controls);
        var actions = new WrapPanel(); actions.Children.Add(commit); actions.Children.Add(Ui.Button("إلغاء", w.Close, true, "CancelProductImport"));
        DockPanel.SetDock(actions, Dock.Bottom); dock.Children.Add(actions); dock.Children.Add(grid); w.Content = dock;
        // The layout only changes when the compact state flips, so repeated size events at the
        // same state do nothing. Below 980 wide or 680 high counts as compact. The null start
        // means the first qualifying event always applies a layout.
        bool? compact = null; w.SizeChanged += (_, e) => { if (e.WidthChanged) return; bool value = w.ActualWidth < 980 || w.ActualHeight < 680; if (value == compact) return; compact = value; fileTools.Orientation = value ? Orientation.Vertical : Orientation.Horizontal; grid.FontSize = value ? 10 : 12; };
        // The refresh is queued at Background priority so that it runs after the window has
        // finished its first layout.
        w.Loaded += (_, _) => { rows.Where(r=>r.Valid).Take(1).ToList().ForEach(r=>r.DisplayDetails(_baseCurrency)); Dispatcher.BeginInvoke(()=>grid.RefreshRows(),System.Windows.Threading.DispatcherPriority.Background); };
        report.Text = "الأسعار بعملة " + _baseCurrency + ". القالب يحتوي 300 صنف تجريبي ضمن 20 تصنيفًا. اختر الملف لمعاينته.";
        return w;
    }

    private void DeleteInvoiceDialog(long id)
    {
        // The invoice list is reloaded only when the dialog reports true.
        if (new InvoiceDeletionWindow(this, _store, id).ShowDialog() == true) Invoices();
    }
}
