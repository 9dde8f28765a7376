using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Application.Interfaces;

/// <summary>
/// The calls the plugin makes of ResellerClub's HTTP API, each answering in the plugin's own terms.
/// </summary>
internal interface IResellerClubApi
{
    /// <summary>Counts the domain orders the account holds.</summary>
    Task<ResellerClubResult<int>> CountDomainsAsync(CancellationToken ct);

    /// <summary>Whether the name can be registered.</summary>
    Task<ResellerClubResult<bool>> CheckAvailabilityAsync(ResellerClubDomainName name, CancellationToken ct);

    /// <summary>The identifier of the order that holds exactly this name.</summary>
    Task<ResellerClubResult<string>> FindOrderIdAsync(string domainName, CancellationToken ct);

    /// <summary>Reads one order by its identifier.</summary>
    Task<ResellerClubResult<ResellerClubDomain>> GetDomainAsync(string orderId, CancellationToken ct);

    /// <summary>The customer the contact's email names, signed up where none does.</summary>
    Task<ResellerClubResult<string>> EnsureCustomerAsync(RegistrarContact contact, CancellationToken ct);

    /// <summary>The customer's contact with these details, added where none has them.</summary>
    Task<ResellerClubResult<string>> EnsureContactAsync(string customerId, RegistrarContact contact, CancellationToken ct);

    /// <summary>The nameservers the customer's names get when none are asked for.</summary>
    Task<ResellerClubResult<IReadOnlyList<string>>> GetDefaultNameserversAsync(string customerId, CancellationToken ct);

    /// <summary>Registers a name and answers the new order's identifier.</summary>
    Task<ResellerClubResult<string>> RegisterAsync(ResellerClubRegistration registration, CancellationToken ct);

    /// <summary>Starts a transfer in and answers the new order's identifier.</summary>
    Task<ResellerClubResult<string>> TransferAsync(ResellerClubTransferOrder transfer, CancellationToken ct);

    Task<ResellerClubResult> CancelTransferAsync(string orderId, CancellationToken ct);

    /// <summary>Renews an order whose current expiry is <paramref name="expiresAt"/>.</summary>
    Task<ResellerClubResult> RenewAsync(string orderId, int years, DateTimeOffset expiresAt, bool autoRenew, CancellationToken ct);

    Task<ResellerClubResult> SetNameserversAsync(string orderId, IReadOnlyList<string> nameservers, CancellationToken ct);

    Task<ResellerClubResult> SetRegistrarLockAsync(string orderId, bool enabled, CancellationToken ct);

    Task<ResellerClubResult> SetWhoisPrivacyAsync(string orderId, bool enabled, CancellationToken ct);

    Task<ResellerClubResult> SetAutoRenewAsync(string orderId, bool enabled, CancellationToken ct);

    /// <summary>Points the order's four roles at the given contacts.</summary>
    Task<ResellerClubResult> ReplaceContactsAsync(string orderId, ResellerClubContactIds contacts, CancellationToken ct);

    /// <summary>The zone's records of one type.</summary>
    Task<ResellerClubResult<IReadOnlyList<RegistrarDnsRecord>>> ListDnsRecordsAsync(string domainName, RegistrarDnsRecordType type, CancellationToken ct);

    Task<ResellerClubResult> AddDnsRecordAsync(string domainName, RegistrarDnsRecord record, CancellationToken ct);

    /// <summary>Rewrites the held record with the wanted value and timing.</summary>
    Task<ResellerClubResult> UpdateDnsRecordAsync(string domainName, RegistrarDnsRecord held, RegistrarDnsRecord wanted, CancellationToken ct);

    Task<ResellerClubResult> DeleteDnsRecordAsync(string domainName, RegistrarDnsRecord record, CancellationToken ct);

    /// <summary>The reseller's cost prices per TLD, in the account's currency.</summary>
    Task<ResellerClubResult<IReadOnlyList<RegistrarTldPricing>>> GetTldPricingAsync(CancellationToken ct);
}
