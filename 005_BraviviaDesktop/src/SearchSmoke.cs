using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>List searches: products by name or barcode with wildcards taken literally, invoices by customer, kept across a rebuild.</summary>
internal static class SearchSmoke
{
    internal static void Run(Action<string, Action> check, string folder)
    {
        using var store = Smoke.Company(folder, "search");
        var alpha = store.SaveProduct(0, "Search alpha", "SRCH-1", "", "قطعة", 500, 0, true, "stock");
        store.SaveProduct(0, "Search beta", "SRCH-2", "", "قطعة", 500, 0, true, "stock");
        store.AdjustStock(alpha, 5, 100, "افتتاحي", true);
        // Only the first sale names this customer and is left unpaid on account. That is why the
        // customer search below finds exactly one of the two invoices.
        var customer = store.SaveContact(0, "سمير الباحث", "customer", "", 100_000);
        store.OpenShift(0);
        store.PostDocument("sale", [new CartLine(alpha, 1)], [], customer);
        store.PostDocument("sale", [new CartLine(alpha, 1)], [new Payment("cash", 5)]);
        var window = Smoke.Main(store);
        // Typing into the box and pumping is what refreshes the grid. The count is read only after
        // that refresh.
        int Rows(string page, string box, string text)
        {
            Smoke.Require<TextBox>(window, box).Text = text; Smoke.Pump(window);
            return Smoke.Require<DataGrid>(window, page).Items.Count;
        }
        try
        {
            check("Product and invoice searches match names, barcodes and customers literally and survive a rebuild", () =>
            {
                window.Products(); Smoke.Pump(window);
                // "%" and "'" must find nothing, so they are matched as literal characters rather
                // than as patterns. The empty search shows both products.
                if (Rows("ProductList", "ProductSearch", "beta") != 1 || Rows("ProductList", "ProductSearch", "SRCH-1") != 1 ||
                    Rows("ProductList", "ProductSearch", "%") != 0 || Rows("ProductList", "ProductSearch", "'") != 0 || Rows("ProductList", "ProductSearch", "") != 2)
                    throw new Exception("Product search wrong");
                window.Invoices(); Smoke.Pump(window);
                if (Rows("InvoiceGrid", "InvoiceSearch", "") != 2 || Rows("InvoiceGrid", "InvoiceSearch", "سمير") != 1) throw new Exception("Invoice search by customer wrong");
                // Opening the page again rebuilds it. The typed search and its filtered rows must
                // survive the rebuild.
                window.Invoices(); Smoke.Pump(window);
                if (Smoke.Require<TextBox>(window, "InvoiceSearch").Text != "سمير" || Smoke.Require<DataGrid>(window, "InvoiceGrid").Items.Count != 1) throw new Exception("Invoice search lost on rebuild");
                // The page keeps its search across rebuilds, so it is cleared here to leave the
                // window unfiltered.
                Rows("InvoiceGrid", "InvoiceSearch", "");
            });
        }
        finally { window.FinishSmoke(); }
    }
}
