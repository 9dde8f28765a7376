namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;

/// <summary>
/// The state of a domain order, as ResellerClub's <c>currentstatus</c> names it.
/// </summary>
public enum ResellerClubDomainStatus
{
    /// <summary>The order is in service.</summary>
    Active,

    /// <summary>The order is not yet in service ("InActive"), such as a transfer that waits.</summary>
    Pending,

    /// <summary>The order is held and cannot be acted on until it is resumed.</summary>
    Suspended,

    /// <summary>The name has expired and may still be restored.</summary>
    PendingDeleteRestorable,

    /// <summary>The order is gone.</summary>
    Deleted,

    /// <summary>The order is gone and kept only as a record.</summary>
    Archived,
}
