using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain;

/// <summary>
/// One domain as ResellerClub holds it - the order, its name, its status, and the marks the
/// domain list reports about it.
/// </summary>
/// <remarks>
/// This is the plugin's own view of an order. Each mark is nullable - a value the provider
/// leaves out means "unknown", which nobody wants reported as an off switch.
/// </remarks>
public sealed record ResellerClubDomain(
    string OrderId,
    string Name,
    ResellerClubDomainStatus Status,
    DateTimeOffset? ExpiresAt,
    bool? AutoRenew,
    bool? WhoisPrivacy,
    bool? RegistrarLock,
    IReadOnlyList<string> Nameservers,
    string? CustomerId,
    RegistrarEppCode? EppCode,
    RegistrarContact? Registrant);
