using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>A service is sold by its unit (an hour) with no stock, and is never bought.</summary>
internal static class ServiceSmoke
{
    internal static void Run(Action<string, Action> check, string folder)
    {
        using var store = Smoke.Company(folder, "service");
        // Prices are in hundredths, so 1000 is 10.00 per ساعة.
        var table = store.SaveProduct(0, "طاولة بلياردو 1", "SERVICE-1", "خدمات", "ساعة", 1000, 0, true, "service");
        store.OpenShift(0);
        var window = Smoke.Main(store);
        try
        {
            check("A service sells without stock, costs nothing and stays out of purchases", () =>
            {
                window.Pos(); Smoke.Pump(window);
                // Negative stock is off and the service has none, yet its tile sells: two hours
                // come to 20.00.
                if (store.AllowNegativeStock || !Smoke.Require<Button>(window, "Product_" + table).IsEnabled) throw new Exception("Service tile is disabled without stock");
                window.AddCart(table); window.AddCart(table);
                var row = Smoke.Require<DataGrid>(window, "Cart").Items.OfType<CartRow>().Single(r => r.Id == table);
                if (row.Quantity != 2 || row.TotalValue != 20) throw new Exception("Service hours not priced per hour");
                // The sale is posted through the store rather than from the cart, so the cost and
                // stock checks do not depend on the cart's payment flow.
                var sale = store.PostDocument("sale", [new CartLine(table, 2)], [new Payment("cash", 20)]);
                if (store.GetDocument(sale).Lines[0].Cost != 0 || store.Product(table).Stock != 0) throw new Exception("Service sale moved stock or cost");
                window.Purchases(); Smoke.Pump(window);
                if (window.SearchVisualTree().OfType<Button>().Any(b => System.Windows.Automation.AutomationProperties.GetAutomationId(b) == "PurchaseProduct_" + table))
                    throw new Exception("Service offered for purchase");
                // The thrown Exception is not a BusinessException, so it escapes this catch and
                // fails the check. Only a refusal from AddPurchaseProduct passes.
                try { window.AddPurchaseProduct(table); throw new Exception("Service was bought"); } catch (BusinessException) { }
            });
        }
        finally { window.FinishSmoke(); }
    }
}
