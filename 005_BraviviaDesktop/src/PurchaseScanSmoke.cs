/*
 * Drives the purchase screen of a real MainWindow against a freshly created store, once for each
 * of two languages, and feeds each scenario to the caller's check callback. Each pass seeds 1,200
 * products, opens the purchase page and runs four checks in a fixed order: barcode-box scanning,
 * search-box scanning with a missing code, add cost, and layout at three sizes. The checks share
 * one window and cart, so later checks depend on the rows earlier ones added. Add timings from
 * both passes are gathered and written as JSON at the end.
 */
using Bravivia.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Threading;
namespace Bravivia.Desktop;

internal static class PurchaseScanSmoke
{
    /// <summary>
    /// Walks the visual tree depth-first, yielding the root before its children, so only elements
    /// that have been laid out are reachable.
    /// </summary>
    static System.Collections.Generic.IEnumerable<DependencyObject> Children(DependencyObject root)
    {
        yield return root;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Children(VisualTreeHelper.GetChild(root, i))) yield return child;
    }
    /// <summary>
    /// First throws when no element of type T carries the automation id, so a missing control fails
    /// the enclosing check.
    /// </summary>
    static T Find<T>(DependencyObject root, string id) where T : DependencyObject
        => Children(root).OfType<T>().First(child => AutomationProperties.GetAutomationId(child) == id);
    internal static void Run(Action<string, Action> check, string folder)
    {
        var timings = new System.Collections.Generic.List<object>();
        foreach (var language in new[] { "ar", "en" })
        {
            L.SetLanguage(language);
            // The GUID in the file name gives every pass and run its own new database.
            using var store = Store.Create(Path.Combine(folder, $"purchase-scan-{language}-{Guid.NewGuid()}.db"), "Purchase scanner fixture", "USD", "admin", "ScanFixture123");
            store.Login("admin", "ScanFixture123");
            // Barcodes are "629000" plus i padded to seven digits, so product 0 is "6290000000000"
            // and product 1 is "6290000000001"; groups cycle through eight values.
            var ids = Enumerable.Range(0, 1200).Select(i => store.SaveProduct(0, $"Product {i}", $"629000{i:0000000}", $"Group {i % 8}", "piece", 250, 0, true, "stock", pricing: new(12, 200, 180))).ToArray();
            store.SaveBarcodes(ids[0], ["ALIAS-0"]);
            store.SaveUnit(ids[0], "box", 12, true);
            // The window is placed far off-screen and kept out of the taskbar, but it is still
            // shown so that layout and rendering run.
            var main = new MainWindow(store) { Width = 1280, Height = 800, WindowState = WindowState.Normal, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
            void Pump()
            {
                // An empty Invoke at ApplicationIdle returns only after the dispatcher has drained
                // higher-priority work such as layout and render.
                main.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
                main.UpdateLayout();
            }
            void Scan(TextBox input, string code)
            {
                input.Text = code;
                // KeyEventArgs needs the window's PresentationSource; raising KeyDown with Enter
                // mimics the suffix a scanner sends after the code.
                input.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(main), Environment.TickCount, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent });
                Pump();
            }
            main.Show();
            try
            {
                main.Purchases(); Pump();
                check($"{language}: dedicated purchase scan adds aliases/repeats once, preserves units, sound and autofocus", () =>
                {
                    var input = Find<TextBox>(main, "PurchaseBarcodeInput"); var browser = Find<CatalogBrowser>(main, "PurchaseBrowser"); var cart = Find<DataGrid>(main, "PurchaseCart");
                    if (!input!.IsKeyboardFocused || input.FlowDirection != FlowDirection.LeftToRight) throw new("Scanner autofocus/direction missing");
                    long queries = store.QueryCount; int revision = browser.FilterRevision;
                    // Characters are appended one at a time without Enter, like scanner
                    // keystrokes, and none of them may query the store or refilter the catalog.
                    foreach (var c in "6290000000000") input.Text += c;
                    if (store.QueryCount != queries || browser.FilterRevision != revision) throw new("Typing scanner invokes database or catalog filter");
                    int sounds = CashSound.RequestCount;
                    // The barcode and the alias both resolve to product 0, so one row reaches
                    // quantity 2, while the empty scan adds nothing and plays no sound.
                    Scan(input, "6290000000000"); Scan(input, "ALIAS-0"); Scan(input, "");
                    // The line is in the 12-piece box, the purchase default, at the fixture's
                    // cost of 0.12 a piece: 1.44 a box.
                    if (cart.Items.Count != 1 || cart.SelectedItem is not CartRow row || row.Quantity != 2 || row.PriceValue != 1.44m || !input.IsKeyboardFocused || input.Text != "" || CashSound.RequestCount != sounds + 2) throw new("Scan duplicate/unit/cost/focus incorrect");
                    if (browser.FilterRevision != revision) throw new("Known scan rebuilt the catalog");
                });
                check($"{language}: legacy search scanning and missing codes recover without modal dialogs", () =>
                {
                    var search = Find<TextBox>(main, "PurchaseSearch"); var browser = Find<CatalogBrowser>(main, "PurchaseBrowser"); int revision = browser.FilterRevision; long queries = store.QueryCount;
                    foreach (var c in "6290000000001") search!.Text += c;
                    if (browser.FilterRevision != revision || store.QueryCount != queries) throw new("Search rebuilt catalog on each scanner digit");
                    // This adds product 1 through the search box; the later barcode scan of the
                    // same code raises that row to quantity 2.
                    Scan(search, "6290000000001");
                    var cart = Find<DataGrid>(main, "PurchaseCart")!; var input = Find<TextBox>(main, "PurchaseBarcodeInput")!;
                    int count = cart.Items.Count; int warnings = WarningSound.RequestCount;
                    Scan(input, "NOT-FOUND");
                    // A missing code must leave the cart unchanged, clear both boxes, keep focus,
                    // show a pending notice and request exactly one warning sound.
                    if (cart.Items.Count != count || input.Text != "" || search!.Text != "" || !input.IsKeyboardFocused || !Find<ScanNotice>(main, "ScanNotice")!.IsPending || WarningSound.RequestCount != warnings + 1) throw new("Missing scan changed cart or failed recovery");
                    Scan(input, "6290000000001");
                    if (Find<ScanNotice>(main, "ScanNotice")!.IsPending || ((CartRow)cart.SelectedItem!).Quantity != 2) throw new("Recovery valid scan failed");
                });
                check($"{language}: purchase add database reads stay bounded with 100 distinct rows", () =>
                {
                    long? first = null;
                    // Rows 0 and 1 already exist from the earlier checks, so adding ids 2 through
                    // 99 should leave exactly 100 rows.
                    for (int i = 2; i < 100; i++)
                    {
                        long before = store.QueryCount; var watch = Stopwatch.StartNew(); main.AddPurchaseProduct(ids[i]); watch.Stop(); long count = store.QueryCount - before;
                        first ??= count;
                        // Every add must cost the same number of reads as the first add and no
                        // more than 80, so cost cannot grow with cart size.
                        if (count != first || count > 80) throw new($"Purchase add queries grew: {first} -> {count}");
                        // Samples at i = 2, 19 and 99 record carts of 3, 20 and 100 rows.
                        if (i is 2 or 19 or 99) timings.Add(new { language, rows = i + 1, databaseReads = count, elapsedMs = watch.Elapsed.TotalMilliseconds });
                    }
                    Pump(); if (Find<DataGrid>(main, "PurchaseCart")!.Items.Count != 100) throw new("Rapid adds lost a row");
                });
                check($"{language}: scanner, actions and totals remain reachable at compact and wide sizes", () =>
                {
                    foreach (var size in new[] { new Size(1280, 800), new Size(800, 560), new Size(640, 480) })
                    {
                        main.Width = size.Width; main.Height = size.Height; Pump();
                        // Scrolling to the top before measuring keeps the scanner box at its
                        // unscrolled position.
                        var viewport = (PageViewport)Find<ContentControl>(main, "PageContent")!.Content; viewport.ScrollToTop(); Pump();
                        var input = Find<TextBox>(main, "PurchaseBarcodeInput")!; var toolbar = Find<Grid>(main, "PurchaseCartToolbar")!;
                        var bounds = input.TransformToAncestor(main).TransformBounds(new Rect(input.RenderSize));
                        // The scanner box must be at least 125 wide, the toolbar at most 42 high,
                        // the box inside the window, and there must be no horizontal scrolling.
                        if (input.ActualWidth < 125 || toolbar.ActualHeight > 42 || bounds.Left < 0 || bounds.Right > main.ActualWidth || viewport.ScrollableWidth > 1) throw new($"Scanner toolbar clipped: {bounds} / {toolbar.ActualHeight}");
                        viewport.ScrollToEnd(); Pump();
                        var submit = Find<Button>(main, "PostPurchase")!; var button = submit.TransformToAncestor(main).TransformBounds(new Rect(submit.RenderSize));
                        if (button.Bottom > main.ActualHeight || button.Top < 0) throw new("Purchase submit unreachable");
                        // At 96 DPI the bitmap's pixel size matches the window's
                        // device-independent size.
                        var target = new RenderTargetBitmap((int)main.ActualWidth, (int)main.ActualHeight, 96, 96, PixelFormats.Pbgra32); target.Render(main);
                        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(target));
                        using var file = File.Create(Path.Combine(folder, $"purchase-scanner-{language}-{size.Width}.png")); encoder.Save(file);
                    }
                });
            }
            finally { main.FinishSmoke(); }
        }
        L.SetLanguage("ar");
        // Holds up to three samples per language, indented for reading.
        File.WriteAllText(Path.Combine(folder, "purchase-scan-timings.json"), JsonSerializer.Serialize(timings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
