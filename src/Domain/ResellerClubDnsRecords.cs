using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain;

/// <summary>
/// The DNS record set ResellerClub's HTTP API offers, and how its entries are compared.
/// </summary>
/// <remarks>
/// The apex host is spelled <c>@</c>, and values may carry a trailing dot; every comparison
/// below normalises away that difference so the service can compare held records with wanted ones.
/// </remarks>
public static class ResellerClubDnsRecords
{
    /// <summary>The API's apex marker — the host a zone's own name holds records under.</summary>
    public const string ApexHost = "@";

    private const char RootLabel = '.';

    /// <summary>The record types ResellerClub can publish.</summary>
    public static readonly IReadOnlyList<RegistrarDnsRecordType> SupportedTypes = new[]
    {
        RegistrarDnsRecordType.A,
        RegistrarDnsRecordType.Aaaa,
        RegistrarDnsRecordType.Cname,
        RegistrarDnsRecordType.Mx,
        RegistrarDnsRecordType.Txt,
        RegistrarDnsRecordType.Srv,
        RegistrarDnsRecordType.Caa
    };

    /// <summary>True when <paramref name="record"/> is something the API can carry.</summary>
    /// <remarks>
    /// The type must be supported, host and value must be present and the TTL must not be
    /// negative; an MX record also needs a non-negative priority.
    /// </remarks>
    public static bool IsWellFormed(RegistrarDnsRecord record)
    {
        if (!SupportedTypes.Contains(record.Type) ||
            string.IsNullOrWhiteSpace(record.Host) ||
            string.IsNullOrWhiteSpace(record.Value) ||
            record.Ttl < 0)
        {
            return false;
        }

        // An MX record with a null priority is refused, as is a negative one; other types ignore
        // priority.
        return record.Type != RegistrarDnsRecordType.Mx || record.Priority is { } priority && priority >= 0;
    }

    /// <summary>The host a record is keyed by — lower-cased, with an empty host spelled <c>@</c>.</summary>
    public static string HostOf(string? host)
    {
        // Null, empty and whitespace-only hosts all fall through to the apex marker.
        var normalised = (host ?? string.Empty).Trim().ToLowerInvariant();

        return normalised.Length > 0 ? normalised : ApexHost;
    }

    /// <summary>True when two records name the same fact, value case and a trailing dot aside.</summary>
    public static bool Same(RegistrarDnsRecord first, RegistrarDnsRecord second)
    {
        // Hosts go through HostOf, so a null, blank or "@" host all name the apex, and host case
        // never matters.
        if (first.Type != second.Type || HostOf(first.Host) != HostOf(second.Host))
        {
            return false;
        }

        if (first.Type == RegistrarDnsRecordType.Txt)
        {
            // TXT values are compared exactly, case included, and a trailing dot stays
            // significant; only surrounding whitespace is ignored.
            return string.Equals(first.Value.Trim(), second.Value.Trim(), StringComparison.Ordinal);
        }

        // Other values are compared ignoring case and one or more trailing dots, so
        // "Mail.example.com." matches "mail.example.com".
        return string.Equals(
            first.Value.Trim().TrimEnd(RootLabel),
            second.Value.Trim().TrimEnd(RootLabel),
            StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when a held record already expresses what TTL and MX priority would publish.</summary>
    /// <remarks>
    /// A wanted TTL of 0 counts as settled, and an MX priority is only compared when one is wanted.
    /// </remarks>
    public static bool HasWantedTiming(RegistrarDnsRecord held, RegistrarDnsRecord wanted)
    {
        // A wanted TTL of 0 asks for no particular TTL, so any held TTL satisfies it.
        var settled = wanted.Ttl == 0 || held.Ttl == wanted.Ttl;
        // A held priority is ignored unless the wanted record is an MX record with a priority set.
        var priorityMatches = wanted.Type != RegistrarDnsRecordType.Mx ||
                              wanted.Priority is not { } priority ||
                              held.Priority == priority;

        return settled && priorityMatches;
    }
}
