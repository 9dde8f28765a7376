using Renrelia.Hostpanel.Plugins.ResellerClub.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;

using ResultEnums = Hostpanel.Sdk.Plugins.Enums;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Application;

/// <summary>
/// Reads and writes the domain's zone through the api. A zone is read per record type, each of which is one read of its own.
/// </summary>
internal sealed class ResellerClubDnsOperations(ResellerClubDomainLoader loader)
{
    private readonly ResellerClubDomainLoader _loader = loader;

    /// <summary>
    /// Reads each record type the panel keeps and joins the answers into one zone. A zone with no record is an empty
    /// zone; a failed read part way through answers that failure rather than a partial zone.
    /// </summary>
    public Task<ValueResult<IReadOnlyList<RegistrarDnsRecord>, ResultEnums.RegistrarRefusalReason>> GetAsync(
        RegistrarDomainContext context,
        CancellationToken ct) => _loader.ReadDomainAsync(
            context.Connection,
            context.Domain,
            async (api, domain) => await ZoneOfAsync(api, domain, ct),
            ct);

    public async Task<OperationResult<ResultEnums.RegistrarRefusalReason>> AddAsync(
        RegistrarDnsRecordContext context,
        CancellationToken ct)
    {
        // A malformed record is refused before any call to the registrar, so no domain lookup is
        // spent on it.
        if (!ResellerClubDnsRecords.IsWellFormed(context.Record))
        {
            return OperationResult<ResultEnums.RegistrarRefusalReason>.Refused(
                ResultEnums.RegistrarRefusalReason.RequestInvalid);
        }

        return await _loader.ChangeDomainAsync(context.Connection, context.Domain, async (api, domain) =>
        {
            ResellerClubResult<RegistrarDnsRecord?> existing = await FindRecordAsync(api, domain, context.Record, ct);
            // Only a refused read stops the add; any outcome other than Ok counts as the record
            // being absent.
            if (existing.Outcome is ResellerClubOutcome.Refused)
            {
                return ResellerClubOutcomes.NotDone(existing);
            }

            // A record already held answers already done, so a repeated add never creates a
            // duplicate.
            return existing.Outcome is ResellerClubOutcome.Ok
                ? OperationResult<ResultEnums.RegistrarRefusalReason>.AlreadyDone()
                : ResellerClubOutcomes.Applied(await api.AddDnsRecordAsync(domain.Name, context.Record, ct));
        }, ct);
    }

    public async Task<OperationResult<ResultEnums.RegistrarRefusalReason>> UpdateAsync(
        RegistrarDnsRecordUpdateContext context,
        CancellationToken ct)
    {
        // Both the old and the new record must be well formed, even when only the timing changes.
        if (!ResellerClubDnsRecords.IsWellFormed(context.Current) || !ResellerClubDnsRecords.IsWellFormed(context.Updated))
        {
            return OperationResult<ResultEnums.RegistrarRefusalReason>.Refused(
                ResultEnums.RegistrarRefusalReason.RequestInvalid);
        }

        return await _loader.ChangeDomainAsync(
            context.Connection,
            context.Domain,
            (api, domain) => UpdateRecordAsync(api, domain, context, ct),
            ct);
    }

    public async Task<OperationResult<ResultEnums.RegistrarRefusalReason>> DeleteAsync(
        RegistrarDnsRecordRemovalContext context,
        CancellationToken ct)
    {
        if (!ResellerClubDnsRecords.IsWellFormed(context.Record))
        {
            return OperationResult<ResultEnums.RegistrarRefusalReason>.Refused(
                ResultEnums.RegistrarRefusalReason.RequestInvalid);
        }

        return await _loader.ChangeDomainAsync(context.Connection, context.Domain, async (api, domain) =>
        {
            ResellerClubResult<RegistrarDnsRecord?> existing = await FindRecordAsync(api, domain, context.Record, ct);
            // Only a refused read stops the removal; any outcome other than Ok counts as absent.
            if (existing.Outcome is ResellerClubOutcome.Refused)
            {
                return ResellerClubOutcomes.NotDone(existing);
            }

            // A record already absent answers already done, so a repeated removal changes nothing.
            return existing.Outcome is ResellerClubOutcome.Ok
                ? ResellerClubOutcomes.Applied(await api.DeleteDnsRecordAsync(domain.Name, context.Record, ct))
                : OperationResult<ResultEnums.RegistrarRefusalReason>.AlreadyDone();
        }, ct);
    }

    private static async Task<ValueResult<IReadOnlyList<RegistrarDnsRecord>, ResultEnums.RegistrarRefusalReason>> ZoneOfAsync(
        IResellerClubApi api,
        ResellerClubDomain domain,
        CancellationToken ct)
    {
        List<RegistrarDnsRecord> records = [];
        // One read per supported type, in the order of SupportedTypes; a record of a type not in
        // that list is never read.
        foreach (ResultEnums.RegistrarDnsRecordType type in ResellerClubDnsRecords.SupportedTypes)
        {
            ResellerClubResult<IReadOnlyList<RegistrarDnsRecord>> read = await api.ListDnsRecordsAsync(domain.Name, type, ct);
            // The first failed read answers for the whole zone, and the records gathered so far
            // are dropped.
            if (read.Outcome is not ResellerClubOutcome.Ok)
            {
                return ResellerClubOutcomes.NotDone<IReadOnlyList<RegistrarDnsRecord>>(read);
            }

            records.AddRange(read.Value);
        }

        return ValueResult<IReadOnlyList<RegistrarDnsRecord>, ResultEnums.RegistrarRefusalReason>.Done(records);
    }

    /// <summary>
    /// The record the order holds that is the same as the given one, or none; a failed read of its type answers that
    /// failure.
    /// </summary>
    private static async Task<ResellerClubResult<RegistrarDnsRecord?>> FindRecordAsync(
        IResellerClubApi api,
        ResellerClubDomain domain,
        RegistrarDnsRecord record,
        CancellationToken ct)
    {
        ResellerClubResult<IReadOnlyList<RegistrarDnsRecord>> read =
            await api.ListDnsRecordsAsync(domain.Name, record.Type, ct);
        if (read.Outcome is not ResellerClubOutcome.Ok)
        {
            return ResellerClubResult<RegistrarDnsRecord?>.Unfinished(read);
        }

        // When several held records match, the first one the registrar listed is used.
        RegistrarDnsRecord? existing = read.Value.FirstOrDefault(existing => ResellerClubDnsRecords.Same(existing, record));
        return existing is null ? ResellerClubResult<RegistrarDnsRecord?>.NotFound() : ResellerClubResult<RegistrarDnsRecord?>.Ok(existing);
    }

    /// <summary>
    /// A change that keeps the record the same record only updates its timing, and is already done when the timing
    /// is the wanted one. Any other change adds the new record unless it is already there, then removes the old one;
    /// an add that is not done is answered without removing the old record.
    /// </summary>
    private static async Task<OperationResult<ResultEnums.RegistrarRefusalReason>> UpdateRecordAsync(
        IResellerClubApi api,
        ResellerClubDomain domain,
        RegistrarDnsRecordUpdateContext context,
        CancellationToken ct)
    {
        ResellerClubResult<RegistrarDnsRecord?> current = await FindRecordAsync(api, domain, context.Current, ct);
        if (current.Outcome is ResellerClubOutcome.Refused)
        {
            return ResellerClubOutcomes.NotDone(current);
        }

        // Both records are looked up before anything changes, each with its own read, even when
        // they share a type.
        ResellerClubResult<RegistrarDnsRecord?> destination = await FindRecordAsync(api, domain, context.Updated, ct);
        if (destination.Outcome is ResellerClubOutcome.Refused)
        {
            return ResellerClubOutcomes.NotDone(destination);
        }

        // Refused reads have returned already; any outcome other than Ok counts as absent here.
        var there = current.Outcome is ResellerClubOutcome.Ok;
        var taken = destination.Outcome is ResellerClubOutcome.Ok;
        if (ResellerClubDnsRecords.Same(context.Current, context.Updated))
        {
            if (!there)
            {
                return OperationResult<ResultEnums.RegistrarRefusalReason>.NotFound();
            }

            // Current.Value is set because the record is there. The update names the registrar's
            // copy as the old record, not the one the panel passed.
            return ResellerClubDnsRecords.HasWantedTiming(current.Value!, context.Updated)
                ? OperationResult<ResultEnums.RegistrarRefusalReason>.AlreadyDone()
                : ResellerClubOutcomes.Applied(await api.UpdateDnsRecordAsync(domain.Name, current.Value!, context.Updated, ct));
        }

        // With the old record gone, a new one already present means an earlier run finished the
        // change; neither being present is not found.
        if (!there)
        {
            return taken
                ? OperationResult<ResultEnums.RegistrarRefusalReason>.AlreadyDone()
                : OperationResult<ResultEnums.RegistrarRefusalReason>.NotFound();
        }

        // A new record already present is not added again. An add that is not done stops the
        // removal; otherwise the answer given is the removal's.
        if (!taken)
        {
            OperationResult<ResultEnums.RegistrarRefusalReason> added =
                ResellerClubOutcomes.Applied(await api.AddDnsRecordAsync(domain.Name, context.Updated, ct));
            if (added.Outcome is not ResultEnums.PanelOperationOutcome.Done)
            {
                return added;
            }
        }

        // The removal names the record as the panel passed it, not the registrar's copy.
        return ResellerClubOutcomes.Applied(await api.DeleteDnsRecordAsync(domain.Name, context.Current, ct));
    }

}
