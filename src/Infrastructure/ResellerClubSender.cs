namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure;

using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Domain.Enums;
using global::Hostpanel.Sdk.Plugins.Enums;
using global::Hostpanel.Sdk.Plugins.Http;
using Json;
using Microsoft.Extensions.Logging;
using Configuration;
using Domain;

// The one set of rules every request to ResellerClub.net follows, so each registrar service only decides
// which call to make.
internal sealed class ResellerClubSender(
    HttpClient http,
    ResellerClubEndpoint endpoint,
    ILogger logger,
    TimeProvider time)
{
    private const string JsonMediaType = "application/json";

    // The lowest status of a server failure. Below it the reply is read; at or above it only a reply that
    // reports a refusal counts as an answer.
    private const int ServerErrorFloor = 500;

    public const int MaxBodyBytes = 16 * 1024 * 1024;

    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(60);

    private readonly PluginHttp _plugin = new(time);

    // Sends one request and says what came back, or stays silent while trying again could help.
    public async Task<ResellerClubResult<ResellerClubReply>> SendAsync(
        ResellerClubCall call,
        CancellationToken ct)
    {
        // Stays NoHttpStatus until a response arrives, so a failure before then carries no HTTP
        // status into the exception.
        var status = ResellerClubApiException.NoHttpStatus;

        try
        {
            using var message = Build(call);
            using var response = await _plugin.SendAsync(http, message, CallTimeout, ct);
            status = (int)response.StatusCode;

            // Checked before any status is acted on, so a reply that ended up on another host is
            // never read as the registrar's.
            PluginHttp.EnsureFinalHost(response, endpoint.BaseAddress);

            // 401 and 403 count as the account lacking permission, and their body is never read.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                logger.LogWarning("ResellerClub {Path} was not allowed (HTTP {Status}).", call.Path, status);

                return ResellerClubResult<ResellerClubReply>.Refused(RegistrarRefusalReason.Unauthorized);
            }

            // The registrar is limiting how many requests it takes.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
            {
                // Thrown rather than returned as a refusal, like the other outcomes that are not
                // an answer.
                throw new ResellerClubApiException(call.Path, status, ResellerClubApiFault.RateLimited);
            }

            // The cap is 16 * 1024 * 1024 = 16,777,216 bytes.
            var body = await _plugin.ReadBoundedAsync(response, MaxBodyBytes, CallTimeout, ct);

            // Decoded as UTF-8 whatever charset the response declares.
            return Interpret(call, Encoding.UTF8.GetString(body), response);
        }
        catch (PluginHttpException failure)
        {
            // Only PluginHttpException is mapped. Other exceptions, including the
            // ResellerClubApiException thrown above, pass through unchanged.
            throw Failed(failure, call, status);
        }
    }

    private HttpRequestMessage Build(ResellerClubCall call)
    {
        // Reads go as GET with the signed fields in the query, and everything else as a signed
        // form POST. Both carry the account and key.
        var message = call.ReadOnly
            ? new HttpRequestMessage(HttpMethod.Get, endpoint.ReadAddressOf(call.Path, call.Fields))
            : new HttpRequestMessage(HttpMethod.Post, endpoint.AddressOf(call.Path))
            {
                Content = new FormUrlEncodedContent(endpoint.Sign(call.Fields)),
            };

        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));

        return message;
    }

    // Maps a problem with getting an answer to the failure the plugin reports for it.
    private ResellerClubApiException Failed(PluginHttpException failure, ResellerClubCall call, int status)
    {
        // ForeignHost and TooLarge keep the status that was received. Timeouts and transport
        // failures report NoHttpStatus, as no response arrived.
        switch (failure.Fault)
        {
            case PluginHttpFault.ForeignHost:
                return new ResellerClubApiException(call.Path, status, ResellerClubApiFault.ForeignHost);

            case PluginHttpFault.TooLarge:
                return new ResellerClubApiException(call.Path, status, ResellerClubApiFault.TooLarge);

            case PluginHttpFault.TimedOut:
                logger.LogWarning("ResellerClub {Path} did not answer in time.", call.Path);

                return ResellerClubApiException.NoAnswer(call.Path, ResellerClubApiFault.Timeout);

            default:
                logger.LogWarning("ResellerClub {Path} could not be reached.", call.Path);

                return ResellerClubApiException.NoAnswer(call.Path, ResellerClubApiFault.Transport);
        }
    }

    // Reads the reply and decides what to say about it. Server failures are handled first, as their body
    // need not be a reply at all.
    private ResellerClubResult<ResellerClubReply> Interpret(
        ResellerClubCall call,
        string body,
        HttpResponseMessage response)
    {
        var status = (int)response.StatusCode;

        // 5xx is checked before parsing, because a failure page need not be JSON and must not be
        // reported as NotJson.
        if (status >= ServerErrorFloor)
        {
            return RefuseServerError(call, body, status);
        }

        // The registrar's replies are the usual case; one that is not a message at all is reported as such.
        var reply = ResellerClubReplyReader.Read(call.Path, status, body);

        // A refusal is honoured at any status below 500, so a 4xx that carries one is a refusal
        // rather than UnexpectedStatus.
        if (reply.IsError)
        {
            return Refuse(call, reply, status);
        }

        // A status the registrar did not send with a reply.
        if (!response.IsSuccessStatusCode)
        {
            throw new ResellerClubApiException(call.Path, status, ResellerClubApiFault.UnexpectedStatus);
        }

        // Nothing is reported from the reply: each service reads what it asked for.
        return ResellerClubResult<ResellerClubReply>.Ok(reply);
    }

    // Turns an answer with a failure status into whatever it means. Taken as a refusal only when the
    // registrar's own reply reports one.
    private ResellerClubResult<ResellerClubReply> RefuseServerError(
        ResellerClubCall call,
        string body,
        int status)
    {
        // TryRead, not Read, so a body that is not JSON ends as ServerError rather than NotJson.
        var reply = ResellerClubReplyReader.TryRead(body);

        if (reply is { IsError: true })
        {
            return Refuse(call, reply, status);
        }

        throw new ResellerClubApiException(call.Path, status, ResellerClubApiFault.ServerError);
    }

    // Turns a refusal in the reply into the kind of refusal the plugin reports for it.
    private ResellerClubResult<ResellerClubReply> Refuse(
        ResellerClubCall call,
        ResellerClubReply reply,
        int status)
    {
        var reason = ResellerClubRefusals.Classify(reply.ErrorText);

        if (reason is { } known)
        {
            logger.LogInformation("ResellerClub {Path} was refused ({Reason}).", call.Path, known);

            return ResellerClubResult<ResellerClubReply>.Refused(known);
        }

        // The status is logged so unlisted refusals can be told apart. The refusal text itself is
        // not logged.
        logger.LogWarning(
            "ResellerClub {Path} was refused with HTTP {Status} for a reason the plugin does not know ({Reason}).",
            call.Path,
            status,
            RegistrarRefusalReason.Unknown);

        return ResellerClubResult<ResellerClubReply>.Refused(RegistrarRefusalReason.Unknown);
    }
}
