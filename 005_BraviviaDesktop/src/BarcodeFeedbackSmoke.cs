/*
 * Drives a real main window against a fresh store to check the feedback the point-of-sale screen
 * gives on barcode scans, from catalog and cart state to sounds and a timed notice. Helpers walk
 * the visual tree, find controls by automation id, let the dispatcher go idle, and simulate a
 * scanner by filling the search box and raising an Enter key press. Run registers two named checks
 * with the supplied callback. The first seeds products, including a hidden product and a hidden
 * category, then scans known, unknown and hidden barcodes and asserts the cart, the sound
 * counters, the notice state and the category reset. The second checks that the bundled warning
 * wave loads.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Bravivia.Core;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace Bravivia.Desktop;

internal static class BarcodeFeedbackSmoke
{
    /// <summary>
    /// Depth-first, pre-order walk that yields the root first; being lazy, callers such as First
    /// stop as soon as they match.
    /// </summary>
    private static IEnumerable<DependencyObject> Children(DependencyObject root)
    {
        yield return root;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            foreach (var child in Children(VisualTreeHelper.GetChild(root, index))) yield return child;
    }

    /// <summary>
    /// Matches on automation id, not name; First throws InvalidOperationException when no
    /// descendant of type T has that id.
    /// </summary>
    private static T Find<T>(DependencyObject root, string id) where T : DependencyObject =>
        Children(root).OfType<T>().First(c => AutomationProperties.GetAutomationId(c) == id);

    /// <summary>
    /// Invoking an empty action at ApplicationIdle priority blocks until queued higher-priority
    /// work such as bindings, input handlers and layout has run, so later checks see settled
    /// IsVisible values and item counts.
    /// </summary>
    private static void Pump(Window window)
    {
        window.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }

    /// <summary>
    /// The Enter KeyDown is raised on the search box itself, as a scanner's trailing Enter would
    /// be; FromVisual needs the window to be shown to find a presentation source.
    /// </summary>
    private static void Scan(Window window, TextBox search, string barcode)
    {
        search.Focus();
        search.Text = barcode;
        search.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice,
            PresentationSource.FromVisual(window)!, Environment.TickCount, Key.Enter)
        { RoutedEvent = Keyboard.KeyDownEvent });
        Pump(window);
    }

    /// <summary>
    /// Each body signals failure by throwing, with a message naming the broken behaviour.
    /// </summary>
    internal static void Run(Action<string, Action> Check, string folder)
    {
        Check("Unknown POS barcode resets catalog, preserves the cart, warns without a dialog and expires automatically",
              () =>
        {
            // A Guid in the file name gives every run its own database, so repeated runs never
            // share state.
            using var store = Store.Create(Path.Combine(folder, "barcode-feedback-" + Guid.NewGuid() + ".db"),
                "اختبار تنبيه الباركود", "LBP", "admin", "BarcodeFeedback123");
            store.Login("admin", "BarcodeFeedback123", false);
            store.SetAllowNegativeStock(true);
            store.OpenShift(0, null);
            var coffee = store.SaveProduct(0, "قهوة", "KNOWN-123", "مشروبات", "فنجان", 50_000, 0m, true);
            store.SaveProduct(0, "كعك", "KNOWN-456", "مخبوزات", "قطعة", 100_000, 0m);
            var hidden = store.SaveProduct(0, "صنف مخفي", "HIDDEN-PRODUCT", "مشروبات", "قطعة", 1000, 0m);
            store.SaveProduct(0, "فئة مخفية", "HIDDEN-CATEGORY", "مخفي", "قطعة", 1000, 0m);
            // Hides one product directly and one whole category, so both seeded items can later be
            // scanned to prove hidden items warn instead of being added.
            store.SavePosLayout(new PosLayout(new[] { new PosCategory("مخفي", 0, false) },
                new[] { new PosProduct(hidden, 0, false) }));
            // Placed far off-screen and kept out of the taskbar so the window can really be shown,
            // which layout, focus and the key event source need.
            var window = new MainWindow(store)
            {
                WindowState = WindowState.Normal,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -20000, Top = -20000, ShowInTaskbar = false
            };
            window.Show(); Pump(window);
            try
            {
                window.Pos(); Pump(window);
                var search = Find<TextBox>(window, "BarcodeSearch");
                var cart = Find<DataGrid>(window, "Cart");
                var catalog = Find<CatalogBrowser>(window, "Browser");
                var notice = Find<ScanNotice>(window, "ScanNotice");
                // The sound counters are static and cumulative, so a baseline is taken here and
                // each check compares deltas, for example cashPlays + 1 after one known scan.
                var cashPlays = CashSound.RequestCount;

                Scan(window, search, "KNOWN-123");
                if (cart.Items.Count != 1 || ((CartRow)cart.Items[0]).Id != coffee ||
                    ((CartRow)cart.Items[0]).Quantity != 1m || CashSound.RequestCount != cashPlays + 1 ||
                    search.Text != "")
                    throw new Exception("Known barcode did not add exactly once");
                // Plain text without Enter must stay in the box and must not raise the notice.
                search.Text = "قهوة"; Pump(window);
                if (search.Text != "قهوة" || notice.IsPending) throw new Exception("Ordinary text search was reset or warned");
                // Picking a category first makes the unknown scan's reset to all categories
                // observable.
                var drinks = Children(catalog).OfType<Button>().Single(b => Equals(b.Content, "مشروبات"));
                drinks.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                var warnings = WarningSound.RequestCount;
                Scan(window, search, "UNKNOWN-999");
                if (search.Text != "" || !search.IsKeyboardFocused || cart.Items.Count != 1 ||
                    ((CartRow)cart.Items[0]).Quantity != 1m || CashSound.RequestCount != cashPlays + 1)
                    throw new Exception("Unknown scan changed cart or did not restore barcode focus");
                // The notice must show and be pending yet not be hit-testable, so it never blocks
                // clicks.
                if (WarningSound.RequestCount != warnings + 1 || !notice.IsVisible || !notice.IsPending || notice.IsHitTestVisible)
                    throw new Exception("Nonblocking sound/notice missing");
                var all = Children(catalog).OfType<Button>().Single(b => Equals(b.Content, "الكل"));
                if (AutomationProperties.GetItemStatus(all) != "محدد")
                    throw new Exception("Unknown barcode did not reset category to all");
                if (!Find<Button>(catalog, "Product_" + coffee).IsVisible)
                    throw new Exception("Catalog was not restored after unknown scan");

                // A nested frame keeps the dispatcher processing for 3.2 seconds, a little over
                // the notice's three-second lifetime, so its own timer can fire before the check.
                var frame = new DispatcherFrame();
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.2) };
                timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
                timer.Start(); Dispatcher.PushFrame(frame);
                if (notice.IsVisible || notice.IsPending) throw new Exception("Barcode notice did not dismiss after three seconds");

                // The unknown scan re-arms the warning; the known scan right after must clear it
                // and raise the coffee quantity from 1 to 2.
                Scan(window, search, "UNKNOWN-AGAIN");
                Scan(window, search, "KNOWN-123");
                if (notice.IsVisible || notice.IsPending || ((CartRow)cart.Items[0]).Quantity != 2m ||
                    CashSound.RequestCount != cashPlays + 2)
                    throw new Exception("Successful next scan did not clear warning or add exactly once");
                // Both hidden barcodes must warn and leave the quantity at 2.
                foreach (var barcode in new[] { "HIDDEN-PRODUCT", "HIDDEN-CATEGORY" })
                {
                    var before = WarningSound.RequestCount;
                    Scan(window, search, barcode);
                    if (((CartRow)cart.Items[0]).Quantity != 2m || WarningSound.RequestCount != before + 1 || !notice.IsPending)
                        throw new Exception("Hidden product/category barcode bypassed POS visibility or failed to warn");
                }
                // Leaving the screen must cancel a pending warning and collapse the notice.
                window.Products(); Pump(window);
                if (notice.IsPending || notice.Visibility != Visibility.Collapsed)
                    throw new Exception("Navigating away left scan warning timer alive");
            }
            finally { window.FinishSmoke(); }
        });

        Check("Barcode warning uses a bundled valid PCM wave without requiring internet or installed sound assets",
              () =>
        {
            // Requires at least 1000 bytes and a RIFF header; SoundPlayer.Load then parses the
            // wave from memory, with no file or network.
            var wav = WarningSound.Create();
            if (wav.Length < 1000 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF") throw new Exception("Warning wave is invalid");
            using var stream = new MemoryStream(wav);
            using var player = new System.Media.SoundPlayer(stream);
            player.Load();
            if (!player.IsLoadCompleted) throw new Exception("Warning wave could not load");
        });
    }
}
