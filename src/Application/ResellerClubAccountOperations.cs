using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Application;

/// <summary>
/// The account-level backend operations: the TLD pricing catalogue, and the peer connection test.
/// Account level rather than name level, so they carry no name's exceptions.
/// </summary>
internal sealed class ResellerClubAccountOperations
{
    private readonly ResellerClubDomainLoader _loader;
    private readonly ILogger _logger;

    public ResellerClubAccountOperations(ResellerClubDomainLoader loader, ILogger logger)
    {
        _loader = loader;
        _logger = logger;
    }

    /// <summary>The TLD pricing catalogue the connection carries.</summary>
    /// <returns>The TLDs and their pricing, or no configured reseller behind the connection.</returns>
    public async Task<ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>>
        GetTldPricingAsync(RegistrarPricingContext context, CancellationToken ct)
    {
        var api = _loader.ApiFor(context.Connection);
        if (api is null)
        {
            return ResellerClubOutcomes.NotConfigured<IReadOnlyList<RegistrarTldPricing>>();
        }

        var answer = await api.GetTldPricingAsync(ct);
        // Not-found and refused answers both go to NotDone whole, so it decides their reason.
        return answer.Outcome == ResellerClubOutcome.Ok
            ? ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>.Done(answer.Value)
            : ResellerClubOutcomes.NotDone<IReadOnlyList<RegistrarTldPricing>>(answer);
    }

    /// <summary>Proves the connection works — a count of the account's domains, every failure folded in.</summary>
    /// <returns>The verdict the panel surfaces.</returns>
    public async Task<PanelConnectionTestResult> TestConnectionAsync(
        RegistrarTestConnectionContext context, CancellationToken ct)
    {
        var api = _loader.ApiFor(context.Connection);
        if (api is null)
        {
            // A connection with no reseller behind it reads as bad credentials and makes no call.
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.InvalidCredentials);
        }

        // The filter lets exceptions through once the token is cancelled, so a cancelled test ends
        // as a cancellation rather than an Unreachable finding.
        try
        {
            var count = await api.CountDomainsAsync(ct);
            // Any answer other than Ok, whether not found or refused, counts as a rejected
            // command. On Ok, the domain count is what Connected reports.
            return count.Outcome == ResellerClubOutcome.Ok
                ? PanelConnectionTestResult.Connected(unsupportedModules: null, count.Value)
                : PanelConnectionTestResult.Failed(PanelConnectionOutcome.CommandRejected);
        }
        catch (Exception exception) when (!ct.IsCancellationRequested)
        {
            // A failure here is a finding the operator acts on, never a crash out of the peer test
            _logger.LogWarning(
                "The ResellerClub connection test failed ({Problem}).", exception.GetType().Name);
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.Unreachable);
        }
    }
}
