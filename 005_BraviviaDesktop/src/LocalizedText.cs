/*
 * WPF text and button controls that run every string assigned to Text or Content through L.T
 * during value coercion, so the stored value is already translated. Non-string content such as
 * panels passes through unchanged. Each constructor re-attaches the base type's implicit style.
 */
using System.Windows;
using System.Windows.Controls;

namespace Bravivia.Desktop;

/// <summary>
/// Translates every text assigned to it through L; values that are not strings remain untouched.
/// </summary>
internal sealed class LocalizedTextBlock : TextBlock
{
    static LocalizedTextBlock()
    {
        // The third argument is a coerce callback, which runs on every assignment, XAML ones
        // included.
        TextProperty.OverrideMetadata(typeof(LocalizedTextBlock), new FrameworkPropertyMetadata(string.Empty, null,
            (_, value) => value is string text ? L.T(text) : value));
    }

    /// <summary>
    /// Implicit styles are keyed by exact type, so without this reference the subclass would not
    /// get the application's TextBlock style.
    /// </summary>
    public LocalizedTextBlock() => SetResourceReference(StyleProperty, typeof(TextBlock));
}

internal sealed class LocalizedButton : Button
{
    static LocalizedButton()
    {
        ContentProperty.OverrideMetadata(typeof(LocalizedButton), new FrameworkPropertyMetadata(null, null,
            (_, value) => value is string text ? L.T(text) : value));
    }

    /// <summary>
    /// Same reasoning as the text block: it borrows the implicit Button style.
    /// </summary>
    public LocalizedButton() => SetResourceReference(StyleProperty, typeof(Button));
}
