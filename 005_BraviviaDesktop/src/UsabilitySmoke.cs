using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>Keyboard work on the main window: Ctrl+digit opens each section named in its tooltip, F5 refreshes and keeps the search.</summary>
internal static class UsabilitySmoke
{
    internal static void Run(Action<string, Action> check, string folder)
    {
        using var store = Smoke.Company(folder, "usability");
        store.SaveProduct(0, "Keyboard coffee", "KEY-1", "قهوة", "فنجان", 700, 0, true, "stock");
        store.SaveProduct(0, "Other tea", "KEY-2", "شاي", "كوب", 500, 0, true, "stock");
        var window = Smoke.Main(store);
        void Press(Key key, ModifierKeys modifiers)
        {
            // Single fails if the shortcut is missing or bound twice with the same modifiers.
            var binding = window.InputBindings.OfType<KeyBinding>().Single(b => b.Key == key && b.Modifiers == modifiers);
            ((RoutedCommand)binding.Command).Execute(null, window);
            Smoke.Pump(window);
        }
        try
        {
            check("Ctrl+digit shortcuts open their sections and F5 refreshes the page keeping its search", () =>
            {
                foreach (var (id, key, page) in new[] { ("POS", Key.D2, "Cart"), ("Products", Key.D3, "ProductList"), ("Settings", Key.D0, "SettingsHub"), ("Dashboard", Key.D1, "SalesKpi") })
                {
                    // The tooltip digit comes from the key: D1..D9 give key - D1 + 1 (D3 gives 3),
                    // and D0 gives 0.
                    if (!Equals(Smoke.Require<Button>(window, id).ToolTip, "Ctrl+" + (key == Key.D0 ? 0 : key - Key.D1 + 1))) throw new Exception("Shortcut tooltip missing on " + id);
                    Press(key, ModifierKeys.Control);
                    Smoke.Require<FrameworkElement>(window, page);
                }
                // Products is reopened because the loop ends on the dashboard.
                Press(Key.D3, ModifierKeys.Control);
                var list = Smoke.Require<DataGrid>(window, "ProductList");
                Smoke.Require<TextBox>(window, "ProductSearch").Text = "Keyboard";
                Press(Key.F5, ModifierKeys.None);
                // F5 must replace the grid with a new instance, keep "Keyboard" in the search, and
                // still list only "Keyboard coffee".
                if (ReferenceEquals(list, Smoke.Require<DataGrid>(window, "ProductList")) || Smoke.Require<TextBox>(window, "ProductSearch").Text != "Keyboard" || Smoke.Require<DataGrid>(window, "ProductList").Items.Count != 1)
                    throw new Exception("F5 did not rebuild the page with its search");
            });
        }
        finally { window.FinishSmoke(); }
    }
}
