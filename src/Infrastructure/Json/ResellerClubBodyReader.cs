using System.Net.Http;
using System.Text;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;
using Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Json;

/// <summary>
/// Bounded response-body reader: accepts the body only when its <c>Content-Length</c>
/// is declared and within budget, or when an unknown-length stream reads within it —
/// otherwise fails closed (<see cref="ResellerClubApiFault.TooLarge"/>).
/// </summary>
internal static class ResellerClubBodyReader
{
    /// <summary>Largest response body the client accepts: 16 MiB.</summary>
    public const int MaxBytes = 16 * 1024 * 1024;

    private const int ChunkBytes = 80 * 1024;

    public static async Task<string> ReadAsync(
        string path,
        int httpStatus,
        HttpContent content,
        CancellationToken ct)
    {
        // Rejects an oversized declared body before reading any of it.
        if (content.Headers.ContentLength is { } declared && declared > MaxBytes)
        {
            throw new ResellerClubApiException(path, httpStatus, ResellerClubApiFault.TooLarge);
        }

        await using Stream stream = await content.ReadAsStreamAsync(ct);
        using MemoryStream collected = new();
        byte[] chunk = new byte[ChunkBytes];
        int read = await stream.ReadAsync(chunk, ct);
        while (read > 0)
        {
            // Checked before writing, so the buffer never holds more than MaxBytes, even when
            // Content-Length is missing or understates the size. With 16 MiB minus 10 bytes
            // already held, an 80 KiB read throws.
            if (collected.Length + read > MaxBytes)
            {
                throw new ResellerClubApiException(path, httpStatus, ResellerClubApiFault.TooLarge);
            }

            collected.Write(chunk, 0, read);
            read = await stream.ReadAsync(chunk, ct);
        }

        // GetBuffer exposes spare capacity too, so Length bounds the decode. The cast cannot
        // overflow because Length never exceeds MaxBytes.
        return Encoding.UTF8.GetString(collected.GetBuffer(), 0, (int)collected.Length);
    }
}
