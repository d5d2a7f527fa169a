/*
 * Defines the JSON shapes of the product catalog: query and filter requests, category, import and
 * removal inputs, and their results. Paging runs through Continuation: a products query passes a
 * token and a Limit, and ProductsResult returns the next token together with HasMore and Total.
 * Output records fix snake_case wire names with JsonPropertyName. Input records have no such
 * attributes, so their names follow whatever serializer options are in use.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bravivia.Contracts
{
    public sealed partial record ProductsQueryRequest(
        bool? TrackedOnly = null,
        string? Kind = null,
        string? Status = null,
        string? Search = null,
        string? Continuation = null,
        string? AttributeValueIds = null,
        int Limit = PosQueryDefaults.ProductPageLimit,
        string? Sort = null,
        string? Direction = "asc"
    );

    public sealed partial record CatalogFilterRequest(
        bool? TrackedOnly = null,
        string? Kind = null,
        string? Status = null
    );

    /// <summary>
    /// Used by every list in CatalogFilters except AttributeValues, which needs the extra attribute
    /// fields that CatalogAttributeFilterOption adds.
    /// </summary>
    public record CatalogFilterOption(
        [property: JsonPropertyName("value")] long Value,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("count")] int Count
    );

    /// <summary>
    /// Carries its parent attribute's id and label next to the value itself, so values from this
    /// one flat list can be grouped by attribute without a second lookup.
    /// </summary>
    public sealed record CatalogAttributeFilterOption(
        [property: JsonPropertyName("value")] long Value,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("attribute_id")] long AttributeId,
        [property: JsonPropertyName("attribute_label")] string AttributeLabel,
        [property: JsonPropertyName("count")] int Count
    );

    /// <summary>
    /// As a positional record, its equality compares each list by reference, not by contents. Two
    /// instances built from equal data are therefore unequal unless they share the same list
    /// objects.
    /// </summary>
    public record CatalogFilters(
        [property: JsonPropertyName("units")] IReadOnlyList<CatalogFilterOption> Units,
        [property: JsonPropertyName("purchase_units")] IReadOnlyList<CatalogFilterOption> PurchaseUnits,
        [property: JsonPropertyName("sale_units")] IReadOnlyList<CatalogFilterOption> SaleUnits,
        [property: JsonPropertyName("categories")] IReadOnlyList<CatalogFilterOption> Categories,
        [property: JsonPropertyName("price_lists")] IReadOnlyList<CatalogFilterOption> PriceLists,
        [property: JsonPropertyName("attributes")] IReadOnlyList<CatalogFilterOption> Attributes,
        [property: JsonPropertyName("attribute_values")] IReadOnlyList<CatalogAttributeFilterOption> AttributeValues,
        [property: JsonPropertyName("total_count")] int TotalCount,
        [property: JsonPropertyName("tracked_count")] int TrackedCount,
        [property: JsonPropertyName("single_count")] int SingleCount,
        [property: JsonPropertyName("service_count")] int ServiceCount,
        [property: JsonPropertyName("archived_count")] int ArchivedCount,
        [property: JsonPropertyName("low_stock_count")] int LowStockCount
    );

    /// <summary>
    /// The category command inputs carry only ids and names, with no JSON attributes, so their wire
    /// names depend on the serializer options.
    /// </summary>
    public sealed record ProductCategoryCreateInput(string Name);
    public sealed record ProductCategoryDeleteInput(long Id);
    public sealed record ProductCategoryMergeInput(long SourceId, long TargetId);
    public sealed record ProductCategoryRenameInput(long Id, string Name);

    /// <summary>
    /// The trailing parameters are optional. A row built as new ProductImportRowInput(3, name,
    /// barcode, extra, category, unit, 100m, 0m, kind) gets PurchaseFactor and SaleFactor of 1,
    /// empty PurchaseUnit, SaleUnit and PriceList, and null SalePrice and Error.
    /// </summary>
    public sealed record ProductImportRowInput(
        int Row,
        string Name,
        string Barcode,
        string AdditionalBarcodes,
        string Category,
        string Unit,
        decimal Price,
        decimal Minimum,
        string Kind,
        string PurchaseUnit = "",
        decimal PurchaseFactor = 1,
        string SaleUnit = "",
        decimal SaleFactor = 1,
        decimal? SalePrice = null,
        string PriceList = "",
        string? Error = null
    );

    /// <summary>
    /// ExpectedVersions may be null. The array and dictionary are held by reference, so changing
    /// them after construction changes what the record holds, and record equality compares them by
    /// reference.
    /// </summary>
    public sealed record ProductsImportInput(
        ProductImportRowInput[] Rows,
        bool UpdateExisting,
        Dictionary<long, long>? ExpectedVersions);

    /// <summary>
    /// ExpectedArchivedIds is nullable, unlike Ids, so a caller can leave it out entirely rather
    /// than pass an empty array.
    /// </summary>
    public sealed record ProductsRemoveInput(
        long[] Ids,
        long[]? ExpectedArchivedIds);

    /// <summary>
    /// Because this is a readonly record struct, default(CustomerProductSpend) exists with null
    /// Barcode, Name, Unit and Kind despite their non-nullable types. Quantity is decimal, while
    /// Amount and LastSoldAt are long.
    /// </summary>
    public readonly record struct CustomerProductSpend(
        [property: JsonPropertyName("product_id")] long ProductId,
        [property: JsonPropertyName("barcode")] string Barcode,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("unit")] string Unit,
        [property: JsonPropertyName("kind")] string Kind,
        [property: JsonPropertyName("quantity")] decimal Quantity,
        [property: JsonPropertyName("amount")] long Amount,
        [property: JsonPropertyName("last_sold_at")] long LastSoldAt
    );

    /// <summary>
    /// Total is an int kept apart from Items, so the two can differ. A default instance has Items
    /// set to null.
    /// </summary>
    public readonly record struct CustomerProductSpendPage(
        [property: JsonPropertyName("items")] IReadOnlyList<CustomerProductSpend> Items,
        [property: JsonPropertyName("total")] int Total
    );
    public sealed partial record CatalogOptionRecord([property: JsonPropertyName("value")] long Value, [property: JsonPropertyName("label")] string Label, [property: JsonPropertyName("sale_label")] string SaleLabel, [property: JsonPropertyName("factor")] decimal Factor);
    public sealed record ProductCategoryRecord(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("name")] string Name
    );

    public sealed record ProductCategoriesResult(
        [property: JsonPropertyName("items")] IReadOnlyList<ProductCategoryRecord> Items,
        [property: JsonPropertyName("initialized")] bool Initialized
    );

    public sealed record DiscountApprovalTemplate(
        [property: JsonPropertyName("maximum_bps")] int MaximumBps
    );

    /// <summary>
    /// Returns one page of items along with the categories, filters and discount templates.
    /// Continuation is nullable and paired with HasMore. Total is a long, while the filter counters
    /// are int.
    /// </summary>
    public sealed record ProductsResult(
        [property: JsonPropertyName("categories")] IReadOnlyList<ProductCategoryRecord> Categories,
        [property: JsonPropertyName("items")] IReadOnlyList<ProductRecord> Items,
        [property: JsonPropertyName("filters")] CatalogFilters Filters,
        [property: JsonPropertyName("discount_templates")] IReadOnlyList<DiscountApprovalTemplate> DiscountTemplates,
        [property: JsonPropertyName("continuation")] string? Continuation,
        [property: JsonPropertyName("has_more")] bool HasMore,
        [property: JsonPropertyName("total")] long Total
    );

    public sealed record ProductImportRecord(
        [property: JsonPropertyName("row")] int Row,
        [property: JsonPropertyName("id")] long Id
    );

    public sealed record ProductsImportResult(
        [property: JsonPropertyName("created")] int Created,
        [property: JsonPropertyName("updated")] int Updated,
        [property: JsonPropertyName("products")] IReadOnlyList<ProductImportRecord> Products
    );

    public sealed record ProductsRemoveResult(
        [property: JsonPropertyName("updated")] int Updated
    );
}
