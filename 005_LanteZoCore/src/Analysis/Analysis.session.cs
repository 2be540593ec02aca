/*
 * Defines the progress snapshot reported by analysis sessions and the coordinator that creates
 * those sessions. Each entry point first checks the process admission gate, then null-checks and
 * validates its inputs, and only then builds an AnalysisSession that shares the coordinator's IO
 * scheduler and profile identity. Rescan reserves the next epoch from the previous session before
 * building the new one and rolls that reservation back if construction throws.
 */
using System.Collections.Immutable;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Analysis;

/// <summary>
/// The three positional values are required; every other counter and flag defaults unless set with
/// an object initializer.
/// </summary>
public sealed record AnalysisProgress(
    int ObservedPaths,
    ulong Issues,
    AnalysisPhase Phase)
{
    public Guid SessionId { get; init; }
    public long Epoch { get; init; }
    public ulong SourceCloseFailures { get; init; }
    public int PreviewPaths { get; init; }
    public ulong ObservedBytes { get; init; }
    public long ObservedFiles { get; init; }
    public long ObservedFolders { get; init; }
    public bool PreviewLimited { get; init; }
    public bool DatasetReady { get; init; }
    public bool MemoryFallback { get; init; }
    internal uint? NtfsDiscoveryRecords { get; init; }
    internal bool WaitingForNtfsAuthorization { get; init; }
    internal bool NtfsAuthorizationDeclined { get; init; }
}

public sealed class AnalysisCoordinator
{
    private DeviceIoScheduler _io;
    private readonly string _profileIdentity;

    public AnalysisCoordinator(DeviceIoScheduler io, string? profileIdentity = null)
    {
        _io = io;
        // Without a profile, the identity is "ephemeral:" plus 32 hex digits of a fresh Guid, so
        // two such coordinators never share one.
        _profileIdentity = profileIdentity ?? "ephemeral:" + Guid.NewGuid().ToString("N");
    }

    public AnalysisSession Start(
        IReadOnlyList<IAnalysisBackend> sources,
        IProgress<AnalysisProgress>? progress = null,
        AnalysisComponentPreset components = AnalysisComponentPreset.Standard,
        AnalysisStorageOptions? storage = null,
        ImmutableArray<AnalysisFolderExclusion> exclusions = default)
    {
        RequireAdmission();
        ArgumentNullException.ThrowIfNull(sources);
        // The caller's list is copied once, so validation and the session see the same snapshot
        // even if the list changes afterwards.
        IAnalysisBackend[] materialized = sources.ToArray();
        ValidateStart(materialized, components, storage);
        return new AnalysisSession(_io, materialized, progress, _profileIdentity,
            components, storage, exclusions: exclusions);
    }

    // Every start path goes through here so each session obeys the same process gate.
    private static void RequireAdmission()
    {
        if (AnalysisAdmission.Refusal() is { } refusal)
        {
            throw new InvalidOperationException(refusal);
        }
    }

    private static void ValidateStart(
        IReadOnlyList<IAnalysisBackend> sources,
        AnalysisComponentPreset components,
        AnalysisStorageOptions? storage)
    {
        int sourceCount = sources.Count;
        // The range is inclusive: 1 and 32 pass, while 0 or 33 sources, or any null entry, throw.
        if (sourceCount < 1 || sourceCount > 32 ||
            sources.Any(source => source is null))
        {
            throw new ArgumentException(
                "Select between 1 and 32 prepared roots.", nameof(sources));
        }
        // This rejects integers cast to the enum that match no named preset.
        if (!Enum.IsDefined(components))
        {
            throw new ArgumentOutOfRangeException(nameof(components));
        }
        // A null storage is allowed and skips validation.
        storage?.Validate();
    }

    public AnalysisSession Rescan(
        AnalysisSession previous,
        IReadOnlyList<IAnalysisBackend> sources,
        IProgress<AnalysisProgress>? progress = null,
        AnalysisComponentPreset components = AnalysisComponentPreset.Standard,
        AnalysisStorageOptions? storage = null)
    {
        RequireAdmission();
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(sources);
        IAnalysisBackend[] materialized = sources.ToArray();
        ValidateStart(materialized, components, storage);
        // The reservation belongs to the previous session and must be undone on failure, or that
        // epoch is lost.
        var identity = previous.ReserveNextEpoch(_io, _profileIdentity, materialized);
        try
        {
            // Folder exclusions are carried over from the previous session, which is why Rescan
            // takes no exclusions argument.
            return new AnalysisSession(_io, materialized, progress, _profileIdentity,
                components, storage, identity,
                exclusions: previous.FolderExclusions);
        }
        catch
        {
            // The rollback happens before the bare throw, which rethrows the original exception
            // unchanged.
            previous.RollbackEpochReservation();
            throw;
        }
    }

    internal AnalysisSession StartNtfs(
        IAnalysisNtfsScan scan,
        AnalysisStorageOptions storage,
        IProgress<AnalysisProgress>? progress = null,
        AnalysisComponentPreset components = AnalysisComponentPreset.Standard)
    {
        RequireAdmission();
        ArgumentNullException.ThrowIfNull(scan);
        ArgumentNullException.ThrowIfNull(storage);
        var source = scan.Source;
        // The single scan source goes through the same 1 to 32 source check as the other entry
        // points.
        ValidateStart([source], components, storage);
        // Any one of these conditions refuses the fast path: memory-only storage, a zero root id,
        // an unverified root, non-Windows name rules, or a root entry that is not a directory, is
        // cloud-backed or lacks an identity.
        if (storage.MemoryOnly || scan.RootId == 0 ||
            source.Root.Assurance != IdentityAssurance.Verified ||
            source.Root.NameRules != AnalysisNameRules.Windows ||
            source.RootEntry.Kind != AnalysisKind.Directory ||
            source.RootEntry.Cloud == true || source.RootEntry.Identity is null)
        {
            throw new InvalidOperationException(
                "Fast NTFS analysis requires a held volume and verified private scratch. " +
                "Standard analysis is available separately.");
        }
        // Exclusions are left at their default here.
        return new AnalysisSession(_io, [source], progress, _profileIdentity, components, storage,
            ntfs: scan);
    }

}
