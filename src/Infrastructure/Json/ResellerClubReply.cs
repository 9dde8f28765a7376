namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Json;

// One JSON reply from ResellerClub.net: what it holds and whether it reports a refusal.
internal sealed class ResellerClubReply(ResellerClubJsonObject root, string? errorText, bool isError)
{
    // The part of the reply holding what the call produced, or empty when it produced nothing.
    public ResellerClubJsonObject Root { get; } = root;

    // The text of the refusal when the reply reports one, or null when it reports no refusal.
    public string? ErrorText { get; } = errorText;

    // True when the reply reports a refusal rather than the data asked for.
    public bool IsError { get; } = isError;
}
