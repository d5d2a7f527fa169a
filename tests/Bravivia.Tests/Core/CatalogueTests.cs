/*
 * Checks catalogue rules on a fresh company from TestCompany: barcode lists and lookups, per-list
 * selling prices, whether removal deletes or archives, recipe stock derived from ingredients, and
 * printed barcode labels that must scan back. Quantities are thousandths of a base unit and money
 * is cents, so 1 piece is 1_000 and a price of 250 prints as 2.50.
 */
using ZXing.OneD;

namespace Bravivia.Tests.Core;

public class CatalogueTests
{
    [Fact]
    public void BarcodesPriceTiersAndRemovalFollowTheProductsHistory()
    {
        using var store = TestCompany.Create();
        var tea = store.SaveProduct(0, "Tea", "111", "Drinks", "piece", 250, 2, pricing: new ProductPricing(1.5m, 220));
        // The primary barcode stays first, " 333 " is trimmed and the blank entry is dropped,
        // leaving three codes.
        store.SaveBarcodes(tea, ["222", " 333 ", ""]);
        Assert.Equal(["111", "222", "333"], store.Barcodes(tea));
        Assert.Equal(tea, store.FindBarcode("333"));
        // A suggested code is sixteen digits starting with 2 and is not yet assigned, so looking
        // it up fails.
        var suggested = store.SuggestProductBarcode();
        Assert.Matches("^2[0-9]{15}$", suggested);
        Assert.Throws<BusinessException>(() => store.FindBarcode(suggested));

        Assert.Equal(new ProductSalePrices(tea, 250, 220), store.ProductSellingPrices(tea));
        store.SetProductSellingPrices(new ProductSalePrices(tea, 300, 260, 240));
        Assert.Equal(new ProductSalePrices(tea, 300, 260, 240), store.ProductSellingPrices(tea));
        var wholesale = store.PriceLists().Single(l => l.Name == "Wholesale").Id;
        Assert.Equal((300L, 260L), (store.SellingPrice(tea), store.SellingPrice(tea, null, wholesale)));

        var fresh = TestCompany.Product(store, "Fresh", barcode: "444");
        // The purchase gives tea a history, so removing it archives it, while untouched fresh can
        // be deleted outright.
        TestCompany.Buy(store, tea, 1, 100);
        Assert.False(store.PreviewProductRemoval(fresh).Archive);
        var batch = store.PreviewProductsRemoval([tea, fresh]);
        Assert.Equal((1, 1), (batch.DeleteCount, batch.ArchiveCount));
        // fresh is deleted and tea is only deactivated; tea's barcodes stop resolving and 444
        // becomes free for a new product.
        store.RemoveProducts([tea, fresh], [tea]);
        Assert.Throws<BusinessException>(() => store.Product(fresh));
        Assert.False(store.Product(tea).Active);
        Assert.Throws<BusinessException>(() => store.FindBarcode("111"));
        Assert.True(store.RemoveProduct(tea).Archive);
        TestCompany.Product(store, "Reuses barcode", barcode: "444");
    }

    [Fact]
    public void RecipeSaleConsumesItsIngredientsAtCost()
    {
        using var store = TestCompany.Create();
        var milk = TestCompany.Product(store, "Milk", unit: "ml", kind: "raw");
        var beans = TestCompany.Product(store, "Beans", unit: "g", kind: "raw");
        store.SaveUnit(beans, "kg", 1000);
        TestCompany.Buy(store, milk, 1000, 1);
        TestCompany.Buy(store, beans, 0.1m, 2000, "kg");
        var latte = store.SaveRecipeProduct(0, "Latte", "", "Coffee", "cup", 400, 0, true, [new RecipePart(milk, 200), new RecipePart(beans, 0.018m, "kg")]);
        Assert.Equal([(beans, 18_000L), (milk, 200_000L)], store.Recipe(latte).Select(i => (i.Id, i.Quantity)));
        // Recipe stock is the whole number of cups the ingredients cover: milk 1_000_000 / 200_000
        // = 5, beans 100_000 / 18_000 = 5.5, so 5 cups.
        Assert.Equal(5_000L, store.Product(latte).Stock);

        var sale = TestCompany.Sell(store, latte, 2, 8m);

        Assert.Equal((600_000L, 600L), (store.Product(milk).Stock, store.Product(milk).Value));
        Assert.Equal((64_000L, 128L), (store.Product(beans).Stock, store.Product(beans).Value));
        // Two cups use 400 ml of milk at 1 each and 36 g of beans at 2 each, so the line cost is
        // 400 + 72 = 472.
        Assert.Equal(472L, store.GetDocument(sale).Lines.Single().Cost);
        Assert.Equal(3_000L, store.Product(latte).Stock);
        store.SaveRecipe(latte, [new RecipePart(milk, 300)]);
        // At 300 ml per cup the remaining 600 ml covers 2 cups; a recipe containing itself and a
        // sale of 3 cups are both rejected.
        Assert.Equal(2_000L, store.Product(latte).Stock);
        Assert.Throws<BusinessException>(() => store.SaveRecipe(latte, [new RecipePart(latte, 1)]));
        Assert.Throws<BusinessException>(() => TestCompany.Sell(store, latte, 3, 12m));
        TestCompany.AssertReconciled(store);
    }

    [Fact]
    public void BarcodeLabelBarsDecodeBackToTheBarcode()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea", barcode: "TEA-0042");
        var options = new BarcodeLabelOptions(50, 30, 203, 2, true, true);
        var plan = store.ProductBarcodeLabel(tea, null!, options);
        Assert.Equal(("TEA-0042", "2.50 USD"), (plan.Barcode, plan.PriceText));

        // 50 mm at 203 dpi is 399.6 dots, truncated to 399; each bar's millimetre span is rounded
        // to dots and set in a ZXing row, which must decode as Code 128 to the same text.
        var dots = (int)(options.WidthMm * options.Dpi / 25.4m);
        var row = new ZXing.Common.BitArray(dots);
        foreach (var bar in plan.Bars)
            for (var x = (int)Math.Round(bar.X * options.Dpi / 25.4m); x < (int)Math.Round((bar.X + bar.Width) * options.Dpi / 25.4m); x++) row[x] = true;
        Assert.Equal("TEA-0042", new Code128Reader().decodeRow(0, row, null).Text);

        Assert.Throws<BusinessException>(() => store.ProductBarcodeLabel(tea, "OTHER", options));
        Assert.Throws<BusinessException>(() => BarcodeLabels.Create(tea, "Tea", new string('7', 60), "", options));
    }
}
