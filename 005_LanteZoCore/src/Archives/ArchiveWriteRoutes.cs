namespace LanteZo.Core.Archives;

using System.Diagnostics;

/// <summary>The write gate's closed qualified-route catalog — which formats on which runtime and filesystem are vouched for — with the pure check and the backend decorator that refuses every other route.</summary>
internal static class ArchiveWriteRoutes
{
    internal sealed record Route(
        ArchiveWriteFormat Format, string RuntimeIdentifier, string FileSystem, string EvidenceId);

    private static readonly string WindowsTen = ArchiveRouteEvidence.Requalification("AWQ-win-x64-NTFS");
    /// <summary>
    /// CAB routes carry their own evidence, apart from the other formats on the same platform.
    /// </summary>
    private static readonly string WindowsCab = ArchiveRouteEvidence.Cab("AWQ-win-x64-NTFS");
    private static readonly string LinuxTen = ArchiveRouteEvidence.Requalification("AWQ-linux-x64-ext4");
    private static readonly string LinuxCab = ArchiveRouteEvidence.Cab("AWQ-linux-x64-ext4");
    private static readonly string MacOSTen = ArchiveRouteEvidence.Requalification("AWQ-osx-arm64-apfs");
    private static readonly string MacOSCab = ArchiveRouteEvidence.Cab("AWQ-osx-arm64-apfs");

    /// <summary>
    /// Eleven formats on three runtimes, each runtime paired with exactly one filesystem, give 33
    /// routes.
    /// </summary>
    internal static IReadOnlyList<Route> Qualified { get; } = [
        new Route(ArchiveWriteFormat.Zip, "win-x64", "NTFS", WindowsTen),
        new Route(ArchiveWriteFormat.Tar, "win-x64", "NTFS", WindowsTen),
        new Route(ArchiveWriteFormat.TarGzip, "win-x64", "NTFS", WindowsTen),
        new Route(ArchiveWriteFormat.TarBzip2, "win-x64", "NTFS", WindowsTen),
        new Route(ArchiveWriteFormat.TarZstd, "win-x64", "NTFS", WindowsTen),
        new Route(ArchiveWriteFormat.SevenZip, "win-x64", "NTFS", WindowsTen),
        new Route(ArchiveWriteFormat.Gzip, "win-x64", "NTFS", WindowsTen),
        new Route(ArchiveWriteFormat.Bzip2, "win-x64", "NTFS", WindowsTen),
        new Route(ArchiveWriteFormat.Zstd, "win-x64", "NTFS", WindowsTen),
        new Route(ArchiveWriteFormat.Rar5, "win-x64", "NTFS", WindowsTen),
        new Route(ArchiveWriteFormat.Cab, "win-x64", "NTFS", WindowsCab), // Own method evidence.
        new Route(ArchiveWriteFormat.Zip, "linux-x64", "ext4", LinuxTen),
        new Route(ArchiveWriteFormat.Tar, "linux-x64", "ext4", LinuxTen),
        new Route(ArchiveWriteFormat.TarGzip, "linux-x64", "ext4", LinuxTen),
        new Route(ArchiveWriteFormat.TarBzip2, "linux-x64", "ext4", LinuxTen),
        new Route(ArchiveWriteFormat.TarZstd, "linux-x64", "ext4", LinuxTen),
        new Route(ArchiveWriteFormat.SevenZip, "linux-x64", "ext4", LinuxTen),
        new Route(ArchiveWriteFormat.Gzip, "linux-x64", "ext4", LinuxTen),
        new Route(ArchiveWriteFormat.Bzip2, "linux-x64", "ext4", LinuxTen),
        new Route(ArchiveWriteFormat.Zstd, "linux-x64", "ext4", LinuxTen),
        new Route(ArchiveWriteFormat.Rar5, "linux-x64", "ext4", LinuxTen),
        new Route(ArchiveWriteFormat.Cab, "linux-x64", "ext4", LinuxCab),
        new Route(ArchiveWriteFormat.Zip, "osx-arm64", "apfs", MacOSTen),
        new Route(ArchiveWriteFormat.Tar, "osx-arm64", "apfs", MacOSTen),
        new Route(ArchiveWriteFormat.TarGzip, "osx-arm64", "apfs", MacOSTen),
        new Route(ArchiveWriteFormat.TarBzip2, "osx-arm64", "apfs", MacOSTen),
        new Route(ArchiveWriteFormat.TarZstd, "osx-arm64", "apfs", MacOSTen),
        new Route(ArchiveWriteFormat.SevenZip, "osx-arm64", "apfs", MacOSTen),
        new Route(ArchiveWriteFormat.Gzip, "osx-arm64", "apfs", MacOSTen),
        new Route(ArchiveWriteFormat.Bzip2, "osx-arm64", "apfs", MacOSTen),
        new Route(ArchiveWriteFormat.Zstd, "osx-arm64", "apfs", MacOSTen),
        new Route(ArchiveWriteFormat.Rar5, "osx-arm64", "apfs", MacOSTen),
        new Route(ArchiveWriteFormat.Cab, "osx-arm64", "apfs", MacOSCab),
    ];

    /// <summary>The pure verdict: the format first, the runtime next, then the filesystem, with an ordinal runtime comparison and a case-insensitive filesystem comparison.</summary>
    internal static ArchiveWriteRouteRefusal Check(
        IReadOnlyList<Route> routes, ArchiveWriteFormat format, string runtimeIdentifier, string fileSystem)
    {
        ArgumentNullException.ThrowIfNull(routes);
        // The filesystem may be null, and that is answered as an unqualified filesystem rather
        // than an exception.
        ArgumentException.ThrowIfNullOrEmpty(runtimeIdentifier);
        // The order fixes which refusal is reported: an unknown format outranks the runtime, and
        // the runtime outranks the filesystem.
        var formatRoutes = routes.Where(route => route.Format == format).ToArray();
        if (formatRoutes.Length == 0) { return ArchiveWriteRouteRefusal.FormatNotQualified; }
        var runtimeRoutes = formatRoutes.Where(
            route => string.Equals(route.RuntimeIdentifier, runtimeIdentifier, StringComparison.Ordinal)).ToArray();
        if (runtimeRoutes.Length == 0) { return ArchiveWriteRouteRefusal.RuntimeNotQualified; }
        // Case is ignored here, so "ntfs" matches "NTFS", but the runtime match above is exact.
        return fileSystem is not null && runtimeRoutes.Any(
            route => string.Equals(route.FileSystem, fileSystem, StringComparison.OrdinalIgnoreCase))
            ? ArchiveWriteRouteRefusal.None
            : ArchiveWriteRouteRefusal.FileSystemNotQualified;
    }

    /// <summary>An unqualified answer's own reason, naming which check refused.</summary>
    internal static string Reason(ArchiveWriteRouteRefusal refusal) => refusal switch
    {
        ArchiveWriteRouteRefusal.FormatNotQualified => "Writing this archive format is not available in this version: its worker and safe-save support are not qualified yet.",
        ArchiveWriteRouteRefusal.RuntimeNotQualified => "Writing this archive format is not available on this system yet: its worker and safe-save support are not qualified here.",
        ArchiveWriteRouteRefusal.FileSystemNotQualified => "Writing this archive format is not available on this drive: safe saving is not qualified for its filesystem.",
        _ => throw new ArgumentOutOfRangeException(nameof(refusal)),
    };

    /// <summary>Wraps a fresh backend for every format the routes name under this runtime in the route gate, all sharing one target judge; null when no format is qualified here.</summary>
    internal static ArchiveJobBackends Compose(
        IReadOnlyList<Route> routes, string runtimeIdentifier,
        Func<ArchiveWriteFormat, IArchiveJobBackend> create,
        Func<string, string?> fileSystemOf,
        Func<string, string?>? targetProblem = null)
    {
        ArgumentNullException.ThrowIfNull(routes);
        ArgumentNullException.ThrowIfNull(create);
        ArgumentNullException.ThrowIfNull(fileSystemOf);
        // Distinct gives each format one backend even if it is listed under several filesystems.
        var formats = routes.Where(route => string.Equals(route.RuntimeIdentifier, runtimeIdentifier, StringComparison.Ordinal))
            .Select(route => route.Format).Distinct().ToArray();
        // No route names this runtime, so there is nothing to compose.
        if (formats.Length == 0) { return null; }
        // One judge serves all gates, so a path's filesystem lookup is cached once across formats.
        // The default reports no target problem.
        var judge = new TargetJudge(routes, runtimeIdentifier, fileSystemOf, targetProblem ?? (_ => null));
        return new ArchiveJobBackends(formats.Select(
            format => (IArchiveJobBackend)new RouteLimited(create(format), routes, runtimeIdentifier, judge)));
    }

    /// <summary>The per-target cached judgment shared by every gate of a composition: an archive path's filesystem and target problem, each keyed by the full archive path.</summary>
    private sealed class TargetJudge(
        IReadOnlyList<Route> routes, string runtimeIdentifier,
        Func<string, string?> fileSystemOf, Func<string, string?> targetProblem)
    {
        // Two seconds on the stopwatch clock.
        private static readonly long Lifetime = Stopwatch.Frequency * 2;
        /// <summary>
        /// Keys are ordinal, so paths differing only in case are judged and cached separately.
        /// </summary>
        private readonly Dictionary<string, (string? FileSystem, string? Problem, long At)> answers = new(StringComparer.Ordinal);

        /// <summary>One target's filesystem and problem, reused within the lifetime unless a fresh look is asked for; the lock is not held across the filesystem work.</summary>
        internal (string? FileSystem, string? Problem) Judge(string archivePath, bool fresh = false)
        {
            // A path that is not fully qualified gets no judgment, so every route refuses it.
            if (!Path.IsPathFullyQualified(archivePath)) { return (null, null); }
            // The timestamp is taken before the lookup, so an answer's age counts from when its
            // lookup began.
            var at = Stopwatch.GetTimestamp();
            // A fresh look skips the cache but still stores its answer for later callers.
            if (!fresh)
            {
                lock (answers)
                {
                    if (answers.TryGetValue(archivePath, out var hit) && at - hit.At < Lifetime)
                    {
                        return (hit.FileSystem, hit.Problem);
                    }
                }
            }
            var directory = ArchiveLocalPath.ResolveParent(archivePath);
            // The filesystem is asked of the resolved directory's parent. A root has no parent,
            // gets no filesystem and is refused.
            var fileSystem = Path.GetDirectoryName(directory) is { Length: > 0 } owning
                ? fileSystemOf(owning) : null;
            // The target problem is asked only when the filesystem qualifies some format on this
            // runtime; otherwise the route check refuses anyway.
            var problem = fileSystem is not null
                && routes.Any(route => string.Equals(route.RuntimeIdentifier, runtimeIdentifier, StringComparison.Ordinal)
                    && string.Equals(route.FileSystem, fileSystem, StringComparison.OrdinalIgnoreCase))
                ? targetProblem(directory) : null;
            // Two threads may judge the same path at once, and the later write wins.
            lock (answers)
            {
                // At 256 entries the cache is dropped whole, which bounds its size without any
                // eviction order.
                if (answers.Count >= 256) { answers.Clear(); }
                answers[archivePath] = (fileSystem, problem, at);
            }
            return (fileSystem, problem);
        }
    }

    /// <summary>The composition's one narrowing step: the inner backend, gated by the qualified routes and the target judgment of the archive's parent.</summary>
    private sealed class RouteLimited(
        IArchiveJobBackend inner, IReadOnlyList<Route> routes,
        string runtimeIdentifier, TargetJudge judge) : IArchiveJobBackend
    {
        public ArchiveWriteFormat Format => inner.Format;
        public ArchiveTargetReviewer TargetReviewer => inner.TargetReviewer;

        /// <summary>The cached form of the route and target check.</summary>
        public bool Covers(ArchivePlan plan) => Covers(plan, false);

        /// <summary>The same check against a fresh target look.</summary>
        public bool CoversNow(ArchivePlan plan) => Covers(plan, true);

        private bool Covers(ArchivePlan plan, bool fresh)
        {
            ArgumentNullException.ThrowIfNull(plan);
            var (fileSystem, problem) = judge.Judge(plan.ArchivePath, fresh);
            // Both the route and the target must pass.
            return Check(routes, Format, runtimeIdentifier, fileSystem) == ArchiveWriteRouteRefusal.None
                && problem is null;
        }

        public ArchiveJobAvailability Availability(ArchivePlan plan) => Availability(plan, false);

        public ArchiveJobAvailability AvailabilityNow(ArchivePlan plan) => Availability(plan, true);

        private ArchiveJobAvailability Availability(ArchivePlan plan, bool fresh)
        {
            ArgumentNullException.ThrowIfNull(plan);
            var (fileSystem, problem) = judge.Judge(plan.ArchivePath, fresh);
            // The route check first, without asking the inner backend, then the target's own problem.
            var refusal = Check(routes, Format, runtimeIdentifier, fileSystem);
            // A route refusal answers with its fixed reason and never reaches the inner backend.
            if (refusal != ArchiveWriteRouteRefusal.None) { return new(false, ArchiveWriteRoutes.Reason(refusal)); }
            return problem is null ? inner.Availability(plan) : new(false, problem);
        }

        public void Execute(ArchiveJobExecution execution)
        {
            ArgumentNullException.ThrowIfNull(execution);
            // Execution always takes a fresh look, so a cached answer up to two seconds old cannot
            // admit the write.
            var availability = Availability(execution.Plan, true);
            if (!availability.Available)
            {
                // A missing reason falls back to the unqualified reason.
                throw new ArchiveWriteException(ArchiveWriteReason.WorkerUnavailable,
                    availability.Reason ?? ArchiveJobAvailability.Unqualified.Reason!);
            }
            inner.Execute(execution);
        }
    }
}
