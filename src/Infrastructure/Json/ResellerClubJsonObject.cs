namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Json;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

// Lets a JSON node be asked for by name, with every value the plugin needs read as the text the registrar
// used for it.
internal sealed class ResellerClubJsonObject(JsonElement element)
{
    /// <summary>
    /// Booleans are given as these words, so Flag reads a JSON true and the string "true" alike.
    /// </summary>
    private const string TrueWord = "true";

    private const string FalseWord = "false";

    /// <summary>
    /// Child, Texts and Members check this first, so asking a list or a scalar for a name gives
    /// null or empty rather than throwing from TryGetProperty.
    /// </summary>
    public bool IsObject => element.ValueKind == JsonValueKind.Object;

    // The value of a scalar node as the text the registrar used for it. A node that holds something else
    // has no such value.
    public string? Scalar() =>
        element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.True => TrueWord,
            JsonValueKind.False => FalseWord,
            _ => null,
        };

    // The named value as the text the registrar used for it. Null when the node is missing or holds an
    // object or a list.
    public string? Text(string name) =>
        Child(name)?.Scalar();

    // The named whole number. Null when the value is missing or is not a whole number.
    public long? Number(string name) =>
        long.TryParse(Text(name), NumberStyles.None, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    // The named value as a decision of the registrar's. Null when the value is missing or says something
    // else than true or false.
    public bool? Flag(string name)
    {
        // Text accepts a string or a JSON boolean, so "TRUE", "true" and true all give true, while
        // 1 or "yes" gives null.
        var text = Text(name);

        if (string.Equals(text, TrueWord, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.Equals(text, FalseWord, StringComparison.OrdinalIgnoreCase)
            ? false
            : null;
    }

    // The named section of the reply. Null when the section is absent.
    public ResellerClubJsonObject? Child(string name) =>
        IsObject && element.TryGetProperty(name, out var child)
            ? new ResellerClubJsonObject(child)
            : null;

    // The named list of texts. Null when the list is absent.
    public IReadOnlyList<string>? Texts(string name) =>
        IsObject
        && element.TryGetProperty(name, out var list)
        && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray()
                .Select(entry => new ResellerClubJsonObject(entry).Scalar())
                .OfType<string>()
                .ToList()
            : null;

    // Every named value of the reply as a section of its own, in the order the registrar wrote them.
    public IReadOnlyList<KeyValuePair<string, ResellerClubJsonObject>> Members() =>
        IsObject
            ? element.EnumerateObject()
                .Select(member => KeyValuePair.Create(member.Name, new ResellerClubJsonObject(member.Value)))
                .ToList()
            : [];

    // The sections of the reply that are sections, in the order the registrar wrote them.
    public IReadOnlyList<ResellerClubJsonObject> Objects() =>
        Members().Select(member => member.Value).Where(value => value.IsObject).ToList();
}
