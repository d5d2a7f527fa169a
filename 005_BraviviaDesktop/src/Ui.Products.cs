namespace Bravivia.Desktop;

internal static partial class Ui
{
    public static void Warn(string text) => L.Message(text, "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
    public static void Info(string text) => L.Message(text, "ميزان", MessageBoxButton.OK, MessageBoxImage.Information);
    /// <summary>The text a button shows: its label, or the caption of a menu button's panel.</summary>
    public static string Plain(object content) => content switch
    {
        string text => L.T(text),
        TextBlock block => block.Text,
        Panel panel => panel.Children.OfType<TextBlock>().FirstOrDefault()?.Text ?? "",
        _ => content?.ToString() ?? ""
    };
    /// <summary>A narrow toolbar shortens a text label with an ellipsis; other content stays as it is.</summary>
    public static object CompactActionLabel(string id, object content) =>
        content is string text ? new TextBlock { Text = L.T(text), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 110 } : content;
    public static string? SaveFile(string name, string filter)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { FileName = name, Filter = filter };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
    public static FileInfo? FirstFile(Window owner)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Excel / CSV|*.xlsx;*.csv" };
        return dialog.ShowDialog(owner) == true ? new FileInfo(dialog.FileName) : null;
    }
}
