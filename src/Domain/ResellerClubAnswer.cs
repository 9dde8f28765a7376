namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain;

using Enums;
using global::Hostpanel.Sdk.Plugins.Enums;

// What one request said about the registrar domain.
public abstract class ResellerClubAnswer(ResellerClubOutcome outcome, RegistrarRefusalReason? refusal)
{
    public const string NoFailure = "An answer that succeeded is not a failure.";

    // What the registrar's answer came to.
    public ResellerClubOutcome Outcome { get; } = outcome;

    // Why the registrar refused, when it refused.
    public RegistrarRefusalReason? Refusal { get; } = refusal;
}
