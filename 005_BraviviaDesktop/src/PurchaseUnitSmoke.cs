/*
 * Exercises the desktop purchase screen end to end against a throwaway store database, checking
 * how purchase lines convert between units, costs and stock. Run creates a uniquely named store
 * file in the given folder and seeds three products with unit conversions and opening stock, plus
 * a supplier. It then opens the main window off-screen and hands a series of named checks to the
 * caller's Check delegate. The checks share that window and its purchase cart, so each one relies
 * on the rows left by the checks before it. The helpers find controls by automation id, pump the
 * dispatcher, drive modal forms, assert that controls are not clipped and save PNG screenshots.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;
using Bravivia.Core;
using Bravivia.Infrastructure;

namespace Bravivia.Desktop;

internal static class PurchaseUnitSmoke
{
    /// <summary>
    /// Yields the root and then its visual descendants, depth first and lazily. Only realized
    /// visuals are walked, so content that has not been generated yet cannot be found.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<System.Windows.DependencyObject> Children(System.Windows.DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var b in Children(System.Windows.Media.VisualTreeHelper.GetChild(root, i))) yield return b;
    }
    /// <summary>
    /// Returns the first element of type T, in tree order, whose automation id matches.
    /// Enumerable.First throws when nothing matches, which makes the surrounding check fail.
    /// </summary>
    private static T Find<T>(System.Windows.DependencyObject root, string id) where T:System.Windows.DependencyObject
        => System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<T>(Children(root)),c=>System.Windows.Automation.AutomationProperties.GetAutomationId(c)==id);
    /// <summary>
    /// Invoking an empty action at Background priority blocks until the higher-priority queued work
    /// (layout, render, binding) has run. UpdateLayout then settles sizes before the caller
    /// measures anything.
    /// </summary>
    private static void Pump(System.Windows.Window w) { w.Dispatcher.Invoke(()=>{}, System.Windows.Threading.DispatcherPriority.Background); w.UpdateLayout(); }
    /// <summary>
    /// Raises the Click routed event directly, so the Click handlers run without simulated mouse or
    /// keyboard input.
    /// </summary>
    private static void Click(System.Windows.DependencyObject root, string id) { System.Windows.Controls.Primitives.ButtonBase b=Find<System.Windows.Controls.Button>(root,id); b.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); }
    /// <summary>
    /// Shows the window modally and runs the action once the window has loaded. The action must end
    /// by closing the window, through a save click or Close, or ShowDialog never returns.
    /// </summary>
    private static void Drive(System.Windows.Window w, System.Action action)
    {
        w.WindowStartupLocation=System.Windows.WindowStartupLocation.Manual; w.Left=-20000; w.Top=-20000; w.ShowInTaskbar=false;
        System.Exception? error=null;
        // Posting at Background priority lets the first layout pass finish before the action looks
        // at focus or sizes. A failure is stored and the window closed so that the modal loop can
        // exit.
        w.Loaded+=(_,_)=>w.Dispatcher.BeginInvoke(new System.Action(()=>{try{w.UpdateLayout();action();}catch(System.Exception ex){error=ex;w.Close();}}),System.Windows.Threading.DispatcherPriority.Background);
        // Rethrows after ShowDialog returns, so the failure surfaces in the caller's check rather
        // than inside the dispatcher.
        w.ShowDialog(); if (error!=null) throw error;
    }
    private static void Render(System.Windows.Window w,string folder,string name)
    {
        Pump(w);
        // The bitmap takes the window's ActualWidth and ActualHeight truncated to whole pixels at
        // 96 DPI, so a Pump is needed first to give the window real sizes.
        var b=new System.Windows.Media.Imaging.RenderTargetBitmap((int)w.ActualWidth,(int)w.ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);
        b.Render(w); var e=new System.Windows.Media.Imaging.PngBitmapEncoder(); e.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(b));
        // File.Create overwrites any earlier image with the same name in the folder.
        using var f=System.IO.File.Create(System.IO.Path.Combine(folder,name+".png")); e.Save(f);
    }
    private static void Inside(System.Windows.FrameworkElement child,System.Windows.FrameworkElement parent)
    {
        // Maps the child's own bounds into the parent's coordinates. The check allows one pixel of
        // slack on every side, so a 100-pixel-wide child whose right edge lands at 801 in an
        // 800-wide parent still passes, while 802 fails. A hidden child fails regardless of its
        // position.
        var r=child.TransformToAncestor(parent).TransformBounds(new System.Windows.Rect(child.RenderSize));
        if(!child.IsVisible||r.Left<-1||r.Top<-1||r.Right>parent.ActualWidth+1||r.Bottom>parent.ActualHeight+1)throw new System.Exception("Purchase control clipped: "+System.Windows.Automation.AutomationProperties.GetAutomationId(child)+" "+r);
    }
    public static void Run(System.Action<string, System.Action> Check, string folder)
    {
        // The GUID in the file name keeps each run's database separate. The store is disposed in
        // the outer finally.
        var store = Store.Create(Path.Combine(folder,"purchase-units-"+Guid.NewGuid()+".db"),"شراء بوحدات واضحة","USD","admin","PurchaseUnit123");
        try{
            // Logs in, sets the rate and opens a shift before any product or stock is saved.
            store.Login("admin","PurchaseUnit123",false); store.SetDollarRate(89500); store.OpenShift(0);
            // Beans use grams as the base unit, with a kilogram of 1000 grams saved with the true
            // flag. Later checks expect that flag to make the kilogram the default purchase unit.
            var beans=store.SaveProduct(0,"بن بوحدة الغرام","UNIT-BEAN","مكونات","غرام",2,0); store.SaveUnit(beans,"كغ",1000,true); store.AdjustStock(beans,1,1000,"رصيد اختبار",true,"كغ");
            // Sugar is set up like the beans. The precision check expects its cost to be 300 minor
            // units per kilogram, the $3/kg named in its failure message.
            var cheap=store.SaveProduct(0,"سكر بوحدة الغرام","UNIT-SUGAR","مكونات","غرام",1,0); store.SaveUnit(cheap,"كغ",1000,true); store.AdjustStock(cheap,1,300,"رصيد اختبار",true,"كغ");
            // Cups are counted in pieces, with a box of 24. The box is not flagged, so cups
            // default to pieces.
            var third=store.SaveProduct(0,"كوب ورقي","UNIT-CUP","مكونات","قطعة",10,0); store.SaveUnit(third,"علبة",24); store.AdjustStock(third,10,10,"رصيد اختبار");
            long supplier=store.SaveContact(0,"مورد الوحدات","supplier","",0);
            // The main window is shown modelessly and off-screen, so every check can drive it
            // directly and it stays open across the checks.
            var main=new MainWindow(store){WindowState=System.Windows.WindowState.Normal,WindowStartupLocation=System.Windows.WindowStartupLocation.Manual,Left=-20000,Top=-20000,ShowInTaskbar=false};main.Show();Pump(main);
            try{
            Check("Purchases show chosen units and base stock additions with complete rows, search and approval reachable at 800 and 640 pixels",()=>{
                // Opening purchases must put keyboard focus in the barcode search box.
                main.Purchases();Pump(main);if(!Find<System.Windows.Controls.TextBox>(main,"PurchaseBarcodeInput").IsKeyboardFocusWithin)throw new System.Exception("Purchase search not focused");
                main.AddPurchaseProduct(beans,true);Pump(main);
                var grid=Find<System.Windows.Controls.DataGrid>(main,"PurchaseCart");var row=(CartRow)grid.SelectedItem!;
                // Adding the beans selects the new row in the default kilogram unit. The row holds
                // 1 kilogram at 10 and shows a stock addition of 1,000 grams.
                if(row.Unit!="كغ"||row.Quantity!=1||row.PriceValue!=10||row.StockAddition!="1,000 غرام"||!grid.IsKeyboardFocusWithin)throw new System.Exception("Default purchase unit, base stock addition, cost or focus missing");
                // Price and total show 1000 minor units formatted without the currency code, while
                // the total column header carries "(USD)".
                if(row.Price!=Ui.ViewInput(1000,"USD")||row.Total!=Ui.ViewInput(1000,"USD")||!object.Equals(grid.Columns[3].Header,"المجموع (USD)"))throw new System.Exception("Purchase cart repeats currency in rows or loses the currency header");
                foreach(var size in new System.Windows.Size[]{new(800,560),new(640,480)})
                {
                    main.Width=size.Width;main.Height=size.Height;Pump(main);
                    // The scroll position is reset before each measurement. The search box is
                    // checked at the top, and the post button after ScrollToEnd.
                    var content=(PageViewport)Find<System.Windows.Controls.ContentControl>(main,"PageContent").Content;
                    content.ScrollToTop();Pump(main);Inside(Find<System.Windows.Controls.TextBox>(main,"PurchaseBarcodeInput"),main);
                    // The grid must be at least 75 pixels tall and its columns must fit its width
                    // within one pixel, with no horizontal page scrolling.
                    if(grid.ActualHeight<75||grid.Columns.Sum(c=>c.ActualWidth)>grid.ActualWidth+1||content.ScrollableWidth>1)throw new System.Exception("Purchase grid unusable on small screen");
                    if(!(grid.Columns[2].Header?.ToString()?.EndsWith("(USD)",System.StringComparison.Ordinal)??false)||!System.Linq.Enumerable.Any(Children(main).OfType<System.Windows.Controls.TextBlock>(),t=>t.Text.StartsWith("الإجمالي: ",System.StringComparison.Ordinal)&&t.Text.Contains('$')))throw new System.Exception("Compact purchase header or footer lost its currency");
                    // Searching inside the grid finds the first rendered row, which at this point
                    // is the only cart row, the beans.
                    if(!Find<System.Windows.Controls.TextBlock>(grid,"PurchaseRowUnit").Text.Contains("كغ"))throw new System.Exception("Purchase unit not rendered");
                    var addition=Find<System.Windows.Controls.TextBlock>(grid,"PurchaseRowStockAddition");var rendered=(System.Windows.Controls.DataGridRow)grid.ItemContainerGenerator.ContainerFromItem(row);
                    if(addition.Text!="سيُضاف: 1,000 غرام")throw new System.Exception("Base stock addition not rendered");Inside(rendered,grid);Inside(addition,rendered);Inside(addition,main);
                    content.ScrollToEnd();Pump(main);Inside(Find<System.Windows.Controls.Button>(main,"PostPurchase"),main);
                    // Writes one screenshot per width: 73-purchases-800 and 73-purchases-640.
                    Render(main,folder,"73-purchases-"+((int)size.Width));
                }
            });
            Check("Purchase unit changes convert quantity and cost together; saved grams retain batch, expiry and inventory valuation",()=>{
                var form=main.PurchaseLineForm(beans);
                Drive(form,()=>{var q=Find<AmountBox>(form,"Field_quantity");if(!q.IsKeyboardFocusWithin||q.SelectionLength!=q.Text.Length)throw new System.Exception("Purchase editor does not focus/select quantity");Find<System.Windows.Controls.ComboBox>(form,"Field_unit").SelectedValue="غرام";
                // Switching 1 kilogram to grams must give 1000 grams at 0.01 each, keeping the
                // previewed total at 10.00.
                if(Money.Parse(q.Text)!=1000||Money.Parse(Find<AmountBox>(form,"Field_cost").Text)!=0.01m||!Find<System.Windows.Controls.TextBlock>(form,"PurchaseLinePreview").Text.Contains("10.00"))throw new System.Exception("Kilogram to gram conversion lost quantity or total");
                Find<System.Windows.Controls.TextBox>(form,"Field_batch").Text="BEAN-NEW";Find<System.Windows.Controls.TextBox>(form,"Field_expiry").Text=DateTime.Today.AddMonths(6).ToString("yyyy-MM-dd");
                // The form is fitted to a 640 by 480 area so that the save button has to be
                // reached by scrolling. Clicking save is the last step.
                WindowLayout.Fit(form,new System.Windows.Rect(-20000,-20000,640,480));Pump(form);System.Linq.Enumerable.First(System.Linq.Enumerable.OfType<SmoothScrollViewer>(Children(form))).ScrollToEnd();Pump(form);Inside(Find<System.Windows.Controls.Button>(form,"FormSave"),form);Render(form,folder,"74-purchase-unit-form");Click(form,"FormSave");});
                var saved=form.Result??throw new System.Exception("Purchase edit did not save");
                // A price of 1 is one minor unit per gram, so 1000 grams still come to 1000, the
                // $10 of the failure message.
                if(saved.Unit!="غرام"||saved.Quantity!=1000||saved.Price!=1||saved.BatchCode!="BEAN-NEW"||saved.Expiry==null)throw new System.Exception("Saved purchase unit values wrong");
                var before=store.Product(beans);var doc=store.PostDocument("purchase",new[]{saved},System.Array.Empty<Payment>(),supplier,0,null,"");var after=store.Product(beans);
                // Posting must add exactly 1000 grams and 1000 to the value. The document total
                // and the BEAN-NEW lot balance must also equal 1000.
                if(after.Quantity-before.Quantity!=1000||after.Value-before.Value!=1000||store.GetDocument(doc).Total!=1000||System.Linq.Enumerable.Single(store.Lots(1,false),l=>l.Code=="BEAN-NEW").Balance!=1000)throw new System.Exception("Gram purchase did not preserve 1kg stock and $10 value");
                // Every reconciliation row's difference column has to be zero.
                foreach(System.Data.DataRow row in store.Reconciliation().Rows)if((long)row["الفرق"]!=0)throw new System.Exception("Purchase unit accounting does not reconcile");
            });
            Check("Purchase cart stock additions update for base pieces, boxes and fractional kilograms without changing sales rows",()=>{
                var grid=Find<System.Windows.Controls.DataGrid>(main,"PurchaseCart");main.AddPurchaseProduct(third,true);Pump(main);
                // The cup row object is read once. The edits below are expected to update this
                // same instance rather than replace it.
                var cup=System.Linq.Enumerable.Single(grid.Items.OfType<CartRow>(),r=>r.Id==third);
                if(cup.StockAddition!="1 قطعة")throw new System.Exception("Base piece quantity missing");
                var boxes=main.PurchaseLineForm(third);
                // Typing 24 pieces before choosing the box unit sets up a conversion to boxes.
                // Typing 2 then means 2 boxes, which is 2 × 24 = 48 pieces.
                Drive(boxes,()=>{Find<AmountBox>(boxes,"Field_quantity").Text="24";Find<System.Windows.Controls.ComboBox>(boxes,"Field_unit").SelectedValue="علبة";Find<AmountBox>(boxes,"Field_quantity").Text="2";Click(boxes,"FormSave");});Pump(main);
                if(cup.Unit!="علبة"||cup.Quantity!=2||cup.StockAddition!="48 قطعة")throw new System.Exception("Two boxes did not show 48 pieces");
                var rendered=(System.Windows.Controls.DataGridRow)grid.ItemContainerGenerator.ContainerFromItem(cup);
                if(Find<System.Windows.Controls.TextBlock>(rendered,"PurchaseRowStockAddition").Text!="سيُضاف: 48 قطعة")throw new System.Exception("Stock addition text did not refresh after edit");
                var pieces=main.PurchaseLineForm(third);
                // Changing only the unit back to pieces has to convert 2 boxes into 48 pieces,
                // leaving the stock addition unchanged.
                Drive(pieces,()=>{Find<System.Windows.Controls.ComboBox>(pieces,"Field_unit").SelectedValue="قطعة";Click(pieces,"FormSave");});
                if(cup.Quantity!=48||cup.StockAddition!="48 قطعة")throw new System.Exception("Unit-only change altered stock addition");
                var fractional=main.PurchaseLineForm(beans);
                // 0.125 kilograms × 1000 must show as 125 grams.
                Drive(fractional,()=>{Find<System.Windows.Controls.ComboBox>(fractional,"Field_unit").SelectedValue="كغ";Find<AmountBox>(fractional,"Field_quantity").Text="0.125";Click(fractional,"FormSave");});
                var bean=System.Linq.Enumerable.Single(grid.Items.OfType<CartRow>(),r=>r.Id==beans);
                if(bean.Unit!="كغ"||bean.Quantity!=0.125m||bean.StockAddition!="125 غرام")throw new System.Exception("Fractional kilograms did not show grams");
                var reset=main.PurchaseLineForm(beans);
                // The quantity is typed with a thousands separator, so parsing has to accept
                // "1,000".
                Drive(reset,()=>{Find<System.Windows.Controls.ComboBox>(reset,"Field_unit").SelectedValue="غرام";Find<AmountBox>(reset,"Field_quantity").Text="1,000";Click(reset,"FormSave");});
                if(bean.StockAddition!="1,000 غرام")throw new System.Exception("Changed quantity did not update stock preview");
                // A sales cart must not use a template column in its first position, because that
                // is where purchase rows show their stock addition.
                if(CartRow.Create("السعر",false,"USD").Columns[0] is System.Windows.Controls.DataGridTemplateColumn)throw new System.Exception("Purchase stock addition leaked into POS product names");
            });
            Check("Nonrepresentable unit costs and quantities stay unchanged with a clear inline precision warning",()=>{
                main.AddPurchaseProduct(cheap,true);
                var form=main.PurchaseLineForm(cheap);
                Drive(form,()=>{Find<System.Windows.Controls.ComboBox>(form,"Field_unit").SelectedValue="غرام";
                    // $3 per kilogram would be 0.3 minor units per gram, which cannot be
                    // represented. The unit change must be refused, leaving kilograms, quantity 1
                    // and cost 3 in place, and a currency-precision warning must be shown.
                    if((string)Find<System.Windows.Controls.ComboBox>(form,"Field_unit").SelectedValue!="كغ"||Money.Parse(Find<AmountBox>(form,"Field_quantity").Text)!=1||Money.Parse(Find<AmountBox>(form,"Field_cost").Text)!=3||!Find<System.Windows.Controls.TextBlock>(form,"PurchaseUnitWarning").Text.Contains("دقة العملة"))throw new System.Exception("$3/kg rounded silently to $0/g");
                    Click(form,"FormSave");});
                if(form.Result?.Unit!="كغ"||form.Result.Price!=300)throw new System.Exception("Rejected unit change altered cost");
                // 0.5 grams would be 0.0005 kilograms, which is below the quantity precision. The
                // form must stay in grams with a warning, and it is closed without saving.
                var grams=main.PurchaseLineForm(beans);Drive(grams,()=>{Find<AmountBox>(grams,"Field_quantity").Text="0.5";Find<System.Windows.Controls.ComboBox>(grams,"Field_unit").SelectedValue="كغ";if((string)Find<System.Windows.Controls.ComboBox>(grams,"Field_unit").SelectedValue!="غرام"||Money.Parse(Find<AmountBox>(grams,"Field_quantity").Text)!=0.5m||Find<System.Windows.Controls.TextBlock>(grams,"PurchaseUnitWarning").Text.Length==0)throw new System.Exception("Subprecision quantity silently rounded");grams.Close();});
            });
            Check("Purchase and sales cart totals sort numerically, toggle direction, and retain live order after quantity changes",()=>{
                main.AddPurchaseProduct(third,true);Pump(main);var grid=Find<System.Windows.Controls.DataGrid>(main,"PurchaseCart");
                var column=System.Linq.Enumerable.Single(grid.Columns,c=>c.SortMemberPath=="TotalValue");
                // Invoking the header through its automation peer sorts the column the same way a
                // user's header click does.
                Action headerClick=()=>{var peer=(System.Windows.Automation.Peers.DataGridColumnHeadersPresenterAutomationPeer)System.Windows.Automation.Peers.UIElementAutomationPeer.CreatePeerForElement(System.Linq.Enumerable.Single(Children(grid).OfType<System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter>()));((System.Windows.Automation.Provider.IInvokeProvider)new System.Windows.Automation.Peers.DataGridColumnHeaderItemAutomationPeer(column.Header!,column,peer)).Invoke();Pump(main);};
                // Compares the rows with a numeric ordering of TotalValue. A text sort would put
                // totals such as 10 before 9 and fail.
                Action<bool> assertSorted=desc=>{var values=grid.Items.OfType<CartRow>().Select(r=>r.TotalValue).ToArray();if(!System.Linq.Enumerable.SequenceEqual(values,desc?values.OrderDescending():values.Order()))throw new System.Exception(desc?"Descending toggle failed":"Ascending amount sort is lexical");};
                // The first click must sort ascending and the second descending.
                headerClick();assertSorted(false);headerClick();assertSorted(true);
                // Raising the cup quantity to 200 should give it the largest total, so the
                // descending cart has to move it to the top without another sort.
                var form=main.PurchaseLineForm(third);Drive(form,()=>{Find<AmountBox>(form,"Field_quantity").Text="200";Click(form,"FormSave");});Pump(main);
                if(((CartRow)grid.Items[0]).Id!=third)throw new System.Exception("Edited total failed to move in sorted cart");
                var sales=CartRow.Create("السعر",false,"USD");
                // A sales cart must not show the purchase item/unit header. It must also have
                // exactly one column sorting on TotalValue, since Single throws otherwise.
                if(sales.Columns.Any(c=>object.Equals(c.Header,"الصنف / الوحدة"))||System.Linq.Enumerable.Single(sales.Columns,c=>c.SortMemberPath=="TotalValue").SortMemberPath!="TotalValue")throw new System.Exception("Sales unit display or numeric sorting regressed");
            });
            Check("Removing purchase rows selects the visible neighbor, plays one trash sound, and returns to scanning",()=>{
                var grid=Find<System.Windows.Controls.DataGrid>(main,"PurchaseCart");int before=TrashSound.RequestCount,rows=grid.Items.Count;
                // Each pass selects the second row when there is one. The expected neighbour is
                // the next row, or the previous one when the selection is last. With three rows,
                // index 1 is deleted and the row at index 2 must end up selected. The final single
                // row has no neighbour to check.
                while(grid.Items.Count>0){grid.SelectedIndex=grid.Items.Count>1?1:0;int index=grid.SelectedIndex;long neighbor=grid.Items.Count>1?((CartRow)grid.Items[index+1<grid.Items.Count?index+1:index-1]).Id:0;Click(main,"DeletePurchaseRow");Pump(main);if(neighbor>0&&((grid.SelectedItem as CartRow)?.Id!=neighbor||!Find<System.Windows.Controls.TextBox>(main,"PurchaseBarcodeInput").IsKeyboardFocusWithin))throw new System.Exception("Purchase deletion lost neighbor selection or scanner focus");}
                // Exactly one trash sound request is expected per deleted row, and focus must
                // return to the search box once the cart is empty.
                if(TrashSound.RequestCount-before!=rows||!Find<System.Windows.Controls.TextBox>(main,"PurchaseBarcodeInput").IsKeyboardFocusWithin)throw new System.Exception("Purchase deletion sound or empty-cart focus wrong");
            });
            }finally{main.FinishSmoke();}
        }finally{store?.Dispose();}
    }
}
