using System.Text;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain;

/// <summary>
/// A phone number in ResellerClub's own notation, <c>+COUNTRYCODE.NUMBER</c> — the plus, the
/// numeric international prefix, a dot, then the national part.
/// </summary>
/// <remarks>
/// Construction goes through <see cref="TryParse"/> only. The national part is masked when the
/// record is printed.
/// </remarks>
public sealed record ResellerClubPhone
{
    private const char CountryCodeMarker = '+';
    private const char Separator = '.';
    private const int MaxCountryCodeDigits = 3;
    private const int MinNumberDigits = 4;
    private const int MaxNumberDigits = 15;
    private const int PartCount = 2;

    private ResellerClubPhone(string countryCode, string number)
    {
        CountryCode = countryCode;
        Number = number;
    }

    /// <summary>The numeric international dialling prefix, without its plus.</summary>
    public string CountryCode { get; }

    /// <summary>The national part, carried verbatim.</summary>
    public string Number { get; }

    /// <summary>
    /// Parses <paramref name="text"/> in ResellerClub's notation, or returns null when it is not
    /// one the API will accept. Whitespace around it is tolerated.
    /// </summary>
    public static ResellerClubPhone? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var trimmed = text.Trim();
        // The whitespace check above guarantees a non-empty trimmed string, so indexing [0] is in
        // range.
        if (trimmed[0] != CountryCodeMarker)
        {
            return null;
        }

        // Any extra dot yields more than two parts and is refused. "+44.2071234567" gives country
        // code "44" and number "2071234567".
        var parts = trimmed[1..].Split(Separator);

        return parts.Length == PartCount &&
               IsDigits(parts[0], 1, MaxCountryCodeDigits) &&
               IsDigits(parts[1], MinNumberDigits, MaxNumberDigits)
            ? new ResellerClubPhone(parts[0], parts[1])
            : null;
    }

    /// <summary>Joins a country code and a national number into ResellerClub's notation.</summary>
    public static string Compose(string countryCode, string number) =>
        CountryCodeMarker + countryCode + Separator + number;

    /// <summary>This number in ResellerClub's own notation.</summary>
    public string Format() => Compose(CountryCode, Number);

    /// <summary>
    /// char.IsAsciiDigit admits only 0-9, so spaces, dashes and non-ASCII digits all fail.
    /// </summary>
    private static bool IsDigits(string text, int minimum, int maximum) =>
        text.Length >= minimum && text.Length <= maximum && text.All(char.IsAsciiDigit);

    /// <summary>
    /// This replaces the record's generated member printing, so ToString shows "Number = ***" and
    /// never the national part.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("CountryCode = ").Append(CountryCode);
        builder.Append(", Number = ").Append("***");
        return true;
    }
}
