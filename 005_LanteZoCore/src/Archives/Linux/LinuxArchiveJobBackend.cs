/*
 * Builds an archive job backend whose assess, transform and verify steps each start the given
 * Linux worker with a different verb plus the job nonce, and whose availability probe reports
 * whether this host can run that worker.
 */
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Archives.Linux;

// Wires the native Linux launcher into the generic, nonce-operation
// state machine.
internal static class LinuxArchiveJobBackend
{
    internal static IArchiveJobBackend Create(
        ArchiveWriteFormat format,
        string executable,
        bool retainArtifacts = false)
    {
        // Relative paths are rejected before any launch delegate is built, so the worker is not
        // resolved against the current directory or a search path.
        if (!Path.IsPathFullyQualified(executable))
        {
            throw new ArgumentException(
                "An absolute application worker is required.", nameof(executable));
        }
        return UnixArchiveJobBackend.Create(
            format,
            (nonce, cpu) => LinuxArchiveProcess.Start(executable, nonce, cpu, ["archive-assess-v2", nonce.ToString("D")]),
            (nonce, cpu) => LinuxArchiveProcess.Start(executable, nonce, cpu, ["archive-transform-v2", nonce.ToString("D")]),
            (nonce, cpu) => LinuxArchiveProcess.Start(executable, nonce, cpu, ["archive-verify-v2", nonce.ToString("D")]),
            a =>
            {
                if (!OperatingSystem.IsLinux())
                {
                    return ArchiveJobAvailability.Unqualified;
                }
                // The bundle check runs first, and the runtime check is consulted only when the
                // bundle reports no problem; the first problem text found becomes the
                // unavailability reason.
                var bundle = LinuxArchiveIsolation.BundleProblem(executable)
                    ?? LinuxArchiveIsolation.RuntimeProblem();
                return bundle is null
                    ? ArchiveJobAvailability.Ready
                    : new ArchiveJobAvailability(false, bundle);
            },
            retainArtifacts);
    }
}
