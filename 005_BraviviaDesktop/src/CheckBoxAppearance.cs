/*
 * Gives DataGrid checkbox columns a shared checkbox look in both display and editing modes. Apply
 * wraps each column's current style, or the built-in default when none is set, in a derived style
 * that adds the template, brushes and alignment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Bravivia.Desktop;
internal static class CheckBoxAppearance {
    public static void Apply(DataGridCheckBoxColumn column) {
        column.ElementStyle = WithTemplate(column.ElementStyle
            ?? DataGridCheckBoxColumn.DefaultElementStyle);
        column.EditingElementStyle = WithTemplate(column.EditingElementStyle
            ?? DataGridCheckBoxColumn.DefaultEditingElementStyle);
    }

    /// <summary>
    /// Building on the given style keeps its setters, such as the display style's disabled hit
    /// testing and focus, while the added setters replace template, colors and alignment.
    /// FindResource throws if either resource key is missing.
    /// </summary>
    private static Style WithTemplate(Style basis) {
        Style style = new(typeof(CheckBox), basis);
        style.Setters.Add(new Setter(Control.TemplateProperty,
            Application.Current.FindResource("BraviviaCheckBoxTemplate")));
        style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
        style.Setters.Add(new Setter(Control.BorderBrushProperty,
            Application.Current.FindResource("Muted")));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,
            HorizontalAlignment.Left));
        style.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty,
            VerticalAlignment.Center));
        // Null turns off the default dashed focus rectangle around the control.
        style.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        return style;
    }
}
