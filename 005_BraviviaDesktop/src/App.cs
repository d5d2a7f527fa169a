/*
 * Provides the purchase or sale cart grid and the chime played when an invoice is acknowledged.
 * CartRow holds one line's display strings next to numbers parsed from them, and raises
 * PropertyChanged only for values that really change. CartRow.Create builds a DataGrid whose
 * columns bind to those properties; it sorts amounts by the parsed numbers and turns on live
 * sorting so rows reorder when values update. CashSound builds a short WAV in memory once, through
 * its static field initialisers, and plays it through a shared SoundPlayer, counting every
 * request.
 */
using System.Net.Http.Json;
using System.Data;
using System.IO;
using System.Net.Mail;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Shell;
using System.Windows.Automation;
using System.Windows.Automation.Provider;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Data.Sqlite;
using MySqlConnector;

namespace Bravivia.Desktop;

/// <summary>
/// Each setter path compares before assigning, so bound cells and live sorting are notified only
/// when a value actually differs.
/// </summary>
internal sealed class CartRow : IIdentifiedRow, INotifyPropertyChanged
{
    /// <summary>
    /// Every text property starts as an empty string, never null, so bindings show blanks;
    /// Quantity, PriceValue and TotalValue start at zero.
    /// </summary>
    public CartRow(long id)
    {
        Id = id;
        Name = "";
        Unit = "";
        StockAddition = "";
        SellingPrices = "";
        Price = "";
        Total = "";
    }

    public long Id { get; }
    public string Name { get; private set; }
    public string Unit { get; private set; }
    public string StockAddition { get; private set; }
    public string SellingPrices { get; private set; }
    /// <summary>
    /// Selling prices are kept apart from Update, which never touches them, so they can be
    /// refreshed without resending the other fields.
    /// </summary>
    public void UpdateSellingPrices(string value)
    {
        if (SellingPrices == value) return;
        SellingPrices = value;
        PropertyChanged?.Invoke(this, new(nameof(SellingPrices)));
    }
    public decimal Quantity { get; private set; }
    public string Price { get; private set; }
    public string Total { get; private set; }
    public event PropertyChangedEventHandler PropertyChanged;
    public decimal PriceValue { get; private set; }
    public decimal TotalValue { get; private set; }

    /// <summary>
    /// Omitted unit and stockAddition default to empty and so clear earlier values. PriceValue and
    /// TotalValue are re-derived from the price and total text on every call, which must therefore
    /// be non-null.
    /// </summary>
    public void Update(string name, decimal quantity, string price, string total, string unit = "", string stockAddition = "")
    {
        void Change(string field) => PropertyChanged?.Invoke(this, new(field));
        // Keeps only ASCII digits, '.', ',' and '-', then parses with invariant culture and
        // thousands separators allowed: "1,250.50 USD" becomes "1,250.50" and then 1250.50. Text
        // that still fails to parse yields 0.
        decimal Numeric(string value) => !decimal.TryParse(new string(value.Where(c => char.IsAsciiDigit(c) || c is '.' or ',' or '-').ToArray()), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var numeric) ? 0m : numeric;
        if (Name != name) { Name = name; Change(nameof(Name)); }
        if (Quantity != quantity) { Quantity = quantity; Change(nameof(Quantity)); }
        if (Price != price) { Price = price; Change(nameof(Price)); }
        if (Total != total) { Total = total; Change(nameof(Total)); }
        if (Unit != unit) { Unit = unit; Change(nameof(Unit)); }
        if (StockAddition != stockAddition) { StockAddition = stockAddition; Change(nameof(StockAddition)); }
        var priceValue = Numeric(price);
        var totalValue = Numeric(total);
        if (PriceValue != priceValue) { PriceValue = priceValue; Change(nameof(PriceValue)); }
        if (TotalValue != totalValue) { TotalValue = totalValue; Change(nameof(TotalValue)); }
    }

    /// <summary>
    /// Columns are added in a fixed order: item, quantity, price, total. The later code addresses
    /// them by index 0 to 3.
    /// </summary>
    public static DataGrid Create(string priceHeader = "السعر", bool showUnit = false, string currency = "USD")
    {
        string WithCurrency(string header) => L.T(header) + " (" + Ui.ViewCurrency(currency) + ")";
        DataGridTemplateColumn AmountColumn(string header, string property)
        {
            // The Viewbox owns the visible sizing policy: amounts keep a short
            // unit baseline and shrink smoothly when the pane narrows. A plain
            // TextBlock here measures at full size and can paint outside its
            // cell, overlapping the neighbouring amount when there is space.
            var viewbox = new FrameworkElementFactory(typeof(Viewbox));
            viewbox.SetValue(Viewbox.StretchProperty, System.Windows.Media.Stretch.Uniform);
            viewbox.SetValue(Viewbox.StretchDirectionProperty, StretchDirection.DownOnly);
            viewbox.SetValue(FrameworkElement.MarginProperty, new Thickness(3, 0, 3, 0));
            viewbox.SetBinding(FrameworkElement.ToolTipProperty, new Binding(property));
            var text = new FrameworkElementFactory(typeof(TextBlock));
            text.SetBinding(TextBlock.TextProperty, new Binding(property));
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            text.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);
            text.SetValue(TextBlock.FontSizeProperty, 14.0);
            text.SetValue(FrameworkElement.MarginProperty, new Thickness());
            viewbox.AppendChild(text);
            return new DataGridTemplateColumn
            {
                Header = header,
                SortMemberPath = property == nameof(Price) ? nameof(PriceValue) : nameof(TotalValue),
                CellTemplate = new DataTemplate { VisualTree = viewbox }
            };
        }
        var grid = Ui.Grid(new System.Data.DataTable());
        grid.AutoGenerateColumns = false;
        grid.MinColumnWidth = 48;
        // Live sorting is set up on Loaded and again when a sort starts, because the items source
        // may change after the grid is built.
        grid.Loaded += (_, _) => MakeSortable();
        grid.Sorting += (_, _) => MakeSortable();
        void MakeSortable()
        {
            // Returns early when there is no source or its view cannot live-sort.
            if (grid.ItemsSource == null || CollectionViewSource.GetDefaultView(grid.ItemsSource) is not ICollectionViewLiveShaping view || !view.CanChangeLiveSorting) return;
            // Only missing names are added, so repeated calls never duplicate a live-sorting
            // property.
            foreach (var property in new[] { nameof(Name), nameof(Quantity), nameof(PriceValue), nameof(TotalValue) }) if (!view.LiveSortingProperties.Contains(property)) view.LiveSortingProperties.Add(property);
            view.IsLiveSorting = true;
        }
        if (showUnit)
        {
            var itemCell = new FrameworkElementFactory(typeof(StackPanel));
            itemCell.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            var name = new FrameworkElementFactory(typeof(TextBlock));
            name.SetBinding(TextBlock.TextProperty, new Binding(nameof(Name)));
            name.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(Name)));
            name.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            name.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            name.SetValue(FrameworkElement.MarginProperty, new Thickness());
            itemCell.AppendChild(name);
            var unit = new FrameworkElementFactory(typeof(TextBlock));
            unit.SetBinding(TextBlock.TextProperty, new Binding(nameof(Unit)) { StringFormat = L.T("الوحدة: {0}") });
            unit.SetValue(TextBlock.FontSizeProperty, 11.0);
            unit.SetValue(UIElement.OpacityProperty, 0.85);
            unit.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            unit.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            unit.SetValue(FrameworkElement.MarginProperty, new Thickness());
            unit.SetValue(AutomationProperties.AutomationIdProperty, "PurchaseRowUnit");
            itemCell.AppendChild(unit);
            var transfer = new FrameworkElementFactory(typeof(TextBlock));
            transfer.SetBinding(TextBlock.TextProperty, new Binding(nameof(StockAddition)) { StringFormat = L.T("سيُضاف: {0}") });
            transfer.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(StockAddition)) { StringFormat = L.T("الكمية التي ستُضاف إلى المخزون عند اعتماد الفاتورة: {0}") });
            transfer.SetValue(TextBlock.FontSizeProperty, 12.0);
            transfer.SetValue(TextBlock.TextWrappingProperty, TextWrapping.NoWrap);
            transfer.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            transfer.SetValue(FrameworkElement.MarginProperty, new Thickness());
            transfer.SetValue(AutomationProperties.AutomationIdProperty, "PurchaseRowStockAddition");
            itemCell.AppendChild(transfer);
            var prices = new FrameworkElementFactory(typeof(TextBlock));
            prices.SetBinding(TextBlock.TextProperty, new Binding(nameof(SellingPrices)));
            prices.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(SellingPrices)));
            prices.SetValue(TextBlock.FontSizeProperty, 11.0);
            prices.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            prices.SetValue(FrameworkElement.MarginProperty, new Thickness());
            itemCell.AppendChild(prices);
            grid.Columns.Add(new DataGridTemplateColumn
            {
                Header = L.T("الصنف / الوحدة"),
                SortMemberPath = nameof(Name),
                Width = new DataGridLength(2, DataGridLengthUnitType.Star),
                CellTemplate = new DataTemplate { VisualTree = itemCell }
            });
            // The taller row fits the four stacked lines of the item cell.
            grid.RowHeight = 92;
        }
        else grid.Columns.Add(new DataGridTextColumn { Header = L.T("الصنف"), Binding = new Binding(nameof(Name)), Width = new DataGridLength(2, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = L.T("الكمية"),
            Binding = new Binding(nameof(Quantity)) { StringFormat = "#,##0.###" }
        });
        grid.Columns.Add(AmountColumn(WithCurrency(priceHeader), nameof(Price)));
        grid.Columns.Add(AmountColumn(WithCurrency("المجموع"), nameof(Total)));
        grid.Columns[0].MinWidth = 90;
        // Quantity gets a fixed width of 48, which matches the grid's minimum column width.
        grid.Columns[1].Width = new DataGridLength(48);
        grid.Columns[2].MinWidth = 72;
        grid.Columns[3].MinWidth = 80;
        // Column headers wrap their full text (never truncated with an ellipsis)
        // and every cell carries its full value as a tooltip, so nothing is
        // hidden on a narrow screen.
        var headerStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader),
            (Style)Application.Current.FindResource(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader)));
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(3, 6, 3, 6)));
        grid.ColumnHeaderStyle = headerStyle;
        var wrappingHeader = new FrameworkElementFactory(typeof(TextBlock));
        // A Binding with no path binds to the header object itself, which is the caption string.
        wrappingHeader.SetBinding(TextBlock.TextProperty, new Binding());
        wrappingHeader.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        wrappingHeader.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
        wrappingHeader.SetValue(FrameworkElement.MarginProperty, new Thickness());
        var amountHeaderTemplate = new DataTemplate { VisualTree = wrappingHeader };
        // Only the two amount columns wrap their captions, which carry the currency suffix.
        grid.Columns[2].HeaderTemplate = amountHeaderTemplate;
        grid.Columns[3].HeaderTemplate = amountHeaderTemplate;
        // This covers the quantity column, and the item column when showUnit is false; the
        // template columns keep their Viewbox cells.
        foreach (var column in grid.Columns.OfType<DataGridTextColumn>())
        {
            var style = new Style(typeof(TextBlock), (Style)Application.Current.FindResource(typeof(TextBlock)));
            style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
            // The tooltip reuses the column's own binding, so it reflects the same property as the
            // cell.
            style.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, column.Binding));
            // Numeric columns are forced left-to-right and centred; the item column keeps its
            // inherited direction.
            if (!ReferenceEquals(column, grid.Columns[0]))
            {
                style.Setters.Add(new Setter(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight));
                style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center));
            }
            column.ElementStyle = style;
        }
        // On a narrow grid the product and price headers switch to shorter captions.
        if (showUnit) grid.SizeChanged += (_, _) =>
        {
            // These captions go through L.T, like the ones set when the grid is built.
            grid.Columns[0].Header = L.T(grid.ActualWidth < 450 ? "الصنف" : "الصنف / الوحدة");
            grid.Columns[2].Header = WithCurrency(grid.ActualWidth < 450 ? "التكلفة" : priceHeader);
        };
        return grid;
    }
}

internal static class CashSound
{
    /// <summary>
    /// Counts every Play call, including calls that are skipped or fail.
    /// </summary>
    internal static int RequestCount { get; private set; }

    // A short two-tone chime synthesised in memory: 22.05 kHz mono, 16-bit, no licensed asset.
    internal static byte[] Create()
    {
        // A tone plus a partial at 2.51 times its pitch, decaying as exp(-16t). The factor 1 -
        // exp(-700t) rises from zero to soften the onset. Negative t returns 0, which lets the
        // second tone start late.
        double Chime(double t, double pitch)
        {
            if (t < 0) return 0;
            return (Math.Sin(t * 2 * Math.PI * pitch) + .42 * Math.Sin(t * 2 * Math.PI * pitch * 2.51)) * Math.Exp(-t * 16) *
                   (1 - Math.Exp(-t * 700));
        }
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // Standard PCM WAV header. The data is 7938 samples × 2 bytes = 15876 bytes, and the RIFF
        // size is 36 plus that. The byte rate of 44100 is 22050 × 2 and the block align is 2,
        // which gives about 0.36 s of sound.
        writer.Write("RIFF"u8); writer.Write(36 + 7938 * 2); writer.Write("WAVEfmt "u8);
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(22050); writer.Write(44100);
        writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(7938 * 2);
        for (var i = 0; i < 7938; i++)
        {
            var t = i / 22050.0;
            // The second tone is 1.5 times higher (1980 = 1320 × 1.5) and begins 75 ms later. The
            // sum can exceed 1, so it is clamped to ±0.95 before scaling to 16 bits.
            var sample = .45 * Chime(t, 1320) + .40 * Chime(t - .075, 1980);
            writer.Write((short)(Math.Clamp(sample, -.95, .95) * short.MaxValue));
        }
        return stream.ToArray();
    }
    /// <summary>
    /// Static initialisers run in textual order, so Wave must precede Source and Source must
    /// precede Player; otherwise the player would be built over a null stream.
    /// </summary>
    private static readonly byte[] Wave = Create();
    private static readonly MemoryStream Source = new(Wave);
    private static readonly System.Media.SoundPlayer Player = new(Source);

    /// Plays the acknowledgment chime. A missing/failed audio device must never turn
    /// a saved invoice into a thrown error, so playback is best-effort and falls back
    /// to the system sound.
    public static void Play()
    {
        // Every request is counted, played or not, so smoke runs can observe it
        // without touching real audio hardware.
        RequestCount++;
        // Smoke runs stop after counting and never reach the audio device.
        if (App.IsSmoke) return;
        try
        {
            // The wave is loaded once, on the first play, and later calls reuse it.
            if (!Player.IsLoadCompleted) Player.Load();
            Player.Play();
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            // Only these three exception types fall back to logging and the system asterisk; any
            // other exception still propagates.
            App.Log(exception);
            System.Media.SystemSounds.Asterisk.Play();
        }
    }
}
