/*
 * Extends the Prepared record with consumptions and a line id, and pairs payments with amounts.
 */
namespace Bravivia.Core;

public sealed partial class Store
{
    private partial record Prepared
    {
        public IReadOnlyList<Consumption> Consumed { get; init; } = [];
        /// <summary>
        /// Unlike Consumed, this can change after construction.
        /// </summary>
        public long LineId { get; set; }
    }

    private record Tender(Payment Payment, long Amount);
}
