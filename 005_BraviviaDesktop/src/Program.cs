/*
 * Builds four back-office pages of the main window: journals and accounts, financial reports, cash
 * shifts and fixed assets. Each page method lays out a DockPanel with a toolbar on top, a note or
 * summary at the bottom, and a card holding a grid in the remaining space. Each then passes itself
 * to SetPage, so the same method can redraw the page. Rows come from _store, and money columns are
 * formatted in _baseCurrency through Ui.Display. Dialog callbacks write through _store and then
 * call the page method again, so the grid reloads with the stored result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Printing;
using System.Media;
using System.Net.Http.Json;
using System.Net.Security;
using System.ComponentModel;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Collections.ObjectModel;
using System.Net.Mail;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Bravivia.Core;
using Bravivia.Infrastructure;
namespace Bravivia.Desktop;

public sealed partial class MainWindow : Window
{
    bool _deletedInvoices;
    DataGrid? _cartGrid;
    TextBox? _posBarcodeInput;
    TextBlock? _cartTotal, _cartSecondary, _cartSummary;
    DataGrid? _purchaseGrid;
    TextBox? _purchaseBarcodeInput;
    TextBlock? _purchaseTotal;
    long? _heldId; int _discount; long _flatDiscount;
    ComboBox? _catalogWarehouse, _catalogPrices;
    string _itemReportCategory;
    bool _itemReportGrouped;
    CompanySubscription _settingsSubscription;
    DateTimeOffset? _settingsSubscriptionCheckedAt;
    string _settingsSubscriptionKey;
    /// <summary>
    /// Rebuilds the accounting page from scratch; it is also called after a reversal so the new
    /// entry appears.
    /// </summary>
    internal void Accounting()
    {
        var root = new DockPanel();
        // The range from 0001-01-01 to Store.Today takes in every journal up to today, and
        // Ui.Display formats the debit and credit columns as money.
        var grid = Ui.Grid(Ui.Display(_store.Journals("0001-01-01", Store.Today), _baseCurrency, "مدين", "دائن"));
        Id(grid, "JournalGrid");
        var actions = new WrapPanel();
        actions.Children.Add(Ui.Button("قيد يدوي", JournalDialog, false, "NewJournal"));
        actions.Children.Add(Ui.Button("تفاصيل القيد", () => ShowTable("تفاصيل القيد", Ui.Display(_store.JournalDetails(Ui.Selected(grid, "القيد")), _baseCurrency, "مدين", "دائن"), "مدين", "دائن")));
        actions.Children.Add(Ui.Button("عكس القيد", () => {
            // The id is read before the form opens, so the reversal targets the row that was
            // selected when the button was pressed, whatever happens to the grid meanwhile.
            var id = Ui.Selected(grid, "القيد");
            new FormWindow("عكس قيد يدوي", [new("reason", "سبب العكس")], f => { _store.ReverseJournal(id, f.Get("reason")); Accounting(); }, this, "عكس القيد").ShowDialog();
        }));
        actions.Children.Add(Ui.Button("مسودات القيود", JournalDraftDialog, true, "JournalDrafts"));
        actions.Children.Add(Ui.Button("دليل الحسابات", () => ShowTable("دليل الحسابات", _store.Accounts())));
        actions.Children.Add(Ui.Button("حساب جديد", AddAccountDialog));
        actions.Children.Add(Ui.Button("مطابقة السجلات", () => ShowTable("مطابقة السجلات", Ui.Display(_store.Reconciliation(), _baseCurrency, "الدفتر", "السجل", "الفرق"))));
        // Only the admin role gets period closing. The default date is yesterday, written with the
        // invariant culture so it stays in yyyy-MM-dd form whatever the machine locale. The
        // confirmation is asked after the form is submitted, and declining it stores nothing.
        if (_store.User.Role == "admin") actions.Children.Add(Ui.Button("إغلاق فترة", () => new FormWindow("إغلاق فترة — يمنع التعديل حتى التاريخ", [new("date", "إغلاق حتى (yyyy-MM-dd)", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))],
            f => { if (Ui.Confirm("إغلاق الفترة نهائيًا حتى " + f.Get("date") + "؟")) _store.ClosePeriod(f.Get("date")); }, this, "إغلاق الفترة").ShowDialog()));
        actions.Children.Add(Ui.Button("تصدير", () => Ui.Export(grid, "القيود")));
        KeyboardActions.Toolbar(grid, actions, "تفاصيل القيد", "عكس القيد");
        // Buttons are referenced by label or by automation id, such as NewJournal, so these groups
        // must be built after the buttons are added. The journal-actions predicate is true only
        // while a grid row is selected.
        ToolbarMenu.Group(actions, "إنشاء", "AccountingCreate", ["NewJournal", "حساب جديد"], true);
        ToolbarMenu.Group(actions, "إجراءات القيد", "JournalActions", ["تفاصيل القيد", "عكس القيد"], false, _ => grid.SelectedItem != null);
        ToolbarMenu.Group(actions, "أدوات", "AccountingTools", ["دليل الحسابات", "مطابقة السجلات", "إغلاق فترة", "تصدير"], false);
        DockPanel.SetDock(actions, Dock.Top); root.Children.Add(actions);
        // An empty closed_through setting is shown as a "none" label rather than as a blank date.
        var help = Ui.Text("القيود المعتمدة ثابتة. لتصحيح مستند استخدم المرتجع، ولتصحيح قيد يدوي استخدم العكس. الفترة المغلقة: " + (_store.Setting("closed_through") == "" ? "لا يوجد" : _store.Setting("closed_through")));
        DockPanel.SetDock(help, Dock.Bottom);
        root.Children.Add(help);
        // TableTotals.Wrap is given the same debit and credit columns that Ui.Display formatted.
        root.Children.Add(Ui.Card(TableTotals.Wrap(grid, _baseCurrency, "مدين", "دائن"), new Thickness(4)));
        SetPage("المحاسبة", root, Accounting);
    }
    void AddAccountDialog() => AccountDialog(this);
    /// <summary>
    /// The owner is a parameter so the account form can also be opened from windows other than this
    /// one. The type list defaults to expense, and the field values go to AddAccount unchanged.
    /// </summary>
    void AccountDialog(Window owner) => new FormWindow("حساب جديد", [new("code", "رمز الحساب (أرقام، 4 خانات على الأقل)"), new("name", "اسم الحساب"), new("type", "نوع الحساب", "expense", [new("asset","أصول"),new("liability","التزامات"),new("equity","حقوق ملكية"),new("income","إيراد"),new("expense","مصروف")])],
        f => _store.AddAccount(f.Get("code"), f.Get("name"), f.Get("type")), owner, "حفظ").ShowDialog();
    /// <summary>
    /// Restores the last report type and date range from _reportType, _reportFrom and _reportTo,
    /// then loads once before showing the page.
    /// </summary>
    internal void Reports()
    {
        var root = new DockPanel(); var actions = new WrapPanel();
        var types = new[] { new Choice("trial","ميزان المراجعة"),new Choice("ledger","دفتر الأستاذ"),new Choice("income","الأرباح والخسائر"),new Choice("balance","الميزانية العمومية"),new Choice("sales","المبيعات"),new Choice("purchases","المشتريات"),new Choice("stock","تقييم المخزون الحالي"),new Choice("movements","حركات المخزون"),new Choice("reconcile","مطابقة السجلات") };
        // First throws if _reportType matches none of the nine choice values, so that field must
        // hold one of them.
        var type = new ComboBox { ItemsSource = types, SelectedItem = types.First(t => t.Value == _reportType), Width = 210 };
        var from = Ui.DateInput(_reportFrom); var to = Ui.DateInput(_reportTo);
        // Each item's value is the account code, and its label joins the code with the name.
        // SelectedIndex 0 picks the first account, which is passed to the report as an optional
        // argument.
        var account = new ComboBox { ItemsSource = _store.Accounts().Rows.Cast<DataRow>().Select(r => new Choice((string)r["الحساب"],r["الحساب"]+" "+r["الاسم"])).ToList(), SelectedIndex = 0, Width=190 };
        Id(type, "ReportType");
        actions.Children.Add(type);
        actions.Children.Add(Ui.Row(Ui.Text("من", 15), from));actions.Children.Add(Ui.Row(Ui.Text("إلى", 15), to));actions.Children.Add(account);
        var grid = Ui.Grid(new DataTable()); Id(grid,"ReportGrid");
        var summary = Ui.Text("", 17, true);
        // SelectedDate! is assumed; if a date box is cleared, .Value throws, and the catch shows
        // it through Ui.Error. The range is saved to the fields only after the report succeeds, so
        // a failed load leaves the previous range in place. The summary text is passed through L.T
        // for translation.
        void load() { try { grid.ItemsSource=Ui.Display(_store.Report(((Choice)type.SelectedItem).Value,from.SelectedDate!.Value,to.SelectedDate!.Value,(account.SelectedItem as Choice)?.Value), _baseCurrency, "مدين","دائن","الإجمالي","المدفوع","المرتجع","المستحق","مجمل الربح","القيمة","خصم الفاتورة","الرصيد","المبلغ","الدفتر","السجل","الفرق","سعر البيع").DefaultView; _reportFrom=from.SelectedDate.Value; _reportTo=to.SelectedDate.Value; summary.Text=L.T(_store.ReportSummary(((Choice)type.SelectedItem).Value)); } catch(Exception ex) { Ui.Error(this,ex); } }
        actions.Children.Add(Ui.Button("عرض", load, false, "LoadReport"));
        actions.Children.Add(Ui.Button("تصدير CSV", () => Ui.Export(grid, "التقرير")));
        // The summary becomes the print title, with a fixed fallback when it is empty. The grid
        // source is cast back to a DataView, which load sets through DefaultView.
        actions.Children.Add(Ui.Button("طباعة", () => ReceiptWindow.PrintTable(this, summary.Text==""?"تقرير ميزان":summary.Text, ((DataView)grid.ItemsSource).Table!)));
        actions.Children.Add(Ui.Button("الأصناف المباعة", () => ItemReportWindow("sales", "الأصناف المباعة").ShowDialog(), true, "ReportSoldItems"));
        actions.Children.Add(Ui.Button("الأصناف المشتراة", () => ItemReportWindow("purchases", "الأصناف المشتراة").ShowDialog(), true, "ReportPurchasedItems"));
        ToolbarMenu.Group(actions, "طباعة / تصدير", "ReportOutput", ["تصدير CSV", "طباعة"], false);
        ToolbarMenu.Group(actions, "تقارير الأصناف", "ItemReports", ["ReportSoldItems", "ReportPurchasedItems"], false);
        KeyboardActions.OpenOnDoubleClick(grid,()=>{
            // Double-click acts only on the ledger, sales and purchases reports, and only when a
            // row is selected.
            if(((Choice)type.SelectedItem).Value is not ("ledger" or "sales" or "purchases")||grid.SelectedItem is not DataRowView row) return;
            // A null document number falls back to 0, and a null document label falls back to an
            // empty string.
            long id=Convert.ToInt64(row["رقم السند"]??0L,CultureInfo.InvariantCulture); string label=row["المستند"]?.ToString()??"";
            if(((Choice)type.SelectedItem).Value=="ledger"){
                // The prefixes go through L.T so the check matches labels in the active language.
                // An invoice row redraws the page, and a return row opens the return-detail item
                // report.
                if(label.StartsWith(L.T("الفاتورة "))){Reports();return;}
                if(label.StartsWith(L.T("المرتجع ")))ItemReportWindow("returns-detail","تفاصيل المرتجع").ShowDialog();
            }
        });
        DockPanel.SetDock(actions, Dock.Top); root.Children.Add(actions);
        DockPanel.SetDock(summary, Dock.Bottom); root.Children.Add(summary);
        root.Children.Add(Ui.Card(TableTotals.Wrap(grid, _baseCurrency, "مدين", "دائن", "الإجمالي", "المدفوع", "المرتجع", "المستحق", "مجمل الربح", "القيمة"), new Thickness(4)));
        // Loading before SetPage means the page first appears with data, not an empty grid.
        load(); SetPage("التقارير", root, Reports);
    }
    /// <summary>
    /// Builds the shift page. The buttons offered depend on the user role, and the summary shows
    /// the open shift if there is one.
    /// </summary>
    internal void Cash()
    {
        var root = new DockPanel(); var grid = Ui.Grid(ShiftDisplay()); Id(grid,"ShiftGrid"); var actions = new WrapPanel();
        grid.ColumnHeaderHeight = 48;
        // Columns are generated from the data's property names. The opening and closing time
        // columns get a wider minimum and left-to-right layout, and the count-accuracy column is
        // widened further.
        grid.AutoGeneratingColumn += (_,e) => {
            if(e.PropertyName is "الفتح" or "الإغلاق") { e.Column.MinWidth = 145; ShiftLtrColumn(e.Column); }
            if(e.PropertyName == "دقة العد") e.Column.MinWidth = 180;
        };
        // Only admin and cashier can open or close a shift.
        if(_store.User.Role is "admin" or "cashier") {
            actions.Children.Add(Ui.Button("فتح الصندوق", OpenShiftDialog, false, "OpenShift"));
            actions.Children.Add(Ui.Button("إغلاق الصندوق", () => CloseShiftForm().ShowDialog(), true, "CloseShift"));
        }
        // Cashiers do not get manual cash movements or the cash statement. The statement is the
        // full ledger of account 1100 up to today.
        if(_store.User.Role != "cashier") {
            actions.Children.Add(Ui.Button("حركة صندوق", CashDialog));
            actions.Children.Add(Ui.Button("كشف الصندوق", () => ShowTable("كشف الصندوق", Ui.Display(_store.Ledger("1100", "0001-01-01", Store.Today), _baseCurrency, "مدين","دائن","الرصيد"), "مدين", "دائن")));
        }
        // The details button and double-click both open the cash counts for the shift number in
        // the selected row.
        actions.Children.Add(Ui.Button(ShiftText("تفاصيل العد حسب العملة", "Cash counts by currency"), () => ShowShiftCashDetails(Ui.Selected(grid, "الرقم")), true, "ShiftDetails"));
        actions.Children.Add(Ui.Button("تصدير", () => Ui.Export(grid, "الورديات")));
        ToolbarMenu.Group(actions, "أدوات", "CashTools", ["حركة صندوق", "كشف الصندوق", "تصدير"], false);
        KeyboardActions.OpenOnDoubleClick(grid, () => ShowShiftCashDetails(Ui.Selected(grid, "الرقم")));
        DockPanel.SetDock(actions, Dock.Top); root.Children.Add(actions);
        var summary = new StackPanel();
        // When CurrentShift is null, a no-open-shift message is shown in place of the expected
        // amount.
        var expected = Ui.Text(_store.CurrentShift is long currentShift ? ShiftExpectedText(currentShift) : L.T("لا توجد وردية مفتوحة"), 17, true); Id(expected, "ShiftExpectedSummary");
        summary.Children.Add(expected);
        summary.Children.Add(Ui.Text(ShiftText("الجدول يعرض القيمة بعملة العرض. افتح التفاصيل لرؤية العد الأصلي لكل عملة؛ السجلات القديمة التي لم تحفظ العد تظهر كتقدير.", "The table shows values in the display currency. Open details for the original count of each currency; older records without saved counts are labeled estimates.")));
        DockPanel.SetDock(summary, Dock.Bottom); root.Children.Add(summary);
        root.Children.Add(Ui.Card(grid, new Thickness(4))); SetPage("الصندوق والورديات", root, Cash);
    }
    /// <summary>
    /// The amount is typed in the view currency. It is converted to the base currency for the
    /// ledger movement, while the Payment keeps the original amount, currency and rate.
    /// </summary>
    void CashDialog()
    {
        var currency = Ui.ViewCurrency(_baseCurrency);
        var rate = _store.CurrencyRate(currency);
        // By default the form records an outgoing payment against account 6000. The other counter
        // accounts offered are 3000 and 1120.
        new FormWindow("حركة صندوق", [new("amount","المبلغ — "+currency,"0"), new("direction","نوع الحركة","out",[new("in","قبض / إيداع"),new("out","صرف / سحب")]),
            new("account","الحساب المقابل","6000",[new("6000","المصروفات"),new("3000","رأس المال"),new("1120","البنك — تحويل مع الصندوق")]), new("reason","الوصف / السبب")], f => {
            var amount = Money.Parse(f.Get("amount"));
            // The direction is true only for "in"; any other value records money leaving the cash
            // box.
            _store.CashMovement(Money.Convert(amount,currency,_baseCurrency,rate), f.Get("direction")=="in", f.Get("account"), f.Get("reason"), "cash", new Payment("cash", amount, currency, rate));
            Cash();
        }, this, "تسجيل").ShowDialog();
    }
    /// <summary>
    /// Builds the fixed-asset table by hand with typed columns, so cost and value columns stay
    /// numeric for formatting and totals.
    /// </summary>
    internal void Assets()
    {
        var root=new DockPanel(); var table=new DataTable();
        table.Columns.Add("الرقم",typeof(long));table.Columns.Add("الاسم");table.Columns.Add("التصنيف");table.Columns.Add("تاريخ الاقتناء");table.Columns.Add("التكلفة",typeof(long));table.Columns.Add("العمر بالأشهر",typeof(int));table.Columns.Add("طريقة الإهلاك");table.Columns.Add("القيمة المتبقية",typeof(long));table.Columns.Add("الإهلاك المعتمد",typeof(long));table.Columns.Add("القيمة الدفترية",typeof(long));table.Columns.Add("الحالة");
        // Only the method "straight" maps to the straight-line label; any other value is shown as
        // double-declining balance. Active maps to active, otherwise archived.
        foreach(var a in _store.FixedAssets(false)) table.Rows.Add(a.Id,a.Name,a.Category,a.Purchased,a.Cost,a.LifeMonths,a.Method=="straight"?"القسط الثابت":"الرصيد المتناقص المضاعف",a.Residual,a.Accumulated,a.BookValue,a.Active?"نشط":"مؤرشف");
        var grid=Ui.Grid(Ui.Display(table,_baseCurrency,"التكلفة","القيمة المتبقية","الإهلاك المعتمد","القيمة الدفترية")); AutomationProperties.SetAutomationId(grid,"AssetList");
        var actions=Ui.Row(Ui.Button("أصل ثابت جديد",()=>AssetForm().ShowDialog(),false,"NewAsset"),
            Ui.Button("تعديل / أرشفة",()=>AssetForm(Ui.Selected(grid,"الرقم")).ShowDialog(),true,"EditAsset"),
            Ui.Button("جدول الإهلاك",()=>AssetScheduleWindow(Ui.Selected(grid,"الرقم")).ShowDialog(),true,"AssetSchedule"),
            Ui.Button("تاريخ الأصل",()=>AssetHistory(Ui.Selected(grid,"الرقم"))),
            Ui.Button("مراجعة إهلاك جميع الأصول",()=>AssetScheduleWindow().ShowDialog(),true,"AllDepreciation"),
            Ui.Button("تصدير",()=>Ui.Export(grid,"الأصول الثابتة"))); DockPanel.SetDock(actions,Dock.Top);root.Children.Add(actions);
        // The predicate enables the schedule and history buttons only while a row is selected; the
        // other grouped buttons stay enabled.
        ToolbarMenu.Group(actions,"إجراءات الأصل","AssetActions",["AssetSchedule","تاريخ الأصل","AllDepreciation","تصدير"],false,btn => !(ToolbarMenu.Matches(btn,"AssetSchedule")||ToolbarMenu.Matches(btn,"تاريخ الأصل"))||grid.SelectedItem!=null);
        var note=Ui.Text("الأصول مستقلة عن مخزون البيع ولا تظهر في POS. الإهلاك يُحسب تلقائيًا؛ راجع الجدول ثم اعتمد المستحق. الأرشفة تخفي الأصل إداريًا وتحفظ إهلاكه وقيمته؛ لا تُعد بيعًا أو شطبًا للأصل.", 14); DockPanel.SetDock(note,Dock.Bottom); root.Children.Add(note);
        root.Children.Add(Ui.Card(TableTotals.Wrap(grid,_baseCurrency,"التكلفة","القيمة المتبقية","الإهلاك المعتمد","القيمة الدفترية")));
        // Enter opens the schedule, F2 opens the edit or archive form, and Ctrl+H opens the
        // history, each for the selected asset.
        KeyboardActions.Configure(grid,
            new RowAction("جدول الإهلاك",()=>AssetScheduleWindow(Ui.Selected(grid,"الرقم")).ShowDialog(),Key.Enter),
            new RowAction("تعديل / أرشفة",()=>AssetForm(Ui.Selected(grid,"الرقم")).ShowDialog(),Key.F2),
            new RowAction("تاريخ الأصل",()=>AssetHistory(Ui.Selected(grid,"الرقم")),Key.H,ModifierKeys.Control));
        SetPage("الأصول الثابتة والإهلاك",root,Assets);
    }
    /// <summary>
    /// Shows one asset's entries, formatting the debit and credit columns as money in the base
    /// currency.
    /// </summary>
    void AssetHistory(long id)
    {
        ShowTable("تاريخ الأصل",Ui.Display(_store.AssetHistory(id),_baseCurrency,"مدين","دائن"),"مدين","دائن");
    }
}
