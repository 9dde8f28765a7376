/*
 * Carries out registrar actions on a ResellerClub domain: transfer-out, EPP code, nameservers,
 * auto-renew, WHOIS privacy, lock and contacts. Reads go through the loader's ReadDomainAsync and
 * changes go through its ChangeDomainAsync, and both hand the API client and the loaded domain to
 * a callback. Change callbacks compare the loaded state with the requested state and return
 * AlreadyDone without calling the API when they match. A value the domain should carry but lacks
 * is thrown as the exception from ResellerClubOutcomes.NotReported rather than returned as a
 * result.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.ResellerClub.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Application;

internal sealed class ResellerClubDomainOperations
{
    private readonly ResellerClubDomainLoader _loader;

    public ResellerClubDomainOperations(ResellerClubDomainLoader loader) => _loader = loader;

    /// <summary>
    /// An outgoing transfer here only turns the registrar lock off, so an already unlocked domain
    /// gives AlreadyDone.
    /// </summary>
    public Task<OperationResult<RegistrarRefusalReason>> InitiateOutgoingTransferAsync(
        RegistrarDomainContext context, CancellationToken ct)
        => SetRegistrarLockAsync(new RegistrarFlagContext(context.Connection, context.Domain, false), ct);

    public Task<ValueResult<RegistrarEppCode, RegistrarRefusalReason>> GetEppCodeAsync(
        RegistrarDomainContext context, CancellationToken ct)
        => _loader.ReadDomainAsync(context.Connection, context.Domain,
            (_, domain) => Task.FromResult(EppCodeOf(domain)), ct);

    public async Task<OperationResult<RegistrarRefusalReason>> SetNameserversAsync(
        RegistrarNameserversContext context, CancellationToken ct)
    {
        // Every requested name must parse, and names are kept in their parsed FullName form so
        // they compare like the canonicalised current list. One unparsable name, or an empty list,
        // is refused with Failed before the domain is loaded.
        var wanted = new List<string>();
        foreach (var name in context.Nameservers)
        {
            var parsed = ResellerClubDomainName.TryParse(name);
            if (parsed is null) return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.Failed);
            wanted.Add(parsed.FullName);
        }
        if (wanted.Count == 0) return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.Failed);

        return await _loader.ChangeDomainAsync(context.Connection, context.Domain,
            async (api, domain) =>
            {
                // The comparison is ordinal and keeps order, so a current list of ns1 and ns2
                // against a wanted list of ns2 and ns1 counts as different and is sent to the API.
                var current = domain.Nameservers.Select(CanonicalName);
                if (current.SequenceEqual(wanted, StringComparer.Ordinal))
                    return OperationResult<RegistrarRefusalReason>.AlreadyDone();

                var result = await api.SetNameserversAsync(domain.OrderId, wanted, ct);
                return ResellerClubOutcomes.Applied(result);
            }, ct);
    }

    public Task<OperationResult<RegistrarRefusalReason>> SetAutoRenewAsync(RegistrarFlagContext context, CancellationToken ct)
        => SetFlagAsync(context, domain => domain.AutoRenew,
            (api, orderId, enabled) => api.SetAutoRenewAsync(orderId, enabled, ct), ct);

    public Task<OperationResult<RegistrarRefusalReason>> SetWhoisPrivacyAsync(RegistrarFlagContext context, CancellationToken ct)
        => SetFlagAsync(context, domain => domain.WhoisPrivacy,
            (api, orderId, enabled) => api.SetWhoisPrivacyAsync(orderId, enabled, ct), ct);

    public Task<OperationResult<RegistrarRefusalReason>> SetRegistrarLockAsync(RegistrarFlagContext context, CancellationToken ct)
        => SetFlagAsync(context, domain => domain.RegistrarLock,
            (api, orderId, enabled) => api.SetRegistrarLockAsync(orderId, enabled, ct), ct);

    public Task<ValueResult<RegistrarContact, RegistrarRefusalReason>> GetContactAsync(
        RegistrarDomainContext context, CancellationToken ct)
        => _loader.ReadDomainAsync(context.Connection, context.Domain,
            (_, domain) => Task.FromResult(RegistrantOf(domain)), ct);

    public async Task<OperationResult<RegistrarRefusalReason>> SetContactAsync(
        RegistrarContactContext context, CancellationToken ct)
    {
        // These checks need no domain, so they refuse before loading. Incomplete contacts are
        // refused as Unsupported, and any extended attribute is refused as UnsupportedEppTld.
        if (!ResellerClubContacts.IsComplete(context.Contact, context.RoleContacts))
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.Unsupported);
        if (context.ExtendedAttributes.Count > 0)
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.UnsupportedEppTld);

        return await _loader.ChangeDomainAsync(context.Connection, context.Domain,
            async (api, domain) =>
            {
                // Contacts are resolved under the domain's customer, so a domain without a
                // customer id is treated as not reported.
                var customerId = domain.CustomerId ?? throw ResellerClubOutcomes.NotReported();

                var contacts = await ResellerClubContactEnsurer.EnsureAsync(
                    api, customerId, context.Contact, context.RoleContacts, ct);
                // Any outcome other than Ok from the ensure step is passed on through NotDone, and
                // the domain's contacts are left unchanged.
                if (contacts.Outcome != ResellerClubOutcome.Ok) return ResellerClubOutcomes.NotDone(contacts);

                var result = await api.ReplaceContactsAsync(domain.OrderId, contacts.Value!, ct);
                return ResellerClubOutcomes.Applied(result);
            }, ct);
    }

    /// <summary>
    /// A missing EPP code throws NotReported, while a missing registrant in RegistrantOf returns
    /// NotFound.
    /// </summary>
    private static ValueResult<RegistrarEppCode, RegistrarRefusalReason> EppCodeOf(ResellerClubDomain domain)
    {
        var code = domain.EppCode;
        if (code is null) throw ResellerClubOutcomes.NotReported();
        return ValueResult<RegistrarEppCode, RegistrarRefusalReason>.Done(code);
    }

    private static ValueResult<RegistrarContact, RegistrarRefusalReason> RegistrantOf(ResellerClubDomain domain)
    {
        var registrant = domain.Registrant;
        return registrant is null
            ? ValueResult<RegistrarContact, RegistrarRefusalReason>.NotFound()
            : ValueResult<RegistrarContact, RegistrarRefusalReason>.Done(registrant);
    }

    /// <summary>
    /// A nameserver that does not parse is kept as given, so it still takes part in the comparison
    /// and simply fails to match.
    /// </summary>
    private static string CanonicalName(string nameserver)
        => ResellerClubDomainName.TryParse(nameserver)?.FullName ?? nameserver;

    /// <summary>
    /// Shared by the three flag setters. The current selector returns null when the domain does not
    /// carry the flag, which throws NotReported. When the flag already equals the requested value
    /// the result is AlreadyDone; otherwise apply receives the order id and the requested value,
    /// and the API result is mapped through Applied.
    /// </summary>
    private Task<OperationResult<RegistrarRefusalReason>> SetFlagAsync(
        RegistrarFlagContext context,
        Func<ResellerClubDomain, bool?> current,
        Func<IResellerClubApi, string, bool, Task<ResellerClubResult>> apply,
        CancellationToken ct)
        => _loader.ChangeDomainAsync(context.Connection, context.Domain,
            async (api, domain) =>
            {
                var state = current(domain) ?? throw ResellerClubOutcomes.NotReported();
                if (state == context.Enabled) return OperationResult<RegistrarRefusalReason>.AlreadyDone();

                var result = await apply(api, domain.OrderId, context.Enabled);
                return ResellerClubOutcomes.Applied(result);
            }, ct);
}
