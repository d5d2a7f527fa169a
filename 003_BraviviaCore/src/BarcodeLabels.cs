/*
 * Checks label settings and a product barcode, encodes the barcode as Code 128 with ZXing and lays
 * it out in millimetres for printing. Create sizes one module in whole printer dots, places the
 * bars and the text rows, and returns them with its inputs; anything that will not fit throws
 * BusinessException.
 */
using ZXing.OneD;

namespace Bravivia.Core;

public sealed record BarcodeLabelOptions(decimal WidthMm = 50m, decimal HeightMm = 30m, int Dpi = 203, int Copies = 1, bool ShowName = true, bool ShowPrice = false, decimal MarginMm = 1.5m);
public sealed record BarcodeBar(decimal X, decimal Width);
public sealed record BarcodeLabelPlan(long ProductId, string Name, string Barcode, string PriceText, BarcodeLabelOptions Options, decimal BarTop, decimal BarHeight, decimal NumberTop, decimal PriceTop, IReadOnlyList<BarcodeBar> Bars);

public static class BarcodeLabels
{
    public static BarcodeLabelPlan Create(long productId, string name, string barcode, string priceText, BarcodeLabelOptions o)
    {
        if (o.WidthMm is < 25 or > 110 || o.HeightMm is < 15 or > 150 || o.Dpi is not (203 or 300 or 600) || o.Copies is <1 or >200 || o.MarginMm is <1 or >5)
            throw new BusinessException("Choose a label 25–110 mm wide, 15–150 mm high, 203/300/600 DPI, 1–200 copies and a 1–5 mm margin.");
        if (string.IsNullOrEmpty(barcode)) throw new BusinessException("Save a barcode on this product before printing labels.");
        if (barcode.Length > 100 || barcode.Any(c => c < ' ' || c > '~')) throw new BusinessException("Code 128 labels require a barcode of 1–100 printable English letters, digits or symbols.");
        bool[] encoded = new Code128Writer().encode(barcode);
        // Smallest module in dots, rounded up: at 203 DPI, 203 × 0.245 / 25.4 ≈ 1.96 gives 2.
        int minModule = (int)Math.Ceiling(o.Dpi * 0.245m / 25.4m);
        int inner = (int)Math.Floor((o.WidthMm - 2m * o.MarginMm) * o.Dpi / 25.4m);
        // Module is the lesser of 0.5 mm in dots (3 at 203 DPI) and the inner width shared over
        // the encoded modules plus 20 more; a 50 mm label with 1.5 mm margins at 203 DPI has 375
        // inner dots.
        int module = Math.Min((int)Math.Floor(o.Dpi * 0.50m / 25.4m), inner / (encoded.Length + 20));
        if (module < minModule) throw new BusinessException("This barcode is too wide for the selected label. Choose a wider label; the barcode will not be squeezed or clipped.");
        decimal moduleMm = 25.4m * module / o.Dpi;
        decimal barcodeWidth = encoded.Length * moduleMm;
        // center on an actual printer dot so quiet zones are symmetrical after rasterization
        decimal left = Math.Floor((o.WidthMm - barcodeWidth) / 2m * o.Dpi / 25.4m) * 25.4m / o.Dpi;
        decimal nameHeight = o.ShowName ? 4.5m : 0m, top = o.MarginMm + nameHeight;
        // Reserves 4 mm for the number row and 4 mm more if the price shows; 30 mm high with the
        // name and no price leaves 30 − 3 − 4.5 − 4 = 18.5 mm.
        decimal barHeight = o.HeightMm - 2m * o.MarginMm - nameHeight - 4m - (o.ShowPrice ? 4m : 0m);
        if (barHeight < 8m) throw new BusinessException("The label is too short. Increase its height or hide the product name/price.");
        var bars = new List<BarcodeBar>();
        for (int i = 0; i < encoded.Length; i++)
        {
            // Each run of dark modules becomes one bar; the while loop stops on a light module,
            // which the for loop's increment then skips.
            if (!encoded[i]) continue;
            int start = i;
            while (i < encoded.Length && encoded[i]) i++;
            bars.Add(new(left + start * moduleMm, (i - start) * moduleMm));
        }
        return new(productId, name, barcode, priceText, o, top, barHeight, top + barHeight + .5m, top + barHeight + 4m, bars);
    }
}
