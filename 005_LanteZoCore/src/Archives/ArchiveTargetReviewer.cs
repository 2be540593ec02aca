using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Archives;

/// <summary>
/// Reviews a specific native archive against its already decoded manifest.
/// </summary>
internal sealed class ArchiveTargetReviewer
{
    // Opens the existing archive for reading.
    private readonly Func<string, CancellationToken, IArchiveTargetReadLease> _open;
    private readonly ArchiveAssessmentClient _assessor;

    public ArchiveTargetReviewer(
        Func<string, CancellationToken, IArchiveTargetReadLease> open,
        ArchiveAssessmentClient assessor)
    {
        _open = open;
        _assessor = assessor;
    }

    internal T ReadRetained<T>(
        ArchiveTargetReview review, Func<IArchiveRetainedFile, T> read, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(review);
        ArgumentNullException.ThrowIfNull(read);
        ct.ThrowIfCancellationRequested();
        using IArchiveTargetReadLease lease = _open(review.Path, ct);
        // The opened file is matched against the reviewed native object before any bytes are
        // handed to read.
        lease.File.Review(review.Native, ct);
        // Cancellation is checked again, because review can take time and read may be costly.
        ct.ThrowIfCancellationRequested();
        return read(lease.File);
    }

    /// <summary>
    /// Observes the archive through a held read lease and has a worker assess exactly those
    /// bytes. With preserveEncryption, an archive the worker finds protected differently from the
    /// profile is assessed again under the protection it has; a protected archive then needs the
    /// password. The archive must still be the observed object when the review is returned.
    /// </summary>
    internal async Task<ArchiveTargetReview> ReviewAsync(string path, ArchiveWriteProfile profile,
        ArchiveJobPassword? password, CancellationToken ct, bool preserveEncryption = false,
        string? expectedSourceSha256 = null)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (!System.IO.Path.IsPathFullyQualified(path))
            throw new ArgumentException("An absolute archive path is required.", nameof(path));
        ct.ThrowIfCancellationRequested();
        using IArchiveTargetReadLease lease = await Task.Run(() => _open(path, ct), ct).ConfigureAwait(false);
        ArchiveFileObservation native = lease.File.Observe(ct);
        if (expectedSourceSha256 is not null && native.Version.Sha256 != expectedSourceSha256)
            throw new ArchiveWriteException(ArchiveWriteReason.SourceChanged,
                "The archive changed since it was reviewed.");
        ArchiveAssessment assessment;
        try
        {
            assessment = await Assess(profile).ConfigureAwait(false);
        }
        catch (ArchiveWriteException refusal) when (preserveEncryption
            && ProtectionMismatch(refusal.Reason) is { } mode && mode != profile.Encryption.Mode)
        {
            if (mode != ArchiveEncryptionMode.None && password is null) throw ArchiveWriteException.PasswordRequired();
            var observed = mode == ArchiveEncryptionMode.None
                ? new ArchiveEncryptionOptions(mode, 0)
                : new ArchiveEncryptionOptions(mode, profile.Encryption.CountPower == 0 ? 19 : profile.Encryption.CountPower);
            profile = new ArchiveWriteProfile(profile.Format, profile.Version, profile.CompressionLevel,
                profile.DictionaryBytes, profile.SevenZip, profile.Rar5, observed, profile.Cab);
            assessment = await Assess(profile).ConfigureAwait(false);
        }
        // A read worker on protocol 2 reports a failure that needs the password as Unsafe.
        catch (ArchiveWriteException refusal) when (refusal.Reason == ArchiveWriteReason.Unsafe && _assessor.UsesSecretProtocol)
        {
            throw ArchiveWriteException.PasswordRequired();
        }
        lease.File.Review(native, ct);
        return new ArchiveTargetReview(path, profile, native, assessment);

        Task<ArchiveAssessment> Assess(ArchiveWriteProfile requested) => _assessor.AssessAsync(
            new ArchiveAssessmentRequest(requested, native.Version.Length, native.Version.Sha256),
            () => lease.File.OpenReadView(native, ct), ct,
            requested.Encryption.Mode == ArchiveEncryptionMode.None ? null : password?.CreateGrant());
    }

    /// <summary>
    /// Maps a protection-mode refusal back to the mode it names. Any other reason gives null.
    /// </summary>
    private static ArchiveEncryptionMode? ProtectionMismatch(ArchiveWriteReason reason) => reason switch
    {
        ArchiveWriteReason.ProtectionModeNone => ArchiveEncryptionMode.None,
        ArchiveWriteReason.ProtectionModeData => ArchiveEncryptionMode.Data,
        ArchiveWriteReason.ProtectionModeDataAndNames => ArchiveEncryptionMode.DataAndNames,
        _ => null
    };
}
