/*
 * Runs scripted UI checks that confirm barcode-scanner inputs take keyboard focus back after each
 * point-of-sale and purchase action. Dialogs, search boxes, keyboard grid editing and other pages
 * must keep their focus. For each language it builds a fresh store with two products, opens an
 * off-screen MainWindow and passes named scenarios to the caller's check callback. The scenarios
 * share the window and the cart, so each one starts from the rows the earlier ones left. Helpers
 * walk the visual tree by automation id, pump the dispatcher to idle, and drive buttons and keys
 * through routed events rather than real input. A failed expectation always surfaces as a thrown
 * exception.
 */
using System;
using System.Linq;
using Bravivia.Core;

namespace Bravivia.Desktop;

internal static class ScannerFocusSmoke
{
    /// <summary>
    /// This is a depth-first, pre-order walk that yields the root itself first, then every visual
    /// descendant.
    /// </summary>
    static System.Collections.Generic.IEnumerable<System.Windows.DependencyObject> Children(System.Windows.DependencyObject root)
    {
        yield return root;
        for(int i=0;i<System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);i++)
            foreach(var child in Children(System.Windows.Media.VisualTreeHelper.GetChild(root,i))) yield return child;
    }
    /// <summary>
    /// Single throws when no element or more than one element carries the id, so duplicate ids fail
    /// the check just as missing ones do.
    /// </summary>
    static T Find<T>(System.Windows.DependencyObject root,string id)where T:System.Windows.DependencyObject=>Children(root).OfType<T>().Single(c=>System.Windows.Automation.AutomationProperties.GetAutomationId(c)==id);
    static void Pump(System.Windows.Window window)
    {
        // A synchronous Invoke at ApplicationIdle returns only after all higher-priority queued
        // work has run, so deferred focus moves settle before the assertions.
        window.Dispatcher.Invoke(()=>{},System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }
    static void Click(System.Windows.Controls.Button button)
    {
        // The button is focused first so the handler sees the same focus state as a real click,
        // which moves focus off the scanner and lets the test prove focus is restored.
        button.Focus();
        button.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    }
    /// <summary>
    /// This finds the only button whose Content equals the result of L.T for the given label, and
    /// it throws when none or several match.
    /// </summary>
    static System.Windows.Controls.Button Label(System.Windows.Window window,string label)=>Children(window).OfType<System.Windows.Controls.Button>().Single(b=>Equals(b.Content,L.T(label)));
    static void Focused(System.Windows.Window window,string id)
    {
        Pump(window);
        // On failure the message names the automation id of whatever holds keyboard focus, or
        // "none", so the failing step shows where focus went.
        if(!Find<System.Windows.Controls.TextBox>(window,id).IsKeyboardFocused)
            throw new System.Exception("Scanner not focused: "+id+"; actual="+(System.Windows.Input.Keyboard.FocusedElement as System.Windows.DependencyObject is{} focused?System.Windows.Automation.AutomationProperties.GetAutomationId(focused):"none"));
    }
    static void PressKey(System.Windows.Window window,System.Windows.UIElement input,System.Windows.Input.Key key,System.Windows.RoutedEvent routed)
    {
        // The event goes straight to the element; the caller picks KeyDown or PreviewKeyDown,
        // which decides whether tunnelling handlers on the element see it.
        input.RaiseEvent(new System.Windows.Input.KeyEventArgs(System.Windows.Input.Keyboard.PrimaryDevice,
            System.Windows.PresentationSource.FromVisual(window),Environment.TickCount,key){RoutedEvent=routed});
    }
    static void CancelDialog(MainWindow main,System.Windows.Controls.Button button,string inputId=null)
    {
        System.Exception failure=null;
        // The dialog check is queued before Click, so it runs at idle while whatever the click
        // opened is still showing, and it takes the last visible owned window.
        main.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,new System.Action(()=>{
            var dialog=main.OwnedWindows.Cast<System.Windows.Window>().LastOrDefault(w=>w.IsVisible);
            try{
                if(dialog==null)throw new System.Exception("Expected an editor dialog");
                Pump(dialog);
                // When an input id is given, that dialog field must hold focus, which proves a
                // queued scanner refocus did not pull focus back to the main window.
                if(inputId!=null&&!Find<System.Windows.Controls.TextBox>(dialog,inputId).IsKeyboardFocusWithin)
                    throw new System.Exception("Scanner took focus from dialog field "+inputId);
            }catch(System.Exception e){failure=e;}
            finally{dialog?.Close();}
        }));
        Click(button);
        if(failure!=null)throw failure;
    }
    internal static void Run(System.Action<string,System.Action>check,string folder)
    {
        // The outer finally restores "ar" as the language whatever happens in the loop.
        try{
            foreach(var lang in new[]{"ar","en"}){
                L.SetLanguage(lang,false);
                // A GUID in the file name gives each language run its own empty database.
                string path=System.IO.Path.Combine(folder,"scanner-focus-"+lang+"-"+System.Guid.NewGuid()+".db");
                using var store=Store.Create(path,"Scanner focus fixture","USD","admin","ScannerFixture123");
                store.Login("admin","ScannerFixture123",false);store.SetDollarRate(89500m);
                store.SetAllowNegativeStock(true);store.OpenShift(0);
                long first=store.SaveProduct(0,"Coffee / قهوة","FOCUS-1","Drinks","piece",200,0,true,"stock");
                long second=store.SaveProduct(0,"Water / مياه","FOCUS-2","Water","piece",100,0,true,"stock");
                // The window sits far outside normal screen coordinates and off the taskbar, yet
                // it is shown, so layout and keyboard focus still work.
                MainWindow main=new(store){Width=1024,Height=600,WindowState=System.Windows.WindowState.Normal,
                    WindowStartupLocation=System.Windows.WindowStartupLocation.Manual,Left=-20000,Top=-20000,
                    ShowInTaskbar=false};
                main.Show();Pump(main);
                try{
                    check(lang+": card, plus, minus and delete retain selection and return to scanner",()=>{
                        main.Pos();Pump(main);
                        Click(Find<System.Windows.Controls.Button>(main,"Product_"+first));Focused(main,"CartBarcodeInput");
                        var grid=Find<System.Windows.Controls.DataGrid>(main,"Cart");
                        var row=grid.SelectedItem as CartRow;
                        // Adding a product must select its new row; the later plus and minus
                        // clicks act on the selection and are checked through this same row
                        // object.
                        if(row==null||row.Id!=first)throw new System.Exception("Added row not selected");
                        Click(Label(main,"+"));Focused(main,"CartBarcodeInput");
                        if(row.Quantity!=2)throw new System.Exception("Plus changed wrong row");
                        Click(Label(main,"−"));Focused(main,"CartBarcodeInput");
                        if(row.Quantity!=1)throw new System.Exception("Minus changed wrong row");
                        Click(Find<System.Windows.Controls.Button>(main,"Product_"+second));Focused(main,"CartBarcodeInput");
                        Click(Find<System.Windows.Controls.Button>(main,"DeleteCartRow"));Focused(main,"CartBarcodeInput");
                        // Deleting the selected second row must move the selection to its
                        // neighbour, which is the first product's row.
                        if(grid.SelectedItem!=row)throw new System.Exception("Delete did not select the adjacent row");
                        var input=Find<System.Windows.Controls.TextBox>(main,"CartBarcodeInput");
                        // Enter on the scanner box stands in for a hardware scanner. Because the
                        // second row was deleted, FOCUS-2 comes back as a new selected row with
                        // quantity 1 and an emptied input.
                        input.Text="FOCUS-2";PressKey(main,input,System.Windows.Input.Key.Enter,System.Windows.Input.Keyboard.KeyDownEvent);Focused(main,"CartBarcodeInput");
                        var next=grid.SelectedItem as CartRow;
                        if(next==null||next.Id!=second||next.Quantity!=1||input.Text.Length!=0)
                            throw new System.Exception("Next hardware-style Enter scan failed");
                    });
                    check(lang+": categories restore scanner while search and explicit grid keyboard editing remain usable",()=>{
                        Click(Label(main,"Drinks"));Focused(main,"CartBarcodeInput");
                        var search=Find<System.Windows.Controls.TextBox>(main,"BarcodeSearch");
                        // Typing in the name search must keep focus there, so the automatic return
                        // to the scanner is limited to the actions the test expects.
                        search.Focus();search.Text="Coffee";Pump(main);
                        if(!search.IsKeyboardFocused||search.Text!="Coffee")throw new System.Exception("Name search lost focus");
                        Click(Find<System.Windows.Controls.Button>(main,"Product_"+first));
                        search.Focus();search.Text="Water";Pump(main);
                        // Clicking a product schedules a focus return, and typing in search right
                        // after it must still win over that deferred request.
                        if(!search.IsKeyboardFocused)throw new System.Exception("Deferred action stole focus from name search");
                        search.Clear();
                        var grid=Find<System.Windows.Controls.DataGrid>(main,"Cart");grid.Focus();
                        decimal quantity=((CartRow)grid.SelectedItem).Quantity;
                        // Keys sent to a grid the user focused on purpose must edit it: Add raises
                        // the selected quantity by one and Delete removes one of the two rows.
                        PressKey(main,grid,System.Windows.Input.Key.Add,System.Windows.Input.Keyboard.PreviewKeyDownEvent);Pump(main);
                        if(!grid.IsKeyboardFocusWithin||((CartRow)grid.SelectedItem).Quantity!=quantity+1)
                            throw new System.Exception("Grid keyboard editing was stolen");
                        PressKey(main,grid,System.Windows.Input.Key.Delete,System.Windows.Input.Keyboard.PreviewKeyDownEvent);Pump(main);
                        if(!grid.IsKeyboardFocusWithin||grid.Items.Count!=1)throw new System.Exception("Keyboard delete lost the neighbor or grid focus");
                        Click(Label(main,"الكل"));Focused(main,"CartBarcodeInput");
                    });
                    check(lang+": POS dialogs retain input focus while open and restore scanner on cancel",()=>{
                        // Each POS button opens a dialog that is cancelled. For Hold the name
                        // field and for Checkout ReceivedUSD must keep focus while open, and the
                        // scanner must be focused again afterwards.
                        CancelDialog(main,Label(main,"الكمية"));Focused(main,"CartBarcodeInput");
                        CancelDialog(main,Label(main,"السعر"));Focused(main,"CartBarcodeInput");
                        CancelDialog(main,Find<System.Windows.Controls.Button>(main,"CartDiscount"));Focused(main,"CartBarcodeInput");
                        CancelDialog(main,Find<System.Windows.Controls.Button>(main,"HoldCart"),"Field_name");Focused(main,"CartBarcodeInput");
                        CancelDialog(main,Find<System.Windows.Controls.Button>(main,"RecallCart"));Focused(main,"CartBarcodeInput");
                        CancelDialog(main,Find<System.Windows.Controls.Button>(main,"Checkout"),"ReceivedUSD");Focused(main,"CartBarcodeInput");
                    });
                    check(lang+": purchase cards, line dialog and delete return to search without losing neighboring rows",()=>{
                        main.Purchases();Pump(main);
                        // The purchases page has its own scanner box, PurchaseBarcodeInput, which
                        // must regain focus after card clicks, line dialogs and deletes.
                        Click(Find<System.Windows.Controls.Button>(main,"PurchaseProduct_"+first));Focused(main,"PurchaseBarcodeInput");
                        Click(Find<System.Windows.Controls.Button>(main,"PurchaseProduct_"+second));Focused(main,"PurchaseBarcodeInput");
                        CancelDialog(main,Find<System.Windows.Controls.Button>(main,"EditPurchaseLine"),"Field_quantity");
                        Focused(main,"PurchaseBarcodeInput");
                        Click(Find<System.Windows.Controls.Button>(main,"DeletePurchaseRow"));Focused(main,"PurchaseBarcodeInput");
                        var purchase=Find<System.Windows.Controls.DataGrid>(main,"PurchaseCart");
                        var remaining=purchase.SelectedItem as CartRow;
                        // After the second purchase line is deleted, the first product's line must
                        // remain and be selected.
                        if(remaining==null||remaining.Id!=first)throw new System.Exception("Purchase neighboring row lost");
                        CancelDialog(main,Find<System.Windows.Controls.Button>(main,"PostPurchase"),"ReceivedUSD");
                        Focused(main,"PurchaseBarcodeInput");
                        var input=Find<System.Windows.Controls.TextBox>(main,"PurchaseBarcodeInput");
                        input.Text="FOCUS-2";PressKey(main,input,System.Windows.Input.Key.Enter,System.Windows.Input.Keyboard.KeyDownEvent);
                        Focused(main,"PurchaseBarcodeInput");
                        purchase.Focus();PressKey(main,purchase,System.Windows.Input.Key.Delete,System.Windows.Input.Keyboard.PreviewKeyDownEvent);
                        Pump(main);
                        // At this point the purchase grid holds two lines (first plus the
                        // rescanned FOCUS-2), so a keyboard Delete must leave one and keep focus
                        // inside the grid.
                        if(purchase.Items.Count!=1||!purchase.IsKeyboardFocusWithin)throw new System.Exception("Purchase keyboard delete lost grid focus");
                        Click(Find<System.Windows.Controls.Button>(main,"DeletePurchaseRow"));Focused(main,"PurchaseBarcodeInput");
                    });
                    check(lang+": a queued scanner request cannot steal focus from another page or open dialog",()=>{
                        main.Pos();Pump(main);
                        // The click on plus leaves a scanner refocus pending, then the page
                        // changes at once; the stale request must not focus the POS input that is
                        // no longer shown.
                        Find<System.Windows.Controls.DataGrid>(main,"Cart").SelectedIndex=0;Click(Label(main,"+"));
                        main.Products();Pump(main);
                        if(System.Windows.Input.Keyboard.FocusedElement as System.Windows.DependencyObject is{} stale&&
                           System.Windows.Automation.AutomationProperties.GetAutomationId(stale)=="CartBarcodeInput")
                            throw new System.Exception("Detached POS stole focus");
                        main.Pos();Pump(main);
                        Find<System.Windows.Controls.DataGrid>(main,"Cart").SelectedIndex=0;Click(Label(main,"+"));
                        FormWindow dialog=null;
                        dialog=new FormWindow("Input focus",new[]{new Field("name","Name","keep typing")},_=>{},
                            main,"حفظ");
                        System.Exception failure=null;
                        // The check is queued at ApplicationIdle from Loaded, so it runs after the
                        // pending scanner request would have run, and it then closes the modal.
                        dialog.Loaded+=(_,_)=>dialog.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,new System.Action(()=>{
                            try{Pump(dialog);
                                if(!Find<System.Windows.Controls.TextBox>(dialog,"Field_name").IsKeyboardFocused)
                                    throw new System.Exception("Queued request took modal input");}
                            catch(System.Exception e){failure=e;}
                            finally{dialog.Close();}}));
                        dialog.ShowDialog();
                        if(failure!=null)throw failure;
                    });
                }
                finally{main.FinishSmoke();}
                // The role checks reuse the same store but open a fresh, smaller window for each
                // newly created user after logging in as that user.
                check(lang+": cashier POS and accountant purchases retain role boundaries and scanner focus",()=>{
                    store.SaveUser(0L,"cashier","Cashier","CashierFixture123","cashier",true);
                    store.SaveUser(0L,"accountant","Accountant","AccountantFixture123","accountant",true);
                    foreach(var user in new[]{"cashier","accountant"})
                    {store.Login(user,user=="cashier"?"CashierFixture123":"AccountantFixture123",false);
                        var window=new MainWindow(store){Width=800,Height=560,WindowState=System.Windows.WindowState.Normal,
                            WindowStartupLocation=System.Windows.WindowStartupLocation.Manual,Left=-20000,Top=-20000,
                            ShowInTaskbar=false};window.Show();Pump(window);
                        try{
                            if(user=="cashier"){window.Pos();Pump(window);Click(Find<System.Windows.Controls.Button>(window,"Product_"+first));Focused(window,"CartBarcodeInput");
                                // A cashier must reach the POS scanner but see no discount,
                                // purchases or layout controls by automation id.
                                if(Children(window).Any(c=>System.Windows.Automation.AutomationProperties.GetAutomationId(c)is"CartDiscount"or"Purchases"or"PosLayout")) throw new System.Exception("Cashier gained privileged controls");}
                            else{window.Purchases();Pump(window);Click(Find<System.Windows.Controls.Button>(window,"PurchaseProduct_"+first));Focused(window,"PurchaseBarcodeInput");
                                // An accountant must reach the purchase scanner, and no element
                                // with the POS automation id may be present.
                                if(Children(window).Any(c=>System.Windows.Automation.AutomationProperties.GetAutomationId(c)=="POS"))throw new System.Exception("Accountant gained POS navigation");}
                        }finally{window.FinishSmoke();}
                    }
                });
            }
        }finally{L.SetLanguage("ar",false);}
    }
}
