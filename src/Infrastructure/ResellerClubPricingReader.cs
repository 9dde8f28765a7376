using System.Globalization;
using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;
using Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Json;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure;

/// <summary>
/// Joins the two queried price documents into the registrar's pricing rows. Every field the domain model could
/// depend on is required to be present and sensible, because a pricing row the model cannot trust is one that can
/// quietly misprice an order, so an unusable document is a hard failure rather than a partially-filled default.
/// </summary>
internal static class ResellerClubPricingReader
{
    private const int CurrencyLength = 3;
    private const char TldDot = '.';

    /// <summary>
    /// Reads the account currency. A missing or malformed value is deliberately not defaulted, so a document that
    /// cannot say what its figures are denominated in fails rather than pricing in a guessed currency.
    /// </summary>
    public static string ReadCurrency(ResellerClubJsonObject reseller)
    {
        string? text = reseller.Text("accountingcurrencysymbol")?.Trim().ToUpperInvariant();
        // The value must be exactly three ASCII letters after trimming and upper-casing, e.g. "
        // usd" becomes "USD". Anything else fails.
        if (text is null || text.Length != CurrencyLength || !text.All(char.IsAsciiLetter))
        {
            throw ResellerClubApiException.Unusable("resellers/details.json", ResellerClubApiFault.MissingCurrency);
        }

        return text;
    }

    /// <summary>
    /// Zips the suffix-keyed product document with the suffix-keyed cost document. Suffixes without costs are
    /// skipped rather than guessed, so the two documents agreeing is what puts a suffix on the menu.
    /// </summary>
    public static IReadOnlyList<RegistrarTldPricing> Read(
        string currency,
        ResellerClubJsonObject products,
        ResellerClubJsonObject costs)
    {
        Dictionary<string, RegistrarTldPricing> rows = new(StringComparer.Ordinal);

        foreach ((string suffix, ResellerClubJsonObject definition) in products.Members())
        {
            ResellerClubJsonObject? cost = costs.Child(suffix);
            ResellerClubJsonObject? registration = cost?.Child("addnewdomain");
            ResellerClubJsonObject? transfer = cost?.Child("addtransferdomain");
            ResellerClubJsonObject? renewal = cost?.Child("renewdomain");
            // A suffix is skipped only when all three actions are missing. One present is enough,
            // and the missing ones become empty price maps.
            if (registration is null && transfer is null && renewal is null)
            {
                continue;
            }

            IReadOnlyList<string>? names = definition.Texts("tldlist");
            // This check runs only after the cost check, so suffixes without costs are never
            // required to list names.
            if (names is null || names.Count <= 0)
            {
                throw ResellerClubApiException.Unusable("products/details.json", ResellerClubApiFault.MissingTldList);
            }

            // The same three maps are shared by every name in this suffix's list.
            Dictionary<int, decimal> registerPrices = Periods(registration);
            Dictionary<int, decimal> transferPrices = Periods(transfer);
            Dictionary<int, decimal> renewPrices = Periods(renewal);

            foreach (string tld in names.Select(Normalized))
            {
                // A name seen twice, whether within one suffix or across suffixes, fails the whole
                // read instead of one row replacing another.
                if (
                    !rows.TryAdd(
                        tld,
                        new RegistrarTldPricing(tld, currency, registerPrices, transferPrices, renewPrices)))
                {
                    throw ResellerClubApiException.Unusable(
                        "products/details.json",
                        ResellerClubApiFault.DuplicateTld);
                }
            }
        }

        // An empty result fails, so a caller never receives a blank price list.
        return rows.Count == 0
            ? throw ResellerClubApiException.Unusable("products/reseller-cost-price.json", ResellerClubApiFault.EmptyPriceList)
            : rows.Values.ToList();
    }

    private static string Normalized(string tld)
    {
        // For example, " ..COM" becomes "com", because every leading dot is removed.
        return tld.Trim().TrimStart(TldDot).ToLowerInvariant();
    }

    private static Dictionary<int, decimal> Periods(ResellerClubJsonObject? action)
    {
        Dictionary<int, decimal> prices = [];
        // A missing action yields an empty map rather than a failure.
        foreach ((string key, ResellerClubJsonObject entry) in action?.Members() ?? [])
        {
            // Years must be plain digits. Prices allow only a decimal point, so a sign, thousands
            // separator or exponent fails the whole read.
            bool validYear = int.TryParse(key, NumberStyles.None, CultureInfo.InvariantCulture, out int years);
            bool validPrice = decimal.TryParse(entry.Scalar(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal price);
            if (!validYear || !validPrice)
            {
                throw ResellerClubApiException.Unusable("products/reseller-cost-price.json", ResellerClubApiFault.InvalidPrice);
            }

            // The indexer is used, so a repeated year key keeps the last price.
            prices[years] = price;
        }

        return prices;
    }
}
