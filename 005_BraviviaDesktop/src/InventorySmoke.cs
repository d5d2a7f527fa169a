/*
 * Drives the real desktop windows against a throwaway database to check unit-aware stock flows
 * from end to end: import, units, barcodes, price lists, warehouses, the POS sale, stock counts,
 * transfers, recipes, expiry, PINs and the receipt. Run creates the store and an off-screen main
 * window, then hands each scenario to the caller's Check delegate in a fixed order, because later
 * scenarios reuse the ids and stock that earlier ones leave behind. Modal dialogs are driven
 * through Drive or Nested, which queue the scripted input at application-idle priority so that it
 * runs inside the dialog's own message loop. Capture writes PNG snapshots into the folder that Run
 * records.
 */
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MessageBox = System.Windows.MessageBox;
using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>Live verification for exact-unit stock and its visible client flows.</summary>
internal static class InventorySmoke
{
    /// <summary>
    /// Output folder for Capture. It stays empty until Run assigns it, so snapshots land in the
    /// intended folder only once Run has started.
    /// </summary>
    private static string captureFolder = "";

    /// <summary>
    /// Walks the visual tree depth-first, yielding each node before its children and recursing into
    /// every child. Only realized visuals appear, which is why callers run UpdateLayout or switch
    /// tabs before they search.
    /// </summary>
    private static IEnumerable<DependencyObject> Children(DependencyObject root)
    { yield return root; for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++) foreach (var child in Children(VisualTreeHelper.GetChild(root, i))) yield return child; }
    /// <summary>
    /// Returns the first element of type T whose automation id matches. First throws when there is
    /// no match, so a missing control fails the surrounding check.
    /// </summary>
    private static T Find<T>(Window window, string id) where T : DependencyObject => Children(window).OfType<T>().First(c => AutomationProperties.GetAutomationId(c) == id);
    /// <summary>
    /// Raises the routed Click event directly instead of going through OnClick. Click handlers run,
    /// but a Command bound to the button is not executed.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    /// <summary>
    /// Shows the dialog modally off screen and runs the action once the dialog has loaded and gone
    /// idle. An exception closes the dialog so that ShowDialog returns, and it is then rethrown to
    /// the caller. On success, the action or the code it triggers has to close the dialog, or
    /// ShowDialog keeps blocking.
    /// </summary>
    private static void Drive(Window dialog, Action action)
    {
        dialog.WindowState = WindowState.Normal; dialog.WindowState = WindowState.Normal; dialog.WindowStartupLocation = WindowStartupLocation.Manual;
        dialog.Left = -20000; dialog.Top = -20000; dialog.ShowInTaskbar = false;
        Exception? error = null;
        // Loaded alone comes too early for templates and bindings, so the action is queued at
        // ApplicationIdle to wait until layout and render work has drained.
        dialog.Loaded += (_, _) => dialog.Dispatcher.BeginInvoke(new Action(() => {
            try { dialog.UpdateLayout(); action(); } catch (Exception exception) { error = exception; dialog.Close(); }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        dialog.ShowDialog();
        if (error != null) throw error;
    }
    /// <summary>
    /// Handles a modal form that a click opens inside a window that is already being driven. The
    /// action is queued before open runs, so the nested form's message loop picks it up, and the
    /// newest FormWindow is taken as the target.
    /// </summary>
    private static void Nested(Window owner, Action open, Action<FormWindow> action)
    {
        Exception? error = null;
        var pending = owner.Dispatcher.BeginInvoke(new Action(() => {
            var form = Application.Current.Windows.OfType<FormWindow>().LastOrDefault();
            try { if (form == null) throw new Exception("No nested form"); form.UpdateLayout(); action(form); }
            catch (Exception exception) { error = exception; form?.Close(); }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        open();
        // If open returned without the queued work having run, no modal loop ever pumped, so no
        // form appeared. The operation is aborted so that it cannot fire later against an
        // unrelated window.
        if (pending.Status != System.Windows.Threading.DispatcherOperationStatus.Completed)
        {
            pending.Abort();
            throw new Exception("No nested form");
        }
        if (error != null) throw error;
    }

    /// <summary>
    /// Check receives a scenario name and its body, and the caller decides how failures are
    /// recorded. The scenarios share local state and depend on running in this order.
    /// </summary>
    public static void Run(Action<string, Action> Check, string folder)
    {
        captureFolder = folder;
        // A fresh database named with a GUID keeps each run apart from the others. The admin
        // credentials set here are reused for Login and for the own-PIN check.
        var store = Store.Create(Path.Combine(folder, "inventory-ui-" + Guid.NewGuid() + ".db"), "اختبار المخزون الموسّع", "USD", "admin", "InventorySmoke123");
        try
        {
            store.Login("admin", "InventorySmoke123", false);
            // The main window is placed far off screen and kept out of the taskbar, but it is
            // still shown, so its visual tree is realized for Find and Capture.
            var window = new MainWindow(store); window.WindowState = WindowState.Normal; window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = -20000; window.Top = -20000; window.ShowInTaskbar = false; window.Show(); window.UpdateLayout();
            // These ids are set by earlier checks and read by later ones.
            long beans = 0, warehouse = 0, listId = 0;
            var supplier = store.SaveContact(0, "مورد اختبار", "supplier", "", 0);
            long sale = 0;

            Check("Import preview commits products, units, prices and alternate barcodes through the UI", () =>
            {
                var csv = Path.Combine(folder, "inventory-ingredient.csv");
                // The CSV has a UTF-8 BOM and one data row. That row has a gram base unit,
                // kilogram purchase and sale units with factor 1000, a sale price of 25, and two
                // extra barcodes separated by a pipe.
                File.WriteAllText(csv, "name,barcode,additional_barcodes,category,unit,price,minimum,kind,purchase_unit,purchase_factor,sale_unit,sale_factor,sale_price,price_list\r\nCoffee beans,001234567890,001234567891|001234567892,Ingredients,غرام,0,0,stock,كغ,1000,كغ,1000,25,\r\n", new UTF8Encoding(true));
                var dialog = window.ImportProductsWindow(ProductImportFile.Read(csv));
                Drive(dialog, () =>
                {
                    var grid = Find<DataGrid>(dialog, "ImportPreview");
                    // Commit must be enabled, and the preview must hold exactly the one parsed
                    // row.
                    if (!Find<Button>(dialog, "CommitProductImport").IsEnabled || grid.Items.Count != 1) throw new Exception("Import preview failed");
                    var priceColumn = grid.Columns.Single(c => c.SortMemberPath == "السعر");
                    var source = ((DataView)grid.ItemsSource).Table;
                    // The price cell must be a string that parses as an invariant-culture number.
                    // Both the grid header and the DataTable caption must carry the base currency
                    // USD.
                    if (priceColumn.Header as string != "السعر (USD)" || source.Columns["السعر"]?.Caption != "السعر (USD)" || !decimal.TryParse((string)source.Rows[0]["السعر"], NumberStyles.Number, CultureInfo.InvariantCulture, out _)) throw new Exception("Import price must be numeric and its base currency must remain in the header");
                    Capture(dialog, "26-product-import");
                    Click(Find<Button>(dialog, "CommitProductImport"));
                });
                // The result is read back from the store. The second barcode must resolve to the
                // product, the default purchase unit must have factor 1000, and the kilogram price
                // on list 1 must come back as 2500 for the CSV's 25.
                beans = store.Products().Single(p => p.Barcode == "001234567890").Id;
                if (store.FindBarcode("001234567891") != beans || store.Unit(beans, null, true).Factor != 1000 || store.SellingPrice(beans, "كغ", 1) != 2500) throw new Exception("Imported metadata missing");
            });

            Check("Import preview disables invalid prices and retains base-currency headers under another display currency", () =>
            {
                // The display currency is switched to LBP and restored in finally, so later checks
                // see the original value.
                var original = Ui.DisplayCurrency; Ui.DisplayCurrency = "LBP";
                try
                {
                    // A row with price -1 must disable Commit and write a note into the row's
                    // notes column.
                    var row = new ProductImportRow(2, "سعر غير صالح", "BAD-UI-IMPORT", "", "", "قطعة", -1, 0L, "stock", "", 1, "", 1, null, "");
                    var dialog = window.ImportProductsWindow([row]);
                    Drive(dialog, () =>
                    {
                        var grid = Find<DataGrid>(dialog, "ImportPreview");
                        if (Find<Button>(dialog, "CommitProductImport").IsEnabled || !((grid.Items.OfType<DataRowView>().Single()["الملاحظات"].ToString() ?? "").Contains("المبلغ"))) throw new Exception("Import error not shown");
                        // The header must still show USD, the import currency, and not the LBP
                        // display currency.
                        if (!Equals(grid.Columns.Single(c => c.SortMemberPath == "السعر").Header, "السعر (USD)")) throw new Exception("Display currency incorrectly changed the import currency");
                        dialog.Close();
                    });
                }
                finally { Ui.DisplayCurrency = original; }
            });

            Check("Unit form sets an automatic purchase pack conversion and its default", () =>
            {
                var form = window.UnitForm(beans);
                Drive(form, () =>
                {
                    Find<TextBox>(form, "Field_name").Text = "كيس كيلو";
                    // The factor is typed with a thousands separator, and the store check expects
                    // it to be read as 1000. Ticking the purchase box must make this unit the
                    // default purchase unit.
                    Find<TextBox>(form, "Field_factor").Text = "1,000";
                    Find<CheckBox>(form, "Field_purchase").IsChecked = true;
                    Click(Find<Button>(form, "FormSave"));
                });
                if (store.Unit(beans, null, true).Name != "كيس كيلو" || store.Unit(beans, "كيس كيلو", false).Factor != 1000) throw new Exception("Unit form failed");
            });

            Check("Product options save multiple additional barcodes through the visible tab", () =>
            {
                var dialog = window.ProductOptionsWindow(beans);
                Drive(dialog, () =>
                {
                    ((TabControl)Children(dialog).Single(c => c is TabControl)).SelectedIndex = 1; dialog.UpdateLayout();
                    // The barcode tab, index 1, is selected first so its controls are realized.
                    // The text holds one new barcode and one the product already owns, one per
                    // line, and only the new barcode is verified afterwards.
                    Find<TextBox>(dialog, "AdditionalBarcodes").Text = "00000099\n001234567891";
                    Click(Find<Button>(dialog, "SaveBarcodes"));
                    Capture(dialog, "27-product-barcodes");
                    dialog.Close();
                });
                if (store.FindBarcode("00000099") != beans) throw new Exception("Alternate barcode not saved");
            });

            Check("New price list and configured kilogram price save through the options tab", () =>
            {
                var dialog = window.ProductOptionsWindow(beans);
                Drive(dialog, () =>
                {
                    ((TabControl)Children(dialog).Single(c => c is TabControl)).SelectedIndex = 2; dialog.UpdateLayout();
                    // The price tab is index 2. NewPriceList opens a nested modal form, and after
                    // it saves, the product's list combo is expected to select the new list. That
                    // list's id is kept for the POS and checkout checks.
                    Nested(dialog, () => Click(Find<Button>(dialog, "NewPriceList")), form =>
                    {
                        Find<TextBox>(form, "Field_name").Text = "سعر الجملة";
                        Click(Find<Button>(form, "FormSave"));
                    });
                    dialog.UpdateLayout();
                    listId = (long)Find<ComboBox>(dialog, "ProductPriceList").SelectedValue!;
                    Find<ComboBox>(dialog, "PriceUnit").SelectedItem = "كغ"; Find<AmountBox>(dialog, "ListPriceAmount").Text = "20";
                    // Entering 20 for a kilogram on the new list is expected to come back as 2000
                    // from SellingPrice.
                    Click(Find<Button>(dialog, "SaveListPrice"));
                    Capture(dialog, "28-product-prices");
                    dialog.Close();
                });
                if (store.SellingPrice(beans, "كغ", listId) != 2000) throw new Exception("List price failed");
            });

            Check("Warehouse form creates a selectable independent warehouse", () =>
            {
                Drive(window.WarehouseForm(0), () =>
                {
                    // The form is looked up as the newest FormWindow rather than through the
                    // window that was passed to Drive.
                    var form = Application.Current.Windows.OfType<FormWindow>().Last();
                    Find<TextBox>(form, "Field_name").Text = "مخزن البار";
                    Click(Find<Button>(form, "FormSave"));
                });
                warehouse = store.Warehouses(true).Single(w => w.Name == "مخزن البار").Id;
                window.UpdateLayout();
                // After the save, the main window's inventory warehouse selector must point at the
                // new warehouse.
                if ((long)Find<ComboBox>(window, "InventoryWarehouse").SelectedValue! != warehouse) throw new Exception("Warehouse selection missing");
            });

            // Opens a shift and posts a purchase of 2 kilograms at 600 each into batch BEAN-BATCH,
            // which expires 90 days ahead. The POS, count and transfer checks below depend on this
            // stock.
            store.OpenShift(0);
            store.PostDocument("purchase", [new CartLine(beans, 2, 600, "كغ", "BEAN-BATCH", DateTime.Today.AddDays(90).ToString("yyyy-MM-dd"))], [], supplier);

            Check("POS alternate barcode scan uses selected list and entered kilogram quantity", () =>
            {
                // The saved list is selected before scanning so that the cart price comes from
                // that list.
                window.Pos(); window.UpdateLayout(); Find<ComboBox>(window, "CatalogPriceList").SelectedValue = listId; window.UpdateLayout();
                var search = Find<TextBox>(window, "BarcodeSearch"); search.Text = "00000099";
                // Enter is simulated as a KeyDown routed event from the main window's presentation
                // source, so the scan handler runs as it would for typed input.
                search.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(window)!, 0, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent });
                window.UpdateLayout();
                var row = Find<DataGrid>(window, "Cart").Items.OfType<CartRow>().Single();
                // The cart must hold one kilogram at the list price 2000, converted for display by
                // Ui.ViewInput. The warehouse picker must be disabled once a line is in the cart.
                if (row.Quantity != 1 || row.Price != Ui.ViewInput(2000, "USD") || row.Name != store.Products().Single(p => p.Id == beans).Name || Find<ComboBox>(window, "CatalogWarehouse").IsEnabled) throw new Exception("POS context or entered units failed");
                Capture(window, "29-unit-pos");
            });

            Check("Actual POS checkout posts selected list, unit snapshot and base-stock deduction", () =>
            {
                Exception? error = null;
                // Payment handling is queued before Checkout is clicked, as in Nested, so it runs
                // inside the payment window's modal loop. There it queues one more idle step that
                // closes any invoice preview window, and then it clicks ConfirmPayment.
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    var payment = Application.Current.Windows.OfType<PaymentWindow>().LastOrDefault();
                    try
                    {
                        if (payment == null) throw new Exception("No payment window");
                        payment.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            var preview = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.Title.StartsWith("معاينة الفاتورة", StringComparison.Ordinal));
                            if (preview != null) { preview.WindowState = WindowState.Normal; preview.WindowStartupLocation = WindowStartupLocation.Manual; preview.Left = -20000; preview.Top = -20000; preview.ShowInTaskbar = false; preview.Close(); }
                        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                        Click(Find<Button>(payment, "ConfirmPayment"));
                    }
                    catch (Exception exception) { error = exception; payment?.Close(); }
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                Click(Find<Button>(window, "Checkout"));
                if (error != null) throw error;
                // The sale is taken as the first row of all sale documents up to today, since it
                // is the only sale posted so far.
                sale = (long)store.Documents("sale", "0001-01-01", Store.Today).Rows[0]["الرقم"];
                var document = store.GetDocument(sale);
                // Warehouse 1 started with 2 kilograms and sold 1, leaving 1000 grams, which these
                // expected figures record as 1000000. The count and transfer checks use the same
                // factor of 1000 per gram.
                if (document.Total != 2000 || document.Lines[0].DisplayQuantity != 1 || document.Lines[0].UnitFactor != 1000 || store.AvailableStock(beans, 1, false) != 1000000) throw new Exception("Unit checkout failed");
            });

            Check("Bulk stock-count editable cells post actual quantities and fractional gram cost", () =>
            {
                var dialog = window.StockCountWindow(1);
                Drive(dialog, () =>
                {
                    var grid = Find<DataGrid>(dialog, "CountLines");
                    // Picks the bean batch row from the warehouse 1 count that StockCountWindow
                    // opened.
                    var row = grid.Items.OfType<CountRow>().Single(r => r.Lot.ProductId == beans && r.Lot.Code == "BEAN-BATCH");
                    grid.UpdateLayout();
                    // The editable quantity cell is the first TextBox bound to that row that is
                    // not an AmountBox. The grid is laid out first so those cell editors exist.
                    Children(grid).OfType<TextBox>().First(b => b is not AmountBox && b.DataContext == row).Text = "950";
                    var unitCost = Children(grid).OfType<AmountBox>().Single(b => b.DataContext == row);
                    // The per-gram cost derived from the 600 kilogram cost must keep its three
                    // decimals, 0.006, instead of rounding down.
                    if (unitCost.Text != "0.006") throw new Exception("Fractional cost lost: " + unitCost.Text);
                    Capture(dialog, "30-bulk-stock-count"); Click(Find<Button>(dialog, "PostStockCount"));
                });
                // A count of 950 grams is expected as 950000 available. The product value of 570
                // equals 950 grams at 0.6 per gram in stored units.
                if (store.AvailableStock(beans, 1, false) != 950000 || store.Products().Single(p => p.Id == beans).Value != 570) throw new Exception("Count cells or valuation failed");
            });

            Check("Transfer form preserves batch expiry and makes stock available in target warehouse", () =>
            {
                var lot = store.Lots(1, false).Single(l => l.ProductId == beans && l.Code == "BEAN-BATCH");
                var dialog = window.StockTransferForm(lot.Id);
                Drive(dialog, () =>
                {
                    // Combo items are Choice objects matched by their string Value, so the
                    // warehouse id is formatted with the invariant culture.
                    Find<ComboBox>(dialog, "Field_destination").SelectedItem = Find<ComboBox>(dialog, "Field_destination").Items.OfType<Choice>().Single(c => c.Value == warehouse.ToString(CultureInfo.InvariantCulture));
                    Find<ComboBox>(dialog, "Field_unit").SelectedItem = Find<ComboBox>(dialog, "Field_unit").Items.OfType<Choice>().Single(c => c.Value == "غرام");
                    Find<TextBox>(dialog, "Field_quantity").Text = "250"; Find<TextBox>(dialog, "Field_reason").Text = "تجهيز البار"; Click(Find<Button>(dialog, "FormSave"));
                });
                // Moving 250 grams must give 250000 in the target and leave 700000 in warehouse 1,
                // which is 950000 minus 250000. The target lot must keep the batch's expiry.
                if (store.AvailableStock(beans, warehouse, false) != 250000 || store.AvailableStock(beans, 1, false) != 700000 || store.Lots(warehouse, false).Single(l => l.Code == "BEAN-BATCH").Expiry != lot.Expiry) throw new Exception("Transfer form failed");
                // Reopens the inventory view on the new warehouse so the screenshot shows its
                // batches.
                window.Inventory(); window.UpdateLayout();
                Find<ComboBox>(window, "InventoryWarehouse").SelectedValue = warehouse; window.UpdateLayout();
                Capture(window, "31-warehouses-batches");
            });

            Check("Recipe ingredient unit picker converts 18 grams without manual decimal conversion", () =>
            {
                // A recipe product is created first. Its 18-gram ingredient line must be stored as
                // 18000 with the entered unit kept.
                var dish = store.SaveProduct(0, "إسبريسو اختبار", "RECIPE-GRAM-UI", "مشروبات", "فنجان", 200, 0, true, "recipe");
                var dialog = window.RecipeWindow(dish);
                Drive(dialog, () =>
                {
                    var combo = Find<ComboBox>(dialog, "RecipeIngredient");
                    combo.SelectedItem = Find<ComboBox>(dialog, "RecipeIngredient").Items.OfType<Choice>().Single(c => c.Value == beans.ToString(CultureInfo.InvariantCulture));
                    Find<ComboBox>(dialog, "RecipeUnit").SelectedItem = "غرام";
                    Find<TextBox>(dialog, "RecipeQuantity").Text = "18";
                    Click(Find<Button>(dialog, "AddRecipeIngredient"));
                    Capture(dialog, "32-recipe-unit-conversion");
                    Click(Find<Button>(dialog, "SaveRecipe"));
                });
                if (store.Recipe(dish).Single().Quantity != 18000 || store.Recipe(dish).Single().EnteredUnit != "غرام") throw new Exception("Gram recipe conversion failed");
            });

            Check("Inventory expiry status and POS disabled tile agree for an expired batch", () =>
            {
                var milk = store.SaveProduct(0, "حليب منتهي", "EXPIRED-UI", "مكونات", "لتر", 1000, 0, true, "stock");
                // Batch OLD-MILK expired yesterday, so it counts as expired today.
                store.PostDocument("purchase", [new CartLine(milk, 1, 100, null, "OLD-MILK", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"))], [], supplier);
                window.Inventory(); window.UpdateLayout();
                Find<ComboBox>(window, "InventoryWarehouse").SelectedValue = 1; window.UpdateLayout();
                // The lot grid for warehouse 1 must show an expired status for the milk row. After
                // that, the product's POS tile button must be disabled.
                if (!Find<DataGrid>(window, "LotList").Items.OfType<DataRowView>().Any(r => Equals(r["الصنف"], "حليب منتهي") && r["الحالة"].ToString()!.Contains("منتهي"))) throw new Exception("Expired status missing");
                Capture(window, "33-expiry-inventory");
                window.Pos(); window.UpdateLayout();
                if (Find<Button>(window, "Product_" + milk).IsEnabled) throw new Exception("Expired product still enabled");
            });

            Check("Dedicated settings PIN button sets a selected user and shows enabled status", () =>
            {
                window.OpenSettingsSection("users"); window.UpdateLayout();
                var users = Find<DataGrid>(window, "UserList");
                // The admin row is selected so that SetUserPIN targets it.
                users.SelectedItem = users.Items.OfType<DataRowView>().Single(r => Equals(r["المستخدم"], "admin"));
                Nested(window, () => Click(Find<Button>(window, "SetUserPIN")), form =>
                {
                    Find<PasswordInput>(form, "Field_pin").Password = "001234"; Find<PasswordInput>(form, "Field_confirm").Password = "001234";
                    Capture(form, "34-user-pin-settings"); Click(Find<Button>(form, "FormSave"));
                });
                // Logging out and back in with the PIN flag shows the new PIN works, before the
                // users table is checked for its enabled status text.
                store.Logout(); store.Login("admin", "001234", true);
                if (store.Users().Rows.Cast<DataRow>().Single(r => Equals(r["المستخدم"], "admin"))["PIN"].ToString() != "مفعّل") throw new Exception("Admin PIN not usable");
            });

            Check("Own PIN settings shortcut accepts current password and preserves leading zeros", () =>
            {
                window.OpenSettingsSection("account"); window.UpdateLayout();
                // The own-PIN form asks for the current password given to Store.Create. The new
                // PIN 0099 has leading zeros and is then used to log in.
                Nested(window, () => Click(Find<Button>(window, "OwnPIN")), form => { Find<PasswordInput>(form, "Field_password").Password = "InventorySmoke123"; Find<PasswordInput>(form, "Field_pin").Password = "0099"; Find<PasswordInput>(form, "Field_confirm").Password = "0099"; Click(Find<Button>(form, "FormSave")); });
                store.Logout(); store.Login("admin", "0099", true);
            });

            Check("Unit-aware receipt displays original kilogram quantity and warehouse and reconciles locations", () =>
            {
                // Builds the receipt for the recorded sale both as presentation data and as a flow
                // document. The flow's text must contain the kilogram unit and the warehouse
                // label.
                var preview = new InvoicePresentation(store, sale, "USD");
                var flow = ReceiptWindow.Build(store, sale, false, "USD");
                var text = new System.Windows.Documents.TextRange(flow.ContentStart, flow.ContentEnd).Text;
                if (preview.BeforeDiscount != 2000 || !text.Contains("كغ") || !text.Contains("المستودع")) throw new Exception("Receipt unit or warehouse missing");
                // Page 0 is rendered at the flow's page size and saved as a PNG. ComputePageCount
                // runs first so that GetPage returns paginated content.
                var paginator = ReceiptWindow.Paginator(flow); paginator.ComputePageCount(); var page = paginator.GetPage(0);
                var bitmap = new RenderTargetBitmap((int)Math.Ceiling(flow.PageWidth), (int)Math.Ceiling(flow.PageHeight), 96, 96, PixelFormats.Pbgra32); bitmap.Render(page.Visual);
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap)); using (var file = File.Create(Path.Combine(folder, "35-unit-invoice.png"))) encoder.Save(file);
                // Every accounting and location reconciliation row must show a zero difference
                // after all the postings above.
                foreach (DataRow row in store.Reconciliation().Rows) if ((long)row["الفرق"] != 0) throw new Exception("Accounting mismatch");
                foreach (DataRow row in store.LocationReconciliation().Rows) if (Convert.ToDouble(row["الفرق"]) != 0) throw new Exception("Location mismatch");
            });
            window.FinishSmoke();
        }
        finally { store?.Dispose(); }
    }

    /// <summary>
    /// Saves a PNG of the target into captureFolder. The empty idle-priority Invoke blocks until
    /// queued layout, binding and render work is done, so the image shows the latest state. The
    /// image size follows ActualWidth and ActualHeight at 96 dpi.
    /// </summary>
    private static void Capture(Window target, string name)
    {
        target.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        target.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)target.ActualWidth, (int)target.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(target); var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(captureFolder, name + ".png")); encoder.Save(stream);
    }
}
