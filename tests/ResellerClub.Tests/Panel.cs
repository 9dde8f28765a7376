using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.ResellerClub.Application;
using ResellerClubApi;

namespace ResellerClub.Tests;

/// <summary>The host's part: the plug-in on the host transport over the registrar stand-in.</summary>
internal sealed class Panel
{
    public const string Account = "reseller-1";
    public const string Key = "secret-key";

    /// <summary>
    /// Default contact that RegisterAsync uses when the caller passes none.
    /// </summary>
    public static readonly RegistrarContact Holder = new(
        "Ada", "Lovelace", null, "ada@example.org", "+44.2071234567",
        "1 Main Street", null, "London", "Greater London", "SW1A 1AA", "GB");

    /// <summary>
    /// Every context built here carries this connection, which uses the same Account and Key that
    /// the Registrar below is built with.
    /// </summary>
    public static readonly RegistrarConnection Connection = new(Account, Key, null, TestMode: true);

    /// <summary>
    /// This one dictionary instance is reused in several price slots below.
    /// </summary>
    private static readonly Dictionary<int, decimal> Prices = new() { [1] = 9.50m, [2] = 18.00m };

    /// <param name="transport">What the host transport sends through, made over the stand-in; the stand-in itself by default.</param>
    public Panel(Func<ResellerClubApiHandler, HttpMessageHandler>? transport = null)
    {
        // The "domcno" product covers com and net, and it differs from Prices only in its second
        // table, where key 1 maps to 8.75 instead of 9.50.
        Registrar = new ResellerClubApiHandler(
            Account,
            Key,
            "USD",
            new Dictionary<string, ProductPrices>
            {
                ["domcno"] = new(["com", "net"], Prices, new Dictionary<int, decimal> { [1] = 8.75m }, Prices),
                ["dotorg"] = new(["org"], Prices, Prices, Prices),
            },
            ["ns1.parking.example", "ns2.parking.example"]);
        Plugin = new ResellerClubRegistrar(
            new ConfigurationBuilder().Build(),
            NullLogger<ResellerClubRegistrar>.Instance,
            new PanelTransport(transport?.Invoke(Registrar) ?? Registrar));
    }

    public ResellerClubApiHandler Registrar { get; }

    public IRegistrarOperationsPlugin Plugin { get; }

    /// <summary>
    /// Registers with Holder and no nameservers unless others are given, with WHOIS privacy off and
    /// auto-renew on.
    /// </summary>
    public Task<Hostpanel.Sdk.Plugins.Results.ValueResult<RegistrarOrder, RegistrarRefusalReason>> RegisterAsync(
        string name, int years = 1, RegistrarContact? contact = null, IReadOnlyList<string>? nameservers = null)
        => Plugin.RegisterAsync(
            new RegistrarRegisterContext(Connection, name, years, contact ?? Holder, new RegistrarRoleContacts(), nameservers ?? [], WhoisPrivacy: false, AutoRenew: true),
            CancellationToken.None);

    /// <summary>Registers the name and answers it as the host records it.</summary>
    public async Task<RegistrarDomain> HeldAsync(string name)
        => new(name, (await RegisterAsync(name)).Value!.Id);

    /// <summary>
    /// Single throws unless exactly one held order has the domain's RegistrarRef as its Id.
    /// </summary>
    public HeldOrder Order(RegistrarDomain domain) => Registrar.Orders.Single(order => order.Id == domain.RegistrarRef);

    public RegistrarDomainContext On(RegistrarDomain domain) => new(Connection, domain);
}
