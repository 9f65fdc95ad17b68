/*
 * Describes the selectable country choices: each record pairs a code with a display name and an EU
 * flag, and derives a region suffix and combined token from them. A fixed static list holds every
 * choice, with a "KEEP" sentinel first. An EU code set is built from that list when the type
 * initializes, so it must stay declared after the list. NormalizeCountryCode maps free-form text
 * onto these codes.
 */
namespace ZalnoTo.UI.Models;

public sealed record CountryCodeItem(
    string Code, // 2-letter ISO country code
    string Name, // Full name
    bool IsEu = false // True if it is an EU country (uses XE suffix instead of XX)
)
{
    /// <summary>
    /// CSC region suffix: "XE" for EU countries, otherwise "XX".
    /// </summary>
    public string Suffix => IsEu ? "XE" : "XX";

    /// <summary>
    /// Full CSC region token (e.g. "USXX", "CNXX", "DEXE").
    /// </summary>
    public string FullToken => Code + Suffix;

    /// <summary>
    /// The "KEEP" entry is a sentinel, not a country. Its FullToken still computes to "KEEPXX", so
    /// code using the token has to check Code first.
    /// </summary>
    public static readonly IReadOnlyList<CountryCodeItem> SupportedCountries = new List<CountryCodeItem>
    {
        new("KEEP", "Do not change"),
        new("US", "United States (Global / ROW Default)"),
        new("CN", "China (PRC Mainland Stock)"),
        new("VN", "Vietnam"),
        new("JP", "Japan"),
        new("KR", "Korea"),
        new("GB", "United Kingdom"),
        new("DE", "Germany", IsEu: true),
        new("FR", "France", IsEu: true),
        new("ES", "Spain", IsEu: true),
        new("IT", "Italy", IsEu: true),
        new("RU", "Russia"),
        new("IN", "India"),
        new("BR", "Brazil"),
        new("AU", "Australia"),
        new("TH", "Thailand"),
        new("MY", "Malaysia"),
        new("SG", "Singapore"),
        new("ID", "Indonesia"),
        new("TW", "Taiwan"),
        new("HK", "Hong Kong"),
        new("AE", "United Arab Emirates"),
        new("AM", "Armenia"),
        new("AR", "Argentina"),
        new("AT", "Austria", IsEu: true),
        new("AZ", "Azerbaijan"),
        new("BE", "Belgium", IsEu: true),
        new("BG", "Bulgaria", IsEu: true),
        new("BH", "Bahrain"),
        new("CA", "Canada"),
        new("CH", "Switzerland"),
        new("CL", "Chile"),
        new("CO", "Colombia"),
        new("CR", "Costa Rica"),
        new("CY", "Cyprus", IsEu: true),
        new("CZ", "Czech Republic", IsEu: true),
        new("DK", "Denmark", IsEu: true),
        new("EC", "Ecuador"),
        new("EE", "Estonia", IsEu: true),
        new("EG", "Egypt"),
        new("FI", "Finland", IsEu: true),
        new("GE", "Georgia"),
        new("GH", "Ghana"),
        new("GR", "Greece", IsEu: true),
        new("GT", "Guatemala"),
        new("HR", "Croatia", IsEu: true),
        new("HU", "Hungary", IsEu: true),
        new("IL", "Israel"),
        new("IS", "Iceland"),
        new("JO", "Jordan"),
        new("KE", "Kenya"),
        new("KG", "Kyrgyzstan"),
        new("KW", "Kuwait"),
        new("KZ", "Kazakhstan"),
        new("LB", "Lebanon"),
        new("LT", "Lithuania", IsEu: true),
        new("LV", "Latvia", IsEu: true),
        new("MA", "Morocco"),
        new("MD", "Moldova"),
        new("MX", "Mexico"),
        new("MZ", "Mozambique"),
        new("NG", "Nigeria"),
        new("NL", "Netherlands", IsEu: true),
        new("NO", "Norway"),
        new("NZ", "New Zealand"),
        new("OM", "Oman"),
        new("PA", "Panama"),
        new("PE", "Peru"),
        new("PH", "Philippines"),
        new("PK", "Pakistan"),
        new("PL", "Poland", IsEu: true),
        new("PT", "Portugal", IsEu: true),
        new("QA", "Qatar"),
        new("RO", "Romania", IsEu: true),
        new("RS", "Serbia"),
        new("SA", "Saudi Arabia"),
        new("SE", "Sweden", IsEu: true),
        new("SI", "Slovenia", IsEu: true),
        new("SK", "Slovakia", IsEu: true),
        new("SV", "El Salvador"),
        new("TJ", "Tajikistan"),
        new("TN", "Tunisia"),
        new("TR", "Turkey"),
        new("TZ", "Tanzania"),
        new("UA", "Ukraine"),
        new("UG", "Uganda"),
        new("UY", "Uruguay"),
        new("UZ", "Uzbekistan"),
        new("VE", "Venezuela"),
        new("ZA", "South Africa")
    };

    /// <summary>
    /// Built from the IsEu flags, so an entry added with IsEu: true joins the set automatically.
    /// The ordinal ignore-case comparer makes "de" and "DE" both match.
    /// </summary>
    public static readonly HashSet<string> EuCountryCodes = new(
        SupportedCountries.Where(c => c.IsEu).Select(c => c.Code),
        StringComparer.OrdinalIgnoreCase
    );

    /// <summary>
    /// Never returns null. The result is "KEEP", "US", "CN", or the trimmed upper-cased input cut
    /// to at most two characters. It is not checked against SupportedCountries, so "XYZ" returns
    /// "XY".
    /// </summary>
    public static string NormalizeCountryCode(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return "KEEP";

        // Upper-casing first makes every alias check below case-insensitive. For example, " gbxe "
        // becomes "GBXE" and then "GB".
        var trimmed = code.Trim().ToUpperInvariant();
        // This must run before the two-character cut, or "KEEP" would become "KE" (Kenya). "DO NOT
        // CHANGE" matches the sentinel's Name, so its display text also maps back.
        if (trimmed is "KEEP" or "DO NOT CHANGE" or "NONE")
            return "KEEP";

        // Aliases are matched before suffix stripping because cutting would turn "ROWXX" into "RO"
        // (Romania) and "GLOBAL" into "GL".
        if (trimmed is "ROW" or "ROWXX" or "GLOBAL")
            return "US";

        // Without this check, "PRCXX" would become "PR" and "CHINA" would become "CH"
        // (Switzerland).
        if (trimmed is "PRC" or "PRCXX" or "CHINA")
            return "CN";

        // Strip CSC suffixes (e.g. "USXX" -> "US", "GBXE" -> "GB")
        if (trimmed.Length > 2)
            return trimmed[..2];

        // Inputs of one or two characters pass through unchanged. For example, "u" returns "U".
        return trimmed;
    }

    /// <summary>
    /// The sentinel shows only "Do not change", while other entries show "DE — Germany".
    /// </summary>
    public override string ToString() => Code is "KEEP" or "NONE" ? Name : $"{Code} — {Name}";
}
