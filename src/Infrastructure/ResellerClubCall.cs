using System.Diagnostics.CodeAnalysis;

namespace Renrelia.Hostpanel.Plugins.ResellerClub.Infrastructure;

/// <summary>
/// One ResellerClub API operation with its fields already extracted from the registrar-facing command type,
/// so the adapter deals in registrar vocabulary while this class carries the wire vocabulary. Immutable.
/// </summary>
/// <param name="Path">The API path, e.g. "domains/suspend.json".</param>
/// <param name="Fields">Ordered form fields; repeated names are kept in order for multi-valued fields.</param>
/// <param name="ReadOnly">Whether the operation only reads data, which makes a retried call safe.</param>
[SuppressMessage(
    "Style",
    "IDE1006:Naming Styles",
    Justification = "Deliberately PascalCase to pair with the request/response records it is passed alongside.")]
internal sealed record ResellerClubCall(
    string Path,
    IReadOnlyList<KeyValuePair<string, string>> Fields,
    bool ReadOnly = false)
{
    /// <summary>Creates a write operation from inline fields.</summary>
    public static ResellerClubCall To(string path, params KeyValuePair<string, string>[] fields)
    {
        // ReadOnly stays false here, so an operation built this way counts as a write and is never
        // the retryable kind.
        return new ResellerClubCall(path, fields);
    }

    /// <summary>Creates a read-only operation from inline fields, which is the only kind that may be retried.</summary>
    public static ResellerClubCall Read(string path, params KeyValuePair<string, string>[] fields)
    {
        // Setting ReadOnly is what allows a retry, so use this only for operations that change
        // nothing on the account.
        return new ResellerClubCall(path, fields, ReadOnly: true);
    }

    /// <summary>Creates one named form field as a type-inferred key/value pair.</summary>
    public static KeyValuePair<string, string> Field(string name, string value)
    {
        // Field order in the list is kept, so repeated names stay in the sequence they were added.
        return new KeyValuePair<string, string>(name, value);
    }
}
