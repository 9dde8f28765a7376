namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain;

/// <summary>
/// Everything a registration reaches out to the provider for, gathered before the first request
/// goes out.
/// </summary>
/// <remarks>
/// Carries the domain, its term, its privacy and renewal choices, its nameservers, the customer
/// that will own it and the contacts it is registered under.
/// </remarks>
public sealed record ResellerClubRegistration(
    string DomainName,
    int Years,
    bool WhoisPrivacy,
    bool AutoRenew,
    IReadOnlyList<string> Nameservers,
    string CustomerId,
    ResellerClubContactIds Contacts);
