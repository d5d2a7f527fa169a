/*
 * Sets up a throwaway store in a new database file under the given folder and seeds 36 products
 * across three categories with a matching POS layout. It then opens the layout window so a person
 * can drag rows while input and grid state are recorded. Preview mouse and drag-over events append
 * lines to a log file, and a 250 ms timer rewrites a JSON snapshot of each DataGrid. After the
 * dialog closes, the stored layout is written out; if the dialog returned true, a second window
 * opens from the store to show what reloads.
 */
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bravivia.Core;

namespace Bravivia.Desktop;

internal static class PosDragProbe
{
    internal static int Run(string folder)
    {
        // The GUID in the file name gives each run a fresh database, so products from earlier runs
        // never appear.
        using var store = Store.Create(Path.Combine(folder, "native-drag-" + Guid.NewGuid().ToString("N") + ".db"),
            "اختبار مستقل", "LBP", "admin", "FixtureOnly123");
        store.Login("admin", "FixtureOnly123", false);
        string[] names = ["قهوة", "شاي", "عصير"];
        // `i % 3` cycles the categories (product 01 gets `names[0]`, 02 gets `names[1]`, 04 gets
        // `names[0]` again), so each category holds 12 products.
        for (var i = 0; i < 36; i++)
            store.SaveProduct(0, $"صنف اختبار {i + 1:00}", $"TEST-{i + 1:00}", names[i % 3], "قطعة", 1000, 0m, true, "stock");
        // Orders come from each item's position in `names` and in the `store.Products()` sequence,
        // and every entry starts visible.
        store.SavePosLayout(new PosLayout(
            names.Select((name, i) => new PosCategory(name, i, true)).ToArray(),
            store.Products().Select((p, i) => new PosProduct(p.Id, i, true)).ToArray()));

        // The owner sits at -20000,-20000, far off any screen, and is hidden from the taskbar, so
        // only the layout window is seen.
        var owner = new MainWindow(store) { WindowState = WindowState.Normal, Left = -20000, Top = -20000, WindowStartupLocation = WindowStartupLocation.Manual, ShowInTaskbar = false };
        owner.Show();
        PosLayoutWindow window = new(owner, store, null) { Title = "اختبار السحب المستقل — Bravivia", WindowStartupLocation = WindowStartupLocation.CenterScreen, WindowState = WindowState.Normal };
        var log = Path.Combine(folder, "native-events.log");
        void Log(string text) => File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss.fff} {text}\n");
        // The trailing `true` subscribes with handledEventsToo, so the log still sees events that
        // a grid or drag handler has already marked handled.
        window.AddHandler(Mouse.PreviewMouseDownEvent, (MouseButtonEventHandler)((object _, MouseButtonEventArgs e) =>
            Log($"DOWN source={e.OriginalSource?.GetType().Name} handled={e.Handled} captured={Mouse.Captured?.GetType().Name}")), true);
        window.AddHandler(Mouse.PreviewMouseMoveEvent, (MouseEventHandler)((object _, MouseEventArgs e) =>
        {
            // Moves are logged only while the left button is held, which keeps the log to possible
            // drag gestures.
            if (e.LeftButton == MouseButtonState.Pressed)
                Log($"MOVE source={e.OriginalSource?.GetType().Name} handled={e.Handled} captured={Mouse.Captured?.GetType().Name}");
        }), true);
        window.AddHandler(DragDrop.PreviewDragOverEvent, (DragEventHandler)((object _, DragEventArgs e) =>
        {
            // Any exception from reading the data object is logged instead of escaping the
            // drag-over handler.
            try { Log($"OVER formats=" + string.Join(',', e.Data.GetFormats()) + " type=" + e.Data.GetData("Bravivia.PosLayout.Row")?.GetType().FullName); }
            catch (Exception ex) { Log("OVER ERROR " + ex); }
        }), true);
        System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
        void Observe()
        {
            // `items` lists every bound row, while `rows` holds only the row containers present in
            // the visual tree. Comparing the two shows where the display and the data disagree.
            var lists = Children(window).OfType<DataGrid>().Select(grid => new
            {
                id = AutomationProperties.GetAutomationId(grid),
                items = grid.Items.OfType<DataRowView>().Select(row => new { name = (string)row["Name"], order = (int)row["Order"], visible = (bool)row["Visible"] }).ToArray(),
                rows = Children(grid).OfType<DataGridRow>().Where(row => row.Item is DataRowView).Select(row => new
                { index = grid.ItemContainerGenerator.IndexFromContainer(row), name = (string)((DataRowView)row.Item)["Name"], text = string.Join(" | ", Children(row).OfType<TextBlock>().Select(text => text.Text)) }).ToArray(),
                grid.SelectedIndex
            }).ToArray();
            // The file is overwritten on each tick, so it always holds only the latest snapshot.
            File.WriteAllText(Path.Combine(folder, "native-state.json"), JsonSerializer.Serialize(lists, new JsonSerializerOptions { WriteIndented = true }));
        }
        timer.Tick += (_, _) => Observe();
        // Starting on Loaded means the first snapshot sees a built visual tree.
        window.Loaded += (_, _) => timer.Start();
        try
        {
            var saved = window.ShowDialog() == true;
            Observe();
            // This is written whether the dialog was saved or cancelled, capturing what the store
            // actually holds.
            File.WriteAllText(Path.Combine(folder, "native-saved.json"), JsonSerializer.Serialize(store.GetPosLayout(), new JsonSerializerOptions { WriteIndented = true }));
            if (saved)
            {
                window = new PosLayoutWindow(owner, store, null) { Title = "اختبار إعادة الفتح — Bravivia", WindowStartupLocation = WindowStartupLocation.CenterScreen, WindowState = WindowState.Normal };
                window.ShowDialog();
                Observe();
            }
        }
        finally { timer.Stop(); owner.Close(); }
        return 0;
    }

    /// <summary>
    /// A recursive depth-first walk that yields the root before its descendants.
    /// </summary>
    private static IEnumerable<DependencyObject> Children(DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Children(VisualTreeHelper.GetChild(root, i)))
                yield return child;
    }
}
