using Hostpanel.Sdk.Plugins.Enums;
using Renrelia.Hostpanel.Plugins.ResellerClub.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Domain;

/// <summary>
/// The answer a ResellerClub query makes: the data it returns, or that nothing matched, or that
/// ResellerClub turned the request down. An operation in the middle of several forks on it, so
/// the three are kept apart instead of meaning one negative result in each place.
/// </summary>
public sealed class ResellerClubResult<T> : ResellerClubAnswer
{
    private readonly T? _value;

    /// <summary>
    /// Private, so an answer is made only through the three factories and its outcome, value and
    /// reason always agree.
    /// </summary>
    private ResellerClubResult(ResellerClubOutcome outcome, T? value, RegistrarRefusalReason? reason)
        : base(outcome, reason)
    {
        _value = value;
    }

    /// <summary>
    /// The data the answer carries. Only on an answer whose outcome is Ok.
    /// </summary>
    public T Value =>
        Outcome == ResellerClubOutcome.Ok && _value is not null
            ? _value
            : throw new InvalidOperationException("An answer that is not Ok has no value.");

    /// <summary>An answer carrying the data it was asked for.</summary>
    public static ResellerClubResult<T> Ok(T value) =>
        new(ResellerClubOutcome.Ok, value, reason: null);

    /// <summary>An answer that found nothing for what it was asked about.</summary>
    public static ResellerClubResult<T> NotFound() =>
        new(ResellerClubOutcome.NotFound, value: default, reason: null);

    /// <summary>An answer in which ResellerClub turned the request down.</summary>
    public static ResellerClubResult<T> Refused(RegistrarRefusalReason reason) =>
        new(ResellerClubOutcome.Refused, value: default, reason);

    /// <summary>
    /// Turns the failure of an operation that fork on by the typed answers into the failing
    /// answer it carries, keeping the reason a refusal came with.
    /// </summary>
    public static ResellerClubResult<T> Unfinished(ResellerClubAnswer failed)
    {
        if (failed.Outcome == ResellerClubOutcome.NotFound)
        {
            return NotFound();
        }

        // A refusal is carried into the new answer type with its reason kept.
        if (failed.Outcome == ResellerClubOutcome.Refused && failed.Refusal is { } reason)
        {
            return Refused(reason);
        }

        // Reached on an Ok answer, or on a refusal with no reason. Neither is a failure to pass
        // on.
        throw new InvalidOperationException(NoFailure);
    }
}
