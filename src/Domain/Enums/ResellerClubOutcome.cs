namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;

/// <summary>
/// What one ResellerClub request came to: the data asked for, nothing that matched, or a refusal.
/// </summary>
public enum ResellerClubOutcome
{
    /// <summary>The request was answered with what it asked for.</summary>
    Ok,

    /// <summary>Nothing matched what the request was about.</summary>
    NotFound,

    /// <summary>ResellerClub turned the request down.</summary>
    Refused,
}
