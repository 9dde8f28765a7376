// Stand-in for the host panel's SDK (Hostpanel.Sdk.Plugins.Registrar): only what the plug-in uses.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.Registrar;

/// <summary>The account settings the host holds for one registrar connection.</summary>
public sealed record RegistrarConnection(string AccountName, string ApiKey, string? ApiUrl, bool TestMode);

/// <summary>A name the host holds, with the order reference the registrar gave it.</summary>
public sealed record RegistrarDomain(string Name, string RegistrarRef);

/// <summary>A registrar's order for a name.</summary>
public sealed record RegistrarOrder(string Id, DateTimeOffset? ExpiresAt, bool IsPending);

public sealed record RegistrarAvailability(bool IsAvailable);

public sealed record RegistrarEppCode(string Code);

/// <summary>A person or organisation behind a name.</summary>
public sealed record RegistrarContact(
    string FirstName,
    string LastName,
    string? Organization,
    string Email,
    string Phone,
    string Address1,
    string? Address2,
    string City,
    string State,
    string PostalCode,
    string Country);

/// <summary>The contacts of the roles beside the registrant; a role without one takes the registrant.</summary>
public sealed record RegistrarRoleContacts(RegistrarContact? Admin = null, RegistrarContact? Technical = null, RegistrarContact? Billing = null)
{
    public RegistrarContact AdminOr(RegistrarContact registrant) => Admin ?? registrant;

    public RegistrarContact TechnicalOr(RegistrarContact registrant) => Technical ?? registrant;

    public RegistrarContact BillingOr(RegistrarContact registrant) => Billing ?? registrant;
}

public sealed record RegistrarDnsRecord(string? Id, RegistrarDnsRecordType Type, string Host, string Value, int Ttl, int? Priority);

/// <summary>One TLD's prices by years, for each action.</summary>
public sealed record RegistrarTldPricing(
    string Tld,
    string Currency,
    IReadOnlyDictionary<int, decimal> Register,
    IReadOnlyDictionary<int, decimal> Transfer,
    IReadOnlyDictionary<int, decimal> Renew);

public sealed record RegistrarAvailabilityContext(RegistrarConnection Connection, string DomainName);

public sealed record RegistrarRegisterContext(
    RegistrarConnection Connection,
    string DomainName,
    int Years,
    RegistrarContact Contact,
    RegistrarRoleContacts RoleContacts,
    IReadOnlyList<string> Nameservers,
    bool WhoisPrivacy,
    bool AutoRenew);

public sealed record RegistrarTransferContext(
    RegistrarConnection Connection,
    string DomainName,
    string EppCode,
    RegistrarContact Contact,
    RegistrarRoleContacts RoleContacts,
    bool WhoisPrivacy);

public sealed record RegistrarRenewContext(RegistrarConnection Connection, RegistrarDomain Domain, int Years, DateTimeOffset? CurrentExpiresAt);

public sealed record RegistrarDomainContext(RegistrarConnection Connection, RegistrarDomain Domain);

public sealed record RegistrarFlagContext(RegistrarConnection Connection, RegistrarDomain Domain, bool Enabled);

public sealed record RegistrarNameserversContext(RegistrarConnection Connection, RegistrarDomain Domain, IReadOnlyList<string> Nameservers);

public sealed record RegistrarContactContext(RegistrarConnection Connection, RegistrarDomain Domain, RegistrarContact Contact, RegistrarRoleContacts RoleContacts);

public sealed record RegistrarDnsRecordContext(RegistrarConnection Connection, RegistrarDomain Domain, RegistrarDnsRecord Record);

public sealed record RegistrarDnsRecordUpdateContext(RegistrarConnection Connection, RegistrarDomain Domain, RegistrarDnsRecord Current, RegistrarDnsRecord Updated);

public sealed record RegistrarDnsRecordRemovalContext(RegistrarConnection Connection, RegistrarDomain Domain, RegistrarDnsRecord Record);

public sealed record RegistrarPricingContext(RegistrarConnection Connection);

public sealed record RegistrarTestConnectionContext(RegistrarConnection Connection);

/// <summary>The operations the host calls on a registrar plug-in.</summary>
public interface IRegistrarOperationsPlugin
{
    Task<ValueResult<RegistrarAvailability, RegistrarRefusalReason>> CheckAvailabilityAsync(RegistrarAvailabilityContext context, CancellationToken ct);

    Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RegisterAsync(RegistrarRegisterContext context, CancellationToken ct);

    Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> TransferAsync(RegistrarTransferContext context, CancellationToken ct);

    Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RenewAsync(RegistrarRenewContext context, CancellationToken ct);

    Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> CheckDomainActiveAsync(RegistrarDomainContext context, CancellationToken ct);

    Task<OperationResult<RegistrarRefusalReason>> CancelTransferAsync(RegistrarDomainContext context, CancellationToken ct);

    Task<OperationResult<RegistrarRefusalReason>> InitiateOutgoingTransferAsync(RegistrarDomainContext context, CancellationToken ct);

    Task<ValueResult<RegistrarEppCode, RegistrarRefusalReason>> GetEppCodeAsync(RegistrarDomainContext context, CancellationToken ct);

    Task<OperationResult<RegistrarRefusalReason>> SetNameserversAsync(RegistrarNameserversContext context, CancellationToken ct);

    Task<OperationResult<RegistrarRefusalReason>> SetAutoRenewAsync(RegistrarFlagContext context, CancellationToken ct);

    Task<OperationResult<RegistrarRefusalReason>> SetWhoisPrivacyAsync(RegistrarFlagContext context, CancellationToken ct);

    Task<OperationResult<RegistrarRefusalReason>> SetRegistrarLockAsync(RegistrarFlagContext context, CancellationToken ct);

    Task<ValueResult<RegistrarContact, RegistrarRefusalReason>> GetContactAsync(RegistrarDomainContext context, CancellationToken ct);

    Task<OperationResult<RegistrarRefusalReason>> SetContactAsync(RegistrarContactContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>> GetDnsRecordsAsync(RegistrarDomainContext context, CancellationToken ct);

    Task<OperationResult<RegistrarRefusalReason>> AddDnsRecordAsync(RegistrarDnsRecordContext context, CancellationToken ct);

    Task<OperationResult<RegistrarRefusalReason>> UpdateDnsRecordAsync(RegistrarDnsRecordUpdateContext context, CancellationToken ct);

    Task<OperationResult<RegistrarRefusalReason>> DeleteDnsRecordAsync(RegistrarDnsRecordRemovalContext context, CancellationToken ct);

    Task<ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>> GetTldPricingAsync(RegistrarPricingContext context, CancellationToken ct);

    Task<PanelConnectionTestResult> TestConnectionAsync(RegistrarTestConnectionContext context, CancellationToken ct);
}
