/*
 * Checks what the till catalogue lists for a given warehouse and price list, and what a purchase
 * quote reports for each line.
 */
namespace Bravivia.Tests.Core;

public class PosPageTests
{
    [Fact]
    public void CatalogFollowsThePosLayoutAndPricesEachProductInItsSaleUnit()
    {
        using var store = TestCompany.Create();
        var tea = store.SaveProduct(0, "Tea", "T1", "Drinks", "piece", 250, 0, pricing: new ProductPricing(null, 200));
        store.SaveBarcodes(tea, ["T2"]);
        store.SaveUnit(tea, "box", 12, saleDefault: true);
        var wholesale = store.PriceLists().Single(l => l.Name == "Wholesale").Id;
        store.SetListPrice(tea, "box", wholesale, 2_000);
        TestCompany.Buy(store, tea, 24, 100);
        var cake = store.SaveProduct(0, "Cake", "", "Bakery", "piece", 400, 0);
        var flour = TestCompany.Product(store, "Flour", kind: "raw");
        var secret = store.SaveProduct(0, "Secret", "S1", "Hidden", "piece", 100, 0);
        var hiddenTea = store.SaveProduct(0, "Hidden tea", "", "Drinks", "piece", 100, 0, showInPos: false);
        store.SaveProduct(0, "Old", "", "Drinks", "piece", 100, 0, active: false);
        // With Bakery ordered before Drinks and Hidden switched off, Catalog lists only cake and
        // tea: secret's category is hidden, hiddenTea has showInPos false, Old is inactive, and
        // flour does not appear either.
        store.SavePosLayout(store.GetPosLayout() with { Categories = [new PosCategory("Bakery", 0, true), new PosCategory("Drinks", 1, true), new PosCategory("Hidden", 2, false)] });

        var till = store.Catalog(1, 1);
        Assert.Equal([cake, tea], till.Select(e => e.Product.Id));
        // Tea is priced in its sale-default box, 12 × 250 = 3_000, while cake, never bought, has
        // CanSell false.
        Assert.Equal([("piece", 400L, false), ("box", 3_000L, true)], till.Select(e => (e.Unit.Name, e.Price, e.Product.CanSell)));
        Assert.Equal(["T1", "T2"], till[1].Barcodes);
        Assert.Empty(till[0].Barcodes);
        // Under wholesale the box uses its list price of 2_000, while cake falls back to 400.
        Assert.Equal([400L, 2_000L], store.Catalog(1, wholesale).Select(e => e.Price));
        var service = TestCompany.Product(store, "Delivery", kind: "service");
        Assert.Contains(service, store.Catalog(1, 1).Select(e => e.Product.Id));
        // With includeReusable, the hidden, raw and hidden-category products join in the order
        // shown, and the service product does not.
        Assert.Equal([cake, hiddenTea, flour, tea, secret], store.Catalog(1, 1, includeReusable: true).Select(e => e.Product.Id));

        store.SavePriceList(wholesale, "Wholesale", false);
        // A deactivated price list cannot price the catalogue.
        Assert.Throws<BusinessException>(() => store.Catalog(1, wholesale));
    }

    [Fact]
    public void PurchaseQuoteShowsUnitsStockAdditionsAndStagedSellingPrices()
    {
        using var store = TestCompany.Create();
        var cups = store.SaveProduct(0, "Cups", "", "Supplies", "piece", 50, 0, pricing: new ProductPricing(null, 40));
        store.SaveUnit(cups, "box", 24);
        var beans = TestCompany.Product(store, "Beans", unit: "g", kind: "raw");
        store.SaveUnit(beans, "kg", 1000);
        CartLine[] lines = [new CartLine(cups, 2, 900, "box"), new CartLine(beans, 0.125m, 1_000, "KG")];

        var queries = store.QueryCount;
        // The query counts for one line and for two lines match, so the cost of a quote does not
        // grow with its line count.
        var quote = store.PurchaseQuoteDetails(lines[..1]);
        var oneRow = store.QueryCount - queries;
        queries = store.QueryCount;
        quote = store.PurchaseQuoteDetails(lines, new Dictionary<long, ProductSalePrices> { [beans] = new(beans, 300) });
        Assert.Equal(oneRow, store.QueryCount - queries);

        Assert.Equal(store.Quote(lines), (quote.Net, quote.Tax, quote.Total));
        // KG matches kg but is echoed as typed; 0.125 kg gives 125 g; staged prices replace beans'
        // saved prices, while cups keep 50 and 40.
        Assert.Equal([("box", "piece", 48m, new ProductSalePrices(cups, 50, 40)), ("KG", "g", 125m, new ProductSalePrices(beans, 300))],
            quote.Rows.Select(r => (r.Unit, r.BaseUnit, r.BaseQuantity, r.SellingPrices)));
    }
}
