using Renrelia.Hostpanel.Plugins.ResellerClub.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;
using Hostpanel.Sdk.Plugins.Registrar;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Application;

/// <summary>
/// A transfer's contacts: four roles, one to four ResellerClub contacts, and the call needs
/// an id for each. The registrant always goes in — the panel carries no override for its role.
/// A role that carries none takes the registrant; of identical contacts only one goes up, the
/// same ids serving every role they name.
/// </summary>
internal static class ResellerClubContactEnsurer
{
    /// <summary>Ensures every contact the four roles carry in the account and gathers their ids.</summary>
    /// <returns>The ids, or the failing answer of reading a contact.</returns>
    public static async Task<ResellerClubResult<ResellerClubContactIds>> EnsureAsync(
        IResellerClubApi api,
        string customerId,
        RegistrarContact registrant,
        RegistrarRoleContacts roles,
        CancellationToken ct)
    {
        // This holds only the contacts ensured in this call. Sameness is not remembered from one
        // transfer to the next.
        var stored = new List<(RegistrarContact Contact, string ContactId)>();
        var ids = new List<string>();
        // The order is fixed as registrant, admin, technical, billing, matching the positions the
        // ids are read from at the end.
        foreach (var contact in new[]
        {
            registrant,
            roles.AdminOr(registrant),
            roles.TechnicalOr(registrant),
            roles.BillingOr(registrant),
        })
        {
            var id = await EnsureOneAsync(api, customerId, contact, stored, ct);
            if (id.Outcome != ResellerClubOutcome.Ok)
            {
                // The first failing role stops the rest, and contacts already ensured are not
                // undone here.
                return ResellerClubResult<ResellerClubContactIds>.Unfinished(id);
            }

            ids.Add(id.Value);
        }

        // Each pass either returns or adds one id, so exactly four are present here.
        return ResellerClubResult<ResellerClubContactIds>.Ok(new ResellerClubContactIds(ids[0], ids[1], ids[2], ids[3]));
    }

    // The same contact reuses the id it was stored under; one not yet stored is ensured in the account
    private static async Task<ResellerClubResult<string>> EnsureOneAsync(
        IResellerClubApi api,
        string customerId,
        RegistrarContact contact,
        List<(RegistrarContact Contact, string ContactId)> stored,
        CancellationToken ct)
    {
        foreach (var (known, knownId) in stored)
        {
            // A role with no contact of its own falls back to the registrant and matches the first
            // entry. With no role contacts at all, one upload yields the same id four times.
            if (ResellerClubContacts.AreSame(known, contact))
            {
                return ResellerClubResult<string>.Ok(knownId);
            }
        }

        var read = await api.EnsureContactAsync(customerId, contact, ct);
        if (read.Outcome == ResellerClubOutcome.Ok)
        {
            // Only an Ok answer is remembered. A failure goes back as it is.
            stored.Add((contact, read.Value));
        }

        return read;
    }
}
