/*
 * Turns each registrar operation into one or more form calls against ResellerClub's JSON endpoints
 * and reads the replies into plain results. Every request goes through one shared sender that is
 * built in the constructor. Reads that can span pages go through SearchRowsAsync, which follows
 * the reported record count page by page. Commands that return nothing go through CommandAsync. A
 * non-Ok reply is handed back unread as an unfinished result, while an Ok reply whose body lacks
 * what the method needs raises ResellerClubApiException instead of returning a guess.
 */
using System.Globalization;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Hostpanel.Plugins.ResellerClub.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;
using Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Json;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure;

/// <summary>
/// The single point in the whole plugin that speaks HTTP to ResellerClub.
/// </summary>
/// <remarks>
/// Every command in <see cref="IResellerClubApi"/> is a thin description of its own decision: it
/// builds a form, hands it to <see cref="ResellerClubSender"/>, and reads the reply the Domain
/// promises. Nothing else ever touches <see cref="HttpClient"/>, so retries, timing, logging, and
/// credential handling cannot drift between commands.
/// </remarks>
internal sealed class ResellerClubApiClient : IResellerClubApi
{
    /// <summary>
    /// Rows requested per page by SearchRowsAsync. Together with MaxPages this caps any search at
    /// 20 × 50 = 1000 rows.
    /// </summary>
    private const int PageSize = 50;

    /// <summary>A search this deep has stopped converging; refusing to loop forever is the point.</summary>
    private const int MaxPages = 20;

    /// <summary>
    /// Page size used only by CountDomainsAsync, which reads recsindb and ignores the rows.
    /// </summary>
    private const int CountProbeSize = 10;

    /// <summary>ResellerClub pages from one, not from zero.</summary>
    private const int FirstPage = 1;

    /// <summary>
    /// The only collaborator that sends requests. It is created once per client and shared by every
    /// method below.
    /// </summary>
    private readonly ResellerClubSender _sender;

    /// <summary>
    /// Builds the sender from the HTTP client, endpoint, logger and clock. This client keeps no
    /// other state, so its methods do not depend on being called in any order.
    /// </summary>
    public ResellerClubApiClient(
        HttpClient http,
        ResellerClubEndpoint endpoint,
        ILogger logger,
        TimeProvider time) =>
        _sender = new ResellerClubSender(http, endpoint, logger, time);

    public async Task<ResellerClubResult<int>> CountDomainsAsync(CancellationToken ct)
    {
        // Ten rows is the smallest page ResellerClub offers. We are after the count, not the rows.
        var reply = await _sender.SendAsync(
            ResellerClubCall.Read("domains/search.json", Page(CountProbeSize, FirstPage)),
            ct);

        // A non-Ok reply is passed through before the body is read, so Root is only touched on
        // success.
        if (reply.Outcome != ResellerClubOutcome.Ok)
        {
            return ResellerClubResult<int>.Unfinished(reply);
        }

        // recsindb is the total number of matching records, not the number of rows on this page.
        var total = reply.Value.Root.Number("recsindb");

        // A missing count, or one too large for the int return type, is treated as an unusable
        // reply rather than being truncated by the cast below.
        if (total is null or > int.MaxValue)
        {
            throw ResellerClubApiException.Unusable(
                "domains/search.json",
                ResellerClubApiFault.MissingCount);
        }

        return ResellerClubResult<int>.Ok((int)total.Value);
    }

    public async Task<ResellerClubResult<bool>> CheckAvailabilityAsync(
        ResellerClubDomainName name,
        CancellationToken ct)
    {
        // One label over one TLD per call, because the message rule rejects anything plural.
        var call = ResellerClubCall.Read(
            "domains/available.json",
            [ResellerClubCall.Field("domain-name", name.Label), ResellerClubCall.Field("tlds", name.Tld)]);

        // This is a read call, built with ResellerClubCall.Read, unlike the mutating calls further
        // down that pass ReadOnly false.
        var reply = await _sender.SendAsync(call, ct);

        if (reply.Outcome != ResellerClubOutcome.Ok)
        {
            return ResellerClubResult<bool>.Unfinished(reply);
        }

        // The answer is filed under the exact name that was asked, so that name is the envelope key.
        var answer = reply.Value.Root.Child(name.FullName);
        // If the reply has no entry under the full name, answer is null and status becomes null.
        // Is then returns false for every word, and the method falls through to the throw.
        var status = answer?.Text("status");

        // The comparison ignores case, so "Available" and "available" both count as free.
        if (Is(status, "available"))
        {
            return ResellerClubResult<bool>.Ok(true);
        }

        // ResellerClub phrases the two non-answers oddly: "regthroughus" means ResellerClub owns it,
        // "regthroughothers" means someone else registered it. Both are the same answer to us.
        if (Is(status, "regthroughus") || Is(status, "regthroughothers"))
        {
            return ResellerClubResult<bool>.Ok(false);
        }

        // Any status other than the three recognised words ends here, so an unexpected status
        // becomes an error rather than a false "taken".
        throw ResellerClubApiException.Unusable(
            "domains/available.json",
            ResellerClubApiFault.UnknownAvailability);
    }

    public async Task<ResellerClubResult<string>> FindOrderIdAsync(
        string domainName,
        CancellationToken ct)
    {
        // "entity.description" is ResellerClub's column name for the domain name.
        var filters = new[] { ResellerClubCall.Field("domain-name", domainName) };

        // SearchRowsAsync has already collected every page, so the loop below sees all candidate
        // rows.
        var rows = await SearchRowsAsync("domains/search.json", filters, ct);

        if (rows.Outcome != ResellerClubOutcome.Ok)
        {
            return ResellerClubResult<string>.Unfinished(rows);
        }

        foreach (var row in rows.Value)
        {
            // The search filter is a substring match, so demand the exact string.
            var description = row.Text("entity.description")?.Trim();

            // domainName itself is not trimmed; only the row's value is. The first row that
            // matches wins.
            if (string.Equals(description, domainName, StringComparison.OrdinalIgnoreCase))
            {
                // RequireId throws if the matched row's order id is blank or not all digits, so a
                // match never yields an empty id.
                return ResellerClubResult<string>.Ok(
                    RequireId("domains/search.json", row.Text("orders.orderid")));
            }
        }

        // No exact match is a normal outcome, not an error, even when the substring search
        // returned rows.
        return ResellerClubResult<string>.NotFound();
    }

    public async Task<ResellerClubResult<ResellerClubDomain>> GetDomainAsync(
        string orderId,
        CancellationToken ct)
    {
        // "All" is ResellerClub's description of every section.
        var call = ResellerClubCall.Read(
            "domains/details.json",
            [ResellerClubCall.Field("order-id", orderId), ResellerClubCall.Field("options", "All")]);

        var reply = await _sender.SendAsync(call, ct);

        return reply.Outcome == ResellerClubOutcome.Ok
            ? ResellerClubResult<ResellerClubDomain>.Ok(
                ResellerClubDomainReader.Read(reply.Value.Root, orderId))
            : ResellerClubResult<ResellerClubDomain>.Unfinished(reply);
    }

    public async Task<ResellerClubResult<string>> EnsureCustomerAsync(
        RegistrarContact contact,
        CancellationToken ct)
    {
        // The username is the email, and it is the deterministic key: find the customer that
        // already owns this email rather than minting a second one and splitting the account.
        var email = contact.Email.Trim();
        var filters = new[] { ResellerClubCall.Field("username", email) };

        // The lookup must run before signup. Skipping it would create a second customer for an
        // email that already has one.
        var rows = await SearchRowsAsync("customers/search.json", filters, ct);

        if (rows.Outcome != ResellerClubOutcome.Ok)
        {
            return ResellerClubResult<string>.Unfinished(rows);
        }

        foreach (var row in rows.Value)
        {
            // Only an exact username match, trimmed and compared ignoring case, is taken as the
            // same customer.
            if (string.Equals(
                row.Text("customer.username")?.Trim(),
                email,
                StringComparison.OrdinalIgnoreCase))
            {
                return ResellerClubResult<string>.Ok(
                    RequireId("customers/search.json", row.Text("customer.customerid")));
            }
        }

        // Reached only when no existing customer matched, so signup runs at most once per call.
        var fields = ResellerClubContactMapper.ToFields(contact);

        // signup.json takes the address as the username, so the contact's "email" field goes.
        fields.RemoveAll(field => field.Key == "email");
        // The trimmed email is the one used for the search above, so a later call finds this
        // customer by the same key.
        fields.Add(ResellerClubCall.Field("username", email));
        // A fresh password is generated for each signup and is not returned to the caller.
        fields.Add(ResellerClubCall.Field("passwd", ResellerClubPasswords.Generate()));
        fields.Add(ResellerClubCall.Field("lang-pref", "en"));

        var created = await _sender.SendAsync(
            new ResellerClubCall("customers/signup.json", fields, ReadOnly: false),
            ct);

        // signup.json answers with the new customer id as the bare root value, read through Scalar
        // rather than a named field.
        return created.Outcome == ResellerClubOutcome.Ok
            ? ResellerClubResult<string>.Ok(
                RequireId("customers/signup.json", created.Value.Root.Scalar()))
            : ResellerClubResult<string>.Unfinished(created);
    }

    public async Task<ResellerClubResult<string>> EnsureContactAsync(
        string customerId,
        RegistrarContact contact,
        CancellationToken ct)
    {
        // ResellerClub allows several contacts per customer and the same email to appear on more
        // than one, so the customer id and the email together are what make the contact unique.
        var filters = new[]
        {
            ResellerClubCall.Field("customer-id", customerId),
            ResellerClubCall.Field("email", contact.Email.Trim()),
            ResellerClubCall.Field("type", "Contact"),
            ResellerClubCall.Field("status", "Active"),
        };

        // The filters also limit the search to active contacts of type Contact, so contacts of
        // other types or statuses are never reused.
        var rows = await SearchRowsAsync("contacts/search.json", filters, ct);

        if (rows.Outcome != ResellerClubOutcome.Ok)
        {
            return ResellerClubResult<string>.Unfinished(rows);
        }

        foreach (var row in rows.Value)
        {
            // Rows are read using the "contact." prefix. A row that cannot be read as a contact
            // comes back null and is skipped.
            var held = ResellerClubContactMapper.FromWire(row, "contact.");

            // A contact is reused only when AreSame judges all its held details equal to the
            // wanted contact. A contact with the same email but different details leads to a new
            // contact being added.
            if (held is not null && ResellerClubContacts.AreSame(held, contact))
            {
                return ResellerClubResult<string>.Ok(
                    RequireId("contacts/search.json", row.Text("entity.entityid")));
            }
        }

        // No reusable contact was found, so a new one is created under this customer.
        return await AddContactAsync(customerId, contact, ct);
    }

    public async Task<ResellerClubResult<IReadOnlyList<string>>> GetDefaultNameserversAsync(
        string customerId,
        CancellationToken ct)
    {
        var call = ResellerClubCall.Read(
            "domains/customer-default-ns.json",
            [ResellerClubCall.Field("customer-id", customerId)]);

        var reply = await _sender.SendAsync(call, ct);

        if (reply.Outcome != ResellerClubOutcome.Ok)
        {
            return ResellerClubResult<IReadOnlyList<string>>.Unfinished(reply);
        }

        var nameservers = ResellerClubDomainReader.ReadNameservers(reply.Value.Root);

        // An empty list is treated as unusable rather than returned, so callers never get an Ok
        // result with no nameservers.
        return nameservers.Count == 0
            ? throw ResellerClubApiException.Unusable(
                "domains/customer-default-ns.json",
                ResellerClubApiFault.MissingNameservers)
            : ResellerClubResult<IReadOnlyList<string>>.Ok(nameservers);
    }

    public async Task<ResellerClubResult<string>> RegisterAsync(
        ResellerClubRegistration registration,
        CancellationToken ct)
    {
        // Field order here is domain-name, years, one ns field per nameserver, then the shared
        // purchase fields.
        var fields = new List<KeyValuePair<string, string>>
        {
            ResellerClubCall.Field("domain-name", registration.DomainName),
            ResellerClubCall.Field("years", Number(registration.Years)),
        };

        fields.AddRange(registration.Nameservers.Select(NameserverField));
        fields.AddRange(
            PurchaseFields(registration.CustomerId, registration.Contacts, registration.WhoisPrivacy, registration.AutoRenew));

        var reply = await _sender.SendAsync(
            new ResellerClubCall("domains/register.json", fields, ReadOnly: false),
            ct);

        // The new order id is read from the reply's entityid and must pass RequireId.
        return reply.Outcome == ResellerClubOutcome.Ok
            ? ResellerClubResult<string>.Ok(OrderIdOf("domains/register.json", reply.Value))
            : ResellerClubResult<string>.Unfinished(reply);
    }

    public async Task<ResellerClubResult<string>> TransferAsync(
        ResellerClubTransferOrder transfer,
        CancellationToken ct)
    {
        var fields = new List<KeyValuePair<string, string>>
        {
            ResellerClubCall.Field("domain-name", transfer.DomainName),
            ResellerClubCall.Field("auth-code", transfer.EppCode),
        };

        // Transfers always send auto-renew as false, whatever the caller's setting. Unlike
        // registration, no years or nameserver fields are sent.
        fields.AddRange(
            PurchaseFields(transfer.CustomerId, transfer.Contacts, transfer.WhoisPrivacy, autoRenew: false));

        var reply = await _sender.SendAsync(
            new ResellerClubCall("domains/transfer.json", fields, ReadOnly: false),
            ct);

        return reply.Outcome == ResellerClubOutcome.Ok
            ? ResellerClubResult<string>.Ok(OrderIdOf("domains/transfer.json", reply.Value))
            : ResellerClubResult<string>.Unfinished(reply);
    }

    /// <summary>
    /// CommandAsync only checks for a refusal, so this returns accept or refuse and nothing more.
    /// </summary>
    public Task<ResellerClubResult> CancelTransferAsync(string orderId, CancellationToken ct) =>
        CommandAsync(
            ResellerClubCall.To(
                "domains/cancel-transfer.json",
                [ResellerClubCall.Field("order-id", orderId)]),
            ct);

    public Task<ResellerClubResult> RenewAsync(
        string orderId,
        int years,
        DateTimeOffset expiresAt,
        bool autoRenew,
        CancellationToken ct) =>
        CommandAsync(
            ResellerClubCall.To(
                "domains/renew.json",
                [
                    ResellerClubCall.Field("order-id", orderId),
                    ResellerClubCall.Field("years", Number(years)),
                    ResellerClubCall.Field("exp-date", Number(expiresAt.ToUnixTimeSeconds())),
                    ResellerClubCall.Field("auto-renew", Word(autoRenew)),
                    ResellerClubCall.Field("invoice-option", "NoInvoice"),
                ]),
            ct);

    public Task<ResellerClubResult> SetNameserversAsync(
        string orderId,
        IReadOnlyList<string> nameservers,
        CancellationToken ct)
    {
        var fields = new List<KeyValuePair<string, string>>
        {
            ResellerClubCall.Field("order-id", orderId),
        };

        fields.AddRange(nameservers.Select(NameserverField));

        return CommandAsync(
            new ResellerClubCall("domains/modify-ns.json", fields, ReadOnly: false),
            ct);
    }

    public Task<ResellerClubResult> SetRegistrarLockAsync(
        string orderId,
        bool enabled,
        CancellationToken ct)
    {
        // ResellerClub itself calls the lock "theft protection".
        var path = enabled
            ? "domains/enable-theft-protection.json"
            : "domains/disable-theft-protection.json";

        return CommandAsync(
            ResellerClubCall.To(path, [ResellerClubCall.Field("order-id", orderId)]),
            ct);
    }

    public Task<ResellerClubResult> SetWhoisPrivacyAsync(
        string orderId,
        bool enabled,
        CancellationToken ct) =>
        CommandAsync(
            ResellerClubCall.To(
                "domains/modify-privacy-protection.json",
                [
                    ResellerClubCall.Field("order-id", orderId),
                    ResellerClubCall.Field("protect-privacy", Word(enabled)),
                    ResellerClubCall.Field("reason", "Changed from Hostpanel"),
                ]),
            ct);

    public Task<ResellerClubResult> SetAutoRenewAsync(
        string orderId,
        bool enabled,
        CancellationToken ct) =>
        CommandAsync(
            ResellerClubCall.To(
                "domains/modify-auto-renewal-status.json",
                [
                    ResellerClubCall.Field("order-id", orderId),
                    ResellerClubCall.Field("auto-renew", Word(enabled)),
                ]),
            ct);

    /// <summary>
    /// All four role contact ids are sent together, so each role is replaced on every call.
    /// </summary>
    public Task<ResellerClubResult> ReplaceContactsAsync(
        string orderId,
        ResellerClubContactIds contacts,
        CancellationToken ct)
    {
        var fields = new List<KeyValuePair<string, string>>
        {
            ResellerClubCall.Field("order-id", orderId),
        };

        fields.AddRange(RoleContactFields(contacts));

        return CommandAsync(
            new ResellerClubCall("domains/modify-contact.json", fields, ReadOnly: false),
            ct);
    }

    public async Task<ResellerClubResult<IReadOnlyList<RegistrarDnsRecord>>> ListDnsRecordsAsync(
        string domainName,
        RegistrarDnsRecordType type,
        CancellationToken ct)
    {
        var filters = new[]
        {
            ResellerClubCall.Field("domain-name", domainName),
            ResellerClubCall.Field("type", ResellerClubDnsMapper.TypeName(type)),
        };

        var rows = await SearchRowsAsync("dns/manage/search-records.json", filters, ct);

        if (rows.Outcome != ResellerClubOutcome.Ok)
        {
            return ResellerClubResult<IReadOnlyList<RegistrarDnsRecord>>.Unfinished(rows);
        }

        // Every row is mapped with the requested type, because the search was already filtered to
        // that type.
        return ResellerClubResult<IReadOnlyList<RegistrarDnsRecord>>.Ok(
            rows.Value.Select(row => ResellerClubDnsMapper.FromRow(type, row)).ToList());
    }

    public Task<ResellerClubResult> AddDnsRecordAsync(
        string domainName,
        RegistrarDnsRecord record,
        CancellationToken ct)
    {
        var fields = ResellerClubDnsMapper.ToFields(domainName, record);

        // Timing fields are appended only when adding a record. Update and delete build their
        // fields without this step.
        ResellerClubDnsMapper.AppendTiming(fields, record);

        var path = DnsPath("dns/manage/add-{0}-record.json", record.Type);

        return CommandAsync(new ResellerClubCall(path, fields, ReadOnly: false), ct);
    }

    public Task<ResellerClubResult> UpdateDnsRecordAsync(
        string domainName,
        RegistrarDnsRecord held,
        RegistrarDnsRecord wanted,
        CancellationToken ct)
    {
        var fields = ResellerClubDnsMapper.ToUpdateFields(domainName, held, wanted);
        // The path is chosen from the held record's type, not the wanted one's.
        var path = DnsPath("dns/manage/update-{0}-record.json", held.Type);

        return CommandAsync(new ResellerClubCall(path, fields, ReadOnly: false), ct);
    }

    public Task<ResellerClubResult> DeleteDnsRecordAsync(
        string domainName,
        RegistrarDnsRecord record,
        CancellationToken ct)
    {
        var fields = ResellerClubDnsMapper.ToFields(domainName, record);
        // Delete sends the same identifying fields that AddDnsRecordAsync builds, but without the
        // timing fields.
        var path = DnsPath("dns/manage/delete-{0}-record.json", record.Type);

        return CommandAsync(new ResellerClubCall(path, fields, ReadOnly: false), ct);
    }

    public async Task<ResellerClubResult<IReadOnlyList<RegistrarTldPricing>>> GetTldPricingAsync(
        CancellationToken ct)
    {
        // The reseller's own details carry the currency every price is quoted in.
        var reseller = await _sender.SendAsync(
            ResellerClubCall.Read("resellers/details.json", []),
            ct);

        if (reseller.Outcome != ResellerClubOutcome.Ok)
        {
            return ResellerClubResult<IReadOnlyList<RegistrarTldPricing>>.Unfinished(reseller);
        }

        var products = await _sender.SendAsync(
            ResellerClubCall.Read("products/details.json", []),
            ct);

        if (products.Outcome != ResellerClubOutcome.Ok)
        {
            return ResellerClubResult<IReadOnlyList<RegistrarTldPricing>>.Unfinished(products);
        }

        var prices = await _sender.SendAsync(
            ResellerClubCall.Read("products/reseller-cost-price.json", []),
            ct);

        if (prices.Outcome != ResellerClubOutcome.Ok)
        {
            return ResellerClubResult<IReadOnlyList<RegistrarTldPricing>>.Unfinished(prices);
        }

        // Prices from products/reseller-cost-price.json are combined with the product details and
        // tagged with the currency read from the reseller's own details.
        return ResellerClubResult<IReadOnlyList<RegistrarTldPricing>>.Ok(
            ResellerClubPricingReader.Read(
                ResellerClubPricingReader.ReadCurrency(reseller.Value.Root),
                products.Value.Root,
                prices.Value.Root));
    }

    /// <summary>
    /// Builds the two paging fields. For example, Page(50, 3) sends no-of-records "50" and page-no
    /// "3".
    /// </summary>
    private static KeyValuePair<string, string>[] Page(int size, int page) =>
        [
            ResellerClubCall.Field("no-of-records", Number(size)),
            ResellerClubCall.Field("page-no", Number(page)),
        ];

    /// <summary>
    /// Booleans go on the wire as the lowercase words "true" and "false".
    /// </summary>
    private static string Word(bool value) => value ? "true" : "false";

    /// <summary>
    /// Invariant culture keeps the digits and sign independent of the current thread's culture.
    /// </summary>
    private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);

    /// <summary>True when a status is the named answer, case blind.</summary>
    private static bool Is(string? status, string word) =>
        string.Equals(status, word, StringComparison.OrdinalIgnoreCase);

    /// <summary>One <c>ns</c> field per nameserver; repeating the key is how ResellerClub takes a list.</summary>
    private static KeyValuePair<string, string> NameserverField(string nameserver) =>
        ResellerClubCall.Field("ns", nameserver);

    /// <summary>
    /// The fields every <c>domains/register.json</c> and <c>domains/transfer.json</c> call shares.
    /// </summary>
    /// <remarks>
    /// The method keeps its own nameserver and years because they belong to the verb, not the order.
    /// </remarks>
    private static KeyValuePair<string, string>[] PurchaseFields(
        string customerId,
        ResellerClubContactIds contacts,
        bool whoisPrivacy,
        bool autoRenew)
    {
        // Customer, the four role contacts, invoice option, privacy and auto-renew, in that order.
        // The role fields come from RoleContactFields, so register, transfer and modify-contact
        // all use the same names.
        return
        [
            ResellerClubCall.Field("customer-id", customerId),
            .. RoleContactFields(contacts),
            ResellerClubCall.Field("invoice-option", "NoInvoice"),
            ResellerClubCall.Field("purchase-privacy", Word(whoisPrivacy)),
            ResellerClubCall.Field("auto-renew", Word(autoRenew)),
        ];
    }

    /// <summary>
    /// The four role ids are sent exactly as given. This method does not check whether they are
    /// blank.
    /// </summary>
    private static KeyValuePair<string, string>[] RoleContactFields(
        ResellerClubContactIds contacts) =>
        [
            ResellerClubCall.Field("reg-contact-id", contacts.Registrant),
            ResellerClubCall.Field("admin-contact-id", contacts.Administrative),
            ResellerClubCall.Field("tech-contact-id", contacts.Technical),
            ResellerClubCall.Field("billing-contact-id", contacts.Billing),
        ];

    /// <summary>
    /// Fills the {0} in the template with the mapper's word for the type. For example,
    /// "dns/manage/add-{0}-record.json" takes that word in place of {0}.
    /// </summary>
    private static string DnsPath(string format, RegistrarDnsRecordType type) =>
        string.Format(CultureInfo.InvariantCulture, format, ResellerClubDnsMapper.PathWord(type));

    /// <summary>
    /// Register and transfer replies carry the order id as entityid on the root object.
    /// </summary>
    private static string OrderIdOf(string path, ResellerClubReply reply) =>
        RequireId(path, reply.Root.Text("entityid"));

    /// <summary>Returns the id, or fails loudly: a blank id would be sent back to ResellerClub.</summary>
    private static string RequireId(string path, string? text)
    {
        // Surrounding whitespace is removed before the check. For example, " 123 " is accepted as
        // "123", while "12a" or an empty string throws MissingId.
        var id = text?.Trim();

        return string.IsNullOrEmpty(id) || !id.All(char.IsAsciiDigit)
            ? throw ResellerClubApiException.Unusable(path, ResellerClubApiFault.MissingId)
            : id;
    }

    private async Task<ResellerClubResult<string>> AddContactAsync(
        string customerId,
        RegistrarContact contact,
        CancellationToken ct)
    {
        var fields = ResellerClubContactMapper.ToFields(contact);

        // Unlike signup, the contact's own fields are kept as mapped, and the owner and type are
        // added on.
        fields.Add(ResellerClubCall.Field("customer-id", customerId));
        fields.Add(ResellerClubCall.Field("type", "Contact"));

        var reply = await _sender.SendAsync(
            new ResellerClubCall("contacts/add.json", fields, ReadOnly: false),
            ct);

        // contacts/add.json answers with the new contact id as the bare root value.
        return reply.Outcome == ResellerClubOutcome.Ok
            ? ResellerClubResult<string>.Ok(
                RequireId("contacts/add.json", reply.Value.Root.Scalar()))
            : ResellerClubResult<string>.Unfinished(reply);
    }

    /// <summary>
    /// Shared by every call that returns no value. Any reply without a refusal counts as accepted,
    /// so the outcome is not inspected here.
    /// </summary>
    private async Task<ResellerClubResult> CommandAsync(ResellerClubCall call, CancellationToken ct)
    {
        var result = await _sender.SendAsync(call, ct);

        return result.Refusal is { } refusal
            ? ResellerClubResult.Refuse(refusal)
            : ResellerClubResult.Accept();
    }

    private async Task<ResellerClubResult<IReadOnlyList<ResellerClubJsonObject>>> SearchRowsAsync(
        string path,
        IReadOnlyList<KeyValuePair<string, string>> filters,
        CancellationToken ct)
    {
        // Rows accumulate across pages and are returned together only once recsindb is reached.
        var rows = new List<ResellerClubJsonObject>();
        var page = FirstPage;

        while (page <= MaxPages)
        {
            // A fresh copy of the filters is made on each pass, so paging fields from earlier
            // pages never pile up in the request.
            var fields = new List<KeyValuePair<string, string>>(filters);

            fields.AddRange(Page(PageSize, page));

            var reply = await _sender.SendAsync(
                new ResellerClubCall(path, fields, ReadOnly: true),
                ct);

            if (reply.Outcome != ResellerClubOutcome.Ok)
            {
                return ResellerClubResult<IReadOnlyList<ResellerClubJsonObject>>.Unfinished(reply);
            }

            // recsindb is read on every page, and a page that lacks it stops the whole search.
            var total = reply.Value.Root.Number("recsindb")
                ?? throw ResellerClubApiException.Unusable(path, ResellerClubApiFault.MissingCount);

            var pageRows = reply.Value.Root.Objects();

            rows.AddRange(pageRows);

            // recsindb is the only true end marker; a short page is not.
            if (rows.Count >= total)
            {
                return ResellerClubResult<IReadOnlyList<ResellerClubJsonObject>>.Ok(rows);
            }

            // But an empty page while rows are still owed is a contradiction we must not loop on.
            if (pageRows.Count == 0)
            {
                throw ResellerClubApiException.Unusable(path, ResellerClubApiFault.EmptyPage);
            }

            // Short pages do not end the search; only reaching the total does, up to MaxPages
            // requests.
            page++;
        }

        // Reached after 20 pages, or 1000 rows, without meeting recsindb.
        throw ResellerClubApiException.Unusable(path, ResellerClubApiFault.SearchTooLong);
    }
}
