// Stand-in for the host panel's SDK (Hostpanel.Sdk.Base): only what the plug-in uses.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>The base the host's registrar plug-ins derive from.</summary>
public abstract class RegistrarProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
{
    /// <summary>The plug-in's logger.</summary>
    protected ILogger Logger { get; } = logger;
}

/// <summary>The host's HTTP transport, which hands each plug-in operation its client.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient();
}

/// <summary>The host's transport: clients over one message handler that the host keeps.</summary>
public sealed class PanelTransport(HttpMessageHandler handler) : IPanelTransport
{
    // The timeout is the plug-in's own (PluginHttp), so the client sets none of its own.
    public HttpClient CreateClient() => new(handler, disposeHandler: false) { Timeout = Timeout.InfiniteTimeSpan };
}
