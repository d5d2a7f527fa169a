/*
 * Money moves amounts between decimal major units and long minor units by each currency's scale,
 * turns typed numbers (Arabic-Indic digits and separators included) into decimals, and stores
 * quantities as thousandths. Passwords hashes passwords and PINs with PBKDF2-SHA256 into an
 * "iterations:salt:hash" string that Verify later splits and recomputes. The records carry recipe
 * and document data, and MoneyShares splits a value in proportion with the same rounding as
 * Money.Round.
 */
namespace Bravivia.Core;
public record RecipeIngredient(long Id, string Name, string Unit, long Quantity, long Stock, long Value, string EnteredUnit = "", decimal UnitFactor = 1m);
public record Document(long Id, string Number, string Kind, string Date, string Contact, long Total, long Paid, long Returned, string Username, IReadOnlyList<DocumentLine> Lines, string Note = "", string UserName = "", long WarehouseId = 1, string? DeletedAt = null)
{
    /// <summary>
    /// Amount still owed after returns and payments: Total 10000, Returned 2000 and Paid 3000 give
    /// 5000. It goes negative when payments and returns exceed the total.
    /// </summary>
    public long Outstanding => Total - Returned - Paid;
}
public static class Money
{
    public const long Max = 9_000_000_000_000;
    /// <summary>
    /// Halves round away from zero, so 2.5 becomes 3 and -2.5 becomes -3. The cast to long throws
    /// OverflowException when the result falls outside the long range.
    /// </summary>
    public static long Round(decimal value) => (long)decimal.Round(value, 0, MidpointRounding.AwayFromZero);
    public static long Minor(decimal amount, string currency) => Round(amount * CurrencyCatalog.Get(currency).Scale);
    public static decimal Major(long value, string currency) => value / CurrencyCatalog.Get(currency).Scale;
    public static long Quantity(decimal qty)
    {
        // Quantities are kept in thousandths, so 1.25 becomes 1250. Zero, negatives, values above
        // one million and values with more than three decimals, such as 1.2345, are rejected.
        if (qty <= 0 || qty > 1_000_000 || decimal.Round(qty, 3) != qty) throw new BusinessException("الكمية يجب أن تكون موجبة، وبحد أقصى ثلاث منازل عشرية.");
        return Round(qty * 1000);
    }
    /// <summary>
    /// The lower bound is 0, or 1 when positive is set; the upper bound is Max.
    /// </summary>
    public static void Valid(long value, bool positive = false) { if (value < (positive ? 1 : 0) || value > Max) throw new BusinessException("المبلغ خارج النطاق المسموح."); }
    public static long Convert(decimal amount, string currency, string basis, decimal rate)
    {
        if (!CurrencyCatalog.IsSupported(currency) || !CurrencyCatalog.IsSupported(basis) || rate <= 0 || rate > 1_000_000_000) throw new BusinessException("العملة أو سعر الصرف غير صالح.");
        if (currency == basis && rate != 1) throw new BusinessException("سعر صرف العملة الأساسية يجب أن يكون 1.");
        // The converted amount is rounded in the basis currency's minor units.
        var value = Minor(amount * rate, basis);
        Valid(value);
        return value;
    }
    public static decimal Parse(string input)
    {
        var text = input.Trim().Replace('٫', '.').Replace('٬', ',');
        // Converts the Arabic decimal and thousands separators and both Arabic-Indic digit ranges
        // (U+0660 and U+06F0) to ASCII before parsing.
        for (var i = 0; i < 10; i++) text = text.Replace((char)(0x0660 + i), (char)('0' + i)).Replace((char)(0x06F0 + i), (char)('0' + i));
        if (text.Contains(','))
        {
            // A comma is accepted only as a thousands grouping: "1,234.5" parses to 1234.5, while
            // "1,23" is rejected.
            if (!System.Text.RegularExpressions.Regex.IsMatch(text, @"^[+-]?\d{1,3}(,\d{3})+(\.\d+)?$")) throw new BusinessException("استخدم النقطة أو ٫ للفاصل العشري، والفاصلة لتجميع الآلاف فقط.");
            text = text.Replace(",", "");
        }
        // Only a leading sign and a decimal point are allowed, so exponents, currency symbols and
        // inner spaces fail.
        return decimal.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : throw new BusinessException("أدخل رقمًا صالحًا.");
    }
}
public static class Passwords
{
    public static string Hash(string password)
    {
        if (password.Length is < 8 or > 128) throw new BusinessException("كلمة المرور يجب أن تتكون من 8 إلى 128 حرفًا.");
        return HashSecret(password);
    }
    public static string NormalizePin(string pin)
    {
        var value = pin.Trim();
        for (var i = 0; i < 10; i++) value = value.Replace((char)(0x0660 + i), (char)('0' + i)).Replace((char)(0x06F0 + i), (char)('0' + i));
        return value;
    }
    public static string HashPin(string pin)
    {
        var value = NormalizePin(pin);
        // After normalisation the PIN must be 4 to 8 ASCII digits.
        if (!System.Text.RegularExpressions.Regex.IsMatch(value, "^[0-9]{4,8}$"))
            throw new BusinessException("رمز PIN يجب أن يتكون من 4 إلى 8 أرقام.");
        return HashSecret(value);
    }
    private static string HashSecret(string password)
    {
        const int iterations = 210_000;
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        // Verify reads back the iteration count and salt from this format.
        return $"{iterations}:{Convert.ToBase64String(salt)}:{Convert.ToBase64String(hash)}";
    }
    public static bool Verify(string password, string encoded)
    {
        if (password.Length > 128) return false;
        var parts = encoded.Split(':');
        // The stored iteration count is used, so hashes made with a different count still verify.
        var hash = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(parts[1]), int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), System.Security.Cryptography.HashAlgorithmName.SHA256, 32);
        // The comparison takes the same time whether or not the bytes match.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[2]));
    }
}
public static class MoneyShares
{
    /// <summary>
    /// The share of value that part is of whole, rounded like Money.Round: 1000.ProRate(1, 3)
    /// gives 333.
    /// </summary>
    public static long ProRate(this long value, long part, long whole) => whole == 0 ? 0 : Money.Round((decimal)value * part / whole);
}
