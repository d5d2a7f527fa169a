/*
 * Returns keyboard focus to a scanner text box after button clicks. Attach registers a page
 * handler that also receives already handled Click events. Return posts the focus move at Input
 * priority and skips it when the window or box is unusable, focus has moved elsewhere or to
 * another text box, or a combo box drop-down is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Bravivia.Desktop;

internal static partial class ScannerFocus
{
  internal static void Attach(Window owner, FrameworkElement page, Func<TextBox?> scanner) =>
    page.AddHandler(Button.ClickEvent, new RoutedEventHandler((_, e) => { if (e.OriginalSource is Button) Return(owner, scanner); }), true);

  internal static void Return(Window owner, Func<TextBox?> scanner)
  {
    var previous = Keyboard.FocusedElement;
    var previousGrid = Ancestor<DataGrid>(previous as DependencyObject);
    owner.Dispatcher.BeginInvoke(() =>
    {
      var box = scanner();
      if (!owner.IsActive || !owner.IsEnabled || box is null || !box.IsLoaded || !box.IsVisible || !box.IsEnabled || Window.GetWindow(box) != owner) return;
      var now = Keyboard.FocusedElement;
      // Focus counts as unchanged if it is still the earlier element, already the box, or inside
      // the same DataGrid as before.
      if (now != previous && now != box && (previousGrid is null || Ancestor<DataGrid>(now as DependencyObject) != previousGrid)) return;
      if (now is TextBox text && text != box) return;
      if (Ancestor<ComboBox>(now as DependencyObject) is { IsDropDownOpen: true }) return;
      box.Focus();
    }, System.Windows.Threading.DispatcherPriority.Input);
  }

  /// <summary>The element itself or its nearest visual (else logical) ancestor of the given type.</summary>
  internal static T? Ancestor<T>(DependencyObject? node) where T : DependencyObject
  {
    // Climbs visual parents where possible, falling back to logical parents for non-visual nodes
    // or visuals without a visual parent.
    for (; node is not null; node = node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
      if (node is T found) return found;
    return null;
  }
}
