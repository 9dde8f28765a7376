// The host's part: it creates the registrar plug-in on the host transport over the registrar
// stand-in, and runs jobs on it for the domain name given on the command line.
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.ResellerClub.Application;
using ResellerClubApi;

// Takes one domain name from the command line and runs a fixed sequence of registrar jobs on it
// through the plug-in, printing each result's outcome, value and reason. The registrar account is
// an in-memory handler built here, with one product covering com, net and org, and the plug-in
// reaches it through PanelTransport. Later jobs depend on earlier ones: the registered order's id
// becomes the domain reference, and the expiry read back is passed on to the renewal.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- <domain name>");
    // Exit code 2 marks wrong usage, 1 marks a registration that yielded no order, and 0 means the
    // sequence ran to its end, whatever the single outcomes were.
    return 2;
}

string domainName = args[0];
// One year costs 9.50 and two years 19.00, and this one table serves as the register, transfer and
// renew prices.
Dictionary<int, decimal> prices = new() { [1] = 9.50m, [2] = 19.00m };
using ResellerClubApiHandler registrar = new(
    "reseller-1",
    "example-key",
    "USD",
    new Dictionary<string, ProductPrices> { ["domcno"] = new(["com", "net", "org"], prices, prices, prices) },
    ["ns1.example-dns.net", "ns2.example-dns.net"]);

IRegistrarOperationsPlugin plugin = new ResellerClubRegistrar(
    new ConfigurationBuilder().Build(),
    NullLogger<ResellerClubRegistrar>.Instance,
    new PanelTransport(registrar));
// Carries the same account id and key the handler was built with; the handler answers any request
// that carries other credentials with an error.
RegistrarConnection connection = new("reseller-1", "example-key", null, TestMode: true);
RegistrarContact contact = new(
    "Ada", "Lovelace", null, "ada@example.org", "+44.2071234567",
    "1 Main Street", null, "London", "Greater London", "SW1A 1AA", "GB");
CancellationToken ct = CancellationToken.None;

var test = await plugin.TestConnectionAsync(new RegistrarTestConnectionContext(connection), ct);
Console.WriteLine($"TestConnection: {test.Outcome}, {test.Count} domains");

var availability = await plugin.CheckAvailabilityAsync(new RegistrarAvailabilityContext(connection, domainName), ct);
Console.WriteLine($"CheckAvailability: {availability.Outcome} {availability.Value} {availability.Reason}");

var order = await plugin.RegisterAsync(
    new RegistrarRegisterContext(connection, domainName, 1, contact, new RegistrarRoleContacts(), [], WhoisPrivacy: false, AutoRenew: true), ct);
Console.WriteLine($"Register: {order.Outcome} {order.Value} {order.Reason}");
if (order.Value is null)
{
    return 1;
}

// From here on, jobs find the domain by the order id that the registration returned.
RegistrarDomain domain = new(domainName, order.Value.Id);
var active = await plugin.CheckDomainActiveAsync(new RegistrarDomainContext(connection, domain), ct);
Console.WriteLine($"CheckDomainActive: {active.Outcome} {active.Value} {active.Reason}");

RegistrarDnsRecord www = new(null, RegistrarDnsRecordType.A, "www", "192.0.2.10", 3600, null);
var added = await plugin.AddDnsRecordAsync(new RegistrarDnsRecordContext(connection, domain, www), ct);
Console.WriteLine($"AddDnsRecord: {added.Outcome} {added.Reason}");

var records = await plugin.GetDnsRecordsAsync(new RegistrarDomainContext(connection, domain), ct);
Console.WriteLine($"GetDnsRecords: {records.Outcome} {records.Reason}");
foreach (RegistrarDnsRecord record in records.Value ?? [])
{
    Console.WriteLine($"  {record.Type} {record.Host} {record.Value} ttl {record.Ttl}");
}

// If the activity check gave no order, the current expiry is passed as null.
var renewed = await plugin.RenewAsync(new RegistrarRenewContext(connection, domain, 1, active.Value?.ExpiresAt), ct);
Console.WriteLine($"Renew: {renewed.Outcome} {renewed.Value} {renewed.Reason}");

var pricing = await plugin.GetTldPricingAsync(new RegistrarPricingContext(connection), ct);
Console.WriteLine($"GetTldPricing: {pricing.Outcome} {pricing.Reason}");
foreach (RegistrarTldPricing tld in pricing.Value ?? [])
{
    Console.WriteLine($"  .{tld.Tld}: register {string.Join(", ", tld.Register.Select(price => $"{price.Key}y {price.Value} {tld.Currency}"))}");
}

return 0;
