using System.Data;

namespace Bravivia.Core;

public sealed partial class Store
{
    /// <summary>
    /// The product tiles of the till and the purchase page: active products, each once, in its sale
    /// unit at that unit's price in the given list, with its barcodes (primary first) and CanSell
    /// from the warehouse's stock. They come in the POS layout's order, categories first, then
    /// products, the saved ones by their place and the rest by name. The till's catalog leaves out
    /// what the layout hides, raw materials unless shown; includeReusable gives instead the stocked
    /// products, raw materials too, whatever the till hides: what purchases buy and recipes use.
    /// </summary>
    public IReadOnlyList<CatalogProduct> Catalog(long warehouseId, long priceListId, bool includeReusable = false)
    {
        var products = Products(true, warehouseId);
        if (ScalarLong("SELECT COUNT(*) FROM price_lists WHERE id=$id AND active=1", ("id", priceListId)) != 1) throw new BusinessException("قائمة الأسعار غير متاحة.");
        var layout = GetPosLayout();
        var categories = layout.Categories.ToDictionary(c => c.Name, StringComparer.Ordinal);
        var placed = layout.Products.ToDictionary(p => p.Id);
        var barcodes = ProductBarcodeIndex();
        var units = Table("SELECT product_id,name,factor,purchase_default,sale_default FROM product_units").Rows.Cast<DataRow>()
            .ToLookup(r => (long)r["product_id"], r => new ProductUnit((string)r["name"], InvariantDecimal(r["factor"]), Convert.ToInt64(r["purchase_default"]) == 1, Convert.ToInt64(r["sale_default"]) == 1));
        var prices = Table("SELECT product_id,unit,list_id,price FROM product_prices WHERE list_id IN (1,$l)", ("l", priceListId)).Rows.Cast<DataRow>()
            .GroupBy(r => ((long)r["product_id"], (long)r["list_id"])).ToDictionary(g => g.Key, g => g.ToDictionary(r => (string)r["unit"], r => (long)r["price"], StringComparer.OrdinalIgnoreCase));
        bool Shown(Product p) => includeReusable ? p.IsStocked : (!categories.TryGetValue(p.Category, out var c) || c.Visible) && (placed.TryGetValue(p.Id, out var s) ? s.Visible : p.Kind != "raw");
        return products.Where(Shown)
            .OrderBy(p => categories.TryGetValue(p.Category, out var c) ? c.Order : int.MaxValue).ThenBy(p => p.Category, StringComparer.CurrentCulture)
            .ThenBy(p => placed.TryGetValue(p.Id, out var s) ? s.Order : int.MaxValue).ThenBy(p => p.Name, StringComparer.CurrentCulture).ThenBy(p => p.Id)
            .Select(p =>
            {
                // The unit is the one Unit(id, null, false) gives: the sale default, else the stock unit.
                var unit = units[p.Id].FirstOrDefault(u => u.SaleDefault) ?? units[p.Id].FirstOrDefault(u => u.Name.Equals(p.Unit, StringComparison.OrdinalIgnoreCase)) ?? new ProductUnit(p.Unit, 1m, false, false);
                var price = ResolveSellingPrice(p, unit, priceListId, (name, list) => prices.TryGetValue((p.Id, list), out var byUnit) && byUnit.TryGetValue(name, out var value) ? value : null);
                return new CatalogProduct(p, unit, price, barcodes.TryGetValue(p.Id, out var codes) ? codes : []);
            }).ToList();
    }

    /// <summary>
    /// QuoteDetails for a purchase cart, each row also with its unit, the product's stock unit, the
    /// stock the row adds in that unit, and the selling prices: those staged for the product, else
    /// its current ones. The reads do not grow with the number of rows.
    /// </summary>
    public PurchaseCartQuote PurchaseQuoteDetails(IReadOnlyList<CartLine> lines, IReadOnlyDictionary<long, ProductSalePrices>? staged = null)
    {
        Need("admin", "accountant");
        var quote = QuoteDetails(lines);
        if (lines.Count == 0) return new(0, 0, 0, []);
        var parameters = lines.Select(l => l.ProductId).Distinct().Select((id, i) => ("p" + i, (object)id)).ToArray();
        var names = string.Join(",", parameters.Select(p => "$" + p.Item1));
        var products = Table("SELECT * FROM products WHERE id IN (" + names + ")", parameters).Rows.Cast<DataRow>().Select(ReadProduct).ToDictionary(p => p.Id);
        var factors = Table("SELECT product_id,name,factor FROM product_units WHERE product_id IN (" + names + ")", parameters).Rows.Cast<DataRow>()
            .ToDictionary(r => ((long)r["product_id"], ((string)r["name"]).ToUpperInvariant()), r => InvariantDecimal(r["factor"]));
        long?[] tiers = [TierList(1), TierList(2)];
        var prices = Table("SELECT product_id,unit,list_id,price FROM product_prices WHERE product_id IN (" + names + ")", parameters).Rows.Cast<DataRow>()
            .ToDictionary(r => ((long)r["product_id"], (string)r["unit"], (long)r["list_id"]), r => (long)r["price"]);
        long? Tier(Product p, int tier) => tiers[tier - 1] is long list && prices.TryGetValue((p.Id, p.Unit, list), out var price) ? price : null;
        return new(quote.Net, quote.Tax, quote.Total, quote.Rows.Select(r =>
        {
            var p = products[r.ProductId];
            var unit = lines.First(l => l.ProductId == r.ProductId).Unit?.Trim() ?? p.Unit;
            var factor = unit.Equals(p.Unit, StringComparison.OrdinalIgnoreCase) ? 1m : factors[(p.Id, unit.ToUpperInvariant())];
            var selling = staged?.GetValueOrDefault(p.Id) ?? new ProductSalePrices(p.Id, p.Price, Tier(p, 1), Tier(p, 2));
            return new PurchaseCartQuoteRow(r.ProductId, r.Name, r.Quantity, r.Price, r.DisplayTotal, unit, p.Unit, r.Quantity * factor, selling);
        }).ToList());
    }
}
