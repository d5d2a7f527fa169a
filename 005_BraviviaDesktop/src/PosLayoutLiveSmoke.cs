/*
 * Checks that saving the POS layout from the open till refreshes the tiles at once without
 * disturbing the cashier's work. Two service products are added to the cart, a cart row is
 * selected and a partial code is typed. The layout dialog then hides one product, and the test
 * requires that tile gone while the cart, its selection and the typed text survive.
 */
using System.Data;
using System.Windows.Automation;
using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>A layout saved from the open till applies at once and keeps the cashier's cart, selection and typed code.</summary>
internal static class PosLayoutLiveSmoke
{
    internal static void Run(Action<string, Action> check, string folder)
    {
        using var store = Smoke.Company(folder, "pos-layout-live");
        var shown = store.SaveProduct(0, "Kept tile", "LIVE-1", "قهوة", "فنجان", 700, 0, true, "service");
        var hidden = store.SaveProduct(0, "Hidden tile", "LIVE-2", "قهوة", "فنجان", 700, 0, true, "service");
        var window = Smoke.Main(store);
        try
        {
            check("Hiding a product from the open till removes its tile at once and keeps the cart", () =>
            {
                window.Pos(); Smoke.Pump(window);
                // Three adds are made. The check below expects two cart rows afterwards.
                window.AddCart(shown); window.AddCart(hidden); window.AddCart(shown);
                var cart = Smoke.Require<DataGrid>(window, "Cart");
                cart.SelectedItem = cart.Items.OfType<CartRow>().Single(r => r.Id == shown);
                Smoke.Require<TextBox>(window, "CartBarcodeInput").Text = "LIVE";
                Smoke.InDialog<PosLayoutWindow>(() => Smoke.ProductClick(Smoke.Require<Button>(window, "PosLayout")), dialog =>
                {
                    // The second tab holds the product grid, and the pump lets it build before the
                    // row is read.
                    dialog.SearchVisualTree().OfType<TabControl>().Single().SelectedIndex = 1;
                    Smoke.Pump(dialog);
                    // Only the hidden product's row has Visible cleared before the layout is
                    // saved.
                    Smoke.Require<DataGrid>(dialog, "PosProductLayout").Items.OfType<DataRowView>().Single(r => (long)r["Id"] == hidden)["Visible"] = false;
                    Smoke.ProductClick(Smoke.Require<Button>(dialog, "SavePosLayout"));
                });
                Smoke.Pump(window);
                var ids = window.SearchVisualTree().OfType<Button>().Select(AutomationProperties.GetAutomationId).ToList();
                // The cart is looked up again, so the check reads the grid now in the window after
                // the refresh.
                cart = Smoke.Require<DataGrid>(window, "Cart");
                if (ids.Contains("Product_" + hidden) || !ids.Contains("Product_" + shown)) throw new Exception("Till tiles did not follow the saved layout");
                if (cart.Items.Count != 2 || (cart.SelectedItem as CartRow)?.Id != shown || Smoke.Require<TextBox>(window, "CartBarcodeInput").Text != "LIVE")
                    throw new Exception("Layout refresh lost the cart, its selection or the typed code");
            });
        }
        finally { window.FinishSmoke(); }
    }
}
