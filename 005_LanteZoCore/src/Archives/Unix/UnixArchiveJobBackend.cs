using System.Runtime.Versioning;

namespace LanteZo.Core.Archives.Unix;

/// <summary>
/// Factory and shared text for the Unix archive job host.
/// </summary>
[SupportedOSPlatform("linux")]
[SupportedOSPlatform("macos")]
internal static class UnixArchiveJobBackend
{
    internal const string Unavailable =
        "Archive writing is not available in this folder: LanteZo could not hold it the way it holds a folder it writes in.";
    internal const string LinkedArchive = "This archive is a symbolic link or not an ordinary file, which LanteZo does not change.";
    internal const string NotOrdinaryUser = "Archive writing needs LanteZo running as an ordinary user, not as root.";

    /// <summary>
    /// Checks the archive's folder and name read-only and returns the reason
    /// archive writing is not possible there, or null when nothing stands in
    /// the way.
    /// </summary>
    internal static string? TargetProblem(string archivePath)
    {
        // On other platforms this check reports nothing.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            return null;

        // Running as root does not merely weaken the controls.  Every open in
        // this components goes through a parent the process is authorized to
        // search, and that authorization is exactly what root never needs.
        if (Environment.IsPrivilegedProcess)
            return NotOrdinaryUser;
        if (!Path.IsPathFullyQualified(archivePath))
            return Unavailable;

        archivePath = ArchiveLocalPath.ResolveParent(archivePath);
        if (Path.GetDirectoryName(archivePath) is not { Length: > 0 } directory
            || Path.GetFileName(archivePath) is not { Length: > 0 } leaf)
            return Unavailable;
        // A folder that does not exist is not reported by this read-only check.
        if (!Directory.Exists(directory))
            return null;
        try
        {
            using UnixArchiveDirectory admission = UnixArchiveDirectory.Open(directory);
            // Only opens and probes; nothing is created here.
            admission.CheckCreationNamespace();
            return admission.ProbeExisting(leaf);
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied while opening or probing is reported as the ordinary-user requirement.
            return NotOrdinaryUser;
        }
        catch (ArchiveWriteException error) when (error.Message.StartsWith("Archive writing needs", StringComparison.Ordinal))
        {
            // Messages that already state a requirement are passed through as the reason.
            return error.Message;
        }
        catch (ArchiveWriteException error) when (error.Reason == ArchiveWriteReason.SourceChanged)
        {
            // A source that changes while being probed is not reported as a problem here.
            return null;
        }
        catch (Exception error) when (error is IOException or ArgumentException or NotSupportedException)
        {
            return Unavailable;
        }
    }

    internal static IArchiveJobBackend Create(ArchiveWriteFormat format,
        Func<Guid, TimeSpan, IArchiveWorkerProcess> assess,
        Func<Guid, TimeSpan, IArchiveWorkerProcess> transform,
        Func<Guid, TimeSpan, IArchiveWorkerProcess> verify,
        Func<ArchivePlan, ArchiveJobAvailability>? availability = null,
        bool retainArtifacts = false)
    {
        ArgumentNullException.ThrowIfNull(assess);
        ArgumentNullException.ThrowIfNull(transform);
        ArgumentNullException.ThrowIfNull(verify);
        // Without an availability function, jobs are Ready only on Linux and macOS.
        return new ArchiveNativeJobBackend<UnixArchiveFile>(format,
            availability ?? (_ => OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()
                ? ArchiveJobAvailability.Ready
                : ArchiveJobAvailability.Unqualified),
            (plan, ct) => new UnixArchiveJobScope(plan, ct, retainArtifacts),
            new ArchiveAssessmentClient(assess, null, 2),
            new ArchiveTransformClient(transform, null, 2),
            new ArchiveVerificationClient(verify, null, 2),
            supportsSourceRemoval: true, UnixArchiveTargetReadLease.Open);
    }
}
