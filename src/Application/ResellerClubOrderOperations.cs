/*
 * Carries registrar order requests to the ResellerClub API through a client the loader resolves
 * for each connection, and maps every ResellerClubResult into the host's ValueResult or
 * OperationResult through ResellerClubOutcomes. Each operation returns NotConfigured when no
 * client exists, then runs its local checks before any wire call. Registration and transfer first
 * look up whether the domain is already held and in service, then ensure a customer before its
 * contacts, because the contact step needs the customer id. Renewal and transfer cancel act on a
 * domain already held, and renewal reads the register back to prove the expiry moved.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.ResellerClub.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Application;

/// <summary>
/// The registrar order operations — availability check, registration, transfer, renewal,
/// active check and transfer cancel.
/// </summary>
internal sealed class ResellerClubOrderOperations
{
    /// <summary>
    /// Used both as an instance, to resolve the API client and read domains, and through its static
    /// lookup helpers.
    /// </summary>
    private readonly ResellerClubDomainLoader _loader;
    private readonly ILogger _logger;

    public ResellerClubOrderOperations(ResellerClubDomainLoader loader, ILogger logger)
    {
        _loader = loader;
        _logger = logger;
    }

    /// <summary>
    /// A name that does not parse is answered as Done with IsAvailable false and InvalidFormat, not
    /// as a refusal. Only a failed API call becomes NotDone.
    /// </summary>
    public async Task<ValueResult<RegistrarAvailability, RegistrarRefusalReason>> CheckAvailabilityAsync(
        RegistrarAvailabilityContext context, CancellationToken ct)
    {
        var api = _loader.ApiFor(context.Connection);
        if (api is null)
        {
            return ResellerClubOutcomes.NotConfigured<RegistrarAvailability>();
        }

        var name = ResellerClubDomainName.TryParse(context.DomainName);
        if (name is null)
        {
            // An unusable name is not a name anyone can be offered — the contract's answer.
            return AvailabilityDone(false, RegistrarAvailabilityReason.InvalidFormat);
        }

        var outcome = await api.CheckAvailabilityAsync(name, ct);
        if (outcome.Outcome is not ResellerClubOutcome.Ok)
        {
            return ResellerClubOutcomes.NotDone<RegistrarAvailability>(outcome);
        }

        // A true answer carries no reason. A false one carries Taken; for example, an API value of
        // false gives Done(IsAvailable false, Reason Taken).
        return AvailabilityDone(outcome.Value, outcome.Value ? null : RegistrarAvailabilityReason.Taken);
    }

    /// <summary>
    /// Checks run in a fixed order: parse, existing holding, term, extended attributes, contacts,
    /// nameservers. Wire steps follow: customer, contacts, nameservers, registration and a final
    /// read-back. The first failure ends the call.
    /// </summary>
    public async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RegisterAsync(
        RegistrarRegisterContext context, CancellationToken ct)
    {
        var api = _loader.ApiFor(context.Connection);
        if (api is null)
        {
            return ResellerClubOutcomes.NotConfigured<RegistrarOrder>();
        }

        var name = ResellerClubDomainName.TryParse(context.DomainName);
        if (name is null)
        {
            return ResellerClubOutcomes.OrderRefused(RegistrarRefusalReason.InvalidDomain);
        }

        // An in-service holding answers as already done, so a repeated request does not register
        // twice. Refused stops the call, and any other outcome lets the order go on.
        var existing = ResellerClubDomainLoader.InService(await ResellerClubDomainLoader.FindHeldAsync(api, name.FullName, ct));
        if (existing.Outcome is ResellerClubOutcome.Ok)
        {
            return ResellerClubOutcomes.OrderAlreadyDone(existing.Value);
        }
        if (existing.Outcome is ResellerClubOutcome.Refused)
        {
            return ResellerClubOutcomes.NotDone<RegistrarOrder>(existing);
        }

        // This runs after the holding check, so a domain already held reports as done even with a
        // term of 0.
        if (context.Years < 1)
        {
            return ResellerClubOutcomes.OrderRefused(RegistrarRefusalReason.InvalidTerm);
        }

        // An extended attribute can never be submitted — answer before any wire call, never a false success.
        if (context.ExtendedAttributes.Count > 0)
        {
            return ResellerClubOutcomes.OrderRefused(RegistrarRefusalReason.InvalidTerm);
        }

        if (!ResellerClubContacts.IsComplete(context.Contact, context.RoleContacts))
        {
            return ResellerClubOutcomes.OrderRefused(RegistrarRefusalReason.ContactInvalid);
        }

        // All is true for an empty list, so no nameservers passes here and falls through to the
        // customer's defaults in NameserversForAsync.
        if (!context.Nameservers.All(ResellerClubDomainName.IsValid))
        {
            return ResellerClubOutcomes.OrderRefused(RegistrarRefusalReason.NameserverInvalid);
        }

        // The customer id returned here feeds both the contact step and the default-nameserver
        // lookup, so this call must come first.
        var customer = await api.EnsureCustomerAsync(context.Contact, ct);
        if (customer.Outcome is not ResellerClubOutcome.Ok)
        {
            return ResellerClubOutcomes.NotDone<RegistrarOrder>(customer);
        }

        var contact = await ResellerClubContactEnsurer.EnsureAsync(api, customer.Value!, context.Contact, context.RoleContacts, ct);
        if (contact.Outcome is not ResellerClubOutcome.Ok)
        {
            return ResellerClubOutcomes.NotDone<RegistrarOrder>(contact);
        }

        var nameservers = await NameserversForAsync(api, customer.Value!, context.Nameservers, ct);
        if (nameservers.Outcome is not ResellerClubOutcome.Ok)
        {
            return ResellerClubOutcomes.NotDone<RegistrarOrder>(nameservers);
        }

        // The null-forgiving reads rely on each earlier Ok outcome carrying its value.
        var registration = new ResellerClubRegistration(
            name.FullName,
            context.Years,
            context.WhoisPrivacy,
            context.AutoRenew,
            nameservers.Value!,
            customer.Value!,
            contact.Value!);

        var registered = await api.RegisterAsync(registration, ct);
        if (registered.Outcome is not ResellerClubOutcome.Ok)
        {
            return ResellerClubOutcomes.NotDone<RegistrarOrder>(registered);
        }

        _logger.LogInformation("ResellerClub registered order {OrderId}.", registered.Value);
        // The caller gets the domain as read back from the register, not the new order id. If that
        // read fails the result is NotDone, even though the registration itself went through.
        var domain = await api.GetDomainAsync(registered.Value!, ct);
        return domain.Outcome is ResellerClubOutcome.Ok
            ? ResellerClubOutcomes.OrderDone(domain.Value!)
            : ResellerClubOutcomes.NotDone<RegistrarOrder>(domain);
    }

    /// <summary>
    /// Follows the same path as registration, with an EPP code check in place of the term and
    /// nameserver checks. No nameservers are sent with the order.
    /// </summary>
    public async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> TransferAsync(
        RegistrarTransferContext context, CancellationToken ct)
    {
        var api = _loader.ApiFor(context.Connection);
        if (api is null)
        {
            return ResellerClubOutcomes.NotConfigured<RegistrarOrder>();
        }

        var name = ResellerClubDomainName.TryParse(context.DomainName);
        if (name is null)
        {
            return ResellerClubOutcomes.OrderRefused(RegistrarRefusalReason.InvalidDomain);
        }

        var existing = ResellerClubDomainLoader.InService(await ResellerClubDomainLoader.FindHeldAsync(api, name.FullName, ct));
        if (existing.Outcome is ResellerClubOutcome.Ok)
        {
            return ResellerClubOutcomes.OrderAlreadyDone(existing.Value);
        }
        if (existing.Outcome is ResellerClubOutcome.Refused)
        {
            return ResellerClubOutcomes.NotDone<RegistrarOrder>(existing);
        }

        // The order seam names its own "transferable" answer the moment the code is blank — never
        // a wire roundtrip for a request the registrar could not honour from the outset.
        if (string.IsNullOrWhiteSpace(context.EppCode))
        {
            return ResellerClubOutcomes.OrderRefused(RegistrarRefusalReason.NotTransferable);
        }

        if (context.ExtendedAttributes.Count > 0)
        {
            return ResellerClubOutcomes.OrderRefused(RegistrarRefusalReason.InvalidTerm);
        }

        if (!ResellerClubContacts.IsComplete(context.Contact, context.RoleContacts))
        {
            return ResellerClubOutcomes.OrderRefused(RegistrarRefusalReason.ContactInvalid);
        }

        var customer = await api.EnsureCustomerAsync(context.Contact, ct);
        if (customer.Outcome is not ResellerClubOutcome.Ok)
        {
            return ResellerClubOutcomes.NotDone<RegistrarOrder>(customer);
        }

        var contact = await ResellerClubContactEnsurer.EnsureAsync(api, customer.Value!, context.Contact, context.RoleContacts, ct);
        if (contact.Outcome is not ResellerClubOutcome.Ok)
        {
            return ResellerClubOutcomes.NotDone<RegistrarOrder>(contact);
        }

        // The code is trimmed here, so surrounding whitespace never reaches the API.
        var order = new ResellerClubTransferOrder(name.FullName, context.EppCode.Trim(), context.WhoisPrivacy, customer.Value!, contact.Value!);
        var started = await api.TransferAsync(order, ct);
        if (started.Outcome is not ResellerClubOutcome.Ok)
        {
            return ResellerClubOutcomes.NotDone<RegistrarOrder>(started);
        }

        _logger.LogInformation("ResellerClub started the transfer of order {OrderId}.", started.Value);
        var domain = await api.GetDomainAsync(started.Value!, ct);
        return domain.Outcome is ResellerClubOutcome.Ok
            ? ResellerClubOutcomes.OrderDone(domain.Value!)
            : ResellerClubOutcomes.NotDone<RegistrarOrder>(domain);
    }

    /// <summary>
    /// Resolves the held domain, then checks whether the wanted term is already reached, so a
    /// retried call does not renew twice. It renews, then reads the register back, and calls the
    /// renewal done only when the expiry has moved past its old value.
    /// </summary>
    public async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RenewAsync(
        RegistrarRenewContext context, CancellationToken ct)
    {
        var api = _loader.ApiFor(context.Connection);
        if (api is null)
        {
            return ResellerClubOutcomes.NotConfigured<RegistrarOrder>();
        }

        // Only a domain still in service can be renewed.
        var lookup = await ResellerClubDomainLoader.HeldAsync(api, context.Domain, ct);
        var held = ResellerClubDomainLoader.InService(lookup);
        if (held.Outcome is not ResellerClubOutcome.Ok)
        {
            return ResellerClubOutcomes.NotDone<RegistrarOrder>(held);
        }

        if (context.Years < 1)
        {
            return ResellerClubOutcomes.OrderRefused(RegistrarRefusalReason.InvalidTerm);
        }

        var domain = held.Value!;
        // A domain without a reported expiry throws instead of returning a result, because the
        // checks below cannot be made without it.
        var expiresAt = domain.ExpiresAt ?? throw ResellerClubOutcomes.NotReported();

        // An expiry already at or beyond the requested term means the renewal is already done.
        if (context.CurrentExpiresAt is { } currentExpiresAt && expiresAt >= currentExpiresAt.AddYears(context.Years))
        {
            // When the caller knew expiry E and asks for 2 years, a register expiry of E plus two
            // years or later counts as already renewed. Without CurrentExpiresAt this check is
            // skipped and a renewal is always sent.
            return ResellerClubOutcomes.OrderAlreadyDone(domain);
        }

        // The current auto-renew setting is required and is passed to the API unchanged, together
        // with the current expiry.
        var autoRenew = domain.AutoRenew ?? throw ResellerClubOutcomes.NotReported();
        var renewed = await api.RenewAsync(domain.OrderId, context.Years, expiresAt, autoRenew, ct);
        // Only an explicit refusal ends the call here. Any other outcome is judged by the
        // read-back below.
        if (renewed.Refusal is { } refusal)
        {
            return ResellerClubOutcomes.OrderRefused(refusal);
        }

        // "Accepted" is not proof: read the register back and confirm the expiry moved forward
        // before calling the renewal applied.
        var readBack = await api.GetDomainAsync(domain.OrderId, ct);
        if (readBack.Outcome is not ResellerClubOutcome.Ok)
        {
            return ResellerClubOutcomes.NotDone<RegistrarOrder>(readBack);
        }
        // The new expiry must be strictly later than the pre-renewal value. An equal or missing
        // expiry throws RenewalNotVisible rather than reporting success.
        if (readBack.Value!.ExpiresAt is not { } renewedTo || renewedTo <= expiresAt)
        {
            throw ResellerClubApiException.Unusable(ResellerClubApiFault.RenewalNotVisible);
        }

        _logger.LogInformation("ResellerClub renewed order {OrderId}.", domain.OrderId);
        return ResellerClubOutcomes.OrderDone(readBack.Value!);
    }

    /// <summary>
    /// The loader does the API resolution, lookup and failure mapping. The callback only wraps the
    /// found domain as done, without another API call.
    /// </summary>
    public Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> CheckDomainActiveAsync(
        RegistrarDomainContext context, CancellationToken ct) =>
        _loader.ReadDomainAsync(
            context.Connection,
            context.Domain,
            (_, domain) => Task.FromResult(ResellerClubOutcomes.OrderDone(domain)),
            ct);

    /// <summary>
    /// Treats a dropped domain as already done. It refuses an active one and sends the cancel only
    /// for a domain that InService accepts and that is not active.
    /// </summary>
    public async Task<OperationResult<RegistrarRefusalReason>> CancelTransferAsync(RegistrarDomainContext context, CancellationToken ct)
    {
        var api = _loader.ApiFor(context.Connection);
        if (api is null)
        {
            return ResellerClubOutcomes.NotConfigured();
        }

        // Unlike a lookup, a domain the registrar has already dropped is not a dead end here — it
        // is already the state that was wanted.
        var lookup = await ResellerClubDomainLoader.HeldAsync(api, context.Domain, ct);
        // This runs on the raw lookup before InService filters it, so a gone domain answers
        // AlreadyDone instead of a failure.
        if (lookup is { Outcome: ResellerClubOutcome.Ok, Value: { } gone } && ResellerClubDomainLoader.IsGone(gone.Status))
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        // A transfer still pending may be cancelled; a domain already active cannot be.
        var withdrawable = ResellerClubDomainLoader.InService(lookup);
        if (withdrawable.Outcome is not ResellerClubOutcome.Ok)
        {
            return ResellerClubOutcomes.NotDone(withdrawable);
        }

        // An active domain means the transfer has finished, and it is refused with Other rather
        // than sent to the API.
        if (withdrawable.Value!.Status is ResellerClubDomainStatus.Active)
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.Other);
        }

        // Applied turns the API's cancel result into the host's operation result.
        return ResellerClubOutcomes.Applied(
            await api.CancelTransferAsync(withdrawable.Value!.OrderId, ct));
    }

    /// <summary>
    /// Always builds a Done result. Unavailability is carried inside the value as IsAvailable and
    /// Reason, never as a refusal.
    /// </summary>
    private static ValueResult<RegistrarAvailability, RegistrarRefusalReason> AvailabilityDone(bool isAvailable, RegistrarAvailabilityReason? reason) =>
        ValueResult<RegistrarAvailability, RegistrarRefusalReason>.Done(
            new RegistrarAvailability(isAvailable) { Reason = reason });

    /// <summary>
    /// Requested nameservers are trimmed and lower-cased with no API call; for example, "
    /// NS1.Example.COM " becomes "ns1.example.com". An empty list asks the API for the customer's
    /// default nameservers instead.
    /// </summary>
    private static Task<ResellerClubResult<IReadOnlyList<string>>> NameserversForAsync(
        IResellerClubApi api, string customerId, IReadOnlyList<string> requested, CancellationToken ct) =>
        requested.Count > 0
            ? Task.FromResult(ResellerClubResult<IReadOnlyList<string>>.Ok(requested.Select(nameserver => nameserver.Trim().ToLowerInvariant()).ToList()))
            : api.GetDefaultNameserversAsync(customerId, ct);
}
