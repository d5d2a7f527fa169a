/*
 * Exercises drag-and-drop reordering in the POS layout dialog against a fresh database by raising
 * WPF routed drag events directly, with no real mouse input. Run seeds a store with five products
 * and a layout, shows a hidden owner MainWindow, and then passes each scenario to the caller's
 * Check callback. Each scenario builds a PosLayoutWindow and runs its steps inside Drive, which
 * shows the dialog modally off-screen and starts the steps once it has loaded. Drop is the central
 * helper: it aims at a target row, raises DragOver and then Drop, and checks the accepted effect,
 * the DropLine adorner and the rendered row order. All scenarios share one store, so each one
 * starts from the order the previous one saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Bravivia.Core;

namespace Bravivia.Desktop;

internal static class PosLayoutDragSmoke
{
    /// <summary>
    /// Walks the visual tree depth-first in pre-order, with root first. Only realized visual
    /// children are visited, so virtualized rows and the content of unselected tabs are not found.
    /// </summary>
    static IEnumerable<DependencyObject> Children(DependencyObject root)
    {
        yield return root;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var child in Children(VisualTreeHelper.GetChild(root, i))) yield return child;
    }

    /// <summary>
    /// First throws InvalidOperationException when no element has the id, and that exception fails
    /// the running check.
    /// </summary>
    static T Find<T>(DependencyObject root, string id)
        where T : DependencyObject =>
        Children(root).OfType<T>().First(candidate => AutomationProperties.GetAutomationId(candidate) == id);

    static void Pump(Window window)
    {
        // Invoking an empty delegate at ApplicationIdle blocks until the dispatcher has drained
        // higher-priority work such as binding, layout and render. UpdateLayout then forces any
        // measure or arrange that is still pending.
        window.Dispatcher.Invoke(static () => { }, DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }

    static void Click(Button button)
    {
        // The window is captured before the click because a handler such as save may close it;
        // Pump runs only while the window is still visible.
        var window = Window.GetWindow(button);
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        if (window.IsVisible) Pump(window);
    }

    static void Drive(Window window, Action action)
    {
        // Moving the window far off-screen and out of the taskbar keeps it hidden from the user,
        // while it still counts as shown for layout and rendering.
        window.WindowState = WindowState.Normal;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = -20000;
        window.Top = -20000;
        window.ShowInTaskbar = false;
        Exception? failure = null;
        // The steps are deferred to ApplicationIdle after Loaded so that first layout and bindings
        // have finished. They run inside ShowDialog's nested message loop, and closing the window
        // in finally ends that loop. The exception is stored and rethrown after ShowDialog
        // returns, so it reaches the caller instead of the dispatcher.
        window.Loaded += (_, _) => window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () =>
        {
            try
            {
                window.UpdateLayout();
                action();
            }
            catch (Exception exception)
            {
                failure = exception;
            }
            finally
            {
                // Steps that save may already have closed the dialog, so Close is skipped in that
                // case.
                if (window.IsVisible) window.Close();
            }
        });
        window.ShowDialog();
        if (failure is not null) throw failure;
    }

    static void Products(Window window)
    {
        // Single requires exactly one TabControl. Index 1 holds the product grid, which is looked
        // up only after this switch because an unselected tab's content is not in the visual tree.
        Children(window).OfType<TabControl>().Single().SelectedIndex = 1;
        Pump(window);
    }

    /// <summary>
    /// Only rows in the current view are searched, so a row excluded by the search filter is not
    /// found. Single throws when the id is missing or appears more than once.
    /// </summary>
    static DataRowView ById(DataGrid grid, long id) =>
        grid.Items.Cast<DataRowView>().Single(row => (long)row["Id"] == id);

    /// <summary>
    /// Returns a point on the row's horizontal centre, in grid coordinates, 4 px below its top edge
    /// or 4 px above its bottom edge when after is true. For a 30 px row that gives y offsets of 4
    /// or 26. ScrollIntoView followed by UpdateLayout realizes the container, which virtualization
    /// may not have created yet.
    /// </summary>
    static Point PointAt(DataGrid grid, DataRow row, bool after)
    {
        var item = grid.Items.Cast<DataRowView>().Single(candidate => ReferenceEquals(row, candidate.Row));
        grid.ScrollIntoView(item);
        grid.UpdateLayout();
        var container = (DataGridRow)grid.ItemContainerGenerator.ContainerFromItem(item);
        return container.TranslatePoint(new Point(container.ActualWidth / 2,
            after ? container.ActualHeight - 4 : 4), grid);
    }

    static DragEventArgs Routed(DataGrid grid, IDataObject data, Point point, RoutedEvent routed,
        DragDropEffects allowed = DragDropEffects.Move)
    {
        // DragEventArgs has no public constructor, so reflection calls the non-public one with the
        // payload, left-button key state, allowed effects, the grid as target and the point.
        var args = (DragEventArgs)Activator.CreateInstance(typeof(DragEventArgs),
            BindingFlags.Instance | BindingFlags.NonPublic, null,
            [data, DragDropKeyStates.LeftMouseButton, allowed, grid, point], null)!;
        args.RoutedEvent = routed;
        // The grid's handlers run synchronously, so any Effects and Handled values they set can be
        // read from the returned args.
        grid.RaiseEvent(args);
        return args;
    }

    static void Drop(DataGrid grid, DataRow source, DataRow target, bool after)
    {
        var point = PointAt(grid, target, after);
        var data = PosRowDrag.Data(grid, source);
        var over = Routed(grid, data, point, DataGrid.DragOverEvent);
        // A drag the grid accepts must set Move and mark the event handled; either one missing
        // fails the check.
        if (over.Effects != DragDropEffects.Move || !over.Handled)
            throw new Exception("Valid drag did not show a move cursor");
        grid.UpdateLayout();
        var layer = AdornerLayer.GetAdornerLayer(grid);
        // The indicator is matched by the adorner's type name. When the grid has no adorner layer,
        // the empty set also counts as a missing indicator.
        if ((layer?.GetAdorners(grid) ?? []).All(a => a.GetType().Name != "DropLine"))
            throw new Exception("Drop position indicator is absent");
        Routed(grid, data, point, DataGrid.DropEvent);
        Pump(Window.GetWindow(grid));
        // After the drop is processed, every realized row must show the item now at its index.
        AssertRenderedOrder(grid);
        if ((layer?.GetAdorners(grid) ?? []).Any(a => a.GetType().Name == "DropLine"))
            throw new Exception("Drop indicator remained after drop");
    }

    /// <summary>
    /// For each realized, visible row, the container's item must be the view item at the same
    /// index, and the last column's TextBlock must show that item's Name. Unrealized or zero-height
    /// rows are skipped, so only rows on screen are checked, which catches containers still holding
    /// stale data after a reorder.
    /// </summary>
    static void AssertRenderedOrder(DataGrid grid)
    {
        for (var index = 0; index < grid.Items.Count; index++)
        {
            if (grid.ItemContainerGenerator.ContainerFromIndex(index) is not DataGridRow container ||
                !container.IsVisible || container.ActualHeight <= 0)
                continue;
            var expected = (DataRowView)grid.Items[index];
            var rendered = container.Item as DataRowView;
            var name = grid.Columns.Last().GetCellContent(container) as TextBlock;
            if (rendered?.Row == expected.Row && name?.Text == (string)expected["Name"]!) continue;
            throw new Exception($"Visible drag row is stale at {index}: expected {expected["Name"]}, " +
                $"row={rendered?["Name"]}, rendered={name?.Text}");
        }
    }

    static void Render(Window window, string folder, string name)
    {
        // The bitmap size is ActualWidth and ActualHeight truncated to int, rendered at 96 DPI.
        var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight,
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites an existing file of the same name in folder.
        using var stream = File.Create(Path.Combine(folder, name));
        encoder.Save(stream);
    }

    internal static void Run(Action<string, Action> Check, string folder)
    {
        // A Guid in the database file name gives each run its own data. The store is disposed when
        // Run returns.
        using var store = Store.Create(Path.Combine(folder, "pos-drag-" + Guid.NewGuid() + ".db"),
            "اختبار السحب والترتيب", "LBP", "admin", "DragSmoke123");
        store.Login("admin", "DragSmoke123");
        // Passing id 0 creates a new product, and the returned id is used as the row Id in the
        // grids. Products a, c and e share one category and have "Coffee" in their names, which
        // the filter test depends on.
        var a = store.SaveProduct(0, "Coffee Alpha", "DRAG-A", "قهوة", "قطعة", 1000, 0);
        var b = store.SaveProduct(0, "Tea Bravo", "DRAG-B", "شاي", "قطعة", 1000, 0);
        var c = store.SaveProduct(0, "Coffee Charlie", "DRAG-C", "قهوة", "قطعة", 1000, 0);
        var d = store.SaveProduct(0, "Juice Delta", "DRAG-D", "عصير", "قطعة", 1000, 0);
        var e = store.SaveProduct(0, "Coffee Echo", "DRAG-E", "قهوة", "قطعة", 1000, 0);
        // Categories start in seed order 0 to 2, and products a to e in order 0 to 4. Product b is
        // the only hidden product, and the filter test asserts that it stays hidden.
        store.SavePosLayout(new PosLayout([
            new PosCategory("قهوة", 0, true), new PosCategory("شاي", 1, true), new PosCategory("عصير", 2, true)], [
            new PosProduct(a, 0, true),
            new PosProduct(b, 1, false),
            new PosProduct(c, 2, true),
            new PosProduct(d, 3, true),
            new PosProduct(e, 4, true)]));

        // The owner is shown off-screen so that each PosLayoutWindow has a loaded parent.
        var owner = new MainWindow(store)
        {
            WindowState = WindowState.Normal, WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -20000, Top = -20000, ShowInTaskbar = false
        };
        owner.Show();
        Pump(owner);
        try
        {
            // Categories start as X, Y, Z in seed order. Dropping X after Z gives Y, Z, X. Moving
            // up gives Y, X, Z, and moving down returns to Y, Z, X. Dropping X before Y gives X,
            // Y, Z, and dropping Z before Y gives X, Z, Y, the order asserted after save.
            Check("POS categories drag both directions through routed input and remain selected after save", () =>
            {
                PosLayoutWindow dialog = new(owner, store);
                Drive(dialog, () =>
                {
                    var grid = Find<DataGrid>(dialog, "PosCategoryLayout");
                    var first = ((DataRowView)grid.Items[0]).Row;
                    var third = ((DataRowView)grid.Items[2]).Row;
                    Drop(grid, first, third, true);
                    // After the downward drop, the dragged row must stay selected at index 2.
                    if ((string)((DataRowView)grid.SelectedItem)["Name"] != "قهوة" || grid.SelectedIndex != 2)
                        throw new Exception("Category downward drag lost selection: " +
                            $"{grid.SelectedIndex} / {((DataRowView)grid.SelectedItem)["Name"]} / " +
                            string.Join(",", grid.Items.Cast<DataRowView>().Select(r => r["Name"])));
                    Click(Find<Button>(dialog, "MoveCategoryUp"));
                    AssertRenderedOrder(grid);
                    if (grid.SelectedIndex != 1) throw new Exception("Arrow action did not follow the dropped row");
                    Click(Find<Button>(dialog, "MoveCategoryDown"));
                    AssertRenderedOrder(grid);
                    // At this point Items[0] holds the second seeded category, which both later
                    // drops use as the target.
                    third = ((DataRowView)grid.Items[0]).Row;
                    Drop(grid, first, third, false);
                    if (grid.SelectedIndex != 0) throw new Exception("Category upward drag failed");
                    first = ((DataRowView)grid.Items[2]).Row;
                    Drop(grid, first, third, false);
                    Click(Find<Button>(dialog, "SavePosLayout"));
                });
                if (!store.GetPosLayout().Categories.OrderBy(r => r.Order).Select(r => r.Name)
                        .SequenceEqual(["قهوة", "عصير", "شاي"]))
                    throw new Exception("Category drag order was not saved");
            });

            // Filtering on "Coffee" shows a, c and e, which sit in slots 0, 2 and 4. Dropping e
            // before a reorders the visible rows to e, a, c inside those same slots. Hidden b and
            // d keep slots 1 and 3, which gives e, b, a, d, c.
            Check("Filtered POS product dragging preserves hidden slots and visibility and restores on reopen", () =>
            {
                PosLayoutWindow dialog = new(owner, store);
                Drive(dialog, () =>
                {
                    Products(dialog);
                    var grid = Find<DataGrid>(dialog, "PosProductLayout");
                    var search = Find<TextBox>(dialog, "PosLayoutProductSearch");
                    search.Text = "Coffee";
                    Pump(dialog);
                    var beforeItems = grid.ItemsSource;
                    Drop(grid, ById(grid, e).Row, ById(grid, a).Row, false);
                    // The grid must still use the same ItemsSource after the drop, which shows the
                    // rows were reordered in place, and e must stay selected.
                    if (!ReferenceEquals(beforeItems, grid.ItemsSource) || (long)((DataRowView)grid.SelectedItem)["Id"] != e)
                        throw new Exception("Dragging replaced table or lost product selection");
                    search.Clear();
                    Pump(dialog);
                    if (!grid.Items.Cast<DataRowView>().Select(r => (long)r["Id"])
                            .SequenceEqual([e, b, a, d, c]) || (bool)ById(grid, b)["Visible"])
                        throw new Exception("Filtered drag moved excluded rows or changed visibility");
                    Click(Find<Button>(dialog, "SavePosLayout"));
                });
                // A new dialog reads the layout back from the store, so this confirms the saved
                // order rather than the in-memory table.
                PosLayoutWindow reopened = new(owner, store);
                Drive(reopened, () =>
                {
                    Products(reopened);
                    var grid = Find<DataGrid>(reopened, "PosProductLayout");
                    if (!grid.Items.Cast<DataRowView>().Select(r => (long)r["Id"]).SequenceEqual([e, b, a, d, c]))
                        throw new Exception("Product drag did not persist");
                });
            });

            Check("POS drag ignores checkboxes, headers, incidental movement, external and cross-table drops", () =>
            {
                PosLayoutWindow dialog = new(owner, store);
                Drive(dialog, () =>
                {
                    var categories = Find<DataGrid>(dialog, "PosCategoryLayout");
                    var category = ((DataRowView)categories.Items[0]).Row;
                    Products(dialog);
                    var products = Find<DataGrid>(dialog, "PosProductLayout");
                    var source = ById(products, e);
                    products.ScrollIntoView(source);
                    products.UpdateLayout();
                    var row = (DataGridRow)products.ItemContainerGenerator.ContainerFromItem(source);
                    var checkbox = Children(row).OfType<CheckBox>().First();
                    var text = Children(row).OfType<TextBlock>().First(t => t.Text == "Coffee Echo");
                    var header = Children(products).OfType<DataGridColumnHeader>().First();
                    DataRow? ignored;
                    // A drag may not start from a checkbox or a column header. Starting from the
                    // name text must succeed and report that row.
                    if (PosRowDrag.CanStart(checkbox, products, out ignored) ||
                        PosRowDrag.CanStart(header, products, out ignored) ||
                        !PosRowDrag.CanStart(text, products, out var name) ||
                        !ReferenceEquals(source.Row, name)) throw new Exception("Drag gesture interferes with controls or cannot start from name");
                    // A move of (1,1) from the origin must stay under the drag threshold, while a
                    // horizontal move of 30 px must pass it.
                    if (PosRowDrag.PastThreshold(default, new Point(1, 1)) ||
                        !PosRowDrag.PastThreshold(default, new Point(30, 0))) throw new Exception("Drag movement threshold failed");
                    var before = products.Items.Cast<DataRowView>().Select(r => (long)r["Id"]).ToArray();
                    var point = PointAt(products, ById(products, c).Row, true);
                    // Both plain text and a payload from the category grid must be refused with
                    // None. The drop is raised anyway, and the later order check proves it changed
                    // nothing.
                    IDataObject[] foreign = [new DataObject(DataFormats.Text, "unrelated"), PosRowDrag.Data(categories, category)];
                    foreach (var data in foreign)
                    {
                        if (Routed(products, data, point, DataGrid.DragOverEvent).Effects != DragDropEffects.None)
                            throw new Exception("Foreign drag was accepted");
                        Routed(products, data, point, DataGrid.DropEvent);
                    }
                    // A drop that allows only Copy must also be refused and must leave the order
                    // as it was.
                    if (Routed(products, PosRowDrag.Data(products, source.Row), point, DataGrid.DropEvent,
                            DragDropEffects.Copy).Effects != DragDropEffects.None ||
                        !before.SequenceEqual(products.Items.Cast<DataRowView>().Select(r => (long)r["Id"])))
                        throw new Exception("Rejected drop changed order");
                    // Dropping a row on itself still passes Drop's checks for the Move effect and
                    // indicator, but it must not change the order.
                    Drop(products, source.Row, source.Row, true);
                    if (!before.SequenceEqual(products.Items.Cast<DataRowView>().Select(r => (long)r["Id"])))
                        throw new Exception("Dropping on itself changed order");
                });
            });

            Check("POS compact RTL drag editor saves immediately and explicit undo restores opening order", () =>
            {
                // The opening product order is read from the store so that later checks can
                // compare against both autosave and undo.
                var before = store.GetPosLayout().Products.OrderBy(r => r.Order).Select(r => r.Id).ToArray();
                PosLayoutWindow dialog = new(owner, store)
                {
                    Width = 640,
                    Height = 480
                };
                Drive(dialog, () =>
                {
                    Products(dialog);
                    var products = Find<DataGrid>(dialog, "PosProductLayout");
                    Drop(products, ById(products, c).Row, ById(products, e).Row, false);
                    var save = Find<Button>(dialog, "SavePosLayout");
                    // The save button's bounds are mapped into dialog coordinates to check that it
                    // fits inside the 640 by 480 window.
                    var saveBounds = save.TransformToAncestor(dialog).TransformBounds(new Rect(save.RenderSize));
                    if (products.FlowDirection != FlowDirection.RightToLeft || products.ActualHeight < 150 ||
                        saveBounds.Bottom > dialog.ActualHeight || saveBounds.Right > dialog.ActualWidth ||
                        saveBounds.Left < 0)
                        throw new Exception("Compact drag window clips its table or actions: " + products.ActualHeight);
                    // The store must already hold a different order before any save click, which
                    // shows that the drop saved itself.
                    if (before.SequenceEqual(store.GetPosLayout().Products.OrderBy(r => r.Order).Select(r => r.Id)))
                        throw new Exception("Drag order did not save automatically");
                    Render(dialog, folder, "79-pos-drag-compact.png");
                    Click(Find<Button>(dialog, "UndoPosLayout"));
                });
                if (!before.SequenceEqual(store.GetPosLayout().Products.OrderBy(r => r.Order).Select(r => r.Id)))
                    throw new Exception("Explicit undo did not restore the original drag order");
            });

            Check("Dragging near the bottom edge automatically scrolls a long POS product list", () =>
            {
                // Forty-five more products in a new category make the list taller than the
                // viewport, so there is room to scroll.
                for (var index = 0; index < 45; index++) store.SaveProduct(0, "Additional " + index.ToString("00"),
                    "DRAG-LONG-" + index, "أصناف إضافية", "قطعة", 1000, 0);
                PosLayoutWindow dialog = new(owner, store)
                {
                    Width = 640,
                    Height = 480
                };
                Drive(dialog, () =>
                {
                    Products(dialog);
                    var grid = Find<DataGrid>(dialog, "PosProductLayout");
                    var source = ((DataRowView)grid.Items[0]).Row;
                    var scroller = Children(grid).OfType<ScrollViewer>().First();
                    scroller.ScrollToTop();
                    Pump(dialog);
                    // The drop point is 12 px above the grid's bottom edge, inside the zone that
                    // should trigger auto-scroll.
                    var point = new Point(grid.ActualWidth / 2, grid.ActualHeight - 12);
                    IDataObject data = PosRowDrag.Data(grid, source);
                    var before = scroller.VerticalOffset;
                    var entered = Routed(grid, data, point, DataGrid.DragOverEvent);
                    if (entered.Effects != DragDropEffects.Move)
                        throw new Exception("Bottom-edge drag not accepted");
                    var frame = new DispatcherFrame();
                    var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(260) };
                    timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
                    timer.Start();
                    // PushFrame runs a nested message loop for about 260 ms, letting the grid's
                    // dispatcher timers scroll the list without blocking the thread. The timer's
                    // Tick stops it and ends the frame.
                    Dispatcher.PushFrame(frame);
                    Pump(dialog);
                    if (scroller.VerticalOffset <= before) throw new Exception("Long list did not auto-scroll");
                    Routed(grid, data, point, DataGrid.DropEvent);
                    Pump(dialog);
                    AssertRenderedOrder(grid);
                    // The source started in Order 0, so a nonzero Order shows the drop after
                    // scrolling moved it.
                    if ((int)source["Order"] == 0) throw new Exception("Scrolled drop did not move its product");
                });
            });
        }
        finally
        {
            // Runs whether or not a check throws.
            owner.FinishSmoke();
        }
    }
}
