/*
 * Runs WPF smoke checks for the desktop UI. Each scenario goes to the caller's Check callback as a
 * description plus a body that throws on failure. Drive shows each window modally and off-screen,
 * runs the body once the window has loaded and gone idle, closes it, and rethrows any failure. The
 * helpers walk the visual tree, find elements by automation id, flush the dispatcher, click column
 * headers through automation peers and fake double-clicks. The currency scenario changes the
 * static Ui.DisplayCurrency and Ui.DollarRate and restores them in a finally block, so later
 * scenarios see the original values.
 */
using Bravivia.Desktop;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace Bravivia.Desktop;internal static class PrimitiveUxSmoke
{
    /// <summary>
    /// Walks the tree depth-first in pre-order, yielding the root first and then each child's
    /// subtree in index order.
    /// </summary>
    private static IEnumerable<DependencyObject> Children(DependencyObject root){yield return root;for(int i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)foreach(var c in Children(VisualTreeHelper.GetChild(root,i)))yield return c;}
    /// <summary>
    /// First throws when no descendant of type T has exactly this automation id, which fails the
    /// current check.
    /// </summary>
    private static T Find<T>(DependencyObject root,string id) where T:DependencyObject=>
        Children(root).OfType<T>().First(c=>AutomationProperties.GetAutomationId(c)==id);
    /// <summary>
    /// A synchronous Invoke at ApplicationIdle returns only after higher-priority queued work, such
    /// as layout, input and binding updates, has run. Callers can then read settled state.
    /// </summary>
    private static void Pump(Window window){
        window.Dispatcher.Invoke(()=>{},DispatcherPriority.ApplicationIdle);window.UpdateLayout();
    }
    /// <summary>
    /// Must run on the window's dispatcher thread, because ShowDialog blocks until Close is called.
    /// The body is posted at ApplicationIdle from Loaded, so other Loaded handlers and initial
    /// focus logic run first. The finally block closes the window even when the body throws, so
    /// ShowDialog returns. The captured exception is then rethrown to the caller.
    /// </summary>
    private static void Drive(Window window,Action action){
        window.WindowState=WindowState.Normal;window.WindowStartupLocation=WindowStartupLocation.Manual;
        // The window is placed far off-screen and kept out of the taskbar, so it still loads and
        // lays out but stays out of view.
        window.Left=-20_000;window.Top=-20_000;window.ShowInTaskbar=false;
        Exception? failure=null;
        window.Loaded+=(_,_)=>window.Dispatcher.BeginInvoke(new Action(()=>{
            try{window.UpdateLayout();action();}catch(Exception e){failure=e;}finally{window.Close();}
        }),DispatcherPriority.ApplicationIdle);window.ShowDialog();if(failure is not null)throw failure;
    }
    /// <summary>
    /// Single throws if no column, or more than one, sorts on this path. Items[0] requires at least
    /// one row. Scrolling that row and the column into view realizes the header, so the header
    /// presenter exists. Invoking the header item's automation peer acts like a user click and
    /// toggles the sort. Pump lets the new order apply before callers read Items.
    /// </summary>
    private static void Header(DataGrid grid,string name){
        var column=grid.Columns.Single(c=>c.SortMemberPath==name);grid.ScrollIntoView(grid.Items[0],column);grid.UpdateLayout();
        var presenter=(DataGridColumnHeadersPresenterAutomationPeer)UIElementAutomationPeer.CreatePeerForElement(Children(grid).OfType<DataGridColumnHeadersPresenter>().Single());
        ((IInvokeProvider)new DataGridColumnHeaderItemAutomationPeer(column.Header!,column,presenter)).Invoke();Pump(Window.GetWindow(grid));
    }
    /// <summary>
    /// ClickCount has no public setter, so reflection sets it to 2. With handled=true the event
    /// arrives already marked Handled, so only listeners registered for handled events see it.
    /// </summary>
    private static void DoubleClick(UIElement target,bool handled=false){
        var e=new MouseButtonEventArgs(Mouse.PrimaryDevice,Environment.TickCount,MouseButton.Left){RoutedEvent=Mouse.MouseDownEvent,Handled=handled};
        typeof(MouseButtonEventArgs).GetProperty("ClickCount")!.SetValue(e,2);target.RaiseEvent(e);
    }
    /// <summary>
    /// Each Check call pairs a description with a body that reports failure by throwing.
    /// </summary>
    public static void Run(Action<string,Action> Check,string folder){
        Check("New forms focus editable text, amount, password and editable category without clicking",()=>{
            Field[] fields={
                new Field("name","الاسم","",null,false),
                new Field("amount","المبلغ","4000",null,false),
                new Field("secret","كلمة المرور","",null,true),
                new Field("category","التصنيف","مشروبات",[new Choice("مشروبات","مشروبات")],false,false,false,true)
            };
            // Each field is tested alone, placed before a notes field, so the first editable field
            // changes from pass to pass.
            foreach(var f in fields){
                FormWindow form=new FormWindow("اختبار التركيز",[f,new Field("notes","ملاحظات","",null,false)],_=>{},null,"حفظ");
                // Focus is put on Save during Loaded. The check still requires focus inside the
                // field when the idle body runs.
                form.Loaded+=(_,_)=>Find<Button>(form,"FormSave").Focus();
                Drive(form,()=>{
                    var control=Find<Control>(form,"Field_"+f.Key);
                    DependencyObject? focused=Keyboard.FocusedElement as DependencyObject;
                    // The focused element must sit inside the field's control, such as a text part
                    // inside a composite control, and must be a TextBox or PasswordBox.
                    if(focused is null||!Children(control).Contains(focused)||focused is not(TextBox or PasswordBox))
                        throw new Exception("First editable field was not focused: "+f.Key+" / "+focused?.GetType().Name);
                    // Pre-filled text such as "4000" must be fully selected so typing replaces it.
                    // Empty text passes, because selection length 0 equals length 0.
                    if(focused is TextBox initial&&initial.SelectionLength!=initial.Text.Length)
                        throw new Exception("Initial amount/text was not selected for replacement");
                    var notes=Find<TextBox>(form,"Field_notes");
                    // Pumping after the edit lets any late initial-focus work run; if that work
                    // took focus back, notes would lose keyboard focus.
                    notes.Focus();notes.Text="كتابة متواصلة";Pump(form);
                    if(!notes.IsKeyboardFocused)throw new Exception("Initial focus stole focus while editing another field");
                });
            }
        });
        Check("Automatic focus skips hidden, read-only and disabled fields; preserves intentional focus",()=>{
            TextBox entry=new(),explicitEntry=new();
            StackPanel skipped=new();
            skipped.Children.Add(new TextBox{Visibility=Visibility.Collapsed});
            skipped.Children.Add(new TextBox{IsEnabled=false});
            skipped.Children.Add(new TextBox{IsReadOnly=true});
            skipped.Children.Add(entry);skipped.Children.Add(explicitEntry);
            // The window makes no focus call. The collapsed, disabled and read-only boxes come
            // first, so automatic focus must land on entry.
            Drive(new(){Content=skipped,Width=500,Height=300},()=>{
                if(!entry.IsKeyboardFocused)throw new Exception("Skipped-field focus failed");
            });
            // A new instance is needed because the old one already belongs to the skipped panel,
            // and a WPF element can have only one parent.
            explicitEntry=new();
            Window intentional=new(){Content=new StackPanel{Children={new TextBox(),explicitEntry}},Width=500,Height=300};
            intentional.Loaded+=(_,_)=>explicitEntry.Focus();
            Drive(intentional,()=>{
                if(!explicitEntry.IsKeyboardFocused)throw new Exception("Intentional focus was overridden");
            });
            // Revealing the password must not displace editable focus.
            PasswordInput password=new();
            Window passwordWindow=new(){Content=password,Width=500,Height=300};
            InitialFocus.Prefer(passwordWindow,password);
            Drive(passwordWindow,()=>{
                // After reveal, the focused element must be a visible TextBox, the revealed entry,
                // and not a hidden PasswordBox.
                var show=Find<CheckBox>(password,"ShowPassword");show.IsChecked=true;password.FocusSecret();
                if(Keyboard.FocusedElement is not TextBox{IsVisible:true})
                    throw new Exception("Revealed password did not retain editable focus");
            });
            // The company database path points into the scratch folder, and the password control
            // comes from a private field.
            LoginWindow login=new();login.SelectCompany(Path.Combine(folder,"focus-only.db"));
            InitialFocus.Prefer(login,FindLogicalPassword(login));
            Drive(login,()=>{
                if(Keyboard.FocusedElement is not PasswordBox)throw new Exception("Login credential was not focused");
            });
        });
        Check("Table headers identify currency while numeric-only money rows sort correctly; filtering, export and null values stay clear",()=>{
            // These statics feed Ui.Display's conversion, so they are saved here and restored in
            // finally.
            string previousCurrency=Ui.DisplayCurrency;decimal previousRate=Ui.DollarRate;
            Ui.DisplayCurrency="USD";Ui.DollarRate=89_500;
            try{
            // Amount sorts as a number. Equal values expose stable secondary order.
            DataTable source=new();
            // Amount is a long, while quantity and date are strings. Rows 1 and 5 tie on every
            // sort key, which exposes tie order.
            source.Columns.Add("الرقم",typeof(long));source.Columns.Add("الاسم");
            source.Columns.Add("المبلغ",typeof(long));source.Columns.Add("الكمية");source.Columns.Add("التاريخ");
            source.Rows.Add(1,"أ",200,"2","02/01/2026");
            source.Rows.Add(2,"ب",1000,"10","01/02/2026");
            source.Rows.Add(3,"ج",10000,"1,000","31/12/2025");
            source.Rows.Add(4,"د",-200,"-2","15/01/2026");
            source.Rows.Add(5,"هـ",200,"2","02/01/2026");
            DataTable model=Ui.Display(source,"USD","المبلغ");DataGrid grid=Ui.Grid(model);
            Window window=new(){Content=grid,Width=900,Height=450};
            void Expect(params long[] expected){
                long[] actual=grid.Items.Cast<DataRowView>().Select(r=>(long)r["الرقم"]).ToArray();
                if(!actual.SequenceEqual(expected))throw new Exception("Wrong sort: "+string.Join(",",actual));
            }
            Drive(window,()=>{
            grid.SelectedItem=model.DefaultView[1];
            // Ascending amount is -200(4), 200(1), 200(5), 1000(2), 10000(3). The row selected
            // before sorting, DefaultView[1], is id 2 and must stay selected.
            Header(grid,"المبلغ");Expect(4,1,5,2,3);
            if(Ui.Selected(grid,"الرقم")!=2)throw new Exception("Sorting lost selected record");
            // The third click returns to ascending. In descending order the tie still lists 1
            // before 5.
            Header(grid,"المبلغ");Expect(3,2,1,5,4);Header(grid,"المبلغ");Expect(4,1,5,2,3);
            // The filter is a DataView row-filter expression. Clearing it with an empty string
            // must bring back every row in the existing sort.
            TableSearch.Apply(grid,model.DefaultView,"[الرقم] <> 4");Expect(1,5,2,3);
            TableSearch.Apply(grid,model.DefaultView,"");Expect(4,1,5,2,3);
            // Search must preserve the visible sort direction and glyph.
            var sortedAmount=grid.Columns.Single(c=>c.SortMemberPath=="المبلغ").SortDirection;
            if(sortedAmount!=ListSortDirection.Ascending)throw new Exception("Sort indicator was lost after search");
            // Quantity sorts as a number: "1,000" ranks above "10", giving -2, 2, 2, 10, 1000.
            Header(grid,"الكمية");Expect(4,1,5,2,3);
            Header(grid,"الكمية");Expect(3,2,1,5,4);
            // Dates read day-first: 31/12/2025(3), 02/01/2026(1, 5), 15/01/2026(4), 01/02/2026(2).
            // A plain text sort would put "01/02/2026" first.
            Header(grid,"التاريخ");Expect(3,1,5,4,2);Header(grid,"التاريخ");Expect(2,4,1,5,3);
            // The grid must show only the five source columns. Any helper column whose header
            // starts with "__bravivia" must stay hidden.
            if(grid.Columns.Count!=5||grid.Columns.Any(c=>c.Header?.ToString()?.StartsWith("__bravivia",StringComparison.Ordinal)==true))
                throw new Exception("Internal sort keys leaked into columns");
            // CSV must export visible order without internal helper columns.
            string path=Path.Combine(folder,"numeric-sort-export.csv");
            Ui.WriteCsv(model.DefaultView.ToTable(),path);
            if(File.ReadAllText(path).Contains("__bravivia",StringComparison.Ordinal)||Ui.VisibleData(model).Columns.Count!=5)
                throw new Exception("Internal sort keys leaked into export");
            DataTable lbp=Ui.Display(source,"USD","المبلغ");
            // The check requires the last order, date descending, to hold on a freshly built view.
            grid.ItemsSource=lbp.DefaultView;Pump(window);
            Expect(2,4,1,5,3);
            foreach(string currency in new[]{"USD","LBP"}){
                // The second Display argument stays "USD" while the display currency switches. Row
                // 6 adds an unknown amount.
                Ui.DisplayCurrency=currency;DataTable rows=source.Copy();
                rows.Rows.Add(6,"قيمة غير معروفة",DBNull.Value,"0","16/01/2026");
                DataTable displayed=Ui.Display(rows,"USD","المبلغ");
                grid.ItemsSource=displayed.DefaultView;Pump(window);
                var amount=grid.Columns.Single(c=>c.SortMemberPath=="المبلغ");
                if(amount.Header?.ToString()!=displayed.Columns["المبلغ"].Caption||
                   !amount.Header!.ToString()!.Contains(currency))
                    throw new Exception("Money header lost its display currency or stable field identity");
                // The numeric-only amount remains a number and is grouped as a
                // number. Adding $/L.L. would have changed this to text.
                string rate=currency=="USD"?"2.00":"179,000";
                if((string)displayed.Rows[0]["المبلغ"]!=rate||(string)displayed.Rows[3]["المبلغ"]!="-"+rate||
                   (string)displayed.Rows[5]["المبلغ"]!="—")
                    throw new Exception("Numeric-only money rows lost grouping, decimals, negative sign or unknown-value marker");
                // Id 4 holds the negative amount, so its cell proves the sign and digits keep
                // left-to-right layout inside the Arabic table.
                DataRowView rv=grid.Items.OfType<DataRowView>().Single(row=>(long)row["الرقم"]==4);
                grid.ScrollIntoView(rv,amount);Pump(window);
                if(amount.GetCellContent(rv)is not TextBlock{FlowDirection:FlowDirection.LeftToRight})
                    throw new Exception("Numeric-only money cell lost left-to-right number layout");
                string export=Path.Combine(folder,$"numeric-currency-export-{currency}.csv");
                Ui.WriteCsv(displayed.DefaultView.ToTable(),export);
                string[] csv=File.ReadAllLines(export);
                // Only the header line may carry the currency, through the caption. Body lines
                // must hold bare numbers with no currency code or dollar sign.
                if(!csv[0].Contains(displayed.Columns["المبلغ"].Caption)||
                   csv.Any(line=>line.Contains("__bravivia"))||
                   csv.Skip(1).Any(line=>line.Contains("LBP")||line.Contains("USD")||line.Contains('$')))
                    throw new Exception("Currency export header/body or hidden sort metadata is incorrect");
                DataTable printed=Ui.VisibleData(displayed);
                if(printed.Columns["المبلغ"].Caption!=displayed.Columns["المبلغ"].Caption||printed.Columns.Count!=5)
                    throw new Exception("Print table projection lost the currency caption");
                // Clone copies the schema without rows, so the single unknown row tests a column
                // with no known amount.
                DataTable allUnknown=rows.Clone();allUnknown.Rows.Add(6,"قيمة غير معروفة",DBNull.Value,"0","16/01/2026");
                grid.ItemsSource=Ui.Display(allUnknown,"USD","المبلغ").DefaultView;Pump(window);
                if(!grid.Columns.Single(c=>c.SortMemberPath=="المبلغ").Header!.ToString()!.Contains(currency))
                    throw new Exception("All-unknown amount column lost currency header");
                // Zero rows must still show the display currency in the header.
                grid.ItemsSource=Ui.Display(rows.Clone(),"USD","المبلغ").DefaultView;Pump(window);
                if(!grid.Columns.Single(c=>c.SortMemberPath=="المبلغ").Header!.ToString()!.Contains(currency))
                    throw new Exception("Empty amount column lost currency header");
            }
            });
            }finally{Ui.DisplayCurrency=previousCurrency;Ui.DollarRate=previousRate;}
        });
        // Double-click is a direct mouse alternative to Enter/open on the actual
        // clicked record, including handled input, while header/blank clicks stay inert.
        Check("Row double-click opens the clicked record, including handled input, and ignores headers or empty space",()=>{
            DataTable table=new();table.Columns.Add("الرقم",typeof(long));table.Columns.Add("الاسم");
            table.Rows.Add(1,"الفاتورة الأولى");table.Rows.Add(2,"الفاتورة الثانية");
            DataGrid grid=Ui.Grid(table);
            // The callback records whatever is selected when it fires, so the double-click must
            // select the clicked row first.
            List<long> openedIds=[];KeyboardActions.OpenOnDoubleClick(grid,()=>openedIds.Add(Ui.Selected(grid,"الرقم")));
            Window window=new(){Content=grid,Width=650,Height=450};
            Drive(window,()=>{
                grid.SelectedIndex=0;grid.UpdateLayout();
                // Row index 1 (id 2) is clicked while row 0 is selected, so opening the stale
                // selection would record 1.
                var clickedRow=(DataGridRow)grid.ItemContainerGenerator.ContainerFromIndex(1);
                // The event starts from a TextBlock deep inside the row's first visible cell and
                // bubbles up through the row.
                var target=Children(Children(clickedRow).OfType<DataGridCell>().First(c=>c.IsVisible)).OfType<TextBlock>().First();
                // Routed handlers may mark ordinary click data Handled before a DataGridRow observes it.
                DoubleClick(target,true);
                if(!openedIds.SequenceEqual(new long[]{2})||Ui.Selected(grid,"الرقم")!=2)
                    throw new Exception("Double click did not activate the actual clicked row once");
                // Selection is now id 2, so a header or empty-space double-click that opened
                // anything would raise the count above 1.
                DoubleClick(Children(grid).OfType<DataGridColumnHeader>().First(h=>h.IsVisible));
                DoubleClick(grid);
                if(openedIds.Count!=1)throw new Exception("Header/empty-space double click opened a stale selected invoice");
            });
        });
    }
    /// <summary>
    /// Reads the window's private _password field by reflection. If no such field exists, GetValue
    /// is called on null and throws.
    /// </summary>
    private static PasswordInput FindLogicalPassword(LoginWindow window)=>(PasswordInput)
        typeof(LoginWindow).GetField("_password",System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.GetValue(window)!;
}
