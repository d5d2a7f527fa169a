using System.Windows.Automation;

namespace Bravivia.Desktop;

/// <summary>
/// A password box with a "show" toggle. Both boxes hold the same text; Enter in either reaches the
/// window's default button, since neither accepts returns.
/// </summary>
internal sealed class PasswordInput : ContentControl
{
    private readonly PasswordBox _box = new() { FlowDirection = FlowDirection.LeftToRight, MinHeight = 38 };
    private readonly TextBox _text = new() { FlowDirection = FlowDirection.LeftToRight, MinHeight = 38, Visibility = Visibility.Collapsed };
    private readonly CheckBox _show = new() { Content = L.T("إظهار"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
    private bool _syncing;

    public PasswordInput()
    {
        Focusable = false; IsTabStop = false;
        AutomationProperties.SetAutomationId(_show, "ShowPassword");
        _box.PasswordChanged += (_, _) => Sync(() => _text.Text = _box.Password);
        _text.TextChanged += (_, _) => Sync(() => _box.Password = _text.Text);
        // Revealing swaps the visible box and keeps the cursor in whichever box is now shown.
        void Reveal(object sender, RoutedEventArgs e)
        {
            var shown = _show.IsChecked == true;
            var focused = IsKeyboardFocusWithin;
            _text.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            _box.Visibility = shown ? Visibility.Collapsed : Visibility.Visible;
            if (focused) FocusSecret();
        }
        _show.Checked += Reveal; _show.Unchecked += Reveal;
        var row = new DockPanel();
        DockPanel.SetDock(_show, Dock.Right); row.Children.Add(_show);
        var boxes = new Grid(); boxes.Children.Add(_box); boxes.Children.Add(_text); row.Children.Add(boxes);
        Content = row;
    }

    public string Password { get => _box.Password; set => _box.Password = value ?? ""; }

    public void Clear() { _box.Clear(); _text.Clear(); }

    /// <summary>Puts the cursor in the box that is shown, after any text already typed.</summary>
    public void FocusSecret()
    {
        if (_show.IsChecked == true) { _text.Focus(); Keyboard.Focus(_text); _text.CaretIndex = _text.Text.Length; }
        else { _box.Focus(); Keyboard.Focus(_box); }
    }

    private void Sync(Action copy)
    {
        if (_syncing) return;
        _syncing = true;
        try { copy(); } finally { _syncing = false; }
    }
}
