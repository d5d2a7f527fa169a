using System.Collections.Generic;

namespace Bravivia.Core;

/// <summary>One catalog row as the POS checkout needs it. A product sold in several units
/// appears once per unit, all sharing <see cref="Product"/>; <see cref="Unit"/> and
/// <see cref="Price"/> belong to that row, not to the product.</summary>
/// <param name="SellingPrices">The product's price under each price list, set by the caller
/// once per product — the data is identical on every sellable row. Null is allowed for callers
/// that build catalog rows from a bare product, and reads the same as no price list having
/// been taken.</param>
public record CatalogProduct(Product Product, ProductUnit Unit, long Price,
    IReadOnlyList<string> Barcodes, ProductSalePrices SellingPrices = null);

/// <summary>One row of the Excel import.</summary>
public record ProductImportRow(
    int Row, string Name, string Barcode, string AdditionalBarcodes, string Category, string Unit,
    decimal Price, decimal Minimum, string Kind,
    string PurchaseUnit = "", decimal PurchaseFactor = 1m, // Additional purchase unit name and conversion into the list unit
    string SaleUnit = "", decimal SaleFactor = 1m,         // Additional selling unit name and conversion into the list unit
    decimal? SalePrice = null,                             // Additional selling unit price, null keeps the default price
    string PriceList = "",
    string Error = null);
/// <summary>
/// Preview result for one import row, pairing the parsed row with an existing product id and an
/// error. This Error is a separate field from the row's own Error, so a caller reading only one of
/// them can miss a problem reported in the other.
/// </summary>
public record ProductImportPreview(ProductImportRow Data, long ExistingId, string Error);
