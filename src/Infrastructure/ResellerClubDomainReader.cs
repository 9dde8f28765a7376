using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;
using Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure;

/// <summary>
/// Reads the detail summary into the registrar's domain type. The mapping of ResellerClub's status vocabulary
/// lives in one dictionary. A status the dictionary does not know is a hard failure rather than a guess.
/// </summary>
internal static class ResellerClubDomainReader
{
    /// <summary>
    /// Slots ns1 through ns13 are read. A populated slot past 13 is ignored.
    /// </summary>
    private const int MaxNameservers = 13;
    /// <summary>
    /// This is the largest value DateTimeOffset.FromUnixTimeSeconds accepts. Checking it first
    /// turns an overflow into this reader's own failure instead of ArgumentOutOfRangeException.
    /// </summary>
    private const long MaxUnixSeconds = 253402300799;

    /// <summary>
    /// Lookup is case-insensitive. InActive maps to Pending.
    /// </summary>
    private static readonly Dictionary<string, ResellerClubDomainStatus> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Active"] = ResellerClubDomainStatus.Active,
        ["InActive"] = ResellerClubDomainStatus.Pending,
        ["Suspended"] = ResellerClubDomainStatus.Suspended,
        ["Pending Delete Restorable"] = ResellerClubDomainStatus.PendingDeleteRestorable,
        ["Deleted"] = ResellerClubDomainStatus.Deleted,
        ["Archived"] = ResellerClubDomainStatus.Archived
    };

    /// <summary>Reads one summary and confirms it is about the order asked for before trusting anything else in it.</summary>
    public static ResellerClubDomain Read(ResellerClubJsonObject root, string expectedOrderId)
    {
        // The comparison is exact, with no trimming, and runs first, so a reply for another order
        // fails before any other field is read.
        if (!string.Equals(root.Text("orderid"), expectedOrderId, StringComparison.Ordinal))
        {
            throw ResellerClubApiException.Unusable("domains/details.json", ResellerClubApiFault.WrongOrder);
        }

        string? domainName = root.Text("domainname");
        if (string.IsNullOrWhiteSpace(domainName))
        {
            throw ResellerClubApiException.Unusable("domains/details.json", ResellerClubApiFault.MissingDomainName);
        }

        // When the status list is missing, the lock reads as null rather than false.
        IReadOnlyList<string>? statuses = root.Texts("orderstatus");
        string? secret = root.Text("domsecret");
        ResellerClubJsonObject? registrant = root.Child("registrantcontact");
        string? customerId = root.Text("customerid");

        // The domain name is trimmed and lower-cased. A blank customer id or secret becomes null
        // rather than empty text.
        return new ResellerClubDomain(
            expectedOrderId,
            domainName.Trim().ToLowerInvariant(),
            ReadStatus(root.Text("currentstatus")),
            ReadExpiry(root),
            root.Flag("recurring"),
            root.Flag("isprivacyprotected"),
            statuses?.Any(IsTransferLock),
            ReadNameservers(root),
            string.IsNullOrWhiteSpace(customerId) ? null : customerId.Trim(),
            string.IsNullOrWhiteSpace(secret) ? null : new RegistrarEppCode(secret),
            registrant is null ? null : ResellerClubContactMapper.FromWire(registrant, string.Empty));
    }

    /// <summary>
    /// Reads only the nameserver slots ResellerClub populated, stopping at the first blank one so a partly
    /// filled account never shows a gap in the middle of the list.
    /// </summary>
    public static IReadOnlyList<string> ReadNameservers(ResellerClubJsonObject root)
    {
        List<string> nameservers = [];
        for (int slot = 1; slot <= MaxNameservers; slot++)
        {
            string? host = root.Text("ns" + slot);
            // If ns2 is blank and ns3 is set, only ns1 is returned.
            if (string.IsNullOrWhiteSpace(host))
            {
                break;
            }

            nameservers.Add(host.Trim());
        }

        return nameservers;
    }

    private static bool IsTransferLock(string entry)
    {
        return string.Equals(entry, "transferlock", StringComparison.OrdinalIgnoreCase);
    }

    private static ResellerClubDomainStatus ReadStatus(string? text)
    {
        // The status is trimmed before lookup. A missing status throws just like an unknown one.
        if (text is null || !Known.TryGetValue(text.Trim(), out ResellerClubDomainStatus status))
        {
            throw ResellerClubApiException.Unusable("domains/details.json", ResellerClubApiFault.UnknownOrderStatus);
        }

        return status;
    }

    private static DateTimeOffset? ReadExpiry(ResellerClubJsonObject root)
    {
        // A missing endtime means no expiry. An endtime that is present but not a number fails.
        if (root.Text("endtime") is null)
        {
            return null;
        }

        long? seconds = root.Number("endtime");
        if (seconds is null or > MaxUnixSeconds)
        {
            throw ResellerClubApiException.Unusable("domains/details.json", ResellerClubApiFault.InvalidExpiry);
        }

        return DateTimeOffset.FromUnixTimeSeconds(seconds.Value);
    }
}
