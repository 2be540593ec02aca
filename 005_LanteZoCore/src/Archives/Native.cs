using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text.Json;

namespace LanteZo.Core.Archives;

/// <summary>
/// Generic content plus deterministic material used only while preparing a
/// write. An implementation may add semantic options; LanteZo will still apply
/// the approved recipe and verify the completed object.
/// </summary>
public sealed class ArchiveTransformRequest
{
    /// <summary>Creates a bounded immutable transform request.</summary>
    internal ArchiveTransformRequest
    (
        ArchiveAssessmentRequest? source,
        Dictionary<int, ArchiveTransformInput> inputs,
        ArchiveTransformEdit[] edits,
        ArchiveTransformAddition[] additions,
        long outputLengthBound,
        ArchiveWriteProfile? profile = null,
        long retainedHeapBytes = 0
    )
    {
        // An explicit profile wins, then the source's profile. The fixed Tar profile is used only
        // when neither is given.
        Profile = profile ?? source?.Profile ?? new ArchiveWriteProfile(
            ArchiveWriteFormat.Tar,
            1,
            0,
            8388608,
            null,
            null,
            null,
            null);
        // The source may be null when the request only adds files or folders and does not edit a
        // current object.
        Source = source;
        // ReadOnlyDictionary and Array.AsReadOnly wrap rather than copy. Callers must not change
        // the passed dictionary or arrays after construction, because those changes would show
        // through.
        Inputs = new ReadOnlyDictionary<int, ArchiveTransformInput>(inputs);
        Edits = Array.AsReadOnly(edits);
        Additions = Array.AsReadOnly(additions);
        // The bound is stored as given and is not checked here.
        OutputLengthBound = outputLengthBound;
        // This defaults to zero when no heap accounting is carried.
        RetainedHeapBytes = retainedHeapBytes;
    }

    /// <summary>Gets the exact profile satisfied by the output before publishing.</summary>
    public ArchiveWriteProfile Profile { get; }

    /// <summary>Gets the optional source used by current-object edits.</summary>
    public ArchiveAssessmentRequest? Source { get; }

    /// <summary>Gets live inputs keyed by opaque source or generated input IDs.</summary>
    public IReadOnlyDictionary<int, ArchiveTransformInput> Inputs { get; }

    /// <summary>Gets stateless whole-name edits. Directories are never renamed into files.</summary>
    public IReadOnlyList<ArchiveTransformEdit> Edits { get; }

    /// <summary>Gets file or explicitly configured empty-directory additions.</summary>
    public IReadOnlyList<ArchiveTransformAddition> Additions { get; }

    /// <summary>Gets the pre-admitted ceiling for the complete transform-owned output.</summary>
    public long OutputLengthBound { get; }

    /// <summary>
    /// Internal total heap bytebook carried with this opaque handle.  Existing
    /// public members remain in their already-admitted fail-early phases.
    /// </summary>
    internal long RetainedHeapBytes { get; }
}

/// <summary>
/// Output-write task presented to an explicit transformer boundary.
/// </summary>
public sealed class ArchiveTransformInvocation
{
    /// <summary>Creates an invocation snapshot.</summary>
    internal ArchiveTransformInvocation
    (
        ArchiveTransformRequest request,
        ArchiveWriteManifest expected,
        Dictionary<int, int> captured,
        TimeSpan extraCpu = default
    )
    {
        Request = request;
        Expected = expected;
        // This wraps the passed dictionary in the same way, so it must stay unchanged for the
        // invocation's lifetime.
        CapturedInputIds = new ReadOnlyDictionary<int, int>(captured);
        // This is TimeSpan.Zero when no extra CPU is reported.
        ExtraCpu = extraCpu;
    }

    /// <summary>Gets the opaque caller request.</summary>
    public ArchiveTransformRequest Request { get; }

    /// <summary>Gets LanteZo's closed, unpublished-output expectation.</summary>
    public ArchiveWriteManifest Expected { get; }

    /// <summary>Gets the captured input identifiers keyed by input identifier.</summary>
    public IReadOnlyDictionary<int, int> CapturedInputIds { get; }

    /// <summary>
    /// Gets secret deterministic CPU, such as one pre-admitted key derivation,
    /// that the transformer spent outside directly accounted input consumption.
    /// </summary>
    public TimeSpan ExtraCpu { get; }
}

/// <summary>
/// Non-secret receipt for a published transform. No digest authorizes an
/// object; the complete generic or target-owned republication witness does.
/// </summary>
public sealed record ArchiveTransformReceipt
(
    long Length,
    string ManifestDigest,
    string ContentDigest,
    string MetadataDigest);
