/*
 * Builds a dialog that previews and prints barcode labels for one product, letting the user set
 * label size, margin, DPI, copies, which barcode to use and whether to show the name and price.
 * Every input change calls Refresh, which parses the fields into BarcodeLabelOptions, asks the
 * Store for a BarcodeLabelPlan, keeps it in the plan field and redraws the preview. When that
 * fails, it clears the plan and disables printing. Draw renders a plan as one FixedPage measured
 * in millimetres, Document repeats that page once per copy, and Print runs Refresh again before
 * sending the pages to a printer whose paper size must match.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Printing;
using Bravivia.Core;
namespace Bravivia.Desktop;

internal sealed class BarcodeLabelWindow : Window
{
    private readonly Store store;
    private readonly long productId;
    private readonly TextBox width, height, copies, margin;
    private readonly ComboBox dpi, codes;
    private readonly CheckBox name, price;
    private readonly ContentControl preview;
    private readonly TextBlock status;
    private readonly Button print;
    /// <summary>
    /// Last plan that built successfully. It is set to null whenever Refresh fails, and Print
    /// checks that before printing.
    /// </summary>
    private BarcodeLabelPlan? plan;

    private static string T(string en, string ar) => L.IsEnglish ? en : ar;

    public BarcodeLabelWindow(Window owner, Store store, long productId)
    {
        this.store = store; this.productId = productId;
        Owner = owner; Title = T("Barcode labels", "ملصقات الباركود"); Width = 720; Height = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)Application.Current.FindResource(typeof(Window));
        KeyboardActions.DialogKeys(this);
        width = new TextBox { Text = "50", Width = 95 };
        height = new TextBox { Text = "30", Width = 95 };
        copies = new TextBox { Text = "1", Width = 95 };
        margin = new TextBox { Text = "1.5", Width = 95 };
        // Refresh casts SelectedItem straight to int, so these items must stay ints. Index 0
        // starts the dialog at 203.
        dpi = new ComboBox { ItemsSource = new[] { 203, 300, 600 }, SelectedIndex = 0, Width = 100 };
        codes = new ComboBox { MinWidth = 220, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        name = new CheckBox { IsChecked = true }; price = new CheckBox { IsChecked = false };
        preview = new ContentControl(); status = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var root = new DockPanel { Margin = new Thickness(20) };
        var actions = Ui.Row();
        print = Ui.Button(T("Print labels", "طباعة الملصقات"), Print, false, "PrintBarcodeLabels");
        actions.Children.Add(print); actions.Children.Add(Ui.Button(T("Close", "إغلاق"), Close, true));
        DockPanel.SetDock(actions, Dock.Bottom); root.Children.Add(actions);
        var panel = new StackPanel();
        panel.Children.Add(Ui.Text(Title, 22, true));
        panel.Children.Add(Ui.Text(T("Choose the label size loaded in your printer. One page equals one label.", "اختر مقاس الملصق الموجود في الطابعة. كل صفحة تعادل ملصقًا واحدًا."), 13, false));
        var presets = new ComboBox { FlowDirection = System.Windows.FlowDirection.LeftToRight, ItemsSource = new[] { "40 × 25 mm", "50 × 25 mm", "50 × 30 mm", "58 × 40 mm", "60 × 40 mm", "100 × 50 mm", T("Custom", "مخصص") }, SelectedIndex = 2, MinWidth = 180 };
        panel.Children.Add(Ui.Row(Ui.Text(T("Size preset", "مقاس جاهز"), 15, false), presets));
        panel.Children.Add(Ui.Row(Field(T("Width (mm)", "العرض (مم)"), width, "LabelWidth"), Field(T("Height (mm)", "الارتفاع (مم)"), height, "LabelHeight"),
            Field(T("Copies", "النسخ"), copies, "LabelCopies"), Field(T("Margin (mm)", "الهامش (مم)"), margin, "LabelMargin"),
            Field("DPI", dpi, "LabelDpi")));
        // If the product has no barcodes, nothing is selected, and Refresh passes null as the
        // chosen code.
        codes.ItemsSource = store.Barcodes(productId); codes.SelectedIndex = 0;
        AutomationProperties.SetAutomationId(codes, "LabelBarcode"); panel.Children.Add(codes);
        name.Content = T("Product name", "اسم الصنف"); price.Content = T("Selling price (before tax)", "سعر البيع (قبل الضريبة)");
        panel.Children.Add(Ui.Row(name, price));
        panel.Children.Add(Ui.Text(T("Uses the saved product and base selling price. For USB/network printers, install the manufacturer's driver. Select the same paper size and actual size (100%) in printer settings. Android uses its available print service; direct Bluetooth printing depends on that service.", "تُستخدم بيانات الصنف المحفوظ وسعر البيع الأساسي. لطابعات USB والشبكة ثبّت تعريف الشركة المصنّعة، واختر مقاس الورق نفسه والطباعة بالحجم الفعلي (100%). يستخدم أندرويد خدمة الطباعة المتاحة؛ ويعتمد البلوتوث على دعمها."), 12, false));
        preview.Margin = new Thickness(6, 18, 6, 10); panel.Children.Add(preview);
        panel.Children.Add(status); root.Children.Add(Ui.Scroll(panel)); Content = root;
        // Handlers are attached only after the fields have their starting text, so the constructor
        // triggers exactly one Refresh, the explicit call at the end.
        foreach (var control in new[] { width, height, copies, margin })
            control.TextChanged += (_, _) => Refresh();
        dpi.SelectionChanged += (_, _) => Refresh();
        codes.SelectionChanged += (_, _) => Refresh();
        name.Click += (_, _) => Refresh(); price.Click += (_, _) => Refresh();
        // A preset writes width and then height, and each write fires TextChanged, so Refresh runs
        // twice. Index 2 (50 × 30) matches the starting text, and this handler is attached
        // afterwards, so it does not fire at startup.
        presets.SelectionChanged += (_, _) =>
        {
            var values = new[] { (40, 25), (50, 25), (50, 30), (58, 40), (60, 40), (100, 50) };
            // The last item, Custom, lies past the table, so it leaves whatever sizes the user
            // typed.
            if (presets.SelectedIndex >= values.Length) return;
            var selected = values[presets.SelectedIndex]; width.Text = selected.Item1.ToString(); height.Text = selected.Item2.ToString();
        };
        InitialFocus.Prefer(this, copies); Refresh();
    }
    private void Refresh()
    {
        try
        {
            // Width, height and margin go through Money.Parse. Copies must be an invariant-culture
            // whole number, so "2.5" raises FormatException and the catch below handles it.
            var options = new BarcodeLabelOptions(Money.Parse(width.Text), Money.Parse(height.Text), (int)dpi.SelectedItem!,
                int.Parse(copies.Text, System.Globalization.CultureInfo.InvariantCulture), name.IsChecked == true, price.IsChecked == true, Money.Parse(margin.Text));
            plan = store.ProductBarcodeLabel(productId, codes.SelectedItem as string, options);
            // The preview box is seven times the label width, capped at 420. For example, 50 mm
            // gives 350, while 100 mm would give 700 and is capped at 420.
            preview.Content = new Viewbox { Width = Math.Min(420, (double)options.WidthMm * 7), Stretch = Stretch.Uniform, Child = Draw(plan) };
            status.Text = $"{T("Preview is enlarged. Printed dimensions: ", "المعاينة مكبّرة. أبعاد الطباعة: ")}{options.WidthMm} × {options.HeightMm} mm · {options.Copies}";
            print.IsEnabled = true;
        }
        catch (Exception ex) when (ex is BusinessException or FormatException or OverflowException)
        {
            plan = null; preview.Content = null;
            status.Text = ex is BusinessException ? L.T(ex.Message) : T("Enter valid dimensions and a whole number of copies.", "أدخل أبعادًا صحيحة وعدد نسخ صحيحًا.");
            print.IsEnabled = false;
        }
    }

    /// <summary>
    /// Used for both the preview and the printed pages, so what is previewed matches what is
    /// printed.
    /// </summary>
    internal static FixedPage Draw(BarcodeLabelPlan p)
    {
        // px is 96 / 25.4, the number of device-independent units in one millimetre, so 50 mm
        // becomes about 189 units. The page is forced left-to-right so bar positions are not
        // mirrored.
        var o = p.Options; const double px = 3.7795275590551185; var page = new FixedPage { Width = (double)o.WidthMm * px, Height = (double)o.HeightMm * px, Background = Brushes.White, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        // The text spans the label width minus a margin on each side and starts at the left
        // margin. It is centred and cut with an ellipsis when too long. top is given in
        // millimetres.
        void Text(string value, decimal top, double size, bool rtl = false)
        { var t = new TextBlock { Text = value, Foreground = Brushes.Black, FontFamily = new FontFamily("Segoe UI"), FontSize = size, TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Width = (double)(o.WidthMm - 2 * o.MarginMm) * px, FlowDirection = rtl ? System.Windows.FlowDirection.RightToLeft : System.Windows.FlowDirection.LeftToRight }; FixedPage.SetLeft(t, (double)o.MarginMm * px); FixedPage.SetTop(t, (double)top * px); page.Children.Add(t); }
        // The name is drawn right-to-left when any character falls in the Arabic block
        // U+0600–U+06FF.
        if (o.ShowName) Text(p.Name, o.MarginMm, 10.2, p.Name.Any(c => c >= '\u0600' && c <= '\u06FF'));
        // Bar X positions and widths come from the plan in millimetres. All bars share the same
        // top and height.
        foreach (var bar in p.Bars)
        { var r = new Rectangle { Width = (double)bar.Width * px, Height = (double)p.BarHeight * px, Fill = Brushes.Black }; FixedPage.SetLeft(r, (double)bar.X * px); FixedPage.SetTop(r, (double)p.BarTop * px); page.Children.Add(r); }
        // The barcode digits are drawn on every label. The price appears only when chosen, at the
        // position the plan gives.
        Text(p.Barcode, p.NumberTop, 9.5); if (o.ShowPrice) Text(p.PriceText, p.PriceTop, 10.2);
        return page;
    }
    /// <summary>
    /// Each copy gets its own freshly drawn page, because one visual element cannot be the child of
    /// two PageContent objects.
    /// </summary>
    internal static FixedDocument Document(BarcodeLabelPlan p)
    {
        var doc = new FixedDocument();
        // Uses the same millimetre conversion as Draw. For example, 50 × 30 mm gives about 189 ×
        // 113.4.
        doc.DocumentPaginator.PageSize = new Size((double)p.Options.WidthMm * 96 / 25.4, (double)p.Options.HeightMm * 96 / 25.4);
        for (var i = 0; i < p.Options.Copies; i++)
        { var content = new PageContent(); ((System.Windows.Markup.IAddChild)content).AddChild(Draw(p)); doc.Pages.Add(content); }
        return doc;
    }
    private void Print()
    {
        // Re-reads the fields so printing never uses a stale plan. It returns silently if the
        // input is invalid.
        Refresh(); if (plan is null) return;
        var printer = new System.Windows.Controls.PrintDialog();
        printer.PrintTicket.PageMediaSize = new PageMediaSize((double)plan.Options.WidthMm * 96 / 25.4, (double)plan.Options.HeightMm * 96 / 25.4);
        // CopyCount is 1 because copies are already separate pages in the document. A higher count
        // would multiply them.
        printer.PrintTicket.PageOrientation = PageOrientation.Portrait; printer.PrintTicket.CopyCount = 1;
        if (printer.ShowDialog() != true) return;
        // Merging with the queue's defaults shows the paper size the driver will actually use, not
        // just the one requested.
        var merged = printer.PrintQueue.MergeAndValidatePrintTicket(printer.PrintQueue.DefaultPrintTicket, printer.PrintTicket);
        var ticket = merged.ValidatedPrintTicket; var size = ticket.PageMediaSize;
        // Allows a difference of 2 units, about 0.53 mm. A missing width or height counts as a
        // mismatch, and printing stops with this message.
        if (size?.Width is not double width || size.Height is not double height || Math.Abs(width - (double)plan.Options.WidthMm * 96 / 25.4) > 2 || Math.Abs(height - (double)plan.Options.HeightMm * 96 / 25.4) > 2)
            throw new BusinessException(T("The printer driver selected a different paper size. Configure the same label width and height in its preferences, then print again.", "اختار تعريف الطابعة مقاس ورق مختلفًا. اضبط عرض الملصق وارتفاعه نفسيهما في تفضيلات الطابعة ثم أعد الطباعة."));
        // The validated ticket replaces the dialog's ticket, and CopyCount is set to 1 again in
        // case the merged ticket changed it.
        printer.PrintTicket = ticket; printer.PrintTicket.CopyCount = 1;
        printer.PrintDocument(Document(plan).DocumentPaginator, T("Bravivia barcode labels", "ملصقات باركود ميزان"));
    }
    /// <summary>
    /// Gives each input a caption and an automation id, and forces left-to-right so numbers read
    /// the same way in the Arabic layout.
    /// </summary>
    private static FrameworkElement Field(string label, Control control, string id)
    {
        AutomationProperties.SetAutomationId(control, id);
        control.FlowDirection = System.Windows.FlowDirection.LeftToRight;
        return new StackPanel { Margin = new Thickness(4), Children = { Ui.Text(label, 12, false), control } };
    }
}
