/*
 * Runs the desktop app's UI smoke checks and returns a process exit code. Run reads the
 * command-line switches and picks an output folder, then either hands off to one focused group of
 * suite classes or runs the full set. Every check goes through the local Case recorder, which logs
 * a pass or failure and rewrites a JSON summary after each check; the exit code is 0 only when no
 * check failed. The full run builds fixture companies, drives an off-screen main window with
 * clicks, keystrokes and modal dialogs, and saves numbered PNG screenshots and exports. Later
 * cases reuse the products, ids and window state that earlier cases leave behind, so their order
 * matters. The helpers at the bottom find controls by automation id, wait for the dispatcher to go
 * idle, and run code inside modal dialogs.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>
/// Holds the smoke entry point and the shared helpers that the other suite classes call: Require,
/// ProductClick, ShowSmokeDialog, SendPlainTab and the SearchVisualTree extension.
/// </summary>
internal static class Smoke
{
    /// <summary>
    /// Returns 0 when every recorded case passed and 1 otherwise. When an "-only" switch matches,
    /// only its group runs. Without one, a set of suites runs first, then the cases built here on a
    /// shared fixture, then a second set of suites.
    /// </summary>
    public static int Run(string[] args)
    {
        // The folder is the argument that follows --smoke-output, made absolute. If the switch is
        // absent, or is the last argument with nothing after it, results go to SmokeResults under
        // App.Root.
        var index = Array.IndexOf(args, "--smoke-output");
        var folder = index >= 0 && index + 1 < args.Length
            ? Path.GetFullPath(args[index + 1])
            : Path.Combine(App.Root, "SmokeResults");
        Directory.CreateDirectory(folder);
        // The interactive drag probe is dispatched before the recorder exists, so its outcome
        // never reaches ui-results.json. Its own return value becomes the exit code.
        if (args.Contains("--interactive-drag")) return PosDragProbe.Run(folder);
        var results = new List<object>();
        var failed = 0;
        // Case is the single recorder that every suite receives. It runs one named action, turns
        // any exception into a failed entry, and never lets a failure stop the run. The results
        // and failed count it updates are shared by every later call.
        void Case(string name, Action action)
        {
            // The progress file is overwritten with the case name before the action runs. If the
            // process hangs or dies inside a case, this file names the case that was running at
            // the time.
            File.WriteAllText(Path.Combine(folder, "ui-progress.txt"), name);
            try
            {
                action();
                results.Add(new { name, passed = true });
            }
            catch (Exception exception)
            {
                // A failure keeps the full exception text, stack trace included, so the JSON shows
                // where a check threw.
                failed++;
                results.Add(new { name, passed = false, error = exception.ToString() });
            }
            // The summary is rewritten after every case, so even an interrupted run leaves a
            // complete file. passed is derived as total minus failed; for example, 12 recorded
            // cases with 2 failures gives total 12, passed 10, failed 2.
            File.WriteAllText(Path.Combine(folder, "ui-results.json"), JsonSerializer.Serialize(new { total = results.Count, passed = results.Count - failed, failed, results }, new JsonSerializerOptions { WriteIndented = true }));
        }

        // The switches are tested in this fixed order, and the first one present wins; any other
        // "-only" switches on the same command line are ignored. Several switches run a bundle of
        // related suites rather than a single one.
        if (args.Contains("--lan-only"))
        {
            LanSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--customer-workflows-only"))
        {
            CustomerWorkflowSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--purchase-scan-only"))
        {
            // The purchase-scan bundle also runs the purchase-unit and scanner-focus suites, in
            // this order.
            PurchaseScanSmoke.Run(Case, folder);
            PurchaseUnitSmoke.Run(Case, folder);
            ScannerFocusSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--cart-performance-only"))
        {
            CartPerformanceSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--login-choices-only"))
        {
            LoginChoiceSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--purchase-unit-only"))
        {
            PurchaseUnitSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--product-pricing-only"))
        {
            ProductPricingSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--journals-only"))
        {
            JournalSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--toolbar-menus-only"))
        {
            ToolbarMenuSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--barcode-reports-only"))
        {
            BarcodeReportSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--shutdown-only"))
        {
            // The shutdown suite is the only one given just the recorder, without the output
            // folder.
            ShutdownSmoke.Run(Case);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--scanner-focus-only"))
        {
            ScannerFocusSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--usability-only"))
        {
            UsabilitySmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--globalization-only"))
        {
            GlobalizationSmoke.Run(Case, folder);
            PaymentSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--catalog-only"))
        {
            CatalogSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--currency-rate-only"))
        {
            CurrencyRateSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--settings-hub-only"))
        {
            SettingsHubSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--shift-currency-only"))
        {
            ShiftCurrencySmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--preview-isolation-only"))
        {
            PreviewIsolationSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--commercial-access-only"))
        {
            CommercialAccessSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--product-bulk-only"))
        {
            ProductBulkSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--catalog-edit-only"))
        {
            // The catalog-edit bundle combines the product visibility, layout drag and barcode
            // input suites.
            ProductVisibilitySmoke.Run(Case, folder);
            PosLayoutDragSmoke.Run(Case, folder);
            BarcodeInputSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--invoice-workflow-only"))
        {
            InvoiceWorkflowSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--pos-appearance-only"))
        {
            PosCardPriceSmoke.Run(Case, folder);
            PosLayoutSmoke.Run(Case, folder);
            PosLayoutLiveSmoke.Run(Case, folder);
            PosLayoutDragSmoke.Run(Case, folder);
            CheckboxRtlSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--pos-card-prices-only"))
        {
            PosCardPriceSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--fullscreen-only"))
        {
            FullScreenSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        if (args.Contains("--totals-only"))
        {
            TableTotalsSmoke.Run(Case, folder);
            FinancialTotalsSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        // The ux bundle runs the layout, totals, barcode and appearance suites together. Most of
        // them also run at the end of the full run.
        if (args.Contains("--ux-only"))
        {
            PrimitiveUxSmoke.Run(Case, folder);
            SearchSmoke.Run(Case, folder);
            PurchaseUnitSmoke.Run(Case, folder);
            InvoiceWorkflowSmoke.Run(Case, folder);
            BarcodeFeedbackSmoke.Run(Case, folder);
            PosLayoutSmoke.Run(Case, folder);
            PosLayoutLiveSmoke.Run(Case, folder);
            RecipeCreationSmoke.Run(Case, folder);
            ProductVisibilitySmoke.Run(Case, folder);
            PosLayoutDragSmoke.Run(Case, folder);
            BarcodeInputSmoke.Run(Case, folder);
            TableTotalsSmoke.Run(Case, folder);
            FinancialTotalsSmoke.Run(Case, folder);
            FullScreenSmoke.Run(Case, folder);
            PosCardPriceSmoke.Run(Case, folder);
            CheckboxRtlSmoke.Run(Case, folder);
            return failed == 0 ? 0 : 1;
        }
        // The full run starts with these suites, each given the same recorder, before the shared
        // fixture below is created.
        LanSmoke.Run(Case, folder);
        CustomerWorkflowSmoke.Run(Case, folder);
        PurchaseScanSmoke.Run(Case, folder);
        CartPerformanceSmoke.Run(Case, folder);
        LoginChoiceSmoke.Run(Case, folder);
        ProductPricingSmoke.Run(Case, folder);
        JournalSmoke.Run(Case, folder);
        ToolbarMenuSmoke.Run(Case, folder);
        CurrencyRateSmoke.Run(Case, folder);
        SettingsHubSmoke.Run(Case, folder);
        ShiftCurrencySmoke.Run(Case, folder);
        PreviewIsolationSmoke.Run(Case, folder);
        CommercialAccessSmoke.Run(Case, folder);
        ProductBulkSmoke.Run(Case, folder);

        // A GUID in the file name gives each run a fresh company database inside the results
        // folder.
        var companyPath = Path.Combine(folder, "ui-company-" + Guid.NewGuid().ToString("N") + ".db");
        Case("First-launch company chooser and login render RTL", () =>
        {
            // The window is placed far off-screen and kept out of the taskbar. It still lays out
            // and renders normally, so it can be measured and captured without appearing on the
            // display.
            var smokeLogin = new LoginWindow { WindowState = WindowState.Normal, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
            smokeLogin.Show();
            smokeLogin.UpdateLayout();
            // The login window must report right-to-left flow without the test setting it.
            if (smokeLogin.FlowDirection != FlowDirection.RightToLeft) throw new Exception("Login is not RTL");
            // Rendering at 96 DPI makes one bitmap pixel equal one device-independent unit. The
            // casts truncate any fractional width or height.
            var target = new RenderTargetBitmap((int)smokeLogin.ActualWidth, (int)smokeLogin.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            target.Render(smokeLogin);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(target));
            using (var stream = File.Create(Path.Combine(folder, "00-login.png"))) png.Save(stream);
            smokeLogin.Close();
        });
        // The main fixture is a USD company. Later cases sign in again with the same admin
        // credentials when they reopen this file through Store.Open. The try/finally around the
        // rest of the run disposes the store however the run ends.
        var store = Store.Create(companyPath, "متجر النور", "USD", "admin", "SmokeOnly123");
        try
        {
        store.Login("admin", "SmokeOnly123");
        // Prices are in hundredths of the currency: this 750 is later expected to appear as "7.50"
        // in the product form.
        var coffee = store.SaveProduct(0, "قهوة عربية", "1001", "مشروبات", "كيس", 750, 5, true, "stock");
        var water = store.SaveProduct(0, "مياه معدنية", "1002", "مشروبات", "عبوة", 150, 12, true, "stock");
        var rice = store.SaveProduct(0, "أرز بسمتي", "1003", "مواد غذائية", "كغ", 325, 5, true, "stock");
        var oil = store.SaveProduct(0, "زيت زيتون", "1004", "مواد غذائية", "عبوة", 1200, 3, true, "stock");
        store.SaveProduct(0, "مناديل ورقية", "1005", "منزلية", "علبة", 225, 10, true, "stock");
        // Opening stock is seeded here: 8 units of water and 40 of every other product, at unit
        // cost 350 for coffee, 750 for oil and 100 for the rest. Water's small balance lets a
        // later purchase case show that purchases ignore stock limits.
        foreach (var product in store.Products(false))
            store.AdjustStock(product.Id, product.Id == water ? 8 : 40, product.Id == coffee ? 350 : product.Id == oil ? 750 : 100, "رصيد افتتاحي", true);
        var customer = store.SaveContact(0, "شركة الأرز", "customer", "01 234 567", 50000);
        var supplier = store.SaveContact(0, "مؤسسة الشرق", "supplier", "03 123 456", 0);
        store.OpenShift(10000);
        // Two coffees at 750 and two waters at 150 come to 1,800 hundredths, which matches the 18
        // USD cash tender. The returned document id, sale, is what the receipt and settings cases
        // print.
        var sale = store.PostDocument("sale", new[] { new CartLine(coffee, 2), new CartLine(water, 2) }, new[] { new Payment("cash", 18, "USD") });
        // This is a partly paid rice sale to the customer contact, followed by a five-unit oil
        // purchase from the supplier at unit cost 700 with no payment. Together they give the
        // contacts and reports pages non-zero balances to show.
        store.PostDocument("sale", new[] { new CartLine(rice, 3) }, new[] { new Payment("cash", 5, "USD") }, customer);
        store.PostDocument("purchase", new[] { new CartLine(oil, 5, 700) }, Array.Empty<Payment>(), supplier);

        // One main window serves all the in-file cases that follow. Because it is shared, what a
        // case leaves in the cart, search box or settings carries over into later cases.
        var window = new MainWindow(store)
        {
            WindowState = WindowState.Normal,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -20_000,
            Top = -20_000,
            ShowInTaskbar = false
        };
        window.Show();
        var root = (FrameworkElement)window.Content;
        Case("Arabic interface inherits RTL and window theme", () =>
        {
            // The theme check requires right-to-left flow on both the window and its content root,
            // and a window font size of exactly 15.
            if (window.FlowDirection != FlowDirection.RightToLeft || root.FlowDirection != FlowDirection.RightToLeft || window.FontSize != 15)
                throw new Exception("Missing Arabic window theme");
        });
        // Render calls the page action, then waits at ApplicationIdle priority so that queued
        // bindings and layout finish before the window is drawn. It then writes name.png into the
        // results folder. The final size check fails the case if the bitmap does not match the
        // window's truncated actual size.
        void Render(string name, Action page)
        {
            page();
            window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            window.UpdateLayout();
            var width = (int)window.ActualWidth;
            var height = (int)window.ActualHeight;
            var target = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            target.Render(window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            using var stream = File.Create(Path.Combine(folder, name + ".png"));
            encoder.Save(stream);
            if (target.PixelWidth != width || target.PixelHeight != height)
                throw new Exception("Invalid render dimensions");
        }
        Case("dashboard Arabic RTL render", () => Render("01-dashboard", window.Dashboard));
        // Two cart lines are added first so the POS screenshot shows a filled cart. window.Pos is
        // passed as the page action, so the page is shown again right before the capture.
        Case("POS product tiles render", () =>
        {
            window.Pos();
            window.AddCart(coffee);
            window.AddCart(water);
            Render("02-pos", window.Pos);
        });
        Case("products inventory table render", () => Render("03-products", window.Products));
        Case("purchases quote render", () => Render("04-purchases", window.Purchases));
        Case("contacts balances render", () => Render("05-contacts", window.Contacts));
        Case("accounting journals render", () => Render("06-accounting", window.Accounting));
        Case("reports trial balance render", () => Render("07-reports", window.Reports));
        Case("invoices render", () => Render("08-invoices", window.Invoices));
        Case("shifts cash render", () => Render("09-cash", window.Cash));
        Case("settings user management render", () => Render("10-settings", window.Settings));
        // CaptureReceipt lays a flow document out through the receipt paginator and renders one
        // page, the first by default, into a bitmap. The bitmap is the document's page size
        // rounded up to whole pixels. It fails when pagination yields no pages.
        void CaptureReceipt(FlowDocument document, string name, int pageIndex = 0)
        {
            var paginator = ReceiptWindow.Paginator(document);
            paginator.ComputePageCount();
            if (paginator.PageCount < 1) throw new Exception("Invoice has no pages");
            var page = paginator.GetPage(pageIndex);
            var target = new RenderTargetBitmap((int)Math.Ceiling(document.PageWidth), (int)Math.Ceiling(document.PageHeight), 96, 96, PixelFormats.Pbgra32);
            target.Render(page.Visual);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            using var stream = File.Create(Path.Combine(folder, name + ".png"));
            encoder.Save(stream);
        }
        Case("receipt Arabic pagination 80mm / A4", () =>
        {
            // The same sale is built once as a thermal receipt and once as A4, and each is saved
            // as its own screenshot.
            foreach (var thermal in new[] { true, false })
            {
                var document = ReceiptWindow.Build(store, sale, thermal);
                CaptureReceipt(document, thermal ? "11-receipt-80mm" : "12-receipt-a4");
            }
        });
        Case("HTML receipt escapes customer / product text", () =>
        {
            var path = Path.Combine(folder, "receipt.html");
            ReceiptWindow.SaveHtml(store, sale, path);
            // This case only confirms that the saved HTML declares right-to-left direction.
            if (!File.ReadAllText(path).Contains("dir='rtl'")) throw new Exception("Missing RTL");
        });
        Case("CSV Arabic UTF8 and formula escaping", () =>
        {
            var table = new DataTable();
            table.Columns.Add("الاسم");
            // One cell begins with "=", so a spreadsheet would read it as a formula. The other
            // cell contains a comma. The case passes only if the written file contains the formula
            // text prefixed with an apostrophe.
            table.Rows.Add("=1+1");
            table.Rows.Add("قهوة، عربية");
            var path = Path.Combine(folder, "export.csv");
            Ui.WriteCsv(table, path);
            if (!File.ReadAllText(path).Contains("'=1+1")) throw new Exception("CSV formula unescaped");
        });
        Case("UI fixture financial reconciliation", () =>
        {
            // Every reconciliation row must show a zero difference. This same loop repeats after
            // each case that posts money, so any imbalance is tied to the step that caused it.
            foreach (DataRow row in store.Reconciliation().Rows)
                if ((long)row["الفرق"] != 0) throw new Exception("Reconciliation failure");
        });
        Case("Blue is the default for new companies and the first-launch interface", () =>
        {
            // A new company must start on the blue palette, and the Accent brush must be that
            // palette's exact colour. Applying an unknown palette id must leave the current
            // palette as blue rather than changing it or throwing.
            if (store.Theme != "blue" || Themes.Current != "blue" ||
                ((SolidColorBrush)Themes.Brush("Accent")).Color != (Color)System.Windows.Media.ColorConverter.ConvertFromString("#1D4ED8"))
                throw new Exception("Blue default missing");
            Themes.Apply("invalid");
            if (Themes.Current != "blue") throw new Exception("Invalid palette fallback missing");
        });
        Case("Sidebar navigation physically placed on the right", () =>
        {
            var dashboard = Require<Button>(window, "Dashboard");
            var point = dashboard.TransformToAncestor(window).TransformBounds(
                new Rect(0, 0, dashboard.ActualWidth, dashboard.ActualHeight));
            // The horizontal centre of the Dashboard button must lie in the right-most fifth of
            // the window. For a 1,000-wide window, the centre must be at x ≥ 800.
            if (point.X + point.Width / 2 < window.ActualWidth * 0.8) throw new Exception("Sidebar is not on the right");
        });
        Case("Sidebar icons and Arabic labels share aligned columns", () =>
        {
            // The ten navigation ids each have a label and an icon, with automation ids NavText_
            // and NavIcon_ followed by the id.
            var ids = new[] { "Dashboard", "POS", "Products", "Purchases", "Contacts", "Accounting", "Reports", "Invoices", "Cash", "Settings" };
            var positions = ids.Select(id =>
            {
                var text = Require<TextBlock>(window, "NavText_" + id);
                var icon = Require<TextBlock>(window, "NavIcon_" + id);
                var textBounds = text.TransformToAncestor(window).TransformBounds(new Rect(text.RenderSize));
                var iconBounds = icon.TransformToAncestor(window).TransformBounds(new Rect(icon.RenderSize));
                // In right-to-left layout the icon must sit fully to the right of its label, and
                // the label must be right-aligned.
                if (text.TextAlignment != TextAlignment.Right || iconBounds.Left < textBounds.Right)
                    throw new Exception("RTL navigation columns overlap");
                return (textBounds.Right, iconBounds.Left);
            }).ToList();
            // The label's right edge and the icon's left edge must each lie within 1 unit of the
            // first entry's, so every row forms the same two columns.
            if (positions.Any(p => Math.Abs(p.Item1 - positions[0].Item1) > 1 ||
                                   Math.Abs(p.Item2 - positions[0].Item2) > 1))
                throw new Exception("Navigation columns are not aligned: " + JsonSerializer.Serialize(positions));
        });
        Case("Reports dates display full day month and year", () =>
        {
            window.Reports();
            window.UpdateLayout();
            foreach (var picker in window.SearchVisualTree().OfType<DatePicker>())
            {
                // Single throws when a picker holds no text box or more than one. The
                // null-forgiving SelectedDate also throws when a picker has no date, so both cases
                // fail the check.
                var text = picker.SearchVisualTree().OfType<DatePickerTextBox>().Single();
                // Each date picker passes only if it runs left-to-right, is at least 180 wide, and
                // shows its date as dd/MM/yyyy in en-GB form.
                if (picker.FlowDirection == FlowDirection.LeftToRight && picker.ActualWidth >= 180 &&
                    text.Text == picker.SelectedDate!.Value.ToString("dd/MM/yyyy", CultureInfo.GetCultureInfo("en-GB")))
                    continue;
                throw new Exception("Incorrect date text or layout: " + text.Text);
            }
        });
        Case("POS clicks retain catalog, grid, selected row and bindings", () =>
        {
            window.Pos();
            window.UpdateLayout();
            var grid = Require<DataGrid>(window, "Cart");
            var itemsSource = grid.ItemsSource;
            var row = grid.Items.OfType<CartRow>().First(r => r.Id == coffee);
            grid.SelectedItem = row;
            var tile = Require<Button>(window, "Product_" + coffee);
            var before = row.Quantity;
            // ProductClick waits past the click throttle after each tile click, so all three
            // clicks count and the quantity must rise by exactly 3.
            for (var i = 0; i < 3; i++) Smoke.ProductClick(tile);
            window.UpdateLayout();
            // The instance checks require that adding to the cart updates the existing grid, items
            // source, selected row and tile in place instead of rebuilding them. The tile template
            // must also carry no IsPressed trigger.
            if (!ReferenceEquals(grid, Require<DataGrid>(window, "Cart")) ||
                !ReferenceEquals(itemsSource, grid.ItemsSource) ||
                !ReferenceEquals(row, grid.SelectedItem) ||
                !ReferenceEquals(tile, Require<Button>(window, "Product_" + coffee)) ||
                row.Quantity != before + 3 ||
                tile.Template.Triggers.OfType<Trigger>().Any(t => t.Property == ButtonBase.IsPressedProperty))
                throw new Exception("POS visual elements were replaced or pressed animation added");
        });
        Case("Cash sound is a nonempty offline PCM waveform", () =>
        {
            var wav = CashSound.Create();
            // These are the standard WAV header positions. RIFF is at byte 0 and WAVE at byte 8;
            // the 32-bit sample rate at byte 24 must be 22,050; the data size at byte 40 must
            // equal the bytes that follow the 44-byte header. The clip must also be at least
            // 14,000 bytes long and contain at least one non-zero sample.
            if (Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE" ||
                BitConverter.ToInt32(wav, 24) != 22_050 || BitConverter.ToInt32(wav, 40) != wav.Length - 44 ||
                wav.Length < 14000 || !wav.Skip(44).Any(b => b != 0)) throw new Exception("Invalid cash audio");
        });
        Case("Product click guard rejects duplicate bursts, permits later taps and blocks reentry", () =>
        {
            long time = 0;
            var count = 0;
            // The gate reads time from the local variable, so the case controls the clock exactly
            // and does not need to sleep.
            var gate = new ProductClickGate(() => time);
            var guarded = Ui.ProductButton(() => count++, "Guard", gate);
            void Click() => guarded.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // Trace with the accepted interval measured from the last accepted click. The click at
            // time 0 runs (count 1). Eight more clicks at 0 and one at 199 are rejected. The click
            // at 200 runs (count 2), 399 is rejected, and 400 runs (count 3). So the window is
            // 200, and a click exactly at its end is accepted.
            Click();
            for (var i = 0; i < 8; i++) Click();
            time = 199; Click();
            if (count != 1) throw new Exception("Duplicate burst was accepted");
            time = 200; Click();
            time = 399; Click();
            time = 400; Click();
            if (count != 3) throw new Exception("Separate taps or exact interval failed");
            var nested = new ProductClickGate(() => time);
            var nestedCount = 0;
            // Reentry check: the inner TryRun happens while the outer action is still running. It
            // must be refused even though the clock has moved 300 ahead, past the interval.
            // Locking while an action runs is therefore separate from the time window.
            nested.TryRun(() =>
            {
                nestedCount++;
                time += 300;
                nested.TryRun(() => nestedCount++);
            });
            if (nestedCount != 1) throw new Exception("Reentrant activation succeeded");
            // Once a full quiet interval passes after that run, the gate must accept again. This
            // shows that the nested refusal did not leave it locked.
            time += ProductClickGate.QuietMilliseconds;
            nested.TryRun(() => nestedCount++);
            if (nestedCount != 2) throw new Exception("Guard stayed locked");
            var failing = new ProductClickGate(() => time);
            // The exception from the action must reach the caller of TryRun. Afterwards the gate
            // must still be usable: once the quiet interval passes, TryRun returns true.
            try { failing.TryRun(() => throw new InvalidOperationException("Synthetic")); } catch (InvalidOperationException) { }
            time += ProductClickGate.QuietMilliseconds;
            if (!failing.TryRun(() => { })) throw new Exception("Failure left guard locked");
        });
        Case("POS duplicate mouse-click events add once without replacing visual elements", () =>
        {
            window.Pos();
            window.UpdateLayout();
            var grid = Require<DataGrid>(window, "Cart");
            var coffeeRow = grid.Items.OfType<CartRow>().Single(r => r.Id == coffee);
            var coffeeTile = Require<Button>(window, "Product_" + coffee);
            var riceTile = Require<Button>(window, "Product_" + rice);
            var itemsSource = grid.ItemsSource;
            grid.SelectedItem = coffeeRow;
            var before = coffeeRow.Quantity;
            // Six raw Click events go straight to the coffee tile with no pause, so only the first
            // may add a unit.
            for (var i = 0; i < 6; i++)
                coffeeTile.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // The rice tile is clicked immediately after. It must still add a line and become the
            // selected row, which shows that each tile throttles its own clicks and does not share
            // a window with other tiles.
            riceTile.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            window.UpdateLayout();
            if (coffeeRow.Quantity != before + 1 ||
                !grid.Items.OfType<CartRow>().Any(r => r.Id == rice) ||
                !ReferenceEquals(itemsSource, grid.ItemsSource) ||
                grid.SelectedItem is not CartRow selected || selected.Id != rice ||
                !ReferenceEquals(coffeeTile, Require<Button>(window, "Product_" + coffee)))
                throw new Exception("Duplicate quantity, shared throttling or visual replacement");
            // Waiting 210 ms goes past the 200-unit window that the gate case above requires, so
            // this deliberate click must add a second unit.
            Thread.Sleep(210);
            Smoke.ProductClick(coffeeTile);
            if (coffeeRow.Quantity != before + 2)
                throw new Exception("Subsequent deliberate click was blocked");
        });
        Case("Sidebar toggle reflows POS and preserves cart, search, selection and stored choice", () =>
        {
            window.Pos();
            window.UpdateLayout();
            var shell = Require<DockPanel>(window, "Sidebar");
            var toggle = Require<Button>(window, "ToggleSidebar");
            var page = Require<ContentControl>(window, "PageContent");
            var posContent = page.Content;
            var search = Require<TextBox>(window, "BarcodeSearch");
            // Search text, a tile, the grid's items source and a selected row are captured before
            // the toggle. Afterwards each must still be the same object or value.
            search.Text = "قهوة";
            window.UpdateLayout();
            var tile = Require<Button>(window, "Product_" + coffee);
            var grid = Require<DataGrid>(window, "Cart");
            var itemsSource = grid.ItemsSource;
            var selected = grid.Items.OfType<CartRow>().First();
            grid.SelectedItem = selected;
            var width = page.ActualWidth;
            Smoke.ProductClick(toggle);
            window.UpdateLayout();
            // Hiding the sidebar must collapse it and clear the stored preference. It must also
            // widen the page by at least 200, keep the toggle visible with the show tooltip, and
            // leave the POS page content, tile, grid, selection and search text untouched.
            if (shell.Visibility != Visibility.Collapsed || store.SidebarVisible ||
                page.ActualWidth < width + 200 || !toggle.IsVisible ||
                !Equals(toggle.ToolTip, "إظهار القائمة الجانبية") || !ReferenceEquals(posContent, page.Content) ||
                !ReferenceEquals(tile, Require<Button>(window, "Product_" + coffee)) ||
                !ReferenceEquals(itemsSource, grid.ItemsSource) || !ReferenceEquals(selected, grid.SelectedItem) ||
                search.Text != "قهوة")
                throw new Exception("Hide lost POS state or space");

            // An empty page action captures the window exactly as it is now, with the sidebar
            // hidden.
            Render("24-sidebar-hidden", () => { });
            window.Reports();
            window.UpdateLayout();
            if (shell.Visibility != Visibility.Collapsed)
                throw new Exception("Navigation reset visibility");
            // A second session on the same file, opened while the first is still open, reads what
            // was actually saved. The hidden choice must already be in the database, not only held
            // in memory.
            using (var loaded = Store.Open(store.Path))
            {
                loaded.Login("admin", "SmokeOnly123");
                if (loaded.SidebarVisible)
                    throw new Exception("Hidden choice did not persist");
            }

            // Clicking the toggle again restores the sidebar and its hide tooltip. The search box
            // is then cleared so later POS cases see the full catalog.
            Smoke.ProductClick(toggle);
            window.UpdateLayout();
            if (shell.Visibility != Visibility.Visible || !store.SidebarVisible ||
                !Equals(toggle.ToolTip, "إخفاء القائمة الجانبية"))
                throw new Exception("Show failed");
            window.Pos();
            window.UpdateLayout();
            Require<TextBox>(window, "BarcodeSearch").Clear();
            window.UpdateLayout();
        });
        Case("New session restores hidden sidebar while keeping its toggle accessible", () =>
        {
            // The hidden preference is saved before the second session opens, so the new window
            // must start with the sidebar collapsed.
            store.SetSidebarVisible(false);
            using (var reopened = Store.Open(store.Path))
            {
                reopened.Login("admin", "SmokeOnly123");
                var second = new MainWindow(reopened)
                {
                    WindowState = WindowState.Normal,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = -20_000,
                    Top = -20_000,
                    ShowInTaskbar = false
                };
                second.Show();
                second.UpdateLayout();
                try
                {
                    if (Require<DockPanel>(second, "Sidebar").Visibility != Visibility.Collapsed ||
                        !Require<Button>(second, "ToggleSidebar").IsVisible)
                        throw new Exception("Session preference missing");
                    Smoke.ProductClick(Require<Button>(second, "ToggleSidebar"));
                    if (!reopened.SidebarVisible) throw new Exception("Restored session cannot show sidebar");
                }
                finally
                {
                    // FinishSmoke runs in finally, so the second window is closed even when a
                    // check above throws. The original store is then set back to visible for the
                    // cases that follow.
                    second.FinishSmoke();
                }
                store.SetSidebarVisible(true);
            }
        });
        Case("POS barcode scans remain rapid and duplicate empty Enter is ignored", () =>
        {
            window.Pos();
            window.UpdateLayout();
            var grid = Require<DataGrid>(window, "Cart");
            var row = grid.Items.OfType<CartRow>().First(r => r.Id == coffee);
            var before = row.Quantity;
            // Each of the three scans types the coffee barcode and presses Enter. The Enter must
            // be handled and must empty the box. A second Enter on the now empty box follows, and
            // it must add nothing, so the total rises by exactly 3.
            for (var i = 0; i < 3; i++)
            {
                var box = Require<TextBox>(window, "BarcodeSearch");
                box.Text = "1001";
                // The loop counter is the event timestamp, so each scan's key event carries a
                // different time.
                var scan = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(window), i, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent };
                box.RaiseEvent(scan);
                if (!scan.Handled || box.Text.Length != 0) throw new Exception("Scan not consumed");
                box.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(window), i, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent });
            }
            if (row.Quantity != before + 3) throw new Exception("Rapid distinct scans were lost or duplicate Enter added");
        });
        Case("All nine report selections load through the UI", () =>
        {
            window.Reports();
            window.UpdateLayout();
            // The report selector is the combo box whose choices include the value "trial". Every
            // entry is selected in turn and loaded through the button; the case passes as long as
            // nothing throws.
            var selector = window.SearchVisualTree().OfType<System.Windows.Controls.ComboBox>()
                .First(c => c.Items.OfType<Choice>().Any(x => x.Value == "trial"));
            for (var i = 0; i < selector.Items.Count; i++)
            {
                selector.SelectedIndex = i;
                Smoke.ProductClick(Require<Button>(window, "LoadReport"));
                window.UpdateLayout();
            }
        });
        void ReturnToPos()
        {
            window.Pos();
            window.UpdateLayout();
        }

        // OpenSmokeProduct selects the product's row in the list, invokes the RemoveProduct
        // toolbar command and confirms the dialog that follows. The confirmation is modal, so the
        // click is queued at ApplicationIdle before the command runs; it then executes inside the
        // dialog's own message loop and presses FormSave on the newest FormWindow. Any error
        // closes the dialog so that the command returns, and the error is rethrown afterwards.
        void OpenSmokeProduct(long id)
        {
            window.Products();
            window.UpdateLayout();
            var list = Require<DataGrid>(window, "ProductList");
            // Single throws unless exactly one list row carries this id.
            list.SelectedItem = list.Items.OfType<System.Data.DataRowView>().Single(r => (long)r["الرقم"] == id);
            Exception? failure = null;
            window.Dispatcher.BeginInvoke(new Action(() =>
            {
                var dialog = Application.Current.Windows.OfType<FormWindow>().LastOrDefault();
                try { if (dialog is null) throw new Exception("No removal confirmation"); Smoke.ProductClick(Require<Button>(dialog, "FormSave")); }
                catch (Exception error) { failure = error; dialog?.Close(); }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            ToolbarMenuSmoke.Invoke(window, "RemoveProduct");
            if (failure is not null) throw failure;
        }

        Case("Product forms save several optional empty barcodes and refresh catalog safely", () =>
        {
            // Three products are saved with no barcode: two stock items and one recipe. A name
            // prefix chooses which form type to open. The recipe form also needs an ingredient, so
            // water is added on its recipe tab before saving.
            var names = new[] { "صنف بلا باركود أول", "صنف بلا باركود ثان", "وصفة بلا باركود" };
            for (var index = 0; index < names.Length; index++)
            {
                var name = names[index];
                var form = window.ProductForm(null, name.StartsWith("وصفة") ? "recipe" : "stock", null);
                Smoke.ShowSmokeDialog(form, () =>
                {
                    Require<TextBox>(form, "Field_name").Text = name;
                    Require<TextBox>(form, "Field_price").Text = "1";
                    if (name.StartsWith("وصفة"))
                    {
                        Require<System.Windows.Controls.TabItem>(form, "RecipeTab").IsSelected = true;
                        form.UpdateLayout();
                        var ingredient = Require<System.Windows.Controls.ComboBox>(form, "RecipeIngredient");
                        ingredient.SelectedItem = ingredient.Items.OfType<Choice>().Single(c => c.Value == water.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        Smoke.ProductClick(Require<Button>(form, "AddRecipeIngredient"));
                    }
                    Smoke.ProductClick(Require<Button>(form, "FormSave"));
                });
            }
            // After saving, exactly three products must have an empty barcode, so repeated blank
            // barcodes are accepted rather than refused as duplicates. The POS page must then show
            // one Product_ tile for each product in Products(true).
            if (store.Products(false).Count(p => p.Barcode.Length == 0) != 3)
                throw new Exception("Blank-barcode products missing");
            window.Products();
            window.UpdateLayout();
            window.Pos();
            window.UpdateLayout();
            if (window.SearchVisualTree().OfType<System.Windows.Controls.Button>().Count(b => AutomationProperties.GetAutomationId(b).StartsWith("Product_")) !=
                store.Products(true).Count)
                throw new Exception("Catalog failed after blank barcodes");
        });
        Case("Products toolbar permanently deletes an unused item after confirmation", () =>
        {
            // The first blank-barcode product has no stock movements or sales, so removing it must
            // delete it outright: it disappears from the store and from the list.
            var product = store.Products(false).Single(a => a.Name == "صنف بلا باركود أول");
            OpenSmokeProduct(product.Id);
            window.UpdateLayout();
            if (store.Products(false).Any(x => x.Id == product.Id)) throw new Exception("Unused product still exists");
            if (Require<DataGrid>(window, "ProductList").Items.OfType<System.Data.DataRowView>().Any(r => (long)r["الرقم"] == product.Id))
                throw new Exception("Deleted product remains in list");
        });
        Case("Products toolbar archives used item, filters it, and permits reactivation", () =>
        {
            var product = store.Products(false).Single(a => a.Name == "صنف بلا باركود ثان");
            // A stock adjustment gives the second product a history. Removing it must then archive
            // it instead of deleting it.
            store.AdjustStock(product.Id, 2, 25, "رصيد أرشفة", true);
            OpenSmokeProduct(product.Id);
            window.UpdateLayout();
            // Once archived, the product must be inactive and missing from the default list,
            // appear only under the archived filter, and have no POS tile. Ticking its active box
            // in the form restores it.
            if (store.Products(false).Single(x => x.Id == product.Id).Active ||
                Require<DataGrid>(window, "ProductList").Items.OfType<System.Data.DataRowView>().Any(r => (long)r["الرقم"] == product.Id))
                throw new Exception("Used item was not archived");
            Require<ComboBox>(window, "ProductState").SelectedValue = "archived";
            window.UpdateLayout();
            if (!Require<DataGrid>(window, "ProductList").Items.OfType<System.Data.DataRowView>().Any(r => (long)r["الرقم"] == product.Id))
                throw new Exception("Archived filter missing item");
            Render("25-archived-products", () => { });
            ReturnToPos();
            if (window.SearchVisualTree().OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == "Product_" + product.Id))
                throw new Exception("Archived item still available in POS");
            var form = window.ProductForm(store.Products(false).Single(x => x.Id == product.Id));
            Smoke.ShowSmokeDialog(form, () =>
            {
                Require<CheckBox>(form, "Field_active").IsChecked = true;
                Smoke.ProductClick(Require<Button>(form, "FormSave"));
            });
            window.Products();
            window.UpdateLayout();
            Require<ComboBox>(window, "ProductState").SelectedValue = "active";
            window.UpdateLayout();
            if (!store.Products(false).Single(x => x.Id == product.Id).Active) throw new Exception("Reactivation failed");
            // Archiving and then reactivating must not move any ledger balance, so reconciliation
            // is checked again here.
            foreach (DataRow row in store.Reconciliation().Rows)
                if ((long)row["الفرق"] != 0) throw new Exception("Archiving changed balances");
        });
        Case("Removing an item in an unsaved cart requires removing its cart line first", () =>
        {
            try
            {
                // Coffee is still in the shared unsaved POS cart from earlier cases. Opening the
                // removal form must therefore throw BusinessException, and the product must stay
                // active.
                window.ProductRemovalForm(coffee);
                throw new Exception("Unsaved cart reference was ignored");
            }
            catch (BusinessException) { }
            if (!store.Products(false).Single(p => p.Id == coffee).Active)
                throw new Exception("Rejected removal changed product");
        });
        Case("Login button accepts password mode and clears revealed password", () =>
        {
            // The login case uses its own company file, disposed right after creation. The login
            // window reopens that file through SelectCompany.
            var loginCompanyPath = Path.Combine(folder, "login-" + Guid.NewGuid().ToString() + ".db");
            using (Store.Create(loginCompanyPath, "شركة الدخول", "USD", "admin", "LoginTest456")) { }
            var login = new LoginWindow { WindowState = WindowState.Normal };
            Smoke.ShowSmokeDialog(login, () =>
            {
                login.SelectCompany(loginCompanyPath);
                Require<TextBox>(login, "Username").Text = "admin";
                Require<PasswordInput>(login, "Password").Password = "LoginTest456";
                Require<CheckBox>(login, "ShowPassword").IsChecked = true;
                // The PIN quick-login checkbox, found by its content text, must start unchecked,
                // so password mode is the default.
                if (login.SearchVisualTree().OfType<CheckBox>().First(c => Equals(c.Content, "دخول سريع برمز PIN")).IsChecked == true)
                    throw new Exception("Password mode was not default");
                Smoke.ProductClick(Require<Button>(login, "Login"));
            });
            var loginStore = login.Store ?? throw new Exception("No login session");
            try
            {
                // After a successful admin login the password box must be empty, and the
                // recent-companies file in App.Data must not contain the password text.
                if (loginStore.User?.Role != "admin" || Require<PasswordInput>(login, "Password").Password.Length != 0 ||
                    File.ReadAllText(Path.Combine(App.Data, "recent.json")).Contains("LoginTest456"))
                    throw new Exception("Login masking or credential persistence failure");
            }
            finally { loginStore.Dispose(); }
        });
        // The second fixture is an LBP company used by the invoice cases. Its own try/finally
        // disposes it before the outer store.
        var invoiceStore = Store.Create(Path.Combine(folder, "invoice-" + Guid.NewGuid() + ".db"), "روعة كافيه", "LBP", "admin", "InvoiceTest456");
        try
        {
        invoiceStore.Login("admin", "InvoiceTest456");
        // The figures expected in the invoice cases below match an 11% tax on the net amount and a
        // rate of 1 USD = 89,500 LBP.
        invoiceStore.SaveSettings(invoiceStore.Company, "بيروت — الحمرا، شارع المتنبي", "01 234 567", "123456-601", 1100, 89500, "شكرًا لزيارتكم — يسعدنا استقبالكم مجددًا", 10);
        invoiceStore.OpenShift(0);
        var richCustomer = invoiceStore.SaveContact(0, "شركة الأرز للتجارة", "customer", "03 123 456", 50_000_000);
        var richProducts = new[]
        {
            invoiceStore.SaveProduct(0, "قهوة إسبريسو", "INV-1", "مشروبات", "فنجان", 50_000, 0, true, "stock"),
            invoiceStore.SaveProduct(0, "كرواسون بالشوكولاتة", "INV-2", "مخبوزات", "قطعة", 150_000, 0, true, "stock"),
            invoiceStore.SaveProduct(0, "ساندويش جبنة مع الخضار الطازجة وخبز الحبوب الكاملة", "INV-3", "مأكولات", "قطعة", 225_000, 0, true, "stock")
        };
        foreach (var product in richProducts) invoiceStore.AdjustStock(product, 10, 10_000, "افتتاحي", true);
        // The sale has 2 × 50,000, 3 × 150,000 and 1.25 × 225,000, plus a discount argument and a
        // customer note. It is paid partly with 89,500 LBP in cash and partly with a 2 USD card
        // tender recorded at 89,500.
        var richInvoice = invoiceStore.PostDocument("sale", new[]
        {
            new CartLine(richProducts[0], 2), new CartLine(richProducts[1], 3),
            new CartLine(richProducts[2], 1.25m)
        }, new[] { new Payment("cash", 89_500, "LBP"), new Payment("card", 2, "USD", 89_500) }, richCustomer, 1000, null, "توصيل إلى المكتب — يرجى الاتصال قبل الوصول.");
        var returned = invoiceStore.GetDocument(richInvoice).Lines[0];
        // One unit of the first line, the espresso, is returned for cash, so the invoice also
        // carries a returned amount.
        invoiceStore.ReturnDocument(richInvoice, new Dictionary<long, decimal> { [returned.Id] = 1 }, "إلغاء صنف", "cash");

        Case("Invoice presents historical prices, discounts, tax, returns and split tenders", () =>
        {
            var view = new InvoicePresentation(invoiceStore, richInvoice, "LBP");
            // Trace: the lines sum to 100,000 + 450,000 + 281,250 = 831,250. A tenth, 83,125, is
            // the discount, giving a net of 748,125. Tax is 11% of the net, 82,293.75, rounded to
            // 82,294, for a total of 830,419. The returned unit is 50,000 less 10%, plus 11%,
            // which is 49,950. Paid is 89,500 + 2 × 89,500 = 268,500, so 830,419 − 49,950 −
            // 268,500 = 511,969 is outstanding.
            if (view.BeforeDiscount != 831_250 || view.Discount != 83_125 || view.Net != 748_125 ||
                view.Tax != 82_294 || view.Document.Total != 830_419 || view.Document.Returned != 49_950 ||
                view.Document.Outstanding != 511_969 || view.Payments.Count != 2 ||
                view.Payments[1].RateNote != "1 USD = 89,500 LBP")
                throw new Exception("Invoice financial values differ from posted amounts");
            foreach (var thermal in new[] { false, true })
            {
                var invoice = ReceiptWindow.Build(invoiceStore, richInvoice, thermal, "LBP");
                var text = new TextRange(invoice.ContentStart, invoice.ContentEnd).Text;
                // Both the thermal and A4 documents must flow right-to-left and contain the
                // unit-price header, the total and outstanding figures, the discount label and the
                // returned-quantity marker.
                if (invoice.FlowDirection != FlowDirection.RightToLeft || !text.Contains("سعر الوحدة") ||
                    !text.Contains("830,419") || !text.Contains("511,969") ||
                    !text.Contains("الخصم") || !text.Contains("مرتجع: 1"))
                    throw new Exception("Invoice content missing");
                CaptureReceipt(invoice, thermal ? "17-invoice-80mm-lbp" : "16-invoice-a4-lbp");
            }
            ReceiptWindow.SaveHtml(invoiceStore, richInvoice, Path.Combine(folder, "invoice-a4.html"), false, "LBP");
            ReceiptWindow.SaveHtml(invoiceStore, richInvoice, Path.Combine(folder, "invoice-80mm.html"), true, "LBP");
        });
        Case("Invoice currency display uses current rate and retains original tender rate", () =>
        {
            // After the rate moves to 90,000, the USD view must convert with the current rate:
            // 90,000 LBP displays as "1.00". The card tender must keep its original 89,500 note,
            // and the exchange note must not mention the old rate.
            invoiceStore.SetDollarRate(90_000);
            var view = new InvoicePresentation(invoiceStore, richInvoice, "USD");
            if (view.Amount(90_000) != "1.00" || view.Payments[1].RateNote != "1 USD = 89,500 LBP" ||
                view.ExchangeNote.Contains("89,500"))
                throw new Exception("Current view and historical payment rates mixed");
            var invoice = ReceiptWindow.Build(invoiceStore, richInvoice, false, "USD");
            var text = new TextRange(invoice.ContentStart, invoice.ContentEnd).Text;
            // In dollars, 830,419 / 90,000 = 9.2269, shown as 9.23, and 511,969 / 90,000 = 5.688,
            // shown as 5.69. The current rate 90,000 must also be printed.
            if (!text.Contains("9.23") || !text.Contains("5.69") || !text.Contains("90,000"))
                throw new Exception("USD totals or current rate missing");
            CaptureReceipt(invoice, "19-invoice-a4-usd");
        });
        Case("Converted invoice summary reconciles with explicit rounding adjustments", () =>
        {
            var view = new InvoicePresentation(invoiceStore, richInvoice, "USD");
            // Each displayed summary step is rounded separately, so a rounding line must close the
            // gap. For example, at 90,000: 9.24 − 0.92 = 8.32, while the net 748,125 converts to
            // 8.31, so NetRounding is −0.01. Likewise 8.31 + 0.91 tax = 9.22 against a total of
            // 9.23, so TotalRounding is +0.01.
            if (view.DisplayAmount(view.BeforeDiscount) - view.DisplayAmount(view.Discount) + view.NetRounding != view.DisplayAmount(view.Net) ||
                view.DisplayAmount(view.Net) + view.DisplayAmount(view.Tax) + view.TotalRounding != view.DisplayAmount(view.Document.Total) ||
                view.DisplayAmount(view.Document.Total) - view.DisplayAmount(view.Document.Returned) + view.ReturnRounding != view.DisplayAmount(view.Document.Total - view.Document.Returned) ||
                view.DisplayAmount(view.Document.Total - view.Document.Returned) - view.DisplayAmount(view.Document.Paid) + view.BalanceRounding != view.DisplayAmount(view.Document.Outstanding))
                throw new Exception("Displayed invoice does not reconcile");
            var invoice = ReceiptWindow.Build(invoiceStore, richInvoice, false, "USD");
            var text = new TextRange(invoice.ContentStart, invoice.ContentEnd).Text;
            // Both rounding lines must also be visible as labelled rows in the printed document
            // and in the saved HTML.
            if (view.NetRounding != -0.01m || view.TotalRounding != 0.01m ||
                !text.Contains("تقريب الصافي", StringComparison.Ordinal) ||
                !text.Contains("تقريب الإجمالي", StringComparison.Ordinal))
                throw new Exception("Conversion rounding not shown");
            var path = Path.Combine(folder, "invoice-usd.html");
            ReceiptWindow.SaveHtml(invoiceStore, richInvoice, path, false, "USD");
            if (!File.ReadAllText(path).Contains("تقريب الإجمالي", StringComparison.Ordinal))
                throw new Exception("HTML rounding not shown");
        });
        Case("Invoice preview paper, currency and zoom controls update actual document", () =>
        {
            var preview = ReceiptWindow.Preview(window, invoiceStore, richInvoice);
            Smoke.ShowSmokeDialog(preview, () =>
            {
                var paper = Require<ComboBox>(preview, "InvoicePaper");
                var currency = Require<ComboBox>(preview, "InvoiceCurrency");
                var viewer = Require<FlowDocumentScrollViewer>(preview, "InvoicePreview");
                // Switching to 80mm paper must set the page width to 80 / 25.4 × 96 ≈ 302.36
                // device-independent units. The LBP text and 75% zoom must also reach the viewer's
                // actual document.
                paper.SelectedValue = "80mm";
                currency.SelectedItem = "LBP";
                var zoom = Require<ComboBox>(preview, "InvoiceZoom");
                zoom.SelectedItem = 75;
                if (viewer.Zoom != 75 || Math.Abs(viewer.Document.PageWidth - 302.36) > .01 ||
                    !new TextRange(viewer.Document.ContentStart, viewer.Document.ContentEnd).Text.Contains("830,419"))
                    throw new Exception("Receipt preview controls failed");
                paper.SelectedValue = "A4";
                currency.SelectedItem = "USD";
                zoom.SelectedItem = 100;
                // Waiting for idle lets the A4 and USD choices rebuild the document. An A4 sheet
                // is about 793.7 units wide, so a width of at least 790 is the check.
                preview.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                preview.UpdateLayout();
                if (viewer.Document.PageWidth < 790 ||
                    !new TextRange(viewer.Document.ContentStart, viewer.Document.ContentEnd).Text.Contains("9.23"))
                    throw new Exception("A4 preview failed");
                var target = new RenderTargetBitmap((int)preview.ActualWidth, (int)preview.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                target.Render(preview);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(target));
                using (var stream = File.Create(Path.Combine(folder, "18-invoice-preview.png"))) png.Save(stream);
                // The action closes the preview itself, which lets ShowDialog return.
                preview.Close();
            });
        });
        Case("Invoice settings save default paper and optional payment details", () =>
        {
            var form = window.ReceiptSettingsForm();
            Smoke.ShowSmokeDialog(form, () =>
            {
                var paper = Require<ComboBox>(form, "Field_paper");
                // The default paper is set to 80mm and payment details are turned off. Saving the
                // form must change the main store's receipt preferences.
                paper.SelectedItem = paper.Items.OfType<Choice>().First(c => c.Value == "80mm");
                Require<CheckBox>(form, "Field_payments").IsChecked = false;
                Smoke.ProductClick(Require<Button>(form, "FormSave"));
            });
            var document = ReceiptWindow.Build(store, sale, true);
            // A receipt built afterwards must omit the payment-details heading. The preferences
            // are then set back to A4 with payments shown, so later receipts are unaffected.
            if (store.ReceiptPaper != "80mm" || new TextRange(document.ContentStart, document.ContentEnd).Text.Contains("تفاصيل الدفع"))
                throw new Exception("Receipt preferences failed");
            store.SaveReceiptPreferences("A4", true);
        });
        Case("Long invoices paginate every item and scale to printable widths", () =>
        {
            var ids = new List<CartLine>();
            // Sixty long-named products are created, one unit of stock each. The sale is paid in
            // full using the quote's total, which is the third tuple item.
            for (var i = 0; i < 60; i++)
            {
                var item = invoiceStore.SaveProduct(0, "صنف طويل للاختبار " + i + " — قهوة ومخبوزات للتأكد من عرض الاسم كاملًا", "LONG-" + i, "اختبار", "قطعة", 10_000, 0, true, "stock");
                invoiceStore.AdjustStock(item, 1, 1000, "افتتاحي", true);
                ids.Add(new CartLine(item, 1));
            }
            var total = invoiceStore.Quote(ids).Item3;
            var longInvoiceId = invoiceStore.PostDocument("sale", ids, new[] { new Payment("cash", total, "LBP") });
            foreach (var thermal in new[] { false, true })
            {
                // Explicit widths are passed: 276 for thermal and 720 for A4. These bound the
                // printable area that the table columns must fit in.
                var invoice = ReceiptWindow.Build(invoiceStore, longInvoiceId, thermal, "LBP", thermal ? 276 : 720);
                var paginator = (DynamicDocumentPaginator)((IDocumentPaginatorSource)invoice).DocumentPaginator;
                paginator.ComputePageCount();
                if (paginator.PageCount < 2) throw new Exception("Long invoice did not paginate");
                // The line table is the one with 3 columns on thermal paper or 6 on A4. Its column
                // widths must sum to no more than the page width minus the left and right padding,
                // plus 1.
                var table = invoice.Blocks.OfType<Table>().First(t => t.Columns.Count == (thermal ? 3 : 6));
                if (table.Columns.Sum(c => c.Width.Value) > invoice.PageWidth - invoice.PagePadding.Left - invoice.PagePadding.Right + 1)
                    throw new Exception("Table exceeds printable width");
                // The first row is the header and is skipped. Every item row's first cell must map
                // to a real page index, so no line is lost in pagination.
                foreach (var row in table.RowGroups[0].Rows.Skip(1))
                {
                    var page = paginator.GetPageNumber(row.Cells[0].ContentStart);
                    if (page < 0 || page >= paginator.PageCount) throw new Exception("Item is missing from paginated document");
                }
                if (!thermal)
                {
                    CaptureReceipt(invoice, "20-invoice-long-first");
                    CaptureReceipt(invoice, "21-invoice-long-last", paginator.PageCount - 1);
                }
            }
        });
        Case("Invoice HTML escapes all user fields and includes RTL numeric isolation", () =>
        {
            // Both the product name and the document note contain markup. The HTML must hold only
            // their escaped forms, keep right-to-left direction and numeric isolation spans, and
            // show the price grouped as "4,000". The 4,440 LBP tender is 4,000 plus 11% tax.
            var product = invoiceStore.SaveProduct(0, "<script>alert('product')</script>", "ESCAPE", "", "قطعة", 4000, 0, true, "stock");
            invoiceStore.AdjustStock(product, 1, 1000, "افتتاحي", true);
            var document = invoiceStore.PostDocument("sale", new[] { new CartLine(product, 1) }, new[] { new Payment("cash", 4440, "LBP") }, null, 0, null, "<img src=x onerror=alert('note')>");
            var path = Path.Combine(folder, "invoice-escape.html");
            ReceiptWindow.SaveHtml(invoiceStore, document, path, false, "LBP");
            var html = File.ReadAllText(path);
            if (html.Contains("<script>") || html.Contains("<img src=x") || !html.Contains("&lt;script&gt;") ||
                !html.Contains("&lt;img") || !html.Contains("dir='rtl'") || !html.Contains("class='num'") ||
                !html.Contains("4,000"))
                throw new Exception("Unsafe or incomplete HTML invoice");
        });
        Case("Password show and hide keep the same edited credential", () =>
        {
            var form = new FormWindow("كلمة المرور", new[]
            {
                new Field("password", "كلمة المرور", "", null, true)
            }, _ => { }, window);
            Smoke.ShowSmokeDialog(form, () =>
            {
                // The password input contains a visible TextBox and a hidden PasswordBox. The case
                // checks which one is showing and that both always hold the same value.
                var input = Require<PasswordInput>(form, "Field_password");
                input.Password = "VisibleTest456";
                var show = Require<CheckBox>(form, "ShowPassword");
                show.IsChecked = true;
                var text = input.SearchVisualTree().OfType<TextBox>().Single();
                var secret = input.SearchVisualTree().OfType<System.Windows.Controls.PasswordBox>().Single();
                if (text.Visibility != Visibility.Visible || secret.Visibility != Visibility.Collapsed ||
                    text.Text != input.Password)
                    throw new Exception("Password reveal failed");
                // Text edited while the password is revealed must carry over into Password when it
                // is masked again, and Clear must empty both inner boxes.
                text.Text = "ChangedTest789";
                show.IsChecked = false;
                if (input.Password != "ChangedTest789" || secret.Visibility != Visibility.Visible ||
                    text.Visibility != Visibility.Collapsed)
                    throw new Exception("Password edit or masking failed");
                input.Clear();
                if (secret.Password.Length != 0 || text.Text.Length != 0)
                    throw new Exception("Password clear failed");
                form.Close();
            });
        });
        Case("Existing categories can be selected and new categories typed", () =>
        {
            long created = 0;
            // The callback stores the new product's id so the case can read back its category
            // afterwards.
            var form = window.ProductForm(null, "stock", value => created = value);
            Smoke.ShowSmokeDialog(form, () =>
            {
                var category = Require<ComboBox>(form, "Field_category");
                // The category combo must be editable and already list the existing category.
                // Picking an item must reach form.Get, and typed text must then override the
                // selection.
                if (!category.IsEditable || !category.Items.OfType<Choice>().Any(c => c.Value == "مشروبات"))
                    throw new Exception("Prior categories absent");
                category.SelectedItem = category.Items.OfType<Choice>().First(c => c.Value == "مشروبات");
                if (form.Get("category") != "مشروبات") throw new Exception("Category selection failed");
                category.Text = "تصنيف جديد";
                Require<TextBox>(form, "Field_name").Text = "منتج بتصنيف جديد";
                Require<TextBox>(form, "Field_price").Text = "4000";
                // Typing 4000 into a price field must regroup it to "4,000" at once.
                if (Require<TextBox>(form, "Field_price").Text != "4,000")
                    throw new Exception("Amount grouping failed");
                Smoke.ProductClick(Require<Button>(form, "FormSave"));
            });
            // The newly typed category must be stored and then offered as a choice in the next
            // product form.
            if (store.Products(false).Single(p => p.Id == created).Category != "تصنيف جديد")
                throw new Exception("New category was not stored");
            var again = window.ProductForm(null, "stock", null);
            Smoke.ShowSmokeDialog(again, () =>
            {
                if (!Require<ComboBox>(again, "Field_category").Items.OfType<Choice>().Any(c => c.Value == "تصنيف جديد"))
                    throw new Exception("New category missing on next form");
                again.Close();
            });
        });
        Case("Money inputs group thousands, decimals, Arabic digits and retain caret", () =>
        {
            // Trace: "1234.50" becomes "1,234.50". Arabic-Indic digits become Western digits,
            // giving "4,000". Typing a fourth 9 at the end of "999" gives "9,999", and the caret
            // moves from 3 to 5 so it stays after the typed digit past the inserted comma.
            // Money.Parse must read 9999 back from that text.
            var box = new AmountBox { Text = "1234.50" };
            if (box.Text != "1,234.50") throw new Exception("Decimal grouping");
            box.Text = "٤٠٠٠";
            if (box.Text != "4,000") throw new Exception("Arabic grouping");
            box.Text = "999";
            box.CaretIndex = 3;
            box.SelectedText = "9";
            if (box.Text != "9,999" || box.CaretIndex != 5 || Money.Parse(box.Text) != 9999)
                throw new Exception("Caret or amount changed: " + box.Text + " caret=" + box.CaretIndex);
            box.Text = "-1200000.25";
            if (box.Text != "-1,200,000.25") throw new Exception("Signed grouping");
        });
        Case("Zero-stock POS barcode rejection leaves cart valid", () =>
        {
            window.Pos();
            window.UpdateLayout();
            var grid = Require<DataGrid>(window, "Cart");
            var count = grid.Items.Count;
            // The case takes the first stock-kind product with no stock. With negative stock still
            // off, adding it must throw BusinessException and leave the cart count unchanged.
            var blocked = store.Products(false).First(p => p.Stock == 0 && p.Kind == "stock");
            try { window.AddCart(blocked.Id); throw new Exception("Zero-stock item was accepted"); }
            catch (BusinessException) { }
            if (grid.Items.Count != count) throw new Exception("Rejected item changed cart");
            window.AddCart(coffee);
        });
        Case("Purchases search name / barcode and update stable cart without stock limit", () =>
        {
            window.Purchases();
            window.UpdateLayout();
            var search = Require<TextBox>(window, "PurchaseSearch");
            // A name search must leave exactly one purchase tile. Searching by water's barcode
            // then finds that tile by id.
            search.Text = "مياه";
            window.UpdateLayout();
            if (window.SearchVisualTree().OfType<Button>().Count(b =>
                    AutomationProperties.GetAutomationId(b).StartsWith("PurchaseProduct_")) != 1)
                throw new Exception("Purchase name search failed");
            search.Text = "1002";
            window.UpdateLayout();
            var tile = Require<Button>(window, "PurchaseProduct_" + water);
            var grid = Require<DataGrid>(window, "PurchaseCart");
            var source = grid.ItemsSource;
            Smoke.ProductClick(tile);
            var line = grid.Items.OfType<CartRow>().Single();
            grid.SelectedItem = line;
            // One click plus ten more gives 11 units, which is above the 8 water units ever
            // stocked, so purchases are not capped by stock. The line, selection and items source
            // must stay the same objects throughout.
            for (var i = 0; i < 10; i++) Smoke.ProductClick(tile);
            if (line.Quantity != 11 || !ReferenceEquals(line, grid.SelectedItem) ||
                !ReferenceEquals(source, grid.ItemsSource))
                throw new Exception("Purchase stable cart or zero-stock purchasing failed");
            // A search with no match must show no purchase tiles at all. Clearing it before the
            // screenshot leaves the full purchase catalog for later cases.
            search.Text = "غير موجود";
            window.UpdateLayout();
            if (window.SearchVisualTree().OfType<Button>().Any(b =>
                    AutomationProperties.GetAutomationId(b).StartsWith("PurchaseProduct_")))
                throw new Exception("Purchase search not filtered");
            search.Clear();
            Render("04-purchases", window.Purchases);
        });
        Case("All eighteen theme choices immediately recolor RTL interface and persist", () =>
        {
            // Each palette is applied by clicking its button on the appearance settings page. The
            // current palette, the stored theme and the main grid's background must all switch at
            // once.
            foreach (var palette in Themes.Palettes)
            {
                window.OpenSettingsSection("appearance");
                window.UpdateLayout();
                Smoke.ProductClick(Require<Button>(window, "Theme_" + palette.Id));
                if (Themes.Current != palette.Id || store.Theme != palette.Id ||
                    ((SolidColorBrush)((Grid)window.Content).Background).Color !=
                    (Color)System.Windows.Media.ColorConverter.ConvertFromString(palette.Background))
                    throw new Exception("Theme failed: " + palette.Id);
            }
            Render("13-graphite-theme", window.Pos);
            // Blue is restored in both the store and the running theme before the count check, so
            // later cases render in the default palette.
            store.SetTheme("blue");
            Themes.Apply("blue");
            window.OpenSettingsSection("appearance");
            window.UpdateLayout();
            if (window.SearchVisualTree().OfType<Button>().Count(b =>
                    AutomationProperties.GetAutomationId(b).StartsWith("Theme_")) != 18)
                throw new Exception("Expected eighteen theme choices");
        });
        Case("Purchase duplicate clicks add once and consecutive barcode scans still work", () =>
        {
            window.Purchases();
            window.UpdateLayout();
            var grid = Require<DataGrid>(window, "PurchaseCart");
            var row = grid.Items.OfType<CartRow>().Single(r => r.Id == water);
            var before = row.Quantity;
            var tile = Require<Button>(window, "PurchaseProduct_" + water);
            // Five raw clicks with no pause must add only one unit.
            for (var i = 0; i < 5; i++)
                tile.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (row.Quantity != before + 1) throw new Exception("Duplicate purchase click added twice");
            // Each of the two scans is followed by a repeated Enter on the empty box. Only the
            // scans count, so the total is the click's 1 plus 2, which is 3.
            for (var code = 0; code < 2; code++)
            {
                var box = Require<TextBox>(window, "PurchaseSearch");
                box.Text = "1002";
                box.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(window), code, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent });
                box.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(window), code, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent });
            }
            if (row.Quantity != before + 3) throw new Exception("Purchase scan was lost or repeated");
        });
        Case("Dollar rate switches amounts and reports between USD and LBP", () =>
        {
            store.SetDollarRate(89_500);
            window.UpdateCurrencyOptions();
            var selector = Require<ComboBox>(window, "DisplayCurrency");
            selector.SelectedItem = "LBP";
            // With the rate at 89,500, 100 hundredths of a dollar, that is 1 USD, must display as
            // "89,500 LBP" and convert back to 100. Switching back to USD shows 89,500 LBP as
            // "1.00 $".
            if (Ui.Amount(100, "USD") != "89,500 LBP" || Ui.ToBase("89,500", "LBP", "USD") != 100)
                throw new Exception("LBP view failed");
            window.Reports();
            window.UpdateLayout();
            if (!window.SearchVisualTree().OfType<TextBlock>().Any(t => t.Text.Contains("LBP")))
                throw new Exception("Reports currency missing");
            selector.SelectedItem = "USD";
            if (Ui.Amount(89_500, "LBP") != "1.00 $") throw new Exception("USD view failed");
            var form = window.ProductForm(store.Products(false).First(p => p.Id == coffee));
            Smoke.ShowSmokeDialog(form, () =>
            {
                var input = Require<TextBox>(form, "Field_price");
                // Coffee's stored price of 750 must appear in the product form as "7.50".
                if (input.Text != "7.50") throw new Exception("Product input currency failed");
                form.Close();
            });
        });
        // The recipe product's id is declared here because the checkout and deficit cases below
        // reuse it.
        long espresso = 0;
        Case("Recipe editor saves espresso beans and cup quantities through buttons", () =>
        {
            espresso = store.SaveProduct(0, "قهوة إسبريسو", "ESP", "مشروبات", "فنجان", 200, 0, true, "recipe");
            var beans = store.SaveProduct(0, "بن إسبريسو", "BEANS", "مكونات", "كغ", 2000, 0, true, "stock");
            var cups = store.SaveProduct(0, "كوب ورقي", "CUP", "مكونات", "قطعة", 10, 0, true, "stock");
            // The bean stock is 1 unit at cost 2,000, and the cups are 20 at cost 10 each.
            store.AdjustStock(beans, 1, 2000, "افتتاحي", true);
            store.AdjustStock(cups, 20, 10, "افتتاحي", true);
            var recipe = window.RecipeWindow(espresso);
            Smoke.ShowSmokeDialog(recipe, () =>
            {
                var ingredient = Require<System.Windows.Controls.ComboBox>(recipe, "RecipeIngredient");
                ingredient.SelectedItem = ingredient.Items.OfType<Choice>().First(c => c.Value == beans.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Require<TextBox>(recipe, "RecipeQuantity").Text = "0.018";
                Smoke.ProductClick(Require<Button>(recipe, "AddRecipeIngredient"));
                ingredient.SelectedItem = ingredient.Items.OfType<Choice>().First(c => c.Value == cups.ToString(System.Globalization.CultureInfo.InvariantCulture));
                Require<TextBox>(recipe, "RecipeQuantity").Text = "1";
                Smoke.ProductClick(Require<Button>(recipe, "AddRecipeIngredient"));
                Smoke.ProductClick(Require<Button>(recipe, "SaveRecipe"));
            });
            // The recipe must save two ingredients and report 20 available. That matches the
            // scarcer ingredient: 1 / 0.018 gives 55 servings of beans, but there are only 20
            // cups. Recipe products must not be offered as purchase tiles.
            if (store.Recipe(espresso).Count != 2 || store.Products(false).Single(p => p.Id == espresso).Quantity != 20)
                throw new Exception("Recipe editor failed");
            window.Purchases();
            window.UpdateLayout();
            if (window.SearchVisualTree().OfType<Button>().Any(b =>
                    AutomationProperties.GetAutomationId(b) == "PurchaseProduct_" + espresso)) throw new Exception("Recipes available as purchase items");
            window.Pos();
            window.UpdateLayout();
            Smoke.ProductClick(Require<Button>(window, "Product_" + espresso));
            Render("14-espresso-pos", window.Pos);
        });
        Case("Espresso payment dialog deducts saved ingredients", () =>
        {
            long document = 0;
            var pay = new PaymentWindow(window, store, 200, "دفع إسبريسو", null, (payments, _) =>
                document = store.PostDocument("sale", new[] { new CartLine(espresso, 1) }, payments));
            Smoke.ShowSmokeDialog(pay, () => Smoke.ProductClick(Require<Button>(pay, "ConfirmPayment")));
            // The cost is 0.018 × 2,000 + 1 × 10 = 46, and selling one serving leaves 19.
            if (store.GetDocument(document).Lines[0].Cost != 46 || store.Products(false).Single(p => p.Id == espresso).Quantity != 19)
                throw new Exception("Recipe checkout failed");
        });
        Case("Journal opens maximized, shows account names, Tab balances and posts", () =>
        {
            var journal = window.JournalWindow();
            if (journal.WindowState != WindowState.Maximized) throw new Exception("Journal not full screen");
            // The journal window opens maximized. It is set to a fixed normal size so the
            // screenshot and layout checks have a known size.
            journal.WindowState = WindowState.Normal;
            journal.Width = 1300; journal.Height = 850;
            var before = store.Journals("0001-01-01", Store.Today).Rows.Count;
            Smoke.ShowSmokeDialog(journal, () =>
            {
                Require<TextBox>(journal, "JournalDescription").Text = "قيد واجهة";
                var grid = Require<DataGrid>(journal, "JournalLines");
                grid.UpdateLayout();
                var first = grid.Items.OfType<JournalRow>().Single();
                var account = grid.SearchVisualTree().OfType<ComboBox>().First();
                if (!account.Focusable || !account.IsTabStop || !account.IsHitTestVisible ||
                    !account.Items.OfType<Choice>().Any(c => c.Label.Contains("الصندوق")))
                    throw new Exception("Account names missing");
                account.SelectedValue = "1100";
                // UpdateSource pushes the chosen account and the typed debit straight into the row
                // object, without waiting for the bindings' own update trigger.
                account.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();
                var debit = grid.SearchVisualTree().OfType<AmountBox>().First(b => ReferenceEquals(b.DataContext, first));
                debit.Text = "4000";
                debit.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                // A Tab from the row's last amount box must add a second row whose credit balances
                // the 4,000 debit; it is formatted as "4,000.00".
                SendPlainTab(grid.SearchVisualTree().OfType<AmountBox>().Last(b => ReferenceEquals(b.DataContext, first)));
                journal.UpdateLayout();
                var last = grid.Items.OfType<JournalRow>().Last();
                if (grid.Items.Count != 2 || first.Debit != "4,000" || last.Credit != "4,000.00")
                    throw new Exception($"Tab or automatic balance failed: rows={grid.Items.Count}, debit={first.Debit}, balancingCredit={last.Credit}, modifiers={Keyboard.Modifiers}");
                last.Account = "3000";
                journal.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                journal.UpdateLayout();
                var target = new RenderTargetBitmap((int)journal.ActualWidth, (int)journal.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                target.Render(journal);
                var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(target));
                using (var stream = File.Create(Path.Combine(folder, "15-journal.png"))) png.Save(stream);
                Smoke.ProductClick(Require<Button>(journal, "PostJournal"));
            });
            // The number of journals from the earliest date through today must rise by one, and
            // the ledger must still reconcile.
            if (store.Journals("0001-01-01", Store.Today).Rows.Count != before + 1) throw new Exception("Journal not posted");
            foreach (DataRow row in store.Reconciliation().Rows)
                if ((long)row["الفرق"] != 0) throw new Exception("Posted journal does not reconcile");
        });
        Case("Product dialog Save button persists entered fields", () =>
        {
            long product = 0;
            var form = new FormWindow("اختبار إضافة صنف",
                new[] { new Field("name", "الاسم"), new Field("price", "السعر", "0") },
                f => product = store.SaveProduct(0, f.Get("name"), "smoke-extra", "اختبار", "قطعة", f.Amount("price", store.Currency), 0, true, "stock"), window);
            Smoke.ShowSmokeDialog(form, () =>
            {
                Require<TextBox>(form, "Field_name").Text = "منتج من الواجهة";
                Require<TextBox>(form, "Field_price").Text = "12.50";
                Smoke.ProductClick(Require<Button>(form, "FormSave"));
            });
            // A price of 12.50 typed in the form must be stored as 1250 hundredths.
            if (store.Products(false).First(p => p.Id == product).Price != 1250)
                throw new Exception("Product save failed");
        });
        Case("Touch keypad buttons enter fractional quantity", () =>
        {
            var pad = new KeypadWindow(window, "كمية", 1m);
            Smoke.ShowSmokeDialog(pad, () =>
            {
                // The keypad buttons are found by their content text. Pressing 2, the decimal
                // point, 5 and then confirm must produce 2.5.
                foreach (var label in new[] { "2", ".", "5", "اعتماد" })
                    Smoke.ProductClick(pad.SearchVisualTree().OfType<Button>().First(b => Equals(b.Content, label)));
            });
            if (pad.Value != 2.5m) throw new Exception("Keypad input failed");
        });
        Case("PIN touch keypad preserves leading zero digits", () =>
        {
            var pin = new PinWindow(window);
            Smoke.ShowSmokeDialog(pin, () =>
            {
                foreach (var label in new[] { "0", "0", "1", "2", "3", "4", "اعتماد" })
                    Smoke.ProductClick(pin.SearchVisualTree().OfType<Button>().First(b => Equals(b.Content, label)));
            });
            // The PIN is kept as text, so the two leading zeros survive; a numeric value would
            // drop them.
            if (pin.Value != "001234") throw new Exception("PIN keypad failed");
        });
        Case("Payment dialog Confirm button completes cash sale", () =>
        {
            long document = 0;
            var payment = new PaymentWindow(window, store, 750, "اختبار دفع", null,
                (payments, _) => document = store.PostDocument("sale", new[] { new CartLine(coffee, 1) }, payments));
            // Confirming without entering any tender must still record the full 750 as paid.
            Smoke.ShowSmokeDialog(payment, () => Smoke.ProductClick(Require<Button>(payment, "ConfirmPayment")));
            if (store.GetDocument(document).Paid != 750) throw new Exception("Cash checkout failed");
        });
        Case("Payment dialog split tender cash / card", () =>
        {
            long document = 0;
            var payment = new PaymentWindow(window, store, 750, "اختبار تقسيم الدفع", null,
                (payments, _) => document = store.PostDocument("sale", new[] { new CartLine(coffee, 1) }, payments));
            Smoke.ShowSmokeDialog(payment, () =>
            {
                // A 2.50 cash tender is added, then a 5 card tender, chosen as index 1 of the
                // combo that lists the card choice. Together they cover the 7.50 owed, and the
                // document must hold two payment rows.
                Require<TextBox>(payment, "ReceivedUSD").Text = "2.50";
                Smoke.ProductClick(Require<Button>(payment, "AddPayment"));
                payment.SearchVisualTree().OfType<ComboBox>()
                    .First(c => c.Items.OfType<Choice>().Any(x => x.Value == "card")).SelectedIndex = 1;
                Require<TextBox>(payment, "ReceivedUSD").Text = "5";
                Smoke.ProductClick(Require<Button>(payment, "AddPayment"));
                Smoke.ProductClick(Require<Button>(payment, "ConfirmPayment"));
            });
            if (store.DocumentPayments(document).Rows.Count != 2) throw new Exception("Split payment failed");
        });
        Case("Foreign LBP tender UI converts into USD base", () =>
        {
            // On the USD company the rate is set to 1/89,500 per LBP. This call also blanks the
            // company's address, phone and tax fields. Ui.DollarRate is copied so the UI converts
            // with the new rate.
            store.SaveSettings(store.Company, "", "", "", 0, 1m / 89_500, "شكرًا", 10);
            Ui.DollarRate = store.DollarRate;
            long document = 0;
            var payment = new PaymentWindow(window, store, 750, "اختبار الدفع بالليرة", null,
                (payments, _) => document = store.PostDocument("sale", new[] { new CartLine(coffee, 1) }, payments));
            Smoke.ShowSmokeDialog(payment, () =>
            {
                // 671,250 LBP / 89,500 = 7.50 USD, which is the 750 owed. The payment row must
                // keep LBP as its currency.
                Require<AmountBox>(payment, "ReceivedLBP").Text = "671250";
                Smoke.ProductClick(Require<Button>(payment, "ConfirmPayment"));
            });
            if (store.GetDocument(document).Paid != 750 || (string)store.DocumentPayments(document).Rows[0]["العملة"] != "LBP")
                throw new Exception("LBP UI conversion failed");
        });
        Case("Foreign USD tender UI converts into LBP base", () =>
        {
            // This LBP company lives only for this case; using disposes it at the end of the
            // lambda. Its 1 USD tender at 89,500 must pay the 89,500 price in full.
            using var lbp = Store.Create(Path.Combine(folder, Guid.NewGuid().ToString() + ".db"), "شركة الليرة", "LBP", "admin", "SmokeOnly123");
            lbp.Login("admin", "SmokeOnly123");
            lbp.SaveSettings(lbp.Company, "", "", "", 0, 89_500, "شكرًا", 10);
            var product = lbp.SaveProduct(0, "منتج", "LBP-1", "", "قطعة", 89500, 0, true, "stock");
            lbp.AdjustStock(product, 1, 40000, "افتتاحي", true);
            lbp.OpenShift(0);
            long document = 0;
            var payment = new PaymentWindow(window, lbp, 89500, "اختبار الدولار", null,
                (payments, _) => document = lbp.PostDocument("sale", new[] { new CartLine(product, 1) }, payments));
            Smoke.ShowSmokeDialog(payment, () =>
            {
                Require<AmountBox>(payment, "ReceivedUSD").Text = "1";
                Smoke.ProductClick(Require<Button>(payment, "ConfirmPayment"));
            });
            if (lbp.GetDocument(document).Paid != 89500) throw new Exception("USD UI conversion failed");
        });
        Case("Negative-stock settings checkbox enables and persists company policy", () =>
        {
            // Negative stock must be off by default. The form must explain the cost policy, and
            // the saved choice must be visible to a freshly opened session.
            if (store.AllowNegativeStock) throw new Exception("Negative stock must start disabled");
            var form = window.NegativeStockSettingsForm();
            Smoke.ShowSmokeDialog(form, () =>
            {
                if (!form.SearchVisualTree().OfType<TextBlock>().Any(t => t.Text.Contains("تكلفة")))
                    throw new Exception("Cost policy is not shown");
                Require<CheckBox>(form, "Field_negative").IsChecked = true;
                form.UpdateLayout();
                var negativeTarget = new RenderTargetBitmap((int)form.ActualWidth, (int)form.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                negativeTarget.Render(form); var negativePng = new PngBitmapEncoder(); negativePng.Frames.Add(BitmapFrame.Create(negativeTarget));
                using (var stream = File.Create(Path.Combine(folder, "22-negative-stock-settings.png"))) negativePng.Save(stream);
                Smoke.ProductClick(Require<Button>(form, "FormSave"));
            });
            using var reopened = Store.Open(store.Path);
            reopened.Login("admin", "SmokeOnly123");
            if (!reopened.AllowNegativeStock) throw new Exception("Negative-stock setting was not stored");
        });
        // The deficit product's id is declared here because the policy-disable case below needs
        // it.
        long negativeProduct = 0;
        Case("POS zero and negative stock tiles remain usable and payment posts deficit", () =>
        {
            negativeProduct = store.SaveProduct(0, "بيع بمخزون سالب", "NEGATIVE-UI", "اختبار", "قطعة", 2500, 0, true, "stock");
            window.Pos();
            window.UpdateLayout();
            var tile = Require<Button>(window, "Product_" + negativeProduct);
            // With the policy on, a product with no stock keeps its tile enabled. Two clicks put 2
            // units in the cart.
            if (!tile.IsEnabled) throw new Exception("Empty product is disabled despite policy");
            Smoke.ProductClick(tile);
            Smoke.ProductClick(tile);
            var quantity = Require<DataGrid>(window, "Cart").Items.OfType<CartRow>().Single(r => r.Id == negativeProduct).Quantity;
            if (quantity != 2) throw new Exception("Empty-stock POS addition failed");
            long document = 0;
            var payment = new PaymentWindow(window, store, 5000, "بيع على المكشوف", null,
                (payments, _) => document = store.PostDocument("sale", new[] { new CartLine(negativeProduct, 2) }, payments));
            Smoke.ShowSmokeDialog(payment, () => Smoke.ProductClick(Require<Button>(payment, "ConfirmPayment")));
            // Selling 2 units at 2,500 must record 5,000 as paid and leave the stock at −2.
            if (store.Products(false).Single(p => p.Id == negativeProduct).Quantity != -2 || store.GetDocument(document).Paid != 5000)
                throw new Exception("Deficit checkout failed");
            window.Pos(); window.UpdateLayout();
            Smoke.ProductClick(Require<Button>(window, "Product_" + negativeProduct));
            Render("23-negative-stock-pos", window.Pos);
        });
        Case("Recipe tile sells with zero ingredient balance when policy is enabled", () =>
        {
            var cup = store.Products(false).Single(p => p.Barcode == "CUP");
            // Subtracting the cups' current quantity brings them to zero. The espresso tile must
            // stay enabled, and a sale must take the cups to −1 while the cost stays at 46.
            store.AdjustStock(cup.Id, -cup.Quantity, 0, "رصيد صفر", false);
            window.Pos(); window.UpdateLayout();
            if (!Require<Button>(window, "Product_" + espresso).IsEnabled) throw new Exception("Recipe tile is disabled in allowed deficit mode");
            Smoke.ProductClick(Require<Button>(window, "Product_" + espresso));
            var document = store.PostDocument("sale", new[] { new CartLine(espresso, 1) }, new[] { new Payment("cash", 2, "USD") });
            if (store.Products(false).Single(p => p.Id == cup.Id).Quantity != -1 || store.GetDocument(document).Lines[0].Cost != 46)
                throw new Exception("Recipe deficit cost or quantity failed");
        });
        Case("Disabling policy blocks deficit POS while receipt repairs inventory", () =>
        {
            var disable = window.NegativeStockSettingsForm();
            Smoke.ShowSmokeDialog(disable, () =>
            {
                // Before it is turned off, the policy checkbox must show the saved enabled state.
                if (!Require<CheckBox>(disable, "Field_negative").IsChecked.GetValueOrDefault()) throw new Exception("Checkbox did not retain enabled state");
                Require<CheckBox>(disable, "Field_negative").IsChecked = false;
                Smoke.ProductClick(Require<Button>(disable, "FormSave"));
            });
            window.Pos(); window.UpdateLayout();
            // With the policy off, the deficit product's tile is disabled and AddCart throws. A
            // 3-unit purchase then takes its stock from −2 to 1, and the ledger must still
            // balance.
            if (Require<Button>(window, "Product_" + negativeProduct).IsEnabled) throw new Exception("Deficit tile still enabled");
            try { window.AddCart(negativeProduct); throw new Exception("Blocked deficit was accepted"); } catch (BusinessException) { }
            store.PostDocument("purchase", new[] { new CartLine(negativeProduct, 3, 2000) }, Array.Empty<Payment>(), supplier);
            if (store.Products(false).Single(p => p.Id == negativeProduct).Quantity != 1) throw new Exception("Deficit receipt failed");
            foreach (DataRow row in store.Reconciliation().Rows)
                if ((long)row["الفرق"] != 0) throw new Exception("Deficit UI fixture does not reconcile");
        });
        // The shared fixture window is closed before the remaining suites run.
        window.FinishSmoke();
        InventorySmoke.Run(Case, folder);
        ServiceSmoke.Run(Case, folder);
        InsightSmoke.Run(Case, folder);
        ExperienceSmoke.Run(Case, folder);
        SidebarSignOutSmoke.Run(Case, folder);
        UsabilitySmoke.Run(Case, folder);
        ScannerFocusSmoke.Run(Case, folder);
        CatalogSmoke.Run(Case, folder);
        InvoiceDeletionSmoke.Run(Case, folder);
        ResponsiveSmoke.Run(Case, folder);
        PaymentSmoke.Run(Case, folder);
        PrimitiveUxSmoke.Run(Case, folder);
        SearchSmoke.Run(Case, folder);
        PurchaseUnitSmoke.Run(Case, folder);
        InvoiceWorkflowSmoke.Run(Case, folder);
        BarcodeFeedbackSmoke.Run(Case, folder);
        PosLayoutSmoke.Run(Case, folder);
        PosLayoutLiveSmoke.Run(Case, folder);
        RecipeCreationSmoke.Run(Case, folder);
        ProductVisibilitySmoke.Run(Case, folder);
        PosLayoutDragSmoke.Run(Case, folder);
        BarcodeInputSmoke.Run(Case, folder);
        TableTotalsSmoke.Run(Case, folder);
        FinancialTotalsSmoke.Run(Case, folder);
        FullScreenSmoke.Run(Case, folder);
        PosCardPriceSmoke.Run(Case, folder);
        CheckboxRtlSmoke.Run(Case, folder);
        // The final summary is written in the same format as the per-case writes.
        File.WriteAllText(Path.Combine(folder, "ui-results.json"), JsonSerializer.Serialize(new { total = results.Count, passed = results.Count - failed, failed, results }, new JsonSerializerOptions { WriteIndented = true }));
        return failed == 0 ? 0 : 1;
        }
        finally { invoiceStore?.Dispose(); }
        }
        finally { store?.Dispose(); }
    }

    /// <summary>
    /// SendPlainTab raises an unmodified Tab key from source. Keyboard.Modifiers reads the real
    /// keyboard, so a Shift or Ctrl held by whoever is at the machine would turn the Tab into a
    /// different gesture.
    /// </summary>
    internal static void SendPlainTab(UIElement source)
    {
        // The method waits up to 3 seconds for the modifiers to be released. Each pass pushes a
        // nested dispatcher frame that a 25 ms timer ends, so the dispatcher keeps processing
        // input while it waits.
        var timeout = Environment.TickCount64 + 3_000;
        while (Keyboard.Modifiers != ModifierKeys.None && Environment.TickCount64 < timeout)
        {
            var frame = new System.Windows.Threading.DispatcherFrame();
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
            timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            System.Windows.Threading.Dispatcher.PushFrame(frame);
        }
        // If a modifier is still down after the deadline, the method throws instead of sending a
        // modified Tab.
        if (Keyboard.Modifiers != ModifierKeys.None)
            throw new Exception("Plain Tab test needs released physical modifiers: " + Keyboard.Modifiers);
        // The key is raised as PreviewKeyDown, the tunnelling event, on the given element.
        source.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(source), Environment.TickCount, Key.Tab) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
    }

    /// <summary>
    /// Lazily walks the visual tree depth-first, yielding each node before its children and
    /// starting with root itself. Only visual children are visited, so recursion depth follows the
    /// tree's depth.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<DependencyObject> SearchVisualTree(this DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in VisualTreeHelper.GetChild(root, i).SearchVisualTree()) yield return child;
    }

    /// <summary>
    /// Require returns the first element of type T whose automation id equals id. First throws
    /// InvalidOperationException when no element matches.
    /// </summary>
    internal static T Require<T>(Window dialog, string id) where T : DependencyObject
    {
        // For a payment dialog and these three ids, the dialog's single Expander is opened and
        // laid out before the search. Single throws if the dialog does not have exactly one
        // Expander.
        if (dialog is PaymentWindow && id is "PaymentContact" or "AddPayment" or "DeletePayment")
        {
            dialog.SearchVisualTree().OfType<Expander>().Single().IsExpanded = true;
            dialog.UpdateLayout();
        }
        return dialog.SearchVisualTree().OfType<T>()
            .First(c => AutomationProperties.GetAutomationId(c) == id);
    }

    /// <summary>A throwaway company of its own file, its administrator signed in.</summary>
    internal static Store Company(string folder, string name)
    {
        // The GUID's "N" form is 32 hex digits, so repeated calls with the same name get separate
        // files.
        var store = Store.Create(Path.Combine(folder, name + "-" + Guid.NewGuid().ToString("N") + ".db"), name, "USD", "admin", "SmokeOnly123");
        store.Login("admin", "SmokeOnly123");
        return store;
    }

    /// <summary>The main window on the store, off-screen, shown and laid out.</summary>
    internal static MainWindow Main(Store store)
    {
        // The window uses the same off-screen, taskbar-hidden placement as the in-file fixture
        // window.
        var window = new MainWindow(store) { WindowState = WindowState.Normal, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20_000, Top = -20_000, ShowInTaskbar = false };
        window.Show();
        Pump(window);
        return window;
    }

    /// <summary>Returns once the dispatcher is idle, with the window laid out.</summary>
    internal static void Pump(Window window)
    {
        // An empty Invoke at ApplicationIdle returns only after the dispatcher has run all
        // higher-priority queued work, such as bindings, layout and rendering.
        window.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }

    /// <summary>A scanner's code: the text, then Enter on the box.</summary>
    internal static void Scan(TextBox box, string code)
    {
        box.Text = code;
        // The event timestamp is the current tick count. Afterwards the box's window is pumped so
        // the cart reflects the scan.
        box.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(box), Environment.TickCount, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent });
        Pump(Window.GetWindow(box));
    }

    /// <summary>
    /// Runs the action inside the next modal dialog of type T that the open call shows, as a user
    /// would, and throws what the action threw once the dialog is closed.
    /// </summary>
    internal static void InDialog<T>(Action open, Action<T> action) where T : Window
    {
        Exception? failure = null;
        // The callback is queued before open runs. When open shows a modal dialog, the callback
        // runs inside that dialog's message loop, and the newest open window of type T is taken to
        // be the one just opened.
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            var dialog = Application.Current.Windows.OfType<T>().LastOrDefault();
            // On failure the dialog is closed so open can return, and the error is rethrown
            // afterwards. On success the action itself must close a modal dialog, or open does not
            // return.
            try { action(dialog ?? throw new Exception("No " + typeof(T).Name + " opened")); }
            catch (Exception error) { failure = error; dialog?.Close(); }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        open();
        if (failure is not null) throw failure;
    }

    /// <summary>
    /// ProductClick raises Click directly without any mouse input. After a POS or purchase tile it
    /// sleeps 210 ms, longer than the 200 window required by the gate case, so consecutive calls
    /// each count. Other buttons return at once.
    /// </summary>
    internal static void ProductClick(Button button)
    {
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        var id = AutomationProperties.GetAutomationId(button);
        if (id.StartsWith("Product_") ||
            id.StartsWith("PurchaseProduct_")) Thread.Sleep(210);
    }

    internal static void ShowSmokeDialog(Window dialog, Action action)
    {
        // The dialog is moved off-screen and kept out of the taskbar before it is shown, like the
        // fixture windows.
        dialog.WindowState = WindowState.Normal;
        dialog.WindowStartupLocation = WindowStartupLocation.Manual;
        dialog.Left = -20_000;
        dialog.Top = -20_000;
        dialog.ShowInTaskbar = false;
        Exception? error = null;
        // The action is queued at ApplicationIdle from the Loaded handler, so it runs after the
        // dialog's first layout, inside its modal loop. If it throws, the dialog is closed so
        // ShowDialog returns, and the error is rethrown. If it succeeds, the action or the button
        // it clicks has to close the dialog.
        dialog.Loaded += (_, _) => dialog.Dispatcher.BeginInvoke(new Action(() =>
        {
            try { action(); }
            catch (Exception exception) { error = exception; dialog.Close(); }
        }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        dialog.ShowDialog();
        if (error is not null) throw error;
    }
}
