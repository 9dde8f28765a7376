using System.Globalization;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;
using Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure;

/// <summary>
/// Moves the registrar's record vocabulary onto ResellerClub's: the type names, the per-type URL word, and the
/// field sets for add and modify. Priority is sent for MX records only. These mappers exist so the adapter speaks
/// one language and the gateway speaks the other.
/// </summary>
internal static class ResellerClubDnsMapper
{
    /// <summary>Spells a record type the way ResellerClub names it.</summary>
    public static string TypeName(RegistrarDnsRecordType type)
    {
        // An unsupported type throws here instead of producing a type name.
        return type switch
        {
            RegistrarDnsRecordType.A     => "A",
            RegistrarDnsRecordType.Aaaa  => "AAAA",
            RegistrarDnsRecordType.Cname => "CNAME",
            RegistrarDnsRecordType.Mx    => "MX",
            RegistrarDnsRecordType.Txt   => "TXT",
            RegistrarDnsRecordType.Ns    => "NS",
            RegistrarDnsRecordType.Srv   => "SRV",
            RegistrarDnsRecordType.Caa   => "CAA",
            _                            => throw new ArgumentOutOfRangeException(nameof(type), type, "The record type is not supported.")
        };
    }

    /// <summary>The per-type path word, used where the path names the type.</summary>
    public static string PathWord(RegistrarDnsRecordType type)
    {
        // This must cover the same types as TypeName. A and AAAA map to ipv4 and ipv6 rather than
        // to their type names.
        return type switch
        {
            RegistrarDnsRecordType.A     => "ipv4",
            RegistrarDnsRecordType.Aaaa  => "ipv6",
            RegistrarDnsRecordType.Cname => "cname",
            RegistrarDnsRecordType.Mx    => "mx",
            RegistrarDnsRecordType.Txt   => "txt",
            RegistrarDnsRecordType.Ns    => "ns",
            RegistrarDnsRecordType.Srv   => "srv",
            RegistrarDnsRecordType.Caa   => "caa",
            _                            => throw new ArgumentOutOfRangeException(nameof(type), type, "The record type is not supported.")
        };
    }

    /// <summary>The fields that create a record: domain, host and value.</summary>
    public static List<KeyValuePair<string, string>> ToFields(string domainName, RegistrarDnsRecord record)
    {
        return
        [
            ResellerClubCall.Field("domain-name", domainName),
            ResellerClubCall.Field("host", ResellerClubDnsRecords.HostOf(record.Host)),
            // A new record gets no TTL or priority here. A caller that wants them appends them
            // through AppendTiming.
            ResellerClubCall.Field("value", record.Value.Trim()),
        ];
    }

    /// <summary>
    /// The fields that change a record: the held record's host and value, the wanted value, and the wanted
    /// record's timing.
    /// </summary>
    public static List<KeyValuePair<string, string>> ToUpdateFields(string domainName, RegistrarDnsRecord held, RegistrarDnsRecord wanted)
    {
        List<KeyValuePair<string, string>> fields =
        [
            ResellerClubCall.Field("domain-name", domainName),
            // The held record's host and current value identify the record to change. The wanted
            // record supplies only the new value and its timing, so a host change cannot be
            // expressed here.
            ResellerClubCall.Field("host", ResellerClubDnsRecords.HostOf(held.Host)),
            ResellerClubCall.Field("current-value", held.Value.Trim()),
            ResellerClubCall.Field("new-value", wanted.Value.Trim()),
        ];
        AppendTiming(fields, wanted);

        return fields;
    }

    /// <summary>Adds TTL and, for MX, priority where the value is set.</summary>
    public static void AppendTiming(List<KeyValuePair<string, string>> fields, RegistrarDnsRecord record)
    {
        // A TTL of zero or less is omitted rather than sent as a number.
        if (record.Ttl > 0)
        {
            fields.Add(ResellerClubCall.Field("ttl", record.Ttl.ToString(CultureInfo.InvariantCulture)));
        }

        // Priority is sent only for MX records and only when set. A priority on any other type is
        // dropped.
        if (record.Type == RegistrarDnsRecordType.Mx && record.Priority is int priority)
        {
            fields.Add(ResellerClubCall.Field("priority", priority.ToString(CultureInfo.InvariantCulture)));
        }
    }

    /// <summary>
    /// Reads one row of the record list, under the type the caller requested. A row with no value cannot be
    /// adopted, so it is a hard failure rather than a blank record.
    /// </summary>
    public static RegistrarDnsRecord FromRow(RegistrarDnsRecordType type, ResellerClubJsonObject row)
    {
        string? host = row.Text("host");
        string? value = row.Text("value");
        // A blank host is accepted and only a missing one is refused. A blank value is refused.
        if (string.IsNullOrWhiteSpace(value) || host is null)
        {
            throw ResellerClubApiException.Unusable("dns/manage/search-records.json", Domain.Enums.ResellerClubApiFault.InvalidRecordRow);
        }

        int ttl = 0;
        long? seconds = row.Number("timetolive");
        // A missing TTL, or one above int.MaxValue, leaves ttl at 0 rather than failing the row.
        if (seconds is { } secondsValue && secondsValue <= int.MaxValue)
        {
            ttl = (int)secondsValue;
        }

        int? priority = null;
        // NumberStyles.None accepts digits only, so signs, spaces or decimals leave priority
        // unset. The parse runs for every type, but its result is used only for MX.
        bool hasPriority = int.TryParse(row.Text("priority"), NumberStyles.None, CultureInfo.InvariantCulture, out int parsed);
        if (type == RegistrarDnsRecordType.Mx && hasPriority)
        {
            priority = parsed;
        }

        return new RegistrarDnsRecord(null, type, ResellerClubDnsRecords.HostOf(host), value.Trim(), ttl, priority);
    }
}
