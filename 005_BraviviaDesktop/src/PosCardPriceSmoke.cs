/*
 * Checks that the POS card price setting shows or hides the price on a product tile and is saved
 * for the user. One service product priced 750 is created, the settings checkbox is turned off and
 * back on, and the stored value is read through a second Store on the same file.
 */
using Bravivia.Core;

namespace Bravivia.Desktop;

/// <summary>The POS settings' card-price choice shows or hides the price on the product tiles, per user.</summary>
internal static class PosCardPriceSmoke
{
    internal static void Run(Action<string, Action> check, string folder)
    {
        using var store = Smoke.Company(folder, "card-prices");
        var coffee = store.SaveProduct(0, "قهوة", "CARD-1", "مشروبات", "فنجان", 750, 0, true, "service");
        var window = Smoke.Main(store);
        // Reopens the POS page and looks for a TextBlock on the product tile whose text equals 750
        // formatted as USD.
        bool Priced()
        {
            window.Pos(); Smoke.Pump(window);
            return Smoke.Require<Button>(window, "Product_" + coffee).SearchVisualTree().OfType<TextBlock>().Any(t => t.Text == Ui.Amount(750, "USD"));
        }
        try
        {
            check("POS card prices follow the settings checkbox and persist for the user", () =>
            {
                if (!store.ShowPosCardPrices || !Priced()) throw new Exception("Card price not shown by default");
                window.OpenSettingsSection("pos"); Smoke.Pump(window);
                Smoke.Require<CheckBox>(window, "ShowPosCardPrices").IsChecked = false;
                // A separate store on the same file proves the hidden setting was written, not
                // just held in memory.
                using (var reopened = Store.Open(store.Path))
                {
                    reopened.Login("admin", "SmokeOnly123");
                    if (reopened.ShowPosCardPrices) throw new Exception("Hidden card prices not stored");
                }
                if (Priced()) throw new Exception("Tile still shows its price");
                window.OpenSettingsSection("pos"); Smoke.Pump(window);
                Smoke.Require<CheckBox>(window, "ShowPosCardPrices").IsChecked = true;
                if (!Priced()) throw new Exception("Card price not shown again");
            });
        }
        finally { window.FinishSmoke(); }
    }
}
