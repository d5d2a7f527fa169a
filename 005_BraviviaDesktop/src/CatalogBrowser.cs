using System.Windows.Automation;
using System.Windows.Threading;

namespace Bravivia.Desktop;

/// <summary>
/// The product tiles of the till ("Browser") and of purchases ("PurchaseBrowser"): a search box, a
/// tile per product and, below them, the category buttons from «الكل» on. Each tile is made once
/// and kept, so a filter only changes which tiles the panel holds and a click never replaces one.
/// Text that looks like a code being scanned filters only once typing pauses, so a scanner's
/// keystrokes do not rebuild the tiles; FilterRevision counts the filters applied.
/// </summary>
internal sealed class CatalogBrowser : DockPanel
{
    internal const string All = "الكل";
    private readonly IReadOnlyList<CatalogItem> _items;
    private readonly Dictionary<long, Button> _tiles = [];
    private readonly StackPanel _categories = new() { Orientation = Orientation.Horizontal };
    private readonly WrapPanel _products = new();
    private readonly Action<string> _setCategory, _setSearch;
    private readonly Action<long> _add;
    private readonly string _prefix;
    private readonly bool _prices;
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private string _category;
    private bool _resetting;

    internal TextBox Search { get; }
    internal int FilterRevision { get; private set; }

    internal CatalogBrowser(IReadOnlyList<CatalogItem> items, string category, string search, Action<string> setCategory, Action<string> setSearch,
        Action<long> add, string prefix, string searchId, bool prices)
    {
        _items = items; _setCategory = setCategory; _setSearch = setSearch; _add = add; _prefix = prefix; _prices = prices;
        var names = items.Select(i => i.Category).Distinct().ToList();
        // A category that no longer has products falls back to all.
        _category = names.Contains(category) ? category : All;
        Search = new TextBox { Text = search, ToolTip = L.T("ابحث بالاسم أو الباركود"), MinHeight = 40, Margin = new(4) };
        AutomationProperties.SetAutomationId(Search, searchId);
        AutomationProperties.SetName(Search, L.T("ابحث بالاسم أو الباركود"));
        DockPanel.SetDock(Search, Dock.Top); Children.Add(Search);
        var categoryScroll = new SmoothScrollViewer { Content = _categories, HorizontalWheel = true, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, PanningMode = PanningMode.HorizontalOnly };
        AutomationProperties.SetAutomationId(categoryScroll, "CategoryScroll");
        DockPanel.SetDock(categoryScroll, Dock.Bottom); Children.Add(categoryScroll);
        var productScroll = Ui.Scroll(_products);
        AutomationProperties.SetAutomationId(productScroll, "ProductScroll");
        Children.Add(productScroll);
        foreach (var name in names.Prepend(All))
        {
            var button = Ui.Button(name, () => SelectCategory(name), true);
            button.Tag = name; button.Margin = new(3);
            _categories.Children.Add(button);
        }
        Search.TextChanged += (_, _) =>
        {
            if (_resetting) return;
            _setSearch(Search.Text);
            _typing.Stop();
            if (Search.Text.All(c => char.IsAsciiLetterOrDigit(c) || c == '-') && Search.Text.Length > 0) _typing.Start(); else Apply();
        };
        _typing.Tick += (_, _) => { _typing.Stop(); Apply(); };
        Unloaded += (_, _) => _typing.Stop();
        Apply();
    }

    /// <summary>Back to every product: «الكل» and an empty search, as after an unknown scan.</summary>
    internal void ResetToAll()
    {
        _typing.Stop();
        _resetting = true;
        try { Search.Clear(); } finally { _resetting = false; }
        _setSearch("");
        _category = All; _setCategory(All);
        Apply();
    }

    private void SelectCategory(string name)
    {
        _category = name; _setCategory(name);
        Apply();
    }

    private void Apply()
    {
        FilterRevision++;
        var text = Bravivia.Core.InvoiceFilters.NormalizeSearch(Search.Text);
        _products.Children.Clear();
        foreach (var item in _items)
            if ((_category == All || item.Category == _category) && (text.Length == 0 || item.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase) || item.Barcodes.Any(b => b.Contains(text, StringComparison.OrdinalIgnoreCase))))
                _products.Children.Add(Tile(item));
        foreach (Button button in _categories.Children)
        {
            bool selected = (string)button.Tag == _category;
            button.SetResourceReference(Control.BackgroundProperty, selected ? "Accent" : "AccentSoft");
            if (selected) button.Foreground = Brushes.White; else button.SetResourceReference(Control.ForegroundProperty, "Accent");
            AutomationProperties.SetItemStatus(button, selected ? "محدد" : "");
        }
    }

    private Button Tile(CatalogItem item)
    {
        if (_tiles.TryGetValue(item.Id, out var tile)) return tile;
        // Each tile has its own click gate, so a double click adds once while another tile answers at once.
        tile = Ui.ProductButton(() => _add(item.Id), _prefix + item.Id);
        tile.Width = 150; tile.MinHeight = 86; tile.Margin = new(4); tile.IsEnabled = item.Enabled;
        tile.ToolTip = item.Barcodes.Count == 0 ? item.Name : item.Name + "\n" + string.Join(" • ", item.Barcodes);
        var content = new StackPanel();
        var name = Ui.RawText(item.Name, 14, true);
        name.TextAlignment = TextAlignment.Center; name.MaxHeight = 42; name.TextTrimming = TextTrimming.CharacterEllipsis;
        content.Children.Add(name);
        // Card prices follow the user's choice; purchase tiles carry none.
        if (_prices && item.Price.Length > 0) content.Children.Add(new TextBlock { Text = item.Price, FontSize = 13, TextAlignment = TextAlignment.Center, FlowDirection = FlowDirection.LeftToRight });
        if (_prices && item.SecondaryPrice.Length > 0) content.Children.Add(new TextBlock { Text = item.SecondaryPrice, FontSize = 11, Opacity = .8, TextAlignment = TextAlignment.Center, FlowDirection = FlowDirection.LeftToRight });
        tile.Content = content;
        return _tiles[item.Id] = tile;
    }
}
