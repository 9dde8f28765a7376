/*
 * Drives the failure branches beneath the plug-in's jobs. These include ResellerClubSender's
 * handling of HTTP statuses, foreign hosts, oversized bodies and its clock-based timeout, the
 * paged order search, and the domain, pricing and contact readers fed hand-written JSON. A few
 * jobs are also given replies they must not accept. Senders and clients sit on an HttpClient whose
 * handler is a Scripted answer function, so each test fixes the reply and can inspect what was
 * sent. Failures are checked through the ResellerClubApiFault on the thrown
 * ResellerClubApiException, or through outcome and refusal reason where the code answers instead
 * of throwing.
 */
using System.Net;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;
using Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure;
using Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Json;

namespace ResellerClub.Tests;

/// <summary>The error paths and branches the jobs rest on.</summary>
public class ErrorPathTests
{
    private static readonly ResellerClubEndpoint Endpoint = ResellerClubEndpoint.TryCreate(Panel.Connection)!;

    private static readonly ResellerClubCall Search = ResellerClubCall.Read("domains/search.json", ResellerClubCall.Field("domain-name", "shop.com"));

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized)]
    [InlineData(HttpStatusCode.Forbidden)]
    public async Task SenderAnswersUnauthorizedWithoutReadingTheBody(HttpStatusCode status)
    {
        // The HTML body would fail as JSON, yet the answer is a refusal, so 401 and 403 are
        // decided from the status before the body is read.
        var reply = await SenderOver(_ => Scripted.Reply(status, "<html>no</html>")).SendAsync(Search, default);

        Assert.Equal((ResellerClubOutcome.Refused, RegistrarRefusalReason.Unauthorized), (reply.Outcome, reply.Refusal));
    }

    /// <summary>
    /// 429 gives RateLimited even with a JSON body, and a 5xx with HTML gives ServerError. A 200
    /// with HTML gives NotJson, and a 404 gives UnexpectedStatus even though its body is valid
    /// JSON. The exception keeps the HTTP status as an int.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.TooManyRequests, "{}", ResellerClubApiFault.RateLimited)]
    [InlineData(HttpStatusCode.BadGateway, "<html>down</html>", ResellerClubApiFault.ServerError)]
    [InlineData(HttpStatusCode.OK, "<html>hello</html>", ResellerClubApiFault.NotJson)]
    [InlineData(HttpStatusCode.NotFound, "{\"recsindb\":\"0\"}", ResellerClubApiFault.UnexpectedStatus)]
    public async Task SenderThrowsOnAnAnswerThatIsNoReply(HttpStatusCode status, string body, ResellerClubApiFault fault)
    {
        var failure = await Assert.ThrowsAsync<ResellerClubApiException>(() => SenderOver(_ => Scripted.Reply(status, body)).SendAsync(Search, default));

        Assert.Equal((fault, (int)status), (failure.Fault, failure.HttpStatus));
    }

    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "Access Denied. You are not allowed to perform this action. ", RegistrarRefusalReason.Unauthorized)]
    [InlineData(HttpStatusCode.BadRequest, "Domain is not available", RegistrarRefusalReason.Unknown)]
    public async Task SenderTakesAnErrorReplyAtAnyStatusAsARefusal(HttpStatusCode status, string message, RegistrarRefusalReason reason)
    {
        // A JSON body with status ERROR is a refusal whatever the HTTP status, even 500. The
        // access-denied message, trailing space included, maps to Unauthorized, and any other
        // message to Unknown.
        string body = JsonSerializer.Serialize(new { status = "ERROR", message });

        var reply = await SenderOver(_ => Scripted.Reply(status, body)).SendAsync(Search, default);

        Assert.Equal((ResellerClubOutcome.Refused, reason), (reply.Outcome, reply.Refusal));
    }

    [Fact]
    public async Task SenderRefusesAnAnswerFromAnotherHostOrPastTheLimit()
    {
        // The response's RequestMessage names another host, and the sender fails with ForeignHost
        // instead of reading the body.
        var foreign = await Assert.ThrowsAsync<ResellerClubApiException>(() => SenderOver(_ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("{}"),
            RequestMessage = new HttpRequestMessage(HttpMethod.Get, "https://elsewhere.example/api/domains/search.json"),
        }).SendAsync(Search, default));
        // The body is a JSON string of MaxBodyBytes letters plus its two quotes. It is therefore
        // two bytes over the limit, which is enough for TooLarge.
        var large = await Assert.ThrowsAsync<ResellerClubApiException>(() => SenderOver(_ => Scripted.Reply(
            HttpStatusCode.OK, "\"" + new string('a', ResellerClubSender.MaxBodyBytes) + "\"")).SendAsync(Search, default));

        Assert.Equal(ResellerClubApiFault.ForeignHost, foreign.Fault);
        Assert.Equal(ResellerClubApiFault.TooLarge, large.Fault);
    }

    [Fact]
    public async Task SenderGivesUpAfterTheTimeoutOnItsClock()
    {
        // FakeTimeProvider moves only when advanced, and Silent never answers, so the sender's
        // timeout is the only thing that can end the call.
        FakeTimeProvider time = new();
        ResellerClubSender sender = new(new HttpClient(new Silent()), Endpoint, NullLogger.Instance, time);

        Task<ResellerClubResult<ResellerClubReply>> sending = sender.SendAsync(Search, default);
        // At 59 seconds the call is still waiting. One more second reaches 60, where the sender
        // gives up with Timeout and NoHttpStatus, since no response ever arrived.
        time.Advance(TimeSpan.FromSeconds(59));
        Assert.False(sending.IsCompleted);
        time.Advance(TimeSpan.FromSeconds(1));

        // WaitAsync bounds the wait in real time, so a sender that ignored its clock would fail
        // the test instead of hanging it.
        var failure = await Assert.ThrowsAsync<ResellerClubApiException>(() => sending.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal((ResellerClubApiFault.Timeout, ResellerClubApiException.NoHttpStatus), (failure.Fault, failure.HttpStatus));
    }

    [Fact]
    public async Task SenderSendsReadsAsSignedQueriesAndWritesAsSignedForms()
    {
        Scripted registrar = new(_ => Scripted.Reply(HttpStatusCode.OK, "{}"));
        ResellerClubSender sender = new(new HttpClient(registrar), Endpoint, NullLogger.Instance, TimeProvider.System);

        await sender.SendAsync(Search, default);
        // A write call with the ns field twice; both values are sent in order, not merged.
        await sender.SendAsync(ResellerClubCall.To("domains/modify-ns.json", ResellerClubCall.Field("ns", "ns1.a.example"), ResellerClubCall.Field("ns", "ns2.a.example")), default);

        // Both requests start with auth-userid and then api-key before the call's own fields. The
        // read is a GET with everything in the query and an empty body, while the write is a POST
        // carrying the same encoding as its form body.
        Assert.Equal(
            (HttpMethod.Get, "https://test.httpapi.com/api/domains/search.json?auth-userid=reseller-1&api-key=secret-key&domain-name=shop.com", ""),
            (registrar.Requests[0].Method, registrar.Requests[0].Uri.AbsoluteUri, registrar.Requests[0].Body));
        Assert.Equal(
            (HttpMethod.Post, "auth-userid=reseller-1&api-key=secret-key&ns=ns1.a.example&ns=ns2.a.example"),
            (registrar.Requests[1].Method, registrar.Requests[1].Body));
    }

    /// <summary>
    /// A page without recsindb gives MissingCount, and a count of 3 with no rows gives EmptyPage. A
    /// count of 5000 with one row per page keeps asking for further pages until the search stops at
    /// 20 requests with SearchTooLong.
    /// </summary>
    [Theory]
    [InlineData("{\"1\":{\"entity.description\":\"shop.com\",\"orders.orderid\":\"7\"}}", ResellerClubApiFault.MissingCount)]
    [InlineData("{\"recsindb\":\"3\"}", ResellerClubApiFault.EmptyPage)]
    [InlineData("{\"recsindb\":\"5000\",\"1\":{\"entity.description\":\"a.com\",\"orders.orderid\":\"7\"}}", ResellerClubApiFault.SearchTooLong)]
    public async Task SearchThrowsWhenItsPagesDoNotAddUp(string page, ResellerClubApiFault fault)
    {
        Scripted registrar = new(_ => Scripted.Reply(HttpStatusCode.OK, page));

        var failure = await Assert.ThrowsAsync<ResellerClubApiException>(() => ClientOver(registrar).FindOrderIdAsync("shop.com", default));

        Assert.Equal(fault, failure.Fault);
        // The first two faults are found on the first page, so only one request goes out.
        Assert.Equal(fault == ResellerClubApiFault.SearchTooLong ? 20 : 1, registrar.Requests.Count);
    }

    [Fact]
    public async Task FindOrderIdTakesTheExactNameOnly()
    {
        // Row 1 only ends with the wanted name. Row 2 equals it once trimmed and lower-cased, and
        // that is the one taken.
        const string rows = "{\"recsindb\":\"2\",\"1\":{\"entity.description\":\"myshop.com\",\"orders.orderid\":\"8\"},"
            + "\"2\":{\"entity.description\":\"Shop.com \",\"orders.orderid\":\"7\"}}";
        ResellerClubApiClient client = ClientOver(new Scripted(_ => Scripted.Reply(HttpStatusCode.OK, rows)));

        var exact = await client.FindOrderIdAsync("shop.com", default);
        // hop.com ends both names but equals neither, so it is NotFound rather than a partial
        // match.
        var part = await client.FindOrderIdAsync("hop.com", default);

        Assert.Equal("7", exact.Value);
        Assert.Equal(ResellerClubOutcome.NotFound, part.Outcome);
    }

    /// <summary>
    /// Each case swaps one field of DetailFields: an order id other than the requested 7, a blank
    /// domain name, a status the reader does not know, and an endtime that is not a number of Unix
    /// seconds.
    /// </summary>
    [Theory]
    [InlineData("\"orderid\":\"8\"", ResellerClubApiFault.WrongOrder)]
    [InlineData("\"domainname\":\" \"", ResellerClubApiFault.MissingDomainName)]
    [InlineData("\"currentstatus\":\"Frozen\"", ResellerClubApiFault.UnknownOrderStatus)]
    [InlineData("\"endtime\":\"next year\"", ResellerClubApiFault.InvalidExpiry)]
    public void DomainReaderRefusesDetailsItCannotTrust(string replaced, ResellerClubApiFault fault)
    {
        // key is the quoted field name up to the colon, e.g. "orderid" with its quotes, so the
        // filter drops that field by prefix and appends the replacement.
        string key = replaced[..replaced.IndexOf(':')];
        string details = string.Join(',', DetailFields.Where(field => !field.StartsWith(key)).Append(replaced));

        var failure = Assert.Throws<ResellerClubApiException>(() => ResellerClubDomainReader.Read(Json("{" + details + "}"), "7"));

        Assert.Equal(fault, failure.Fault);
    }

    [Fact]
    public void DomainReaderStopsTheNameserversAtTheFirstBlankSlotAndTakesTheLockFromTheOrderStatus()
    {
        // ns2 is empty, so ns3 is never read even though it is set. The lock is true only when
        // orderstatus holds transferlock, and resellerlock alone reads as unlocked.
        string details = "{" + string.Join(',', DetailFields) + ",\"ns1\":\"ns1.a.example\",\"ns2\":\"\",\"ns3\":\"ns3.a.example\",\"orderstatus\":[\"resellerlock\",\"transferlock\"]}";

        ResellerClubDomain domain = ResellerClubDomainReader.Read(Json(details), "7");
        ResellerClubDomain unlocked = ResellerClubDomainReader.Read(Json("{" + string.Join(',', DetailFields) + ",\"orderstatus\":[\"resellerlock\"]}"), "7");

        Assert.Equal(["ns1.a.example"], domain.Nameservers);
        Assert.Equal((true, false), (domain.RegistrarLock, unlocked.RegistrarLock));
        // currentstatus InActive reads as Pending, and endtime is taken as Unix seconds.
        Assert.Equal((ResellerClubDomainStatus.Pending, DateTimeOffset.FromUnixTimeSeconds(1800000000)), (domain.Status, domain.ExpiresAt));
    }

    /// <summary>
    /// A currency symbol, a two-letter code and null all give MissingCurrency. The padded
    /// lower-case code in the last assertion is trimmed and upper-cased.
    /// </summary>
    [Theory]
    [InlineData("$")]
    [InlineData("US")]
    [InlineData(null)]
    public void PricingNeedsAThreeLetterCurrency(string? currency)
    {
        var failure = Assert.Throws<ResellerClubApiException>(() => ResellerClubPricingReader.ReadCurrency(Json(JsonSerializer.Serialize(new { accountingcurrencysymbol = currency }))));

        Assert.Equal(ResellerClubApiFault.MissingCurrency, failure.Fault);
        Assert.Equal("USD", ResellerClubPricingReader.ReadCurrency(Json("{\"accountingcurrencysymbol\":\" usd\"}")));
    }

    /// <summary>
    /// In order: a product with no tldlist; one TLD under two products once case and the leading
    /// dot are ignored; a price with a decimal comma; a year key that is not a number; and costs
    /// only for a product absent from the products list, which leaves no priced TLD at all.
    /// </summary>
    [Theory]
    [InlineData("{\"dom\":{}}", "{\"dom\":{\"addnewdomain\":{\"1\":\"9.50\"}}}", ResellerClubApiFault.MissingTldList)]
    [InlineData("{\"dom\":{\"tldlist\":[\"com\"]},\"other\":{\"tldlist\":[\".COM\"]}}", "{\"dom\":{\"renewdomain\":{\"1\":\"9.50\"}},\"other\":{\"renewdomain\":{\"1\":\"8\"}}}", ResellerClubApiFault.DuplicateTld)]
    [InlineData("{\"dom\":{\"tldlist\":[\"com\"]}}", "{\"dom\":{\"addnewdomain\":{\"1\":\"9,50\"}}}", ResellerClubApiFault.InvalidPrice)]
    [InlineData("{\"dom\":{\"tldlist\":[\"com\"]}}", "{\"dom\":{\"addnewdomain\":{\"one\":\"9.50\"}}}", ResellerClubApiFault.InvalidPrice)]
    [InlineData("{\"dom\":{\"tldlist\":[\"com\"]}}", "{\"other\":{\"addnewdomain\":{\"1\":\"9.50\"}}}", ResellerClubApiFault.EmptyPriceList)]
    public void PricingRefusesAPriceListItCannotTrust(string products, string costs, ResellerClubApiFault fault)
    {
        var failure = Assert.Throws<ResellerClubApiException>(() => ResellerClubPricingReader.Read("USD", Json(products), Json(costs)));

        Assert.Equal(fault, failure.Fault);
    }

    [Fact]
    public async Task CheckAvailabilityThrowsOnAStatusItDoesNotKnow()
    {
        // The status is outside those the plug-in knows, so it throws rather than guessing free or
        // taken.
        Panel panel = new(_ => new Scripted(_ => Scripted.Reply(HttpStatusCode.OK, "{\"shop.com\":{\"status\":\"pending\"}}")));

        var failure = await Assert.ThrowsAsync<ResellerClubApiException>(() => panel.Plugin.CheckAvailabilityAsync(new(Panel.Connection, "shop.com"), default));

        Assert.Equal(ResellerClubApiFault.UnknownAvailability, failure.Fault);
    }

    [Fact]
    public async Task ARenewalWhoseExpiryDidNotMoveIsNotReportedDone()
    {
        // Only renew.json is answered here, with a bare {}. Other requests get null from this
        // function and are left to registrar, which holds the order. The renewal therefore reports
        // success, but the read-back expiry has not moved, and the job fails with
        // RenewalNotVisible.
        Panel panel = new(registrar => new Scripted(
            request => request.RequestUri!.AbsolutePath.EndsWith("/renew.json", StringComparison.Ordinal) ? Scripted.Reply(HttpStatusCode.OK, "{}") : null,
            registrar));
        RegistrarDomain domain = await panel.HeldAsync("shop.com");

        var failure = await Assert.ThrowsAsync<ResellerClubApiException>(() => panel.Plugin.RenewAsync(new(Panel.Connection, domain, 1, null), default));

        Assert.Equal(ResellerClubApiFault.RenewalNotVisible, failure.Fault);
    }

    [Fact]
    public async Task TestConnectionAnswersUnreachableWhenTheRegistrarCannotBeReached()
    {
        // The HttpRequestException becomes the Unreachable outcome instead of escaping
        // TestConnectionAsync.
        Panel panel = new(_ => new Scripted(_ => throw new HttpRequestException("connection refused")));

        var result = await panel.Plugin.TestConnectionAsync(new(Panel.Connection), default);

        Assert.Equal(PanelConnectionOutcome.Unreachable, result.Outcome);
    }

    [Fact]
    public void ContactGoesOutWithASplitPhoneAndNoCompanyAndComesBackTheSame()
    {
        // ToFields splits the phone into phone-cc and phone, sends the absent company as "Not
        // Applicable", and writes no address-line-2 key for an empty second line.
        Dictionary<string, string> fields = ResellerClubContactMapper.ToFields(Panel.Holder).ToDictionary();
        // The row maps the sent fields onto the names the registrar reads back with (emailaddr,
        // zip, telnocc, telno), so FromWire must rebuild Panel.Holder exactly.
        string row = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["name"] = fields["name"], ["company"] = fields["company"], ["emailaddr"] = fields["email"],
            ["address1"] = fields["address-line-1"], ["city"] = fields["city"], ["state"] = fields["state"],
            ["zip"] = fields["zipcode"], ["country"] = fields["country"], ["telnocc"] = fields["phone-cc"], ["telno"] = fields["phone"],
        });

        Assert.Equal(("44", "2071234567", "Not Applicable"), (fields["phone-cc"], fields["phone"], fields["company"]));
        Assert.False(fields.ContainsKey("address-line-2"));
        Assert.Equal(Panel.Holder, ResellerClubContactMapper.FromWire(Json(row), ""));
    }

    [Fact]
    public void PasswordsHoldEveryClassAndNoLookAlikes()
    {
        // Fifty rounds make it unlikely that a class passes by chance. Each password is 15
        // characters, holds upper, lower and digit, and never uses 0, O, 1, l or I.
        for (int round = 0; round < 50; round++)
        {
            string password = ResellerClubPasswords.Generate();

            Assert.Equal(15, password.Length);
            Assert.Contains(password, char.IsAsciiLetterUpper);
            Assert.Contains(password, char.IsAsciiLetterLower);
            Assert.Contains(password, char.IsAsciiDigit);
            Assert.DoesNotContain(password, character => "0O1lI".Contains(character));
        }
    }

    /// <summary>
    /// The smallest valid detail set: order 7, a mixed-case name, status InActive and an endtime in
    /// Unix seconds. Tests replace or extend single fields of it.
    /// </summary>
    private static readonly string[] DetailFields =
    [
        "\"orderid\":\"7\"", "\"domainname\":\"Shop.com\"", "\"currentstatus\":\"InActive\"", "\"endtime\":\"1800000000\"",
    ];

    /// <summary>
    /// Clone gives an element that stays usable without the JsonDocument, which is not kept.
    /// </summary>
    private static ResellerClubJsonObject Json(string json) => new(JsonDocument.Parse(json).RootElement.Clone());

    /// <summary>
    /// Uses the system clock; the timeout test builds its sender by hand so it can drive time
    /// itself.
    /// </summary>
    private static ResellerClubSender SenderOver(Func<HttpRequestMessage, HttpResponseMessage?> answer)
        => new(new HttpClient(new Scripted(answer)), Endpoint, NullLogger.Instance, TimeProvider.System);

    private static ResellerClubApiClient ClientOver(HttpMessageHandler handler)
        => new(new HttpClient(handler), Endpoint, NullLogger.Instance, TimeProvider.System);

    /// <summary>Never answers; waits until the request is cancelled.</summary>
    private sealed class Silent : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Task.Delay with Timeout.Infinite ends only by throwing once ct is cancelled, which
            // is how the sender's timeout reaches this handler. The throw after it is never
            // reached.
            await Task.Delay(Timeout.Infinite, ct);
            throw new InvalidOperationException();
        }
    }
}
