using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>Barcodes entered for a product: a generated main code in the form, extra codes in the options, and each scanned at the till.</summary>
internal static class BarcodeInputSmoke
{
    /// <summary>
    /// check receives a description and the test body. The window is finished in the finally block
    /// even when a check throws.
    /// </summary>
    internal static void Run(Action<string, Action> check, string folder)
    {
        using var store = Smoke.Company(folder, "barcode-input");
        store.OpenShift(0);
        var window = Smoke.Main(store);
        try
        {
            check("A generated barcode and extra barcodes are saved and each one scans the product into the cart", () =>
            {
                long product = 0; var generated = "";
                var form = window.ProductForm(null, "service", id => product = id);
                Smoke.ShowSmokeDialog(form, () =>
                {
                    Smoke.Require<TextBox>(form, "Field_name").Text = "خدمة بباركود";
                    Smoke.Require<TextBox>(form, "Field_price").Text = "2";
                    Smoke.ProductClick(Smoke.Require<Button>(form, "GenerateProductBarcode"));
                    generated = Smoke.Require<TextBox>(form, "Field_barcode").Text;
                    Smoke.ProductClick(Smoke.Require<Button>(form, "FormSave"));
                });
                // A generated code shorter than 8 characters counts as a failure.
                if (generated.Length < 8 || store.Product(product).Barcode != generated) throw new Exception("Generated barcode not saved");
                var options = window.ProductOptionsWindow(product);
                Smoke.ShowSmokeDialog(options, () =>
                {
                    options.SearchVisualTree().OfType<TabControl>().First().SelectedIndex = 1;
                    Smoke.Pump(options);
                    // The input uses CRLF, padding spaces and a trailing blank line. Only the two
                    // trimmed codes may be saved, with no empty entry.
                    Smoke.Require<TextBox>(options, "AdditionalBarcodes").Text = "EXTRA-A\r\n  EXTRA-B  \r\n";
                    Smoke.ProductClick(Smoke.Require<Button>(options, "SaveBarcodes"));
                });
                // Both sides are sorted, so the stored order does not matter.
                if (!store.Barcodes(product).Order().SequenceEqual(new[] { generated, "EXTRA-A", "EXTRA-B" }.Order())) throw new Exception("Extra barcodes not saved trimmed");
                window.Pos(); Smoke.Pump(window);
                // Three different codes of one product must merge into a single cart row of
                // quantity 3.
                foreach (var code in new[] { generated, "EXTRA-A", "EXTRA-B" }) Smoke.Scan(Smoke.Require<TextBox>(window, "CartBarcodeInput"), code);
                if (Smoke.Require<DataGrid>(window, "Cart").Items.OfType<CartRow>().Single().Quantity != 3) throw new Exception("Scanned barcodes did not add the product");
            });
        }
        finally { window.FinishSmoke(); }
    }
}
