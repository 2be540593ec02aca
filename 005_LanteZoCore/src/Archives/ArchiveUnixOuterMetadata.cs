/*
 * Captures and validates the outer metadata of an open Unix archive file or directory. It combines
 * the stat facts, the access ACL, the origin snapshot and the extended-attribute inventory, and
 * hashes them all into one SHA-256 digest. CaptureCore reads the facts, the ACL, the origin and
 * the extended attributes, then reads the facts again and rejects the capture if they differ or if
 * the inventories disagree. The constructor checks ranges and cross-consistency, keeps its own
 * copy of the ACL and computes Digest from a fixed binary layout. Every failure surfaces as an
 * ArchiveWriteException whose reason tells the caller whether to stop or retry.
 */
using Microsoft.Win32.SafeHandles; using System.Runtime.InteropServices; using System.Security.Cryptography;
namespace LanteZo.Core.Archives;
// Verified final-link facts plus ACLs and both proved origin inventories;
// identity is not POSIX ownership/mode/time/auxiliary authority.
internal sealed unsafe partial class ArchiveUnixOuterMetadata {
    internal enum NativeFormat { Linux = 1, Mac = 2 }
    internal const int MaxAclBytes = 128 * 1024;
    /// <summary>
    /// The bound is 80 × 1,073,741,824 bytes, which is 80 GiB.
    /// </summary>
    private const long MaxPhysicalArchiveBytes = 85_899_345_920L;
    private readonly byte[] acl; internal readonly record struct Timestamp(long Seconds, long Nanoseconds);
    internal readonly record struct Facts(NativeFormat Format, ulong Device, ulong Inode,
        long Length, uint Owner, uint Group, uint Mode, ulong LinkCount,
        Timestamp Modified, Timestamp Changed, Timestamp? Created, uint Flags,
        ulong Attributes, ulong AttributeMask) {
        /// <summary>
        /// Pads the inode to 16 uppercase hex digits and appends 16 zeros. For example, inode 255
        /// yields "00000000000000FF" followed by sixteen '0' characters, 32 characters in all.
        /// </summary>
        internal LanteZo.Core.FileSystem.FileIdentity Identity => new(Device, Inode.ToString("X16") + new string('0', 16));
    }
    internal Facts Native { get; } internal LanteZo.Core.FileSystem.FileIdentity Identity => Native.Identity;
    internal bool AclPresent { get; } internal ReadOnlySpan<byte> AclBytes => acl;
    internal ArchiveOriginSnapshot Origin { get; }
    internal ArchiveUnixExtendedAttributes? ExtendedAttributes { get; }
    internal string Digest { get; }
    [LibraryImport("libc", EntryPoint = "statx", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int Statx(int fd, string path, int flags, uint mask, byte* value);
    [LibraryImport("libc", EntryPoint = "fstat", SetLastError = true)]
    private static partial int MacStat(int fd, byte* value);
    [LibraryImport("libc", EntryPoint = "fstat$INODE64", SetLastError = true)]
    private static partial int MacStat64(int fd, byte* value);
    [LibraryImport("libc", EntryPoint = "ioctl", SetLastError = true)]
    private static partial int Ioctl(int fd, nuint request, ulong* value);
    [LibraryImport("libc", EntryPoint = "fgetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint GetAcl(int fd, string name, byte[]? bytes, nint length);
    [LibraryImport("libc", EntryPoint = "acl_get_fd_np", SetLastError = true)]
    private static partial nint GetMacAcl(int fd, int type);
    [LibraryImport("libc", EntryPoint = "acl_size", SetLastError = true)]
    private static partial nint AclSize(nint acl);
    [LibraryImport("libc", EntryPoint = "acl_copy_ext", SetLastError = true)]
    private static partial nint CopyAcl(byte[] bytes, nint acl, nint length);
    [LibraryImport("libc", EntryPoint = "acl_free")]
    private static partial int FreeAcl(nint acl);
    internal ArchiveUnixOuterMetadata(Facts facts, bool aclPresent, ReadOnlySpan<byte> acl,
        ArchiveOriginSnapshot origin, ArchiveUnixExtendedAttributes? extendedAttributes = null) {
        // A timestamp is valid only when its nanoseconds lie in the range 0 to 999,999,999.
        ArgumentNullException.ThrowIfNull(origin); static bool Valid(Timestamp value) => value.Nanoseconds is >= 0 and < 1_000_000_000;
        // Mode may hold only the low 12 permission and special bits, so the file-type bits must
        // already be stripped. A present ACL must be non-empty and an absent one empty. A Mac
        // capture requires origin format 2, and a Linux capture requires format 3.
        if (!Enum.IsDefined(facts.Format) || facts.Length is < 0 or > MaxPhysicalArchiveBytes ||
            facts.Mode > 4095 || !Valid(facts.Modified) || !Valid(facts.Changed) ||
            facts.Created is { } created && !Valid(created) || acl.Length > MaxAclBytes ||
            aclPresent != !acl.IsEmpty || origin.State == ArchiveOriginState.Unavailable ||
            (int)origin.Format != (facts.Format == NativeFormat.Mac ? 2 : 3)) {
            throw new ArgumentException("Incomplete Unix archive outer metadata.");
        }
        if (extendedAttributes is not null && !extendedAttributes.MatchesOrigin(origin)) {
            throw new ArgumentException("The native origin and extended-attribute inventory disagree.");
        }
        // The Linux access ACL is itself stored as an extended attribute, so both inventories must
        // agree; macOS skips this check.
        if (facts.Format == NativeFormat.Linux && extendedAttributes is not null &&
            !extendedAttributes.MatchesLinuxAcl(aclPresent, acl)) {
            throw new ArgumentException("The native ACL and extended-attribute inventory disagree.");
        }
        // Copying the span means a caller reusing its buffer cannot alter the ACL bytes that the
        // digest covers.
        Native = facts; AclPresent = aclPresent; this.acl = acl.ToArray();
        Origin = origin; ExtendedAttributes = extendedAttributes;
        using var stream = new MemoryStream(256 + acl.Length);
        using var writer = new BinaryWriter(stream);
        // The magic and version are 1 without an extended-attribute inventory and 2 with one, so
        // the two layouts never hash alike.
        writer.Write(extendedAttributes is null ? "FCUOMD1\0"u8 : "FCUOMD2\0"u8);
        writer.Write(extendedAttributes is null ? 1 : 2);
        writer.Write((int)facts.Format); writer.Write(facts.Device);
        writer.Write(facts.Inode); writer.Write(facts.Length); writer.Write(facts.Owner);
        writer.Write(facts.Group); writer.Write(facts.Mode); writer.Write(facts.LinkCount);
        // An absent Created time is written as a zero flag plus a default timestamp, so the layout
        // keeps a fixed length either way.
        Time(facts.Modified); Time(facts.Changed); writer.Write(facts.Created is null ? 0 : 1);
        Time(facts.Created ?? default); writer.Write(facts.Flags); writer.Write(facts.Attributes);
        writer.Write(facts.AttributeMask); writer.Write(aclPresent ? 1 : 0);
        // Both digests are hex strings decoded to raw bytes; Convert.FromHexString throws if
        // either is not valid hex.
        writer.Write(acl.Length); writer.Write(acl); writer.Write(Convert.FromHexString(origin.Digest));
        if (extendedAttributes is not null) writer.Write(Convert.FromHexString(extendedAttributes.Digest));
        void Time(Timestamp value) { writer.Write(value.Seconds); writer.Write(value.Nanoseconds); }
        // GetBuffer can be longer than the data written, so only the first stream.Length bytes are
        // hashed.
        writer.Flush(); Digest = Convert.ToHexString(SHA256.HashData(stream.GetBuffer().AsSpan(0, checked((int)stream.Length))));
    }
    internal static ArchiveUnixOuterMetadata Capture(SafeFileHandle handle, CancellationToken ct = default)
        => CaptureCore(handle, false, ct);
    internal static ArchiveUnixOuterMetadata CaptureDirectory(SafeFileHandle handle, CancellationToken ct = default)
        => CaptureCore(handle, true, ct);
    /// <summary>
    /// The order matters: facts are read first and again last, so a change made during the ACL,
    /// origin or attribute reads shows up as unequal facts. The record struct equality compares
    /// every field, including Length and the Changed time.
    /// </summary>
    private static ArchiveUnixOuterMetadata CaptureCore(SafeFileHandle handle, bool directory, CancellationToken ct) {
        ct.ThrowIfCancellationRequested(); var facts = ReadFacts((int)handle.DangerousGetHandle(), directory);
        bool aclPresent; byte[] acl;
        (aclPresent, acl) = OperatingSystem.IsMacOS() ? MacAcl((int)handle.DangerousGetHandle()) : LinuxAcl((int)handle.DangerousGetHandle());
        ct.ThrowIfCancellationRequested(); var origin = ArchiveUnixOrigin.Read(handle, ct);
        if (origin.State == ArchiveOriginState.Unavailable) throw Unavailable();
        var extendedAttributes = ArchiveUnixExtendedAttributes.Capture(handle, ct);
        var after = ReadFacts((int)handle.DangerousGetHandle(), directory); ct.ThrowIfCancellationRequested();
        // On macOS the ACL comes from a separate API, not an extended attribute, so it is not
        // cross-checked against the inventory.
        if (facts != after || !extendedAttributes.MatchesOrigin(origin) ||
            (!OperatingSystem.IsMacOS() &&
             !extendedAttributes.MatchesLinuxAcl(aclPresent, acl)))
            throw Changed();
        return new ArchiveUnixOuterMetadata(after, aclPresent, acl, origin, extendedAttributes);
    }
    internal void RequireSupportedExtendedAttributes() {
        if (ExtendedAttributes is null) throw Unavailable();
        foreach (var attribute in ExtendedAttributes.Attributes) {
            // Only com.apple.quarantine is allowed on Mac, and only the access ACL and the origin
            // URL attribute on Linux. Any other name makes the archive read-only.
            bool supported = Native.Format == NativeFormat.Mac
                ? attribute.Name == "com.apple.quarantine"
                : attribute.Name is "system.posix_acl_access" or "user.xdg.origin.url";
            if (!supported) {
                throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedFeature,
                    "This archive carries extended attributes (such as download details a browser added, or tags) that "
                    + "LanteZo does not reproduce when saving, so it is read-only here.");
            }
        }
    }
    private static Facts ReadFacts(int fd, bool directory) {
        // The 256-byte stack buffer is zeroed first, so any field the call does not fill reads as
        // zero.
        byte* raw = stackalloc byte[256]; new Span<byte>(raw, 256).Clear();
        Timestamp MacTime(int offset) { long seconds = *(long*)(raw+offset); return new(seconds, *(long*)(raw+offset+8)); }
        Timestamp LinuxTime(int offset) { long seconds = *(long*)(raw+offset); return new(seconds, *(uint*)(raw+offset+8)); }
        void RequireKind(uint mode, long size) {
            // Mask 0xF000 isolates the POSIX file type: 0x4000 for a directory or 0x8000 for a
            // regular file, depending on which entry point called.
            if ((mode & 0xF000) != (directory ? 16384u : 32768u)) throw Unavailable();
            if (size is < 0 or > MaxPhysicalArchiveBytes) throw new ArchiveWriteException(ArchiveWriteReason.BudgetExceeded, "The held Unix archive exceeds its physical byte bound.");
        }
        if (OperatingSystem.IsMacOS()) {
            // Arm64 uses plain fstat, while other architectures use the fstat$INODE64 variant so
            // the buffer has the 64-bit-inode layout decoded below.
            int status = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? MacStat(fd, raw) : MacStat64(fd, raw); if (status != 0) throw Unavailable();
            RequireKind(*(ushort*)(raw+4), *(long*)(raw+96));
            // On Mac, Created is always filled from the buffer, and Attributes and AttributeMask
            // are always zero.
            return new(NativeFormat.Mac, *(uint*)raw, *(ulong*)(raw+8), *(long*)(raw+96),
                *(uint*)(raw+16), *(uint*)(raw+20), *(ushort*)(raw+4) & 4095u, *(ushort*)(raw+6),
                MacTime(48), MacTime(64), MacTime(80), *(uint*)(raw+116), 0, 0);
        }
        // EmptyPath with an empty string makes statx describe the descriptor itself. Required
        // lists the basic bits the returned mask must include; it omits access time and block
        // count.
        const int Basic = 0x07ff, Birth = 0x800, Required = 0x03df, EmptyPath = 0x1000;
        if (Statx(fd, string.Empty, EmptyPath, Basic | Birth, raw) != 0 || (*(uint*)raw & Required) != Required) throw Unavailable();
        RequireKind(*(ushort*)(raw+28), *(long*)(raw+40));
        // The ioctl fills an 8-byte value, and the checked narrowing throws OverflowException
        // rather than dropping high bits.
        ulong bsdFlags = 0; if (Ioctl(fd, 0x80086601, &bsdFlags) != 0) throw Unavailable(); uint flags = checked((uint)bsdFlags);
        // Device packs the major number into the high 32 bits and the minor into the low; major 8
        // and minor 1 give 0x0000000800000001. Created is set only when the returned mask reports
        // a birth time.
        return new(NativeFormat.Linux, ((ulong)*(uint*)(raw+136) << 32) | *(uint*)(raw+140),
            *(ulong*)(raw+32), *(long*)(raw+40), *(uint*)(raw+20), *(uint*)(raw+24),
            *(ushort*)(raw+28) & 4095u, *(uint*)(raw+16), LinuxTime(112), LinuxTime(96),
            (*(uint*)raw & Birth) != 0 ? LinuxTime(80) : null, flags, *(ulong*)(raw+8), *(ulong*)(raw+56));
    }
    private static (bool Present, byte[] Value) LinuxAcl(int fd) {
        // A null buffer of length 0 asks only for the attribute's size.
        nint size = GetAcl(fd, "system.posix_acl_access", null, 0);
        // Error 61 means the attribute does not exist, so an absent ACL is a normal result; any
        // other error is treated as unavailable.
        if (size < 0) { if (Marshal.GetLastPInvokeError() == 61) return (false, Array.Empty<byte>()); throw Unavailable(); }
        if (size is < 1 or > MaxAclBytes) throw Unavailable(); var bytes = new byte[(int)size];
        // A size that differs between the two reads means the ACL was rewritten in between.
        if (GetAcl(fd, "system.posix_acl_access", bytes, bytes.Length) != size) throw Changed();
        return (true, bytes);
    }
    private static (bool Present, byte[] Value) MacAcl(int fd) {
        nint acl = GetMacAcl(fd, 256);
        // Error 2 from this call is taken as "no ACL", not as a failure.
        if (acl == 0) { if (Marshal.GetLastPInvokeError() == 2) return (false, Array.Empty<byte>()); throw Unavailable(); }
        // The native ACL handle is freed in finally, so every path, including the throws, releases
        // it.
        try { nint size = AclSize(acl); if (size is < 1 or > MaxAclBytes) throw Unavailable(); var bytes = new byte[(int)size];
            if (CopyAcl(bytes, acl, size) != size) throw Unavailable(); return (true, bytes); } finally { FreeAcl(acl); }
    }
    /// <summary>
    /// PublicationUnavailable signals that the metadata could not be read at all.
    /// </summary>
    private static ArchiveWriteException Unavailable() => new(ArchiveWriteReason.PublicationUnavailable, "The Unix archive's outer permissions, ACL, flags or origin mark could not be captured; retain it for review.");
    /// <summary>
    /// SourceChanged signals that the metadata moved during capture, as opposed to being
    /// unreadable.
    /// </summary>
    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged, "The Unix archive outer metadata changed while being captured.");
}
