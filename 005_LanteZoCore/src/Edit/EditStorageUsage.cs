/*
 * Holds edit-storage usage totals, review limits and per-item size records. It also defines a
 * disposable that pairs a directory lease with a storage admission, forwards review calls to the
 * admission and releases both.
 */
namespace LanteZo.Core.Edit;

internal sealed record EditStorageUsage(
    string RootIdentity,
    int Sessions,
    int Captures,
    int Directories,
    int Files,
    long PayloadBytes,
    long MetadataBytes,
    long ReservedBytes = 0,
    long PendingBytes = 0,
    int RunningSessions = 0,
    int RunningEntries = 0,
    long RunningPayloadBytes = 0,
    long RunningMetadataBytes = 0,
    long RunningReservedBytes = 0)
{
    /// <summary>
    /// Checked addition throws OverflowException rather than wrapping to a negative total when the
    /// three byte counts exceed long.MaxValue.
    /// </summary>
    internal long ChargedBytes => checked(PayloadBytes + MetadataBytes + ReservedBytes);
    internal long RunningChargedBytes => checked(RunningPayloadBytes + RunningMetadataBytes + RunningReservedBytes);
}

internal sealed record EditStorageReviewLimits(
    int Entries = 8192,
    int Sessions = 128,
    int Captures = 128,
    long Bytes = 8589934592,
    long MetadataBytes = 134217728)
{
    internal void Validate()
    {
        // Each default value is also its ceiling. Counts must be at least 1 and byte limits at
        // least 0, so Entries = 0 or Bytes = -1 is rejected.
        if (Entries is < 1 or > 8192 || Sessions is < 1 or > 128 ||
            Captures is < 1 or > 128 ||
            Bytes is < 0 or > 8589934592 || MetadataBytes is < 0 or > 134217728)
        {
            throw new ArgumentOutOfRangeException(nameof(EditStorageReviewLimits));
        }
    }
}

internal sealed record EditStoredFileSize(string Identity, long Length, string? Version, long MetadataBytes);
internal sealed record EditStoredDirectorySize(string Identity, string Version, long MetadataBytes);

internal sealed class EditStorageMutation(
    EditDirectoryLease root,
    EditStorageAdmission admission) : IDisposable
{
    private EditDirectoryLease root = root;
    private EditStorageAdmission admission = admission;

    internal void Review(CancellationToken ct) => admission.Review(ct);

    public void Dispose()
    {
        // The admission is released first. The finally block still releases the root lease if that
        // disposal throws.
        try { admission.Dispose(); }
        finally { root.Dispose(); }
    }
}
