using System.Text.Json.Serialization;
namespace Bravivia.Contracts
{
    /// <summary>
    /// Wire input for a product's cost and wholesale prices.
    /// </summary>
    public sealed record ProductPricingInput(decimal? Cost = null, long? Wholesale = null, long? Wholesale2 = null);
    /// <summary>
    /// Wire input for a product's sale prices.
    /// </summary>
    public sealed record ProductSalePricesInput(
        long ProductId,
        long Retail,
        long? Wholesale = null,
        long? Wholesale2 = null);
    /// <summary>
    /// Wire input for one recipe component.
    /// </summary>
    public sealed record RecipePartInput(long IngredientId, decimal Quantity, string? Unit = null);
    /// <summary>
    /// Wire input for a whole recipe — its id plus every component line.
    /// </summary>
    public sealed record RecipeInput(long Id, RecipePartInput[] Components);
    /// <summary>
    /// Wire input that creates a product and its recipe together.
    /// </summary>
    public sealed record RecipeProductInput(ProductInput Product, RecipePartInput[] Components);
    /// <summary>
    /// Wire input for a customer/supplier upsert.
    /// </summary>
    public sealed record ContactInput(
        long Id,
        string Name,
        string Kind,
        string? Phone,
        long Limit = 0);
    /// <summary>
    /// Wire input for one invoice line: a product by id plus quantity/price for the picked price list.
    /// </summary>
    public sealed record CartLineInput(
        long ProductId,
        decimal Quantity,
        long? Price = null,
        string? Unit = null,
        string? BatchCode = null,
        string? Expiry = null,
        long PriceListId = 1);
}
