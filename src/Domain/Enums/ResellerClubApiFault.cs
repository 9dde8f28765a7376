namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;

/// <summary>
/// Why a ResellerClub reply could not be trusted.
/// </summary>
public enum ResellerClubApiFault
{
    /// <summary>The registry answered with a status outside the range it documents.</summary>
    UnexpectedStatus = 1,

    /// <summary>A reply that should have been JSON did not parse as JSON.</summary>
    NotJson = 2,

    /// <summary>An error body whose wording does not identify a known condition.</summary>
    UnrecognisedError = 3,

    /// <summary>
    /// Numbering starts at 1, so an unset value (0) names no fault and cannot be taken for a real
    /// one. The values are explicit, so reordering members leaves each fault's number unchanged.
    /// </summary>
    MissingCount = 4,

    EmptyPage = 5,

    SearchTooLong = 6,

    MissingId = 7,

    UnknownAvailability = 8,

    MissingNameservers = 9,

    WrongOrder = 10,

    MissingDomainName = 11,

    UnknownOrderStatus = 12,

    InvalidExpiry = 13,

    InvalidRecordRow = 14,

    MissingCurrency = 15,

    InvalidPrice = 16,

    DuplicateTld = 17,

    RateLimited = 18,

    ServerError = 19,

    TooLarge = 20,

    Timeout = 21,

    Transport = 22,

    ForeignHost = 23,

    StateNotReported = 24,

    RenewalNotVisible = 25,

    MissingTldList = 26,

    EmptyPriceList = 27,
}
