/*
 * Exercises the desktop product screens end to end against throwaway databases: multi-row
 * selection and filtering, the bulk removal confirmation dialog, and preview and commit of the
 * product import template. Run calls BulkSelection once and ImportTemplate twice, once for xlsx
 * with KWD in Arabic and once for csv with USD in English, and restores the prior settings
 * afterwards. Each scenario is handed as a named action to the caller's check callback. Modal
 * dialogs go through Drive, which runs the scenario inside the dialog's loop and rethrows any
 * failure once it closes. Checks inside one scenario share a Store and a main window, so they must
 * run in order, because each one starts from the catalog the previous one left.
 */
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using Bravivia.Core;

namespace Bravivia.Desktop;

internal static class ProductBulkSmoke
{
    /// <summary>
    /// Depth-first pre-order walk over visual children only, root first. Rows that a DataGrid has
    /// not realized are not in the visual tree, so callers scroll a row into view and pump before
    /// searching it.
    /// </summary>
    private static IEnumerable<DependencyObject> Tree(DependencyObject root)
    {
        yield return root;
        for (var i=0;i<VisualTreeHelper.GetChildrenCount(root);i++)
            foreach(var node in Tree(VisualTreeHelper.GetChild(root,i))) yield return node;
    }

    /// <summary>
    /// Single throws when no element of type T, or more than one, carries the id. A missing or
    /// duplicated automation id therefore fails the check instead of matching an arbitrary control.
    /// </summary>
    private static T Find<T>(DependencyObject root,string id) where T:DependencyObject =>
        Tree(root).OfType<T>().Single(c=>AutomationProperties.GetAutomationId(c)==id);

    private static void Pump(Window window)
    {
        // Invoking an empty action at ApplicationIdle blocks until the dispatcher has finished
        // higher-priority work such as bindings, layout and rendering. Text, size and selection
        // changes made by a step are therefore applied before its assertions read the UI.
        window.Dispatcher.Invoke(()=>{}, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }

    private static void Click(DependencyObject root,string id) => ToolbarMenuSmoke.Invoke(root,id);

    private static void AccessibleToggle(CheckBox box)
    {
        // Goes through the UI Automation toggle pattern, as assistive technology would, instead of
        // a mouse event. A missing peer or a missing pattern fails the check.
        var peer=UIElementAutomationPeer.CreatePeerForElement(box);
        if(peer?.GetPattern(PatternInterface.Toggle) is not IToggleProvider toggle)
            throw new Exception("Selection checkbox does not expose the accessibility toggle pattern.");
        toggle.Toggle();
    }

    /// <summary>
    /// Converts the row's key column with the invariant culture into the same long ids that
    /// SaveProduct returned, so grid rows can be matched to seeded products.
    /// </summary>
    private static long Id(DataRowView row) => Convert.ToInt64(row["الرقم"],CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns every run of ASCII digits in order. For example, "3 selected, 2 deleted, 1 archived"
    /// gives [3,2,1]. Digits outside 0-9 produce no entries.
    /// </summary>
    private static int[] Numbers(string text) => Regex.Matches(text,@"[0-9]+")
        .Select(m=>int.Parse(m.Value,CultureInfo.InvariantCulture)).ToArray();

    private static void Inside(FrameworkElement element,Window window)
    {
        // The element must be visible, at least 15 x 12, and its bounds mapped into window
        // coordinates must lie inside the window with 1 unit of slack on each side. A button whose
        // right edge is at 641 passes in a 640-wide window, and one at 642 throws.
        var origin=element.TransformToAncestor(window).TransformBounds(new Rect(element.RenderSize));
        if (!element.IsVisible || element.ActualWidth < 15 || element.ActualHeight < 12 ||
            origin.Left < -1 || origin.Top < -1 ||
            origin.Right > window.ActualWidth + 1 || origin.Bottom > window.ActualHeight + 1)
        throw new Exception($"Control {AutomationProperties.GetAutomationId(element)} clipped: {origin}, window {window.ActualWidth} x {window.ActualHeight}.");
    }

    private static void Render(Window window,string folder,string name)
    {
        // Pumps first so the image shows the latest layout. The size is truncated to whole pixels
        // at 96 DPI, and File.Create replaces any earlier snapshot that has the same name.
        Pump(window);
        var bitmap=new RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream=File.Create(Path.Combine(folder,name+".png")); encoder.Save(stream);
    }

    private static MainWindow OpenMain(Store service)
    {
        // Fixes the main window at 1024 x 720 far off-screen, out of the taskbar and without
        // activation, so it lays out at a known size without taking focus. Show does not block, so
        // the caller continues with a laid-out window.
        var window=new MainWindow(service)
        {
            WindowState=WindowState.Normal,
            Width=1024,Height=720,
            WindowStartupLocation=WindowStartupLocation.Manual,
            Left=-20000,Top=-20000,ShowInTaskbar=false,ShowActivated=false
        };
        window.Show();
        Pump(window);
        return window;
    }

    private static void Drive(Window window,Action action)
    {
        // Applies the same off-screen, non-activating placement to each dialog before it is shown.
        window.WindowState=WindowState.Normal;
        window.WindowStartupLocation=WindowStartupLocation.Manual;
        window.Left=-20000;window.Top=-20000;window.ShowInTaskbar=false;window.ShowActivated=false;
        Exception? error=null;
        // ShowDialog blocks until the dialog closes, so the action is queued from Loaded at
        // ApplicationIdle and runs inside the modal loop. The action must end the dialog itself;
        // every caller here finishes with a cancel or confirm click or a Close call. On an
        // exception the dialog is closed so ShowDialog returns, and the captured error is rethrown
        // on the caller's side.
        window.Loaded+=(_,_)=>window.Dispatcher.BeginInvoke(new Action(() =>
        {
            try { Pump(window); action(); }
            catch(Exception exception) { error=exception; window.Close(); }
        }),System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        window.ShowDialog();
        if(error!=null) throw error;
    }

    private static void AssertSummary(Window dialog,ProductRemovalBatchInfo preview)
    {
        var header=Find<TextBlock>(dialog,"BulkRemovalSummary");var values=Numbers(header.Text);
        var grid=Find<DataGrid>(dialog,"BulkRemovalPreview");
        // Compares the first three numbers of the summary, sorted, with the sorted total, delete
        // and archive counts, so any wording order passes. A preview of 2 total, 1 delete and 1
        // archive matches "1 ... 1 ... 2". The grid must also list exactly Total rows.
        if (!values.Take(3).Order().SequenceEqual(new[]{preview.Total,preview.DeleteCount,preview.ArchiveCount}.Order()) ||
            grid.Items.Count!=preview.Total)
            throw new Exception("Bulk confirmation does not show the selected/delete/archive counts and every affected row.");
    }

    internal static void Run(Action<string,Action> check,string folder)
    {
        // Captures both settings so that the finally block writes them back whether or not a
        // scenario throws.
        var language=L.Language;var currency=Ui.DisplayCurrency;
        try
        {
            // Sets Arabic for the bulk selection scenario. Each ImportTemplate call sets its own
            // language.
            L.SetLanguage("ar",false);
            BulkSelection(check,folder);
            ImportTemplate(check,folder,"xlsx","KWD","ar");
            ImportTemplate(check,folder,"csv","USD","en");
        }
        finally{L.SetLanguage(language,false);Ui.DisplayCurrency=currency;}
    }

    private static void BulkSelection(Action<string,Action> check,string folder)
    {
        // The Guid in the file name gives each run a new database, so data left in the folder by
        // earlier runs cannot change the counts.
        var service=Store.Create(Path.Combine(folder,"bulk-products-"+Guid.NewGuid().ToString("N")+".db"),
            "اختبار إدارة الأصناف الجماعي","USD","admin","BulkSmoke123");
        try
        {
        service.Login("admin","BulkSmoke123",false);service.SetAllowNegativeStock(true);service.OpenShift(0,null);
        // Both unused products share the BULK-FILTER barcode prefix that the filtering check
        // searches for.
        var unused=service.SaveProduct(0,"صنف جديد أول","BULK-FILTER-1","تجربة","قطعة",500,0,true,"stock",null,null);
        var unusedTwo=service.SaveProduct(0,"صنف جديد ثان","BULK-FILTER-2","تجربة","قطعة",600,0,true,"stock",null,null);
        var used=service.SaveProduct(0,"صنف بحركات محفوظة","BULK-HISTORY","تجربة","قطعة",700,0,true,"stock",null,null);
        var keep=service.SaveProduct(0,"صنف خارج التحديد","BULK-KEEP","آخر","قطعة",800,0,true,"stock",null,null);
        // This product is saved with false in the flag position where the others pass true, and
        // the remove-all check expects it to appear in the all-products preview.
        var archived=service.SaveProduct(0,"صنف مؤرشف سابقًا","BULK-ARCHIVED","آخر","قطعة",900,0,false,"stock",null,null);
        // Gives `used` a quantity of 3 and a stock movement, so its removal must archive it
        // instead of deleting it. The mixed check later expects that quantity, its value and the
        // movement count to be unchanged.
        service.AdjustStock(used,3,125,"رصيد اختبار فقط",true,null,1,null,null);
        var window=OpenMain(service);
        try
        {
        window.Pos();Pump(window);
        // POS tiles are loaded before any removal so that the mixed check can show that the tiles
        // of removed products disappear afterwards instead of staying cached.
        if (!Tree(window).OfType<Button>().Any(b=>AutomationProperties.GetAutomationId(b)=="Product_"+unused))
            throw new Exception("Initial POS catalog does not include the product used to verify cache invalidation.");
        window.Products();Pump(window);
        check("Product list supports multiple rows, clickable selection boxes and an accurate selected count",()=>
        {
            var grid=Find<DataGrid>(window,"ProductList");
            // Extended selection with FullRow units is what lets several whole rows be selected
            // together.
            if (grid.SelectionMode!=System.Windows.Controls.DataGridSelectionMode.Extended ||
                grid.SelectionUnit!=System.Windows.Controls.DataGridSelectionUnit.FullRow)
                throw new Exception("Product list does not allow full-row multi-selection.");
            // Clearing first gives a known empty starting point. With nothing selected, the remove
            // action must be disabled.
            Click(window,"ClearProductSelection");Pump(window);
            if(grid.SelectedItems.Count!=0||ToolbarMenuSmoke.Action(window,"RemoveSelectedProducts").IsEnabled)
                throw new Exception("Empty selection still permits bulk removal.");
            foreach(var id in new[]{unused,unusedTwo})
            {
                var row=grid.Items.OfType<DataRowView>().Single(r=>Id(r)==id);
                // The row container may not exist until the row is scrolled into view and laid
                // out. ContainerFromItem relies on that.
                grid.ScrollIntoView(row);Pump(window);
                var check=Find<CheckBox>(grid.ItemContainerGenerator.ContainerFromItem(row)!,"ProductRowSelection");
                // Exercise the actual list click for the first row, then accessibility toggling
                // for later rows: a second mouse activation must not become an unselect.
                if(id==unused)check.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,Environment.TickCount,MouseButton.Left)
                {RoutedEvent=UIElement.PreviewMouseLeftButtonDownEvent});
                else AccessibleToggle(check);Pump(window);
                // Both the first row, activated by a simulated mouse press, and the second row,
                // toggled through automation, must end up checked.
                if (check.IsChecked!=true) throw new Exception("Selected row checkbox does not reflect its selection state.");
            }
            // After two selections the grid count, the enabled remove action and the first number
            // in the count label must all agree on 2.
            if(grid.SelectedItems.Count!=2||!ToolbarMenuSmoke.Action(window,"RemoveSelectedProducts").IsEnabled||
               Numbers(Find<TextBlock>(window,"ProductSelectionCount").Text).FirstOrDefault()!=2)
                throw new Exception("Checkboxes, selection count and bulk action are inconsistent.");
            // The same two activation paths run again on rows that are already selected, and each
            // must now unselect its row.
            foreach(var id in new[]{unused,unusedTwo})
            {
                var row=grid.Items.OfType<DataRowView>().Single(r=>Id(r)==id);
                var check=Find<CheckBox>(grid.ItemContainerGenerator.ContainerFromItem(row)!,"ProductRowSelection");
                if(id==unused)check.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice,Environment.TickCount,MouseButton.Left)
                {RoutedEvent=UIElement.PreviewMouseLeftButtonDownEvent});
                else AccessibleToggle(check);Pump(window);
                if (check.IsChecked!=false || grid.SelectedItems.OfType<DataRowView>().Any(r=>Id(r)==id))
                    throw new Exception("Pointer or assistive checkbox activation cannot unselect its row.");
            }
            // With both rows unselected, the destructive action must be disabled again.
            if(grid.SelectedItems.Count!=0||ToolbarMenuSmoke.Action(window,"RemoveSelectedProducts").IsEnabled)
                throw new Exception("Untoggling all checkboxes left a destructive action enabled.");
        });
        check("Product filtering preserves matching selections, drops hidden selections and safely selects visible rows",()=>
        {
            // Only the two BULK-FILTER products match this search, so selecting visible rows must
            // pick exactly those two ids.
            var search=Find<TextBox>(window,"ProductSearch");search.Text="BULK-FILTER";Pump(window);
            Click(window,"SelectVisibleProducts");Pump(window);
            var grid=Find<DataGrid>(window,"ProductList");
            if(grid.Items.Count!=2||!grid.SelectedItems.OfType<DataRowView>().Select(Id).Order()
                .SequenceEqual(new[]{unused,unusedTwo}.Order()))
                throw new Exception("Select visible included hidden products.");
            // Narrowing the search to BULK-FILTER-1 hides unusedTwo. Its selection must be dropped
            // while unused stays selected.
            search.Text="BULK-FILTER-1";Pump(window);
            if(grid.Items.Count!=1||!grid.SelectedItems.OfType<DataRowView>().Select(Id).SequenceEqual(new[]{unused}))
                throw new Exception("Narrowing product search lost its matching selection or retained a hidden selection.");
            // Widening the search shows both rows again, but the selection dropped earlier must
            // not come back. Only unused stays selected.
            search.Text="BULK-FILTER";Pump(window);
            if(grid.Items.Count!=2||!grid.SelectedItems.OfType<DataRowView>().Select(Id).SequenceEqual(new[]{unused}))
                throw new Exception("Widening product search unexpectedly reselected a previously hidden row.");
            Click(window,"ClearProductSelection");
            if(grid.SelectedItems.Count!=0)throw new Exception("Selection was not cleared.");
            // Clearing the search restores the full list for the checks that follow.
            search.Clear();Pump(window);
        });
        check("Cancel bulk removal preserves products, inventory history and audit entries",()=>
        {
            var before=service.Products(false).ToArray();var auditBefore=service.AuditLog().Rows.Count;
            // The service computes the preview before the dialog opens, so AssertSummary compares
            // the dialog against the service's own counts.
            var preview=service.PreviewProductsRemoval(new[]{unused,used});
            // False here, against true in the remove-all check, where confirmation is disabled
            // until it is acknowledged.
            var dialog=window.ProductBulkRemovalWindow(new[]{unused,used},false);
            Drive(dialog,()=>
            {
                AssertSummary(dialog,preview);
                Render(dialog,folder,"bulk-removal-cancel");
                Click(dialog,"CancelBulkRemoval");
            });
            if(!service.Products(false).SequenceEqual(before)||service.AuditLog().Rows.Count!=auditBefore)
                throw new Exception("Cancel changed products or audit history.");
        });
        check("Mixed bulk confirmation deletes unused products, archives used products and refreshes the list",()=>
        {
            // Archiving `used` must add no movements and keep its value, so both are recorded
            // before confirming.
            var movements=service.StockMovements("0001-01-01","9999-12-31").Rows.Count;
            var historicValue=service.Product(used).Value;
            var preview=service.PreviewProductsRemoval(new[]{unused,used});
            var dialog=window.ProductBulkRemovalWindow(new[]{unused,used},false);
            Drive(dialog,()=>
            {
                AssertSummary(dialog,preview);
                // Use the smallest supported window size before confirming.
                dialog.Width=640;dialog.Height=480;dialog.SizeToContent=SizeToContent.Manual;
                // Lets the dialog lay out at the new 640 x 480 size before the bounds and height
                // checks read positions.
                Pump(dialog);
                Inside(Find<System.Windows.Controls.Button>(dialog,"ConfirmBulkRemoval"),dialog);
                Inside(Find<System.Windows.Controls.Button>(dialog,"CancelBulkRemoval"),dialog);
                Inside(Find<TextBlock>(dialog,"BulkRemovalSummary"),dialog);
                // The preview grid must keep at least 60 units of height at this size.
                if(Find<DataGrid>(dialog,"BulkRemovalPreview").ActualHeight<60)
                    throw new Exception("Compact confirmation has no usable preview.");
                Render(dialog,folder,"bulk-removal-640");
                Click(dialog,"ConfirmBulkRemoval");
            });
            // Pumps the main window after the dialog closes so the refreshed list is in place
            // before it is read.
            Pump(window);
            // `unused` must be gone from the catalog, while `used` must still exist as inactive
            // with quantity 3, its earlier value and no new stock movements.
            if(service.Products(false).Any(p=>p.Id==unused)||service.Product(used).Active||
               service.Product(used).Quantity!=3||service.Product(used).Value!=historicValue||
               service.StockMovements("0001-01-01","9999-12-31").Rows.Count!=movements)
                throw new Exception("Mixed removal lost history, stock or used the wrong removal policy.");
            var visible=Find<DataGrid>(window,"ProductList").Items.OfType<DataRowView>().Select(Id).ToArray();
            // The visible list must drop both removed products and still show `keep` and
            // `unusedTwo`, which were outside the selection.
            if(visible.Contains(unused)||visible.Contains(used)||!visible.Contains(keep)||!visible.Contains(unusedTwo))
                throw new Exception("Product list did not refresh after bulk removal.");
            window.Pos();Pump(window);
            // Gathers every button id in the POS view, so tiles of removed products can be checked
            // for absence and the `keep` tile for presence.
            var posIds=Tree(window).OfType<Button>().Select(AutomationProperties.GetAutomationId).ToArray();
            if(posIds.Contains("Product_"+unused)||posIds.Contains("Product_"+used)||
               !posIds.Contains("Product_"+keep))
                throw new Exception("POS retained a deleted or archived tile after bulk removal.");
            window.Products();Pump(window);
        });
        check("Products toolbar remains usable on compact screens and clearing selection leaves the catalog unchanged",()=>
        {
            var countBefore=service.Products(false).Count;
            // Shrinks the window step by step. The 640 x 480 size comes last, so the snapshot
            // taken afterwards shows the smallest layout.
            foreach(var size in new[]{new Size(1024,720),new Size(800,600),new Size(640,480)})
            {
                window.Width=size.Width;window.Height=size.Height;Pump(window);
                Inside(Find<ToolbarMenu>(window,"ProductSelection"),window);
                if(Find<DataGrid>(window,"ProductList").ActualHeight<60)
                    throw new Exception("Compact product list has no usable rows.");
            }
            Render(window,folder,"bulk-products-640");
            Click(window,"ClearProductSelection");
            // Clearing the selection must leave the catalog size unchanged.
            if(service.Products(false).Count!=countBefore)throw new Exception("Clearing selection mutated catalog.");
        });
        check("Bulk removal refuses an item currently in the POS cart",()=>
        {
            // Restores the size that the compact-screen loop left at 640 x 480.
            window.Width=1024;window.Height=720;
            window.Pos();Pump(window);
            // Clicking the `keep` tile puts that product in the cart, and the Cart grid must then
            // hold one row.
            Click(window,"Product_"+keep);Pump(window);
            var threw=false;
            // Opening the removal window must itself throw BusinessException. If it does not, the
            // window is closed at once and threw stays false, which fails the check.
            try{window.ProductBulkRemovalWindow(new[]{keep},false).Close();}
            catch(BusinessException){threw=true;}
            if(!threw||Find<DataGrid>(window,"Cart").Items.Count!=1||!service.Product(keep).Active)
                throw new Exception("Bulk removal bypassed the current cart guard.");
            // Removes the cart row so that `keep` is no longer blocked when remove-all runs.
            Click(window,"DeleteCartRow");
            window.Products();Pump(window);
        });
        check("Remove all includes archived products, requires explicit acknowledgement and preserves products created after preview",()=>
        {
            // Narrowing the visible list to BULK-KEEP means the all-products preview has to exceed
            // the visible row count and include the archived product, which shows that it ignores
            // the filter.
            Find<TextBox>(window,"ProductSearch").Text="BULK-KEEP";Pump(window);
            var preview=service.PreviewAllProductsRemoval();
            if(!preview.Items.Any(p=>p.Id==archived)||preview.Total<=Find<DataGrid>(window,"ProductList").Items.Count)
                throw new Exception("All-products scope unexpectedly follows the visible filter.");
            // True selects the remove-all confirmation, whose confirm button must stay disabled
            // until ConfirmAllProducts is ticked.
            var dialog=window.ProductBulkRemovalWindow(preview.Items.Select(p=>p.Id).ToArray(),true);
            Drive(dialog,()=>
            {
                AssertSummary(dialog,preview);
                if(Find<System.Windows.Controls.Button>(dialog,"ConfirmBulkRemoval").IsEnabled)
                    throw new Exception("Remove all bypasses acknowledgement.");
                Click(dialog,"CancelBulkRemoval");
            });
            if(service.Products(false).Count!=preview.Total)throw new Exception("Cancelling remove all changed products.");
            // A fresh dialog is opened with the same preview ids, because the first one was
            // cancelled.
            dialog=window.ProductBulkRemovalWindow(preview.Items.Select(p=>p.Id).ToArray(),true);
            long later=0;
            Drive(dialog,()=>
            {
                AssertSummary(dialog,preview);
                // This product is created after the preview snapshot while the dialog is open, so
                // it is not among the ids being removed and must survive confirmation.
                later=service.SaveProduct(0,"أضيف بعد فتح المعاينة","BULK-LATER","آخر","قطعة",1000,0,true,"stock",null,null);
                Find<CheckBox>(dialog,"ConfirmAllProducts").IsChecked=true;Pump(dialog);
                if(!Find<System.Windows.Controls.Button>(dialog,"ConfirmBulkRemoval").IsEnabled)
                    throw new Exception("Acknowledged removal remains disabled.");
                Render(dialog,folder,"bulk-remove-all");
                Click(dialog,"ConfirmBulkRemoval");
            });
            // Passes only if `later` is still active, no previewed delete item remains, and every
            // previewed archive item is now inactive.
            if(!service.Product(later).Active||service.Products(false).Any(p=>preview.Items.Any(i=>i.Id==p.Id&&!i.Archive))||
               service.Products(false).Where(p=>preview.Items.Any(i=>i.Id==p.Id&&i.Archive)).Any(p=>p.Active))
                throw new Exception("Remove all escaped its confirmed snapshot or changed the wrong removal policy.");
            Pump(window);Find<TextBox>(window,"ProductSearch").Clear();Pump(window);
            // With the search cleared, the only row left in the refreshed list must be the product
            // added after the preview.
            if(!Find<DataGrid>(window,"ProductList").Items.OfType<DataRowView>().Select(Id).SequenceEqual(new[]{later}))
                throw new Exception("The refreshed active catalog lost the product created after confirmation opened.");
        });
        }
        finally { window.FinishSmoke(); }
        }
        finally { service.Dispose(); }
    }

    /// <summary>
    /// Each call builds its own database in the given currency, writes the template file, parses it
    /// once, and runs three checks in order against one main window: preview and cancel, commit,
    /// and a repeated or invalid import.
    /// </summary>
    private static void ImportTemplate(Action<string,Action> check,string folder,string extension,string currency,string language)
    {
        L.SetLanguage(language,false);
        // With using var, the store is disposed when the method ends, which is after the finally
        // block has finished the window.
        using var service=Store.Create(Path.Combine(folder,"bulk-import-"+extension+"-"+Guid.NewGuid().ToString("N")+".db"),
            "Template import "+currency,currency,"admin","BulkImport123");
        service.Login("admin","BulkImport123",false);
        // Language and currency in the file name keep the xlsx and csv templates apart in the
        // shared folder.
        var path=Path.Combine(folder,"products-300-"+language+"-"+currency+"."+extension);
        ProductImportFile.WriteTemplate(path,currency,language);
        // The parsed rows are read once and reused by all three checks.
        var rows=ProductImportFile.Read(path);
        var window=OpenMain(service);
        try
        {
        check("300-product "+extension+" template preview is complete, cancellable and fits a compact "+language+" screen",()=>
        {
            // Leading "00" on every barcode shows that barcodes survived as text, and the distinct
            // count means each barcode can later find exactly one product.
            if(rows.Count!=ProductImportFile.TemplateProductCount||rows.Any(r=>r.Error!=null)||rows.Select(r=>r.Barcode).Distinct().Count()!=rows.Count||
               rows.Any(r=>!r.Barcode.StartsWith("00",StringComparison.Ordinal)))
                throw new Exception("Template rows, unique text barcodes or parse errors are incorrect.");
            // A null row set opens an empty dialog. Commit must stay disabled until the demo
            // preview loads the same number of valid rows as the template.
            var empty=window.ImportProductsWindow(null);
            Drive(empty,()=>
            {
                if(Find<System.Windows.Controls.Button>(empty,"CommitProductImport").IsEnabled)
                    throw new Exception("Empty import can be committed.");
                Click(empty,"PreviewDemoProducts");Pump(empty);
                if(Find<DataGrid>(empty,"ImportPreview").Items.Count!=rows.Count||
                   !Find<System.Windows.Controls.Button>(empty,"CommitProductImport").IsEnabled)
                    throw new Exception("The in-app demo preview does not load the 300 valid examples.");
                Click(empty,"CancelProductImport");
            });
            var dialog=window.ImportProductsWindow(rows);
            Drive(dialog,()=>
            {
                var grid=Find<DataGrid>(dialog,"ImportPreview");
                if(grid.Items.Count!=rows.Count||!Find<System.Windows.Controls.Button>(dialog,"CommitProductImport").IsEnabled)
                    throw new Exception("Valid template preview is incomplete or cannot be imported.");
                // Keep the actions in-bounds at every supported size, then scroll the final
                // file row into view to inspect the last product.
                foreach(var size in new[]{new Size(1024,720),new Size(800,600),new Size(640,480)})
                {
                    dialog.Width=size.Width;dialog.Height=size.Height;dialog.SizeToContent=SizeToContent.Manual;
                    Pump(dialog);Inside(Find<System.Windows.Controls.Button>(dialog,"CommitProductImport"),dialog);
                    Inside(Find<System.Windows.Controls.Button>(dialog,"ChooseProductImport"),dialog);
                    Inside(Find<System.Windows.Controls.Button>(dialog,"CancelProductImport"),dialog);
                    // When the grid is squeezed below 100 units, a snapshot is written before
                    // throwing so the failing layout can be inspected.
                    if(grid.ActualHeight<100)
                    {
                        Render(dialog,folder,"bulk-import-clipped-"+extension+"-"+((int)size.Width));
                        throw new Exception($"Import preview is squeezed out at {size.Width} x {size.Height}: grid height {grid.ActualHeight}.");
                    }
                    if(size.Width==1024)
                        Render(dialog,folder,"bulk-import-"+extension+"-"+"1024-"+language);
                }
                // The loop leaves the dialog at 640 x 480, so the last row is selected and
                // scrolled into view at that size before the snapshot named 640.
                grid.SelectedIndex=rows.Count-1;grid.ScrollIntoView(grid.SelectedItem);Pump(dialog);
                Render(dialog,folder,"bulk-import-"+extension+"-"+"640-"+language);
                // Exactly one expander is expected. Expanding it must reveal details that include
                // the last row's category.
                Tree(dialog).OfType<Expander>().Single().IsExpanded=true;
                Pump(dialog);
                var details=Find<TextBlock>(dialog,"ImportDetails");
                if(!details.IsVisible||!details.Text.Contains(rows[^1].Category,StringComparison.Ordinal))
                    throw new Exception("Last imported row cannot be inspected.");
                dialog.Close();
            });
            // Closing the preview without committing must leave the catalog empty.
            if(service.Products(false).Count!=0)throw new Exception("Closing a preview imported products without confirmation.");
        });
        check("300-product "+extension+" UI commit preserves "+currency+" prices, units and barcodes without opening stock",()=>
        {
            var dialog=window.ImportProductsWindow(rows);
            Drive(dialog,()=>Click(dialog,"CommitProductImport"));
            Pump(window);
            var products=service.Products(false);
            if(products.Count!=rows.Count||Find<DataGrid>(window,"ProductList").Items.Count!=rows.Count)
                throw new Exception("Committed template did not refresh all 300 catalog products.");
            foreach(var row in rows)
            {
                // Matching by barcode relies on the uniqueness checked in the first import check.
                var product=products.Single(p=>p.Barcode==row.Barcode);
                // Prices are compared through Money.Minor with the run's currency, so the KWD and
                // USD runs each check their own minor-unit scaling. Stock and value must both be
                // zero.
                if(product.Name!=row.Name||product.Category!=row.Category||product.Unit!=row.Unit||
                   product.Price!=Money.Minor(row.Price,currency)||product.Stock!=0||product.Value!=0)
                    throw new Exception("Import changed catalog text, currency precision or opening stock.");
                // Additional barcodes are separated by pipes, with blank entries and surrounding
                // spaces dropped. Each one must resolve to the same product.
                foreach(var barcode in row.AdditionalBarcodes.Split('|',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries))
                    if(service.FindBarcode(barcode)!=product.Id)throw new Exception("Additional barcode was lost.");
                // Only rows that name a purchase unit are checked for its conversion factor.
                if(row.PurchaseUnit.Length>0&&service.Unit(product.Id,null,true).Factor!=row.PurchaseFactor)
                    throw new Exception("Purchase unit conversion changed during import.");
            }
            if(service.StockMovements("0001-01-01","9999-12-31").Rows.Count!=0)
                throw new Exception("Catalog import posted opening stock movements.");
        });
        check("Repeated "+extension+" import requires update opt-in and invalid prices block the complete batch",()=>
        {
            var original=service.Products(false).ToArray();
            var dialog=window.ImportProductsWindow(rows);
            Drive(dialog,()=>
            {
                // Every barcode now exists, so commit must be disabled until the update option is
                // ticked.
                if(Find<System.Windows.Controls.Button>(dialog,"CommitProductImport").IsEnabled)
                    throw new Exception("Existing barcodes silently import again.");
                Find<CheckBox>(dialog,"ImportUpdateExisting").IsChecked=true;Pump(dialog);
                if(!Find<System.Windows.Controls.Button>(dialog,"CommitProductImport").IsEnabled)
                    throw new Exception("Explicit update option does not validate existing products.");
                dialog.Close();
            });
            // Takes the first two rows and sets the price of the first to -1. With updates
            // enabled, this one bad row must still block the whole batch.
            var invalid=rows.Take(2).Select((row,i)=>i==0?row with{Price=-1}:row).ToArray();
            dialog=window.ImportProductsWindow(invalid);
            Drive(dialog,()=>
            {
                Find<CheckBox>(dialog,"ImportUpdateExisting").IsChecked=true;Pump(dialog);
                if(Find<System.Windows.Controls.Button>(dialog,"CommitProductImport").IsEnabled)
                    throw new Exception("Invalid batch can be committed.");
                dialog.Close();
            });
            // Neither the closed update dialog nor the invalid batch may change any product.
            if(!service.Products(false).SequenceEqual(original))
                throw new Exception("Invalid or cancelled update changed catalog data.");
        });
        }
        finally { window.FinishSmoke(); }
    }
}
