using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.ResellerClub.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;
using Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure;
using Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Application;

/// <summary>
/// The ResellerClub <see cref="IRegistrarOperationsPlugin"/>: it registers, transfers, renews
/// and reads domain names through the ResellerClub Reseller API.
/// </summary>
/// <remarks>
/// <para>
/// ResellerClub registers a name for a customer account rather than for a
/// contact alone. A registration is therefore anchored on a customer account
/// and a contact within it, and the answer carries the order's identifier as
/// the plugin's <see cref="RegistrarOrder.Id"/>. The same identifier names the
/// order in the later calls.
/// </para>
/// <para>
/// A registration's answer names no state. The plugin reads the order back at
/// once and reports what it holds, so an order that stays open is not mistaken
/// for a name that is registered. A renewal is read back the same way and must
/// show a later expiry.
/// </para>
/// </remarks>
public sealed class ResellerClubRegistrar : RegistrarProviderBase, IRegistrarOperationsPlugin
{
    /// <summary>The stable identifier of this plugin.</summary>
    public const string PluginId = "resellerclub";

    private readonly IPanelTransport _transport;
    private readonly TimeProvider _time;

    /// <summary>Initializes a new instance of the <see cref="ResellerClubRegistrar"/> class.</summary>
    /// <param name="configuration">The factory-bound account settings.</param>
    /// <param name="logger">The plugin's logger.</param>
    /// <param name="transport">The shared HTTP transport.</param>
    public ResellerClubRegistrar(IConfiguration configuration, ILogger<ResellerClubRegistrar> logger, IPanelTransport transport)
        : this(configuration, logger, transport, TimeProvider.System)
    {
    }

    /// <summary>
    /// The public constructor passes the system clock. This constructor lets another clock be given
    /// to each client.
    /// </summary>
    internal ResellerClubRegistrar(IConfiguration configuration, ILogger<ResellerClubRegistrar> logger, IPanelTransport transport, TimeProvider time)
        : base(PluginId, configuration, logger)
    {
        _transport = transport;
        _time = time;
    }

    /// <inheritdoc />
    public async Task<ValueResult<RegistrarAvailability, RegistrarRefusalReason>> CheckAvailabilityAsync(RegistrarAvailabilityContext context, CancellationToken ct)
    {
        IResellerClubApi? api = ApiFor(context.Connection);
        if (api is null)
        {
            return NotConfigured<RegistrarAvailability>();
        }

        // A name that does not parse is answered as unavailable, without calling the API, rather
        // than being refused.
        ResellerClubDomainName? domain = ResellerClubDomainName.TryParse(context.DomainName);
        if (domain is null)
        {
            return ValueResult<RegistrarAvailability, RegistrarRefusalReason>.Done(new RegistrarAvailability(false));
        }

        ResellerClubResult<bool> available = await api.CheckAvailabilityAsync(domain, ct);
        if (available.Outcome is ResellerClubOutcome.Ok)
        {
            return ValueResult<RegistrarAvailability, RegistrarRefusalReason>.Done(new RegistrarAvailability(available.Value));
        }

        // Not found and refusals pass through as they are. The check is never answered as
        // unavailable on a failure.
        return NotDone<RegistrarAvailability>(available);
    }

    /// <inheritdoc />
    public async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RegisterAsync(RegistrarRegisterContext context, CancellationToken ct)
    {
        IResellerClubApi? api = ApiFor(context.Connection);
        if (api is null)
        {
            return NotConfigured<RegistrarOrder>();
        }

        ResellerClubDomainName? name = ResellerClubDomainName.TryParse(context.DomainName);
        if (name is null)
        {
            return OrderRefused(RegistrarRefusalReason.InvalidDomain);
        }

        // The name is looked up before the term, contact or servers are checked, so a retry after
        // a registration that went through returns the held order as already done even if its
        // other inputs would now be refused. A deleted or archived order counts as not found,
        // so the name can be registered again, while a suspended one stops here.
        ResellerClubResult<ResellerClubDomain> held = InService(await FindHeldAsync(api, name.FullName, ct));
        if (held.Outcome is ResellerClubOutcome.Ok)
        {
            return OrderAlreadyDone(held.Value!);
        }
        if (held.Outcome is ResellerClubOutcome.Refused)
        {
            return NotDone<RegistrarOrder>(held);
        }

        // Zero or negative terms are refused. This check comes after the lookup, so a held name
        // still reports as already done.
        if (context.Years < 1)
        {
            return OrderRefused(RegistrarRefusalReason.InvalidTerm);
        }

        if (!ResellerClubContacts.IsComplete(context.Contact, context.RoleContacts))
        {
            return OrderRefused(RegistrarRefusalReason.InvalidContact);
        }

        // An empty list passes this check because All holds for no items. An empty list is then
        // filled with the customer's default servers further down rather than refused.
        if (!context.Nameservers.All(ResellerClubDomainName.IsValid))
        {
            return OrderRefused(RegistrarRefusalReason.InvalidNameservers);
        }

        // The customer comes first because the contact is created or found under the customer's
        // identifier.
        ResellerClubResult<string> customer = await api.EnsureCustomerAsync(context.Contact, ct);
        if (customer.Outcome is not ResellerClubOutcome.Ok)
        {
            return NotDone<RegistrarOrder>(customer);
        }

        ResellerClubResult<ResellerClubContactIds> contact = await ResellerClubContactEnsurer.EnsureAsync(api, customer.Value!, context.Contact, context.RoleContacts, ct);
        if (contact.Outcome is not ResellerClubOutcome.Ok)
        {
            return NotDone<RegistrarOrder>(contact);
        }

        // When no servers are requested, the customer's default servers are fetched instead.
        ResellerClubResult<IReadOnlyList<string>> nameservers = await NameserversForAsync(api, customer.Value!, context.Nameservers, ct);
        if (nameservers.Outcome is not ResellerClubOutcome.Ok)
        {
            return NotDone<RegistrarOrder>(nameservers);
        }

        ResellerClubRegistration registration = new(
            name.FullName,
            context.Years,
            context.WhoisPrivacy,
            context.AutoRenew,
            nameservers.Value!,
            customer.Value!,
            contact.Value!);

        ResellerClubResult<string> registered = await api.RegisterAsync(registration, ct);
        if (registered.Outcome is not ResellerClubOutcome.Ok)
        {
            return NotDone<RegistrarOrder>(registered);
        }

        Logger.LogInformation("ResellerClub registered order {OrderId}.", registered.Value);
        // The registration's answer is only the order identifier. The state reported comes from
        // reading the order back.
        ResellerClubResult<ResellerClubDomain> read = await api.GetDomainAsync(registered.Value!, ct);
        return read.Outcome is ResellerClubOutcome.Ok ? OrderDone(read.Value!) : NotDone<RegistrarOrder>(read);
    }

    /// <inheritdoc />
    public async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> TransferAsync(RegistrarTransferContext context, CancellationToken ct)
    {
        IResellerClubApi? api = ApiFor(context.Connection);
        if (api is null)
        {
            return NotConfigured<RegistrarOrder>();
        }

        ResellerClubDomainName? name = ResellerClubDomainName.TryParse(context.DomainName);
        if (name is null)
        {
            return OrderRefused(RegistrarRefusalReason.InvalidDomain);
        }

        ResellerClubResult<ResellerClubDomain> held = InService(await FindHeldAsync(api, name.FullName, ct));
        if (held.Outcome is ResellerClubOutcome.Ok)
        {
            return OrderAlreadyDone(held.Value!);
        }
        if (held.Outcome is ResellerClubOutcome.Refused)
        {
            return NotDone<RegistrarOrder>(held);
        }

        // A code made only of whitespace is refused before any customer or contact is created. The
        // code sent is trimmed.
        if (string.IsNullOrWhiteSpace(context.EppCode))
        {
            return OrderRefused(RegistrarRefusalReason.InvalidEppCode);
        }

        if (!ResellerClubContacts.IsComplete(context.Contact, context.RoleContacts))
        {
            return OrderRefused(RegistrarRefusalReason.InvalidContact);
        }

        ResellerClubResult<string> customer = await api.EnsureCustomerAsync(context.Contact, ct);
        if (customer.Outcome is not ResellerClubOutcome.Ok)
        {
            return NotDone<RegistrarOrder>(customer);
        }

        ResellerClubResult<ResellerClubContactIds> contact = await ResellerClubContactEnsurer.EnsureAsync(api, customer.Value!, context.Contact, context.RoleContacts, ct);
        if (contact.Outcome is not ResellerClubOutcome.Ok)
        {
            return NotDone<RegistrarOrder>(contact);
        }

        // The code is trimmed here as well as checked above, so padding around a valid code is not
        // sent.
        ResellerClubTransferOrder transfer = new(
            name.FullName,
            context.EppCode.Trim(),
            context.WhoisPrivacy,
            customer.Value!,
            contact.Value!);

        ResellerClubResult<string> transferred = await api.TransferAsync(transfer, ct);
        if (transferred.Outcome is not ResellerClubOutcome.Ok)
        {
            return NotDone<RegistrarOrder>(transferred);
        }

        Logger.LogInformation("ResellerClub started the transfer of order {OrderId}.", transferred.Value);
        ResellerClubResult<ResellerClubDomain> read = await api.GetDomainAsync(transferred.Value!, ct);
        return read.Outcome is ResellerClubOutcome.Ok ? OrderDone(read.Value!) : NotDone<RegistrarOrder>(read);
    }

    /// <inheritdoc />
    public async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RenewAsync(RegistrarRenewContext context, CancellationToken ct)
    {
        IResellerClubApi? api = ApiFor(context.Connection);
        if (api is null)
        {
            return NotConfigured<RegistrarOrder>();
        }

        // An order that does not match the recorded identifier, is gone or is suspended is
        // reported before the term is checked.
        ResellerClubResult<ResellerClubDomain> held = InService(await HeldAsync(api, context.Domain, ct));
        if (held.Outcome is not ResellerClubOutcome.Ok)
        {
            return NotDone<RegistrarOrder>(held);
        }

        if (context.Years < 1)
        {
            return OrderRefused(RegistrarRefusalReason.InvalidTerm);
        }

        ResellerClubDomain domain = held.Value!;
        // The expiry before the renewal is the baseline the read-back must exceed, so the renewal
        // cannot go ahead without it.
        DateTimeOffset expiresAt = domain.ExpiresAt ?? throw NotReported();
        // A renewal that already took effect is settled rather than paid twice. For example, if
        // the caller knew an expiry one year out and asks for two years, a held expiry three or
        // more years out counts as already done. Without a known current expiry this check is
        // skipped and the renewal is always asked for.
        if (context.CurrentExpiresAt is { } current && expiresAt >= current.AddYears(context.Years))
        {
            return OrderAlreadyDone(domain);
        }

        // The order's current auto-renew setting is passed to the renewal. The renewal throws
        // rather than guessing when the details do not report it.
        bool autoRenew = domain.AutoRenew ?? throw NotReported();
        // The renewal answer is judged only by its refusal. Whether the renewal took effect is
        // decided by the read-back below.
        ResellerClubResult renewed = await api.RenewAsync(domain.OrderId!, context.Years, expiresAt, autoRenew, ct);
        if (renewed.Refusal is { } refusal)
        {
            return OrderRefused(refusal);
        }

        // Only the order read back decides whether the renewal stuck, so it is
        // read at once and a renewal that did not is reported rather than believed.
        ResellerClubResult<ResellerClubDomain> read = await api.GetDomainAsync(domain.OrderId!, ct);
        if (read.Outcome is not ResellerClubOutcome.Ok)
        {
            return NotDone<RegistrarOrder>(read);
        }

        // The new expiry must be strictly later than the one read before the renewal. A missing or
        // unchanged expiry throws rather than reporting the renewal as done.
        if (read.Value!.ExpiresAt is not { } renewedTo || renewedTo <= expiresAt)
        {
            throw ResellerClubApiException.Unusable("domains/details.json", ResellerClubApiFault.RenewalNotVisible);
        }

        Logger.LogInformation("ResellerClub renewed order {OrderId}.", domain.OrderId);
        return OrderDone(read.Value);
    }

    /// <inheritdoc />
    public Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> CheckDomainActiveAsync(RegistrarDomainContext context, CancellationToken ct)
        => ReadDomainAsync(context.Connection, context.Domain, (_, domain) => Task.FromResult(OrderDone(domain)), ct);

    /// <inheritdoc />
    public async Task<OperationResult<RegistrarRefusalReason>> CancelTransferAsync(RegistrarDomainContext context, CancellationToken ct)
    {
        IResellerClubApi? api = ApiFor(context.Connection);
        if (api is null)
        {
            return NotConfigured();
        }

        // Asking again once the order has gone is settled, not reported.
        ResellerClubResult<ResellerClubDomain> held = await HeldAsync(api, context.Domain, ct);
        if (held.Outcome is ResellerClubOutcome.Ok && IsGone(held.Value!.Status))
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        // The gone check has to come before InService, because InService turns a deleted or
        // archived order into not found, and that would report a settled cancellation as a
        // missing name.
        ResellerClubResult<ResellerClubDomain> inService = InService(held);
        if (inService.Outcome is not ResellerClubOutcome.Ok)
        {
            return NotDone(inService);
        }

        // The order read here is in service, because the gone and suspended cases were handled
        // above.
        if (inService.Value!.Status is ResellerClubDomainStatus.Active)
        {
            // An active order is nothing in transfer any more, so the
            // cancellation is refused rather than asked of ResellerClub.
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.NotInService);
        }

        return Applied(await api.CancelTransferAsync(inService.Value.OrderId!, ct));
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> InitiateOutgoingTransferAsync(RegistrarDomainContext context, CancellationToken ct)
        => SetRegistrarLockAsync(new RegistrarFlagContext(context.Connection, context.Domain, false), ct);

    /// <inheritdoc />
    public Task<ValueResult<RegistrarEppCode, RegistrarRefusalReason>> GetEppCodeAsync(RegistrarDomainContext context, CancellationToken ct)
        => ReadDomainAsync(context.Connection, context.Domain, (_, domain) => Task.FromResult(EppCodeOf(domain)), ct);

    /// <inheritdoc />
    public async Task<OperationResult<RegistrarRefusalReason>> SetNameserversAsync(RegistrarNameserversContext context, CancellationToken ct)
    {
        // A change of servers needs a list of them, so an empty list is
        // refused rather than quietly redirecting the name nowhere.
        List<string> wanted = [];
        // Every entry must parse, and one bad entry refuses the whole list. The names kept are the
        // parsed full names.
        foreach (string nameserver in context.Nameservers)
        {
            ResellerClubDomainName? parsed = ResellerClubDomainName.TryParse(nameserver);
            if (parsed is null)
            {
                return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidNameservers);
            }

            wanted.Add(parsed.FullName);
        }

        if (wanted.Count is 0)
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidNameservers);
        }

        return await ChangeDomainAsync(context.Connection, context.Domain, async (api, domain) =>
        {
            // Both sides are compared in canonical form, in order and ordinally. The same servers
            // in a different order therefore count as a change and are sent again.
            if (domain.Nameservers.Select(CanonicalName).SequenceEqual(wanted, StringComparer.Ordinal))
            {
                return OperationResult<RegistrarRefusalReason>.AlreadyDone();
            }

            return Applied(await api.SetNameserversAsync(domain.OrderId!, wanted, ct));
        }, ct);
    }

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetAutoRenewAsync(RegistrarFlagContext context, CancellationToken ct)
        => SetFlagAsync(context, domain => domain.AutoRenew, (api, orderId, enabled) => api.SetAutoRenewAsync(orderId, enabled, ct), ct);

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetWhoisPrivacyAsync(RegistrarFlagContext context, CancellationToken ct)
        => SetFlagAsync(context, domain => domain.WhoisPrivacy, (api, orderId, enabled) => api.SetWhoisPrivacyAsync(orderId, enabled, ct), ct);

    /// <inheritdoc />
    public Task<OperationResult<RegistrarRefusalReason>> SetRegistrarLockAsync(RegistrarFlagContext context, CancellationToken ct)
        => SetFlagAsync(context, domain => domain.RegistrarLock, (api, orderId, enabled) => api.SetRegistrarLockAsync(orderId, enabled, ct), ct);

    /// <inheritdoc />
    public Task<ValueResult<RegistrarContact, RegistrarRefusalReason>> GetContactAsync(RegistrarDomainContext context, CancellationToken ct)
        => ReadDomainAsync(context.Connection, context.Domain, (_, domain) => Task.FromResult(RegistrantOf(domain)), ct);

    /// <inheritdoc />
    public async Task<OperationResult<RegistrarRefusalReason>> SetContactAsync(RegistrarContactContext context, CancellationToken ct)
    {
        // The registrant is the name's one named holder, so an incomplete
        // holder is refused before anything is asked of ResellerClub.
        if (!ResellerClubContacts.IsComplete(context.Contact, context.RoleContacts))
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidContact);
        }

        return await ChangeDomainAsync(context.Connection, context.Domain, async (api, domain) =>
        {
            // A holder the details do not report always counts as different, so the contact is
            // sent.
            if (domain.Registrant is { } current && ResellerClubContacts.AreSame(current, context.Contact))
            {
                return OperationResult<RegistrarRefusalReason>.AlreadyDone();
            }

            // The holder is a record of its own at this provider, so the name is
            // pointed at the one bearing the given identity — creating it where
            // none does — under the order's customer.
            string customerId = domain.CustomerId ?? throw NotReported();
            ResellerClubResult<ResellerClubContactIds> contact = await ResellerClubContactEnsurer.EnsureAsync(api, customerId, context.Contact, context.RoleContacts, ct);
            if (contact.Outcome is not ResellerClubOutcome.Ok)
            {
                return NotDone(contact);
            }

            return Applied(await api.ReplaceContactsAsync(domain.OrderId!, contact.Value!, ct));
        }, ct);
    }

    /// <inheritdoc />
    public Task<ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>> GetDnsRecordsAsync(RegistrarDomainContext context, CancellationToken ct)
        => ReadDomainAsync(context.Connection, context.Domain, (api, domain) => ZoneOfAsync(api, domain, ct), ct);

    /// <inheritdoc />
    public async Task<OperationResult<RegistrarRefusalReason>> AddDnsRecordAsync(RegistrarDnsRecordContext context, CancellationToken ct)
    {
        if (!ResellerClubDnsRecords.IsWellFormed(context.Record))
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidDnsRecord);
        }

        return await ChangeDomainAsync(context.Connection, context.Domain, async (api, domain) =>
        {
            // A zone that cannot be read stops the addition. A record that is not found is added.
            ResellerClubResult<RegistrarDnsRecord> existing = await FindRecordAsync(api, domain, context.Record, ct);
            if (existing.Outcome is ResellerClubOutcome.Refused)
            {
                return NotDone(existing);
            }
            if (existing.Outcome is ResellerClubOutcome.Ok)
            {
                // A record the zone already holds is settled, not added twice.
                return OperationResult<RegistrarRefusalReason>.AlreadyDone();
            }

            // Records are addressed by the domain name, not by the order identifier.
            return Applied(await api.AddDnsRecordAsync(domain.Name, context.Record, ct));
        }, ct);
    }

    /// <inheritdoc />
    public async Task<OperationResult<RegistrarRefusalReason>> UpdateDnsRecordAsync(RegistrarDnsRecordUpdateContext context, CancellationToken ct)
    {
        // Both records must be well-formed before the zone is read.
        if (!ResellerClubDnsRecords.IsWellFormed(context.Current) || !ResellerClubDnsRecords.IsWellFormed(context.Updated))
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidDnsRecord);
        }

        return await ChangeDomainAsync(context.Connection, context.Domain, (api, domain) => UpdateRecordAsync(api, domain, context, ct), ct);
    }

    /// <inheritdoc />
    public async Task<OperationResult<RegistrarRefusalReason>> DeleteDnsRecordAsync(RegistrarDnsRecordRemovalContext context, CancellationToken ct)
    {
        if (!ResellerClubDnsRecords.IsWellFormed(context.Record))
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidDnsRecord);
        }

        return await ChangeDomainAsync(context.Connection, context.Domain, async (api, domain) =>
        {
            // The record is looked up first; one the zone no longer holds is
            // already gone, and settled rather than removed again.
            ResellerClubResult<RegistrarDnsRecord> existing = await FindRecordAsync(api, domain, context.Record, ct);
            if (existing.Outcome is ResellerClubOutcome.Refused)
            {
                return NotDone(existing);
            }

            return existing.Outcome is ResellerClubOutcome.Ok
                ? Applied(await api.DeleteDnsRecordAsync(domain.Name, context.Record, ct))
                : OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }, ct);
    }

    /// <inheritdoc />
    public async Task<ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>> GetTldPricingAsync(RegistrarPricingContext context, CancellationToken ct)
    {
        IResellerClubApi? api = ApiFor(context.Connection);
        if (api is null)
        {
            return NotConfigured<IReadOnlyList<RegistrarTldPricing>>();
        }

        ResellerClubResult<IReadOnlyList<RegistrarTldPricing>> pricing = await api.GetTldPricingAsync(ct);
        return pricing.Outcome is ResellerClubOutcome.Ok
            ? ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>.Done(pricing.Value!)
            : NotDone<IReadOnlyList<RegistrarTldPricing>>(pricing);
    }

    /// <inheritdoc />
    public async Task<PanelConnectionTestResult> TestConnectionAsync(RegistrarTestConnectionContext context, CancellationToken ct)
    {
        IResellerClubApi? api = ApiFor(context.Connection);
        if (api is null)
        {
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.NotConfigured);
        }

        ResellerClubResult<int> counted;
        try
        {
            counted = await api.CountDomainsAsync(ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Logger.LogWarning("The ResellerClub connection test failed ({Problem}).", ex.GetType().Name);
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.Unreachable);
        }

        // Any refusal, a refused credential included, is reported as a refusal.
        return counted.Outcome is ResellerClubOutcome.Ok
            ? PanelConnectionTestResult.Connected(null, counted.Value)
            : PanelConnectionTestResult.Failed(PanelConnectionOutcome.Refused);
    }

    /// <summary>
    /// Any status other than Active marks the order as still pending, so an order that stays open
    /// after registration or transfer is not taken for a finished one.
    /// </summary>
    private static RegistrarOrder OrderOf(ResellerClubDomain domain)
        => new(domain.OrderId!, domain.ExpiresAt, domain.Status is not ResellerClubDomainStatus.Active);

    private static ValueResult<RegistrarOrder, RegistrarRefusalReason> OrderDone(ResellerClubDomain domain)
        => ValueResult<RegistrarOrder, RegistrarRefusalReason>.Done(OrderOf(domain));

    private static ValueResult<RegistrarOrder, RegistrarRefusalReason> OrderAlreadyDone(ResellerClubDomain domain)
        => ValueResult<RegistrarOrder, RegistrarRefusalReason>.AlreadyDone(OrderOf(domain));

    private static ValueResult<RegistrarOrder, RegistrarRefusalReason> OrderRefused(RegistrarRefusalReason reason)
        => ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(reason);

    private static ValueResult<RegistrarEppCode, RegistrarRefusalReason> EppCodeOf(ResellerClubDomain domain)
        => ValueResult<RegistrarEppCode, RegistrarRefusalReason>.Done(domain.EppCode ?? throw NotReported());

    private static ValueResult<RegistrarContact, RegistrarRefusalReason> RegistrantOf(ResellerClubDomain domain)
        => domain.Registrant is { } registrant
            ? ValueResult<RegistrarContact, RegistrarRefusalReason>.Done(registrant)
            : ValueResult<RegistrarContact, RegistrarRefusalReason>.NotFound();

    private static ValueResult<T, RegistrarRefusalReason> NotConfigured<T>()
        where T : class
        => ValueResult<T, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.NotConfigured);

    private static OperationResult<RegistrarRefusalReason> NotConfigured()
        => OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.NotConfigured);

    /// <summary>
    /// This is only for failed answers. Not found maps to not found and everything else maps to its
    /// refusal. An answer that carries no refusal throws rather than being reported as done.
    /// </summary>
    private static ValueResult<T, RegistrarRefusalReason> NotDone<T>(ResellerClubAnswer failed)
        where T : class
        => failed.Outcome is ResellerClubOutcome.NotFound
            ? ValueResult<T, RegistrarRefusalReason>.NotFound()
            : ValueResult<T, RegistrarRefusalReason>.Refused(failed.Refusal ?? throw new InvalidOperationException(ResellerClubAnswer.NoFailure));

    private static OperationResult<RegistrarRefusalReason> NotDone(ResellerClubAnswer failed)
        => failed.Outcome is ResellerClubOutcome.NotFound
            ? OperationResult<RegistrarRefusalReason>.NotFound()
            : OperationResult<RegistrarRefusalReason>.Refused(failed.Refusal ?? throw new InvalidOperationException(ResellerClubAnswer.NoFailure));

    /// <summary>
    /// The change counts as done unless the answer carries a refusal.
    /// </summary>
    private static OperationResult<RegistrarRefusalReason> Applied(ResellerClubResult applied)
        => applied.Refusal is { } refusal
            ? OperationResult<RegistrarRefusalReason>.Refused(refusal)
            : OperationResult<RegistrarRefusalReason>.Done();

    /// <summary>
    /// This is thrown when the order details leave out a field the operation depends on.
    /// </summary>
    private static ResellerClubApiException NotReported()
        => ResellerClubApiException.Unusable("domains/details.json", ResellerClubApiFault.StateNotReported);

    private static bool IsGone(ResellerClubDomainStatus status)
        => status is ResellerClubDomainStatus.Deleted or ResellerClubDomainStatus.Archived;

    /// <summary>
    /// Failures pass through unchanged. Deleted or archived orders become not found, and
    /// suspended orders become a refusal.
    /// </summary>
    private static ResellerClubResult<ResellerClubDomain> InService(ResellerClubResult<ResellerClubDomain> held)
    {
        if (held.Outcome is not ResellerClubOutcome.Ok)
        {
            return held;
        }

        if (IsGone(held.Value!.Status))
        {
            return ResellerClubResult<ResellerClubDomain>.NotFound();
        }

        // A suspended order cannot be acted on until it is resumed, so the
        // operation is refused rather than asked of it.
        return held.Value.Status is ResellerClubDomainStatus.Suspended
            ? ResellerClubResult<ResellerClubDomain>.Refused(RegistrarRefusalReason.NotInService)
            : held;
    }

    /// <summary>
    /// A held server that does not parse is compared as given instead of being dropped, so it still
    /// makes the list differ from the wanted one.
    /// </summary>
    private static string CanonicalName(string nameserver)
        => ResellerClubDomainName.TryParse(nameserver)?.FullName ?? nameserver;

    /// <summary>
    /// The name only leads to an order identifier. The order itself is then read by that
    /// identifier, and a failed lookup is passed on as the failure.
    /// </summary>
    private static async Task<ResellerClubResult<ResellerClubDomain>> FindHeldAsync(IResellerClubApi api, string name, CancellationToken ct)
    {
        ResellerClubResult<string> found = await api.FindOrderIdAsync(name, ct);
        return found.Outcome is ResellerClubOutcome.Ok
            ? await api.GetDomainAsync(found.Value!, ct)
            : ResellerClubResult<ResellerClubDomain>.Unfinished(found);
    }

    /// <summary>
    /// A recorded name that does not parse is reported as not found without calling the API.
    /// </summary>
    private static async Task<ResellerClubResult<ResellerClubDomain>> HeldAsync(IResellerClubApi api, RegistrarDomain domain, CancellationToken ct)
    {
        ResellerClubDomainName? parsed = ResellerClubDomainName.TryParse(domain.Name);
        if (parsed is null)
        {
            return ResellerClubResult<ResellerClubDomain>.NotFound();
        }

        ResellerClubResult<ResellerClubDomain> held = await FindHeldAsync(api, parsed.FullName, ct);
        if (held.Outcome is not ResellerClubOutcome.Ok)
        {
            return held;
        }

        // What a name is told apart by is the identifier this installation
        // recorded when it was registered or moved here, not the name, which
        // may belong to another order by now.
        return string.Equals(held.Value!.OrderId, domain.RegistrarRef, StringComparison.Ordinal)
            ? held
            : ResellerClubResult<ResellerClubDomain>.NotFound();
    }

    /// <summary>
    /// Requested servers are trimmed and lowercased. The caller has already checked that each one
    /// is valid.
    /// </summary>
    private static Task<ResellerClubResult<IReadOnlyList<string>>> NameserversForAsync(IResellerClubApi api, string customerId, IReadOnlyList<string> requested, CancellationToken ct)
    {
        return requested.Count is 0
            ? api.GetDefaultNameserversAsync(customerId, ct)
            : Task.FromResult(ResellerClubResult<IReadOnlyList<string>>.Ok(requested.Select(nameserver => nameserver.Trim().ToLowerInvariant()).ToList()));
    }

    /// <summary>
    /// There is one list call per supported type, and records come back grouped in that order. If
    /// any call fails, the whole read fails and the records already gathered are dropped.
    /// </summary>
    private static async Task<ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>> ZoneOfAsync(IResellerClubApi api, ResellerClubDomain domain, CancellationToken ct)
    {
        List<RegistrarDnsRecord> records = [];
        foreach (RegistrarDnsRecordType type in ResellerClubDnsRecords.SupportedTypes)
        {
            ResellerClubResult<IReadOnlyList<RegistrarDnsRecord>> listed = await api.ListDnsRecordsAsync(domain.Name, type, ct);
            if (listed.Outcome is not ResellerClubOutcome.Ok)
            {
                return NotDone<IReadOnlyList<RegistrarDnsRecord>>(listed);
            }

            records.AddRange(listed.Value!);
        }

        return ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>.Done(records);
    }

    /// <summary>
    /// Each operation builds its own client on a fresh HttpClient from the shared transport. A
    /// connection whose settings give no endpoint yields null, which is reported as not configured.
    /// </summary>
    private IResellerClubApi? ApiFor(RegistrarConnection connection)
        => ResellerClubEndpoint.TryCreate(connection) is { } endpoint
            ? new ResellerClubApiClient(_transport.CreateClient(), endpoint, Logger, _time)
            : null;

    private async Task<ValueResult<TValue, RegistrarRefusalReason>> ReadDomainAsync<TValue>(
        RegistrarConnection connection,
        RegistrarDomain domain,
        Func<IResellerClubApi, ResellerClubDomain, Task<ValueResult<TValue, RegistrarRefusalReason>>> read,
        CancellationToken ct)
        where TValue : class
    {
        IResellerClubApi? api = ApiFor(connection);
        if (api is null)
        {
            return NotConfigured<TValue>();
        }

        // The read runs only for an order that matches the recorded identifier and is in service.
        // Every other case maps through NotDone.
        ResellerClubResult<ResellerClubDomain> held = InService(await HeldAsync(api, domain, ct));
        return held.Outcome is ResellerClubOutcome.Ok
            ? await read(api, held.Value!)
            : NotDone<TValue>(held);
    }

    private async Task<OperationResult<RegistrarRefusalReason>> ChangeDomainAsync(
        RegistrarConnection connection,
        RegistrarDomain domain,
        Func<IResellerClubApi, ResellerClubDomain, Task<OperationResult<RegistrarRefusalReason>>> change,
        CancellationToken ct)
    {
        IResellerClubApi? api = ApiFor(connection);
        if (api is null)
        {
            return NotConfigured();
        }

        // The change runs only for an order that matches the recorded identifier and is in
        // service. Every other case maps through NotDone.
        ResellerClubResult<ResellerClubDomain> held = InService(await HeldAsync(api, domain, ct));
        return held.Outcome is ResellerClubOutcome.Ok
            ? await change(api, held.Value!)
            : NotDone(held);
    }

    private Task<OperationResult<RegistrarRefusalReason>> SetFlagAsync(
        RegistrarFlagContext context,
        Func<ResellerClubDomain, bool?> current,
        Func<IResellerClubApi, string, bool, Task<ResellerClubResult>> apply,
        CancellationToken ct)
    {
        return ChangeDomainAsync(context.Connection, context.Domain, async (api, domain) =>
        {
            // A flag the details do not report throws rather than being assumed off. A flag
            // already in the wanted state is settled without a call.
            bool state = current(domain) ?? throw NotReported();
            return state == context.Enabled
                ? OperationResult<RegistrarRefusalReason>.AlreadyDone()
                : Applied(await apply(api, domain.OrderId!, context.Enabled));
        }, ct);
    }

    /// <summary>Finds the one record the zone holds that is the one described.</summary>
    /// <param name="api">The reseller API client.</param>
    /// <param name="domain">The name whose zone is read.</param>
    /// <param name="record">The record to find.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>The held record, not found, or the reason the zone could not be read.</returns>
    private static async Task<ResellerClubResult<RegistrarDnsRecord>> FindRecordAsync(
        IResellerClubApi api,
        ResellerClubDomain domain,
        RegistrarDnsRecord record,
        CancellationToken ct)
    {
        // Only records of the described kind are asked for, so no other kind
        // turns up in the answer to be mistaken for it.
        ResellerClubResult<IReadOnlyList<RegistrarDnsRecord>> listed = await api.ListDnsRecordsAsync(domain.Name, record.Type, ct);
        if (listed.Outcome is not ResellerClubOutcome.Ok)
        {
            return ResellerClubResult<RegistrarDnsRecord>.Unfinished(listed);
        }

        // Only the first matching record is taken, and any duplicate the zone holds is left as it
        // is.
        RegistrarDnsRecord? held = listed.Value!.FirstOrDefault(existing => ResellerClubDnsRecords.Same(existing, record));
        return held is not null
            ? ResellerClubResult<RegistrarDnsRecord>.Ok(held)
            : ResellerClubResult<RegistrarDnsRecord>.NotFound();
    }

    /// <summary>
    /// Replaces the record the zone holds as the current one with the described
    /// one: a record that differs only in timing is rewritten in place, any other
    /// change adds the described record and then removes the current one.
    /// </summary>
    /// <param name="api">The reseller API client.</param>
    /// <param name="domain">The name whose zone is changed.</param>
    /// <param name="context">The current and replacement records.</param>
    /// <param name="ct">The cancellation token.</param>
    /// <returns>The outcome of the change.</returns>
    private static async Task<OperationResult<RegistrarRefusalReason>> UpdateRecordAsync(
        IResellerClubApi api,
        ResellerClubDomain domain,
        RegistrarDnsRecordUpdateContext context,
        CancellationToken ct)
    {
        // Both records are looked up before anything is written, so a zone that cannot be read
        // stops the update before the add or the removal.
        ResellerClubResult<RegistrarDnsRecord> current = await FindRecordAsync(api, domain, context.Current, ct);
        if (current.Outcome is ResellerClubOutcome.Refused)
        {
            return NotDone(current);
        }

        ResellerClubResult<RegistrarDnsRecord> updated = await FindRecordAsync(api, domain, context.Updated, ct);
        if (updated.Outcome is ResellerClubOutcome.Refused)
        {
            return NotDone(updated);
        }

        bool heldCurrent = current.Outcome is ResellerClubOutcome.Ok;
        bool heldUpdated = updated.Outcome is ResellerClubOutcome.Ok;

        // Where only the timing differs, the held record is rewritten in place;
        // one that already has the wanted timing is a change already applied.
        if (ResellerClubDnsRecords.Same(context.Current, context.Updated))
        {
            // A timing-only change needs the held record to rewrite. With none held there is
            // nothing to change, so the answer is not found.
            if (!heldCurrent)
            {
                return OperationResult<RegistrarRefusalReason>.NotFound();
            }

            // The rewrite starts from the held record, so it keeps whatever the zone holds beyond
            // the described fields.
            return ResellerClubDnsRecords.HasWantedTiming(current.Value!, context.Updated)
                ? OperationResult<RegistrarRefusalReason>.AlreadyDone()
                : Applied(await api.UpdateDnsRecordAsync(domain.Name, current.Value!, context.Updated, ct));
        }

        // Where the current record is no longer held, the change is settled if
        // the described one is, and unknown if it is not.
        if (!heldCurrent)
        {
            // A current record that is gone together with a replacement that is held means the
            // change already happened.
            return heldUpdated ? OperationResult<RegistrarRefusalReason>.AlreadyDone() : OperationResult<RegistrarRefusalReason>.NotFound();
        }

        // The described record is named first: the current one is removed only
        // once the new one is there beside it, so a refused addition never
        // leaves the name without either.
        if (!heldUpdated)
        {
            // The addition is skipped when the replacement is already held, so a retry after an
            // addition that went through but a removal that did not only finishes the removal.
            OperationResult<RegistrarRefusalReason> added = Applied(await api.AddDnsRecordAsync(domain.Name, context.Updated, ct));
            if (added.Outcome is PanelOperationOutcome.Refused)
            {
                return added;
            }
        }

        // The removal targets the record as described by the caller, not the held copy that was
        // found.
        return Applied(await api.DeleteDnsRecordAsync(domain.Name, context.Current, ct));
    }
}
