using System.Windows.Automation;
using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>A new recipe product made in the product form: ingredients found by barcode, entered in their own units, saved with the product.</summary>
internal static class RecipeCreationSmoke
{
    internal static void Run(Action<string, Action> check, string folder)
    {
        using var store = Smoke.Company(folder, "recipe-creation");
        var beans = store.SaveProduct(0, "بن محمص", "BEANS-R", "مكونات", "غرام", 2, 0, true, "raw");
        // One كغ counts as 1000 of the base unit, so an ingredient entered in كغ is scaled by 1000
        // before the thousandths scaling.
        store.SaveUnit(beans, "كغ", 1000);
        var cups = store.SaveProduct(0, "كوب ورقي", "CUP-R", "مكونات", "قطعة", 10, 0, true, "stock");
        store.AdjustStock(beans, 1000, 2, "افتتاحي", true);
        store.AdjustStock(cups, 20, 10, "افتتاحي", true);
        var window = Smoke.Main(store);
        try
        {
            check("The product form creates a recipe with ingredients searched by barcode in their entered units", () =>
            {
                long latte = 0;
                // The form reports the saved product's id through this callback. If the save never
                // happens, latte stays 0 and the lookups below fail.
                var form = window.ProductForm(null, "recipe", id => latte = id);
                Smoke.ShowSmokeDialog(form, () =>
                {
                    Smoke.Require<TextBox>(form, "Field_name").Text = "لاتيه";
                    Smoke.Require<TextBox>(form, "Field_price").Text = "3";
                    Smoke.Require<TabItem>(form, "RecipeTab").IsSelected = true;
                    Smoke.Pump(form);
                    foreach (var (code, unit, quantity) in new[] { ("CUP-R", "قطعة", "1"), ("BEANS-R", "كغ", "0.018") })
                    {
                        Smoke.Require<TextBox>(form, "RecipeSearch").Text = code;
                        Smoke.Require<ComboBox>(form, "RecipeUnit").SelectedItem = unit;
                        Smoke.Require<TextBox>(form, "RecipeQuantity").Text = quantity;
                        Smoke.ProductClick(Smoke.Require<Button>(form, "AddRecipeIngredient"));
                    }
                    Smoke.ProductClick(Smoke.Require<Button>(form, "FormSave"));
                });
                // 0.018 kg is 18 g a cup; 20 cups limit the makeable count below the beans' 55.
                var recipe = store.Recipe(latte);
                // 0.018 كغ × 1000 g × 1000 thousandths gives the stored 18_000. The entered unit
                // is kept alongside it so the recipe can show what was typed.
                if (store.Product(latte).Kind != "recipe" || recipe.Count != 2 || recipe.Single(r => r.Id == beans) is not { Quantity: 18_000, EnteredUnit: "كغ" } || store.Products(false).Single(p => p.Id == latte).Quantity != 20)
                    throw new Exception("Recipe not saved with its ingredients");
                window.Purchases(); Smoke.Pump(window);
                if (window.SearchVisualTree().OfType<Button>().Any(b => AutomationProperties.GetAutomationId(b) == "PurchaseProduct_" + latte)) throw new Exception("Recipe offered for purchase");
                window.Pos(); Smoke.Pump(window);
                Smoke.Require<Button>(window, "Product_" + latte);
            });
        }
        finally { window.FinishSmoke(); }
    }
}
