namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain;

using System;
using System.Linq;
using global::Hostpanel.Sdk.Plugins.Registrar;

// The rules for a contact that describes the person behind a domain, shared by every service that writes
// one.
public static class ResellerClubContacts
{
    // What is written when a contact has no company of its own.
    public const string NoCompany = "Not Applicable";

    private const int CountryCodeLength = 2;
    private const char AtSign = '@';
    private const char NameSeparator = ' ';

    /// <summary>
    /// Every required field must be non-blank, the email needs only an @, and the phone must parse.
    /// Address2 and Organization are optional.
    /// </summary>
    public static bool IsComplete(RegistrarContact contact) =>
        !string.IsNullOrWhiteSpace(contact.FirstName)
        && !string.IsNullOrWhiteSpace(contact.LastName)
        && !string.IsNullOrWhiteSpace(contact.Email)
        && contact.Email.Contains(AtSign)
        && !string.IsNullOrWhiteSpace(contact.Address1)
        && !string.IsNullOrWhiteSpace(contact.City)
        && !string.IsNullOrWhiteSpace(contact.State)
        && !string.IsNullOrWhiteSpace(contact.PostalCode)
        && IsCountryCode(contact.Country)
        && ResellerClubPhone.TryParse(contact.Phone) is not null;

    // Whether the registrant and every role contact given are ones the registrar will accept.
    public static bool IsComplete(RegistrarContact registrant, RegistrarRoleContacts roles) =>
        IsComplete(registrant)
        && (roles.Admin is null || IsComplete(roles.Admin))
        && (roles.Technical is null || IsComplete(roles.Technical))
        && (roles.Billing is null || IsComplete(roles.Billing));

    // The name a contact is known by, or empty when it has neither part.
    public static string FullName(RegistrarContact contact) =>
        $"{contact.FirstName.Trim()} {contact.LastName.Trim()}".Trim();

    // The first name and the rest of a full name, split at the first space.
    public static (string First, string Last) SplitName(string fullName)
    {
        // "A  B C" gives ("A", "B C"): the split is at the first space and the rest is trimmed. A
        // single word gives an empty last name.
        var name = fullName.Trim();
        var separator = name.IndexOf(NameSeparator);

        return separator < 0
            ? (name, string.Empty)
            : (name[..separator], name[(separator + 1)..].Trim());
    }

    // The company to register a contact with, or the wire's own word for none.
    public static string WireCompany(RegistrarContact contact) => OrganizationOf(contact.Organization) ?? NoCompany;

    // The company a contact written with the wire's own word for none comes back with, or null when it has
    // none. Matches the check a write is made against, so the two agree on what counts as a company.
    public static string? OrganizationOf(string? company)
    {
        // Null, blank and "Not Applicable" in any case all mean no company. So WireCompany turns
        // null into "Not Applicable", and this turns it back into null.
        var organization = company?.Trim();

        return string.IsNullOrEmpty(organization)
               || string.Equals(organization, NoCompany, StringComparison.OrdinalIgnoreCase)
            ? null
            : organization;
    }

    // Whether two contacts hold the same details, trimming and ignoring case on every name and address so
    // a field that comes back reformatted is not a change.
    public static bool AreSame(RegistrarContact first, RegistrarContact second) =>
        Same(FullName(first), FullName(second))
        && Same(OrganizationOf(first.Organization), OrganizationOf(second.Organization))
        && Same(first.Email, second.Email)
        && Same(PhoneOf(first), PhoneOf(second))
        && Same(first.Address1, second.Address1)
        && Same(first.Address2, second.Address2)
        && Same(first.City, second.City)
        && Same(first.State, second.State)
        && Same(first.PostalCode, second.PostalCode)
        && Same(first.Country, second.Country);

    // A country as the registrar expects it: the two-letter code an address uses.
    public static bool IsCountryCode(string? text) => text is not null
                                                      && text.Trim().Length == CountryCodeLength
                                                      && text.Trim().All(char.IsAsciiLetter);

    // The phone number as the registrar reads it, so a number equal to another wire form is not a change.
    private static string PhoneOf(RegistrarContact contact) =>
        ResellerClubPhone.TryParse(contact.Phone)?.Format() ?? contact.Phone;

    /// <summary>
    /// Null and blank compare equal, so a missing Address2 matches an empty one.
    /// </summary>
    private static bool Same(string? first, string? second) =>
        string.Equals(
            first?.Trim() ?? string.Empty,
            second?.Trim() ?? string.Empty,
            StringComparison.OrdinalIgnoreCase);
}
