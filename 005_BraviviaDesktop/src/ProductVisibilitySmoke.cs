using System.Windows.Automation;
using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>The product form's «إظهار في نقطة البيع»: a hidden product leaves the till and its scanner but stays for purchases.</summary>
internal static class ProductVisibilitySmoke
{
    internal static void Run(Action<string, Action> check, string folder)
    {
        using var store = Smoke.Company(folder, "product-visibility");
        var sugar = store.SaveProduct(0, "سكر ناعم", "VIS-1", "مواد", "كغ", 300, 0, true, "stock");
        // With stock on hand and a shift open, the refused scan below can come only from the
        // product being hidden.
        store.AdjustStock(sugar, 5, 100, "افتتاحي", true);
        store.OpenShift(0);
        var window = Smoke.Main(store);
        bool Tile(string id) => window.SearchVisualTree().OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == id);
        void Shown(bool value)
        {
            var form = window.ProductForm(store.Product(sugar));
            Smoke.ShowSmokeDialog(form, () =>
            {
                Smoke.Require<CheckBox>(form, "Field_showInPos").IsChecked = value;
                Smoke.ProductClick(Smoke.Require<Button>(form, "FormSave"));
            });
        }
        try
        {
            check("Hiding a product from the till keeps it for purchases and a new raw material starts hidden", () =>
            {
                Shown(false);
                window.Pos(); Smoke.Pump(window);
                var cart = Smoke.Require<DataGrid>(window, "Cart");
                Smoke.Scan(Smoke.Require<TextBox>(window, "CartBarcodeInput"), "VIS-1");
                // A hidden product must have no tile, must add nothing to the cart when scanned,
                // and must leave the scan notice pending.
                if (Tile("Product_" + sugar) || cart.Items.Count != 0 || !Smoke.Require<ScanNotice>(window, "ScanNotice").IsPending)
                    throw new Exception("Hidden product still sold at the till");
                window.Purchases(); Smoke.Pump(window);
                // Purchase tiles use their own "PurchaseProduct_" id prefix.
                if (!Tile("PurchaseProduct_" + sugar)) throw new Exception("Hidden product left purchases");
                Shown(true);
                window.Pos(); Smoke.Pump(window);
                if (!Tile("Product_" + sugar)) throw new Exception("Product not shown again");
                // A new raw material must open with «إظهار في نقطة البيع» unchecked, because new
                // products default to shown unless their kind is raw.
                var raw = window.ProductForm(null, "raw");
                Smoke.ShowSmokeDialog(raw, () =>
                {
                    if (Smoke.Require<CheckBox>(raw, "Field_showInPos").IsChecked != false) throw new Exception("New raw material shown at the till");
                    raw.Close();
                });
            });
        }
        finally { window.FinishSmoke(); }
    }
}
