using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Platform;

/// <summary>The services one operating system provides to every front end.</summary>
public interface IPlatform
{
    /// <summary>The local file system.</summary>
    IFileSystemOperations FileOperations { get; }

    /// <summary>Owners and groups of local items, and their names.</summary>
    IOwnership Ownership { get; }

    /// <summary>The applications that can open a file, or null where none can be listed.</summary>
    IFileApplications? FileApplications { get; }
}

/// <summary>Lists the applications that open a file and opens it in the chosen one.</summary>
public interface IFileApplications
{
    FileApplicationChoices Find(string path);
    void Launch(string path, FileIdentity expectedFile, string applicationId);
}

/// <summary>The platform of Linux, macOS and, without its own services, Windows.</summary>
public sealed class PortablePlatform : IPlatform
{
    public IFileSystemOperations FileOperations { get; } =
        OperatingSystem.IsWindows() ? new PortableFileOperations() : new UnixFileOperations();

    public IOwnership Ownership { get; } = new UnixOwnership();

    public IFileApplications? FileApplications { get; } =
        OperatingSystem.IsLinux() ? new LinuxFileApplications()
        : OperatingSystem.IsMacOS() ? new MacFileApplications()
        : null;
}
