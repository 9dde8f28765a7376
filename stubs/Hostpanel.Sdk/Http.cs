// Stand-in for the host panel's SDK (Hostpanel.Sdk.Plugins.Http): the host's guarded HTTP helper.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>Why a request through <see cref="PluginHttp"/> failed.</summary>
public enum PluginHttpFault
{
    TimedOut,
    Transport,
    ForeignHost,
    TooLarge,
}

/// <summary>A request that failed before its answer could be used.</summary>
public sealed class PluginHttpException(PluginHttpFault fault, Exception? inner = null)
    : Exception($"The request failed: {fault}.", inner)
{
    public PluginHttpFault Fault { get; } = fault;
}

/// <summary>Sends a plug-in's requests with a timeout measured on the given clock, and reads bounded bodies.</summary>
public sealed class PluginHttp(TimeProvider time)
{
    private const int ChunkBytes = 80 * 1024;

    /// <summary>Sends the request; fails with TimedOut past the timeout and with Transport when the request cannot be made.</summary>
    public async Task<HttpResponseMessage> SendAsync(HttpClient http, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        using var timer = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        }
        catch (OperationCanceledException) when (timer.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut);
        }
        catch (HttpRequestException failure)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, failure);
        }
    }

    /// <summary>Fails with ForeignHost unless the response came from the base address's host.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri baseAddress)
    {
        if (!string.Equals(response.RequestMessage?.RequestUri?.Host, baseAddress.Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new PluginHttpException(PluginHttpFault.ForeignHost);
        }
    }

    /// <summary>Reads the body; fails with TooLarge past <paramref name="maxBytes"/> and with TimedOut past the timeout.</summary>
    public async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        if (response.Content.Headers.ContentLength > maxBytes)
        {
            throw new PluginHttpException(PluginHttpFault.TooLarge);
        }

        using var timer = new CancellationTokenSource(timeout, time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            await using Stream stream = await response.Content.ReadAsStreamAsync(linked.Token);
            using MemoryStream body = new();
            byte[] chunk = new byte[ChunkBytes];
            int read;
            while ((read = await stream.ReadAsync(chunk, linked.Token)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.TooLarge);
                }

                body.Write(chunk, 0, read);
            }

            return body.ToArray();
        }
        catch (OperationCanceledException) when (timer.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.TimedOut);
        }
        catch (IOException failure)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, failure);
        }
    }
}
