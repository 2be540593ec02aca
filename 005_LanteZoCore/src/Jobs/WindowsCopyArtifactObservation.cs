/*
 * Checks on Windows, without changing anything, whether the object a copy receipt recorded still
 * stands at its path. Observe and ObserveDirectory both go through Open, which opens the path
 * itself even when it is a reparse point, and then Read, which fetches the basic attributes, the
 * volume serial and the 128-bit file ID through that handle. Each then compares the identity
 * string with the receipt. For a file, the creation time is also compared as 16 hex digits when
 * the receipt has one. Any step that fails yields Unavailable.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Observes on Windows, read-only, whether a recorded copy artifact or created folder still stands at its path:
/// the object is opened without following a reparse point, and its volume serial and file ID (and for a file,
/// its creation time) are compared with the receipt.
/// </summary>
internal static partial class WindowsCopyArtifactObservation
{
    internal static CopyArtifactPresence Observe(CopyArtifactReceipt receipt)
    {
        // A relative path, or a receipt with no recorded identity, cannot be compared, so it is
        // Unavailable before any handle is opened.
        if (!OperatingSystem.IsWindows() || !Path.IsPathFullyQualified(receipt.Artifact) || receipt.Identity.Length == 0)
            return CopyArtifactPresence.Unavailable;
        using var handle = Open(receipt.Artifact);
        // A folder or a reparse point standing where a file was recorded counts as Unavailable,
        // not Occupied, so only a plain file is ever judged.
        if (handle is null || Read(handle) is not { } facts || facts.Directory || facts.ReparsePoint)
            return CopyArtifactPresence.Unavailable;
        // Identity must match, ignoring case. The creation time is compared only when the receipt
        // has a birth stamp; the long is cast to ulong so even a negative value formats as exactly
        // 16 hex digits with no minus sign.
        bool same = string.Equals(facts.Identity.ToString(), receipt.Identity, StringComparison.OrdinalIgnoreCase)
            && (receipt.BirthStamp is null
                || string.Equals(((ulong)facts.CreationTime).ToString("X16"), receipt.BirthStamp, StringComparison.OrdinalIgnoreCase));
        // Anything at the path with another identity or birth stamp is Occupied.
        return same ? CopyArtifactPresence.RecordedObject : CopyArtifactPresence.Occupied;
    }

    internal static CopyDirectoryPresence ObserveDirectory(CopyDirectoryReceipt receipt)
    {
        if (!OperatingSystem.IsWindows() || !Path.IsPathFullyQualified(receipt.Path) || receipt.Identity.Length == 0)
            return CopyDirectoryPresence.Unavailable;
        using var handle = Open(receipt.Path);
        if (handle is null || Read(handle) is not { } facts || !facts.Directory || facts.ReparsePoint)
            return CopyDirectoryPresence.Unavailable;
        // A folder at the path with a different identity is reported as New.
        return string.Equals(facts.Identity.ToString(), receipt.Identity, StringComparison.OrdinalIgnoreCase)
            ? CopyDirectoryPresence.Same
            : CopyDirectoryPresence.New;
    }

    private static SafeFileHandle? Open(string path)
    {
        // Only attribute-read access is asked for, with every share mode, opening an existing
        // object. The reparse-point flag opens a link itself rather than its target, and backup
        // semantics is what lets CreateFileW open a folder.
        const uint ReadAttributes = 0x80, ShareAll = 7, OpenExisting = 3, OpenReparsePoint = 0x00200000, BackupSemantics = 0x02000000;
        var handle = CreateFileW(path, ReadAttributes, ShareAll, 0, OpenExisting, OpenReparsePoint | BackupSemantics, 0);
        // An invalid handle is disposed and turned into null, which both callers map to
        // Unavailable.
        if (!handle.IsInvalid) return handle;
        handle.Dispose();
        return null;
    }

    private readonly record struct Facts(FileIdentity Identity, long CreationTime, bool Directory, bool ReparsePoint);

    private static unsafe Facts? Read(SafeFileHandle handle)
    {
        // These are the information classes for the basic and ID queries, and the attribute bits
        // for directory and reparse point.
        const int FileBasicInfo = 0, FileIdInfo = 18;
        const uint DirectoryAttribute = 0x10, ReparseAttribute = 0x400;
        BasicInfo basic;
        IdInfo id;
        // Both queries must succeed; if either fails, the result is null.
        if (!GetFileInformationByHandleEx(handle, FileBasicInfo, &basic, (uint)sizeof(BasicInfo))
            || !GetFileInformationByHandleEx(handle, FileIdInfo, &id, (uint)sizeof(IdInfo)))
            return null;
        // The 16-byte ID becomes 32 uppercase hex characters. It is paired with the volume serial
        // in a FileIdentity, whose string form is what gets compared with the receipt.
        var fileId = Convert.ToHexString(new ReadOnlySpan<byte>(id.FileId, 16));
        return new Facts(new FileIdentity(id.VolumeSerialNumber, fileId), basic.CreationTime,
            (basic.FileAttributes & DirectoryAttribute) != 0, (basic.FileAttributes & ReparseAttribute) != 0);
    }

    /// <summary>
    /// The layout follows the basic-info structure; its four times are file-time values kept as
    /// longs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BasicInfo
    {
        public long CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
        public uint FileAttributes;
    }

    /// <summary>
    /// The layout follows the ID-info structure: a 64-bit volume serial followed by a 128-bit file
    /// ID.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct IdInfo
    {
        public ulong VolumeSerialNumber;
        public fixed byte FileId[16];
    }

    [LibraryImport("kernel32.dll", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    private static partial SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [LibraryImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static unsafe partial bool GetFileInformationByHandleEx(SafeFileHandle file, int infoClass, void* info, uint size);
}
