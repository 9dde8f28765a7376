using Renrelia.Hostpanel.Plugins.ResellerClub.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.ResellerClub.Application.Ports;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;

using ResultEnums = Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Application;

/// <summary>
/// Turns a domain the panel holds into the one domain read and change operations act on. The domain is looked up at
/// the registrar by its name and must belong to the order the panel recorded; a registration that is gone reads as
/// not found, and one not yet or no longer in service is refused.
/// </summary>
/// <remarks>
/// The api an operation acts through depends on the connection the panel passed on this one operation, so the
/// operation builds it here rather than holding one for the life of the plugin.
/// </remarks>
internal sealed class ResellerClubDomainLoader(Func<RegistrarConnection, IResellerClubApi> apiFor)
{
    private readonly Func<RegistrarConnection, IResellerClubApi> _apiFor = apiFor;

    /// <summary>
    /// Whether a domain's registration is gone: deleted, or expired past its grace period.
    /// </summary>
    public static bool IsGone(ResellerClubDomainStatus status) => status is
        ResellerClubDomainStatus.Deleted or ResellerClubDomainStatus.ExpiredPastGracePeriod;

    /// <summary>
    /// What an operation may treat as the registration the panel holds, or the answer it must give. A registration
    /// already gone reads as not found. One still awaiting registration or about to be released is refused rather
    /// than acted on.
    /// </summary>
    public static ResellerClubResult<ResellerClubDomain> InService(ResellerClubResult<ResellerClubDomain> held)
    {
        // A lookup that did not answer Ok passes through unchanged.
        if (held.Outcome is not ResellerClubOutcome.Ok)
        {
            return held;
        }

        // Gone is checked first, so a deleted registration reads as not found and is never
        // refused.
        if (IsGone(held.Value.Status))
        {
            return ResellerClubResult<ResellerClubDomain>.NotFound();
        }

        // A registration not in service is refused as missing permission rather than acted on.
        return held.Value.Status is ResellerClubDomainStatus.PendingRegistration
            or ResellerClubDomainStatus.AboutToBeReleased
            ? ResellerClubResult<ResellerClubDomain>.Refused(ResultEnums.RegistrarRefusalReason.PermissionMissing)
            : held;
    }

    /// <summary>
    /// The domain's order and its current detail, read in two calls; when no order is found for the name, the answer
    /// of that lookup.
    /// </summary>
    public static async Task<ResellerClubResult<ResellerClubDomain>> FindHeldAsync(
        IResellerClubApi api,
        string name,
        CancellationToken ct)
    {
        ResellerClubResult<string?> order = await api.FindOrderIdAsync(name, ct);
        // A lookup answered Ok is taken to carry an order id. The detail read's answer is returned
        // as it stands, whatever its outcome.
        return order.Outcome is ResellerClubOutcome.Ok
            ? await api.GetDomainAsync(order.Value!, ct)
            : ResellerClubResult<ResellerClubDomain>.Unfinished(order);
    }

    /// <summary>The domain the panel names, read in detail, when its order is the one the panel recorded.</summary>
    public static async Task<ResellerClubResult<ResellerClubDomain>> HeldAsync(
        IResellerClubApi api,
        RegistrarDomain domain,
        CancellationToken ct)
    {
        // A name that does not parse is not one the registrar can hold.
        ResellerClubDomainName? held = ResellerClubDomainName.TryParse(domain.Name);
        // Answered without any call to the registrar.
        if (held is null)
        {
            return ResellerClubResult<ResellerClubDomain>.NotFound();
        }

        // The registrar's own identifier is the order's id, so a name now held under another order never reads as
        // the domain the panel asks after.
        ResellerClubResult<ResellerClubDomain> found = await FindHeldAsync(api, held.FullName, ct);
        // Ordinal comparison, so the ids must match exactly, case included. A name the registrar
        // now holds under order 2002 while the panel recorded 1001 reads as not found.
        return found.Outcome is not ResellerClubOutcome.Ok
            ? found
            : string.Equals(found.Value.OrderId, domain.RegistrarRef, StringComparison.Ordinal)
                ? found
                : ResellerClubResult<ResellerClubDomain>.NotFound();
    }

    /// <summary>
    /// Runs <paramref name="change"/> against the domain the panel holds and answers the registrar's outcome for it;
    /// answers not configured when no api can be built for the connection.
    /// </summary>
    public async Task<OperationResult<ResultEnums.RegistrarRefusalReason>> ChangeDomainAsync(
        RegistrarConnection connection,
        RegistrarDomain domain,
        Func<IResellerClubApi, ResellerClubDomain, Task<OperationResult<ResultEnums.RegistrarRefusalReason>>> change,
        CancellationToken ct)
    {
        // The api is built on each call from this operation's connection. Without one, nothing is
        // sent to the registrar.
        IResellerClubApi? api = ApiFor(connection);
        if (api is null)
        {
            return ResellerClubOutcomes.NotConfigured();
        }

        // The lookup and the in-service check run before the change, which only ever sees a domain
        // answered Ok.
        ResellerClubResult<ResellerClubDomain> held = InService(await HeldAsync(api, domain, ct));
        return held.Outcome is ResellerClubOutcome.Ok
            ? await change(api, held.Value)
            : ResellerClubOutcomes.NotDone(held);
    }

    /// <summary>
    /// Reads what <paramref name="read"/> reads for the domain the panel holds and answers it; answers not configured
    /// when no api can be built for the connection.
    /// </summary>
    public async Task<ValueResult<TValue, ResultEnums.RegistrarRefusalReason>> ReadDomainAsync<TValue>(
        RegistrarConnection connection,
        RegistrarDomain domain,
        Func<IResellerClubApi, ResellerClubDomain, Task<ValueResult<TValue, ResultEnums.RegistrarRefusalReason>>> read,
        CancellationToken ct) where TValue : class
    {
        IResellerClubApi? api = ApiFor(connection);
        if (api is null)
        {
            return ResellerClubOutcomes.NotConfigured<TValue>();
        }

        // As with changes, the read runs only on a domain that is found, belongs to the recorded
        // order and is in service.
        ResellerClubResult<ResellerClubDomain> held = InService(await HeldAsync(api, domain, ct));
        return held.Outcome is ResellerClubOutcome.Ok
            ? await read(api, held.Value)
            : ResellerClubOutcomes.NotDone<TValue>(held);
    }

    /// <summary>
    /// The api to act through for the given connection; none when none can be built for it.
    /// </summary>
    public IResellerClubApi? ApiFor(RegistrarConnection connection) => _apiFor(connection);
}
