/*
 * Records and exceptions that carry storage inspection and mutation outcomes: problems with a
 * kind, code and error flag, before and after observations of compression, EFS and object
 * identity, and EFS key evidence. StorageKeyWaitException carries a deferred action that a catcher
 * can run through Proceed.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

public sealed record StorageProblem(StorageReasonKind Kind, string Code,
    string Message, bool IsError);

public sealed record StorageMutationResult(
    StorageObservation Before, StorageObservation After, StorageEffect Effect,
    StorageProblem? Problem)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it stays false unless set in an object
    /// initializer, and positional deconstruction does not return it.
    /// </summary>
    public bool NativeCallAttempted { get; init; }
    [System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public StorageEfsResultKeys EfsKeys { get; init; }
}

/// <summary>
/// The base message is left unset; details live only in Problem, with the native failure, when
/// there is one, as the inner exception.
/// </summary>
public sealed class StorageInspectionException(StorageProblem Problem, Exception? inner = null) : IOException(null, inner)
{
    public StorageProblem Problem { get; } = Problem;
}

internal sealed class StorageKeyWaitException : IOException
{
    private readonly Action proceed;

    /// <summary>
    /// Unlike StorageInspectionException, this passes the problem's message to the base exception.
    /// </summary>
    internal StorageKeyWaitException(StorageProblem Problem, Action Proceed)
        : base(Problem.Message) { this.Problem = Problem; proceed = Proceed; }

    internal StorageProblem Problem { get; }

    /// <summary>
    /// Runs the delegate captured at construction each time it is called.
    /// </summary>
    internal void Proceed() => proceed();
}

public sealed record StorageObjectIdentity(ulong Volume, string ObjectId)
{
    public string? VolumeBinding { get; init; }
}

public sealed record StorageObservation(
    StorageObservationState Compression, StorageObservationState Efs,
    StorageObjectIdentity? Identity, bool IsDirectory, StorageProblem? Ineligible);

public sealed record StorageEfsKeyEvidence(
    string? InvokerSid, string? CertificateSha1,
    bool? CertificatePresent, bool? ProviderAssociationPresent,
    StorageEfsKeyState State, StorageEfsKeyProvider Provider,
    DateTime ObservedUtc, int? NativeError, StorageProblem? Problem)
{
    /// <summary>
    /// These init-only members default to null and are set only through object initializers.
    /// </summary>
    public string? Subject { get; init; }
    public StorageProblem? BackupProblem { get; init; }
    public string? ProviderName { get; init; }
}
