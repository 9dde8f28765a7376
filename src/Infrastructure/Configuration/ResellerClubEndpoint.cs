namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Configuration;

using System;
using System.Collections.Generic;
using System.Linq;
using global::Hostpanel.Sdk.Plugins.Registrar;

// Where the requests go and how they are signed: the account to use, its secret, and the address of the
// ResellerClub API they reach.
internal sealed class ResellerClubEndpoint
{
    private const char PathSeparator = '/';

    /// <summary>
    /// LiveAddress and TestAddress are constants, so they are set before this runs even though they
    /// are declared below. Only these two hosts are accepted.
    /// </summary>
    private static readonly string[] VendorHosts =
    [
        new Uri(LiveAddress).Host,
        new Uri(TestAddress).Host,
    ];

    public const string LiveAddress = "https://httpapi.com/api/";
    public const string TestAddress = "https://test.httpapi.com/api/";

    private readonly string _userId;
    private readonly string _apiKey;

    private ResellerClubEndpoint(Uri baseAddress, string userId, string apiKey)
    {
        BaseAddress = baseAddress;
        _userId = userId;
        _apiKey = apiKey;
    }

    public Uri BaseAddress { get; }

    // Builds the endpoint for a connection, or returns null when it cannot. An address given by hand is
    // accepted only when it reaches ResellerClub.
    public static ResellerClubEndpoint? TryCreate(RegistrarConnection connection)
    {
        if (string.IsNullOrWhiteSpace(connection.AccountName)
            || string.IsNullOrWhiteSpace(connection.ApiKey))
        {
            return null;
        }

        // A blank ApiUrl falls back to the test or live address according to TestMode.
        var address = string.IsNullOrWhiteSpace(connection.ApiUrl)
            ? connection.TestMode ? TestAddress : LiveAddress
            : connection.ApiUrl.Trim();

        // Every request is a relative address off the base address, so it must keep ending at a directory.
        if (!address.EndsWith(PathSeparator))
        {
            address += PathSeparator;
        }

        // The vendor check runs on the address after the slash is added, so a hand-given address
        // is held to the same host, port and scheme rules.
        if (!Uri.TryCreate(address, UriKind.Absolute, out var resolved) || !IsVendorAddress(resolved))
        {
            return null;
        }

        return new ResellerClubEndpoint(resolved, connection.AccountName.Trim(), connection.ApiKey.Trim());
    }

    // The full address a request named by its path reaches.
    public Uri AddressOf(string path) => new(BaseAddress, path);

    // The address a query request goes to, carrying every value in the address itself.
    public Uri ReadAddressOf(string path, IEnumerable<KeyValuePair<string, string>> fields)
    {
        var query = string.Join(
            '&',
            Sign(fields).Select(field =>
                Uri.EscapeDataString(field.Key) + "=" + Uri.EscapeDataString(field.Value)));

        // The signed fields make up the whole query, and any query already on the address is
        // replaced.
        return new UriBuilder(AddressOf(path)) { Query = query }.Uri;
    }

    // Puts the account and its key in front of the values, so every request says who it comes from.
    public IReadOnlyList<KeyValuePair<string, string>> Sign(IEnumerable<KeyValuePair<string, string>> fields)
    {
        // auth-userid and api-key always come first. A field of the same name that is passed in is
        // added after them, not merged.
        var signed = new List<KeyValuePair<string, string>>
        {
            new("auth-userid", _userId),
            new("api-key", _apiKey),
        };

        signed.AddRange(fields);

        return signed;
    }

    /// <summary>
    /// Keeps the account and key out of any log that prints the endpoint.
    /// </summary>
    public override string ToString() => $"ResellerClubEndpoint {{ BaseAddress = {BaseAddress}, UserId = ***, ApiKey = *** }}";

    public static bool IsVendorAddress(Uri address) =>
        address.Scheme == Uri.UriSchemeHttps
        && address.IsDefaultPort
        && VendorHosts.Contains(address.Host, StringComparer.OrdinalIgnoreCase)
        && address.UserInfo.Length == 0
        && address.Query.Length == 0
        && address.Fragment.Length == 0;
}
