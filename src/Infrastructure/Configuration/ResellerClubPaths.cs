/*
 * Lists the relative endpoint paths for ResellerClub API calls, grouped into domain, customer,
 * contact, reseller, product and DNS areas. Each path is a plain constant except the three DNS
 * record paths, which are format strings that need a record type filled in before use.
 */
namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Configuration;

internal static class ResellerClubPaths
{
    // Domain operations
    public const string DomainSearch = "domains/search.json";
    public const string DomainAvailable = "domains/available.json";
    public const string DomainDetails = "domains/details.json";
    public const string DomainRegister = "domains/register.json";
    public const string DomainTransfer = "domains/transfer.json";
    public const string DomainCancelTransfer = "domains/cancel-transfer.json";
    public const string DomainRenew = "domains/renew.json";
    public const string DomainModifyNameservers = "domains/modify-ns.json";
    public const string DomainEnableLock = "domains/enable-theft-protection.json";
    public const string DomainDisableLock = "domains/disable-theft-protection.json";
    public const string DomainModifyPrivacy = "domains/modify-privacy-protection.json";
    public const string DomainModifyAutoRenew = "domains/modify-auto-renewal-status.json";
    public const string DomainModifyContact = "domains/modify-contact.json";
    public const string CustomerDefaultNameservers = "domains/customer-default-ns.json";

    // Customer operations
    public const string CustomerSearch = "customers/search.json";
    public const string CustomerSignup = "customers/signup.json";

    // Contact operations
    public const string ContactAdd = "contacts/add.json";
    public const string ContactSearch = "contacts/search.json";

    // Reseller and product operations
    public const string ResellerDetails = "resellers/details.json";
    public const string ProductDetails = "products/details.json";
    public const string ResellerCostPrice = "products/reseller-cost-price.json";

    // DNS operations
    public const string DnsSearchRecords = "dns/manage/search-records.json";
    /// <summary>
    /// These are composite format strings: string.Format(DnsAddRecordFormat, "a") yields
    /// "dns/manage/add-a-record.json", while using one unformatted leaves the literal {0} in the
    /// path.
    /// </summary>
    public const string DnsAddRecordFormat = "dns/manage/add-{0}-record.json";
    public const string DnsUpdateRecordFormat = "dns/manage/update-{0}-record.json";
    public const string DnsDeleteRecordFormat = "dns/manage/delete-{0}-record.json";
}
