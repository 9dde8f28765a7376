namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain;

using System;
using Enums;

// Thrown when the registrar could not be asked, or did not answer in a form the plugin can act on.
public sealed class ResellerClubApiException : Exception
{
    // A failure raised while judging the registrar's own answer rather than while waiting for one.
    public const int NoHttpStatus = 0;

    /// <summary>
    /// Unusable reports 200 because the answer did arrive, so the message reads "failed with HTTP
    /// 200" rather than "without an answer".
    /// </summary>
    private const int HttpOk = 200;

    public ResellerClubApiException(string path, int httpStatus, ResellerClubApiFault fault)
        : base(Describe(path, httpStatus, fault))
    {
        Path = path;
        HttpStatus = httpStatus;
        Fault = fault;
    }

    public string Path { get; }

    public int HttpStatus { get; }

    public ResellerClubApiFault Fault { get; }

    // A failure the registrar's answer is the reason for.
    public static ResellerClubApiException Unusable(string path, ResellerClubApiFault fault)
    {
        return new ResellerClubApiException(path, HttpOk, fault);
    }

    // A failure raised without the registrar's answer in hand.
    public static ResellerClubApiException Unusable(ResellerClubApiFault fault)
    {
        return new ResellerClubApiException(null!, HttpOk, fault);
    }

    // A failure raised because no answer arrived.
    public static ResellerClubApiException NoAnswer(string path, ResellerClubApiFault fault)
    {
        // 0 is NoHttpStatus, which makes Describe write "failed without an answer".
        return new ResellerClubApiException(path, NoHttpStatus, fault);
    }

    private static string Describe(string? path, int httpStatus, ResellerClubApiFault fault)
    {
        // A null path names only the registrar, as in "ResellerClub failed with HTTP 200:
        // NotJson."
        var subject = path is null ? "ResellerClub" : "ResellerClub " + path;

        return httpStatus == NoHttpStatus
            ? $"{subject} failed without an answer: {fault}."
            : $"{subject} failed with HTTP {httpStatus}: {fault}.";
    }
}
