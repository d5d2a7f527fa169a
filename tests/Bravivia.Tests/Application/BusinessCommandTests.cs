/*
 * Tests that each command kind sent through BusinessCommands.Execute reaches the store, by
 * checking the store's state afterwards. Every call goes through Run, which wraps a payload in a
 * CommandRequest with the shared JSON options. The tests also cover the rules the command layer
 * adds on top of the store: replay by operation identifier, record-version checks, role
 * restrictions, kinds that need the primary workspace, selection caps and hiding costs by role.
 * Quantities read back in thousandths and money in hundredths, so a stock of 10 reads as 10_000
 * and a price of 4m reads as 400.
 */
using System.Data;
using System.Text.Json;
using Bravivia.Application;
using Bravivia.Contracts;

namespace Bravivia.Tests.Application;

public class BusinessCommandTests
{
    /// <summary>
    /// Executes one command. A fresh GUID is used as the operation identifier unless one is passed,
    /// so separate calls never count as replays of each other.
    /// </summary>
    static CommandResult Run(Store store, string kind, object payload, long? version = null, string? operation = null) =>
        BusinessCommands.Execute(store, Request(kind, payload, version, operation));

    /// <summary>
    /// Serializes the payload with BusinessCommands.JsonOptions, the same options the command layer
    /// uses. The version stays null when not given, which the store treats as a request with no
    /// record version.
    /// </summary>
    static CommandRequest Request(string kind, object payload, long? version = null, string? operation = null) =>
        new(operation ?? Guid.NewGuid().ToString(), kind, JsonSerializer.SerializeToElement(payload, BusinessCommands.JsonOptions), version);

    /// <summary>
    /// Creates a user named after the role plus "1" under whoever is signed in, then switches the
    /// session to that user. Returns the same store so calls can be chained.
    /// </summary>
    static Store SignIn(Store store, string role = "cashier")
    {
        store.SaveUser(0, role + "1", role, TestCompany.Password, role, true);
        store.Login(role + "1", TestCompany.Password);
        return store;
    }

    /// <summary>
    /// Yesterday in yyyy-MM-dd form, used as the closing date for period.close.
    /// </summary>
    static string Yesterday => DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd");

    [Fact]
    public void ProductAndCatalogueKindsReachTheStore()
    {
        using var store = TestCompany.Create();
        // A product saved with id 0 is created, and the new id comes back as EntityId.
        var tea = Run(store, "product.save", new ProductInput(0, "Tea", "111", "Drinks", "piece", 250)).EntityId!.Value;
        // Each change scoped to this product raises one shared version: 0 after creation, 1 after
        // the rename, 2 after unit.save, 3 after price.set and 4 after barcodes.save. That is why
        // each call passes the version returned by the call before it.
        var saved = Run(store, "product.save", new ProductInput(tea, "Green tea", "111", "Drinks", "piece", 300), 0);
        Assert.Equal((1L, "Green tea", 300L), (saved.Version, store.Product(tea).Name, store.Product(tea).Price));
        var box = Run(store, "unit.save", new UnitInput(tea, "box", 12, SaleDefault: true), saved.Version);
        Assert.Contains(store.Units(tea), u => u is { Name: "box", Factor: 12, SaleDefault: true });
        var list = Run(store, "price-list.save", new NamedInput(0, "Wholesale")).EntityId!.Value;
        Assert.Contains(store.PriceLists(), l => l.Id == list && l.Name == "Wholesale");
        var price = Run(store, "price.set", new PriceInput(tea, "box", list, 3_000), box.Version);
        Assert.Equal(3_000L, store.ScalarLong("SELECT price FROM product_prices WHERE product_id=$p AND list_id=$l", ("p", tea), ("l", list)));
        var codes = Run(store, "barcodes.save", new BarcodesInput(tea, ["222", "333"]), price.Version);
        Assert.Equal(["111", "222", "333"], store.Barcodes(tea));
        // Four changes after creation give version 4.
        Assert.Equal(4L, codes.Version);
        var depot = Run(store, "warehouse.save", new NamedInput(0, "Depot")).EntityId!.Value;
        // Renames the depot and deactivates it. Warehouses(false) is then expected to still list
        // it as inactive.
        Run(store, "warehouse.save", new NamedInput(depot, "Depot 2", false), 0);
        Assert.Contains(store.Warehouses(false), w => w is { Name: "Depot 2", Active: false } && w.Id == depot);

        var sugar = TestCompany.Product(store, "Sugar", kind: "raw");
        // Creates the product and its recipe in one command; the recipe uses 2 units of sugar.
        var cup = Run(store, "recipe-product.save", new RecipeProductInput(new ProductInput(0, "Sweet tea", "", "Drinks", "piece", 500, Kind: "recipe"), [new(sugar, 2)])).EntityId!.Value;
        Assert.Equal("recipe", store.Product(cup).Kind);
        // A second recipe.save at version 0 replaces the recipe. The one remaining line holds 3
        // units, stored as 3_000.
        Run(store, "recipe.save", new RecipeInput(cup, [new(sugar, 3)]), 0);
        Assert.Equal(3_000L, store.Recipe(cup).Single().Quantity);

        // The import price of 4m becomes 400 in stored hundredths, as the assertion below checks.
        var rows = new ProductImportRowInput[] { new(2, "Coffee", "444", "", "Drinks", "piece", 4m, 0, "stock") };
        var import = Run(store, "products.import", new ProductsImportInput(rows, false, []));
        Assert.Equal(1, import.Data.GetProperty("created").GetInt32());
        var coffee = store.ScalarLong("SELECT id FROM products WHERE name='Coffee'");
        Assert.Equal(400L, store.Product(coffee).Price);

        // Coffee is deleted outright, so archive is false and no row is left.
        Assert.False(Run(store, "product.remove", new IdInput(coffee), 0).Data.GetProperty("archive").GetBoolean());
        Assert.Equal(0L, store.ScalarLong("SELECT COUNT(*) FROM products WHERE id=$p", ("p", coffee)));
        // Sugar is used by the Sweet tea recipe. It comes back archived and left inactive rather
        // than deleted, and its "product:" application version becomes 1.
        var removed = Run(store, "products.remove", new ProductsRemoveInput([sugar], []));
        Assert.Equal(sugar, removed.Data.GetProperty("items")[0].GetProperty("id").GetInt64());
        Assert.Equal((true, false), (removed.Data.GetProperty("items")[0].GetProperty("archive").GetBoolean(), store.Product(sugar).Active));
        Assert.Equal(1L, store.ApplicationVersion("product:" + sugar));
    }

    [Fact]
    public void ContactAndDocumentKindsReachTheStore()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        var customer = Run(store, "contact.save", new ContactInput(0, "Sam", "customer", "555", 10_000)).EntityId!.Value;
        Run(store, "contact.save", new ContactInput(customer, "Sam B", "customer", "556", 20_000), 0);
        Assert.Contains(store.Contacts("customer"), c => c is { Name: "Sam B", Phone: "556", Limit: 20_000 });

        // 10 units at 100 give a stock of 10_000 and a total of 1_000. The 10m cash payment covers
        // the total.
        var purchase = Run(store, "document.post", new DocumentInput("purchase", [new(tea, 10, 100)], [new("cash", 10m, "USD")]));
        Assert.Equal(10_000L, store.Product(tea).Stock);
        Assert.Equal(1_000L, store.GetDocument(purchase.EntityId!.Value).Total);
        // A shift is opened before the sale. The purchase above was posted without one.
        store.OpenShift(0);
        // 4 units at Tea's price of 250 make a total of 1_000. The 4m cash payment gives paid =
        // 400.
        var sale = Run(store, "document.post", new DocumentInput("sale", [new(tea, 4)], [new("cash", 4m, "USD")], customer, Note: "on account")).EntityId!.Value;
        Assert.Equal((1_000L, 400L, "on account"), (store.GetDocument(sale).Total, store.GetDocument(sale).Paid, store.GetDocument(sale).Note));

        // The 6m payment brings paid to 400 + 600 = 1_000, and the command echoes the new paid
        // amount.
        var paid = Run(store, "document.pay", new PaymentCommand(sale, [new("cash", 6m, "USD")]));
        Assert.Equal(1_000L, paid.Data.GetProperty("paid").GetInt64());
        Assert.Equal(1_000L, store.GetDocument(sale).Paid);
        var line = store.GetDocument(sale).Lines.Single().Id;
        // Returning 1 unit records 250 as returned and puts stock back at 10_000 - 4_000 + 1_000 =
        // 7_000.
        Run(store, "document.return", new ReturnInput(sale, new() { [line] = 1 }, "damaged"));
        Assert.Equal((250L, 7_000L), (store.GetDocument(sale).Returned, store.Product(tea).Stock));

        // Deletion needs the day's deletion password from Store.InvoiceDeletionPassword.
        // Afterwards the document can no longer be loaded and stock returns to the 10_000 held
        // before the sale.
        var deleted = Run(store, "document.delete", new DeleteDocumentInput(sale, Store.InvoiceDeletionPassword(DateOnly.FromDateTime(DateTime.Today)), "entered twice"));
        Assert.Equal(sale, deleted.EntityId);
        Assert.Throws<BusinessException>(() => store.GetDocument(sale));
        Assert.Equal(10_000L, store.Product(tea).Stock);
    }

    [Fact]
    public void ShiftAndStockKindsReachTheStore()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        // shift.open returns the new shift's id as EntityId, which must match the store's current
        // shift.
        var shift = Run(store, "shift.open", new ShiftOpenInput(5_000)).EntityId;
        Assert.Equal(store.CurrentShift, shift);

        // 10 units at a cost of 100 go into batch B1, which gives a stock value of 1_000.
        Run(store, "stock.adjust", new StockAdjustmentInput(tea, 10, 100, "opening", true, BatchCode: "B1"));
        Assert.Equal((10_000L, 1_000L), (store.Product(tea).Stock, store.Product(tea).Value));
        var lot = store.Lots(1).Single(l => l.Code == "B1");
        // Counting lot B1 in warehouse 1 lowers stock to 8 units.
        Run(store, "stock.count", new StockCountInput(1, [new(lot.Id, 10, 8, 1)], "count"));
        Assert.Equal(8_000L, store.Product(tea).Stock);

        var depot = store.SaveWarehouse(0, "Depot");
        // Moves 3 units of lot B1 from warehouse 1 to the depot. The product's total stock stays
        // 8_000, because the units only change warehouse.
        Run(store, "stock.transfer", new StockTransferInput(1, depot, [new(tea, 3, BatchCode: "B1")], "move"));
        Assert.Equal(3_000L, store.Lots(depot).Single(l => l.Code == "B1").Quantity);
        Assert.Equal(8_000L, store.Product(tea).Stock);

        Run(store, "shift.close", new ShiftCloseInput(5_000, "ok"));
        Assert.Null(store.CurrentShift);
        TestCompany.AssertReconciled(store);
    }

    [Fact]
    public void AccountingAndAssetKindsReachTheStore()
    {
        using var store = TestCompany.Create();
        // Posts a balanced journal: 5_000 debited to 1100 and credited to 3000.
        var journal = Run(store, "journal.post", new JournalInput(Store.Today, "owner cash", [new("1100", 5_000, 0), new("3000", 0, 5_000)])).EntityId!.Value;
        Assert.Equal(5_000L, TestCompany.Balance(store, "1100"));
        // Reversing the journal takes 1100 back to zero.
        Run(store, "journal.reverse", new IdReasonInput(journal, "mistake"));
        Assert.Equal(0L, TestCompany.Balance(store, "1100"));

        // Line amounts here are in whole currency units: 20 USD at rate 1 posts 2_000 to 6000. The
        // final true posts the entry immediately instead of keeping it as a draft.
        var entry = Run(store, "journal.entry.save", new JournalEntryInput(0, 0, Store.Today, "rent", [new("6000", "USD", 1, 20, 0), new("1100", "USD", 1, 0, 20)], false, true));
        Assert.Equal("rent", store.GetJournalEntry(entry.EntityId!.Value).Description);
        Assert.Equal(2_000L, TestCompany.Balance(store, "6000"));
        Run(store, "account.save", new AccountInput("6150", "Fuel", "expense"));
        Assert.Contains(store.Accounts().Rows.Cast<DataRow>(), r => r[0] as string == "6150");
        // At this point 1100 stands at -2_000 from the rent credit. The 1_000 movement lifts it to
        // -1_000.
        Run(store, "cash.post", new CashMovementInput(1_000, true, "3000", "top up"));
        Assert.Equal(-1_000L, TestCompany.Balance(store, "1100"));

        var asset = Run(store, "asset.create", new AssetInput("Van", "Vehicles", 12_000, DateTime.Today.AddDays(-40).ToString("yyyy-MM-dd"), 12, "straight")).EntityId!.Value;
        Run(store, "asset.edit", new AssetEditInput(asset, "Red van", "Vehicles", "note"), 0);
        Assert.Contains(store.FixedAssets(), a => a.Id == asset && a is { Name: "Red van", Note: "note", Cost: 12_000 });
        // The command returns a value under "id", read here as the posted amount. The test checks
        // it is positive and equals the asset's accumulated depreciation.
        var amount = Run(store, "asset.depreciate", new DepreciateInput(Store.Today, asset)).Data.GetProperty("id").GetInt64();
        Assert.True(amount > 0);
        Assert.Equal(amount, store.FixedAssets().Single().Accumulated);

        Run(store, "period.close", new PeriodInput(Yesterday));
        Assert.Equal(Yesterday, store.Setting("closed_through"));
    }

    [Fact]
    public void UserAndSettingsKindsReachTheStore()
    {
        using var store = TestCompany.Create();
        // Creates the user with a padded username; the later update uses the trimmed name "cash1".
        var user = Run(store, "user.save", new UserInput(0, " cash1 ", "Cashier", "Cash-pass1", "cashier")).EntityId!.Value;
        // Grants a discount of up to 500 basis points inside the given time window, with the exact
        // flag and customer-payment collection both on.
        Run(store, "discount-permission.save", new SaleDiscountPermissionInput(user, 500, "2020-01-01T00:00:00Z", "2099-01-01T00:00:00Z", true, 0, true));
        Assert.Equal((500, true, true), (store.GetSaleDiscountPermission(user).MaximumBps, store.GetSaleDiscountPermission(user).Exact, store.GetSaleDiscountPermission(user).CollectCustomerPayments));
        // Updates name and role at version 0 with an empty password.
        Run(store, "user.save", new UserInput(user, "cash1", "Cashier One", "", "accountant"), 0);
        Assert.Contains(store.Users().Rows.Cast<DataRow>(), r => (long)r[0] == user && (string)r[2] == "Cashier One" && (string)r[3] == "accountant");
        Run(store, "settings.save", new SettingsInput("New Co", "Street", "123", "T-1", 1_100, 2m, "thanks", 10));
        // The tax of 1_100 basis points reads back as the text "1100".
        Assert.Equal(("New Co", "1100", "thanks"), (store.Setting("company"), store.Setting("tax_bps"), store.Setting("receipt_footer")));
        Run(store, "negative-stock.set", new BooleanInput(true));
        Assert.True(store.AllowNegativeStock);
        // Setting a PIN requires the current password.
        Run(store, "pin.set", new PinInput(TestCompany.Password, "4821"));
        Assert.True(store.CurrentUserHasPin);
        // After the change, logging in with the new password must succeed.
        Run(store, "password.change", new PasswordInput(TestCompany.Password, "Other-pass2"));
        store.Login("admin", "Other-pass2");
        Assert.Equal("admin", store.User!.Username);
    }

    [Fact]
    public void PosAndCurrencyKindsReachTheStore()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        var held = Run(store, "hold.save", new HoldInput("table 4", [new(tea, 2)])).EntityId!.Value;
        // Held sale quantities read back as a decimal 2, not in thousandths.
        Assert.Equal(2m, store.LoadHeld(held).Single().Quantity);
        Run(store, "hold.delete", new IdInput(held));
        Assert.Empty(store.HeldSales().Rows);
        Run(store, "pos-layout.save", new PosLayoutInput([new("Drinks", 1, true)], [new(tea, 0, false)]));
        Assert.Equal([new PosProduct(tea, 0, false)], store.GetPosLayout().Products);
        Run(store, "currency.rate", new CurrencyRateInput("EUR", 1.1m));
        Assert.Equal(1.1m, store.CurrencyRates()["EUR"]);
        Run(store, "currency.secondary", new CurrencyCodeInput("EUR"));
        Assert.Equal("EUR", store.SecondaryCurrency);
    }

    [Fact]
    public void ReplayedOperationGivesTheStoredResultWithoutASecondEffect()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        var operation = Guid.NewGuid().ToString();
        var adjust = new StockAdjustmentInput(tea, 10, 100, "opening", true);
        // The first call runs normally and the second, with the same operation identifier, is
        // marked Replayed. It returns byte-identical data and does not adjust stock a second time,
        // so stock stays 10_000.
        var first = Run(store, "stock.adjust", adjust, operation: operation);
        var again = Run(store, "stock.adjust", adjust, operation: operation);
        Assert.Equal((false, true), (first.Replayed, again.Replayed));
        Assert.Equal(first.Data.GetRawText(), again.Data.GetRawText());
        Assert.Equal(10_000L, store.Product(tea).Stock);
        // Reusing the identifier with a different payload is refused, and stock is left untouched.
        Assert.StartsWith("The operation identifier has already been used", Assert.Throws<BusinessException>(() => Run(store, "stock.adjust", adjust with { Quantity = 5 }, operation: operation)).Message);
        Assert.Equal(10_000L, store.Product(tea).Stock);
    }

    [Fact]
    public void UpdatesNeedTheCurrentRecordVersion()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        var update = new ProductInput(tea, "Green tea", "", "Drinks", "piece", 300);
        // Updating an existing product without a version is refused.
        Assert.StartsWith("A record version is required", Assert.Throws<BusinessException>(() => Run(store, "product.save", update)).Message);
        Assert.Equal(1L, Run(store, "product.save", update, 0).Version);
        // Version 0 is now stale because the first update moved the record to 1.
        Assert.StartsWith("This record was changed", Assert.Throws<BusinessException>(() => Run(store, "product.save", update with { Price = 400 }, 0)).Message);
        // price.set is checked against the same product version, so it fails too and the price
        // stays 300.
        Assert.StartsWith("This record was changed", Assert.Throws<BusinessException>(() => Run(store, "price.set", new PriceInput(tea, "piece", 1, 400), 0)).Message);
        Assert.Equal(300L, store.Product(tea).Price);
        Assert.Equal(2L, Run(store, "price.set", new PriceInput(tea, "piece", 1, 400), 1).Version);
    }

    [Fact]
    public void RestrictedKindsAreRefusedToOtherRoles()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        var import = new ProductsImportInput([new(2, "Coffee", "", "", "Drinks", "piece", 4m, 0, "stock")], false, []);
        // An accountant cannot import products but can still save a single product.
        SignIn(store, "accountant");
        Assert.Equal("Administrator access is required.", Assert.Throws<BusinessException>(() => Run(store, "products.import", import)).Message);
        Run(store, "product.save", new ProductInput(0, "Milk", "", "Drinks", "piece", 100));
        // The admin session is restored before SignIn creates the cashier.
        store.Login("admin", TestCompany.Password);
        // As a cashier, every listed kind is refused with a message starting "Administrator".
        SignIn(store);
        foreach (var (kind, payload) in new (string, object)[] {
            ("products.import", import), ("discount-permission.save", new SaleDiscountPermissionInput(store.User!.Id, 100)),
            ("product.save", new ProductInput(0, "Milk", "", "Drinks", "piece", 100)), ("products.remove", new ProductsRemoveInput([tea], [])),
            ("recipe-product.save", new RecipeProductInput(new ProductInput(0, "Mix", "", "Drinks", "piece", 1, Kind: "recipe"), [new(tea, 1)])),
            ("journal.post", new JournalInput(Store.Today, "x", [new("1100", 1, 0), new("3000", 0, 1)])), ("journal.reverse", new IdReasonInput(1, "x")) })
            Assert.StartsWith("Administrator", Assert.Throws<BusinessException>(() => Run(store, kind, payload)).Message);
        // Refused commands leave no application_commands row for the cashier.
        Assert.Equal(0L, store.ScalarLong("SELECT COUNT(*) FROM application_commands WHERE user_id=$u", ("u", store.User!.Id)));
    }

    [Fact]
    public void PrimaryWorkspaceKindsAreRefusedOverTheLanAndReplayPaths()
    {
        // The exact message expected on both paths below.
        const string Primary = "This operation requires the primary company workspace.";
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        var kinds = new (string, object)[] { ("user.save", new UserInput(0, "x1", "X", "Cash-pass1", "cashier")), ("password.change", new PasswordInput(TestCompany.Password, "Other-pass2")),
            ("pin.set", new PinInput(TestCompany.Password, "4821")), ("document.delete", new DeleteDocumentInput(1, "", "x")) };
        // In sync-replay mode, a serialized request replayed through the store is refused for each
        // of these kinds.
        BusinessCommands.PrepareSyncReplay(store);
        foreach (var (kind, payload) in kinds)
            Assert.Equal(Primary, Assert.Throws<BusinessException>(() => store.ReplayApplicationRequest(JsonSerializer.Serialize(Request(kind, payload), BusinessCommands.JsonOptions))).Message);
        // With LAN receipts enabled, direct execution refuses the same kinds.
        BusinessCommands.EnableLanReceipts(store);
        foreach (var (kind, payload) in kinds)
            Assert.Equal(Primary, Assert.Throws<BusinessException>(() => Run(store, kind, payload)).Message);
        // Only one user remains and no PIN was set, so none of the refused commands took effect.
        // stock.adjust below still runs, because it is not one of the restricted kinds.
        Assert.Single(store.Users().Rows);
        Assert.False(store.CurrentUserHasPin);
        Run(store, "stock.adjust", new StockAdjustmentInput(tea, 1, 100, "opening", true));
        Assert.Equal(1_000L, store.Product(tea).Stock);
    }

    [Fact]
    public void BulkProductKindsCapTheirSelections()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea", barcode: "T1");
        // 10,001 ids, one more than the 10,000 cap.
        var many = Enumerable.Range(1, 10_001).Select(i => (long)i).ToArray();
        // An empty selection, an oversized one, a null second list and an oversized second list
        // all give the same message.
        foreach (var input in new ProductsRemoveInput[] { new([], []), new(many, []), new([tea], null), new([tea], many) })
            Assert.Equal("Review a selection of at most 10,000 products before removal.", Assert.Throws<BusinessException>(() => Run(store, "products.remove", input)).Message);
        var row = new ProductImportRowInput(2, "Tea", "T1", "", "Drinks", "piece", 3m, 0, "stock");
        // No rows, a null row, or a null version map all count as an unpreviewed import.
        foreach (var input in new ProductsImportInput[] { new([], true, []), new([row, null!], true, []), new([row], true, null) })
            Assert.Equal("Preview the product file before importing.", Assert.Throws<BusinessException>(() => Run(store, "products.import", input)).Message);
        // An empty version map, or a map with a version for Tea that differs from its current one,
        // is refused as changed after the preview.
        foreach (var input in new ProductsImportInput[] { new([row], true, []), new([row], true, new() { [tea] = 1 }) })
            Assert.StartsWith("Products changed after the preview.", Assert.Throws<BusinessException>(() => Run(store, "products.import", input)).Message);
        // 10,001 rows pass the 1,000,000-character payload cap before the row cap is reached.
        Assert.Equal("Invalid operation identifier or payload.", Assert.Throws<BusinessException>(() => Run(store, "products.import", new ProductsImportInput(Enumerable.Repeat(row, 10_001).ToArray(), true, []))).Message);
        Assert.Equal(250L, store.Product(tea).Price);
        // The version map matches Tea's current version 0, so the row updates Tea's price from 250
        // to 300, with 3m becoming 300.
        Run(store, "products.import", new ProductsImportInput([row], true, new() { [tea] = 0 }));
        Assert.Equal(300L, store.Product(tea).Price);
        // After the import, ProductImportVersion for Tea is exactly one more than the stored
        // "products:" sync version.
        Assert.Equal(1L, BusinessCommands.ProductImportVersion(store, tea) - store.ScalarLong("SELECT version FROM sync_versions WHERE aggregate_key=$k", ("k", "products:" + tea)));
    }

    [Fact]
    public void ReceiptLineCostsAreHiddenFromACashierEvenOnReplay()
    {
        using var store = TestCompany.Create();
        var tea = TestCompany.Product(store, "Tea");
        TestCompany.Buy(store, tea, 10, 100);
        var sale = new DocumentInput("sale", [new(tea, 1)], [new("cash", 2.5m, "USD")]);
        // Creates the user admin1 with the admin role, then signs in as that user.
        var other = SignIn(store, "admin").User!;
        store.OpenShift(0);
        var operation = Guid.NewGuid().ToString();
        // An admin sees the line cost of 100 in the result.
        Assert.Equal(100L, Run(store, "document.post", sale, operation: operation).Data.GetProperty("lines")[0].GetProperty("cost").GetInt64());
        store.Login("admin", TestCompany.Password);
        // Demotes admin1 to cashier. The empty password keeps the old one, since the next login
        // with TestCompany.Password succeeds.
        store.SaveUser(other.Id, other.Username, other.Name, "", "cashier", true);
        store.Login(other.Username, TestCompany.Password);
        // Replaying the same operation as a cashier returns the stored result, but the cost field
        // is dropped because the current user's role is applied at replay time.
        var replayed = Run(store, "document.post", sale, operation: operation);
        Assert.True(replayed.Replayed);
        Assert.False(replayed.Data.GetProperty("lines")[0].TryGetProperty("cost", out _));
        Assert.False(Run(store, "document.post", sale).Data.GetProperty("lines")[0].TryGetProperty("cost", out _));
        // Two sales actually ran, the first and the one without a fixed identifier, so stock is
        // 10_000 - 2 × 1_000 = 8_000.
        Assert.Equal(8_000L, store.Product(tea).Stock);
    }
}
