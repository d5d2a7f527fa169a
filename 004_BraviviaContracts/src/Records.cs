using System.Text.Json.Serialization;

namespace Bravivia.Contracts
{
    public static class PosQueryDefaults
    {
        public const int ProductPageLimit = 100;
    }

    /// <summary>
    /// One catalogue product as the products query lists it; money is in minor units.
    /// </summary>
    public sealed record ProductRecord(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("barcode")] string Barcode,
        [property: JsonPropertyName("category")] string Category,
        [property: JsonPropertyName("unit")] string Unit,
        [property: JsonPropertyName("price")] long Price,
        [property: JsonPropertyName("active")] bool Active);

    /// <summary>
    /// A posted sale's header; money is in minor units.
    /// </summary>
    public sealed record SaleRecord(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("number")] string Number,
        [property: JsonPropertyName("date")] string Date,
        [property: JsonPropertyName("total")] long Total,
        [property: JsonPropertyName("paid")] long Paid);
}
