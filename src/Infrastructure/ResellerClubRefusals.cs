namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure;

using System;
using System.Collections.Generic;
using global::Hostpanel.Sdk.Plugins.Enums;

// Turns the message the registrar sends with an ERROR reply into the kind of refusal the plugin reports.
internal static class ResellerClubRefusals
{
    private const char FullStop = '.';

    // Catalogue of the messages the registrar sends with an ERROR reply that the plugin has been seen to
    // meet. Anything not listed is reported as Unknown.
    private static readonly Dictionary<string, RegistrarRefusalReason> Known = new(StringComparer.OrdinalIgnoreCase)
    {
        // The account used does not have permission for the action.
        ["Access Denied. You are not allowed to perform this action"] = RegistrarRefusalReason.Unauthorized,
    };

    // Maps the message to the refusal the plugin reports, ignoring a trailing full stop or white space.
    // Null when the message does not name a refusal the plugin knows.
    public static RegistrarRefusalReason? Classify(string? sentence)
    {
        // White space is trimmed before the full stop, so "... this action. " still matches.
        // TrimEnd drops every trailing full stop, not just one.
        var trimmed = sentence?.Trim().TrimEnd(FullStop);

        // A null message gives null, the same as a message that is not in the catalogue.
        return trimmed is not null && Known.TryGetValue(trimmed, out var reason) ? reason : null;
    }
}
