/*
 * Collapses a set of existing toolbar buttons into one drop-down button whose context menu shows
 * one item per button. Group removes the matching buttons from a panel and inserts the menu where
 * the first of them stood. The buttons stay alive in Actions: each menu item binds to its button's
 * Visibility, re-reads IsEnabled whenever the menu opens, and on click re-raises the button's own
 * Click, so command logic stays on the original button.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Bravivia.Desktop;

/// <summary>Compact menu over actual command buttons; visibility/enabled state remain single-sourced.</summary>
internal sealed class ToolbarMenu : Button
{
    /// <summary>
    /// The grouped buttons, no longer in the panel after Group; the smoke test reaches them only
    /// through this list.
    /// </summary>
    internal IReadOnlyList<Button> Actions { get; }
    /// <summary>
    /// Extra gate checked both when items are enabled on opening and again at click time; it
    /// defaults to allowing every button.
    /// </summary>
    private readonly Func<Button, bool> _allowed;

    public ToolbarMenu(string label, string id, IReadOnlyList<Button> actions, bool primary, Func<Button, bool>? allowed = null)
    {
        Actions = actions;
        _allowed = allowed ?? (_ => true);
        // Implicit styles key on the exact type, so the default Button style is referenced
        // explicitly or this derived button would not get it.
        SetResourceReference(StyleProperty, typeof(Button)); Padding = new Thickness(10, 6, 10, 6);
        if (!primary) { SetResourceReference(BackgroundProperty, "AccentSoft"); SetResourceReference(ForegroundProperty, "Accent"); }
        var caption = L.T(label);
        Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { new TextBlock { Text = caption }, new TextBlock { Text = "▾", Margin = new Thickness(8, 0, 0, 0) } } };
        AutomationProperties.SetAutomationId(this, id); AutomationProperties.SetName(this, caption); ToolTip = caption;
        var menu = new ContextMenu { FlowDirection = L.Flow, PlacementTarget = this, Placement = PlacementMode.Bottom, MaxHeight = 420 };
        ContextMenu = menu;
        foreach (var action in actions)
        {
            // Tag keeps the source button so the Opened handler and the smoke test can map an item
            // back to it.
            var item = new MenuItem { Header = action.Content, MinHeight = 36, Padding = new Thickness(10, 5, 10, 5), Tag = action };
            AutomationProperties.SetAutomationId(item, AutomationProperties.GetAutomationId(action));
            item.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("Visibility") { Source = action });
            if (Themes.ButtonRole(action.Content?.ToString() ?? "") == "Danger") item.SetResourceReference(ForegroundProperty, "Danger");
            // The menu, the button's enabled and visible state and the gate are checked again
            // here, so a change after opening still blocks the command.
            item.Click += (_, e) => { e.Handled = true; ContextMenu!.IsOpen = false; if (IsEnabled && action.IsEnabled && action.Visibility == Visibility.Visible && _allowed(action)) action.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); };
            ContextMenu!.Items.Add(item);
        }
        // Enabled state is computed on each opening rather than bound because it combines the
        // button's IsEnabled with the gate; the casts hold because only MenuItems tagged with
        // Buttons are added above.
        ContextMenu.Opened += (_, _) => { foreach (MenuItem item in ContextMenu.Items) item.IsEnabled = ((Button)item.Tag).IsEnabled && _allowed((Button)item.Tag); };
        Click += (_, _) => Open();
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Down) { e.Handled = true; Open(); } };
    }

    internal void Open()
    {
        ContextMenu!.IsOpen = true;
        // Focus is queued after the open request; if no item is enabled and visible, nothing gets
        // focus.
        Dispatcher.BeginInvoke(() => ContextMenu.Items.OfType<MenuItem>().FirstOrDefault(i => i.IsEnabled && i.Visibility == Visibility.Visible)?.Focus());
    }

    /// <summary>
    /// A selector matches either the automation id or, compared as text, the button content against
    /// L.T of the selector.
    /// </summary>
    internal static bool Matches(Button button, string selector) =>
        AutomationProperties.GetAutomationId(button) == selector || button.Content?.ToString() == L.T(selector);

    /// <summary>Whether the button matches any of the selectors.</summary>
    internal static bool HasAction(Button button, params string[] selectors) => selectors.Any(s => Matches(button, s));

    /// <summary>Replaces adjacent page actions with one visible, categorized menu while retaining command bindings.</summary>
    internal static ToolbarMenu? Group(Panel panel, string label, string id, string[] selectors, bool primary = false,
        Func<Button, bool>? allowed = null, Func<Button, bool>? itemEnabled = null)
    {
        // Some callers name the predicate itemEnabled.
        allowed ??= itemEnabled;
        var buttons = panel.Children.OfType<Button>().ToArray();
        // Buttons come out in selector order, and one matched by several selectors is kept once.
        var selected = selectors.SelectMany(s => buttons.Where(b => Matches(b, s)))
            .Distinct().ToArray();
        // With no match the panel is left unchanged and null is returned.
        if (selected.Length == 0) return null;
        // The index is taken before removal: buttons at 2, 4 and 5 leave positions 0 and 1
        // untouched, so inserting at 2 puts the menu where the first one was.
        var index = selected.Min(a => panel.Children.IndexOf(a));
        foreach (var button in selected) panel.Children.Remove(button);
        var menu = new ToolbarMenu(label, id, selected, primary, allowed);
        panel.Children.Insert(index, menu);
        return menu;
    }
}
