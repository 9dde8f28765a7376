using System.Text;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain;

/// <summary>
/// The built body of a transfer order: the domain, its auth code, and the ResellerClub contacts
/// the four roles take. What the third call sends.
/// </summary>
public sealed record ResellerClubTransferOrder(
    string DomainName,
    string EppCode,
    bool WhoisPrivacy,
    string CustomerId,
    ResellerClubContactIds Contacts)
{
    // The auth code never shows in the text form
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("DomainName = ").Append(DomainName);
        // The auth code is masked rather than left out, so the text shows that one was set without
        // showing it.
        builder.Append(", EppCode = ").Append("***");
        builder.Append(", WhoisPrivacy = ").Append(WhoisPrivacy);
        builder.Append(", CustomerId = ").Append(CustomerId);
        // The contacts print through their own ToString.
        builder.Append(", Contacts = ").Append(Contacts);
        return true;
    }
}
