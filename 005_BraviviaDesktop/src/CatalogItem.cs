/*
 * Catalog entry record: id, name, category, barcodes, optional price texts, and an enabled flag
 * that defaults to true.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using ZXing;
using ZXing.Common;

namespace Bravivia.Desktop;

internal sealed record CatalogItem(
    long Id,
    string Name,
    string Category,
    IReadOnlyList<string> Barcodes,
    string Price = "",
    string SecondaryPrice = "",
    bool Enabled = true);
