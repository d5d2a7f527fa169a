/*
 * Attaches keyboard shortcuts and a right-click menu of row actions to DataGrid controls, and
 * stores each grid's current action array in an attached property. Configure subscribes the mouse
 * and key handlers once per grid and rebuilds the context menu on every call. Add, Toolbar and
 * Default all go through Configure, so each call replaces the grid's earlier action set. Open
 * shows that menu under the selected row, OpenOnDoubleClick runs one action when a row is
 * left-double-clicked, and DialogKeys adds F9 and Escape handling to windows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace Bravivia.Desktop;

static class KeyboardActions
{
    /// <summary>
    /// The handlers read this array when a key is pressed, so a later Configure call changes which
    /// actions the keys trigger without subscribing the handlers again.
    /// </summary>
    static readonly DependencyProperty ActionsProperty =
        DependencyProperty.RegisterAttached("Actions", typeof(RowAction[]), typeof(KeyboardActions));

    public static void Configure(DataGrid grid, params RowAction[] actions)
    {
        // Handlers are added only while no array is stored, so repeated Configure calls on one
        // grid don't stack duplicate handlers.
        if (grid.GetValue(ActionsProperty) is null)
        {
            grid.PreviewMouseDown += (_, e) =>
            {
                if (e.ChangedButton != MouseButton.Right) return;
                // Walks up from the clicked element so that a right-click on any cell content
                // selects and focuses its row before the context menu opens.
                for (var node = e.OriginalSource as DependencyObject; node is not null; node = Parent(node))
                    if (node is DataGridRow row) { grid.SelectedItem = row.Item; row.Focus(); return; }
            };
            grid.PreviewKeyDown += (_, e) =>
            {
                // The Apps key or Shift+F10 opens the row menu before the text-box and read-only
                // checks below, so it also works while editing.
                if (e.Key == Key.Apps || (e.Key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift))
                { e.Handled = true; Open(grid); return; }
                // Keys typed into text boxes or combo boxes, and all keys in editable grids, are
                // left to the controls.
                if (e.OriginalSource is TextBox or ComboBox || !grid.IsReadOnly) return;
                if (Keyboard.Modifiers == ModifierKeys.None && e.Key is Key.Up or Key.Down)
                {
                    if (grid.Items.Count > 0)
                    {
                        // With 5 items and SelectedIndex 4, Down gives Clamp(5,0,4)=4. With no
                        // selection (-1), Down gives 0 and Up gives Clamp(-2,0,4)=0.
                        grid.SelectedIndex = Math.Clamp(grid.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, grid.Items.Count - 1);
                        grid.ScrollIntoView(grid.SelectedItem);
                    }
                    e.Handled = true;
                    return;
                }
                // The first action whose key and exact modifier set both match wins. Actions with
                // Key.None are reachable only from the menu.
                RowAction? action = grid.GetValue(ActionsProperty) is RowAction[] all
                    ? all.FirstOrDefault(b => b.Key != Key.None && b.Key == e.Key && b.Modifiers == Keyboard.Modifiers) : null;
                // Actions run only when a row is selected.
                if (action is not null && grid.SelectedItem is not null) { e.Handled = true; Ui.Try(action.Run); }
            };
        }
        grid.SetValue(ActionsProperty, actions);
        var menu = new ContextMenu { FlowDirection = L.Flow };
        AutomationProperties.SetAutomationId(menu, "RowActions");
        foreach (var action in actions)
        {
            // Key.Enter shares its value with Key.Return, so the name is spelled out instead of
            // taken from ToString.
            string name = action.Key == Key.Enter ? "Enter" : action.Key.ToString();
            // For example, Control with Key.T shows "Ctrl+T", a bare Delete shows "Delete", and
            // Key.None shows no gesture.
            var item = new MenuItem { Header = action.Label, InputGestureText = action.Key == Key.None ? "" :
                (action.Modifiers == ModifierKeys.None ? "" : action.Modifiers.ToString().Replace("Control", "Ctrl") + "+") + name };
            item.Click += (_, _) => Ui.Try(action.Run);
            menu.Items.Add(item);
        }
        menu.Opened += (_, _) =>
        {
            // Items are enabled only while a row is selected, and this is checked again each time
            // the menu opens.
            foreach (MenuItem item in menu.Items) item.IsEnabled = grid.SelectedItem is not null;
        };
        grid.ContextMenu = menu;
    }

    /// <summary>
    /// Visual parents are used where they exist so the walk passes through templates. Content
    /// elements that are not visuals fall back to their logical parent, since VisualTreeHelper does
    /// not accept them.
    /// </summary>
    static DependencyObject? Parent(DependencyObject node) => node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);

    public static void Add(DataGrid grid, params RowAction[] actions)
    {
        // With nothing stored, this starts from an empty array. The combined list then replaces
        // the menu through Configure.
        var current = (RowAction[]?)grid.GetValue(ActionsProperty) ?? [];
        Configure(grid, [.. current, .. actions]);
    }

    public static void OpenOnDoubleClick(DataGrid grid, Action action)
    {
        // Passing true makes the handler run even when a control inside the grid has already
        // handled the double-click.
        grid.AddHandler(Control.MouseDoubleClickEvent, new MouseButtonEventHandler((_, e) =>
        {
            if (e.ChangedButton != MouseButton.Left) return;
            // The walk stops at the grid itself. Double-clicks on headers, scroll bars, buttons or
            // inputs do nothing.
            for (var node = e.OriginalSource as DependencyObject; node is not null && node != grid; node = Parent(node))
            {
                if (node is DataGridColumnHeader or ScrollBar or ButtonBase or TextBox or ComboBox) return;
                if (node is DataGridRow row)
                {
                    // A row whose container belongs to a different ItemsControl, such as a nested
                    // grid, ends the walk without running the action.
                    if (ItemsControl.ItemsControlFromItemContainer(row) != grid) break;
                    grid.SelectedItem = row.Item;
                    e.Handled = true;
                    Ui.Try(action);
                    return;
                }
            }
        }), true);
    }

    public static void Open(DataGrid grid)
    {
        // With no selection, the first row is selected. An empty grid returns without opening
        // anything.
        if (grid.SelectedItem is null && grid.Items.Count > 0) grid.SelectedIndex = 0;
        if (grid.SelectedItem is null) return;
        grid.ScrollIntoView(grid.SelectedItem);
        // Forces layout so the scrolled-to row's container exists for ContainerFromItem. If it is
        // still missing, the menu is placed on the grid.
        grid.UpdateLayout();
        var menu = grid.ContextMenu;
        if (menu is null) return;
        menu.PlacementTarget = (grid.ItemContainerGenerator.ContainerFromItem(grid.SelectedItem) as UIElement) ?? grid;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
        // Focusing the first item is queued on the dispatcher, because the menu's item containers
        // are generated only after the popup opens.
        menu.Dispatcher.BeginInvoke(() =>
        {
            if (menu.Items.Count > 0 && menu.ItemContainerGenerator.ContainerFromIndex(0) is MenuItem item)
                item.Focus();
        });
    }

    /// <summary>
    /// Installs a single Enter-bound action that shows the selected row's fields in a modal dialog.
    /// </summary>
    public static void Default(DataGrid grid) => Configure(grid,
        new RowAction("عرض السطر", () =>
        {
            var selected = grid.SelectedItem;
            var panel = new StackPanel();
            // A DataRowView lists every visible column except one excluded column name. Any other
            // object lists only its readable properties whose names are keys in the label map.
            if (selected is DataRowView view)
            {
                foreach (DataColumn column in Ui.VisibleColumns(view.Row.Table))
                    if (column.ColumnName != "الرقم") panel.Children.Add(Ui.Text($"{column.ColumnName}: {view[column.ColumnName]}", 16));
            }
            else if (selected is not null)
            {
                var labels = new Dictionary<string, string>
                {
                    ["Id"] = "الرقم", ["Name"] = "الصنف", ["Product"] = "الصنف", ["Quantity"] = "الكمية",
                    ["Unit"] = "الوحدة", ["Price"] = "السعر", ["Total"] = "الإجمالي", ["Batch"] = "الدفعة",
                    ["Expiry"] = "الصلاحية", ["Expected"] = "المتوقع", ["Actual"] = "المعدود", ["Cost"] = "التكلفة",
                    ["Account"] = "الحساب", ["Debit"] = "مدين", ["Credit"] = "دائن"
                };
                foreach (var property in selected.GetType().GetProperties().Where(p => p.CanRead && labels.ContainsKey(p.Name)))
                    panel.Children.Add(Ui.Text($"{labels[property.Name]}: {property.GetValue(selected)}", 16));
            }
            Window dialog = new() { Owner = Window.GetWindow(grid), Title = L.T("تفاصيل السطر"), Width = 650, Height = 520, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            DockPanel content = new() { Margin = new Thickness(20) };
            var close = Ui.Button("إغلاق", dialog.Close); DockPanel.SetDock(close, Dock.Bottom);
            content.Children.Add(close); content.Children.Add(Ui.Scroll(panel));
            dialog.Content = content; dialog.ShowDialog();
        }, Key.Enter));
    public static void Toolbar(DataGrid grid, Panel toolbar, params string[] labels)
    {
        RowAction[]? actions = grid.GetValue(ActionsProperty) as RowAction[];
        var list = new List<RowAction>();
        // Only the first stored action is carried over. The toolbar's buttons supply the rest.
        if (actions is not null) list.Add(actions[0]);
        // Buttons are matched by comparing their string content with each label passed through
        // L.T.
        foreach (Button button in toolbar.Children.OfType<Button>().Where(b => b.Content is string text && labels.Any(label => L.T(label) == text)))
        {
            string label = labels.First(label => L.T(label) == (string?)button.Content);
            // The key comes from the label's prefix or substrings, checked in this order, with
            // Key.T as the fallback. Two labels that map to the same key are both bound, but only
            // the first one added triggers from the keyboard.
            Key key = label.StartsWith("تعديل") ? Key.F2 : label.StartsWith("حذف") ? Key.Delete : label.StartsWith("تفاصيل") ? Key.Enter : label.Contains("مرتجع") || label.Contains("عكس") || label.Contains("الوصفة") ? Key.R : label.Contains("تسديد") ? Key.U : label.Contains("رصيد") ? Key.I : label.Contains("وحدات") ? Key.O : label.Contains("حساب") ? Key.L : label.Contains("PIN") ? Key.K : Key.T;
            // A toolbar Enter action replaces the carried-over Enter action, so Enter maps to a
            // single action.
            if (key == Key.Enter) list.RemoveAll(a => a.Key == Key.Enter);
            // The action raises the button's Click only while the button is enabled and visible.
            // Enter, Delete and F2 are bound bare, and all other keys need Ctrl.
            list.Add(new(label, () => { if (button.IsEnabled && button.Visibility == Visibility.Visible) button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); }, key, key is Key.Enter or Key.Delete or Key.F2 ? ModifierKeys.None : ModifierKeys.Control));
        }
        Configure(grid, [.. list]);
    }

    public static void DialogKeys(Window window) => window.PreviewKeyDown += (_, e) =>
    {
        // Walks the owner chain so that F9 reaches the MainWindow's Lock even from nested dialogs.
        if (e.Key == Key.F9)
            for (var owner = window; owner is not null; owner = owner.Owner)
                if (owner is MainWindow main) { e.Handled = true; main.Lock(); return; }
        // Escape closes any other window, while the main and login windows ignore it.
        if (e.Key == Key.Escape && window is not MainWindow and not LoginWindow) { e.Handled = true; window.Close(); }
    };
}
