/*
 * Reads every extended attribute of an open macOS or Linux descriptor into a name-sorted list, and
 * compares that list with another capture, with an origin snapshot or with a captured ACL. Capture
 * lists the names, probes and then reads each value, charges each entry against one total byte
 * budget, and lists the names again to catch concurrent change. ParseNames checks the raw name
 * list before any value is fetched. Each failure becomes an ArchiveWriteException whose reason
 * tells apart bad names, concurrent change, exceeded bounds and unreadable attributes.
 */
using Microsoft.Win32.SafeHandles;
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Text;

namespace LanteZo.Core.Archives;

/// <summary>A bounded, exact-name inventory of native Unix extended attributes.</summary>
internal sealed partial class ArchiveUnixExtendedAttributes
{
    /// <summary>
    /// The limits cover the raw name-list bytes, the number of names, and the total budget charged
    /// in Capture. Each name is also capped separately at 255 UTF-8 bytes.
    /// </summary>
    internal const int MaxNamesBytes = 65_536, MaxAttributes = 1_024, MaxBytes = 1_048_576;
    /// <summary>
    /// This is a throwing encoding with no BOM. Invalid UTF-8 or an unpaired surrogate raises an
    /// exception, which callers turn into Invalid().
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    /// <summary>Gets exact names/values sorted by ordinal UTF-8 name.</summary>
    internal ReadOnlyCollection<Attribute> Attributes { get; }
    /// <summary>Gets a canonical digest of the committed inventory.</summary>
    internal string Digest { get; }

    /// <summary>Returns true for exact overlay equality, excluding only the given name.</summary>
    internal bool MatchesExcept(ArchiveUnixExtendedAttributes other, string excludedName)
    {
        // Two-pointer walk over both lists in order. Before each pair is compared, both sides skip
        // the excluded name, so it may be present on one side only. Example: with excluded "q",
        // [a,b,q] and [a,b] match. The last round skips q on the left, finds both lists at their
        // ends and returns true.
        int left = 0, right = 0;
        while (true)
        {
            while (left < Attributes.Count && Attributes[left].Name == excludedName) left++;
            while (right < other.Attributes.Count && other.Attributes[right].Name == excludedName) right++;
            bool leftEnd = left == Attributes.Count, rightEnd = right == other.Attributes.Count;
            // If one list runs out while the other still has entries, the other list has an extra
            // attribute and the result is false.
            if (leftEnd || rightEnd) return leftEnd && rightEnd;
            var a = Attributes[left++];
            var b = other.Attributes[right++];
            // Both the name and the exact value bytes must agree. The order matters too, so this
            // relies on both lists being in the same sorted order.
            if (a.Name != b.Name || !a.Value.SequenceEqual(b.Value)) return false;
        }
    }

    /// <summary>Returns true when a restrictive origin is present/absent exactly as captured.</summary>
    internal bool MatchesOrigin(ArchiveOriginSnapshot origin)
    {
        // An unknown format throws, but an unknown state only yields false. A Present snapshot
        // needs byte-equal content, not just a present attribute.
        string name = origin.Format switch
        {
            ArchiveOriginFormat.MacQuarantine => "com.apple.quarantine",
            ArchiveOriginFormat.LinuxOriginUrl => "user.xdg.origin.url",
            _ => throw Invalid(),
        };
        var attribute = Attributes.FirstOrDefault(a => a.Name == name);
        return origin.State switch
        {
            ArchiveOriginState.Absent => attribute is null,
            ArchiveOriginState.Present => attribute is not null && attribute.Value.SequenceEqual(origin.Bytes),
            _ => false,
        };
    }

    /// <summary>Returns true when the POSIX ACL is present or absent exactly as captured.</summary>
    internal bool MatchesLinuxAcl(bool present, ReadOnlySpan<byte> acl)
    {
        // With present false, any value of this attribute, even an empty one, makes the match
        // fail.
        var attribute = Attributes.FirstOrDefault(a => a.Name == "system.posix_acl_access");
        return present ? attribute is not null && attribute.Value.SequenceEqual(acl) : attribute is null;
    }

    /// <summary>Captures attributes from the descriptor, rejecting inventories above the metadata bound.</summary>
    internal static ArchiveUnixExtendedAttributes Capture(SafeFileHandle handle, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(handle);
        bool mac = OperatingSystem.IsMacOS();
        if (!mac && !OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
        bool held = false;
        try
        {
            ct.ThrowIfCancellationRequested();
            // The reference keeps the descriptor from being closed and reused while its raw number
            // is passed to libc. It is released in finally only if it was actually taken.
            handle.DangerousAddRef(ref held);
            if (handle.IsInvalid) throw Unavailable();
            int fd = checked((int)handle.DangerousGetHandle());
            var names = Names(mac, fd, ct);
            var values = new List<Attribute>(names.Length);
            // The budget starts at three ints of fixed overhead, and each attribute then costs two
            // ints plus its name and value bytes.
            int used = checked(3 * sizeof(int));
            foreach (string name in names)
            {
                ct.ThrowIfCancellationRequested();
                nint size = Get(mac, fd, name, null, 0);
                if (size < 0) throw Errno(mac, Marshal.GetLastPInvokeError());
                int nameLength = NameLength(name);
                // Worked example: with used = 12 and a 6-byte name, any size above 1_048_576 − 12
                // − 8 − 6 = 1_048_550 throws Limit. The check runs before allocation, so an
                // oversized value is never buffered.
                if (size > MaxBytes - used - (2 * sizeof(int)) - nameLength) throw Limit();
                // The buffer is at least one byte, so an empty value is still read with a real
                // array. A read of 0 then equals size, and the stored slice is empty.
                var value = new byte[Math.Max(1, (int)size)];
                nint read = Get(mac, fd, name, value, value.Length);
                if (read < 0) throw Errno(mac, Marshal.GetLastPInvokeError());
                // A value whose length changed between the probe and the read counts as concurrent
                // modification, not as a partial result.
                if (read != size) throw Changed();
                values.Add(new(name, value.AsSpan(0, (int)size)));
                used += (2 * sizeof(int)) + nameLength + (int)size;
            }
            // Listing the names again after all values are read detects attributes added or
            // removed during capture. Both arrays come from ParseNames and are sorted, so an
            // ordinal sequence compare is enough.
            if (!names.SequenceEqual(Names(mac, fd, ct), StringComparer.Ordinal)) throw Changed();
            ct.ThrowIfCancellationRequested();
            return new(values);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException) { throw Unavailable(); }
        finally { if (held) handle.DangerousRelease(); }
    }

    /// <summary>Parses a NUL-terminated, bounded, exact-byte name inventory.</summary>
    internal static string[] ParseNames(ReadOnlySpan<byte> bytes)
    {
        // The bound is checked before scanning, so an oversized list never gets parsed.
        if (bytes.Length > MaxNamesBytes) throw Limit();
        int count = 0;
        for (int offset = 0; offset < bytes.Length;)
        {
            int end = bytes[offset..].IndexOf((byte)0);
            // A result of -1 means a final name has no terminator, and 0 means an empty name; both
            // are rejected, as are names over 255 bytes.
            if (end <= 0 || end > 255) throw Invalid();
            // The first pass only counts and validates, so the array below gets its exact size.
            // Example: "a\0b\0" gives a count of 2, and an empty input gives no names.
            if (++count > MaxAttributes) throw Limit();
            offset += end + 1;
        }
        var names = new string[count];
        int next = 0;
        for (int i = 0; i < count; i++)
        {
            int end = bytes[next..].IndexOf((byte)0);
            // The second pass can reuse IndexOf safely because the first pass proved that every
            // name ends in a NUL.
            try { names[i] = Utf8.GetString(bytes.Slice(next, end)); }
            catch (DecoderFallbackException) { throw Invalid(); }
            next += end + 1;
        }
        // After the ordinal sort, duplicates sit next to each other. Two names that decode to the
        // same string make the list ambiguous and are rejected.
        Array.Sort(names, StringComparer.Ordinal);
        for (int i = 1; i < names.Length; i++) if (names[i - 1] == names[i]) throw Invalid();
        return names;
    }

    private static int NameLength(string name)
    {
        // This mirrors ParseNames' rules for names built in memory: non-empty, no NUL, and at most
        // 255 UTF-8 bytes. The char-length check only rejects early.
        if (string.IsNullOrEmpty(name) || name.Length > 255 || name.Contains('\0')) throw Invalid();
        try
        {
            int length = Utf8.GetByteCount(name);
            if (length > 255) throw Invalid();
            return length;
        }
        catch (EncoderFallbackException) { throw Invalid(); }
    }

    private static ArchiveWriteException Invalid() => new(ArchiveWriteReason.UnsupportedFeature,
        "The native extended-attribute name inventory is unsupported or ambiguous.");
    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged,
        "The native extended-attribute inventory or values changed during capture.");
    private static ArchiveWriteException Limit() => new(ArchiveWriteReason.BudgetExceeded,
        "The native extended-attribute inventory exceeds its metadata bound.");
    private static ArchiveWriteException Unavailable() => new(ArchiveWriteReason.PublicationUnavailable,
        "The native extended attributes could not be fully read; absence must not be assumed.");

    private static string[] Names(bool mac, int fd, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A null buffer of size 0 asks only for the required length. The second call then fills a
        // buffer of that length.
        nint size = mac ? MacList(fd, null, 0, 0) : LinuxList(fd, null, 0);
        if (size < 0) throw Errno(mac, Marshal.GetLastPInvokeError());
        if (size > MaxNamesBytes) throw Limit();
        // The one-byte minimum hands the native call a real array even when the list is empty.
        // Only the first size bytes are parsed.
        var bytes = new byte[Math.Max(1, (int)size)];
        nint read = mac ? MacList(fd, bytes, bytes.Length, 0) : LinuxList(fd, bytes, bytes.Length);
        if (read < 0) throw Errno(mac, Marshal.GetLastPInvokeError());
        if (read != size) throw Changed();
        return ParseNames(bytes.AsSpan(0, (int)size));
    }

    private static nint Get(bool mac, int fd, string name, byte[]? bytes, nint size)
        => mac ? MacGet(fd, name, bytes, size, 0, 0) : LinuxGet(fd, name, bytes, size);

    /// <summary>
    /// Codes are mapped to reasons: 34, and 93 on macOS or 61 elsewhere, mean the inventory
    /// changed, 7 means the bound was exceeded, and all others mean the attributes could not be
    /// read.
    /// </summary>
    private static ArchiveWriteException Errno(bool mac, int error) => error switch
    {
        34 => Changed(),
        _ when error == (mac ? 93 : 61) => Changed(),
        7 => Limit(),
        _ => Unavailable(),
    };

    /// <summary>One retained native name, sorted by byte-exact UTF-8 name.</summary>
    internal sealed class Attribute
    {
        /// <summary>
        /// The array is copied from the caller's span and exposed only as a read-only span, so
        /// outside code cannot change a captured value.
        /// </summary>
        private readonly byte[] value;

        internal Attribute(string name, ReadOnlySpan<byte> value)
        {
            NameLength(name);
            if (value.Length > MaxBytes) throw Limit();
            Name = name;
            this.value = value.ToArray();
        }

        internal string Name { get; }
        internal ReadOnlySpan<byte> Value => value;
    }

    /// <summary>
    /// Both platforms bind the same libc symbols with their own signatures. The macOS variants
    /// carry extra position or options arguments, always passed as 0 here.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "flistxattr", SetLastError = true)]
    private static partial nint LinuxList(int fd, byte[]? value, nint size);
    [LibraryImport("libc", EntryPoint = "flistxattr", SetLastError = true)]
    private static partial nint MacList(int fd, byte[]? value, nint size, int options);
    [LibraryImport("libc", EntryPoint = "fgetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint LinuxGet(int fd, string name, byte[]? value, nint size);
    [LibraryImport("libc", EntryPoint = "fgetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint MacGet(int fd, string name, byte[]? value, nint size, uint position, int options);
}
