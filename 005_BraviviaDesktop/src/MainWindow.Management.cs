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
    internal void InvoiceItems(string kind)
    {
        // Switching between sold and purchased items clears the search text. The period, category
        // and grouping choices are kept.
        if (kind != _itemReportKind) _itemReportSearch = "";
        _itemReportKind = kind;
        // "All periods" spans from the earliest date up to today. Dates are passed as invariant
        // yyyy-MM-dd strings.
        var report=_store.InvoiceItems(kind,_itemReportAll?"0001-01-01":_itemReportFrom.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),_itemReportAll?Store.Today:_itemReportTo.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),null,false); var title=kind=="sale"?"تفاصيل الأصناف المباعة":"تفاصيل الأصناف المشتراة";
        var raw=report.Lines.DefaultView; var display=Ui.Display(InvoiceItemReports.Select(report.Lines,null,_itemReportGrouped),_baseCurrency,"سعر الوحدة","الصافي","الضريبة","الإجمالي","التكلفة","مجمل الربح"); var grid=Ui.Grid(display);Id(grid,"InvoiceItemsGrid"); var root=new DockPanel();
        var top=new StackPanel(); var from=Ui.DateInput(_itemReportFrom);Id(from,"InvoiceItemsFrom"); var to=Ui.DateInput(_itemReportTo);Id(to,"InvoiceItemsTo");
        var all=new CheckBox{Content=T("كل الفترات"),IsChecked=_itemReportAll,VerticalAlignment=VerticalAlignment.Center,Margin=new(5),ToolTip=T("ألغِ التحديد لاختيار فترة معينة")};Id(all,"InvoiceItemsAllDates");
        var salesButton=Ui.Button("الأصناف المباعة",()=>InvoiceItems("sale"),kind!="sale","SoldItems");salesButton.ToolTip=T("تفاصيل الأصناف المباعة");
        var purchasesButton=Ui.Button("الأصناف المشتراة",()=>InvoiceItems("purchase"),kind!="purchase","PurchasedItems");purchasesButton.ToolTip=T("تفاصيل الأصناف المشتراة");var scope=Ui.Row(salesButton);if(_store.User.Role!="cashier")scope.Children.Add(purchasesButton);
        var invoicesButton=Ui.Button("الفواتير",()=>Sales(kind,kind=="sale",kind=="purchase"),true);scope.Children.Add(invoicesButton);
        // Opening an invoice needs exactly one ungrouped row that carries an invoice id. Grouped
        // rows have no single invoice, so the button is disabled in grouped mode.
        var openInvoice=Ui.Button("فتح الفاتورة",()=>{if(grid.SelectedItems.Count!=1||grid.SelectedItems[0] is not DataRowView rv||rv["معرف الفاتورة"]is not(long i))Alert("اختر سطرًا واحدًا لفتح فاتورته");else Sales(kind,kind=="sale",kind=="purchase",i);},true,"OpenItemInvoice");openInvoice.IsEnabled=!_itemReportGrouped;scope.Children.Add(openInvoice);
        scope.Children.Add(Ui.Button("تصدير",()=>Export(display),true));scope.Children.Add(Ui.Button("طباعة",()=>Print(display),true,"PrintInvoiceItems"));scope.Children.Add(all);top.Children.Add(scope);
        var dates=Ui.Row(Ui.Row(Ui.Text("من"),from),Ui.Row(Ui.Text("إلى"),to),Ui.Button("تطبيق الفترة",()=>{_itemReportFrom=from.EditValue is DateTime f?f.Date:DateTime.Today;_itemReportTo=to.EditValue is DateTime d?d.Date:DateTime.Today;InvoiceItems(kind);},true,"ApplyInvoiceItemsRange"));dates.Visibility=_itemReportAll?Visibility.Collapsed:Visibility.Visible;Id(dates,"InvoiceItemsDateFilters");top.Children.Add(dates);
        void refreshRange(object sender,RoutedEventArgs args){_itemReportAll=all.IsChecked==true;dates.Visibility=_itemReportAll?Visibility.Collapsed:Visibility.Visible;InvoiceItems(kind);}
        all.Checked+=refreshRange;all.Unchecked+=refreshRange;
        // The saved category is added to the choices even when this period has no such category,
        // so the selection survives changing the period. Distinct removes the duplicate when it is
        // already present.
        var categories=new ComboBox{MinWidth=180,MaxWidth=300,ItemsSource=new[]{new Choice("",Bilingual("All categories","كل التصنيفات"))}.Concat(report.Categories.Concat(_itemReportCategory==null?Array.Empty<string>():new[]{_itemReportCategory}).Distinct().Select(c=>new Choice(c,c))).ToArray(),SelectedValuePath="Value",SelectedValue=_itemReportCategory??""};Id(categories,"InvoiceItemsCategory");
        var grouped=new CheckBox{Content=Bilingual("Group by category","تجميع حسب التصنيف"),IsChecked=_itemReportGrouped,Margin=new(6),VerticalAlignment=VerticalAlignment.Center};Id(grouped,"InvoiceItemsGrouped");categories.ToolTip=T("التصنيف");AutomationProperties.SetName(categories,T("التصنيف"));categories.MinWidth=140;categories.Width=180;categories.SelectionChanged+=(s,a)=>{_itemReportCategory=categories.SelectedValue as string;InvoiceItems(kind);};
        grouped.Click+=(s,a)=>{_itemReportGrouped=grouped.IsChecked==true;InvoiceItems(kind);};var search=new TextBox{Text=_itemReportSearch,Margin=new(6),ToolTip=T("ابحث بالصنف أو الفاتورة أو التصنيف أو الجهة أو المستودع")};Id(search,"InvoiceItemsSearch");AutomationProperties.SetName(search,"بحث في تفاصيل الأصناف");
        var totals=new WrapPanel{Margin=new Thickness(6,0,6,0),VerticalAlignment=VerticalAlignment.Center};Id(totals,"InvoiceItemsTotals");var controls=new Grid();controls.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});controls.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});controls.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});controls.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});controls.Children.Add(categories);Grid.SetColumn(search,1);controls.Children.Add(search);Grid.SetColumn(grouped,2);controls.Children.Add(grouped);Grid.SetColumn(totals,3);controls.Children.Add(totals);top.Children.Add(controls);
        var explanation=Ui.Text("كل سطر حركة فعلية بتاريخها؛ المرتجعات تظهر بكميات ومبالغ سالبة. اضغط مرتين على السطر لفتح الفاتورة.",12);top.Children.Add(explanation);grid.ToolTip=explanation.Text;root.SizeChanged+=(s,a)=>grid.MaxHeight=Math.Max(420,a.NewSize.Height-210);
        // The search is applied to the raw view with LIKE over display columns 0, 1, 3 and 4. The
        // text is escaped for RowFilter so that quotes and wildcards match literally. The totals
        // are then recomputed from the filtered rows.
        void filter(){raw.RowFilter=string.IsNullOrWhiteSpace(search.Text)?"":$"[{display.Columns[0].ColumnName}] LIKE '%{InvoiceItemReports.EscapeLike(search.Text)}%' OR [{display.Columns[1].ColumnName}] LIKE '%{InvoiceItemReports.EscapeLike(search.Text)}%' OR [{display.Columns[3].ColumnName}] LIKE '%{InvoiceItemReports.EscapeLike(search.Text)}%' OR [{display.Columns[4].ColumnName}] LIKE '%{InvoiceItemReports.EscapeLike(search.Text)}%'";totals.Children.Clear();foreach(var card in InvoiceItemReports.AggregateTotals(raw))totals.Children.Add(Ui.Text($"{InvoiceItemReports.Label(card.Key)}: {Ui.Amount(card.Value,_baseCurrency)}",12));}
        search.TextChanged+=(s,a)=>filter();filter();KeyboardActions.Toolbar(grid,scope,"فتح الفاتورة");ToolbarMenu.Group(scope,"طباعة / تصدير","InvoiceItemsOutput",new[]{"تصدير","PrintInvoiceItems"},false,null);KeyboardActions.OpenOnDoubleClick(grid,()=>{if(grid.SelectedItems.Count==1&&grid.SelectedItems[0] is DataRowView rv&&rv["معرف الفاتورة"] is long i)Sales(kind,kind=="sale",kind=="purchase",i);});
        // Legacy returns have no item lines, so the totals shown cover only the saved lines.
        if (report.UnallocatedLegacyReturns > 0) top.Children.Add(Alert($"توجد مرتجعات قديمة بقيمة {Ui.Amount(report.UnallocatedLegacyReturns, _baseCurrency)} لا تحفظ تفاصيل الأصناف. الإجماليات أدناه تخص السطور المحفوظة فقط؛ راجع سجل الفواتير للإجمالي المالي الكامل."));
        DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);root.Children.Add(Ui.Card(TableTotals.Wrap(grid, _baseCurrency,"الصافي","الضريبة","الإجمالي","التكلفة","مجمل الربح"),new Thickness(4)));SetPage(title,root,()=>Go(i=>InvoiceItems(kind)));
    }

    internal Window JournalWindow()
    {
        return JournalWindow(null);
    }

    internal Window JournalWindow(JournalEntry? draft)
    {
        var accounts = new ObservableCollection<Choice>();
        // Protected accounts are never offered. Non-admin users see only accounts whose Plugin is
        // "A".
        void refreshAccounts()
        {var manager=_store.User.Role=="admin";accounts.Clear();foreach(var a in _store.Accounts())if(!a.Protected&&(manager||a.Plugin=="A"))accounts.Add(new(a.Code,$"{a.Code}  ·  {(_lang=="ar"?a.NameAr:a.NameEn)}"));}
        refreshAccounts();
        var rates = _store.CurrencyRates(); Button Compact(Button button) { button.Padding = new Thickness(10, 5, 10, 5); button.MinHeight = 32; button.Height = 34; button.FontSize = 12; button.Margin = new Thickness(3); return button; }
        var w = new Window { Owner = this, Title = T(draft == null ? "قيد يومية جديد" : "مسودة قيد يومية"), WindowState = WindowState.Maximized, MinWidth = 600, MinHeight = 440, WindowStartupLocation = WindowStartupLocation.CenterOwner };KeyboardActions.DialogKeys(w);
        var root = new DockPanel { Margin = new Thickness(14) }; var head = new StackPanel(); head.Children.Add(Ui.Text(draft == null ? "قيد يومية جديد" : "مسودة قيد يومية", 21, true));
        var desc = new TextBox { Text = draft?.Description ?? "", ToolTip = T("وصف القيد"), MinHeight = 36 };Id(desc, "JournalDescription");head.Children.Add(desc);
        // SQLite error 19 is a constraint violation, which here means the account code already
        // exists. The loop then offers the next code and asks again until the user cancels or the
        // account is created.
        var date = Ui.DateInput(draft == null ? DateTime.Today : DateTime.ParseExact(draft.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture));date.MinWidth=145;date.Width=145;Id(date,"JournalDate");var copy = new CheckBox { Content = T("نسخ الوصف إلى الأسطر الجديدة"), IsChecked = draft?.CopyDescription == true, Margin = new Thickness(10, 4, 10, 4) };Id(copy,"CopyJournalDescription");copy.FontSize=12;copy.MaxWidth=200;copy.Margin=new Thickness(6,2,6,2); head.Children.Add(Ui.Row(Ui.Text("التاريخ",12), date, copy,Compact(Ui.Button("حساب جديد", () => { var f=new AccountForm(); var code=TextInput(T("حساب جديد"),T("الرمز"),text:f.Code.Next());code.ErrorMessage=T("أدخل رمزًا.");while(code.ShowDialog()==true){try{int id=_store.CreateAccount(code.Text,T("الحساب الجديد"),T("New account"),"A",true,allowOpening:f.Opening,baseOpening:f.BaseMode,baseOpeningCurrency:f.UseCurrency?(string?)f.Currency.Text:null);if(f.AllowBankDetails)_store.SaveBankDetails(id,f.Name.Text,f.Iban.Text,f.Swift.Text,f.BillingCycles.Text,f.MonthlyElectricAmount.Text,f.MonthlyElectricDay.Text,f.MonthlyProviderAmount.Text,f.MonthlyProviderDay.Text);refreshAccounts();code.Dispose();Alert(T("تمت إضافة الحساب."));break;}catch(Microsoft.Data.Sqlite.SqliteException ex)when(ex.SqliteErrorCode==19){Alert(T("رمز الحساب مستخدم مسبقًا. اختر رمزًا آخر."));code.Text=f.Code.Next();}catch(Exception ex){Alert(ex.Message);code.Text=f.Code.Next();}}
 code.Dispose();},true,"NewJournalAccount"))));
        var rateText=string.Join("   ·   ",rates.Select(r=>$"{r.Key}: {r.Value:0.####}"));
        var rateDisplay=Ui.Text(rateText,12);
        rateDisplay.FlowDirection=FlowDirection.LeftToRight;rateDisplay.TextWrapping=TextWrapping.NoWrap;rateDisplay.TextTrimming=TextTrimming.CharacterEllipsis;rateDisplay.ToolTip=rateText;head.Children.Add(rateDisplay);DockPanel.SetDock(head, Dock.Top); root.Children.Add(head);
        var rows = new ObservableCollection<JournalRow>(); long nextId = 1;
        var grid = Ui.Grid(new DataTable()); grid.AutoGenerateColumns=false;grid.IsReadOnly=false;grid.RowHeight=64;grid.ItemsSource=rows;grid.EnableRowVirtualization=true;KeyboardNavigation.SetTabNavigation(grid,KeyboardNavigationMode.Continue);Id(grid, "JournalLines");
        var combo = new FrameworkElementFactory(typeof(JournalAccountBox));
        combo.SetValue(ItemsControl.ItemsSourceProperty, accounts);
        combo.SetValue(Control.IsTabStopProperty, true);
        combo.SetBinding(Selector.SelectedValueProperty, new Binding("Account") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        grid.Columns.Add(new DataGridTemplateColumn { Header = T("الحساب — ابحث بالاسم أو الرمز"), CellTemplate = new DataTemplate { VisualTree = combo }, Width = new DataGridLength(320) });
        var cc = new FrameworkElementFactory(typeof(ComboBox)); cc.SetValue(ItemsControl.ItemsSourceProperty, rates.Keys.OrderBy(c => c).ToArray()); cc.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight); cc.SetBinding(Selector.SelectedItemProperty, new Binding("Currency") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        grid.Columns.Add(new DataGridTemplateColumn { Header = T("العملة"), CellTemplate = new DataTemplate { VisualTree = cc }, Width = new DataGridLength(90) });
        var summary = Ui.Text("",16,true); summary.FlowDirection = FlowDirection.LeftToRight;
        var rate = new FrameworkElementFactory(typeof(StackPanel));
        var rateLabel = new FrameworkElementFactory(typeof(TextBlock));rateLabel.SetBinding(TextBlock.TextProperty, new Binding("RateCaption"));rateLabel.SetValue(TextBlock.FontSizeProperty,11d);rateLabel.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);rate.AppendChild(rateLabel);
        var tb = new FrameworkElementFactory(typeof(TextBox)); tb.SetValue(FrameworkElement.MinHeightProperty, 32d); tb.SetValue(Control.PaddingProperty, new Thickness(5, 2, 5, 2)); tb.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight); tb.SetBinding(TextBox.TextProperty, new Binding("RateInput") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });tb.SetBinding(FrameworkElement.ToolTipProperty,new Binding("RateEquation"));rate.AppendChild(tb);
        grid.Columns.Add(new DataGridTemplateColumn { Header = T("سعر الصرف"), CellTemplate = new DataTemplate { VisualTree = rate }, Width = new DataGridLength(160) });
        grid.Columns.Add(JournalColumn("Note","وصف السطر",220,false,false)); grid.Columns.Add(JournalColumn("Debit","مدين بالعملة",130,true,false));grid.Columns.Add(JournalColumn("Credit","دائن بالعملة",130,true,true));
        foreach (var item in new[] { ("BaseDebitText", "مدين"), ("BaseCreditText", "دائن") }) { var style = new Style(typeof(TextBlock)); style.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight)); grid.Columns.Add(new DataGridTextColumn { Header = T(item.Item2) + $" ({_baseCurrency})", Binding = new Binding(item.Item1), IsReadOnly = true, Width = new DataGridLength(130), ElementStyle = style }); }
        var footer = new StackPanel(); footer.Children.Add(summary); var note = Ui.Text("المسودة لا تؤثر على الأرصدة. الاعتماد يتطلب توازن القيد بالعملة الأساسية.", 12) ; note.TextWrapping=TextWrapping.NoWrap;note.TextTrimming=TextTrimming.CharacterEllipsis;note.ToolTip=note.Text;footer.Children.Add(note);
        footer.Children.Add(Ui.Row(Ui.Button("إضافة سطر وموازنة", () => addRow(true,null), name:"AddJournalLine"), Ui.Button("حذف السطر",()=>{var selected=grid.SelectedItems.OfType<JournalRow>().ToArray();if(selected.Length>0){foreach(var row in selected)rows.Remove(row);drawSummary();}},name:"DeleteJournalLine"), Ui.Button("حفظ مسودة",()=>save(false),name:"SaveJournalDraft"), Ui.Button("اعتماد القيد",()=>save(true),false,"PostJournal"), Ui.Button("إلغاء",w.Close)));
        foreach(var b in((Panel)footer.Children[^1]).Children.OfType<Button>())Compact(b);
        DockPanel.SetDock(footer, Dock.Bottom); root.Children.Add(footer); root.Children.Add(Ui.Card(grid,new Thickness(2))); w.Content = root;
        // A foreign amount is converted to base by multiplying by the typed rate and rounding to 2
        // places. For example, 100 at rate 3.6725 becomes "367.25". A missing, unparsable or
        // non-positive rate is treated as 1, and a zero, negative or unparsable amount gives an
        // empty string. Base-currency lines pass their text through unchanged, so validation
        // happens later in drawSummary.
        string debit(JournalRow r) => r.Currency == _baseCurrency ? r.Debit : (LocalizedAmountInput(r.Debit, out var value) && value > 0m ? Math.Round(value * (decimal.TryParse(r.Rate, NumberStyles.Number, CultureInfo.InvariantCulture, out var rt) && rt > 0 ? rt : 1m), 2).ToString("0.##", CultureInfo.InvariantCulture) : "");
        // This is the credit counterpart of debit(), using the same rate fallback to 1 and the
        // same rounding to 2 places.
        string credit(JournalRow r) => r.Currency == _baseCurrency ? r.Credit : (LocalizedAmountInput(r.Credit, out var value) && value > 0m ? Math.Round(value * (decimal.TryParse(r.Rate, NumberStyles.Number, CultureInfo.InvariantCulture, out var rt) && rt > 0 ? rt : 1m), 2).ToString("0.##", CultureInfo.InvariantCulture) : "");
        // Only one error message is shown, and later checks in the loop overwrite earlier ones. An
        // account that is empty or starts with '#' counts as unresolved only when the row has an
        // amount. The entry is reported as postable only when there are no errors and the base
        // debit and credit totals are exactly equal.
        void drawSummary()
        {decimal d=0,c=0;string error="";foreach(var row in rows){if ((row.Debit.Length>0||row.Credit.Length>0)&&(row.Account.Length==0||row.Account.StartsWith('#'))){row.SummaryBrush=System.Windows.Media.Brushes.Firebrick;error="اكتمل آخر سطر بعشرات الحسابات؛ تعذّر تحديده بدقة. أغلق النافذة وأدخل عدّة أحرف من اسم الحساب في السطر الفارغ.";}else row.SummaryBrush=System.Windows.Media.Brushes.Black;if(!LocalizedAmountInput(debit(row),out var dv))error=T("حرف مدين مرفوض: استخدم أرقامًا فقط.");if(!LocalizedAmountInput(credit(row),out var cv))error=T("حرف دائن مرفوض: استخدم أرقامًا فقط.");if(dv<0||cv<0)error=T("قيم المدين والدائن يجب ألا تكون سالبة.");if(dv>0&&cv>0)error=T("لا يجمع السطر الواحد بين مدين ودائن.");d+=dv;c+=cv;}summary.Text=$"{T("المسودة")}: {rows.Count(r=>r.Account.Length>0)}    {T("مدين")}: {Ui.Amount(d,_baseCurrency)}    {T("دائن")}: {Ui.Amount(c,_baseCurrency)}    {(error.Length==0&&d==c?T("قابل للاعتماد"):error.Length>0?error:T("غير موازن"))}";}
        // With the copy option on, a row takes its note from the row above, or from the header
        // description for the first row. This happens when its note is empty or when no other
        // unposted row shares its note. Marking the row PostedNote stops later description edits
        // from overwriting a note that was already set.
        void refreshCopiedNote(JournalRow row){if(copy.IsChecked==true&&(row.Note.Length==0||rows.All(other=>other==row||other.Note!=row.Note||other.PostedNote))){var above=rows.IndexOf(row)-1;row.Note=above>=0?rows[above].Note:desc.Text;row.PostedNote=true;}else if(row.Note.Length>0)row.PostedNote=true;}
        void edited(object? s,EventArgs e){if(s is not Control source)return;var row=source.ParentOfType<DataGridRow>()?.Item as JournalRow;if(row==null)return;if(row.Account.Length>0&&!row.Account.StartsWith('#'))row.AccountError="";foreach(var account in accounts)if(row.Account==account.Value)row.AccountText=account.Text;refreshCopiedNote(row);row.Format();drawSummary();}
        void addRow(bool focusNew,JournalEntryLine? line)
        {var previous=rows.LastOrDefault();if(previous!=null&&(previous.Note!=desc.Text||copy.IsChecked!=true))previous.PostedNote=true;var r=new JournalRow(nextId++){Currency=_baseCurrency,Adjustment=draft?.Adjustment==true};if(previous!=null){r.Account=previous.Account;if(previous.AccountError.Length>0)r.AccountError=previous.AccountError;}
            // When a draft line is loaded, an empty currency code means the base currency. Foreign
            // lines show their foreign amounts rather than the stored base ones, and a zero amount
            // is shown as an empty field.
            if(line!=null){var currency=string.IsNullOrEmpty(line.CurrencyCode)?_baseCurrency:line.CurrencyCode;var foreign=currency!=_baseCurrency;var debitValue=foreign?line.ForeignDebit:line.Debit;var creditValue=foreign?line.ForeignCredit:line.Credit;r.Account=line.Account;r.Note=line.Description;r.Currency=currency;r.Rate=line.ExchangeRate.ToString(CultureInfo.InvariantCulture);r.Debit=debitValue>0?debitValue.ToString("0.##",CultureInfo.InvariantCulture):"";r.Credit=creditValue>0?creditValue.ToString("0.##",CultureInfo.InvariantCulture):"";r.PostedNote=true;}
            // Focus is deferred until the grid has loaded the new row, then pushed to Render
            // priority. This is because setting CurrentCell before the row exists would have no
            // effect.
            r.PropertyChanged+=(sender,args)=>{if(args.PropertyName==nameof(JournalRow.Account))drawSummary();if(args.PropertyName==nameof(JournalRow.Note)&&r.Note!=desc.Text&&r.Note!="")r.PostedNote=true;};rows.Add(r);refreshCopiedNote(r);drawSummary();if(focusNew)Dispatcher.BeginInvoke(()=>{grid.ScrollIntoView(r,grid.Columns[0]);grid.CurrentCell=new DataGridCellInfo(r,grid.Columns[0]);grid.CommitEdit(DataGridEditingUnit.Cell,true);
                Dispatcher.BeginInvoke(new Action(()=>grid.Focus()),System.Windows.Threading.DispatcherPriority.Render);},System.Windows.Threading.DispatcherPriority.Loaded);
        }
        void save(bool post)
        {bool hasBase=LocalizedAmountInput(_store.GetSetting("base_currency_type") == "grams" ? _store.GetSetting("base_currency_gold_grams") ?? "10" : _store.GetSetting("base_currency_amount") ?? "100000", out var baseAmount);if(!hasBase||baseAmount<=0)baseAmount=100000;decimal debitBase=Math.Round(rows.Sum(r=>decimal.TryParse(debit(r),NumberStyles.Number,CultureInfo.InvariantCulture,out var value)?value:0),2),creditBase=Math.Round(rows.Sum(r=>decimal.TryParse(credit(r),NumberStyles.Number,CultureInfo.InvariantCulture,out var value)?value:0),2);decimal net=debitBase-creditBase;decimal counterpart=Math.Abs(net)>.005m&&!hasBase?baseAmount:net,counterDebit=counterpart>0?counterpart:0,counterCredit=counterpart<0?-counterpart:0;if(Math.Abs(net-counterpart)<=.01m)net=counterpart=counterDebit=counterCredit=0;
            // This counts the lines that will actually be saved, plus one for the balancing line
            // when there is one. A line counts only if it has an account, has a note or the copy
            // option is on, and has a positive base debit or credit. When any line has an amount
            // but no usable account, the count is forced to 0.
            bool copied=copy.IsChecked==true;var invalida=rows.FirstOrDefault(r=>(r.Debit.Length>0||r.Credit.Length>0)&&(r.Account.Length==0||r.Account.StartsWith('#')));var prepared=invalida==null?rows.Count(r=>r.Account.Length>0&&(copied||r.Note.Length>0)&&((decimal.TryParse(debit(r),NumberStyles.Number,CultureInfo.InvariantCulture,out var d)&&d>0)||(decimal.TryParse(credit(r),NumberStyles.Number,CultureInfo.InvariantCulture,out var c)&&c>0)))+(counterpart==0?0:1):0;
            if(date.EditValue is not DateTime posted){Alert(T("التاريخ مطلوب."));return;}
            try{if(invalida!=null)throw new InvalidOperationException(invalida.Account.StartsWith('#')?"اكتمل آخر سطر بعشرات الحسابات؛ تعذّر تحديده بدقة. أغلق النافذة وأدخل عدّة أحرف من اسم الحساب في السطر الفارغ.":"أدخل حسابًا لسطر فيه مبلغ.");if(prepared<2)throw new InvalidOperationException(T("القيد لا يحتوي على سطرين مكتملين."));
               // With no header description, the first row note is used. If there is none, the
               // account name taken after the "·" separator is used instead.
               var entry=new JournalEntry{State=post?"posted":"draft",Date=posted.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),Description=desc.Text,CopyDescription=copy.IsChecked==true,Adjustment=draft?.Adjustment==true,SourceKind=draft?.SourceKind,SourceId=draft?.SourceId,Reference=draft?.Reference};if(entry.Description.Length==0)foreach(var r in rows){if(r.Note.Length>0){entry.Description=r.Note;break;}if(r.Account.Length>0&&accounts.FirstOrDefault(a=>a.Value==r.Account) is{Text:{} name}){entry.Description=name.Split("·")[1].Trim();break;}}
                // Lines with no account are skipped. Without the copy option, lines with no note
                // are skipped too. A foreign-currency line is also skipped unless exactly one of
                // its debit or credit is a positive amount. Base-currency lines store the typed
                // amounts as they are. Foreign lines keep the typed amount as ForeignDebit or
                // ForeignCredit and store its base value rounded to 2 places, e.g. 50 at rate 3.75
                // gives 187.5.
                foreach(var r in rows){if(r.Account.Length==0||(!copied&&r.Note.Length==0))continue;bool foreignDebit=r.Currency!=_baseCurrency&&LocalizedAmountInput(r.Debit,out var amount)&&amount>0,foreignCredit=r.Currency!=_baseCurrency&&LocalizedAmountInput(r.Credit,out amount)&&amount>0;if(r.Currency!=_baseCurrency&&foreignDebit==foreignCredit)continue;var line=new JournalEntryLine{Account=r.Account,Description=r.Note.Length==0?desc.Text:r.Note,CurrencyCode=r.Currency,ExchangeRate=decimal.TryParse(r.Rate,NumberStyles.Number,CultureInfo.InvariantCulture,out var rt)&&rt>0?rt:1m};LocalizedAmountInput(r.Debit,out var debt);LocalizedAmountInput(r.Credit,out var cred);if(r.Currency==_baseCurrency){line.Debit=debt;line.Credit=cred;}else if(foreignDebit){line.ForeignDebit=debt;line.Debit=Math.Round(debt*line.ExchangeRate,2);}else{line.ForeignCredit=cred;line.Credit=Math.Round(cred*line.ExchangeRate,2);}entry.Lines.Add(line);}
                // The balancing line always posts to account 3300 in the base currency.
                // counterDebit and counterCredit are never both nonzero, because one of them is
                // taken from a positive counterpart and the other from a negative one.
                if(counterpart!=0)entry.Lines.Add(new(){Account="3300",Description=T("الموازنة الآلية"),Debit=counterDebit,Credit=counterCredit});
                // After saving, the window closes and the drafts list opens.
                if(draft==null)_store.SaveJournal(entry,post);else _store.UpdateJournalSource(draft.Id,entry,post);w.Close();Go(i=>JournalDraftDialog());}catch(Exception ex){Alert(ex.Message);}}
        void descEdited(object? s,EventArgs e){foreach(var row in rows)refreshCopiedNote(row);drawSummary();}
        if(draft!=null)foreach(var line in draft.Lines)addRow(false,line);
        if(rows.Count==0)addRow(false,null);
        // Edit handlers are attached only after Loaded, so building rows from a draft does not
        // trigger note copying or summaries. The edit handler runs after the cell commit through
        // BeginInvoke, so it sees the committed values. Pressing Enter in the account column adds
        // a row and jumps to its currency cell.
        w.Loaded+=(s,e)=>{grid.CellEditEnding+=(sender,args)=>Dispatcher.BeginInvoke(new Action(()=>edited(sender,EventArgs.Empty)));desc.TextChanged+=descEdited;copy.Click+=(sender,args)=>{foreach(var row in rows)if(copy.IsChecked==true||row.Note.Length==0)row.Note=desc.Text;};grid.AddHandler(UIElement.PreviewKeyDownEvent,new KeyEventHandler((sender,args)=>{if(args.Key!=Key.Enter||!(grid.CurrentCell.Item is JournalRow)||!(grid.CurrentCell.Column is DataGridTemplateColumn{DisplayIndex:0}))return;args.Handled=true;addRow(false,null);grid.CurrentCell=new(rows[^1],grid.Columns[1]);grid.BeginEdit();}),true);if(draft!=null&&copy.IsChecked==true)foreach(var row in rows)refreshCopiedNote(row);drawSummary();};
        return w;
    }

    private void JournalDialog()
    {
        JournalWindow().ShowDialog();
    }

    /// <summary>
    /// The draft numbers are list positions, not ids, and the real id is kept in a column. Single()
    /// throws if the chosen draft is no longer a draft.
    /// </summary>
    private void JournalDraftDialog()
    {var dialog=new Window{Owner=this,Title=T("مسودات القيود"),Width=960,Height=600,WindowStartupLocation=WindowStartupLocation.CenterOwner};var panel=new DockPanel{Margin=new Thickness(16)};var grid=Ui.Grid(new DataTable());void openDraft(){if(grid.SelectedItem is DataRowView v&&v.Row["معرف القيد"]is long id){var source=_store.JournalEntries().Single(e=>e.Id==id && e.State=="draft");JournalWindow(source).Show();}else Alert("اختر مسودة لفتحها.");}var actions=Ui.Row(Ui.Button("فتح المسودة",openDraft,false,"OpenJournalDraft"),Ui.Button("إغلاق",dialog.Close));DockPanel.SetDock(actions,Dock.Bottom);panel.Children.Add(actions);panel.Children.Add(grid);dialog.Content=panel;KeyboardActions.OpenOnDoubleClick(grid,openDraft);KeyboardActions.DialogKeys(dialog);void refreshList(){var sourceItems=_store.JournalEntries().Where(e=>e.State=="draft").ToArray();var display=new DataTable();display.Columns.Add(T("مسودة"));display.Columns.Add(T("التاريخ"));display.Columns.Add(T("الوصف"));display.Columns.Add(T("التأثير على الرصيد"));display.Columns.Add("معرف القيد",typeof(long));for(var i=0;i<sourceItems.Length;i++)display.Rows.Add(T("مسودة")+" #"+(i+1),sourceItems[i].Date,sourceItems[i].Description,T("لا أثر"),sourceItems[i].Id);grid.ItemsSource=display.DefaultView;}refreshList();dialog.ShowDialog();}
}
