using System;
using System.Globalization;

namespace Bravivia.Desktop;

sealed class CountRow
{
    public CountRow(Core.StockLot lot, string currency, string basis)
    {
        Lot = lot;
        // The counted quantity starts at the expected balance, floored at zero so a negative
        // balance is never prefilled.
        Actual = Math.Max(0m, lot.Balance).ToString("#,##0.###", CultureInfo.InvariantCulture);
        // The stored unit cost is in minor units of the basis and is divided by its minor-unit
        // scale before exchange, so 250 becomes 2.50 in USD.
        Cost = Ui.Exchange(lot.UnitCost / MinorScale(basis), basis, currency).ToString("#,##0.#########", CultureInfo.InvariantCulture);
    }

    internal static decimal MinorScale(string currency) => (decimal)Math.Pow(10, Core.CurrencyCatalog.Get(currency).MinorDigits);
    public Core.StockLot Lot { get; }
    public string Product => Lot.Product;
    public string Unit => Lot.Unit;
    /// <summary>
    /// Lots with an empty code show a fixed Arabic label instead.
    /// </summary>
    public string Batch => Lot.Code.Length == 0 ? "دون دفعة" : Lot.Code;
    public string Expiry => Lot.Expiry ?? "غير محدد";
    public string Expected => Lot.Balance.ToString("#,##0.###", CultureInfo.InvariantCulture);
    public string Actual { get; set; }
    public string Cost { get; set; }
}
