namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Json;

using System;
using System.Text.Json;
using Domain;

// Reads a reply from ResellerClub.net into the shape the plugin consumes, failing closed when the body is
// not the JSON the API promises.
internal static class ResellerClubReplyReader
{
    // Reads the reply, raising when there is no JSON reply at all.
    public static ResellerClubReply Read(string path, int httpStatus, string body) =>
        TryRead(body)
        ?? throw new ResellerClubApiException(path, httpStatus, Domain.Enums.ResellerClubApiFault.NotJson);

    public static ResellerClubReply? TryRead(string body)
    {
        JsonDocument doc;

        try
        {
            // An empty body also throws JsonException, so it reads as no reply.
            doc = JsonDocument.Parse(body);
        }
        catch (JsonException)
        {
            return null;
        }

        using (doc)
        {
            // Cloned so the root outlives the document, which is disposed at the end of this
            // block.
            var root = new ResellerClubJsonObject(doc.RootElement.Clone());

            var isError = string.Equals(root.Text("status"), "error", StringComparison.OrdinalIgnoreCase);

            // The refusal text comes from message, else error, and is kept only when status says
            // error.
            var errorText = root.Text("message") ?? root.Text("error");

            return new ResellerClubReply(root, isError ? errorText : null, isError);
        }
    }
}
