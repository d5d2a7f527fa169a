using System.Windows.Automation;
using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>The till's catalog: category buttons from «الكل», name and extra-barcode search, and the choice kept across pages.</summary>
internal static class CatalogSmoke
{
    internal static void Run(Action<string, Action> check, string folder)
    {
        using var store = Smoke.Company(folder, "catalog");
        var tea = store.SaveProduct(0, "شاي أخضر", "CAT-1", "شاي", "كوب", 500, 0, true, "service");
        var coffee = store.SaveProduct(0, "قهوة تركية", "CAT-2", "قهوة", "فنجان", 700, 0, true, "service");
        store.SaveBarcodes(coffee, ["EXTRA-77"]);
        var window = Smoke.Main(store);
        // Tile ids are read from automation ids of the form "Product_<id>" and sorted, so the
        // checks ignore the order the tiles are laid out in.
        long[] Tiles() => window.SearchVisualTree().OfType<Button>().Select(AutomationProperties.GetAutomationId).Where(id => id.StartsWith("Product_")).Select(id => long.Parse(id["Product_".Length..])).Order().ToArray();
        // Single throws if the category button is missing or appears twice in the category strip.
        Button Category(string name) => Smoke.Require<ScrollViewer>(window, "CategoryScroll").SearchVisualTree().OfType<Button>().Single(b => Equals(b.Tag, name));
        try
        {
            check("Catalog categories and search narrow the tiles, and the category is kept when the till reopens", () =>
            {
                window.Pos(); Smoke.Pump(window);
                if (!Tiles().SequenceEqual([tea, coffee])) throw new Exception("All products not shown");
                Smoke.ProductClick(Category("شاي")); Smoke.Pump(window);
                if (!Tiles().SequenceEqual([tea])) throw new Exception("Category did not filter");
                // Going to the products page and back reopens the till; the filter and the
                // button's "محدد" status must both survive that.
                window.Products(); window.Pos(); Smoke.Pump(window);
                if (!Tiles().SequenceEqual([tea]) || AutomationProperties.GetItemStatus(Category("شاي")) != "محدد") throw new Exception("Category choice lost");
                Smoke.ProductClick(Category(CatalogBrowser.All));
                var search = Smoke.Require<TextBox>(window, "BarcodeSearch");
                search.Text = "تركية"; Smoke.Pump(window);
                if (!Tiles().SequenceEqual([coffee])) throw new Exception("Name search failed");
                // A code-like text filters once typing pauses, so a scanner's keys rebuild nothing.
                var browser = Smoke.Require<CatalogBrowser>(window, "Browser");
                // The revision is read before typing, so any filter pass shows up as a change.
                var revision = browser.FilterRevision;
                search.Text = "EXTRA-77";
                // Assigning a code-like text must not raise the revision at once.
                if (browser.FilterRevision != revision) throw new Exception("Code filtered on a keystroke");
                // The window is pumped for up to 3 seconds while waiting for the delayed filter,
                // and the loop stops as soon as the revision moves.
                for (var until = Environment.TickCount64 + 3000; browser.FilterRevision == revision && Environment.TickCount64 < until;) Smoke.Pump(window);
                if (!Tiles().SequenceEqual([coffee])) throw new Exception("Extra barcode search failed");
                search.Clear(); Smoke.Pump(window);
            });
        }
        finally { window.FinishSmoke(); }
    }
}
