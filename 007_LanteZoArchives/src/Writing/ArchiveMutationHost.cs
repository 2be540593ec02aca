/*
 * Static helpers connect archive mutation checks between the providers and the job manager, query
 * availability, submit archive jobs without a password, build plans for new archives and construct
 * the Unix job manager. BindProviders installs the delegates the providers use for mutation
 * availability and ZIP routing.
 */
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.State;

namespace LanteZo.Archives.Writing;

internal static class ArchiveMutationHost
{
    internal static void BindProviders(
        JobManager jobs, Core.Archives.ZipProvider zip, ArchiveProvider archives)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(zip);
        ArgumentNullException.ThrowIfNull(archives);
        // A plan the job manager cannot review reports Unqualified instead of a detailed
        // availability; the zip provider reuses this same delegate.
        archives.MutationAvailability = plan => jobs.CanReviewArchive(plan)
            ? jobs.ArchiveAvailability(plan)
            : ArchiveJobAvailability.Unqualified;
        zip.RouteComposed = jobs.CoversArchive;
        zip.MutationAvailability = archives.MutationAvailability;
    }

    internal static (bool Available, string Reason) Availability(
        JobManager jobs, ArchivePlan plan, bool fresh = false)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(plan);
        // fresh selects ArchiveAvailabilityNow; otherwise ArchiveAvailability is used.
        ArchiveJobAvailability result = fresh
            ? jobs.ArchiveAvailabilityNow(plan)
            : jobs.ArchiveAvailability(plan);
        return (result.Available, result.Reason);
    }

    internal static Job Submit(
        JobManager jobs, ArchivePlan plan, string description,
        Action<Job> register = null)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        // Jobs from here always run in the background with no password.
        return jobs.SubmitArchive(plan, null, QueueMode.Background,
            description, register);
    }

    /// <summary>
    /// A new-archive plan uses Optimal compression, is not standalone and passes null as its second
    /// argument.
    /// </summary>
    internal static ArchivePlan PlanNew(
        string path, IReadOnlyList<ArchiveChange> changes,
        ArchiveWriteProfile profile,
        IReadOnlyDictionary<string, SourcePathReview> expectedRoots) =>
        new(path, null, changes,
            CompressionLevel: System.IO.Compression.CompressionLevel.Optimal,
            Standalone: false, Profile: profile)
        {
            ExpectedSourceRoots = expectedRoots,
        };

    internal static JobManager CreateUnixJobs(
        IFileSystemOperations files, Core.Resources.ProviderRegistry providers,
        string journals, AccountMutationCoordinator mutationOwner,
        LinuxHeldJournalDirectory heldJournals)
    {
        // The platform check runs before argument validation, so other systems throw even with
        // valid arguments.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException(
                "The Unix archive worker is available only on Linux and macOS.");
        }
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(providers);
        ArgumentNullException.ThrowIfNull(mutationOwner);
        ArgumentException.ThrowIfNullOrEmpty(journals);
        string executable = Environment.ProcessPath;
        // Without a process path there are no backends and the job manager gets
        // ArchiveJobBackends.Empty; otherwise each format's backend is created with the current
        // executable path.
        var backends = executable is null ? null :
            ArchiveWriteRoutes.Compose(
                ArchiveWriteRoutes.Qualified,
                ArchiveHostRouteFacts.RuntimeIdentifier(),
                format => OperatingSystem.IsLinux()
                    ? Core.Archives.Linux.LinuxArchiveJobBackend.Create(
                        format, executable)
                    : Core.Archives.MacOS.MacArchiveJobBackend.Create(
                        format, executable),
                ArchiveHostRouteFacts.FileSystemOf,
                Core.Archives.Unix.UnixArchiveJobBackend.TargetProblem);
        // Permission journals are created under the same journals directory the job manager uses.
        return new JobManager(
            files, providers, journals, backends ?? ArchiveJobBackends.Empty,
            new NoStorageTransforms(),
            permissionJournalFactory: (leaf, ct) =>
                Core.Analysis.UnixAnalysisPrivateDirectory.CreatePermissionJournal(
                    journals, leaf, ct),
            mutationOwner: mutationOwner, heldJournals: heldJournals);
    }
}
