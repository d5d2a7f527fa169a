/*
 * Shows a modal PIN dialog where digits are typed or entered through an on-screen keypad into a
 * password box. Confirming normalizes and validates the text. Only a 4 to 8 digit result is stored
 * in Value, with DialogResult set true, so callers should read Value after the dialog returns
 * true. Cancelling sets DialogResult false.
 */
using Bravivia.Core;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Bravivia.Desktop;

internal sealed class PinWindow : Window
{
    /// <summary>
    /// Stays empty unless the confirm handler accepted the PIN.
    /// </summary>
    public string Value { get; private set; } = "";
    public PinWindow(Window owner)
    {
        Style = (Style)Application.Current.FindResource(typeof(Window));
        Owner = owner; Title = L.T("رمز PIN"); Width = 340; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var p = new StackPanel { Margin = new Thickness(20) };
        p.Children.Add(Ui.Text("أدخل رمز PIN", 23, true));
        // The keypad handler enforces the same 8-character cap with its own length check.
        var secret = new PasswordBox { MaxLength = 8, FlowDirection = FlowDirection.LeftToRight, FontSize = 27 };
        p.Children.Add(secret);
        // Left-to-right flow keeps the keypad's phone-style order, with 7 8 9 on the top row.
        var pad = new UniformGrid { Columns = 3, FlowDirection = FlowDirection.LeftToRight };
        foreach (string key in new[] { "7", "8", "9", "4", "5", "6", "1", "2", "3", "مسح", "0", "⌫" })
        {
            // Each foreach iteration has its own key variable, so every button's lambda acts on
            // its own label.
            var keyButton = Ui.Button(key, () =>
            {
                if (key == "مسح") secret.Clear();
                else if (key == "⌫") { if (secret.Password.Length > 0) secret.Password = secret.Password[..^1]; }
                else if (secret.Password.Length < 8) secret.Password += key;
            }, true, null);
            keyButton.Height = 60;
            pad.Children.Add(keyButton);
        }
        p.Children.Add(pad);
        p.Children.Add(Ui.Row(Ui.Button("اعتماد", () =>
        {
            string v = Passwords.NormalizePin(secret.Password);
            // The check runs on the normalized text, and the exception stops Value and
            // DialogResult from being set. For example, "123" fails for length and "12a4" fails on
            // its non-digit.
            if (v.Length < 4 || v.Length > 8 || v.Any(c => !char.IsAsciiDigit(c))) throw new BusinessException("أدخل من 4 إلى 8 أرقام.");
            Value = v; DialogResult = true;
        }, false, null), Ui.Button("إلغاء", () => DialogResult = false, true, null)));
        Content = Ui.Scroll(p);
    }
}
