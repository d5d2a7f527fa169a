/*
 * Covers inventory handling: importing products from CSV, stock counts, converting between units
 * that carry their own prices, and lots held in several warehouses with transfers, expiry and
 * reports. Each test checks quantities in thousandths of a base unit, values in cents, and the
 * account balances affected.
 */
using System.Data;

namespace Bravivia.Tests.Core;

public class InventoryTests
{
    [Fact]
    public void ImportCreatesProductsWithBarcodesUnitsPricesAndLots()
    {
        using var store = TestCompany.Create();
        var file = Path.Combine(TestCompany.Folder(), "products.csv");
        // Beans use g as the base unit, with kg (1000 g) for purchases and a 250 g bag for sales;
        // Espresso leaves those columns empty.
        File.WriteAllText(file, "name,barcode,additional_barcodes,category,unit,price,minimum,kind,purchase_unit,purchase_factor,sale_unit,sale_factor,sale_price,price_list\r\n"
            + "Coffee beans,001234567891,ALT-1|ALT-2,Coffee,g,0.03,500,raw,kg,1000,bag,250,8.50,Retail\r\n"
            + "Espresso,,,Coffee,cup,2.00,0,recipe,,1,,1,,\r\n");
        var rows = ProductImportFile.Read(file);
        Assert.All(store.PreviewProductImport(rows, false), p => Assert.Null(p.Error));

        // Both rows are new, so two products are created and none are updated.
        Assert.Equal((2, 0), store.ImportProducts(rows, false));

        var beans = store.FindBarcode("001234567891");
        Assert.Equal(beans, store.FindBarcode("ALT-2"));
        // A price of 0.03 becomes 3 cents, and a minimum of 500 becomes 500_000 thousandths.
        Assert.Equal((3L, 500_000L, "raw"), (store.Product(beans).Price, store.Product(beans).Minimum, store.Product(beans).Kind));
        Assert.Equal(("kg", 1000m), (store.Unit(beans, null, true).Name, store.Unit(beans, null, true).Factor));
        Assert.Equal("bag", store.Unit(beans, null, false).Name);
        var retail = store.PriceLists().Single(l => l.Name == "Retail").Id;
        // The bag's 8.50 is stored in the Retail list named in the row.
        Assert.Equal(850L, store.SellingPrice(beans, "bag", retail));
        Assert.Single(store.Lots(1), l => l.ProductId == beans);

        // Importing again with the flag set updates the existing product instead of creating a new
        // one.
        Assert.Equal((0, 1), store.ImportProducts([rows[0] with { Price = 0.04m }], true));
        Assert.Equal(4L, store.Product(beans).Price);
    }

    [Fact]
    public void StockCountPostsTheDifferenceToItsLotAndJournal()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        TestCompany.Buy(store, tea, 10, 100);
        var lot = store.Lots(1).Single(l => l.ProductId == tea);

        var count = store.PostStockCount(1, [new StockCountLine(lot.Id, 10, 8, 100)], "monthly count");

        // Counting 8 where 10 were expected removes 2 at cost 100, so 200 goes to account 6100 and
        // the lot falls to 8_000.
        Assert.Equal((8_000L, 800L), (store.Product(tea).Stock, store.Product(tea).Value));
        Assert.Equal(8_000L, store.Lots(1).Single(l => l.Id == lot.Id).Quantity);
        Assert.Equal(200L, TestCompany.Balance(store, "6100"));
        Assert.Contains(store.StockMovements(Store.Today, Store.Today).Rows.Cast<DataRow>(), r => ((string)r["السبب"]).StartsWith("جرد #" + count));

        store.PostStockCount(1, [new StockCountLine(lot.Id, 8, 9, 120)], "found one");
        // Finding one extra at cost 120 adds 120 to the value, 800 + 120 = 920, and takes 6100
        // from 200 down to 80.
        Assert.Equal((9_000L, 920L), (store.Product(tea).Stock, store.Product(tea).Value));
        Assert.Equal(80L, TestCompany.Balance(store, "6100"));
        TestCompany.AssertReconciled(store);
    }

    [Fact]
    public void UnitsConvertQuantitiesAndCarryTheirOwnPrices()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        // A box holds 12 pieces, and with purchaseDefault it becomes the unit that Unit(tea)
        // returns.
        store.SaveUnit(tea, "box", 12, purchaseDefault: true);
        Assert.Equal(["piece", "box"], store.Units(tea).Select(u => u.Name));
        Assert.Equal("box", store.Unit(tea).Name);
        Assert.Equal(24_000L, store.BaseQuantity(tea, 2, "box"));
        // With no list price, the box sells at 12 × 250 = 3_000.
        Assert.Equal(3_000L, store.SellingPrice(tea, "box"));

        store.SetListPrice(tea, "box", 1, 2_800);
        Assert.Equal(2_800L, store.SellingPrice(tea, "box"));
        var wholesale = store.SavePriceList(0, "Wholesale");
        store.SetListPrice(tea, "piece", wholesale, 200);
        // Wholesale has only a piece price, so the box costs 12 × 200 = 2_400.
        Assert.Equal(2_400L, store.SellingPrice(tea, "box", wholesale));

        TestCompany.Buy(store, tea, 2, 1_200, "box");
        Assert.Equal((24_000L, 2_400L), (store.Product(tea).Stock, store.Product(tea).Value));
        store.OpenShift(0);
        var sale = store.PostDocument("sale", [new CartLine(tea, 1, Unit: "box")], [new Payment("cash", 28m)]);
        var line = store.GetDocument(sale).Lines.Single();
        // One box is 12_000 base thousandths, sold at the box list price of 2_800 and costed at 12
        // × 100 = 1_200, while DisplayQuantity stays in boxes.
        Assert.Equal((12_000L, 2_800L, 1_200L, 1m), (line.Quantity, line.Net, line.Cost, line.DisplayQuantity));
        Assert.Throws<BusinessException>(() => store.BaseQuantity(tea, 1, "crate"));
        var sugar = TestCompany.Product(store, "Sugar", unit: "g");
        Assert.Throws<BusinessException>(() => store.SaveUnit(sugar, "kg", 12));
    }

    [Fact]
    public void WarehousesHoldLotsThatTransfersMoveAndReportsShow()
    {
        using var store = TestCompany.Create();
        var tea = store.SaveProduct(0, "Tea", "", "Drinks", "piece", 250, 20);
        var branch = store.SaveWarehouse(0, "Branch");
        Assert.Equal([1L, branch], store.Warehouses().Select(w => w.Id));
        string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        store.AdjustStock(tea, 10, 100, "opening", opening: true);
        store.AdjustStock(tea, 4, 120, "found", batchCode: "B1", expiry: Day(30));
        store.AdjustStock(tea, 2, 100, "old lot", expiry: Day(-1));
        // The expired lot is left out of available stock unless the third argument asks for it: 10
        // + 4 = 14 pieces against 16.
        Assert.Equal((14_000L, 16_000L), (store.AvailableStock(tea), store.AvailableStock(tea, 1, true)));

        var transfer = store.TransferStock(1, branch, [new StockTransferLine(tea, 3, null, "B1")], "restock");
        var moved = store.Lots(branch, true).Single();
        Assert.Equal(("B1", Day(30), 3_000L), (moved.Code, moved.Expiry, moved.Quantity));
        Assert.Equal((11_000L, 3_000L, 16_000L), (store.AvailableStock(tea), store.AvailableStock(tea, branch), store.Product(tea).Stock));
        store.AdjustStock(tea, -1, 0, "broken", warehouseId: branch);

        // The broken piece is valued at the average cost, 1_680 / 16 = 105, leaving 1_575; account
        // 6100 nets the 680 gained on the found and old lots against that 105.
        Assert.Equal((15_000L, 1_575L), (store.Product(tea).Stock, store.Product(tea).Value));
        Assert.Equal((-1_000L, -575L), (TestCompany.Balance(store, "3000"), TestCompany.Balance(store, "6100")));
        var row = store.InventoryReport(lowOnly: true).Rows.Cast<DataRow>().Single();
        Assert.Equal((15.0, 1_575L), ((double)row["الكمية"], (long)row["القيمة"]));
        var reasons = store.StockMovements(Store.Today, Store.Today).Rows.Cast<DataRow>().Select(r => (string)r["السبب"]).ToList();
        // Movements are listed newest first, and the transfer reason is prefixed with its number.
        Assert.Equal(["broken", "تحويل #" + transfer + ": restock", "old lot", "found", "opening"], reasons);
        // Branch still holds 2 pieces when this deactivating save is rejected.
        Assert.Throws<BusinessException>(() => store.SaveWarehouse(branch, "Branch", false));
        TestCompany.AssertReconciled(store);
    }
}
