/*
 * Builds two screens for the main window: a report of sold or purchased invoice lines, and a
 * window for entering manual journal entries, with a list of saved drafts. InvoiceItems rebuilds
 * its whole page on every change. Each control stores its choice in an _itemReport field and calls
 * InvoiceItems again, so those fields are the only state that lasts between rebuilds.
 * JournalWindow keeps a collection of JournalRow objects that the grid edits directly. Local
 * functions redraw the balance summary, carry the header description into line notes and add
 * balancing rows. Saving goes through _store.SaveJournalEntry, then closes the window and opens
 * Accounting.
 */
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using Bravivia.Core;
using Bravivia.Infrastructure;
using static Bravivia.Desktop.L;

namespace Bravivia.Desktop;
public sealed partial class MainWindow
{
    /// <summary>
    /// Creates a new control tree on each call and hands it to SetPage. Filter, search, category
    /// and grouping handlers all end by calling InvoiceItems(kind) again.
    /// </summary>
    internal void InvoiceItems(string kind)
    {
        // Switching between sales and purchases clears the search text, so a term typed for one
        // kind is not applied to the other. A rebuild of the same kind keeps it.
        if (kind != _itemReportKind) _itemReportSearch = "";
        _itemReportKind = kind;
        // "All periods" spans from the earliest date up to today. Dates are passed as invariant
        // yyyy-MM-dd strings.
        // The empty choice is "All categories"; the store returns only the chosen category's lines.
        var category=string.IsNullOrEmpty(_itemReportCategory)?null:_itemReportCategory;
        // Any kind other than "sale" gets the purchase title and is shown as the purchase report.
        var report=_store.InvoiceItems(kind,_itemReportAll?"0001-01-01":_itemReportFrom.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),_itemReportAll?Store.Today:_itemReportTo.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),category,false); var title=kind=="sale"?"تفاصيل الأصناف المباعة":"تفاصيل الأصناف المشتراة";
        // The grid shows a display table built from the report lines, grouped by category when
        // _itemReportGrouped is set. The listed column names and the base currency are passed to
        // Ui.Display.
        var raw=report.Lines.DefaultView; var display=Ui.Display(InvoiceItemReports.Select(report.Lines,null,_itemReportGrouped),_baseCurrency,"سعر الوحدة","الصافي","الضريبة","الإجمالي","التكلفة","مجمل الربح"); var grid=Ui.Grid(display);Id(grid,"InvoiceItemsGrid"); var root=new DockPanel();
        var top=new StackPanel(); var from=Ui.DateInput(_itemReportFrom);Id(from,"InvoiceItemsFrom"); var to=Ui.DateInput(_itemReportTo);Id(to,"InvoiceItemsTo");
        var all=new CheckBox{Content=T("كل الفترات"),IsChecked=_itemReportAll,VerticalAlignment=VerticalAlignment.Center,Margin=new(5),ToolTip=T("ألغِ التحديد لاختيار فترة معينة")};Id(all,"InvoiceItemsAllDates");
        var salesButton=Ui.Button("الأصناف المباعة",()=>InvoiceItems("sale"),kind!="sale","SoldItems");salesButton.ToolTip=T("تفاصيل الأصناف المباعة");
        // The third argument is false for the button of the kind already shown. The purchases
        // button is added only when the user's role is not "cashier".
        var purchasesButton=Ui.Button("الأصناف المشتراة",()=>InvoiceItems("purchase"),kind!="purchase","PurchasedItems");purchasesButton.ToolTip=T("تفاصيل الأصناف المشتراة");var toolbar=Ui.Row(salesButton);if(_store.User.Role!="cashier")toolbar.Children.Add(purchasesButton);
        // Opens the invoice list filtered to the current kind through the two flags.
        var invoicesButton=Ui.Button("الفواتير",()=>Sales(kind,kind=="sale",kind=="purchase"),true);toolbar.Children.Add(invoicesButton);
        // Needs exactly one selected row whose number column holds a long; otherwise a message is
        // shown. The button is disabled while the grouped view is on.
        var openInvoice=Ui.Button("فتح الفاتورة",()=>{if(grid.SelectedItems.Count!=1||grid.SelectedItems[0] is not DataRowView rv||rv["الرقم"]is not(long i))Message("اختر سطرًا واحدًا لفتح فاتورته");else Sales(kind,kind=="sale",kind=="purchase",i);},true,"OpenItemInvoice");openInvoice.IsEnabled=!_itemReportGrouped;toolbar.Children.Add(openInvoice);
        toolbar.Children.Add(Ui.Button("تصدير",()=>Ui.Export(grid,title),true));toolbar.Children.Add(Ui.Button("طباعة",()=>ReceiptWindow.PrintTable(this,title,display),true,"PrintInvoiceItems"));toolbar.Children.Add(all);top.Children.Add(toolbar);
        // A cleared date picker falls back to today. Both dates are stored without a time part
        // before the page is rebuilt.
        var dates=Ui.Row(Ui.Row(Ui.Text("من"),from),Ui.Row(Ui.Text("إلى"),to),Ui.Button("تطبيق الفترة",()=>{_itemReportFrom=from.SelectedDate is DateTime f?f.Date:DateTime.Today;_itemReportTo=to.SelectedDate is DateTime d?d.Date:DateTime.Today;InvoiceItems(kind);},true,"ApplyInvoiceItemsRange"));dates.Visibility=_itemReportAll?Visibility.Collapsed:Visibility.Visible;Id(dates,"InvoiceItemsDateFilters");top.Children.Add(dates);
        // Ticking or clearing "all periods" stores the flag, hides or shows the date row and
        // rebuilds the page. Checked and Unchecked both route here.
        void refreshRange(object sender,RoutedEventArgs args){_itemReportAll=all.IsChecked==true;dates.Visibility=_itemReportAll?Visibility.Collapsed:Visibility.Visible;InvoiceItems(kind);}
        all.Checked+=refreshRange;all.Unchecked+=refreshRange;
        // The list starts with an empty value meaning all categories. The current selection is
        // appended, and Distinct drops the duplicate, so the selection stays in the list even when
        // the report's categories lack it. SelectedValue is set here, before any SelectionChanged
        // handler exists, so building the combo does not start a rebuild.
        var categories=new ComboBox{MinWidth=180,MaxWidth=300,ItemsSource=new[]{new Choice("",Bilingual("All categories","كل التصنيفات"))}.Concat(report.Categories.Concat(_itemReportCategory==null?Array.Empty<string>():new[]{_itemReportCategory}).Distinct().Select(c=>new Choice(c,c))).ToArray(),SelectedValuePath="Value",SelectedValue=_itemReportCategory??""};Id(categories,"InvoiceItemsCategory");
        // An empty value chosen here is stored as "" and turned into null by the category line at
        // the top before it reaches the store.
        var grouped=new CheckBox{Content=Bilingual("Group by category","تجميع حسب التصنيف"),IsChecked=_itemReportGrouped,Margin=new(6),VerticalAlignment=VerticalAlignment.Center};Id(grouped,"InvoiceItemsGrouped");categories.ToolTip=T("التصنيف");AutomationProperties.SetName(categories,T("التصنيف"));categories.MinWidth=140;categories.Width=180;categories.SelectionChanged+=(s,a)=>{_itemReportCategory=categories.SelectedValue as string;InvoiceItems(kind);};
        // Click fires only on user action, so setting IsChecked in the initializer does not start
        // a rebuild loop.
        grouped.Click+=(s,a)=>{_itemReportGrouped=grouped.IsChecked==true;InvoiceItems(kind);};var search=new TextBox{Text=_itemReportSearch,Margin=new(6),ToolTip=T("ابحث بالصنف أو الفاتورة أو التصنيف أو الجهة أو المستودع")};Id(search,"InvoiceItemsSearch");AutomationProperties.SetName(search,"بحث في تفاصيل الأصناف");
        // Four columns: the category list and the grouping box size to content, the search box
        // takes the remaining width, and the totals sit at the far end.
        var totals=new WrapPanel{Margin=new Thickness(6,0,6,0),VerticalAlignment=VerticalAlignment.Center};Id(totals,"InvoiceItemsTotals");var controls=new Grid();controls.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});controls.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});controls.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});controls.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});controls.Children.Add(categories);Grid.SetColumn(search,1);controls.Children.Add(search);Grid.SetColumn(grouped,2);controls.Children.Add(grouped);Grid.SetColumn(totals,3);controls.Children.Add(totals);top.Children.Add(controls);
        // The grid height follows the page, leaving 210 pixels for the controls, but never drops
        // below 420. For example, a 900-high page gives 690 and a 500-high page gives 420.
        var explanation=Ui.Text("كل سطر حركة فعلية بتاريخها؛ المرتجعات تظهر بكميات ومبالغ سالبة. اضغط مرتين على السطر لفتح الفاتورة.",12);top.Children.Add(explanation);grid.ToolTip=explanation.Text;root.SizeChanged+=(s,a)=>grid.MaxHeight=Math.Max(420,a.NewSize.Height-210);
        // The search is applied to the shown view with LIKE over display columns 0, 1, 3 and 4;
        // TableSearch escapes the text so that quotes and wildcards match literally. The totals are
        // then recomputed from the filtered rows' stored amounts.
        void filter(){TableSearch.Apply(grid,display.DefaultView,TableSearch.Contains(search.Text,display.Columns[0].ColumnName,display.Columns[1].ColumnName,display.Columns[3].ColumnName,display.Columns[4].ColumnName));totals.Children.Clear();foreach(var column in InvoiceItemReports.AmountColumns.Where(display.Columns.Contains)){var source=TableSorting.MoneySource(display,column)!;totals.Children.Add(Ui.Text($"{T(column)}: {Ui.Amount(display.DefaultView.Cast<DataRowView>().Sum(r=>r.Row[source] is long v?v:0L),_baseCurrency)}",12));}}
        // The search text goes into _itemReportSearch so it survives rebuilds, and filter() runs
        // once so totals appear before any typing. Double-click applies the same single-row check
        // as the open-invoice button. Export and print are grouped under one toolbar menu.
        search.TextChanged+=(s,a)=>{_itemReportSearch=search.Text;filter();};filter();KeyboardActions.Toolbar(grid,toolbar,"فتح الفاتورة");ToolbarMenu.Group(toolbar,"طباعة / تصدير","InvoiceItemsOutput",new[]{"تصدير","PrintInvoiceItems"},false,null);KeyboardActions.OpenOnDoubleClick(grid,()=>{if(grid.SelectedItems.Count==1&&grid.SelectedItems[0] is DataRowView rv&&rv["الرقم"] is long i)Sales(kind,kind=="sale",kind=="purchase",i);});
        // The warning is added only when the report holds a positive amount of older returns
        // without item detail.
        if (report.UnallocatedLegacyReturns > 0) top.Children.Add(Alert($"توجد مرتجعات قديمة بقيمة {Ui.Amount(report.UnallocatedLegacyReturns, _baseCurrency)} لا تحفظ تفاصيل الأصناف. الإجماليات أدناه تخص السطور المحفوظة فقط؛ راجع سجل الفواتير للإجمالي المالي الكامل."));
        // The callback lets SetPage rebuild the same report kind later.
        DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);root.Children.Add(Ui.Card(TableTotals.Wrap(grid, _baseCurrency,"الصافي","الضريبة","الإجمالي","التكلفة","مجمل الربح"),new Thickness(4)));SetPage(title,root,()=>InvoiceItems(kind));
    }

    /// <summary>
    /// Opens an empty entry; the draft overload does all the work.
    /// </summary>
    internal Window JournalWindow()
    {
        return JournalWindow(null);
    }

    /// <summary>
    /// Returns the window without showing it, so the caller chooses between ShowDialog and Show. A
    /// draft fills the header and lines; without one the window starts with one empty row.
    /// </summary>
    internal Window JournalWindow(JournalEntry? draft)
    {
        // One shared collection feeds every row's account picker, so refreshAccounts updates all
        // of them at once. Each choice's value is the account code, and its label is the code and
        // name.
        var accounts = new ObservableCollection<Choice>();
        // Only the accounts Core allows in manual journals are offered.
        void refreshAccounts()
        {accounts.Clear();foreach(DataRow a in _store.JournalAccounts().Rows)accounts.Add(new((string)a["الحساب"],$"{a["الحساب"]}  ·  {a["الاسم"]}"));}
        refreshAccounts();
        // Currency rates are read once and used by the rate line, the currency pickers and every
        // new row for the window's lifetime. Compact shrinks footer and header buttons to a common
        // small size.
        var rates = _store.CurrencyRates(); Button Compact(Button button) { button.Padding = new Thickness(10, 5, 10, 5); button.MinHeight = 32; button.Height = 34; button.FontSize = 12; button.Margin = new Thickness(3); return button; }
        var w = new Window { Owner = this, Title = T(draft == null ? "قيد يومية جديد" : "مسودة قيد يومية"), WindowState = WindowState.Maximized, MinWidth = 600, MinHeight = 440, WindowStartupLocation = WindowStartupLocation.CenterOwner };KeyboardActions.DialogKeys(w);
        var root = new DockPanel { Margin = new Thickness(14) }; var head = new StackPanel(); head.Children.Add(Ui.Text(draft == null ? "قيد يومية جديد" : "مسودة قيد يومية", 21, true));
        var desc = new TextBox { Text = draft?.Description ?? "", ToolTip = T("وصف القيد"), MinHeight = 36 };Id(desc, "JournalDescription");head.Children.Add(desc);
        // A new account is added through the account dialog, and the pickers reload the list.
        var date = Ui.DateInput(draft == null ? DateTime.Today : DateTime.ParseExact(draft.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture));date.MinWidth=145;date.Width=145;Id(date,"JournalDate");var copy = new CheckBox { Content = T("نسخ الوصف إلى الأسطر الجديدة"), IsChecked = draft?.CopyDescription == true, Margin = new Thickness(10, 4, 10, 4) };Id(copy,"CopyJournalDescription");copy.FontSize=12;copy.MaxWidth=200;copy.Margin=new Thickness(6,2,6,2); head.Children.Add(Ui.Row(Ui.Text("التاريخ",12), date, copy,Compact(Ui.Button("حساب جديد", () => { AccountDialog(w); refreshAccounts(); },true,"NewJournalAccount"))));
        // Each rate shows with up to four decimals and no trailing zeros; a rate of 1.25000 shows
        // as "1.25".
        var rateText=string.Join("   ·   ",rates.Select(r=>$"{r.Key}: {r.Value:0.####}"));
        var rateDisplay=Ui.Text(rateText,12);
        rateDisplay.FlowDirection=FlowDirection.LeftToRight;rateDisplay.TextWrapping=TextWrapping.NoWrap;rateDisplay.TextTrimming=TextTrimming.CharacterEllipsis;rateDisplay.ToolTip=rateText;head.Children.Add(rateDisplay);DockPanel.SetDock(head, Dock.Top); root.Children.Add(head);
        // nextId gives each row its own local id, starting at 1. fixedNotes holds the rows whose
        // note no longer follows the header description.
        var rows = new ObservableCollection<JournalRow>(); long nextId = 1; var fixedNotes=new HashSet<JournalRow>();
        // The grid is bound to the JournalRow collection rather than a table. Tab navigation
        // continues through the cells instead of leaving the grid.
        var grid = Ui.Grid(new DataTable()); grid.AutoGenerateColumns=false;grid.IsReadOnly=false;grid.RowHeight=64;grid.ItemsSource=rows;grid.EnableRowVirtualization=true;KeyboardNavigation.SetTabNavigation(grid,KeyboardNavigationMode.Continue);Id(grid, "JournalLines");
        var combo = new FrameworkElementFactory(typeof(JournalAccountBox));
        combo.SetValue(ItemsControl.ItemsSourceProperty, accounts);
        combo.SetValue(Control.IsTabStopProperty, true);
        // A TwoWay binding with PropertyChanged writes the account to the row as soon as it is
        // picked, so the summary updates without leaving the cell.
        combo.SetBinding(Selector.SelectedValueProperty, new Binding("Account") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        grid.Columns.Add(new DataGridTemplateColumn { Header = T("الحساب — ابحث بالاسم أو الرمز"), CellTemplate = new DataTemplate { VisualTree = combo }, Width = new DataGridLength(320) });
        // The currency choices are the rate keys in sorted order, fixed when the window opens.
        var currencyCombo = new FrameworkElementFactory(typeof(ComboBox)); currencyCombo.SetValue(ItemsControl.ItemsSourceProperty, rates.Keys.OrderBy(c => c).ToArray()); currencyCombo.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight); currencyCombo.SetBinding(Selector.SelectedItemProperty, new Binding("Currency") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        grid.Columns.Add(new DataGridTemplateColumn { Header = T("العملة"), CellTemplate = new DataTemplate { VisualTree = currencyCombo }, Width = new DataGridLength(90) });
        var summary = Ui.Text("",16,true); summary.FlowDirection = FlowDirection.LeftToRight;
        var rate = new FrameworkElementFactory(typeof(StackPanel));
        var rateLabel = new FrameworkElementFactory(typeof(TextBlock));rateLabel.SetBinding(TextBlock.TextProperty, new Binding("RateCaption"));rateLabel.SetValue(TextBlock.FontSizeProperty,11d);rateLabel.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);rate.AppendChild(rateLabel);
        // The rate cell shows a caption above an editable box bound to RateInput. Its tooltip
        // shows the row's RateEquation.
        var rateBox = new FrameworkElementFactory(typeof(TextBox)); rateBox.SetValue(FrameworkElement.MinHeightProperty, 32d); rateBox.SetValue(Control.PaddingProperty, new Thickness(5, 2, 5, 2)); rateBox.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight); rateBox.SetBinding(TextBox.TextProperty, new Binding("RateInput") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });rateBox.SetBinding(FrameworkElement.ToolTipProperty,new Binding("RateEquation"));rate.AppendChild(rateBox);
        grid.Columns.Add(new DataGridTemplateColumn { Header = T("سعر الصرف"), CellTemplate = new DataTemplate { VisualTree = rate }, Width = new DataGridLength(160) });
        // Each text cell is an always-editable box bound to the row; Tab in the last amount column of the last row adds a row.
        DataGridTemplateColumn JournalColumn(string field,string header,double width,bool amount,bool last){var box=new FrameworkElementFactory(amount?typeof(AmountBox):typeof(TextBox));box.SetBinding(TextBox.TextProperty,new Binding(field){Mode=BindingMode.TwoWay,UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged});box.SetValue(FrameworkElement.MinHeightProperty,32d);if(amount)box.SetValue(FrameworkElement.FlowDirectionProperty,FlowDirection.LeftToRight);if(last)box.AddHandler(Keyboard.PreviewKeyDownEvent,new KeyEventHandler((s,e)=>{if(e.Key==Key.Tab&&Keyboard.Modifiers==ModifierKeys.None&&(s as FrameworkElement)?.DataContext==rows.LastOrDefault())addRow(true,null);}));return new DataGridTemplateColumn{Header=T(header),CellTemplate=new DataTemplate{VisualTree=box},Width=new DataGridLength(width)};}
        // Only the credit column is marked last, so Tab adds a row only from the last row's credit
        // box.
        grid.Columns.Add(JournalColumn("Note","وصف السطر",220,false,false)); grid.Columns.Add(JournalColumn("Debit","مدين بالعملة",130,true,false));grid.Columns.Add(JournalColumn("Credit","دائن بالعملة",130,true,true));
        // The base-currency debit and credit columns are read-only; JournalRow computes them from
        // the amount and the rate.
        foreach (var item in new[] { ("BaseDebitText", "مدين"), ("BaseCreditText", "دائن") }) { var style = new Style(typeof(TextBlock)); style.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight)); grid.Columns.Add(new DataGridTextColumn { Header = T(item.Item2) + $" ({_baseCurrency})", Binding = new Binding(item.Item1), IsReadOnly = true, Width = new DataGridLength(130), ElementStyle = style }); }
        var footer = new StackPanel(); footer.Children.Add(summary); var note = Ui.Text("المسودة لا تؤثر على الأرصدة. الاعتماد يتطلب توازن القيد بالعملة الأساسية.", 12) ; note.TextWrapping=TextWrapping.NoWrap;note.TextTrimming=TextTrimming.CharacterEllipsis;note.ToolTip=note.Text;footer.Children.Add(note);
        // Deleting removes every selected row but keeps at least one empty row. It then selects
        // the row now at the first removed row's position, clamped to the list; deleting the last
        // of five rows, at index 4, selects index 3.
        footer.Children.Add(Ui.Row(Ui.Button("إضافة سطر وموازنة", () => addRow(true,null), name:"AddJournalLine"), Ui.Button("حذف السطر",()=>{var selected=grid.SelectedItems.OfType<JournalRow>().ToArray();if(selected.Length>0){var index=rows.IndexOf(selected[0]);foreach(var row in selected)rows.Remove(row);if(rows.Count==0)addRow(false,null);grid.SelectedItem=rows[Math.Clamp(index,0,rows.Count-1)];drawSummary();}},name:"DeleteJournalLine"), Ui.Button("حفظ مسودة",()=>save(false),name:"SaveJournalDraft"), Ui.Button("اعتماد القيد",()=>save(true),false,"PostJournal"), Ui.Button("إلغاء",w.Close)));
        // The last footer child is the button row, so every footer button gets the compact size.
        foreach(var b in((Panel)footer.Children[^1]).Children.OfType<Button>())Compact(b);
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer); root.Children.Add(Ui.Card(grid,new Thickness(2))); w.Content = root;
        // The totals are the rows' base amounts. A row with an amount and no account, or with both a
        // debit and a credit, is reported; the entry is postable only with no such row and equal
        // base totals.
        void drawSummary()
        {long d=rows.Sum(r=>r.BaseDebit),c=rows.Sum(r=>r.BaseCredit);string error=rows.Any(r=>(JournalRow.Number(r.Debit)!=0||JournalRow.Number(r.Credit)!=0)&&r.Account.Length==0)?T("أدخل حسابًا لسطر فيه مبلغ."):rows.Any(r=>JournalRow.Number(r.Debit)>0&&JournalRow.Number(r.Credit)>0)?T("لا يجمع السطر الواحد بين مدين ودائن."):"";summary.Text=$"{T("المسودة")}: {rows.Count(r=>r.Account.Length>0)}    {T("مدين")}: {Ui.Amount(d,_baseCurrency)}    {T("دائن")}: {Ui.Amount(c,_baseCurrency)}    {(error.Length==0&&d==c?T("قابل للاعتماد"):error.Length>0?error:T("غير موازن"))}";}
        // With the copy option on, a row takes its note from the row above, or from the header
        // description for the first row. This happens when its note is empty or when no other
        // unposted row shares its note. A row in fixedNotes stops later description edits
        // from overwriting a note that was already set.
        void refreshCopiedNote(JournalRow row){if(copy.IsChecked==true&&(row.Note.Length==0||rows.All(other=>other==row||other.Note!=row.Note||fixedNotes.Contains(other)))){var above=rows.IndexOf(row)-1;row.Note=above>=0?rows[above].Note:desc.Text;fixedNotes.Add(row);}else if(row.Note.Length>0)fixedNotes.Add(row);}
        // Finds the JournalRow through the edited control's DataGridRow. Edits from controls
        // outside a journal row are ignored.
        void edited(object? s,EventArgs e){if(s is not Control source)return;var row=ScannerFocus.Ancestor<DataGridRow>(source)?.Item as JournalRow;if(row==null)return;refreshCopiedNote(row);drawSummary();}
        // Before the new row is added, the previous row's note is frozen unless it still equals
        // the description with copying on. The new row copies the previous row's account and
        // currency.
        void addRow(bool focusNew,JournalEntryLine? line)
        {var previous=rows.LastOrDefault();if(previous!=null&&(previous.Note!=desc.Text||copy.IsChecked!=true))fixedNotes.Add(previous);var r=new JournalRow(nextId++,accounts,_baseCurrency,rates){Currency=previous?.Currency??_baseCurrency};if(previous!=null)r.Account=previous.Account;
            // A new row without a draft line takes, in its own currency, the amount that balances
            // the rows above; for example an 895000 LBP debit above gives an 895000 LBP credit.
            if(line==null&&previous!=null){var net=rows.Sum(x=>x.BaseDebit-x.BaseCredit);var balance=Math.Round(Money.Major(Math.Abs(net),_baseCurrency)/JournalRow.Parse(r.Rate),CurrencyCatalog.Get(r.Currency).MinorDigits).ToString(CultureInfo.InvariantCulture);if(net>0)r.Credit=balance;else if(net<0)r.Debit=balance;}
            // A draft line is shown as entered, in its own currency and rate; a zero amount is
            // shown as an empty field.
            if(line!=null){r.Account=line.Account;r.Note=line.Note;r.Currency=line.Currency;r.Rate=line.Rate.ToString(CultureInfo.InvariantCulture);r.Debit=line.Debit>0?line.Debit.ToString(CultureInfo.InvariantCulture):"";r.Credit=line.Credit>0?line.Credit.ToString(CultureInfo.InvariantCulture):"";fixedNotes.Add(r);}
            // Account, amount or rate changes redraw the summary. A note typed to something other
            // than the description is frozen. With focusNew, scrolling and focusing are deferred
            // so the grid has generated the new row first. Keyboard focus comes last, at Render
            // priority.
            r.PropertyChanged+=(sender,args)=>{if(args.PropertyName is nameof(JournalRow.Account) or nameof(JournalRow.Debit) or nameof(JournalRow.Credit) or nameof(JournalRow.Rate))drawSummary();if(args.PropertyName==nameof(JournalRow.Note)&&r.Note!=desc.Text&&r.Note!="")fixedNotes.Add(r);};rows.Add(r);refreshCopiedNote(r);drawSummary();if(focusNew){grid.SelectedItem=r;Dispatcher.BeginInvoke(()=>{grid.ScrollIntoView(r,grid.Columns[0]);grid.CurrentCell=new DataGridCellInfo(r,grid.Columns[0]);grid.CommitEdit(DataGridEditingUnit.Cell,true);
                Dispatcher.BeginInvoke(new Action(()=>grid.Focus()),System.Windows.Threading.DispatcherPriority.Render);},System.Windows.Threading.DispatcherPriority.Loaded);}
        }
        void save(bool post)
        {
            // Commits any cell still being edited so its text reaches the row before lines are
            // collected. Rows without data are dropped; an id and revision of 0 mark a new voucher
            // rather than an update.
            grid.CommitEdit();
            // Only rows with data become entry lines.
            var lines=rows.Where(r=>r.HasData).Select(r=>r.ToEntry()).ToArray();
            // A cleared date throws a BusinessException before anything is saved.
            if(date.SelectedDate is not DateTime posted)throw new BusinessException(T("التاريخ مطلوب."));
            // The draft's id and revision are passed, so saving updates the opened draft. post
            // chooses between saving a draft and posting the entry.
            _store.SaveJournalEntry(draft?.Id??0L,draft?.Revision??0L,posted.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),desc.Text,lines,copy.IsChecked==true,post);
            // Closing and opening Accounting happen only after the store call returns. If the save
            // throws, the window stays open with its rows.
            w.Close();Accounting();}
        // Every row is checked again on each description keystroke, so notes that still follow the
        // description track it.
        void descEdited(object? s,EventArgs e){foreach(var row in rows)refreshCopiedNote(row);drawSummary();}
        // Draft lines are added in their stored order. The balancing amount is skipped because
        // each call passes a line.
        if(draft!=null)foreach(var line in draft.Lines)addRow(false,line);
        // Guarantees at least one row whether there is no draft or the draft has no lines.
        if(rows.Count==0)addRow(false,null);
        // Handlers are attached on Loaded, after the rows are built. CellEditEnding is deferred so
        // the edited value reaches the row before notes and totals are recomputed. Ticking copy
        // overwrites every note with the description; clearing it fills only empty notes. Enter in
        // the account column adds a balancing row and starts editing its currency cell. The
        // handler also sees Enter keys already handled by the picker.
        w.Loaded+=(s,e)=>{grid.CellEditEnding+=(sender,args)=>Dispatcher.BeginInvoke(new Action(()=>edited(sender,EventArgs.Empty)));desc.TextChanged+=descEdited;copy.Click+=(sender,args)=>{foreach(var row in rows)if(copy.IsChecked==true||row.Note.Length==0)row.Note=desc.Text;};grid.AddHandler(UIElement.PreviewKeyDownEvent,new KeyEventHandler((sender,args)=>{if(args.Key!=Key.Enter||!(grid.CurrentCell.Item is JournalRow)||!(grid.CurrentCell.Column is DataGridTemplateColumn{DisplayIndex:0}))return;args.Handled=true;addRow(false,null);grid.CurrentCell=new(rows[^1],grid.Columns[1]);grid.BeginEdit();}),true);if(draft!=null&&copy.IsChecked==true)foreach(var row in rows)refreshCopiedNote(row);drawSummary();};
        return w;
    }

    /// <summary>
    /// Shows a new empty journal window modally.
    /// </summary>
    private void JournalDialog()
    {
        JournalWindow().ShowDialog();
    }

    /// <summary>
    /// The draft numbers are list positions, not ids, and the real id is kept in a column.
    /// </summary>
    private void JournalDraftDialog()
    {var dialog=new Window{Owner=this,Title=T("مسودات القيود"),Width=960,Height=600,WindowStartupLocation=WindowStartupLocation.CenterOwner};var panel=new DockPanel{Margin=new Thickness(16)};var grid=Ui.Grid(new DataTable());void openDraft(){if(grid.SelectedItem is DataRowView v&&v.Row["معرف القيد"]is long id){JournalWindow(_store.GetJournalEntry(id)).Show();}else Message("اختر مسودة لفتحها.");}var actions=Ui.Row(Ui.Button("فتح المسودة",openDraft,false,"OpenJournalDraft"),Ui.Button("إغلاق",dialog.Close));DockPanel.SetDock(actions,Dock.Bottom);panel.Children.Add(actions);panel.Children.Add(grid);dialog.Content=panel;KeyboardActions.OpenOnDoubleClick(grid,openDraft);KeyboardActions.DialogKeys(dialog);void refreshList(){var sourceItems=_store.JournalDrafts().ToArray();var display=new DataTable();display.Columns.Add(T("مسودة"));display.Columns.Add(T("التاريخ"));display.Columns.Add(T("الوصف"));display.Columns.Add(T("التأثير على الرصيد"));display.Columns.Add("معرف القيد",typeof(long));for(var i=0;i<sourceItems.Length;i++)display.Rows.Add(T("مسودة")+" #"+(i+1),sourceItems[i].Date,sourceItems[i].Description,T("لا أثر"),sourceItems[i].Id);grid.ItemsSource=display.DefaultView;}refreshList();dialog.ShowDialog();}
}
