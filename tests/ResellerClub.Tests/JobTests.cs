/*
 * Runs each registrar job through IRegistrarOperationsPlugin as the host calls it, on the
 * registrar that Panel holds. Each test checks both the answer and the registrar's own order,
 * contact or DNS state. Most tests first seed a held domain with HeldAsync, then address it
 * through On for job contexts and Order for the registrar's record. A repeated job is checked to
 * answer AlreadyDone instead of working twice. The last test sends invalid input and confirms the
 * plug-in refuses it without creating orders.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using ResellerClubApi;

namespace ResellerClub.Tests;

/// <summary>One test a job, through the plug-in as the host calls it, on the registrar stand-in.</summary>
public class JobTests
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own Panel and its
    /// own registrar state.
    /// </summary>
    private readonly Panel _panel = new();

    private IRegistrarOperationsPlugin Plugin => _panel.Plugin;

    private static RegistrarConnection Connection => Panel.Connection;

    [Fact]
    public async Task CheckAvailabilityAnswersWhetherANameIsFree()
    {
        // Only taken.com is held. The mixed-case Free.com is still answered as available.
        await _panel.HeldAsync("taken.com");

        var free = await Plugin.CheckAvailabilityAsync(new(Connection, "Free.com"), default);
        var taken = await Plugin.CheckAvailabilityAsync(new(Connection, "taken.com"), default);

        Assert.Equal((PanelOperationOutcome.Done, true), (free.Outcome, free.Value!.IsAvailable));
        Assert.Equal((PanelOperationOutcome.Done, false), (taken.Outcome, taken.Value!.IsAvailable));
    }

    [Fact]
    public async Task RegisterMakesAnActiveOrderOnTheDefaultNameserversAndARetryIsAlreadyDone()
    {
        // The retry differs in case and asks for zero years, yet it answers AlreadyDone with the
        // first order's id instead of making a second order.
        var registered = await _panel.RegisterAsync("Shop.com", years: 2);
        var again = await _panel.RegisterAsync("shop.com", years: 0);

        Assert.Equal(PanelOperationOutcome.Done, registered.Outcome);
        Assert.False(registered.Value!.IsPending);
        // The expiry must fall in the five minutes before now plus two years, so the term is
        // counted from the moment of registration.
        Assert.InRange(registered.Value.ExpiresAt!.Value, DateTimeOffset.UtcNow.AddYears(2).AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(2));
        HeldOrder order = _panel.Registrar.Orders.Single();
        Assert.Equal((registered.Value.Id, "shop.com", "Active"), (order.Id, order.Name, order.Status));
        // The order gets the parking pair, since the request names no nameservers of its own.
        Assert.Equal(["ns1.parking.example", "ns2.parking.example"], order.Nameservers);
        // Every role id is the same, so one contact serves all roles when no role contacts are
        // given.
        Assert.Single(order.ContactIds.Distinct());
        Assert.Equal(PanelOperationOutcome.AlreadyDone, again.Outcome);
        Assert.Equal(registered.Value.Id, again.Value!.Id);
    }

    [Fact]
    public async Task TransferStartsAPendingOrderWithTheTrimmedCode()
    {
        // The code is sent with spaces around it and stored trimmed. A transfer order starts
        // InActive, which reads as pending, and keeps the requested privacy flag.
        var transfer = await Plugin.TransferAsync(
            new(Connection, "moving.net", "  Auth-123 ", Panel.Holder, new RegistrarRoleContacts(), WhoisPrivacy: true), default);

        Assert.Equal(PanelOperationOutcome.Done, transfer.Outcome);
        Assert.True(transfer.Value!.IsPending);
        HeldOrder order = _panel.Registrar.Orders.Single();
        Assert.Equal(("InActive", "Auth-123", true), (order.Status, order.AuthCode, order.Privacy));
    }

    [Fact]
    public async Task RenewMovesTheExpiryOn()
    {
        // expiry is passed as the expiry the caller expects. The repeated call with that same
        // value finds the order already two years on and answers AlreadyDone instead of renewing
        // again.
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");
        DateTimeOffset expiry = _panel.Order(domain).Expiry!.Value;

        var renewed = await Plugin.RenewAsync(new(Connection, domain, 2, expiry), default);
        var repeated = await Plugin.RenewAsync(new(Connection, domain, 2, expiry), default);

        Assert.Equal(PanelOperationOutcome.Done, renewed.Outcome);
        Assert.Equal(expiry.AddYears(2), renewed.Value!.ExpiresAt);
        Assert.Equal(expiry.AddYears(2), _panel.Order(domain).Expiry);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, repeated.Outcome);
    }

    [Fact]
    public async Task CheckDomainActiveReadsTheRecordedOrderOnly()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");

        // Changing only RegistrarRef to an unknown id gives NotFound, so the job reads the order
        // by its recorded id and not by name.
        var active = await Plugin.CheckDomainActiveAsync(_panel.On(domain), default);
        var other = await Plugin.CheckDomainActiveAsync(_panel.On(domain with { RegistrarRef = "999" }), default);

        Assert.Equal(PanelOperationOutcome.Done, active.Outcome);
        Assert.Equal((domain.RegistrarRef, false), (active.Value!.Id, active.Value.IsPending));
        Assert.Equal(PanelOperationOutcome.NotFound, other.Outcome);
    }

    [Fact]
    public async Task CancelTransferDeletesTheWaitingOrderAndThenIsAlreadyDone()
    {
        // Cancelling leaves the order in place with status Deleted, and a second cancel answers
        // AlreadyDone.
        var transfer = await Plugin.TransferAsync(new(Connection, "moving.net", "Auth-123", Panel.Holder, new RegistrarRoleContacts(), false), default);
        RegistrarDomain domain = new("moving.net", transfer.Value!.Id);

        var cancelled = await Plugin.CancelTransferAsync(_panel.On(domain), default);
        var again = await Plugin.CancelTransferAsync(_panel.On(domain), default);

        Assert.Equal(PanelOperationOutcome.Done, cancelled.Outcome);
        Assert.Equal("Deleted", _panel.Order(domain).Status);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, again.Outcome);
    }

    [Fact]
    public async Task ADeletedOrderLeavesTheNameFreeToRegisterAgain()
    {
        var transfer = await Plugin.TransferAsync(new(Connection, "moving.net", "Auth-123", Panel.Holder, new RegistrarRoleContacts(), false), default);
        await Plugin.CancelTransferAsync(_panel.On(new("moving.net", transfer.Value!.Id)), default);

        // A Deleted order does not hold the name, so registering it again succeeds with a new
        // order id.
        var registered = await _panel.RegisterAsync("moving.net");

        Assert.Equal(PanelOperationOutcome.Done, registered.Outcome);
        Assert.NotEqual(transfer.Value.Id, registered.Value!.Id);
    }

    [Fact]
    public async Task ASuspendedOrderIsRefused()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");
        // The status is set directly on the registrar's order. Reading the code and registering
        // the same name are then both refused with NotInService.
        _panel.Order(domain).Status = "Suspended";

        var read = await Plugin.GetEppCodeAsync(_panel.On(domain), default);
        var registered = await _panel.RegisterAsync("shop.com");

        Assert.Equal((PanelOperationOutcome.Refused, RegistrarRefusalReason.NotInService), (read.Outcome, read.Reason));
        Assert.Equal((PanelOperationOutcome.Refused, RegistrarRefusalReason.NotInService), (registered.Outcome, registered.Reason));
    }

    [Fact]
    public async Task InitiateOutgoingTransferClearsTheLock()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");
        // The lock is set first so that the job has something to clear.
        _panel.Order(domain).Lock = true;

        var started = await Plugin.InitiateOutgoingTransferAsync(_panel.On(domain), default);

        Assert.Equal(PanelOperationOutcome.Done, started.Outcome);
        Assert.False(_panel.Order(domain).Lock);
    }

    [Fact]
    public async Task GetEppCodeAnswersTheOrdersAuthCode()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");

        var code = await Plugin.GetEppCodeAsync(_panel.On(domain), default);

        Assert.Equal(PanelOperationOutcome.Done, code.Outcome);
        Assert.Equal(_panel.Order(domain).AuthCode, code.Value!.Code);
    }

    [Fact]
    public async Task SetNameserversSendsTheCanonicalListOnce()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");
        // The upper case and trailing root dot are removed before sending. The second call sees
        // the stored canonical list and answers AlreadyDone.
        RegistrarNameserversContext context = new(Connection, domain, ["NS1.Host.example.", "ns2.host.example"]);

        var set = await Plugin.SetNameserversAsync(context, default);
        var again = await Plugin.SetNameserversAsync(context, default);

        Assert.Equal(PanelOperationOutcome.Done, set.Outcome);
        Assert.Equal(["ns1.host.example", "ns2.host.example"], _panel.Order(domain).Nameservers);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, again.Outcome);
    }

    [Fact]
    public async Task SetAutoRenewTurnsRenewalOff()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");

        var set = await Plugin.SetAutoRenewAsync(new(Connection, domain, false), default);

        Assert.Equal(PanelOperationOutcome.Done, set.Outcome);
        Assert.False(_panel.Order(domain).AutoRenew);
    }

    [Fact]
    public async Task SetWhoisPrivacyTurnsPrivacyOn()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");

        var set = await Plugin.SetWhoisPrivacyAsync(new(Connection, domain, true), default);

        Assert.Equal(PanelOperationOutcome.Done, set.Outcome);
        Assert.True(_panel.Order(domain).Privacy);
    }

    [Fact]
    public async Task SetRegistrarLockLocksOnceAndThenIsAlreadyDone()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");

        var locked = await Plugin.SetRegistrarLockAsync(new(Connection, domain, true), default);
        var again = await Plugin.SetRegistrarLockAsync(new(Connection, domain, true), default);

        Assert.Equal(PanelOperationOutcome.Done, locked.Outcome);
        Assert.True(_panel.Order(domain).Lock);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, again.Outcome);
    }

    [Fact]
    public async Task GetContactReadsTheRegistrantBack()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");

        var contact = await Plugin.GetContactAsync(_panel.On(domain), default);

        Assert.Equal(PanelOperationOutcome.Done, contact.Outcome);
        Assert.Equal(Panel.Holder, contact.Value);
    }

    [Fact]
    public async Task SetContactPointsTheOrderAtTheNewRegistrantAndItsOwnAdmin()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");
        RegistrarContact registrant = Panel.Holder with { FirstName = "Charles", LastName = "Babbage", Email = "charles@example.org" };
        RegistrarContact admin = Panel.Holder with { Email = "admin@example.org", Organization = "Engines Ltd" };

        // Only Admin is given. Read in order, the four role ids hold the registrant, the admin,
        // and the registrant again twice, and roles[0] and roles[3] are one and the same contact
        // id.
        var set = await Plugin.SetContactAsync(new(Connection, domain, registrant, new RegistrarRoleContacts(Admin: admin)), default);

        Assert.Equal(PanelOperationOutcome.Done, set.Outcome);
        string[] roles = _panel.Order(domain).ContactIds;
        // Looks up the stored contact behind an id and returns its email field.
        string Email(string id) => _panel.Registrar.Contacts.Single(contact => contact.Id == id).Details["emailaddr"];
        Assert.Equal(["charles@example.org", "admin@example.org", "charles@example.org", "charles@example.org"], roles.Select(Email));
        Assert.Equal(roles[0], roles[3]);
        Assert.Equal(registrant, (await Plugin.GetContactAsync(_panel.On(domain), default)).Value);
    }

    [Fact]
    public async Task GetDnsRecordsReadsEveryTypeInTurn()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");
        // The records are added in reverse, so the read result does not just replay insertion
        // order. It follows the order in which types are read: A, MX, then SRV for these three.
        RegistrarDnsRecord[] records =
        [
            new(null, RegistrarDnsRecordType.A, "www", "192.0.2.1", 3600, null),
            new(null, RegistrarDnsRecordType.Mx, "@", "mail.shop.com", 3600, 10),
            new(null, RegistrarDnsRecordType.Srv, "_sip._tcp", "10 5060 sip.shop.com", 600, null),
        ];
        foreach (RegistrarDnsRecord record in records.Reverse())
        {
            await Plugin.AddDnsRecordAsync(new(Connection, domain, record), default);
        }

        var zone = await Plugin.GetDnsRecordsAsync(_panel.On(domain), default);

        Assert.Equal(PanelOperationOutcome.Done, zone.Outcome);
        Assert.Equal(records, zone.Value);
    }

    [Fact]
    public async Task AddDnsRecordAddsOnce()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");
        RegistrarDnsRecordContext context = new(Connection, domain, new(null, RegistrarDnsRecordType.Txt, "@", "v=spf1 -all", 300, null));

        // The second add finds an equal record and answers AlreadyDone. The zone then holds the
        // record once, equal to what was sent, TTL 300 included.
        var added = await Plugin.AddDnsRecordAsync(context, default);
        var again = await Plugin.AddDnsRecordAsync(context, default);

        Assert.Equal(PanelOperationOutcome.Done, added.Outcome);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, again.Outcome);
        Assert.Equal([context.Record], (await Plugin.GetDnsRecordsAsync(_panel.On(domain), default)).Value);
    }

    [Fact]
    public async Task UpdateDnsRecordChangesTheValueOrOnlyTheTtl()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");
        RegistrarDnsRecord first = new(null, RegistrarDnsRecordType.A, "www", "192.0.2.1", 3600, null);
        RegistrarDnsRecord moved = first with { Value = "192.0.2.2" };
        RegistrarDnsRecord shorter = moved with { Ttl = 600 };
        await Plugin.AddDnsRecordAsync(new(Connection, domain, first), default);

        // A value change, then a TTL-only change. Each read shows exactly one record, so an update
        // replaces rather than adds.
        var valueChanged = await Plugin.UpdateDnsRecordAsync(new(Connection, domain, first, moved), default);
        Assert.Equal([moved], (await Plugin.GetDnsRecordsAsync(_panel.On(domain), default)).Value);
        var ttlChanged = await Plugin.UpdateDnsRecordAsync(new(Connection, domain, moved, shorter), default);
        Assert.Equal([shorter], (await Plugin.GetDnsRecordsAsync(_panel.On(domain), default)).Value);

        Assert.Equal(PanelOperationOutcome.Done, valueChanged.Outcome);
        Assert.Equal(PanelOperationOutcome.Done, ttlChanged.Outcome);
    }

    [Fact]
    public async Task DeleteDnsRecordRemovesOnce()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");
        // The removal record has TTL 0. As with Same, matching uses type, host and value, so the
        // stored record is still found.
        RegistrarDnsRecordRemovalContext context = new(Connection, domain, new(null, RegistrarDnsRecordType.Cname, "blog", "shop.com", 0, null));
        await Plugin.AddDnsRecordAsync(new(Connection, domain, context.Record), default);

        var deleted = await Plugin.DeleteDnsRecordAsync(context, default);
        var again = await Plugin.DeleteDnsRecordAsync(context, default);

        Assert.Equal(PanelOperationOutcome.Done, deleted.Outcome);
        Assert.Empty((await Plugin.GetDnsRecordsAsync(_panel.On(domain), default)).Value!);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, again.Outcome);
    }

    [Fact]
    public async Task GetTldPricingListsEveryTldWithItsPrices()
    {
        // Prices are keyed by the number of years: Register[2] is the two-year registration price
        // and Transfer[1] the one-year transfer price, all in USD, the account currency.
        var pricing = await Plugin.GetTldPricingAsync(new(Connection), default);

        Assert.Equal(PanelOperationOutcome.Done, pricing.Outcome);
        Assert.Equal(["com", "net", "org"], pricing.Value!.Select(tld => tld.Tld).Order());
        RegistrarTldPricing com = pricing.Value!.Single(tld => tld.Tld == "com");
        Assert.Equal("USD", com.Currency);
        Assert.Equal(18.00m, com.Register[2]);
        Assert.Equal(8.75m, com.Transfer[1]);
    }

    [Fact]
    public async Task TestConnectionCountsTheDomainsOrIsRefusedAWrongKey()
    {
        await _panel.HeldAsync("shop.com");
        await _panel.HeldAsync("shop.net");

        // Two held domains give a count of 2. The wrong key is sent and refused by the registrar
        // rather than rejected locally.
        var connected = await Plugin.TestConnectionAsync(new(Connection), default);
        var refused = await Plugin.TestConnectionAsync(new(Connection with { ApiKey = "wrong" }), default);

        Assert.Equal((PanelConnectionOutcome.Connected, 2), (connected.Outcome, connected.Count));
        Assert.Equal(PanelConnectionOutcome.Refused, refused.Outcome);
    }

    [Fact]
    public async Task InputThePluginChecksIsRefusedBeforeAnyCall()
    {
        RegistrarDomain domain = await _panel.HeldAsync("shop.com");
        // Each call breaks one input rule: a blank auth code, a zero-year renewal, a holder or
        // billing contact whose phone lacks the +cc.number form, an empty nameserver list or a
        // name with an empty label, an MX without priority, an empty API key, and a blank account
        // name.
        RegistrarDnsRecord noPriority = new(null, RegistrarDnsRecordType.Mx, "@", "mail.shop.com", 0, null);
        RegistrarContact incomplete = Panel.Holder with { Phone = "020 7123 4567" };

        var blankCode = await Plugin.TransferAsync(new(Connection, "moving.net", " ", Panel.Holder, new RegistrarRoleContacts(), false), default);
        var zeroTerm = await Plugin.RenewAsync(new(Connection, domain, 0, null), default);
        var badContact = await _panel.RegisterAsync("other.com", contact: incomplete);
        var badRole = await Plugin.SetContactAsync(new(Connection, domain, Panel.Holder, new RegistrarRoleContacts(Billing: incomplete)), default);
        var noServers = await Plugin.SetNameserversAsync(new(Connection, domain, []), default);
        var badServer = await _panel.RegisterAsync("other.com", nameservers: ["ns1..example"]);
        var badRecord = await Plugin.AddDnsRecordAsync(new(Connection, domain, noPriority), default);
        // A blank credential answers NotConfigured before anything is sent.
        var noKey = await Plugin.GetEppCodeAsync(new(Connection with { ApiKey = "" }, domain), default);
        var noAccount = await Plugin.TestConnectionAsync(new(Connection with { AccountName = " " }), default);

        Assert.Equal(RegistrarRefusalReason.InvalidEppCode, blankCode.Reason);
        Assert.Equal(RegistrarRefusalReason.InvalidTerm, zeroTerm.Reason);
        Assert.Equal(RegistrarRefusalReason.InvalidContact, badContact.Reason);
        Assert.Equal(RegistrarRefusalReason.InvalidContact, badRole.Reason);
        Assert.Equal(RegistrarRefusalReason.InvalidNameservers, noServers.Reason);
        Assert.Equal(RegistrarRefusalReason.InvalidNameservers, badServer.Reason);
        Assert.Equal(RegistrarRefusalReason.InvalidDnsRecord, badRecord.Reason);
        Assert.Equal(RegistrarRefusalReason.NotConfigured, noKey.Reason);
        Assert.Equal(PanelConnectionOutcome.NotConfigured, noAccount.Outcome);
        // Only the order seeded by HeldAsync exists, so the two refused registrations created
        // nothing.
        Assert.Single(_panel.Registrar.Orders);
    }
}
