/*
 * Defines the fixed set of selectable currencies and the lookups over it. Each CurrencyDefinition
 * carries an alphabetic code, a display name and its count of minor digits. Scale turns that count
 * into the power of ten that links a major amount to minor units: with 3 digits, as for BHD, Scale
 * is 1000, so 1.250 becomes 1250 minor units, while a count outside 0 to 4 makes Scale throw
 * InvalidOperationException. CurrencyCatalog.All holds the definitions in a read-only list built
 * once when the type is first used, and ByCode indexes that same list by exact code. Callers test
 * a code with IsSupported and fetch its definition with Get, which raises BusinessException for
 * any code the index lacks.
 */
namespace Bravivia.Core;

/// <summary>
/// A currency the customer can select. Codes are ISO 4217 alphabetic codes, which are
/// unique (unlike numeric codes, which two currencies may legitimately share).
/// </summary>
public sealed record CurrencyDefinition(string Code, string Name, int MinorDigits)
{
    /// <summary>10^MinorDigits — the factor between an amount and its minor unit.</summary>
    public decimal Scale => MinorDigits switch
    {
        0 => 1m, 1 => 10m, 2 => 100m, 3 => 1000m, 4 => 10000m,
        _ => throw new InvalidOperationException(),
    };

    /// <summary>
    /// Renders the code and name joined by a spaced dash, so the USD entry prints as "USD — US
    /// Dollar". As a record, this override replaces the generated ToString that would list every
    /// property, so any text produced for a definition uses this shorter form. The name is written
    /// exactly as stored, with no trimming.
    /// </summary>
    public override string ToString() => $"{Code} — {Name}";
}

/// <summary>The supported currency set, keyed by ISO 4217 code.</summary>
public static class CurrencyCatalog
{
    /// <summary>All currently assigned ISO 4217 codes.</summary>
    public static IReadOnlyList<CurrencyDefinition> All { get; } = Array.AsReadOnly(new[]
    {
        new CurrencyDefinition("AED", "UAE Dirham", 2),
        new CurrencyDefinition("AFN", "Afghani", 2),
        new CurrencyDefinition("ALL", "Lek", 2),
        new CurrencyDefinition("AMD", "Armenian Dram", 2),
        new CurrencyDefinition("AOA", "Kwanza", 2),
        new CurrencyDefinition("ARS", "Argentine Peso", 2),
        new CurrencyDefinition("AUD", "Australian Dollar", 2),
        new CurrencyDefinition("AWG", "Aruban Florin", 2),
        new CurrencyDefinition("AZN", "Azerbaijan Manat", 2),
        new CurrencyDefinition("BAM", "Convertible Mark", 2),
        new CurrencyDefinition("BBD", "Barbados Dollar", 2),
        new CurrencyDefinition("BDT", "Taka", 2),
        new CurrencyDefinition("BHD", "Bahraini Dinar", 3),
        new CurrencyDefinition("BIF", "Burundi Franc", 0),
        new CurrencyDefinition("BMD", "Bermudian Dollar", 2),
        new CurrencyDefinition("BND", "Brunei Dollar", 2),
        new CurrencyDefinition("BOB", "Boliviano", 2),
        new CurrencyDefinition("BOV", "Mvdol", 2),
        new CurrencyDefinition("BRL", "Brazilian Real", 2),
        new CurrencyDefinition("BSD", "Bahamian Dollar", 2),
        new CurrencyDefinition("BTN", "Ngultrum", 2),
        new CurrencyDefinition("BWP", "Pula", 2),
        new CurrencyDefinition("BYN", "Belarusian Ruble", 2),
        new CurrencyDefinition("BZD", "Belize Dollar", 2),
        new CurrencyDefinition("CAD", "Canadian Dollar", 2),
        new CurrencyDefinition("CDF", "Congolese Franc", 2),
        new CurrencyDefinition("CHE", "WIR Euro", 2),
        new CurrencyDefinition("CHF", "Swiss Franc", 2),
        new CurrencyDefinition("CHW", "WIR Franc", 2),
        new CurrencyDefinition("CLF", "Unidad de Fomento", 4),
        new CurrencyDefinition("CLP", "Chilean Peso", 0),
        new CurrencyDefinition("CNY", "Yuan Renminbi", 2),
        new CurrencyDefinition("COP", "Colombian Peso", 2),
        new CurrencyDefinition("COU", "Unidad de Valor Real", 2),
        new CurrencyDefinition("CRC", "Costa Rican Colon", 2),
        new CurrencyDefinition("CUP", "Cuban Peso", 2),
        new CurrencyDefinition("CVE", "Cabo Verde Escudo", 2),
        new CurrencyDefinition("CZK", "Czech Koruna", 2),
        new CurrencyDefinition("DJF", "Djibouti Franc", 0),
        new CurrencyDefinition("DKK", "Danish Krone", 2),
        new CurrencyDefinition("DOP", "Dominican Peso", 2),
        new CurrencyDefinition("DZD", "Algerian Dinar", 2),
        new CurrencyDefinition("EGP", "Egyptian Pound", 2),
        new CurrencyDefinition("ERN", "Nakfa", 2),
        new CurrencyDefinition("ETB", "Ethiopian Birr", 2),
        new CurrencyDefinition("EUR", "Euro", 2),
        new CurrencyDefinition("FJD", "Fiji Dollar", 2),
        new CurrencyDefinition("FKP", "Falkland Islands Pound", 2),
        new CurrencyDefinition("GBP", "Pound Sterling", 2),
        new CurrencyDefinition("GEL", "Lari", 2),
        new CurrencyDefinition("GHS", "Ghana Cedi", 2),
        new CurrencyDefinition("GIP", "Gibraltar Pound", 2),
        new CurrencyDefinition("GMD", "Dalasi", 2),
        new CurrencyDefinition("GNF", "Guinean Franc", 0),
        new CurrencyDefinition("GTQ", "Quetzal", 2),
        new CurrencyDefinition("GYD", "Guyana Dollar", 2),
        new CurrencyDefinition("HKD", "Hong Kong Dollar", 2),
        new CurrencyDefinition("HNL", "Lempira", 2),
        new CurrencyDefinition("HTG", "Gourde", 2),
        new CurrencyDefinition("HUF", "Forint", 2),
        new CurrencyDefinition("IDR", "Rupiah", 2),
        new CurrencyDefinition("ILS", "New Israeli Sheqel", 2),
        new CurrencyDefinition("INR", "Indian Rupee", 2),
        new CurrencyDefinition("IQD", "Iraqi Dinar", 3),
        new CurrencyDefinition("IRR", "Iranian Rial", 2),
        new CurrencyDefinition("ISK", "Iceland Krona", 0),
        new CurrencyDefinition("JMD", "Jamaican Dollar", 2),
        new CurrencyDefinition("JOD", "Jordanian Dinar", 3),
        new CurrencyDefinition("JPY", "Yen", 0),
        new CurrencyDefinition("KES", "Kenyan Shilling", 2),
        new CurrencyDefinition("KGS", "Som", 2),
        new CurrencyDefinition("KHR", "Riel", 2),
        new CurrencyDefinition("KMF", "Comorian Franc ", 0),
        new CurrencyDefinition("KPW", "North Korean Won", 2),
        new CurrencyDefinition("KRW", "Won", 0),
        new CurrencyDefinition("KWD", "Kuwaiti Dinar", 3),
        new CurrencyDefinition("KYD", "Cayman Islands Dollar", 2),
        new CurrencyDefinition("KZT", "Tenge", 2),
        new CurrencyDefinition("LAK", "Lao Kip", 2),
        new CurrencyDefinition("LBP", "Lebanese Pound", 0),
        new CurrencyDefinition("LKR", "Sri Lanka Rupee", 2),
        new CurrencyDefinition("LRD", "Liberian Dollar", 2),
        new CurrencyDefinition("LSL", "Loti", 2),
        new CurrencyDefinition("LYD", "Libyan Dinar", 3),
        new CurrencyDefinition("MAD", "Moroccan Dirham", 2),
        new CurrencyDefinition("MDL", "Moldovan Leu", 2),
        new CurrencyDefinition("MGA", "Malagasy Ariary", 2),
        new CurrencyDefinition("MKD", "Denar", 2),
        new CurrencyDefinition("MMK", "Kyat", 2),
        new CurrencyDefinition("MNT", "Tugrik", 2),
        new CurrencyDefinition("MOP", "Pataca", 2),
        new CurrencyDefinition("MRU", "Ouguiya", 2),
        new CurrencyDefinition("MUR", "Mauritius Rupee", 2),
        new CurrencyDefinition("MVR", "Rufiyaa", 2),
        new CurrencyDefinition("MWK", "Malawi Kwacha", 2),
        new CurrencyDefinition("MXN", "Mexican Peso", 2),
        new CurrencyDefinition("MXV", "Mexican Unidad de Inversion (UDI)", 2),
        new CurrencyDefinition("MYR", "Malaysian Ringgit", 2),
        new CurrencyDefinition("MZN", "Mozambique Metical", 2),
        new CurrencyDefinition("NAD", "Namibia Dollar", 2),
        new CurrencyDefinition("NGN", "Naira", 2),
        new CurrencyDefinition("NIO", "Cordoba Oro", 2),
        new CurrencyDefinition("NOK", "Norwegian Krone", 2),
        new CurrencyDefinition("NPR", "Nepalese Rupee", 2),
        new CurrencyDefinition("NZD", "New Zealand Dollar", 2),
        new CurrencyDefinition("OMR", "Rial Omani", 3),
        new CurrencyDefinition("PAB", "Balboa", 2),
        new CurrencyDefinition("PEN", "Sol", 2),
        new CurrencyDefinition("PGK", "Kina", 2),
        new CurrencyDefinition("PHP", "Philippine Peso", 2),
        new CurrencyDefinition("PKR", "Pakistan Rupee", 2),
        new CurrencyDefinition("PLN", "Zloty", 2),
        new CurrencyDefinition("PYG", "Guarani", 0),
        new CurrencyDefinition("QAR", "Qatari Rial", 2),
        new CurrencyDefinition("RON", "Romanian Leu", 2),
        new CurrencyDefinition("RSD", "Serbian Dinar", 2),
        new CurrencyDefinition("RUB", "Russian Ruble", 2),
        new CurrencyDefinition("RWF", "Rwanda Franc", 0),
        new CurrencyDefinition("SAR", "Saudi Riyal", 2),
        new CurrencyDefinition("SBD", "Solomon Islands Dollar", 2),
        new CurrencyDefinition("SCR", "Seychelles Rupee", 2),
        new CurrencyDefinition("SDG", "Sudanese Pound", 2),
        new CurrencyDefinition("SEK", "Swedish Krona", 2),
        new CurrencyDefinition("SGD", "Singapore Dollar", 2),
        new CurrencyDefinition("SHP", "Saint Helena Pound", 2),
        new CurrencyDefinition("SLE", "Leone", 2),
        new CurrencyDefinition("SOS", "Somali Shilling", 2),
        new CurrencyDefinition("SRD", "Surinam Dollar", 2),
        new CurrencyDefinition("SSP", "South Sudanese Pound", 2),
        new CurrencyDefinition("STN", "Dobra", 2),
        new CurrencyDefinition("SVC", "El Salvador Colon", 2),
        new CurrencyDefinition("SYP", "Syrian Pound", 2),
        new CurrencyDefinition("SZL", "Lilangeni", 2),
        new CurrencyDefinition("THB", "Baht", 2),
        new CurrencyDefinition("TJS", "Somoni", 2),
        new CurrencyDefinition("TMT", "Turkmenistan New Manat", 2),
        new CurrencyDefinition("TND", "Tunisian Dinar", 3),
        new CurrencyDefinition("TOP", "Pa’anga", 2),
        new CurrencyDefinition("TRY", "Turkish Lira", 2),
        new CurrencyDefinition("TTD", "Trinidad and Tobago Dollar", 2),
        new CurrencyDefinition("TWD", "New Taiwan Dollar", 2),
        new CurrencyDefinition("TZS", "Tanzanian Shilling", 2),
        new CurrencyDefinition("UAH", "Hryvnia", 2),
        new CurrencyDefinition("UGX", "Uganda Shilling", 0),
        new CurrencyDefinition("USD", "US Dollar", 2),
        new CurrencyDefinition("USN", "US Dollar (Next day)", 2),
        new CurrencyDefinition("UYI", "Uruguay Peso en Unidades Indexadas (UI)", 0),
        new CurrencyDefinition("UYU", "Peso Uruguayo", 2),
        new CurrencyDefinition("UYW", "Unidad Previsional", 4),
        new CurrencyDefinition("UZS", "Uzbekistan Sum", 2),
        new CurrencyDefinition("VED", "Bolívar Soberano", 2),
        new CurrencyDefinition("VES", "Bolívar Soberano", 2),
        new CurrencyDefinition("VND", "Dong", 0),
        new CurrencyDefinition("VUV", "Vatu", 0),
        new CurrencyDefinition("WST", "Tala", 2),
        new CurrencyDefinition("XAD", "Arab Accounting Dinar", 2),
        new CurrencyDefinition("XAF", "CFA Franc BEAC", 0),
        new CurrencyDefinition("XCD", "East Caribbean Dollar", 2),
        new CurrencyDefinition("XCG", "Caribbean Guilder", 2),
        new CurrencyDefinition("XOF", "CFA Franc BCEAO", 0),
        new CurrencyDefinition("XPF", "CFP Franc", 0),
        new CurrencyDefinition("YER", "Yemeni Rial", 2),
        new CurrencyDefinition("ZAR", "Rand", 2),
        new CurrencyDefinition("ZMW", "Zambian Kwacha", 2),
        new CurrencyDefinition("ZWG", "Zimbabwe Gold", 2),
    });

    /// <summary>
    /// Built from All when the class is first used, and it must stay declared after All. Static
    /// initializers run in textual order, so moving it above All would make ToDictionary read a
    /// null All and throw. ToDictionary also throws if two entries share a code, so a duplicate
    /// added to the list fails the whole type initializer and every later use of CurrencyCatalog.
    /// Keys compare ordinally, which means exact, case-sensitive matches. All wraps its array with
    /// Array.AsReadOnly and nothing else references that array, so the list cannot change after
    /// this index is built and the two stay in step.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, CurrencyDefinition> ByCode =
        All.ToDictionary(c => c.Code, StringComparer.Ordinal);

    /// <summary>
    /// Returns false for null before touching the dictionary, then asks the ordinal index. Under
    /// that rule "USD" is supported while "usd" or " USD" is not. No trimming or case folding
    /// happens here, so callers that want to accept such input must normalise it first.
    /// </summary>
    public static bool IsSupported(string? code)
        => code is not null && ByCode.ContainsKey(code);

    /// <summary>
    /// Looks the code up once with TryGetValue and returns the shared definition object from All
    /// rather than a new one. An unknown code throws BusinessException, whose message carries the
    /// rejected code, so callers that want no exception should check IsSupported first. The lookup
    /// goes straight to the dictionary, so a null code is not turned into BusinessException; only
    /// IsSupported handles null. The returned definition's Scale then converts amounts for that
    /// currency: Get("JPY").Scale is 1, since the yen entry has no minor digits, while
    /// Get("CLF").Scale is 10000.
    /// </summary>
    public static CurrencyDefinition Get(string code)
        => ByCode.TryGetValue(code, out var c) ? c : throw new BusinessException($"Unsupported currency / عملة غير مدعومة: {code}");
}
