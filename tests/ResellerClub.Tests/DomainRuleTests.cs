/*
 * Pins the input rules of the plug-in's domain model. It covers how domain names and phone numbers
 * are parsed, when a contact is complete or unchanged, and how DNS records are checked, compared
 * and turned into wire fields. It also covers when a connection yields an endpoint. Every test
 * calls one static helper directly with hand-built values, and no HTTP is involved. Contact cases
 * start from the shared Holder and change one field with a `with` expression. DNS cases build
 * records through the Record helper at the bottom.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;
using Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure;
using Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Configuration;

namespace ResellerClub.Tests;

public class DomainRuleTests
{
    /// <summary>
    /// Holder passes IsComplete on its own, as the first contact assertion shows, so each failing
    /// contact case below differs from it in a single field.
    /// </summary>
    private static readonly RegistrarContact Holder = Panel.Holder;

    [Fact]
    public void DomainNameIsLowerCasedWithoutItsRootDotAndSplitAtTheFirstLabel()
    {
        // The input is trimmed, its trailing root dot dropped and the whole lower-cased, then
        // split at the first dot only. A multi-label suffix such as co.uk therefore stays whole
        // inside Tld, and FullName joins the two parts back with a dot.
        ResellerClubDomainName name = ResellerClubDomainName.TryParse(" Shop.Example.CO.UK. ")!;

        Assert.Equal("shop", name.Label);
        Assert.Equal("example.co.uk", name.Tld);
        Assert.Equal("shop.example.co.uk", name.FullName);
    }

    /// <summary>
    /// Each case breaks one rule: null or blank text, a single label with no dot, a hyphen at a
    /// label's start or end, an empty label between two dots, an underscore, and a non-ASCII
    /// letter. TryParse answers null for all of them rather than throwing.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("   ")]
    [InlineData("com")]
    [InlineData("-shop.com")]
    [InlineData("shop-.com")]
    [InlineData("shop..com")]
    [InlineData("shop_1.com")]
    [InlineData("exämple.com")]
    public void DomainNameRefusesWhatIsNotAName(string? text)
    {
        Assert.Null(ResellerClubDomainName.TryParse(text));
    }

    [Fact]
    public void DomainNameHoldsLabelsToSixtyThreeAndTheNameTo253Characters()
    {
        // A 63-character label is accepted and a 64-character one refused.
        string label63 = new('a', 63);
        Assert.True(ResellerClubDomainName.IsValid(label63 + ".com"));
        Assert.False(ResellerClubDomainName.IsValid(label63 + "a.com"));

        // Three 63-character labels, one of 61 and three dots give 63*3 + 61 + 3 = 253 characters,
        // the longest accepted name. Adding one more character fails even though that last label
        // is then only 62 long, so the whole-name length is checked apart from the label length.
        string name253 = string.Join('.', label63, label63, label63, new string('b', 61));
        Assert.True(ResellerClubDomainName.IsValid(name253));
        Assert.False(ResellerClubDomainName.IsValid(name253 + "b"));
    }

    [Fact]
    public void PhoneReadsTheRegistrarNotation()
    {
        // The accepted form is a plus, the country code, one dot and the subscriber digits.
        // Surrounding spaces are trimmed, and Format rebuilds exactly that text.
        ResellerClubPhone phone = ResellerClubPhone.TryParse(" +44.2071234567 ")!;

        Assert.Equal("44", phone.CountryCode);
        Assert.Equal("2071234567", phone.Number);
        Assert.Equal("+44.2071234567", phone.Format());
        // ToString leaves the subscriber digits out, unlike Format.
        Assert.DoesNotContain("2071234567", phone.ToString());
    }

    /// <summary>
    /// Refused in turn: no plus, a space in place of the dot, a second dot, a four-digit country
    /// code, a three-digit number, a sixteen-digit number, hyphens, and empty text. The accepted
    /// number length lies somewhere strictly between 3 and 16 digits.
    /// </summary>
    [Theory]
    [InlineData("44.2071234567")]
    [InlineData("+44 2071234567")]
    [InlineData("+44.207.1234567")]
    [InlineData("+1234.2071234567")]
    [InlineData("+44.123")]
    [InlineData("+44.1234567890123456")]
    [InlineData("+44.207-123-4567")]
    [InlineData("")]
    public void PhoneRefusesOtherForms(string text)
    {
        Assert.Null(ResellerClubPhone.TryParse(text));
    }

    [Fact]
    public void ContactIsCompleteOnlyWithEveryRoleContactComplete()
    {
        // An empty RegistrarRoleContacts counts as complete. A role contact is held to the same
        // rules as the holder: a role with another valid email passes, and a role whose phone
        // lacks the +cc.number form fails the whole check.
        Assert.True(ResellerClubContacts.IsComplete(Holder, new RegistrarRoleContacts()));
        Assert.True(ResellerClubContacts.IsComplete(Holder, new RegistrarRoleContacts(Technical: Holder with { Email = "tech@example.org" })));
        Assert.False(ResellerClubContacts.IsComplete(Holder, new RegistrarRoleContacts(Billing: Holder with { Phone = "020 7123 4567" })));
        // Holder failures: an email with no @, a three-letter country code, and a city that is
        // only a space.
        Assert.False(ResellerClubContacts.IsComplete(Holder with { Email = "ada.example.org" }));
        Assert.False(ResellerClubContacts.IsComplete(Holder with { Country = "GBR" }));
        Assert.False(ResellerClubContacts.IsComplete(Holder with { City = " " }));
    }

    [Fact]
    public void ContactsAreTheSameDespiteCaseSpacingAndTheWordForNoCompany()
    {
        // readBack differs from Holder only in letter case, surrounding spaces, an empty second
        // address line, a lower-case country and the words "not applicable" as company. AreSame
        // must treat all of these as equal so that a contact read back from the registrar is not
        // seen as changed.
        RegistrarContact readBack = Holder with
        {
            FirstName = "ADA ",
            Organization = "not applicable",
            Email = "Ada@Example.org",
            Phone = " +44.2071234567",
            Address2 = "",
            Country = "gb",
        };

        Assert.True(ResellerClubContacts.AreSame(Holder, readBack));
        // A real company name or a different postal code still counts as a difference.
        Assert.False(ResellerClubContacts.AreSame(Holder, readBack with { Organization = "Analytical Engines" }));
        Assert.False(ResellerClubContacts.AreSame(Holder, readBack with { PostalCode = "SW1A 2AA" }));
    }

    /// <summary>
    /// Null, blank and any casing of "not applicable" all go out as "Not Applicable" and read back
    /// as null. A real company is trimmed on the way out and on the way in.
    /// </summary>
    [Theory]
    [InlineData(null, null, "Not Applicable")]
    [InlineData("  ", null, "Not Applicable")]
    [InlineData("NOT APPLICABLE", null, "Not Applicable")]
    [InlineData(" Analytical Engines ", "Analytical Engines", "Analytical Engines")]
    public void CompanyGoesOutAsTheWireWordForNoneAndComesBackAsNone(string? company, string? organization, string wire)
    {
        Assert.Equal(organization, ResellerClubContacts.OrganizationOf(company));
        Assert.Equal(wire, ResellerClubContacts.WireCompany(Holder with { Organization = company }));
    }

    /// <summary>
    /// SplitName trims, takes the text before the first space as first name and the trimmed
    /// remainder as last name, so the double space disappears. A single word gives an empty last
    /// name rather than null.
    /// </summary>
    [Theory]
    [InlineData("Ada", "Ada", "")]
    [InlineData(" Ada  King Lovelace ", "Ada", "King Lovelace")]
    public void FullNameSplitsAtTheFirstSpace(string fullName, string first, string last)
    {
        Assert.Equal((first, last), ResellerClubContacts.SplitName(fullName));
    }

    [Fact]
    public void DnsRecordIsWellFormedOnlyAsTheApiCanCarryIt()
    {
        // An MX record is refused with no priority or with -1, and an NS record is refused
        // outright. Any record is refused with a blank host, an empty value or a negative TTL. The
        // zero TTL that Record defaults to is accepted.
        Assert.True(ResellerClubDnsRecords.IsWellFormed(Record(RegistrarDnsRecordType.Mx, "@", "mail.example.com", priority: 10)));
        Assert.False(ResellerClubDnsRecords.IsWellFormed(Record(RegistrarDnsRecordType.Mx, "@", "mail.example.com")));
        Assert.False(ResellerClubDnsRecords.IsWellFormed(Record(RegistrarDnsRecordType.Mx, "@", "mail.example.com", priority: -1)));
        Assert.False(ResellerClubDnsRecords.IsWellFormed(Record(RegistrarDnsRecordType.Ns, "@", "ns1.example.com")));
        Assert.False(ResellerClubDnsRecords.IsWellFormed(Record(RegistrarDnsRecordType.A, " ", "192.0.2.1")));
        Assert.False(ResellerClubDnsRecords.IsWellFormed(Record(RegistrarDnsRecordType.A, "www", "")));
        Assert.False(ResellerClubDnsRecords.IsWellFormed(Record(RegistrarDnsRecordType.A, "www", "192.0.2.1", ttl: -1)));
    }

    [Fact]
    public void DnsRecordsAreTheSameByTypeHostAndValueWithTxtComparedExactly()
    {
        // The host "" and "@" both mean the apex, CNAME values compare without case or trailing
        // dot, and TTL plays no part. TXT values compare exactly, and a different type or host
        // always makes records differ.
        Assert.True(ResellerClubDnsRecords.Same(
            Record(RegistrarDnsRecordType.Cname, "", "Shop.Example.com.", ttl: 300),
            Record(RegistrarDnsRecordType.Cname, "@", "shop.example.com", ttl: 600)));
        Assert.False(ResellerClubDnsRecords.Same(
            Record(RegistrarDnsRecordType.Txt, "@", "v=spf1 -all"),
            Record(RegistrarDnsRecordType.Txt, "@", "V=SPF1 -all")));
        Assert.False(ResellerClubDnsRecords.Same(
            Record(RegistrarDnsRecordType.A, "www", "192.0.2.1"),
            Record(RegistrarDnsRecordType.Aaaa, "www", "192.0.2.1")));
        Assert.False(ResellerClubDnsRecords.Same(
            Record(RegistrarDnsRecordType.A, "www", "192.0.2.1"),
            Record(RegistrarDnsRecordType.A, "web", "192.0.2.1")));
    }

    [Fact]
    public void HeldRecordHasTheWantedTimingWhenTtlAndMxPriorityAgree()
    {
        RegistrarDnsRecord held = Record(RegistrarDnsRecordType.Mx, "@", "mail.example.com", ttl: 300, priority: 10);

        // HasWantedTiming compares the held record with the wanted one. A wanted TTL of 0 or a
        // null priority means "no change" and matches, while any other differing TTL or priority
        // does not.
        Assert.True(ResellerClubDnsRecords.HasWantedTiming(held, held with { Ttl = 0 }));
        Assert.True(ResellerClubDnsRecords.HasWantedTiming(held, held with { Priority = null }));
        Assert.False(ResellerClubDnsRecords.HasWantedTiming(held, held with { Ttl = 600 }));
        Assert.False(ResellerClubDnsRecords.HasWantedTiming(held, held with { Priority = 20 }));
    }

    [Fact]
    public void EverySupportedRecordTypeHasItsOwnTypeNameAndPathWord()
    {
        IReadOnlyList<RegistrarDnsRecordType> types = ResellerClubDnsRecords.SupportedTypes;

        // Counting distinct results against the list size proves that no two supported types share
        // a type name or a path word.
        Assert.Equal(types.Count, types.Select(ResellerClubDnsMapper.TypeName).Distinct().Count());
        Assert.Equal(types.Count, types.Select(ResellerClubDnsMapper.PathWord).Distinct().Count());
        Assert.Equal("SRV", ResellerClubDnsMapper.TypeName(RegistrarDnsRecordType.Srv));
        Assert.Equal("ipv6", ResellerClubDnsMapper.PathWord(RegistrarDnsRecordType.Aaaa));
    }

    [Fact]
    public void TimingFieldsCarryAPositiveTtlAndOnlyAnMxPriority()
    {
        List<KeyValuePair<string, string>> mx = [];
        // Only a positive TTL is sent, and a priority only for MX. The SRV record with TTL 0 and
        // priority 5 adds nothing, while the MX record adds ttl and then priority in that order.
        ResellerClubDnsMapper.AppendTiming(mx, Record(RegistrarDnsRecordType.Mx, "@", "mail.example.com", ttl: 3600, priority: 5));
        List<KeyValuePair<string, string>> srv = [];
        ResellerClubDnsMapper.AppendTiming(srv, Record(RegistrarDnsRecordType.Srv, "_sip._tcp", "10 5060 sip.example.com", priority: 5));

        Assert.Equal([new("ttl", "3600"), new("priority", "5")], mx);
        Assert.Empty(srv);
    }

    /// <summary>
    /// Blank account or key gives no endpoint. With no URL, testMode picks the test or live base,
    /// and a blank URL counts as none. A URL without its trailing slash gains one, and a given URL
    /// wins over testMode. Another host, plain http or a non-default port gives no endpoint.
    /// </summary>
    [Theory]
    [InlineData("", "key", null, true, null)]
    [InlineData("reseller", " ", null, true, null)]
    [InlineData("reseller", "key", null, true, "https://test.httpapi.com/api/")]
    [InlineData("reseller", "key", "  ", false, "https://httpapi.com/api/")]
    [InlineData("reseller", "key", "https://httpapi.com/api", true, "https://httpapi.com/api/")]
    [InlineData("reseller", "key", "https://registrar.example/api/", false, null)]
    [InlineData("reseller", "key", "http://httpapi.com/api/", false, null)]
    [InlineData("reseller", "key", "https://httpapi.com:8443/api/", false, null)]
    public void EndpointIsMadeOnlyWithCredentialsAndTheRegistrarsOwnAddress(string account, string key, string? url, bool testMode, string? expected)
    {
        ResellerClubEndpoint? endpoint = ResellerClubEndpoint.TryCreate(new RegistrarConnection(account, key, url, testMode));

        Assert.Equal(expected, endpoint?.BaseAddress.AbsoluteUri);
    }

    /// <summary>
    /// Each record has no id, a zero TTL and no priority unless a case names them.
    /// </summary>
    private static RegistrarDnsRecord Record(RegistrarDnsRecordType type, string host, string value, int ttl = 0, int? priority = null)
        => new(null, type, host, value, ttl, priority);
}
