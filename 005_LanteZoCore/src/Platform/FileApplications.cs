/*
 * Finds and launches applications for a regular file on Unix-like systems, checking the file's
 * identity in between. Find pairs the file's identity with the recommended and other applications
 * supplied by the subclass. Launch rereads the identity, and the caller passes in the one Find
 * returned. Both calls fail while the process is elevated or root.
 */
using System.IO;
using System.Runtime.Versioning;
using LanteZo.Core.FileSystem;
using LanteZo.Core.State;

namespace LanteZo.Core.Platform;

public sealed record FileApplication(string Id, string Name, bool IsDefault = false);

public sealed record FileApplicationChoices(
    FileIdentity File,
    IReadOnlyList<FileApplication> Recommended,
    IReadOnlyList<FileApplication> Other);

internal abstract class UnixFileApplications : IFileApplications
{
    public FileApplicationChoices Find(string path)
    {
        var file = ReadFileIdentity(path);
        var (recommended, other) = FindApplications(path);
        return new FileApplicationChoices(file, recommended, other);
    }

    public void Launch(string path, FileIdentity expectedFile, string applicationId)
    {
        // A file replaced at the same path after Find yields a different identity, so the launch
        // is refused.
        if (ReadFileIdentity(path) != expectedFile)
            throw new IOException("The file was replaced. Open the menu again for the current file.");
        LaunchApplication(path, applicationId);
    }

    private static FileIdentity ReadFileIdentity(string path)
    {
        if (ProcessAuthority.IsElevatedOrRoot)
            throw new IOException(
                $"Application selection is unavailable while LanteZo runs {ProcessAuthority.RunningAs}. " +
                $"{ProcessAuthority.UsualProcessAdvice}.");
        // Relative paths fail. Links are followed, so a link to a regular file passes.
        if (Path.IsPathFullyQualified(path) &&
            UnixFiles.Stat(path, followLinks: true) is { IsRegular: true } stat)
        {
            return stat.Identity;
        }
        throw new IOException("The selected path is no longer available as a regular file.");
    }

    protected abstract
        (IReadOnlyList<FileApplication> Recommended, IReadOnlyList<FileApplication> Other)
        FindApplications(string path);

    protected abstract void LaunchApplication(string path, string applicationId);
}
