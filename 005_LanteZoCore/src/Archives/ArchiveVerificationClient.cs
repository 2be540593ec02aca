/*
 * Runs a verification pass on a sealed archive stage through a worker-backed assessment client and
 * returns the digests of the manifest that pass observed. For CAB output, VerifyAsync first checks
 * locally that the witness list, the encoded folders and the folder map together cover every
 * folder exactly once and point at real folders of the reviewed original. Only after that check is
 * a worker asked to verify.
 */
namespace LanteZo.Core.Archives;

using System.IO;

/// <summary>
/// Exposes the observed manifest's digests together with the stage they were taken from.
/// </summary>
public sealed class ArchiveVerificationResult
{
    public ArchiveObjectVersion Stage { get; }
    public string ManifestDigest { get; }
    public string ContentDigest { get; }
    public string MetadataDigest { get; }
    internal ArchiveWriteManifest ObservedManifest { get; }

    internal ArchiveVerificationResult(
        ArchiveObjectVersion stage,
        ArchiveWriteManifest manifest)
    {
        Stage = stage;
        ManifestDigest = manifest.Digest;
        ContentDigest = manifest.ContentDigest;
        MetadataDigest = manifest.MetadataDigest;
        ObservedManifest = manifest;
    }
}

public sealed class ArchiveVerificationClient
{
    private readonly ArchiveAssessmentClient worker;
    private readonly ushort protocolVersion;
    /// <summary>
    /// Only protocol version 2 counts as the secret protocol; the default of 1 does not.
    /// </summary>
    internal bool UsesSecretProtocol => protocolVersion == 2;

    public ArchiveVerificationClient(
        Func<Guid, TimeSpan, IArchiveWorkerProcess> launchFreshVerifier,
        ArchiveWorkerQueue? queue = null,
        ushort protocolVersion = 1)
    {
        ArgumentNullException.ThrowIfNull(launchFreshVerifier);
        // The supplied queue, or the shared one when null, is passed on; the assessment client is
        // created in verification mode with the given protocol version.
        worker = new ArchiveAssessmentClient(
            launchFreshVerifier,
            queue ?? ArchiveWorkerQueue.Shared,
            TimeSpan.FromSeconds(30),
            TimeSpan.FromHours(12),
            verification: true,
            protocolVersion);
        this.protocolVersion = protocolVersion;
    }

    public async Task<ArchiveVerificationResult> VerifyAsync(
        ArchiveObjectVersion sealedStage,
        ArchiveWriteManifest expected,
        Func<Stream> openPinnedStage,
        CancellationToken ct,
        ArchiveWorkerSecretGrant? password = null,
        IReadOnlyList<(int ArchiveFileId, string Sha256)>? requiredWitnesses = null,
        IReadOnlyList<int>? encodedFolders = null,
        ArchiveCabVerificationProof? cabProof = null)
    {
        // The three CAB arguments go together: passing any one of them requires all three and a
        // valid proof.
        if (requiredWitnesses is not null || encodedFolders is not null || cabProof is not null)
        {
            ValidateCabProof();
        }
        ArchiveAssessment assessment = await worker.AssessAsync(
            sealedStage,
            ArchiveWorkerOperation.Verify,
            ArchiveObjectAccess.Read,
            openPinnedStage,
            ct,
            password,
            expected: expected,
            requiredWitnesses: requiredWitnesses,
            encodedFolders: encodedFolders,
            cabProof: cabProof).ConfigureAwait(false);
        // The result pairs the caller's stage with the manifest the worker reported, not with the
        // expected one.
        return new ArchiveVerificationResult(sealedStage, assessment.Manifest);

        void ValidateCabProof()
        {
            if (requiredWitnesses is null || encodedFolders is null || cabProof is null)
            {
                throw InvalidProof();
            }
            // Every folder index of the expected manifest must be covered once, either by a
            // witness or as an encoded folder. Example with 3 folders: witnesses 0 and 2 plus
            // encoded folder 1 pass; witnesses 0 and 0, or encoded folder 3, fail.
            int folderCount = ArchiveCabFeatures.FolderCount(expected.Features);
            bool[] covered = new bool[folderCount];
            HashSet<int> witnessSources = [];
            foreach ((int archiveFileId, string sha256) in requiredWitnesses)
            {
                if (archiveFileId < 0 || archiveFileId >= folderCount || covered[archiveFileId])
                {
                    throw InvalidProof();
                }
                ArchiveWritePolicy.ValidateDigest(sha256);
                covered[archiveFileId] = true;
                witnessSources.Add(archiveFileId);
            }
            foreach (int folderIndex in encodedFolders)
            {
                if (folderIndex < 0 || folderIndex >= folderCount || covered[folderIndex])
                {
                    throw InvalidProof();
                }
                covered[folderIndex] = true;
            }
            if (covered.Any(value => !value))
            {
                throw InvalidProof();
            }
            // A snapshot proof must witness every folder and encode none; otherwise the raw map
            // needs one entry per witness; any witness at all requires a reviewed original.
            if ((cabProof.Snapshot
                    && (encodedFolders.Count != 0 || requiredWitnesses.Count != folderCount))
                || (!cabProof.Snapshot && cabProof.RawMap.Count != requiredWitnesses.Count)
                || (requiredWitnesses.Count != 0 && cabProof.Original is null))
            {
                throw InvalidProof();
            }
            // Reaching this point without an original means there were no witnesses, so no mapping
            // is checked.
            if (cabProof.Original is null)
            {
                return;
            }
            using Stream source = cabProof.Original.File.OpenReadView(cabProof.Original.Reviewed, ct);
            int physicalCount = LanteZo.Core.Archives.Cab.CabPhysicalVerification.SourceFolderCount(
                source,
                ct);
            HashSet<int> targets = [];
            // A snapshot maps each folder to the same index in the original, so the original needs
            // at least folderCount folders.
            IEnumerable<(int Source, int Folder)> mappings = cabProof.Snapshot
                ? Enumerable.Range(0, folderCount).Select(i => (i, i))
                : cabProof.RawMap;
            // Each source must be a witnessed index, and each target must be a distinct, existing
            // folder of the original.
            foreach ((int sourceIndex, int targetIndex) in mappings)
            {
                if (!witnessSources.Contains(sourceIndex)
                    || targetIndex < 0 || targetIndex >= physicalCount
                    || !targets.Add(targetIndex))
                {
                    throw InvalidProof();
                }
            }
        }
    }

    private static ArchiveWriteException InvalidProof() =>
        new(ArchiveWriteReason.InvalidRequest, "The CAB folder verification map is incomplete or inconsistent.");
}
