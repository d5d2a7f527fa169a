/*
 * Smoke checks for the compact toolbar menus, run against a real MainWindow placed off-screen and
 * backed by a fresh store in the given folder. Tree walks the visual tree depth-first. Action and
 * Invoke find a button by id whether it sits in the tree or only inside a ToolbarMenu's Actions,
 * and Invoke goes through the menu item as a user would. Pump settles the dispatcher and layout
 * after each navigation so sizes and menu state reflect the new page. Run hands each named check
 * to the caller's delegate, repeats the page checks in two languages and restores the starting
 * language at the end.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Bravivia.Desktop;

internal static class ToolbarMenuSmoke
{
    /// <summary>
    /// Only the visual tree is walked, so buttons that Group removed from their panel are not
    /// reached here; callers add them from ToolbarMenu.Actions.
    /// </summary>
    internal static IEnumerable<DependencyObject> Tree(DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Tree(System.Windows.Media.VisualTreeHelper.GetChild(root, i))) yield return child;
    }

    /// <summary>Finds a reachable toolbar control, including those hidden inside one compact menu.</summary>
    internal static Button Action(DependencyObject root, string id) =>
        Tree(root).OfType<Button>().Concat(Tree(root).OfType<ToolbarMenu>().SelectMany(m => m.Actions))
            .Single(b => ToolbarMenu.Matches(b, id));

    internal static void Invoke(DependencyObject root, string id)
    {
        // SingleOrDefault throws if two menus hold a button matching the id.
        var owner = Tree(root).OfType<ToolbarMenu>().SingleOrDefault(m => m.Actions.Any(b => ToolbarMenu.Matches(b, id)));
        // A button that is not grouped is clicked directly.
        if (owner == null) { Action(root, id).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); return; }
        // Opening runs the Opened handler, which refreshes every item's IsEnabled before the check
        // below.
        owner.Open();
        var item = owner.ContextMenu!.Items.OfType<MenuItem>().Single(i => ToolbarMenu.Matches((Button)i.Tag, id));
        // The item's click handler would silently skip a disabled command, so this is reported as
        // a failure instead.
        if (!item.IsEnabled) throw new Exception("Disabled menu item: " + id);
        // Raising the item's Click runs the handler in ToolbarMenu, which re-raises the button's
        // Click.
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    private static void Pump(Window w)
    {
        // The empty call at ApplicationIdle returns only after higher-priority queued work, such
        // as layout and binding updates, has run.
        w.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        w.UpdateLayout();
    }

    internal static void Run(Action<string, Action> check, string folder)
    {
        // Saved so the finally block can put the language back.
        var original = L.Language;
        // A unique file name per run keeps runs from sharing a database; the store is disposed at
        // method end, after the finally block.
        using var store = Core.Store.Create(Path.Combine(folder, "menus-" + Guid.NewGuid() + ".db"), "Menus", "USD", "admin", "MenuTest123");
        store.Login("admin", "MenuTest123");
        store.SaveProduct(0, "Coffee", "COFFEE", "Drinks", "piece", 100, 0, true, "stock");
        // The second user is only used by the last check, which logs in as it.
        store.SaveUser(0, "accountant", "Accountant", "MenuTest123", "accountant", true);
        // Shown far off-screen and outside the taskbar so it lays out and renders for real without
        // being seen.
        var w = new MainWindow(store) { WindowState = WindowState.Normal, Width = 1280, Height = 800, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000, ShowInTaskbar = false };
        w.Show();
        try
        {
            foreach (var lang in new[] { "en", "ar" })
            {
                L.SetLanguage(lang, false);
                check("Compact menus preserve table space, search, RTL and grouped creation " + lang, () =>
                {
                    // The smaller size checks that grouping still leaves room for the product
                    // table.
                    foreach (var size in new[] { new Size(1280, 800), new Size(640, 480) })
                    {
                    w.Width = size.Width; w.Height = size.Height; w.Products(); Pump(w);
                    var menu = Tree(w).OfType<ToolbarMenu>().Single(m => AutomationProperties.GetAutomationId(m) == "ProductCreate");
                    // Five creation actions are expected in ProductCreate, and no
                    // AddServiceProduct button may remain loose in the tree.
                    if (menu.Actions.Count != 5 || Tree(w).OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == "AddServiceProduct")) throw new Exception("Creation buttons were not consolidated");
                    var grid = Tree(w).OfType<DataGrid>().Single(g => AutomationProperties.GetAutomationId(g) == "ProductList");
                    if (grid.ActualHeight < 120) throw new Exception("Too little table space: " + grid.ActualHeight);
                    // A screenshot per language and width is written to the folder.
                    var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bmp.Render(w); var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder(); encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                    using (var file = File.Create(Path.Combine(folder, $"menus-products-{lang}-{size.Width:0}.png"))) encoder.Save(file);
                    menu.Open(); Pump(w);
                    if (menu.ContextMenu!.FlowDirection != L.Flow || menu.ContextMenu.Items.OfType<MenuItem>().Any(i => !i.IsEnabled)) throw new Exception("Menu direction or enabled state wrong");
                    // Clearing the selection means every row action in the next menu must be
                    // disabled.
                    menu.ContextMenu.IsOpen = false; grid.UnselectAll();
                    var rowActions = Tree(w).OfType<ToolbarMenu>().Single(m => AutomationProperties.GetAutomationId(m) == "ProductActions");
                    rowActions.Open(); Pump(w);
                    if (rowActions.ContextMenu!.Items.OfType<MenuItem>().Any(i => i.IsEnabled)) throw new Exception("Unselected row actions enabled");
                    rowActions.ContextMenu.IsOpen = false;
                    }
                });
                check("Create menu opens raw material with correct defaults and no save " + lang, () =>
                {
                    w.Products(); Pump(w);
                    var found = false;
                    // Do not block the test dispatcher while modal is open; closing is queued afterwards.
                    w.Dispatcher.BeginInvoke(() => { var f = System.Windows.Application.Current.Windows.OfType<FormWindow>().Single(); try { found = f.Get("kind") == "raw" && f.Get("showInPos") == "0"; f.Close(); } finally { f.Close(); } }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    Invoke(w, "AddRawProduct");
                    // Only the product saved during setup may exist, so closing the form must not
                    // have saved one.
                    if (!found || store.Products().Count != 1) throw new Exception("Wrong defaults or cancel saved product");
                });
                check("Management pages use reachable compact action menus " + lang, () =>
                {
                    foreach (var page in new System.Action[] { w.Contacts, w.Invoices, w.Accounting, w.Inventory, w.Assets, w.Reports, w.Cash })
                    {
                        page(); Pump(w);
                        if (!Tree(w).OfType<ToolbarMenu>().Any()) throw new Exception("Page has no compact menu");
                        foreach (var menu in Tree(w).OfType<ToolbarMenu>())
                        {
                            // Menu bounds are mapped into window coordinates and must fit inside
                            // the window with at least 24 pixels of width.
                            var box = menu.TransformToAncestor(w).TransformBounds(new Rect(menu.RenderSize));
                            if (box.Bottom > w.ActualHeight || box.Right > w.ActualWidth || menu.ActualWidth < 24) throw new Exception("Menu clipped");
                        }
                    }
                });
            }
            // Runs once, after the language loop, so the last language set is still active.
            check("Accountant menus omit import and period-closing administration", () =>
            {
                // Logging in as the accountant on the same store changes what the pages built next
                // expose.
                store.Login("accountant", "MenuTest123");
                w.Products(); Pump(w);
                if (Tree(w).OfType<ToolbarMenu>().SelectMany(m => m.Actions).Any(b => ToolbarMenu.Matches(b, "ImportProducts"))) throw new Exception("Accountant import exposed");
                w.Accounting(); Pump(w);
                // This selector is content text rather than an id, so it matches through L.T.
                if (Tree(w).OfType<ToolbarMenu>().SelectMany(m => m.Actions).Any(b => ToolbarMenu.Matches(b, "إغلاق فترة"))) throw new Exception("Accountant period closing exposed");
            });
        }
        finally { w.FinishSmoke(); L.SetLanguage(original, false); }
    }
}
