using System;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure.Exceptions;

/// <summary>Raised when a ResellerClub call does not produce a usable answer.</summary>
public sealed class ResellerClubApiException : Exception
{
    /// <summary>Marks the absence of an HTTP status.</summary>
    public const int NoHttpStatus = 0;

    /// <summary>Records a failed ResellerClub call.</summary>
    /// <param name="path">The public API path that was called.</param>
    /// <param name="httpStatus">The HTTP status of the answer, or <see cref="NoHttpStatus"/>.</param>
    /// <param name="fault">The shape of the failure.</param>
    public ResellerClubApiException(string path, int httpStatus, ResellerClubApiFault fault) : base(Describe(path, httpStatus, fault))
    {
        Path = path;
        HttpStatus = httpStatus;
        Fault = fault;
    }

    /// <summary>Gets the public API path that was called.</summary>
    public string Path { get; }

    /// <summary>Gets the HTTP status of the answer, when there was one.</summary>
    public int HttpStatus { get; }

    /// <summary>Gets the shape of the failure.</summary>
    public ResellerClubApiFault Fault { get; }

    /// <summary>Builds a fault for an answer the platform could not use.</summary>
    /// <param name="path">The public API path that was called.</param>
    /// <param name="fault">The shape of the failure.</param>
    /// <returns>The fault.</returns>
    public static ResellerClubApiException Unusable(string path, ResellerClubApiFault fault)
    {
        // An answer did arrive, so 200 is recorded rather than NoHttpStatus, and the message reads
        // "failed with HTTP 200".
        return new ResellerClubApiException(path, 200, fault);
    }

    /// <summary>Builds a fault for a call that produced no answer at all.</summary>
    /// <param name="path">The public API path that was called.</param>
    /// <param name="fault">The shape of the failure.</param>
    /// <returns>The fault.</returns>
    public static ResellerClubApiException NoAnswer(string path, ResellerClubApiFault fault)
    {
        return new ResellerClubApiException(path, NoHttpStatus, fault);
    }

    /// <summary>
    /// Static because it runs inside the base constructor call, before Path, HttpStatus and Fault
    /// are set, so it works only from its arguments.
    /// </summary>
    private static string Describe(string path, int httpStatus, ResellerClubApiFault fault)
    {
        // A status of 0 selects the no-answer wording, e.g. "ResellerClub {path} failed without an
        // answer: {fault}."; any other value is printed as given.
        return httpStatus == NoHttpStatus
            ? $"ResellerClub {path} failed without an answer: {fault}."
            : $"ResellerClub {path} failed with HTTP {httpStatus}: {fault}.";
    }
}
