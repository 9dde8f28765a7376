namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain;

/// <summary>
/// A registrable domain name as ResellerClub accepts one — ASCII labels of one to 63 characters,
/// a TLD beneath the first label, the whole thing no longer than 253.
/// </summary>
/// <remarks>
/// A fully qualified name is split into its <see cref="Label"/> and <see cref="Tld"/> at this
/// boundary. Construction goes through <see cref="TryParse"/> only.
/// </remarks>
public sealed record ResellerClubDomainName
{
    private const int MaxNameLength = 253;
    private const int MaxLabelLength = 63;
    private const int MinLabels = 2;

    private const char LabelSeparator = '.';
    private const char Hyphen = '-';

    private ResellerClubDomainName(string label, string tld)
    {
        Label = label;
        Tld = tld;
    }

    /// <summary>The second-level label — the part a customer chose.</summary>
    public string Label { get; }

    /// <summary>The TLD beneath the label, which may itself be several labels deep.</summary>
    public string Tld { get; }

    /// <summary>The name reassembled.</summary>
    public string FullName => Label + "." + Tld;

    /// <summary>
    /// Splits <paramref name="text"/> into a sendable name, or returns null when it is not one.
    /// The match is case-insensitive and the name is always reconstructed in lower case.
    /// </summary>
    public static ResellerClubDomainName? TryParse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // The trailing root dot is dropped and the name lower-cased before the length check, so
        // "Example.COM." is measured and stored as "example.com".
        var name = text.Trim().TrimEnd(LabelSeparator).ToLowerInvariant();
        if (name.Length > MaxNameLength)
        {
            return null;
        }

        // Consecutive dots yield an empty label, which IsLabel refuses.
        var labels = name.Split(LabelSeparator);
        if (labels.Length < MinLabels || !labels.All(IsLabel))
        {
            return null;
        }

        return new ResellerClubDomainName(labels[0], string.Join(LabelSeparator, labels.Skip(MinLabels - 1)));
    }

    /// <summary>Whether <paramref name="text"/> is a name ResellerClub's API would accept.</summary>
    public static bool IsValid(string? text) => TryParse(text) is not null;

    private static bool IsLabel(string label) =>
        label.Length is > 0 and <= MaxLabelLength &&
        label[0] != Hyphen &&
        label[^1] != Hyphen &&
        label.All(character => character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or Hyphen);
}
