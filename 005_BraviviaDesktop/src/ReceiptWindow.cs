/*
 * Renders a stored sales or purchase document as a printable invoice in two layouts: a wide A4
 * sheet and a narrow 80 mm thermal receipt. Build turns one InvoicePresentation into a WPF
 * FlowDocument, and SaveHtml writes the same sections as a standalone HTML file. Preview hosts the
 * FlowDocument in a dialog and rebuilds it whenever paper, currency or zoom changes. Printing gets
 * a Build result sized to the printer's printable area and paginates it through InvoicePaginator.
 * PrintTable is a separate, simpler path that prints any DataTable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Bravivia.Core;
using Orientation = System.Windows.Controls.Orientation;
namespace Bravivia.Desktop;
/// <summary>
/// Shared layout helpers feed both the invoice builder and the table printer; every table comes
/// from the Table helper so rows can always be appended to its single row group.
/// </summary>
internal static class ReceiptWindow
{
    /// <summary>
    /// Fixed palette for text, secondary text, hairline rules and zebra striping; the accent colour
    /// is chosen per call instead.
    /// </summary>
    private static readonly Brush Ink=ColorBrush("#19333D"), Muted=ColorBrush("#60717A"), Rule=ColorBrush("#DCE4E8"), Stripe=ColorBrush("#F6F8FA");
    private static Brush ColorBrush(string hex)=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    /// <summary>
    /// Builds one paragraph whose text passes through L.T. Numeric text is forced left-to-right so
    /// digits and signs keep their order inside right-to-left text. When L.IsEnglish is true and
    /// the text is not numeric, Left and Right alignment are swapped, so an Arabic-layout Right
    /// becomes Left; numeric text and non-English layouts keep the alignment they were given. Line
    /// height is 1.55 times the font size, so 12 gives 18.6.
    /// </summary>
    private static Paragraph Text(string value,double size=12,bool bold=false,bool numeric=false,TextAlignment alignment=TextAlignment.Right,Brush? color=null)=>new(new Run(L.T(value))){FontSize=size,FontWeight=bold?FontWeights.SemiBold:FontWeights.Normal,FlowDirection=numeric?FlowDirection.LeftToRight:L.Flow,TextAlignment=numeric||!L.IsEnglish?alignment:alignment switch{TextAlignment.Left=>TextAlignment.Right,TextAlignment.Right=>TextAlignment.Left,_=>alignment},Foreground=color??Ink,Margin=new(0,2,0,2),LineHeight=size*1.55};
    /// <summary>
    /// Muted label followed by a value in a left-to-right span, so phone and tax numbers keep their
    /// digit order after a right-to-left label.
    /// </summary>
    private static Paragraph NumericSuffix(string label,string value,double size=11){var p=Text(label+": ",size,false,false,TextAlignment.Right,Muted);p.Inlines.Add(new Span(new Run(value)){FlowDirection=FlowDirection.LeftToRight});return p;}
    /// <summary>
    /// Column widths are absolute, ratio times the given width. With a content width of 729.7 and
    /// ratios .6 and .4, the columns are 437.82 and 291.88. Exactly one empty row group is added,
    /// and Row depends on it.
    /// </summary>
    private static Table Table(double width,params double[] ratios){var t=new Table{CellSpacing=0,Margin=new(0,10,0,10),FlowDirection=L.Flow};foreach(var ratio in ratios)t.Columns.Add(new(){Width=new(width*ratio)});t.RowGroups.Add(new());return t;}
    /// <summary>
    /// Default padding is 8 horizontally and 7 vertically, with only a half-unit bottom rule drawn
    /// between rows.
    /// </summary>
    private static TableCell Cell(IEnumerable<Block> blocks,Thickness? padding=null)
    {var t=new TableCell{Padding=padding??new(8,7,8,7),BorderBrush=Rule,BorderThickness=new(0,0,0,.5)};foreach(var block in blocks)t.Blocks.Add(block);return t;}
    /// <summary>
    /// Appends to RowGroups[0], so the table must already have a row group; tables from the Table
    /// helper always do. Called with no cells, it adds an empty row that the caller fills in later.
    /// </summary>
    private static TableRow Row(Table table,params TableCell[] cells){var row=new TableRow();foreach(var cell in cells)row.Cells.Add(cell);table.RowGroups[0].Rows.Add(row);return row;}
    /// <summary>
    /// Totals block shared by both layouts. Rows are added in a fixed order: discount, net, tax,
    /// total, returns, paid and outstanding. Rows that depend on a condition are skipped: the
    /// discount rows when Discount is not above zero, the return rows when nothing was returned,
    /// and every rounding row whose value is zero.
    /// </summary>
    private static Table Summary(InvoicePresentation invoice,double width,bool thermal,Brush accent)
    {
        var table=Table(width,.64,.36);table.Margin=new(0,4,0,8);
        if(invoice.Discount>0){Number("المجموع قبل الخصم",invoice.BeforeDiscount);Number("الخصم",-invoice.Discount);}
        RoundingRow("تقريب الصافي",invoice.NetRounding);
        Number(invoice.Discount>0?"الصافي بعد الخصم":"الصافي",invoice.Net);Number("الضريبة",invoice.Tax);
        RoundingRow("تقريب الإجمالي",invoice.TotalRounding);Number("الإجمالي",invoice.Document.Total,true);
        // The after-return net is computed here as Total minus Returned rather than read from the
        // presentation. It is bold but does not get the highlighted total styling.
        if(invoice.Document.Returned>0){Number("المرتجع",-invoice.Document.Returned);RoundingRow("تقريب المرتجع",invoice.ReturnRounding);Number("الصافي بعد المرتجع",invoice.Document.Total-invoice.Document.Returned,false,true);}
        Number("صافي المدفوع",invoice.Document.Paid);
        RoundingRow("تقريب الرصيد",invoice.BalanceRounding);
        Number("المتبقي",invoice.Document.Outstanding,false,true);
        return table;
        // Whole amounts arrive as long values and are formatted by invoice.Amount. Rounding
        // differences are decimals and go through invoice.DisplayNumber instead.
        void Number(string label,long value,bool total=false,bool bold=false)=>DisplayNumber(label,invoice.Amount(value),total,bold);
        void RoundingRow(string label,decimal value){if(value!=0)DisplayNumber(label,invoice.DisplayNumber(value));}
        void DisplayNumber(string label,string value,bool total=false,bool bold=false)
        {
            // Only the grand-total row on A4 gets white text, because it is the only row painted
            // with the accent background.
            var color=total&&!thermal?Brushes.White:Ink;
            // Font sizes depend on layout and row: a thermal total uses 14 for the label and 15
            // for the amount, an A4 total uses 16 and 19, and ordinary rows use 11/12 on thermal
            // and 12/13 on A4.
            var name=Cell([Text(label,total?thermal?14:16:thermal?11:12,bold||total,false,TextAlignment.Right,color)],new(8,4,8,4));
            var amount=Cell([Text(value,total?thermal?15:19:thermal?12:13,bold||total,true,TextAlignment.Right,color)],new(8,4,8,4));
            // The thermal total uses the light stripe rather than the accent, with top and bottom
            // rules replacing the default bottom-only rule.
            if(total){name.Background=amount.Background=thermal?Stripe:accent;name.BorderThickness=amount.BorderThickness=new(0,1,0,1);}
            Row(table,name,amount);
        }
    }
    /// <summary>
    /// Builds the complete invoice document. pageWidth overrides the nominal width, and printing
    /// uses it to fit the printer. currency is handed to InvoicePresentation, which controls how
    /// amounts are shown.
    /// </summary>
    internal static FlowDocument Build(Store store,long id,bool thermal,string? currency=null,double? pageWidth=null)
    {
        // The default widths 793.7 and 302.36 are 210 mm and 80 mm at 96 units per inch. Margins
        // of 32 or 12 on each side leave 729.7 or 278.36 of content. Anything under 160 throws:
        // for example, a thermal page of 180 leaves 156, so a BusinessException is raised before
        // any layout is built.
        var invoice=new InvoicePresentation(store,id,currency);var document=invoice.Document;double width=pageWidth??(thermal?302.36:793.7),margin=thermal?12:32,content=width-2*margin;if(content<160)throw new BusinessException("مساحة الطباعة ضيقة جدًا. راجع مقاس الورق.");Brush accent=thermal?Ink:Ui.Accent;
        // Page width is pinned by setting its minimum, maximum and actual value to the same
        // number. Height is fixed at 1122.52, which is 297 mm, until PrintInvoice replaces it with
        // the printer's height. A single column spans the whole content width.
        var flow=new FlowDocument{FlowDirection=L.Flow,FontFamily=new("Segoe UI"),FontSize=thermal?11:12,Foreground=Ink,PageWidth=width,MinPageWidth=width,MaxPageWidth=width,PageHeight=1122.52,ColumnWidth=content,ColumnGap=0,PagePadding=new(margin,thermal?22:margin,margin,thermal?26:margin),Background=Brushes.White};
        // The presentation is stored on the document so Paginator and Preview can read the same
        // computed values later without rebuilding them.
        flow.Resources["InvoiceData"]=invoice;
        if(thermal)
        {
            // Thermal header: centred company details, then title and number. Address, phone and
            // tax number are each added only when non-empty.
            flow.Blocks.Add(Text(invoice.Company,23,true,false,TextAlignment.Center));if(invoice.Address.Length>0)flow.Blocks.Add(Text(invoice.Address,10,false,false,TextAlignment.Center));if(invoice.Phone.Length>0)flow.Blocks.Add(Text(invoice.Phone,11,false,true,TextAlignment.Center));if(invoice.TaxNumber.Length>0)flow.Blocks.Add(Text("الرقم الضريبي: "+invoice.TaxNumber,10,false,false,TextAlignment.Center));flow.Blocks.Add(Text(invoice.Title,15,true,false,TextAlignment.Center));flow.Blocks.Add(Text(document.Number,13,true,true,TextAlignment.Center));
            // Two-column block: contact and employee on one side, date and status on the other.
            var m=Table(content,.5,.5);Row(m,Cell([Text(invoice.ContactLabel+": "+document.Contact,10),Text("الموظف: "+invoice.Employee,10)]),Cell([Text(invoice.Date,11,false,true),Text(invoice.Status,10,true)]));flow.Blocks.Add(m);
        }
        else
        {
            var top=Table(content,.6,.4);top.Margin=new(0,0,0,14);
            // Also adds the optional address, phone and tax lines to the block list inside the
            // expression that builds the cell.
            var left=Cell(new List<Block>{Text(invoice.Company,29,true,false,TextAlignment.Right,accent)}.Also(b=>{if(invoice.Address.Length>0)b.Add(Text(invoice.Address,12,false,false,TextAlignment.Right,Muted));if(invoice.Phone.Length>0)b.Add(NumericSuffix("هاتف",invoice.Phone,12));if(invoice.TaxNumber.Length>0)b.Add(NumericSuffix("الرقم الضريبي",invoice.TaxNumber,11));}),new(18,0,18,15));
            // The thick accent bottom border on both header cells draws one continuous rule under
            // the A4 header.
            var right=Cell([Text(invoice.Title,25,true,false,TextAlignment.Left,accent),Text(document.Number,15,true,true,L.IsEnglish?TextAlignment.Right:TextAlignment.Left),Text("الموظف: "+invoice.Employee,11,false,false,TextAlignment.Left,Muted),Text("المستودع: "+invoice.Warehouse,10,false,false,TextAlignment.Left,Muted)],new(18,0,18,15));left.BorderBrush=right.BorderBrush=accent;left.BorderThickness=right.BorderThickness=new(0,0,0,3);Row(top,left,right);flow.Blocks.Add(top);
            var meta=Table(content,.4,.2,.2,.2);
            // The single row is created lazily on the first iteration, and each of the four cells
            // is then appended to row 0. This gives one striped strip whose widths follow the
            // 40/20/20/20 column ratios.
            foreach(var (label,value,numeric) in new[]{(invoice.ContactLabel,document.Contact,false),("التاريخ",invoice.Date,true),("حالة الفاتورة",invoice.Status,false),("العملة",invoice.Currency,true)}){var cell=Cell([Text(label,10,false,false,TextAlignment.Right,Muted),Text(value,13,true,numeric)],new(12,8,12,8));cell.Background=Stripe;if(meta.RowGroups[0].Rows.Count==0)Row(meta);meta.RowGroups[0].Rows[0].Cells.Add(cell);}
            flow.Blocks.Add(meta);
        }
        flow.Blocks.Add(Text("تفاصيل الأصناف — المبالغ بـ "+invoice.CurrencyLabel,thermal?10:12,true));
        if(!thermal)flow.Blocks.Add(Text("أسعار الوحدات قبل الضريبة والخصم",10,false,false,TextAlignment.Right,Muted));
        // Thermal keeps three columns (item, quantity, gross amount). A4 uses six columns, and
        // their ratios add up to 1.
        var items=thermal?Table(content,.5,.16,.34):Table(content,.30,.10,.15,.15,.12,.18);items.Margin=new(0,6,0,12);
        // The header is row 0 of the item table. On thermal paper in English, the quantity heading
        // is replaced by the shorter "Qty".
        var header=thermal?new[]{"الصنف","الكمية","المبلغ"}:new[]{"الصنف","الكمية","سعر الوحدة","الصافي","الضريبة","الإجمالي"};var headerRow=Row(items);foreach(var value in header)headerRow.Cells.Add(Cell([Text(thermal&&L.IsEnglish&&value=="الكمية"?"Qty":value,thermal?10:11,true)],new(thermal?4:8,7,thermal?4:8,7)).Also(cell=>cell.Background=thermal?Stripe:Themes.Brush("AccentSoft")));
        for(int i=0;i<document.Lines.Count;i++)
        {
            // Extra lines under the item name. The unit/batch/expiry line appears only when Unit
            // is non-empty, so batch and expiry are hidden for unit-less lines. Thermal also shows
            // the unit price here, because it has no price column. A returned quantity appears
            // only when it is above zero.
            var line=document.Lines[i];var cell=new List<Block>{Text(line.Name,thermal?12:12,true)};if(line.Unit.Length>0)cell.Add(Text("الوحدة: "+line.Unit+(line.BatchCode==null?"":" • دفعة: "+line.BatchCode)+(line.Expiry==null?"":" • الصلاحية: "+line.Expiry),9,false,false,TextAlignment.Right,Muted));if(thermal)cell.Add(Text("سعر الوحدة: "+invoice.Amount(line.UnitPrice),10,false,false,TextAlignment.Right,Muted));if(line.ReturnedQty>0)cell.Add(Text("مرتجع: "+InvoicePresentation.UnitQuantity(line.DisplayReturned),10,false,false,TextAlignment.Right,Muted));
            // Thermal shows only Net plus Tax per line. A4 shows unit price, net, tax and their
            // sum, which matches the six header labels in order.
            var values=new List<TableCell>{Cell(cell,new(thermal?4:8,7,thermal?4:8,7)),Cell([Text(InvoicePresentation.UnitQuantity(line.DisplayQuantity),thermal?11:12,false,true)],new(thermal?4:8,7,thermal?4:8,7))};foreach(var value in thermal?new[]{line.Net+line.Tax}:new[]{line.UnitPrice,line.Net,line.Tax,line.Net+line.Tax})values.Add(Cell([Text(invoice.Amount(value),thermal?11:12,false,true)],new(thermal?4:8,7,thermal?4:8,7)));
            // Striping uses the line index, so the first line (i = 0) stays plain and the second
            // line is striped; the header row is not counted.
            var row=Row(items,values.ToArray());if(i%2==1)foreach(TableCell item in row.Cells)item.Background=Stripe;
        }
        flow.Blocks.Add(items);
        if(thermal)
        {
            flow.Blocks.Add(Summary(invoice,content,true,accent));
        }
        else
        {
            // A4 footer area: notes on the left, totals on the right. The exchange-rate lines
            // appear only when ExchangeNote is non-empty.
            var bottom=Table(content,.52,.48);bottom.Margin=new(0,0,0,12);var notes=Cell(new List<Block>{Text("بيانات الفاتورة",13,true),Text(invoice.CurrencyLabel,12,false,false,TextAlignment.Right,Muted)},new(0,8,20,8));if(invoice.ExchangeNote.Length>0){notes.Blocks.Add(NumericSuffix("عرض محوّل من "+invoice.Basis,invoice.DisplayRateLabel,10));notes.Blocks.Add(Text("قيم العرض مقربة؛ فروق تقريب الملخص موضحة أدناه.",9,false,false,TextAlignment.Right,Muted));}
            if(document.Note.Length>0){notes.Blocks.Add(Text("ملاحظات",12,true));notes.Blocks.Add(Text(document.Note,11));}
            if(document.Lines.Any(l=>l.ReturnedQty>0))notes.Blocks.Add(Text("تظهر الكميات المرتجعة أسفل اسم الصنف، ويعرض الملخص صافي المبلغ بعد المرتجع.",10,false,false,TextAlignment.Right,Muted));
            // The nested summary width subtracts the enclosing cell's 8 + 8 horizontal padding.
            // With 729.7 of content, that is 729.7 × .48 − 16 = 334.26.
            Row(bottom,notes,Cell([Summary(invoice,content*.48-16,false,accent)],new(8,0,8,0)));flow.Blocks.Add(bottom);
        }
        // The payments section appears only when the presentation allows it and there is at least
        // one payment.
        if(invoice.ShowPayments&&invoice.Payments.Count>0)
        {
            flow.Blocks.Add(Text("تفاصيل الدفع",thermal?11:13,true));var payments=thermal?Table(content,.58,.42):Table(content,.32,.18,.25,.25);payments.Margin=new(0,3,0,10);
            if(!thermal)Row(payments,new[]{"الطريقة","العملة","المبلغ","التاريخ"}.Select(label=>Cell([Text(label,10,true,false,TextAlignment.Right,Muted)])).ToArray());
            foreach(var payment in invoice.Payments)
            {
                var blocks=new List<Block>{Text(payment.Method,thermal?10:11)};if(payment.RateNote.Length>0)blocks.Add(Text(payment.RateNote,9,false,true,TextAlignment.Right,Muted));
                // Thermal merges amount and currency into one cell with padding 3 to fit the
                // narrow paper. A4 gets a labelled header row and four separate columns.
                if(thermal)Row(payments,Cell(blocks,new(3)),Cell([Text(payment.Amount+" "+payment.Currency,10,false,true)],new(3)));
                else Row(payments,Cell(blocks),Cell([Text(payment.Currency,11,false,true)]),Cell([Text(payment.Amount,11,false,true)]),Cell([Text(payment.Date,11,false,true)]));
            }
            flow.Blocks.Add(payments);
        }
        // On thermal paper, the note and exchange-rate lines come after payments, because thermal
        // has no side-by-side notes block.
        if(thermal&&document.Note.Length>0)flow.Blocks.Add(Text("ملاحظات: "+document.Note,10));
        if(thermal&&invoice.ExchangeNote.Length>0)flow.Blocks.Add(NumericSuffix("عرض محوّل من "+invoice.Basis,invoice.DisplayRateLabel,9));
        // The footer line with number and date is always added. The footer text above it is added
        // only when set.
        var footer=new Section{BorderBrush=Rule,BorderThickness=new(0,1,0,0),Padding=new(0,10,0,0)};if(invoice.Footer.Length>0)footer.Blocks.Add(Text(invoice.Footer,thermal?11:13,true,false,TextAlignment.Center,accent));footer.Blocks.Add(Text(document.Number+"  •  "+invoice.Date,10,false,true,TextAlignment.Center,Muted));flow.Blocks.Add(footer);
        return flow;
    }
    /// <summary>
    /// Creates, but does not show, the preview dialog. The caller decides how to display the
    /// returned window.
    /// </summary>
    internal static Window Preview(Window owner,Store store,long id)
    {
        var document=store.GetDocument(id);
        var window=new Window{Owner=owner,Title=L.T("معاينة الفاتورة ")+document.Number,Width=1140,Height=900,MinWidth=780,MinHeight=650,WindowStartupLocation=WindowStartupLocation.CenterOwner};
        var shell=new DockPanel{Margin=new(18)};var tools=new StackPanel();tools.Children.Add(Ui.Text("معاينة الفاتورة",26,true));
        // The paper choice starts from the store's saved ReceiptPaper value. The values "A4" and
        // "80mm" are compared as strings throughout this method.
        var paper=new ComboBox{ItemsSource=new[]{new Choice("A4",L.T("فاتورة A4")),new Choice("80mm",L.T("إيصال حراري 80 مم"))},SelectedValuePath="Value",DisplayMemberPath="Label",SelectedValue=store.ReceiptPaper,Width=210};
        AutomationProperties.SetAutomationId(paper,"InvoicePaper");
        // Currency options are the keys of CurrencyRates in sorted order. The initial selection
        // comes from Ui.ViewCurrency.
        var currency=new ComboBox{ItemsSource=store.CurrencyRates().Keys.OrderBy(c=>c).ToArray(),SelectedItem=Ui.ViewCurrency(store.Currency),Width=110};
        AutomationProperties.SetAutomationId(currency,"InvoiceCurrency");
        var zoom=new ComboBox{ItemsSource=new[]{75,100,125},SelectedItem=100,Width=85};
        AutomationProperties.SetAutomationId(zoom,"InvoiceZoom");
        // Profit figures load only for sale documents and only for the admin or accountant role.
        // They are fetched once here, not on each rebuild.
        bool canSeeProfit=document.Kind=="sale"&&store.User.Role is "admin"or"accountant";
        var profit=canSeeProfit?store.InvoiceProfitability(id,null):null;
        // Collapsed when no profit was loaded. The panel sits outside the FlowDocument, so it
        // never reaches printing or HTML export.
        var profitPanel=new WrapPanel{Visibility=profit==null?Visibility.Collapsed:Visibility.Visible,Margin=new(4),ToolTip=L.T("صافي المبيعات بعد الخصم والمرتجعات ودون الضريبة، مع التكلفة التاريخية. هذه المعلومات داخلية ولا تظهر في الإيصال أو ملف الطباعة.")};AutomationProperties.SetAutomationId(profitPanel,"InvoiceProfitSummary");
        var revenueText=Ui.Text("",15,false);var costText=Ui.Text("",15,false);var profitText=Ui.Text("",17,true);AutomationProperties.SetAutomationId(profitText,"InvoiceProfitAmount");
        profitPanel.Children.Add(revenueText);profitPanel.Children.Add(costText);profitPanel.Children.Add(profitText);
        var viewer=new FlowDocumentScrollViewer{IsToolBarVisible=false,MinZoom=50,MaxZoom=200,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,Background=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center};
        AutomationProperties.SetAutomationId(viewer,"InvoicePreview");
        // Rebuilds the entire document on every selection change, rather than editing the existing
        // one.
        void Show()
        {
            // Exits without changing anything if no string currency is selected.
            if(currency.SelectedItem is not string c)return;
            viewer.Document=Build(store,id,paper.SelectedValue is "80mm",c);
            // The viewer width scales with zoom from a base of 338 (thermal) or 830 (A4). For
            // example, 80 mm at 125 % gives 338 × 125 / 100 = 422.5.
            viewer.MaxWidth=(paper.SelectedValue is "80mm"?338:830)*(int)zoom.SelectedItem/100d;
            viewer.Zoom=(int)zoom.SelectedItem;
            // Profit amounts are reformatted through the freshly built presentation, so they
            // follow the currency currently selected.
            if(profit!=null&&viewer.Document.Resources["InvoiceData"] is InvoicePresentation presentation)
            {
                var symbol=" "+Ui.Symbol(presentation.Currency);
                revenueText.Text="صافي المبيعات: "+presentation.Amount(profit.Revenue)+symbol;
                costText.Text="التكلفة: "+presentation.Amount(profit.Cost)+symbol;
                profitText.Text="مجمل الربح: "+presentation.Amount(profit.Profit)+symbol+" • "+profit.Margin.ToString("0.##",CultureInfo.InvariantCulture)+"%";
            }
        }
        // Printing and saving read the paper and currency from the current selections, and build
        // their own output independently of the on-screen document.
        void PrintCurrent()=>PrintInvoice(store,id,paper.SelectedValue is "80mm",currency.SelectedItem as string);
        void SaveCurrent()=>SaveHtml(store,id,thermal:paper.SelectedValue is "80mm",currency:currency.SelectedItem as string);
        var controls=new WrapPanel();controls.Children.Add(Ui.Text("مقاس الورق",15));controls.Children.Add(paper);controls.Children.Add(Ui.Text("العملة",15));controls.Children.Add(currency);controls.Children.Add(Ui.Text("التكبير %",15));controls.Children.Add(zoom);controls.Children.Add(Ui.Button("طباعة",PrintCurrent,false,"PrintReceipt"));controls.Children.Add(Ui.Button("حفظ HTML",SaveCurrent,true,"SaveInvoiceHtml"));controls.Children.Add(Ui.Button("إغلاق",window.Close));
        // The cost-and-profit button uses a different rule from the profit panel: any role except
        // cashier, and only when the owner is a MainWindow.
        if(document.Kind=="sale"&&store.User.Role!="cashier"&&owner is MainWindow main)controls.Children.Add(Ui.Button("التكلفة والربحية",()=>main.InvoiceProfitWindow(id).ShowDialog(),true,"InvoiceProfit"));
        KeyboardActions.DialogKeys(window);
        tools.Children.Add(controls);tools.Children.Add(profitPanel);
        // The estimate notice appears when any profitability line's cost-note column contains the
        // word marking the cost as estimated.
        if(profit!=null&&profit.Lines.Rows.Cast<DataRow>().Any(r=>r["ملاحظة التكلفة"].ToString()!.Contains("تقديري")))
            tools.Children.Add(Ui.Text("بعض الأصناف بتكلفة مفقودة أو صفرية؛ الربح تقديري لهذه الأصناف.",12,false));
        DockPanel.SetDock(tools,Dock.Top);shell.Children.Add(tools);
        var paperArea=new Border{Background=ColorBrush("#E8EDF0"),Padding=new(20),Margin=new(4,12,4,4),Child=viewer,BorderBrush=Rule,BorderThickness=new(1)};
        shell.Children.Add(paperArea);window.Content=shell;
        // Handlers are attached after all controls exist. Show is then called once directly to
        // fill the viewer before the window opens.
        paper.SelectionChanged+=(_,_)=>Show();currency.SelectionChanged+=(_,_)=>Show();zoom.SelectionChanged+=(_,_)=>Show();Show();return window;
    }
    public static void Show(Window owner,Store store,long id)=>Preview(owner,store,id).ShowDialog();
    /// <summary>
    /// Nothing is printed if the dialog is cancelled. The width is the smaller of the nominal paper
    /// width and the printable width, so Build can still throw on a very narrow printer. The height
    /// then comes from the printer.
    /// </summary>
    private static void PrintInvoice(Store store,long id,bool thermal,string? currency)
    {var dialog=new PrintDialog();if(dialog.ShowDialog()!=true)return;var document=Build(store,id,thermal,currency,Math.Min(thermal?302.36:793.7,dialog.PrintableAreaWidth));document.PageHeight=dialog.PrintableAreaHeight;dialog.PrintDocument(Paginator(document),"فاتورة "+store.GetDocument(id).Number);}
    /// <summary>
    /// Uses InvoicePaginator only when Build's presentation resource is present. Any other
    /// FlowDocument gets its default paginator.
    /// </summary>
    internal static DocumentPaginator Paginator(FlowDocument document)=>document.Resources["InvoiceData"] is InvoicePresentation invoice?new InvoicePaginator(((IDocumentPaginatorSource)document).DocumentPaginator,invoice,document.PagePadding):((IDocumentPaginatorSource)document).DocumentPaginator;
    /// <summary>
    /// Writes the invoice as one self-contained HTML file. Each argument falls back when missing:
    /// with no target a save dialog is shown, with no thermal flag the store's paper setting is
    /// used, and with no currency the presentation's default applies.
    /// </summary>
    internal static void SaveHtml(Store store,long id,string? target=null,bool? thermal=null,string? currency=null)
    {
        // Without an explicit flag, thermal layout is used only when the saved paper is exactly
        // "80mm".
        var invoice=new InvoicePresentation(store,id,currency);var document=invoice.Document;bool isThermal=thermal??store.ReceiptPaper=="80mm";
        // The suggested file name is the document number plus -80mm or -A4. Cancelling the dialog
        // returns without writing anything.
        if(target==null){var dialog=new Microsoft.Win32.SaveFileDialog{Filter="HTML (*.html)|*.html",FileName=document.Number+(isThermal?"-80mm":"-A4")+".html"};if(dialog.ShowDialog()!=true)return;target=dialog.FileName;}
        // A single embedded stylesheet serves both layouts. The receipt class overrides the A4
        // rules for 80 mm width. The print media rules repeat table headers on each page and keep
        // rows, totals and footer from splitting across pages.
        const string printCss="*{box-sizing:border-box}body{margin:0;padding:32px;background:#e8edf0;color:#19333d;font:14px 'Segoe UI',Tahoma,Arial,sans-serif}\r\n.sheet{background:white;width:210mm;max-width:100%;margin:auto;padding:12mm;box-shadow:0 8px 30px #19333d15}\r\n.hero{display:flex;justify-content:space-between;gap:24px;border-bottom:3px solid var(--accent);padding-bottom:20px;margin-bottom:20px}\r\nh1,h2,p{margin:0 0 7px}h1{font-size:30px;color:var(--accent)}h2{font-size:25px;color:var(--accent)}.title{text-align:left}.title .num{font-size:16px;font-weight:600}\r\n.muted{color:#60717a;font-size:12px}.meta{display:grid;grid-template-columns:2fr 1fr 1fr 1fr;background:#f6f8fa;padding:12px;gap:16px;margin-bottom:20px}.meta b{display:block;margin-top:5px}\r\n.num{direction:ltr;unicode-bidi:isolate;text-align:right;font-variant-numeric:tabular-nums;overflow-wrap:anywhere}\r\n.section{font-size:14px;font-weight:600;margin:16px 0 8px}table{width:100%;border-collapse:collapse;table-layout:fixed}\r\nth{background:#edf3f4;font-weight:600}td,th{padding:10px 8px;border-bottom:1px solid #dce4e8;text-align:right;vertical-align:top;overflow-wrap:anywhere}tbody tr:nth-child(even){background:#f6f8fa}\r\n.items th:nth-child(1){width:30%}.items th:nth-child(2){width:10%}.items th:nth-child(3){width:15%}.items th:nth-child(4){width:15%}.items th:nth-child(5){width:12%}.items th:nth-child(6){width:18%}\r\n.bottom{display:grid;grid-template-columns:1.08fr 1fr;gap:28px;margin:16px 0}.summary td:last-child{width:38%}.summary .grand{background:var(--accent);color:white;font-size:20px;font-weight:700}.summary .balance{font-weight:700}\r\n.payments{font-size:12px}.payments th:nth-child(1){width:32%}.payments th:nth-child(2){width:18%}.payments th:nth-child(3),.payments th:nth-child(4){width:25%}\r\nfooter{border-top:1px solid #dce4e8;margin-top:18px;padding-top:16px;text-align:center}footer strong{color:var(--accent)}.note{white-space:pre-wrap}\r\n.receipt{width:80mm;padding:4mm;font-size:11px}.receipt .hero{display:block;text-align:center;border-bottom:1px solid #60717a;padding-bottom:10px;margin-bottom:10px}.receipt .title{text-align:center}.receipt h1{font-size:23px;color:#19333d}.receipt h2{font-size:15px;color:#19333d}.receipt .title .num{text-align:center}.receipt .meta{grid-template-columns:1fr 1fr;padding:6px;gap:6px;margin-bottom:10px}\r\n.receipt .items th:nth-child(1){width:50%}.receipt .items th:nth-child(2){width:16%}.receipt .items th:nth-child(3){width:34%}.receipt td,.receipt th{padding:7px 3px}.receipt .bottom{display:block;margin:10px 0}.receipt .grand{background:#f6f8fa;color:#19333d;font-size:16px}.receipt .section{font-size:11px}.receipt .muted{font-size:10px}.receipt .payments{font-size:10px}.receipt .payments th:first-child{width:58%}.receipt .payments th:nth-child(2){width:42%}.receipt footer strong{color:#19333d}\r\n@media print{body{background:white;margin:0;padding:0}.sheet{box-shadow:none;max-width:none;width:auto;padding:0}.receipt{width:72mm}thead{display:table-header-group}tr{break-inside:avoid}.bottom,footer{break-inside:avoid}}";
        // Color.ToString yields #AARRGGBB, and keeping the last six characters drops the alpha:
        // #FF087F75 becomes #087F75, which is then exposed to the CSS as --accent.
        var accent=((Ui.Accent as SolidColorBrush)?.Color.ToString())??"#FF087F75";accent="#"+accent[^6..];
        // The page size and margin rules are appended after the shared CSS and differ between
        // thermal (auto size, 4 mm) and A4 (12 mm).
        var b=new System.Text.StringBuilder("<!doctype html><html lang='ar' dir='rtl'><head><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>"+Html(invoice.Title)+" "+Html(document.Number)+"</title><style>"+printCss+"@page{size:"+(isThermal?"auto":"A4")+";margin:"+(isThermal?"4mm":"12mm")+"}</style></head><body><article class='sheet"+(isThermal?" receipt":"")+"' style='--accent:"+accent+"'>");
        b.Append("<header class='hero'><div><h1>"+Html(invoice.Company)+"</h1>");
        if(invoice.Address.Length>0)b.Append("<p class='muted'>"+Html(invoice.Address)+"</p>");
        if(invoice.Phone.Length>0)b.Append("<p class='muted'>هاتف: <bdi dir='ltr'>"+Html(invoice.Phone)+"</bdi></p>");
        if(invoice.TaxNumber.Length>0)b.Append("<p class='muted'>الرقم الضريبي: <bdi dir='ltr'>"+Html(invoice.TaxNumber)+"</bdi></p>");
        b.Append("</div><div class='title'><h2>"+Html(invoice.Title)+"</h2><p class='num'>"+Html(document.Number)+"</p><p class='muted'>الموظف: "+Html(invoice.Employee)+"</p></div></header><section class='meta'>");
        // Same four meta fields as the FlowDocument. Numeric values get the num class, which
        // isolates them left-to-right.
        foreach(var (label,value,numeric) in new[]{(invoice.ContactLabel,document.Contact,false),("التاريخ",invoice.Date,true),("حالة الفاتورة",invoice.Status,false),("العملة",invoice.Currency,true)})b.Append("<div><span class='muted'>"+Html(label)+"</span><b"+(numeric?" class='num'":"")+">"+Html(value)+"</b></div>");
        b.Append("</section><p class='muted'>"+Html("المستودع: "+invoice.Warehouse)+"</p>");b.Append("<p class='section'>تفاصيل الأصناف — المبالغ بـ "+Html(invoice.CurrencyLabel)+"</p>");if(!isThermal)b.Append("<p class='muted'>أسعار الوحدات قبل الضريبة والخصم</p>");b.Append("<table class='items'><thead><tr>");
        foreach(var h in isThermal?new[]{"الصنف","الكمية","المبلغ"}:new[]{"الصنف","الكمية","سعر الوحدة","الصافي","الضريبة","الإجمالي"})b.Append("<th>"+Html(h)+"</th>");b.Append("</tr></thead><tbody>");
        foreach(var line in document.Lines)
        {
            b.Append("<tr><td><strong>"+Html(line.Name)+"</strong>");
            if(line.Unit.Length>0)b.Append("<div class='muted'>"+Html("الوحدة: "+line.Unit+(line.BatchCode==null?"":" • دفعة: "+line.BatchCode)+(line.Expiry==null?"":" • الصلاحية: "+line.Expiry))+"</div>");
            if(isThermal)b.Append("<div class='muted'>سعر الوحدة: <bdi dir='ltr'>"+Html(invoice.Amount(line.UnitPrice))+"</bdi></div>");
            if(line.ReturnedQty>0)b.Append("<div class='muted'>مرتجع: <bdi dir='ltr'>"+Html(InvoicePresentation.UnitQuantity(line.DisplayReturned))+"</bdi></div>");
            b.Append("</td><td class='num'>"+Html(InvoicePresentation.UnitQuantity(line.DisplayQuantity))+"</td>");
            // The amount columns match the FlowDocument layout: one gross column on thermal, four
            // on A4.
            foreach(var value in isThermal?new[]{line.Net+line.Tax}:new[]{line.UnitPrice,line.Net,line.Tax,line.Net+line.Tax})b.Append("<td class='num'>"+Html(invoice.Amount(value))+"</td>");
            b.Append("</tr>");
        }
        b.Append("</tbody></table><section class='bottom'><div class='notes'>");
        if(!isThermal)b.Append("<p class='section'>بيانات الفاتورة</p><p>"+Html(invoice.CurrencyLabel)+"</p>");
        if(invoice.ExchangeNote.Length>0)b.Append("<p class='muted'>عرض محوّل من "+Html(invoice.Basis)+" • <bdi dir='ltr'>"+Html(invoice.DisplayRateLabel)+"</bdi></p><p class='muted'>قيم العرض مقربة؛ فروق تقريب الملخص موضحة أدناه.</p>");
        if(document.Note.Length>0)b.Append("<p class='note'>"+Html(document.Note)+"</p>");
        b.Append("</div><table class='summary'><tbody>");
        // Mirrors Summary's row order and conditions. The grand and balance classes stand in for
        // the bold and highlighted styling.
        if(invoice.Discount>0){Row("المجموع قبل الخصم",invoice.BeforeDiscount);Row("الخصم",-invoice.Discount);}
        Rounding("تقريب الصافي",invoice.NetRounding);
        Row(invoice.Discount>0?"الصافي بعد الخصم":"الصافي",invoice.Net);Row("الضريبة",invoice.Tax);
        Rounding("تقريب الإجمالي",invoice.TotalRounding);Row("الإجمالي",document.Total,"grand");
        if(document.Returned>0){Row("المرتجع",-document.Returned);Rounding("تقريب المرتجع",invoice.ReturnRounding);Row("الصافي بعد المرتجع",document.Total-document.Returned);}
        Row("صافي المدفوع",document.Paid);
        Rounding("تقريب الرصيد",invoice.BalanceRounding);
        Row("المتبقي",document.Outstanding,"balance");
        b.Append("</tbody></table></section>");
        if(invoice.ShowPayments&&invoice.Payments.Count>0)
        {b.Append("<p class='section'>تفاصيل الدفع</p><table class='payments'><thead><tr>"+(isThermal?"<th>الطريقة</th><th>المبلغ</th>":"<th>الطريقة</th><th>العملة</th><th>المبلغ</th><th>التاريخ</th>")+"</tr></thead><tbody>");foreach(var p in invoice.Payments)b.Append("<tr><td>"+Html(p.Method)+(p.RateNote.Length>0?"<div class='muted num'>"+Html(p.RateNote)+"</div>":"")+"</td>"+(isThermal?"<td class='num'>"+Html(p.Amount+" "+p.Currency)+"</td>":"<td class='num'>"+Html(p.Currency)+"</td><td class='num'>"+Html(p.Amount)+"</td><td class='num'>"+Html(p.Date)+"</td>")+"</tr>");b.Append("</tbody></table>");}
        b.Append("<footer><p><strong>"+Html(invoice.Footer)+"</strong></p><p class='muted num'>"+Html(document.Number)+" • "+Html(invoice.Date)+"</p></footer></article></body></html>");
        var html=b.ToString();
        // For English, the document direction is flipped. Then every run of text between two tags
        // is HTML-decoded, passed to L.T, and re-encoded only if the result differs; runs that
        // come back unchanged are kept byte-for-byte.
        if(L.IsEnglish){html=html.Replace("lang='ar' dir='rtl'","lang='en' dir='ltr'",StringComparison.Ordinal);html=System.Text.RegularExpressions.Regex.Replace(html,"(?<=>)[^<]+(?=<)",m=>{var decoded=System.Net.WebUtility.HtmlDecode(m.Value);var translated=L.T(decoded);return translated==decoded?m.Value:System.Net.WebUtility.HtmlEncode(translated);});}
        // UTF-8 is written without a byte-order mark. The page declares its charset in a meta tag.
        File.WriteAllText(target,html,new System.Text.UTF8Encoding(false));
        // Local helpers close over the builder and the presentation. Rounding rows are written
        // only when non-zero, exactly as in Summary.
        void Row(string label,long value,string style="")=>b.Append("<tr class='"+style+"'><td>"+Html(label)+"</td><td class='num'>"+Html(invoice.Amount(value))+"</td></tr>");
        void Rounding(string label,decimal value){if(value!=0)b.Append("<tr><td>"+Html(label)+"</td><td class='num'>"+Html(invoice.DisplayNumber(value))+"</td></tr>");}
    }
    /// <summary>
    /// Formats with the invariant culture and treats null as an empty string, so every inserted
    /// value is HTML-encoded.
    /// </summary>
    private static string Html(object?value)=>System.Net.WebUtility.HtmlEncode(Convert.ToString(value,CultureInfo.InvariantCulture)??"");
    /// <summary>
    /// Narrows the page to the printable width and sets its height to the printable height. The
    /// column is kept at least 100 wide, and the uses the default paginator.
    /// </summary>
    private static void Print(FlowDocument doc){var dialog=new PrintDialog();if(dialog.ShowDialog()!=true)return;doc.PageWidth=Math.Min(doc.PageWidth,dialog.PrintableAreaWidth);doc.PageHeight=dialog.PrintableAreaHeight;doc.ColumnWidth=Math.Max(100,doc.PageWidth-24);dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator,"ميزان");}
    /// <summary>
    /// Prints any grid as a titled table using only the columns that Ui.VisibleData keeps.
    /// </summary>
    public static void PrintTable(Window owner,string title,DataTable data){
        data=Ui.VisibleData(data);
        var doc=new FlowDocument{FlowDirection=L.Flow,FontFamily=new("Segoe UI"),FontSize=10,PageWidth=1120,ColumnWidth=1080,PagePadding=new(20)};doc.Blocks.Add(new Paragraph(new Run(title)){FontSize=22,FontWeight=FontWeights.Bold});
        var t=new Table();var group=new TableRowGroup();var header=new TableRow();foreach(DataColumn c in data.Columns)header.Cells.Add(new(new Paragraph(new Run(c.Caption))){FontWeight=FontWeights.Bold});group.Rows.Add(header);
        // Each cell is the invariant-culture string of its value, with null becoming empty. A
        // light bottom rule separates rows.
        foreach(DataRow r in data.Rows){var row=new TableRow();foreach(var item in r.ItemArray)row.Cells.Add(new(new Paragraph(new Run(Convert.ToString(item,CultureInfo.InvariantCulture)??""))){BorderBrush=Brushes.LightGray,BorderThickness=new(0,0,0,1)});group.Rows.Add(row);}t.RowGroups.Add(group);doc.Blocks.Add(t);Print(doc);}
}
/// <summary>
/// The Also extension runs an action on a value and returns that same value, so objects can be
/// configured inside an expression; it is used for the A4 header block and the item header cells.
/// </summary>
internal static class ReceiptExtensions
{
    public static T Also<T>(this T value,Action<T> action){action(value);return value;}
}
