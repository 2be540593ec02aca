using LanteZo.Archives.Cab;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Archives;

/// <summary>Limits and fixed values the archive readers and writers share.</summary>
internal static class ArchiveFormats
{
    /// <summary>Bytes moved per write when copying a stream.</summary>
    internal const int ByteCopyBuffer = 64 * 1024;

    /// <summary>The largest member content a writer accepts (8 GiB).</summary>
    internal const long MaximumMemberBytes = 8L * 1024 * 1024 * 1024;

    /// <summary>The largest archive one transaction writes (80 GiB).</summary>
    internal const long MaximumTransactionBytes = 85_899_345_920L;

    /// <summary>The longest RAR member name, in UTF-8 bytes (64 KiB).</summary>
    internal const int MaximumRarNameUtf8Bytes = 64 * 1024;

    /// <summary>The RAR5 marker block.</summary>
    internal static ReadOnlySpan<byte> Rar5Signature => [0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x01, 0x00];

    /// <summary>The only RAR5 encryption version (AES-256).</summary>
    internal const ulong Rar5EncryptionVersion = 0;

    /// <summary>
    /// The largest RAR5 header body written: the header size field has at most three bytes,
    /// so a header holds under 2 MiB, less room for its type and flags.
    /// </summary>
    internal const int Rar5MaximumBodyBytes = (1 << 21) - 64;

    /// <summary>The host system written into RAR5 file headers: 1, Unix.</summary>
    internal const ulong Rar5VersionOperatingSystem = 1;

    /// <summary>The Unix file type bits of a directory (S_IFDIR).</summary>
    internal const int UnixDirectoryMode = 0x4000;

    /// <summary>The Unix file type bits of a regular file (S_IFREG).</summary>
    internal const int UnixRegularMode = 0x8000;

    /// <summary>
    /// Opens a file for reading while other programs may still read, write or delete it, then
    /// lets the caller check the opened handle; the stream is closed again if the check throws.
    /// </summary>
    internal static FileStream OpenShared(string path, Action<string, SafeFileHandle>? verifyOpened)
    {
        string full = Path.GetFullPath(path);
        var stream = new FileStream(full, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.ReadWrite | FileShare.Delete,
        });
        try
        {
            verifyOpened?.Invoke(full, stream.SafeFileHandle);
            return stream;
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens a regular file by its name inside an already opened directory without following a
    /// final link, checks the handle, and returns a stream that owns it.
    /// </summary>
    internal static FileStream OpenSharedNoFollow(CabDirectory parent, string leaf, Action<string, SafeFileHandle> verifyOpened)
    {
        SafeFileHandle handle = parent.OpenRegular(leaf, false);
        try
        {
            verifyOpened(Path.Combine(parent.Path, leaf), handle);
            return new FileStream(handle, FileAccess.Read);
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }
}
