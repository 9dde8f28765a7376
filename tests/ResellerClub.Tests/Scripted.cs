using System.Net;
using System.Text;

namespace ResellerClub.Tests;

/// <summary>
/// Answers the plug-in's requests as a test scripts them, handing any it leaves unanswered to the
/// inner handler; it notes each request's method, address and body.
/// </summary>
internal sealed class Scripted(Func<HttpRequestMessage, HttpResponseMessage?> answer, HttpMessageHandler? inner = null) : HttpMessageHandler
{
    public List<(HttpMethod Method, Uri Uri, string Body)> Requests { get; } = [];

    public static HttpResponseMessage Reply(HttpStatusCode status, string body)
        => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add((request.Method, request.RequestUri!, request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct)));
        if (answer(request) is { } response)
        {
            response.RequestMessage ??= request;
            return response;
        }

        return await new HttpMessageInvoker(inner!, disposeHandler: false).SendAsync(request, ct);
    }
}
