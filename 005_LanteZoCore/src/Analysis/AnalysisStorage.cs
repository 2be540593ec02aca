/*
 * Declares option and coverage records for analysis storage and checks their bounds.
 * AnalysisStorageOptions.Validate rejects blank or over-long device keys, an empty or oversized
 * protected-root list, out-of-range preview counts and memory-only mode without memory fallback.
 * The progress and coverage records derive counts with checked subtraction, so inconsistent values
 * throw OverflowException instead of wrapping.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Analysis;

public sealed record AnalysisPrivateRoot(
    string DeviceKey,
    Func<IAnalysisBackend> Prepare)
{
    public bool RequiresDisjointSource { get; init; }
}

public sealed record AnalysisStorageOptions(
    string DeviceKey,
    Func<AnalysisPrivateDirectory> CreateDirectory,
    ImmutableArray<AnalysisPrivateRoot> ProtectedRoots,
    int PreviewPaths = 4096)
{
    public Func<AnalysisProfileQuota>? CreateProfileQuota { get; init; }

    public string? ProfileDeviceKey { get; init; }

    public bool AllowMemoryFallback { get; init; }

    public bool MemoryOnly { get; init; }

    internal AnalysisIoDevices Devices => new(DeviceKey, ProfileDeviceKey);

    internal void Validate()
    {
        if (string.IsNullOrWhiteSpace(DeviceKey)
            || DeviceKey.Length > 1024
            || CreateDirectory is null
            || ProtectedRoots.IsDefaultOrEmpty
            || ProtectedRoots.Length > 32
            || PreviewPaths is < 1 or > 65_536
            || (MemoryOnly && !AllowMemoryFallback)
            || ProtectedRoots.Any(p => p is null || p.Prepare is null
                || string.IsNullOrWhiteSpace(p.DeviceKey)
                || p.DeviceKey.Length > 1024))
        {
            throw new ArgumentException(
                "Secure analysis storage requires explicit bounded private-root preparation.");
        }

        // Discarding the value only forces construction of AnalysisIoDevices from the two keys, so
        // anything that construction rejects fails here.
        _ = Devices;
    }
}

internal sealed record AnalysisNtfsControl(
    Func<bool> PauseRequested,
    Action<bool> ReportPaused,
    Action<uint> ReportProgress);

public sealed record AnalysisEnumerationProgress(
    ulong Requested,
    ulong Completed,
    ulong Failed)
{
    /// <summary>
    /// For example, Requested 10, Completed 6 and Failed 3 give 1, while Failed 5 would underflow
    /// and throw.
    /// </summary>
    public ulong Pending => checked(Requested - Completed - Failed);

    internal void Validate()
    {
        // Failed is bounded by Requested minus Completed, which the previous condition keeps
        // non-negative, so Pending cannot underflow once Validate passes.
        if (Requested > 10_000_000UL
            || Completed > Requested
            || Failed > Requested - Completed)
        {
            throw new InvalidDataException("Invalid enumeration coverage.");
        }
    }
}

public sealed record AnalysisDatasetCoverage(
    AnalysisCoverageRecord Observations,
    bool EnumerationKnown,
    ulong EligibleDirectories,
    bool StaleScopesComplete,
    bool HasUnlocatedStaleScopes)
{
    /// <summary>
    /// Null when enumeration is unknown; otherwise 100 eligible minus 40 requested gives 60, and
    /// more requested than eligible throws.
    /// </summary>
    public ulong? UnscheduledDirectories =>
        EnumerationKnown
            ? checked(EligibleDirectories - Observations.EnumerationRequested)
            : null;
}
