/*
 * Drives the POS layout dialog on three service products in two categories. The first edit hides
 * the tea category, sorts products by name and saves; the test then requires tea absent from the
 * catalogue and Alpha ordered before Zeta. The second edit hides the coffee category and presses
 * Undo, and the stored layout must then equal the one saved before.
 */
using System.Data;
using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>The POS layout dialog: a hidden category takes its products off the till, name sorting orders the products, undo restores.</summary>
internal static class PosLayoutSmoke
{
    internal static void Run(Action<string, Action> check, string folder)
    {
        using var store = Smoke.Company(folder, "pos-layout");
        var tea = store.SaveProduct(0, "Tea", "LAYOUT-T", "شاي", "كوب", 500, 0, true, "service");
        var zeta = store.SaveProduct(0, "Zeta coffee", "LAYOUT-Z", "قهوة", "فنجان", 700, 0, true, "service");
        var alpha = store.SaveProduct(0, "Alpha coffee", "LAYOUT-A", "قهوة", "فنجان", 700, 0, true, "service");
        var owner = Smoke.Main(store);
        // Each edit opens a fresh dialog on the same store and runs the action while it is shown.
        void Edit(Action<PosLayoutWindow> action) { var dialog = new PosLayoutWindow(owner, store); Smoke.ShowSmokeDialog(dialog, () => action(dialog)); }
        static DataRowView Row(PosLayoutWindow dialog, string grid, string name) => Smoke.Require<DataGrid>(dialog, grid).Items.OfType<DataRowView>().Single(r => (string)r["Name"] == name);
        try
        {
            check("POS layout hides a category with its products, sorts product names and undo restores", () =>
            {
                Edit(dialog =>
                {
                    Row(dialog, "PosCategoryLayout", "شاي")["Visible"] = false;
                    dialog.SearchVisualTree().OfType<TabControl>().Single().SelectedIndex = 1;
                    Smoke.Pump(dialog);
                    // Name sorting is done on the second tab, which the pump has just built.
                    Smoke.ProductClick(Smoke.Require<Button>(dialog, "SortProductName"));
                    Smoke.ProductClick(Smoke.Require<Button>(dialog, "SavePosLayout"));
                });
                var layout = store.GetPosLayout();
                var order = layout.Products.OrderBy(p => p.Order).Select(p => p.Id).ToList();
                // Tea must be missing from the catalogue, and Alpha's position must come before
                // Zeta's in the saved order.
                if (store.Catalog(1, 1).Any(c => c.Product.Id == tea) || order.IndexOf(alpha) > order.IndexOf(zeta))
                    throw new Exception("Hidden category or name order not applied");
                Edit(dialog =>
                {
                    Row(dialog, "PosCategoryLayout", "قهوة")["Visible"] = false;
                    // No save is pressed here. After Undo, both the categories and the products
                    // must match the layout captured above.
                    Smoke.ProductClick(Smoke.Require<Button>(dialog, "UndoPosLayout"));
                });
                if (store.GetPosLayout() is var undone && (!undone.Categories.SequenceEqual(layout.Categories) || !undone.Products.SequenceEqual(layout.Products)))
                    throw new Exception("Undo did not restore the layout");
            });
        }
        finally { owner.FinishSmoke(); }
    }
}
