using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;
using Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure;

/// <summary>
/// Moves a registrar contact onto ResellerClub's contact fields and reads one back out of a wire payload.
/// </summary>
internal static class ResellerClubContactMapper
{
    /// <summary>
    /// Builds the full contact field set for an order. ResellerClub wants the phone split into its country code
    /// and number and the country as a two-letter code, so this is also where those two conversions happen.
    /// </summary>
    public static List<KeyValuePair<string, string>> ToFields(global::Hostpanel.Sdk.Plugins.Registrar.RegistrarContact contact)
    {
        // The phone is parsed before any field is built, so an unparseable number fails the whole
        // contact instead of sending one without a phone.
        ResellerClubPhone phone = ResellerClubPhone.TryParse(contact.Phone)
            ?? throw new ArgumentException("The phone number is not in registry form.", nameof(contact));

        List<KeyValuePair<string, string>> fields =
        [
            ResellerClubCall.Field("name", ResellerClubContacts.FullName(contact)),
            ResellerClubCall.Field("company", ResellerClubContacts.WireCompany(contact)),
            ResellerClubCall.Field("email", contact.Email.Trim()),
            ResellerClubCall.Field("address-line-1", contact.Address1.Trim())
        ];

        // A blank second line is left out entirely rather than sent empty. The fields after it
        // keep their relative order.
        if (!string.IsNullOrWhiteSpace(contact.Address2))
        {
            fields.Add(ResellerClubCall.Field("address-line-2", contact.Address2.Trim()));
        }

        fields.Add(ResellerClubCall.Field("city", contact.City.Trim()));
        fields.Add(ResellerClubCall.Field("state", contact.State.Trim()));
        // Country is trimmed and upper-cased, e.g. " gb" becomes "GB". Its length is not checked
        // here.
        fields.Add(ResellerClubCall.Field("country", contact.Country.Trim().ToUpperInvariant()));
        fields.Add(ResellerClubCall.Field("zipcode", contact.PostalCode.Trim()));
        fields.Add(ResellerClubCall.Field("phone-cc", phone.CountryCode));
        fields.Add(ResellerClubCall.Field("phone", phone.Number));

        return fields;
    }

    /// <summary>
    /// Reads one typed contact from a wire object, under the given key prefix. Returns null when neither a name
    /// nor an e-mail address is present.
    /// </summary>
    public static global::Hostpanel.Sdk.Plugins.Registrar.RegistrarContact? FromWire(ResellerClubJsonObject wire, string prefix)
    {
        string name = Trimmed(wire, prefix + "name");
        string email = Trimmed(wire, prefix + "emailaddr");
        // A contact counts as absent only when both are missing. Either one alone is enough to
        // build a contact.
        if (name.Length == 0 && email.Length == 0)
        {
            return null;
        }

        (string first, string last) = ResellerClubContacts.SplitName(name);
        string lineTwo = Trimmed(wire, prefix + "address2");
        string countryCode = Trimmed(wire, prefix + "telnocc");
        string number = Trimmed(wire, prefix + "telno");
        // The phone is composed only when both parts are present. One half alone yields empty
        // text, not a partial number.
        string phone = countryCode.Length == 0 || number.Length == 0
            ? string.Empty
            : ResellerClubPhone.Compose(countryCode, number);

        // Company goes to OrganizationOf untrimmed and may be null. A blank second address line
        // becomes null, and other missing fields become empty text.
        return new global::Hostpanel.Sdk.Plugins.Registrar.RegistrarContact(
            first,
            last,
            ResellerClubContacts.OrganizationOf(wire.Text(prefix + "company")),
            email,
            phone,
            Trimmed(wire, prefix + "address1"),
            lineTwo.Length == 0 ? null : lineTwo,
            Trimmed(wire, prefix + "city"),
            Trimmed(wire, prefix + "state"),
            Trimmed(wire, prefix + "zip"),
            Trimmed(wire, prefix + "country"));
    }

    /// <summary>Reads one field and trims it, returning empty text for anything missing.</summary>
    private static string Trimmed(ResellerClubJsonObject wire, string name)
    {
        // Missing and whitespace-only fields both come back as empty text, so callers test Length
        // rather than null.
        return (wire.Text(name) ?? string.Empty).Trim();
    }
}
