/*
 * Shows a modal number pad whose buttons edit an amount box. Confirming parses the text into Value
 * and closes with DialogResult true, so callers read Value after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Bravivia.Core;

namespace Bravivia.Desktop;

sealed class KeypadWindow : Window
{
    readonly TextBox _text;
    public decimal Value { get; private set; }
    public KeypadWindow(Window owner, string title, decimal initial = 0)
    {
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Owner = owner; Title = L.T(title); Width = 340; SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var body = new StackPanel { Margin = new(18) };
        body.Children.Add(Ui.Text(title, 22, true));
        // Invariant formatting makes the decimal separator ".", matching the pad's "." key.
        body.Children.Add(_text = new AmountBox { Text = initial.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 27 });
        var pad = new UniformGrid { Columns = 3 };
        // Three columns give rows 7 8 9, 4 5 6, 1 2 3, then . 0 ⌫.
        foreach (var key in new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", ".", "0", "⌫" })
        {
            var digit = Ui.Button(key, () =>
            {
                // Backspace always drops the last character, whatever the caret or selection. Any
                // other key replaces a selection if there is one, otherwise it is appended. The
                // caret then moves to the end.
                if (key == "⌫") { if (_text.Text.Length > 0) _text.Text = _text.Text[..^1]; }
                else if (_text.SelectionLength > 0) _text.SelectedText = key;
                else _text.Text += key;
                _text.CaretIndex = _text.Text.Length;
            }, true);
            digit.Height = 59; digit.FontSize = 25;
            pad.Children.Add(digit);
        }
        body.Children.Add(pad);
        body.Children.Add(Ui.Row(Ui.Button("اعتماد", () =>
        {
            Value = Money.Parse(_text.Text);
            // Throwing before DialogResult is set leaves the dialog open.
            if (Value < 0) throw new Bravivia.Core.BusinessException("أدخل قيمة موجبة.");
            DialogResult = true;
        }, false), Ui.Button("مسح", () => _text.Clear(), true)));
        Content = Ui.Scroll(body);
        // Selecting all on load means the first key press replaces the initial value instead of
        // appending to it.
        Loaded += (_, _) => { _text.Focus(); _text.SelectAll(); };
    }
}
