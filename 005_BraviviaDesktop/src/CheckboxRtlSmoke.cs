/*
 * Smoke checks for checkbox rendering in right-to-left and left-to-right layouts, run through a
 * caller-supplied Check(name, action) callback. Each check builds a window, and Drive shows it
 * off-screen, pumps the dispatcher so layout and bindings settle, runs assertions, and always
 * closes it. The assertions find named parts of the checkbox template and compare their positions
 * after transforming them to window coordinates, so mirroring shows up as flipped X values. Input
 * is simulated with routed key events and the automation toggle pattern, and PNG snapshots are
 * written into the given folder.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Bravivia.Desktop;
internal static class CheckboxRtlSmoke {
    /// <summary>
    /// Depth-first walk of the visual tree that yields the root first, then each child subtree in
    /// order.
    /// </summary>
    private static IEnumerable<DependencyObject> Children(DependencyObject root) {
        yield return root;
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            foreach (DependencyObject child in Children(VisualTreeHelper.GetChild(root, index)))
                yield return child;
    }
    private static void Pump(Window window) {
        // An empty delegate queued at ApplicationIdle returns only after higher-priority work such
        // as layout, binding and render has run.
        window.Dispatcher.Invoke(delegate { }, DispatcherPriority.ApplicationIdle);
        window.UpdateLayout();
    }
    private static void Drive(Window window, Action action) {
        window.WindowState = WindowState.Normal;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        // Placing the window far off-screen and out of the taskbar lets it really show and lay out
        // without appearing to the user.
        window.Left = -20000; window.Top = -20000; window.ShowInTaskbar = false;
        try { window.Show(); Pump(window); action(); }
        finally { window.Close(); }
    }
    private static T Part<T>(CheckBox check, string name) where T : FrameworkElement {
        // FindName needs the checkbox as templated parent; a missing part or one of another type
        // both throw.
        if (check.Template.FindName(name, check) is not T part)
            throw new System.Exception("Missing shared checkbox template part: " + name);
        return part;
    }
    private static Rect Bounds(FrameworkElement item, Window window) =>
        item.TransformToAncestor(window).TransformBounds(new Rect(item.RenderSize));
    /// <summary>
    /// When label is true it also checks that the box sits on the reading-direction start side of
    /// the label.
    /// </summary>
    private static void AssertTick(CheckBox check, Window window, bool label) {
        System.Windows.Shapes.Path mark = Part<System.Windows.Shapes.Path>(check, "CheckMark");
        if (check.IsChecked != true || mark.Visibility != Visibility.Visible)
            throw new System.Exception("Checked state did not display a tick");
        var transform = mark.TransformToAncestor(window);
        // Two points on the tick's stroke in its own coordinates. Unmirrored, (2,8) to (14,3) goes
        // right and up, so finish.X is greater and finish.Y smaller; a mirroring transform maps X
        // to width minus X, making finish.X less than start.X and failing the check.
        Point start = transform.Transform(new Point(2, 8));
        Point finish = transform.Transform(new Point(14, 3));
        if (finish.X <= start.X || finish.Y >= start.Y)
            throw new System.Exception("Tick is mirrored in the rendered RTL visual tree");
        if (label) {
            Rect box = Bounds(Part<Border>(check, "CheckBoxBorder"), window);
            Rect text = Bounds(Part<ContentPresenter>(check, "CheckLabel"), window);
            bool rightToLeft = check.FlowDirection == FlowDirection.RightToLeft;
            // In right-to-left the box must lie wholly right of the label text, in left-to-right
            // wholly left of it; touching edges pass.
            if (rightToLeft ? box.Left < text.Right : box.Right > text.Left)
                throw new System.Exception("Checkbox label and box are not arranged in the control reading direction");
        }
    }
    private static void Space(CheckBox check, Window window) {
        // Waits up to 3000 ms for physical modifiers and Space to be released so held real keys
        // cannot mix with the simulated press.
        long deadline = Environment.TickCount64 + 3000;
        while ((Keyboard.Modifiers != ModifierKeys.None || Keyboard.IsKeyDown(Key.Space))
               && Environment.TickCount64 < deadline) {
            // Each pass pushes a nested frame that a 25 ms timer ends, keeping the dispatcher
            // running while the keyboard state is polled.
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer {
                Interval = System.TimeSpan.FromMilliseconds(25)
            };
            timer.Tick += (_, _) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }
        if (Keyboard.Modifiers != ModifierKeys.None || Keyboard.IsKeyDown(Key.Space))
            throw new System.Exception("Plain Space smoke needs released physical keys; modifiers="
                + Keyboard.Modifiers + ", space=" + Keyboard.IsKeyDown(Key.Space));
        check.Focus();
        Pump(window);
        if (!check.IsKeyboardFocused)
            throw new System.Exception("Checkbox cannot receive keyboard focus");
        var source = PresentationSource.FromVisual(check);
        // KeyDown then KeyUp are both raised because a checkbox toggles on the release of a Space
        // it saw pressed; either alone leaves the state unchanged.
        check.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, Key.Space) {
            RoutedEvent = Keyboard.KeyDownEvent
        });
        check.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, Key.Space) {
            RoutedEvent = Keyboard.KeyUpEvent
        });
        Pump(window);
    }
    private static void Render(Window window, string path) {
        // Width and height round up, so an actual width of 619.5 gives a 620-pixel bitmap at 96
        // DPI.
        var bitmap = new RenderTargetBitmap((int)System.Math.Ceiling(window.ActualWidth),
            (int)System.Math.Ceiling(window.ActualHeight), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
    public static void Run(System.Action<string, System.Action> Check, string folder) {
        Check.Invoke("Arabic checkboxes keep labels on the left and an unmirrored tick; Space toggles and exposes keyboard focus", () => {
            var check = new CheckBox { Content = "إظهار الأسعار على بطاقات الأصناف", IsChecked = true };
            // The second box is pinned left-to-right so both directions are asserted whatever
            // direction the first one inherits.
            var ltr = new CheckBox { Content = "Show prices", FlowDirection = FlowDirection.LeftToRight, IsChecked = true };
            var panel = new StackPanel { Margin = new Thickness(24), Children = { Ui.Text("خيارات العرض", 22, true), check, ltr } };
            var window = new Window { Title = "اتجاه مربعات الاختيار", Width = 620, Height = 300, Content = panel };
            Drive(window, () => {
                AssertTick(check, window, true); AssertTick(ltr, window, true);
                // The first Space takes the checked box to unchecked; the second brings it back so
                // the tick and focus cue can be checked again.
                Space(check, window);
                if (check.IsChecked != false || Part<System.Windows.Shapes.Path>(check, "CheckMark").Visibility != Visibility.Collapsed)
                    throw new System.Exception("Space did not uncheck and hide the glyph");
                Space(check, window); AssertTick(check, window, true);
                // Opacity 1 on the focus border is read as the visible keyboard focus cue after a
                // key-driven toggle.
                if (Part<Border>(check, "CheckFocus").Opacity != 1)
                    throw new System.Exception("Keyboard focus is not visible");
                Render(window, System.IO.Path.Combine(folder, "99-checkbox-rtl.png"));
            });
        });

        Check.Invoke("Checkbox tri-state, disabled appearance and live theme changes preserve readable non-mirrored glyphs", () => {
            // Kept so the finally block can restore the theme even when an assertion throws.
            string original = Themes.Current;
            // A three-state box starting at null must show the dash part and hide the tick.
            var check = new CheckBox { Content = "إظهار الصنف في نقطة البيع", IsThreeState = true, IsChecked = null };
            var window = new Window { Width = 550, Height = 250,
                Content = new StackPanel { Margin = new Thickness(24), Children = { check } } };
            try {
                Drive(window, () => {
                    if (Part<Rectangle>(check, "IndeterminateMark").Visibility != Visibility.Visible
                        || Part<System.Windows.Shapes.Path>(check, "CheckMark").Visibility != Visibility.Collapsed)
                        throw new System.Exception("Indeterminate state lost its dash");
                    check.IsChecked = true;
                    foreach (string theme in new[] { "blue", "multi-bootstrap", "gold" }) {
                        Themes.Apply(theme); Pump(window);
                        AssertTick(check, window, true);
                        // The box fill must match the active theme's Accent brush and the tick
                        // stroke must stay white; a brush that is not a SolidColorBrush fails here
                        // with a cast exception.
                        if (((SolidColorBrush)Part<Border>(check, "CheckBoxBorder").Background).Color
                            != ((SolidColorBrush)Themes.Brush("Accent")).Color
                            || ((SolidColorBrush)((Shape)Part<System.Windows.Shapes.Path>(check, "CheckMark")).Stroke).Color
                            != Colors.White)
                            throw new System.Exception("Checkbox does not follow the active theme");
                    }
                    check.IsEnabled = false; Pump(window);
                    // A disabled box must fade its root to 0.5 and refuse focus, so Focus() must
                    // return false.
                    if (Part<Grid>(check, "CheckRoot").Opacity != 0.5 || check.Focus())
                        throw new System.Exception("Disabled checkbox is not visually and interactively disabled");
                });
            } finally { Themes.Apply(original); }
        });

        Check.Invoke("Generated and POS arrangement checkbox cells use the shared glyph in display and editing modes without breaking binding", () => {
            // A bool column is what makes the grid produce a checkbox column; Single() fails
            // unless there is exactly one.
            var table = new DataTable();
            table.Columns.Add("يظهر", typeof(bool));
            table.Columns.Add("الاسم");
            table.Rows.Add(true, "قهوة"); table.Rows.Add(false, "شاي");
            var grid = Ui.Grid(table); grid.IsReadOnly = false;
            var window = new Window { Width = 600, Height = 320, Content = grid };
            Drive(window, () => {
                var column = grid.Columns.OfType<DataGridCheckBoxColumn>().Single();
                var view = table.DefaultView;
                grid.UpdateLayout();
                var cell = (CheckBox)column.GetCellContent(view[0]);
                AssertTick(cell, window, false);
                // The display-mode box must not take clicks or focus, otherwise it would intercept
                // row selection.
                if (cell.IsHitTestVisible || cell.Focusable)
                    throw new System.Exception("Display checkbox stole the row's selection input");
                // BeginEdit only succeeds with the row selected and the current cell set to the
                // checkbox column.
                grid.SelectedItem = view[0];
                grid.CurrentCell = new DataGridCellInfo(view[0], column);
                if (!grid.BeginEdit()) throw new System.Exception("Cannot edit checkbox cell");
                Pump(window);
                var editing = (CheckBox)column.GetCellContent(view[0]);
                AssertTick(editing, window, false);
                ((IToggleProvider)UIElementAutomationPeer.CreatePeerForElement(editing)
                    .GetPattern(PatternInterface.Toggle)).Toggle();
                // Committing the cell and then the row pushes the edited value through the row
                // view into the DataTable; row 0 starts true and must read false after the toggle.
                grid.CommitEdit(DataGridEditingUnit.Cell, true);
                grid.CommitEdit(DataGridEditingUnit.Row, true);
                Pump(window);
                if ((bool)table.Rows[0]["يظهر"])
                    throw new System.Exception("Grid checkbox edit did not update the underlying row");
            });

            // A fresh database file named with a new GUID keeps repeated runs from reusing earlier
            // data; the saved product gives the layout window an item to arrange.
            using var store = Bravivia.Core.Store.Create(System.IO.Path.Combine(folder, "checkbox-layout-" + System.Guid.NewGuid().ToString("N") + ".db"), "اختبار الاتجاه", "LBP", "admin", "SmokeOnly123");
            store.Login("admin", "SmokeOnly123", false); store.SaveProduct(0, "قهوة", "CB-COFFEE", "مشروبات", "قطعة", 50000, 0, true, "stock");
            var owner = new Window { Width = 700, Height = 450 };
            Drive(owner, () => {
                var layout = new PosLayoutWindow(owner, store);
                // The owner is already shown when the layout window opens, since the inner Drive
                // runs inside the outer one.
                Drive(layout, () => {
                    var checks = Children(layout).OfType<CheckBox>().Where(item => item.IsVisible).ToList();
                    if (checks.Count == 0) throw new System.Exception("No visible arrangement checkbox cells");
                    // Only visible, checked boxes are checked for the tick; grid cells skip the
                    // label-side check.
                    foreach (CheckBox arrangementCheck in checks.Where(item => item.IsChecked == true)) AssertTick(arrangementCheck, layout, false);
                    Render(layout, System.IO.Path.Combine(folder, "99-checkbox-pos-layout.png"));
                });
            });
        });
    }
}
