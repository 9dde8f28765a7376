using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain;

/// <summary>
/// A provider answer that carries no payload of its own — an accepted change, or a refused one.
/// </summary>
/// <remarks>
/// The constructor is private, so the factories below are the only way to mint one.
/// </remarks>
public sealed class ResellerClubResult : ResellerClubAnswer
{
    /// <summary>
    /// Through the two factories, a refusal reason is present only on a Refused outcome and null on
    /// Ok.
    /// </summary>
    private ResellerClubResult(ResellerClubOutcome outcome, RegistrarRefusalReason? refusal)
        : base(outcome, refusal)
    {
    }

    /// <summary>The provider accepted the change without anything to read back.</summary>
    public static ResellerClubResult Accept() => new(ResellerClubOutcome.Ok, null);

    /// <summary>The provider declined the change, for the reason the caller names.</summary>
    public static ResellerClubResult Refuse(RegistrarRefusalReason reason) =>
        new(ResellerClubOutcome.Refused, reason);
}
