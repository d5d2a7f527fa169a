/*
 * Gives a dialog its first keyboard focus once the dispatcher reaches input priority. A caller may
 * name a preferred element with `Prefer`, and `Queue` schedules the focus job at most once per
 * window. The job tries the first editable control inside the preference, then the preference
 * itself. If nothing preferred qualifies and the user is already in a text, password, combo or
 * date control of that window, it leaves focus alone. Otherwise it falls back to the first
 * editable control in the window, then to a checkbox, grid or button. `MainWindow` is skipped.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Bravivia.Desktop;

/// <summary>Places the first dialog cursor without competing with user typing.</summary>
internal static class InitialFocus
{
    /// <summary>
    /// Per-window state is kept in a weak table, so an entry lasts only as long as its window.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Preference> Preferences = new();

    internal static void Prefer(Window window, DependencyObject target) =>
        Preferences.GetOrCreateValue(window).Target = target;

    internal static void Queue(Window window)
    {
        if (window is MainWindow) return;
        var preference = Preferences.GetOrCreateValue(window);
        // `Queued` is never cleared, so repeated calls for the same window schedule only one focus
        // job.
        if (preference.Queued) return;
        preference.Queued = true;
        window.Dispatcher.BeginInvoke(() =>
        {
            // The window may have closed or been hidden before the queued job runs.
            if (!window.IsLoaded || !window.IsVisible) return;
            var target = Editable(preference.Target).FirstOrDefault();
            if (target == null && preference.Target is Control preferred && Eligible(preferred)) target = preferred;
            // If the person has already moved focus/typed, respect that intent
            // instead of stealing the cursor when the delayed job finally runs.
            if (target == null && Keyboard.FocusedElement is Control active &&
                Window.GetWindow(active) == window &&
                (active is TextBox || active is PasswordBox || active is ComboBox || active is DatePicker))
                return;
            target ??= Editable(window).FirstOrDefault();
            // The `or` patterns bind to `c is`, so this finds the first eligible checkbox, data
            // grid or button.
            target ??= Descendants(window).OfType<Control>().FirstOrDefault(c =>
                Eligible(c) && c is CheckBox or DataGrid or Button);
            if (target == null) return;

            target.BringIntoView();
            target.Focus();
            Keyboard.Focus(target);
            // Selecting all the text lets the first keystroke replace an existing value.
            if (target is TextBox text) text.SelectAll();
            else if (target is PasswordBox password) password.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    private static bool Eligible(Control control) =>
        control.IsEnabled && control.IsVisible && control.Focusable && control.IsTabStop;

    private static IEnumerable<Control> Editable(DependencyObject? root)
    {
        if (root == null) yield break;
        foreach (var descendant in Descendants(root))
        {
            if (descendant is not Control control || !Eligible(control)) continue;
            if (control is TextBox { IsReadOnly: false } or PasswordBox)
                yield return control;
            else if (control is ComboBox combo)
            {
                // The template is applied first so its named parts exist. An editable combo box is
                // focused through its inner text box.
                combo.ApplyTemplate();
                yield return combo.IsEditable && combo.Template.FindName("PART_EditableTextBox", combo) is TextBox editable ? editable : combo;
            }
            else if (control is DatePicker picker)
            {
                picker.ApplyTemplate();
                if (picker.Template.FindName("PART_TextBox", picker) is TextBox date) yield return date;
            }
        }
    }

    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        yield return root;
        // `VisualTreeHelper` only accepts `Visual` or `Visual3D`, so other objects are yielded
        // without being searched further.
        if (root is not Visual && root is not System.Windows.Media.Media3D.Visual3D) yield break;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            foreach (var child in Descendants(VisualTreeHelper.GetChild(root, index)))
                yield return child;
    }

    private sealed class Preference
    {
        public DependencyObject? Target;
        public bool Queued;
    }
}
