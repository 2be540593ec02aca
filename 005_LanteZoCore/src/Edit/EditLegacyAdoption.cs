/*
 * Holds the recorded identities, digests and working length for migrating a legacy private edit,
 * and checks only their shape through IsValid. IsValid requires every rule to pass: version 1 or
 * 2, a dashless Guid, five identity strings, three digest strings and a bounded length.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace LanteZo.Core.Edit;

/// <summary>Protected identities for migrating a pre-generation private edit.</summary>
/// <remarks>Construct only from regular content under the private storage manager. Equality ignores nothing.</remarks>
[DebuggerDisplay("EditLegacyAdoption(version={SourceVersion}, working={WorkingIdentity,nq})")]
public sealed record EditLegacyAdoption
{
    public int SourceVersion { get; init; }
    public string SourceId { get; init; } = "";
    public string RootIdentity { get; init; } = "";
    public string SessionIdentity { get; init; } = "";
    public string FilesIdentity { get; init; } = "";
    public string RecordIdentity { get; init; } = "";
    public string RecordSha256 { get; init; } = "";
    public string WorkingIdentity { get; init; } = "";
    public long WorkingLength { get; init; }
    public string WorkingSha256 { get; init; } = "";
    public string OriginDigest { get; init; } = "";

    /// <summary>
    /// The length bound is 0 to 1,073,741,824 bytes (1 GiB) inclusive; the default empty strings
    /// fail both helpers, so a record left uninitialised is invalid.
    /// </summary>
    internal bool IsValid => SourceVersion is 1 or 2
        && Guid.TryParseExact(SourceId, "N", out _)
        && new[] { RootIdentity, SessionIdentity, FilesIdentity, RecordIdentity,
            WorkingIdentity
        }.All(Identity)
        && new[] { RecordSha256, WorkingSha256, OriginDigest }.All(Digest)
        && WorkingLength is >= 0 and <= 1024L * 1024 * 1024;
    /// <summary>
    /// Accepts 1 to 256 characters, each printable ASCII from '!' to '~', so null, spaces and
    /// non-ASCII characters fail.
    /// </summary>
    private static bool Identity(string? value) => value is { Length: > 0 and <= 256 }
        && value.All(c => c is >= '!' and <= '~');
    /// <summary>
    /// Requires exactly 64 uppercase hex characters, the length of a hex SHA-256 digest; lowercase
    /// hex fails.
    /// </summary>
    private static bool Digest(string? value) => value is { Length: 64 }
        && value.All(c => c is (>= '0' and <= '9') or (>= 'A' and <= 'F'));
}
