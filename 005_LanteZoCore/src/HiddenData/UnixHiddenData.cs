/*
 * Lists, reads and removes extended attributes on Linux and macOS through libc calls. On Linux, an
 * inventory pins the object with a descriptor and requires a regular file or directory. It then
 * lists names and lengths either with the listxattrat/getxattrat syscalls or through a reopened
 * descriptor whose device, inode and type must match the pin. On macOS, a folder is held as a
 * descriptor and listed through flistxattr; any other object falls back to a path-based listing
 * whose counts are only Partial and whose values are refused. CollectInventory is the shared
 * probe/list/retry loop, and ParseInventoryNames turns the kernel's NUL-separated buffer into
 * bounded, de-duplicated items. Reads and deletions re-enumerate under a freshly held descriptor
 * before touching a value.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.HiddenData;

/// <summary>Unix extended attributes. macOS resource forks are reported as their own category.</summary>
public sealed partial class UnixHiddenData : IHiddenData, IHiddenValueOutput, IHiddenValueDeletion {
    /// <summary>
    /// Options bit for the path-based macOS listxattr and getxattr calls in ListNames, GetValue and
    /// the path fallback of MacInventory.
    /// </summary>
    private const int MacNoFollow = 0x0001;
    /// <summary>
    /// Only on macOS is an attribute with exactly this name (ordinal comparison) reported as
    /// HiddenKind.ResourceFork. On Linux it stays an ordinary attribute.
    /// </summary>
    private const string ResourceForkName = "com.apple.ResourceFork";
    /// <summary>
    /// 16 * 1024 * 1024 = 16,777,216 bytes. A value whose probed length is larger is refused
    /// outright; it is never truncated.
    /// </summary>
    private const int MaxValue = 16 * 1024 * 1024;
    // Linux x86-64 syscall numbers for the fd-based xattr ABI. Unlike setfsuid,
    // glibc exposes neither *xattrat; probe ENOSYS and retain the fgetxattr
    // compatibility implementation on older kernels.
    private const int LinuxGetXattrAtNumber = 464; // __NR_getxattrat
    /// <summary>
    /// The syscall number used both by the startup probe and by every listxattrat call in
    /// CollectLinuxInventory.
    /// </summary>
    private const int LinuxListXattrAtNumber = 465; // __NR_listxattrat
    /// <summary>
    /// The only error the probe compares against. Any other outcome, including an error about the
    /// bad descriptor, counts as the syscall being present.
    /// </summary>
    private const int LinuxNoSys = 38;
    /// <summary>
    /// Evaluated once per process, on the first Linux x64 inventory. Later inventories reuse the
    /// cached answer.
    /// </summary>
    private static readonly Lazy<bool> LinuxHasXattrAt = new(() => {
        // The return value is ignored. Descriptor -1 and an empty path are meant to fail, and only
        // the error left behind by the call is read.
        LinuxListXattrAt(LinuxListXattrAtNumber, -1, string.Empty, 0x1000U, null, 0);
        return Marshal.GetLastPInvokeError() != LinuxNoSys;
    });
    // O_EVTONLY | O_CLOEXEC | O_DIRECTORY | O_NOFOLLOW.
    private const int MacDirectoryFlags = 0x1108100;
    /// <summary>
    /// Options bit that asks flistxattr/fgetxattr for the compression-visible view. A value read
    /// passes it only when the inventory it revalidated against came from that view.
    /// </summary>
    private const int MacShowCompression = 0x0020;
    /// <summary>
    /// Becomes ValueRefusal for the path-based macOS inventory. The shorter reason is thrown when a
    /// non-folder is opened for an action.
    /// </summary>
    internal const string MacValueRefusal = "LanteZo reads, copies and deletes attribute values on macOS only for folders. It acts on an item it holds open, and only for a folder can macOS refuse to open whatever is put in the item's place, such as a pipe or a device. Names and sizes are listed.";
    internal const string MacValueRefusalReason = "LanteZo reads, copies and deletes attribute values on macOS only for folders.";
    internal const string MacValueRefusalSummary = "Not readable on macOS: LanteZo reads attribute values of folders only";
    /// <summary>
    /// Set as ValueRefusal when a held folder's inventory is anything but Complete.
    /// </summary>
    private const string IncompleteValueRefusal = "Attribute values are read only from a complete list of the folder's attributes. Refresh the list and try again.";

    /// <summary>
    /// When false, ReadInventory returns an Unsupported inventory instead of calling native code.
    /// </summary>
    public bool IsSupported => OperatingSystem.IsLinux() || OperatingSystem.IsMacOS();

    bool IHiddenValueOutput.SupportsValueReports => OperatingSystem.IsLinux() || OperatingSystem.IsMacOS();

    /// <summary>
    /// A path-based listing that uses the two-call pattern: a size probe, then a fill into a buffer
    /// of that size. No pin, no limits and no name validation apply here. Invalid UTF-8 is decoded
    /// with replacement characters, and a failed size lookup is stored as the item's size rather
    /// than thrown.
    /// </summary>
    public IReadOnlyList<HiddenItem> List(string path) {
        var length = ListNames(path, null, 0);
        if (length < 0) throw Error(path);
        if (length == 0) return [];
        var names = new byte[length];
        // The second call may return fewer bytes than probed, so only the returned length is
        // decoded. If the names grew past the buffer, the negative result is thrown through Error.
        length = ListNames(path, names, length);
        if (length < 0) throw Error(path);
        var result = new List<HiddenItem>();
        // RemoveEmptyEntries drops the empty piece that follows the final NUL terminator.
        foreach (var name in Encoding.UTF8.GetString(names, 0,
            (int)length).Split('\0', StringSplitOptions.RemoveEmptyEntries)) {
            var size = GetValue(path, name, null, 0);
            result.Add(new(name, OperatingSystem.IsMacOS() && name == ResourceForkName
                ? HiddenKind.ResourceFork : HiddenKind.Attribute, size));
        }
        return result;
    }

    /// <summary>
    /// max limits only the bytes returned. The whole value is still fetched, and the MaxValue check
    /// applies before max is looked at.
    /// </summary>
    public byte[] Read(string path, HiddenItem item, int max) {
        ArgumentOutOfRangeException.ThrowIfNegative(max);
        return OperatingSystem.IsMacOS()
            ? ReadMacDirectoryValue(path, item, max)
            : ReadBoundAttribute(path, item, max);
    }

    /// <summary>
    /// Reads up to MaxValue into a MemoryStream that is not writable. A larger value throws from
    /// Read rather than being cut short.
    /// </summary>
    public Stream Open(string path, HiddenItem item) => new MemoryStream(Read(path, item, MaxValue), false);

    /// <summary>
    /// Checks that the source can be held the way a value action would hold it, without reading any
    /// value. macOS opens the folder under MacMaterializationPolicy, Linux pins and reopens the
    /// object, and other systems throw.
    /// </summary>
    void IHiddenValueOutput.RequireClearSource(string path) {
        if (OperatingSystem.IsMacOS()) {
            MacMaterializationPolicy.Run(CancellationToken.None,
                () => {
                    using var directory = OpenMacActionDirectory(path, CancellationToken.None);
                    // A placeholder result, because Run needs a value. Only the fact that the
                    // directory opened matters.
                    return new object();
                },
                (failure, reason) => throw new IOException(reason));
            return;
        }
        if (!OperatingSystem.IsLinux()) throw new NotSupportedException("A bound supplementary value adapter is unavailable on this system.");
        // The handle is disposed at once; the check is only that pinning and reopening succeed.
        using var file = OpenInventoryFile(path, CancellationToken.None);
    }

    /// <summary>
    /// Holds the Linux object, optionally confirms it is the reviewed file, then reads the value
    /// through the same descriptor. macOS goes through the held-folder path with the same
    /// observation and identity inputs.
    /// </summary>
    Stream IHiddenValueOutput.OpenClearValue(
        string path, HiddenItem item, OutputEfsObservation observation, FileIdentity? reviewed) {
        if (OperatingSystem.IsMacOS())
            return new MemoryStream(ReadMacDirectoryValue(path, item, MaxValue, observation, reviewed), false);
        using var file = OpenActionFile(path, item);
        if (reviewed is { } expected) {
            var stat = UnixFiles.Stat(file);
            // A Stat that returns null also fails this comparison, so an unreadable identity is
            // refused like a different one.
            if (stat?.Identity != expected)
                throw new IOException("The supplementary value belongs to a different file. Refresh the inventory and try again.");
        }
        // The observation runs both before and after the read, so it brackets the bytes fetched
        // from this descriptor.
        observation.ObserveOpenedLinux(file);
        var value = ReadAttribute(file, path, item, MaxValue);
        observation.ObserveOpenedLinux(file);
        return new MemoryStream(value, false);
    }

    /// <summary>
    /// Deletes without a reviewed identity, so any object currently at the path is acted on once
    /// its inventory revalidates.
    /// </summary>
    public void Delete(string path, HiddenItem item) =>
        DeleteCore(path, item, null, CancellationToken.None);

    void IHiddenValueDeletion.DeleteReviewedValue(
        string path, HiddenItem item, FileIdentity reviewed, CancellationToken ct) =>
        DeleteCore(path, item, reviewed, ct);

    /// <summary>
    /// Linux deletion holds the object, re-inventories it through that descriptor and requires a
    /// Complete result. It then needs an exact kind-and-name match and no role refusal before
    /// removing by descriptor. macOS takes the held-folder route instead.
    /// </summary>
    private static void DeleteCore(
        string path, HiddenItem item, FileIdentity? reviewed, CancellationToken ct) {
        if (OperatingSystem.IsMacOS()) {
            DeleteMacDirectoryValue(path, item, reviewed, ct);
            return;
        }
        // Revalidate the exact native name immediately before its id-based
        // remove.
        using var file = OpenActionFile(path, item, ct);
        if (reviewed is { } expected) {
            var stat = UnixFiles.Stat(file);
            if (stat?.Identity != expected)
                throw new IOException("The supplementary value belongs to a different file. Refresh the inventory and try again.");
        }
        // Both the name list and the size queries go through the same held descriptor that the
        // removal will use.
        var inventory = CollectInventory(path, (buffer, size) => LinuxFdList(file, buffer, size),
            name => LinuxFdGet(file, name, null, 0), ct);
        if (inventory.State is not HiddenInventoryState.Complete)
            throw new IOException("The attribute category could not be completely resolved; refresh required.");
        // ParseInventoryNames marks a repeated name as Changed, so a Complete inventory has at
        // most one match and SingleOrDefault cannot see two.
        var current =
            inventory.Items.SingleOrDefault(i => i.Kind == item.Kind && i.Name == item.Name) ??
            throw new FileNotFoundException("The exact attribute is missing; refresh required.");
        // The Role checked here was assigned by HiddenMetadataRoles.Classify while the names were
        // parsed.
        if (HiddenMetadataRoles.DeleteRefusal(current) is { } deleteRefusal)
            throw new NotSupportedException(deleteRefusal);
        // This is the last cancellation point. Once fremovexattr is called, the removal is not
        // undone.
        ct.ThrowIfCancellationRequested();
        if (LinuxFdRemove(file, current.Name) != 0) throw Error(path);
    }

    /// <summary>
    /// Linux only. It refuses any name that can't be passed through exactly: an empty name, a NUL,
    /// or text that does not survive strict UTF-8 encoding and decoding unchanged. ResourceFork
    /// items are refused because Linux never reports that kind.
    /// </summary>
    private static SafeFileHandle OpenActionFile(
        string path, HiddenItem item, CancellationToken ct = default) {
        if (!OperatingSystem.IsLinux())
            throw new NotSupportedException("A held-object attribute value/action adapter is not qualified on this platform.");
        if (item.Kind is not HiddenKind.Attribute || item.Name.Length == 0 || item.Name.Contains('\0') ||
            !new UTF8Encoding(false, true).GetString(new UTF8Encoding(false, true).GetBytes(item.Name)).Equals(
                item.Name, StringComparison.Ordinal))
            throw new NotSupportedException("The attribute category or native name is invalid; refresh required.");
        return OpenInventoryFile(path, ct);
    }

    /// <summary>
    /// Opens a fresh held descriptor for each call and disposes it after the read.
    /// </summary>
    private static byte[] ReadBoundAttribute(string path, HiddenItem item, int max) {
        using var file = OpenActionFile(path, item);
        return ReadAttribute(file, path, item, max);
    }

    /// <summary>
    /// Up to three attempts, each probing the length, allocating that many bytes and filling them.
    /// Error 34 on the fill during the first two attempts sends the loop back to re-probe. Example:
    /// a value probed at 100 bytes with max 10 returns the first 10 bytes, and all 100 buffered
    /// bytes are then zeroed.
    /// </summary>
    private static byte[] ReadAttribute(
        SafeFileHandle file, string path, HiddenItem item, int max) {
        for (var attempts = 0; attempts < 3; attempts++) {
            var length = LinuxFdGet(file, item.Name, null, 0);
            if (length < 0) throw Error(path);
            if (length > MaxValue)
                throw new NotSupportedException("The attribute exceeds the 16 MiB explicit-value acquisition limit.");
            // This check comes after the MaxValue check, so a zero max still rejects an oversized
            // value.
            if (max == 0) return [];
            var value = new byte[(int)length];
            try {
                var observed = LinuxFdGet(file, item.Name, value, value.Length);
                // continue still runs the finally block, so the undersized buffer is zeroed before
                // the next probe.
                if (observed < 0 && Marshal.GetLastPInvokeError() == 34 && attempts < 2) continue;
                if (observed < 0) throw Error(path);
                if (observed > value.Length)
                    throw new IOException("The attribute query returned an invalid length.");
                // The range creates a new array, so zeroing value in finally leaves the returned
                // copy intact.
                return value[..(int)Math.Min(observed, max)];
            } finally {
                CryptographicOperations.ZeroMemory(value);
            }
        }
        // Reached only when the third attempt also ends in error 34.
        throw new IOException("The attribute kept growing beyond two retries; refresh required.");
    }

    // Returns -1 and sets errno on failure. Returns the required buffer size
    // of xattr names when buffer is null.
    private static nint ListNames(string path, byte[]? buffer, nint size) =>
        OperatingSystem.IsMacOS() ? MacList(path, buffer, size, MacNoFollow)
        : LinuxList(path, buffer, size);

    // Returns -1 and sets errno on failure. Returns the required buffer size
    // for an attribute value when buffer is null.
    private static nint GetValue(string path, string name, byte[]? buffer, nint size) =>
        OperatingSystem.IsMacOS() ? MacGet(path, name, buffer, size, 0, MacNoFollow)
        : LinuxGet(path, name, buffer, size);

    /// <summary>
    /// Must be called immediately after the failing call, because it reads the thread's last
    /// P/Invoke error. Error 1 or 13 becomes UnauthorizedAccessException, 2 becomes
    /// FileNotFoundException, and anything else becomes an IOException whose HResult is the raw
    /// error number.
    /// </summary>
    private static Exception Error(string path) {
        var error = Marshal.GetLastPInvokeError();
        var message = Marshal.GetPInvokeErrorMessage(error);
        return error switch {
            1 or 13 => new UnauthorizedAccessException($"{path}: {message}"),
            2 => new FileNotFoundException(message, path),
            _ => new IOException($"{path}: {message}", error)
        };
    }

    public HiddenInventory ReadInventory(string path, HiddenInventoryRequest request, CancellationToken ct) {
        // The name check runs before the cancellation check and the platform test, so a refused
        // path throws even where inventories are unsupported.
        PathUtil.RefuseAmbiguousUnixName(path);
        ct.ThrowIfCancellationRequested();
        if (!IsSupported)
            return HiddenInventory.Unavailable(path, HiddenInventoryState.Unsupported,
                "Extended attributes are unsupported on this platform.");
        if (OperatingSystem.IsMacOS())
            return MacMaterializationPolicy.Run(ct, () => MacInventory(path, request, ct),
                (failure, reason) => MacInventoryUnavailable(path, failure, reason));
        // Pin the inode before asking the kernel for its names. Every length
        // and value query then addresses that exact inode; no later path query
        // or reopen participates in the inventory.
        using var pin = PinInventoryFile(path, ct, out var original);
        // The pinned descriptor's number, written as a decimal string, is the entry name looked up
        // in this directory in both collection routes.
        using var directory = OpenInventoryDescriptorDirectory(path, ct);
        var (inventory, source) = CollectLinuxInventory(path, pin, directory, original, ct);
        ct.ThrowIfCancellationRequested();
        // Linux reports a single Attribute category. Identity comes from the pin's stat, so later
        // actions can compare it as their reviewed identity.
        return new(path, DateTimeOffset.UtcNow, inventory.Items,
            [new(HiddenKind.Attribute, inventory.State, inventory.Items.Length,
                "visible to this user; held inode", inventory.Reason)], source)
        { Identity = original.Identity,
          BoundToObject = true,
          Notice = "No attribute values were read. Namespaces inaccessible to this user may be omitted by the filesystem." };
    }

    /// <summary>
    /// Picks the collection route and returns a Source label describing which route produced the
    /// names.
    /// </summary>
    private static (InventoryNames Names, string Source) CollectLinuxInventory(
        string path, SafeFileHandle pin, SafeFileHandle directory, UnixStat original,
        CancellationToken ct) {
        // For example, descriptor 7 becomes the entry "7". The invariant culture keeps the digits
        // plain.
        var entry = pin.DangerousGetHandle().ToInt32()
            .ToString(CultureInfo.InvariantCulture);
        // Other architectures, and kernels where the probe saw the missing-syscall error, take the
        // reopen route below.
        if (RuntimeInformation.ProcessArchitecture == Architecture.X64 && LinuxHasXattrAt.Value) {
            var fd = directory.DangerousGetHandle().ToInt32();
            // Both name and length queries target the inode named by the held
            // descriptor.
            return (CollectInventory(path, (buffer, size) =>
                    LinuxListXattrAt(LinuxListXattrAtNumber, fd, entry, 0U, buffer, size),
                name => LinuxGetXattrAtSize(directory, entry, name), ct),
                "listxattrat / getxattrat length queries on the held inode");
        }
        // The fallback reopens the object through the descriptor directory and verifies it against
        // the pin before listing.
        using var file = ReopenInventoryFile(path, directory, entry, original, ct);
        return (CollectInventory(path, (buffer, size) => LinuxFdList(file, buffer, size),
            name => LinuxFdGet(file, name, null, 0), ct),
            "flistxattr / fgetxattr length queries on the held inode");
    }

    /// <summary>
    /// The pin and directory handles are disposed when this returns. The reopened descriptor
    /// belongs to the caller, who must dispose it.
    /// </summary>
    private static SafeFileHandle OpenInventoryFile(string path, CancellationToken ct) {
        using var pin = PinInventoryFile(path, ct, out var original);
        using var directory = OpenInventoryDescriptorDirectory(path, ct);
        var entry = pin.DangerousGetHandle().ToInt32().ToString(CultureInfo.InvariantCulture);
        return ReopenInventoryFile(path, directory, entry, original, ct);
    }

    /// <summary>
    /// Opens the path without following a final link and stats the descriptor. Anything that is not
    /// a regular file or a directory is refused.
    /// </summary>
    private static SafeFileHandle PinInventoryFile(
        string path, CancellationToken ct, out UnixStat original) {
        ct.ThrowIfCancellationRequested();
        var descriptor = InventoryOpen(path, 0x280000 | LinuxOpenFlags.Current.NoFollow);
        if (descriptor < 0) throw Error(path);
        // The handle owns the descriptor, so disposing it in the catch closes the descriptor on
        // every failure after the open.
        var file = new SafeFileHandle(descriptor, true);
        try {
            ct.ThrowIfCancellationRequested();
            original = UnixFiles.Stat(file) ??
                       throw new IOException("Pinned inode metadata is unavailable.");
            ct.ThrowIfCancellationRequested();
            if (!original.IsRegular && !original.IsDirectory)
                throw new NotSupportedException("Supplementary data is unavailable for this object kind.");
            return file;
        } catch {
            file.Dispose();
            throw;
        }
    }

    private static SafeFileHandle OpenInventoryDescriptorDirectory(string path, CancellationToken ct) {
        var (directory, error) = LinuxPinnedDescriptors.OpenDirectory(ct);
        return directory ?? throw InventoryError(path, error);
    }

    /// <summary>
    /// Accepts the reopened descriptor only if its device, inode and file type all match the pin's
    /// stat. Otherwise it closes the descriptor and throws.
    /// </summary>
    private static SafeFileHandle ReopenInventoryFile(
        string path, SafeFileHandle directory, string entry, UnixStat original,
        CancellationToken ct) {
        var (file, error) = LinuxPinnedDescriptors.ReopenReadOnly(directory, entry, ct);
        if (file is null) throw InventoryError(path, error);
        try {
            ct.ThrowIfCancellationRequested();
            var current = UnixFiles.Stat(file) ??
                          throw new IOException("Reopened inode metadata is unavailable.");
            ct.ThrowIfCancellationRequested();
            if (current.Device != original.Device || current.Inode != original.Inode ||
                current.IsRegular != original.IsRegular || current.IsDirectory != original.IsDirectory)
                throw new IOException("The pinned inode could not be reacquired safely.");
            return file;
        } catch {
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the value length of one attribute through getxattrat, addressing the held object by
    /// directory descriptor plus entry name.
    /// </summary>
    private static unsafe nint LinuxGetXattrAtSize(
        SafeFileHandle directory, string entry, string name) {
        // struct xattr_args: 64-bit array value plus U32 size and flags. Passing
        // a null value with size zero asks for the live value length, matching
        // getxattr(2)'s size query without copying bytes before the total limit.
        var arguments = stackalloc ulong[2];
        // Both words are zeroed: a null value pointer and a zero size and flags.
        arguments[0] = arguments[1] = 0;
        // 16 is the byte size of the two-ulong argument block passed as the struct size.
        return LinuxGetXattrAt(LinuxGetXattrAtNumber, directory, entry, 0U, name, arguments, 16);
    }

    /// <summary>
    /// Shared by every route. list(null, 0) probes the byte count, list(buffer, n) fills the
    /// buffer, and sizeOf gives each name's value length or a negative number. Error 34 on the fill
    /// restarts the probe, for up to three rounds. Example: a probe of 40 and a fill of 32 parse as
    /// Changed with the names that were read.
    /// </summary>
    internal static InventoryNames CollectInventory(
        string path, Func<byte[], nint, nint> list, Func<string, nint> sizeOf,
        CancellationToken ct) {
        for (var attempt = 0; attempt < 3; attempt++) {
            ct.ThrowIfCancellationRequested();
            var total = list(null!, 0);
            // The error is captured before any other code runs, so a later call cannot overwrite
            // it.
            var error = total < 0 ? Marshal.GetLastPInvokeError() : 0;
            ct.ThrowIfCancellationRequested();
            if (total < 0) throw InventoryError(path, error);
            // More than 1,048,576 bytes of names yields Partial with no items; no buffer is
            // allocated.
            if (total > 1024L * 1024) return new([], HiddenInventoryState.Partial,
                "Native names exceed the 1 MiB acquisition limit.");
            // Zero bytes means no attributes, which is a Complete, empty inventory.
            if (total == 0) return new([], HiddenInventoryState.Complete, null);
            var buffer = new byte[(int)total];
            ct.ThrowIfCancellationRequested();
            var written = list(buffer, buffer.Length);
            error = written < 0 ? Marshal.GetLastPInvokeError() : 0;
            ct.ThrowIfCancellationRequested();
            // Enters on success or on any error other than 34. Only error 34 falls through to
            // another probe-and-fill round.
            if (written >= 0 || error != 34) {
                if (written < 0) throw InventoryError(path, error);
                // A kernel count larger than the buffer is treated as Failed, and no items are
                // kept.
                if (written > buffer.Length) return new([], HiddenInventoryState.Failed,
                    "Native names length exceeds the supplied buffer.");
                var parsed = ParseInventoryNames(buffer.AsSpan(0, (int)written));
                // Failed, Partial or Changed results from parsing are returned without any size
                // lookups.
                if (parsed.State is not HiddenInventoryState.Complete) return parsed;
                // A shorter fill means names were removed after the probe. The parsed items are
                // kept, but the state is Changed.
                if (written < total) return parsed with {
                    State = HiddenInventoryState.Changed,
                    Reason = "Attribute names changed between the size probe and the bounded list query."
                };
                var items = ImmutableArray.CreateBuilder<HiddenItem>(parsed.Items.Length);
                var optionalFailure = false;
                foreach (var item in parsed.Items) {
                    ct.ThrowIfCancellationRequested();
                    var size = sizeOf(item.Name);
                    ct.ThrowIfCancellationRequested();
                    // A failed size lookup does not drop the item. Its size becomes -1 and the
                    // whole result drops to Partial.
                    optionalFailure |= size < 0;
                    items.Add(item with { Size = size < 0 ? -1 : size });
                }
                return new(items.MoveToImmutable(),
                    optionalFailure ? HiddenInventoryState.Partial : HiddenInventoryState.Complete,
                    optionalFailure ? "Some attribute lengths were unavailable or changed after the name query." : null);
            }
        }
        // Reached after three rounds of error 34.
        return new([], HiddenInventoryState.Partial,
            "The names inventory kept growing beyond two resize/retry cycles.");
    }

    /// <summary>
    /// Walks NUL-terminated names in order. On the first problem it returns the items gathered so
    /// far with a Failed, Partial or Changed state. Every returned item starts with size -1 and a
    /// classified Role.
    /// </summary>
    internal static InventoryNames ParseInventoryNames(ReadOnlySpan<byte> bytes) {
        var builder = ImmutableArray.CreateBuilder<HiddenItem>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var nameBytes = 0;
        while (!bytes.IsEmpty) {
            var terminator = bytes.IndexOf((byte)0);
            // A terminator at 0 is an empty name and -1 means no terminator is left. Both are
            // reported as malformed.
            if (terminator <= 0) return new(builder.ToImmutable(), HiddenInventoryState.Failed,
                "Malformed or unterminated native attribute name.");
            // Each name is capped at 16,384 bytes, not counting its terminator.
            if (terminator > 16 * 1024) return new(builder.ToImmutable(), HiddenInventoryState.Partial,
                "A native attribute name exceeds the qualified per-name bound.");
            string name;
            // The strict decoder throws on invalid bytes instead of substituting characters, so
            // every accepted name round-trips exactly.
            try { name = new UTF8Encoding(false, true).GetString(bytes[..terminator]); }
            catch (DecoderFallbackException) { return new(builder.ToImmutable(), HiddenInventoryState.Failed,
                "A native name cannot round-trip as UTF-8; no replacement/normalization is used."); }
            // Ordinal comparison, so names that differ only by case or normalization count as
            // distinct.
            if (!seen.Add(name)) return new(builder.ToImmutable(), HiddenInventoryState.Changed,
                "Attribute enumeration repeated a name.");
            // The count test short-circuits, so the budget grows only while fewer than 1,024 items
            // are held. Each name costs 64 + 2 per char; for example, a 10-char name costs 84. The
            // 1,025th name, or the one that pushes the budget past 1 MiB, ends parsing as Partial.
            if (builder.Count == 1024 || (nameBytes += 64 + name.Length * 2) > 1024L * 1024)
                return new(builder.ToImmutable(), HiddenInventoryState.Partial,
                    "The 1,024-entry/1 MiB retained names limit was reached.");
            var item = new HiddenItem(name, OperatingSystem.IsMacOS() && name == ResourceForkName
                ? HiddenKind.ResourceFork : HiddenKind.Attribute, -1);
            builder.Add(item with { Role = HiddenMetadataRoles.Classify(item) });
            // Moves past the name and its NUL terminator to the start of the next name.
            bytes = bytes[(terminator + 1)..];
        }
        return new(builder.ToImmutable(), HiddenInventoryState.Complete, null);
    }

    /// <summary>
    /// First tries to hold the path as a folder. On success the inventory is bound to that
    /// descriptor. Otherwise it falls back to a no-follow path listing that is only observational
    /// and refuses values.
    /// </summary>
    private static HiddenInventory MacInventory(string path, HiddenInventoryRequest request, CancellationToken ct) {
        var directory = InventoryOpen(path, MacDirectoryFlags);
        InventoryNames inventory;
        if (directory >= 0) {
            using var file = new SafeFileHandle(directory, true);
            ct.ThrowIfCancellationRequested();
            var stat = UnixFiles.Stat(file) ?? throw new IOException("Held directory metadata is unavailable.");
            // The directory open flags should yield a folder; the stat confirms it before anything
            // is listed.
            if (!stat.IsDirectory) throw new IOException("The held xattr object is not a directory.");
            var held = CollectMacHeldInventory(path, file, request.ShowCompressionBacking, ct);
            inventory = held.Names;
            var attributes = inventory.Items.Count(item => item.Kind == HiddenKind.Attribute);
            // Every item that is not an Attribute is a ResourceFork, so the subtraction gives the
            // fork count.
            var resource = inventory.Items.Length - attributes;
            var view = held.CompressionProof
                ? "Darwin held directory compression-visible view"
                : "Darwin held directory ordinary view";
            var backingNotice = held.CompressionProof
                ? "Compression backing was included in the requested API view."
                : request.ShowCompressionBacking
                    ? "Compression backing: not inventoried; this filesystem refused the requested API view."
                    : "Compression backing was not requested.";
            // Both categories share the single inventory's state and reason. Actions need a
            // Complete state, and deletion additionally needs the compression-visible view.
            return new(path, DateTimeOffset.UtcNow, inventory.Items,
            [new(HiddenKind.Attribute, inventory.State, attributes,
                    view, inventory.Reason),
                new(HiddenKind.ResourceFork, inventory.State, resource,
                    view, inventory.Reason)],
                "flistxattr / fgetxattr size queries on a held directory")
            { Identity = stat.Identity,
              BoundToObject = true,
              ActionsAvailable = inventory.State is HiddenInventoryState.Complete,
              DeletionAvailable = held.CompressionProof,
              ValueRefusal = inventory.State is HiddenInventoryState.Complete
                ? null : IncompleteValueRefusal,
              ValueRefusalSummary = inventory.State is HiddenInventoryState.Complete
                ? null : "Not readable until the list is complete",
              Notice = $"{backingNotice} No values read for this inventory. Explicit directory value reads and exports use a fresh held descriptor."
                       + (held.CompressionProof
                           ? " Deletion requires a fresh held descriptor and complete compression-visible inventory."
                           : " Deletion requires a complete compression-visible inventory.") };
        }
        // Error 11 aborts the inventory. Every other open failure, such as a non-folder, falls
        // through to the path view.
        var openError = Marshal.GetLastPInvokeError();
        if (openError is 11) throw InventoryError(path, openError);
        const int options = MacNoFollow;
        // Path-based calls with no-follow can't be tied to one object. Each size lookup goes
        // through MacSizeWithoutMaterialization.
        inventory = CollectInventory(path, (buffer, size) => MacList(path, buffer, size, options),
            name => MacSizeWithoutMaterialization(path, () => MacGet(path, name, null, 0, 0, options)), ct);
        var attributeCount = inventory.Items.Count(item => item.Kind == HiddenKind.Attribute);
        var resourceCount = inventory.Items.Length - attributeCount;
        var categories = ImmutableArray.CreateBuilder<HiddenCategoryInventory>();
        foreach (var kind in new[] { HiddenKind.Attribute, HiddenKind.ResourceFork }) {
            // A Complete path listing is downgraded to Partial, because the counts are lower
            // bounds rather than a bound inventory.
            categories.Add(new(kind, inventory.State is HiddenInventoryState.Complete
                    ? HiddenInventoryState.Partial
                    : inventory.State,
                kind == HiddenKind.Attribute ? attributeCount : resourceCount,
                "Darwin ordinary no-follow path view", inventory.Reason ??
                "Same-object lifetime binding is not qualified for this API view; counts are observational lower bounds."));
        }
        var backing = request.ShowCompressionBacking
            ? "Compression backing: not inventoried."
            : "Compression backing: not requested.";
        // No Identity or BoundToObject is set here, and ValueRefusal blocks value actions for this
        // view.
        return new(path, DateTimeOffset.UtcNow, inventory.Items, categories.ToImmutable(), "listxattr / getxattr size queries") {
            Notice = $"Observed {attributeCount} ordinary attributes and {resourceCount} resource forks. {backing} No values read. {MacValueRefusal}",
            ValueRefusal = MacValueRefusal,
            ValueRefusalSummary = MacValueRefusalSummary
        };
    }

    /// <summary>
    /// Opens the path as a held folder for a read, export or delete. A non-folder gets the
    /// user-facing refusal; other open errors go through InventoryError.
    /// </summary>
    private static SafeFileHandle OpenMacActionDirectory(
        string path, CancellationToken ct) {
        ct.ThrowIfCancellationRequested();
        var descriptor = InventoryOpen(path, MacDirectoryFlags);
        if (descriptor < 0) {
            var error = Marshal.GetLastPInvokeError();
            // ENOTDIR: values are offered only for folders.
            if (error == 20) throw new NotSupportedException(MacValueRefusalReason);
            throw InventoryError(path, error);
        }
        var file = new SafeFileHandle(descriptor, true);
        try {
            ct.ThrowIfCancellationRequested();
            var stat = UnixFiles.Stat(file);
            // A null stat fails this pattern too, so missing metadata is refused like a
            // non-folder.
            if (stat is not { IsDirectory: true })
                throw new IOException("The held supplementary-data object is not a directory.");
            return file;
        } catch {
            file.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Validates the item, holds the folder, confirms identity, re-inventories with the compression
    /// view requested and requires the exact name. It then reads the value between two revision
    /// tokens. A changed revision zeroes the bytes and throws.
    /// </summary>
    private static byte[] ReadMacDirectoryValue(
        string path, HiddenItem item, int max,
        OutputEfsObservation? observation = null,
        FileIdentity? reviewed = null) {
        if (item.Kind is not (HiddenKind.Attribute or HiddenKind.ResourceFork)
            || item.Name.Length == 0 || item.Name.Contains('\0') ||
            Encoding.UTF8.GetString(new UTF8Encoding(false, true).GetBytes(item.Name))
                .Equals(item.Name, StringComparison.Ordinal) is false)
            throw new NotSupportedException("The attribute category or native name is invalid; refresh required.");
        // Cancellation is not honoured here; every policy failure surfaces as an IOException with
        // the policy's reason.
        return MacMaterializationPolicy.Run(CancellationToken.None,
            () => {
                // The held directory is the source object. Re-enumerate and
                // name-revalidate it for the requested view, then read the
                // value from that same descriptor.
                using var directory = OpenMacActionDirectory(path, CancellationToken.None);
                var stat = UnixFiles.Stat(directory) ??
                           throw new IOException("Held directory metadata is unavailable.");
                if (reviewed is { } expected && stat.Identity != expected)
                    throw new IOException("The supplementary value belongs to a different directory. Refresh the inventory and try again.");
                var (inventory, showedCompression) =
                    CollectMacHeldInventory(path, directory, true, CancellationToken.None);
                if (inventory.State is not HiddenInventoryState.Complete)
                    throw new IOException("The attribute category could not be completely resolved; refresh required. " + inventory.Reason);
                if (!inventory.Items.Any(current => current.Kind == item.Kind && current.Name == item.Name))
                    throw new FileNotFoundException("The exact attribute is missing; refresh required.", path);
                // The token is taken after the re-inventory and compared again after the read, so
                // any change in between rejects the value.
                var revision = SourceChangeToken.FromHandle(directory) ??
                               throw new IOException("Held directory revision is unavailable; refresh required.");
                // Observe after the directory's open/list/mutation boundaries
                // and immediately before the kernel reads resource-fork bytes.
                observation?.ObserveOpenedMac(directory);
                var value = ReadMacHeldAttribute(directory, path, item.Name, max,
                    showedCompression ? MacShowCompression : 0);
                var afterRevision = SourceChangeToken.FromHandle(directory);
                if (afterRevision is null || afterRevision != revision) {
                    // The read bytes are wiped before throwing, so a rejected value does not stay
                    // in memory.
                    CryptographicOperations.ZeroMemory(value);
                    throw new IOException("The directory changed while its attribute was read; refresh required.");
                }
                observation?.ObserveOpenedMac(directory);
                return value;
            },
            (failure, reason) => throw new IOException(reason));
    }

    /// <summary>
    /// Like the read, this holds the folder and checks identity. It also takes a revision token
    /// before re-inventorying and requires the compression-visible view, a Complete state, an exact
    /// match and no role refusal. The unchanged token is confirmed just before fremovexattr on the
    /// held descriptor.
    /// </summary>
    private static void DeleteMacDirectoryValue(
        string path, HiddenItem item, FileIdentity? reviewed, CancellationToken ct) {
        if (item.Kind is not (HiddenKind.Attribute or HiddenKind.ResourceFork)
            || item.Name.Length == 0 || item.Name.Contains('\0') ||
            Encoding.UTF8.GetString(new UTF8Encoding(false, true).GetBytes(item.Name))
                .Equals(item.Name, StringComparison.Ordinal) is false)
            throw new NotSupportedException("The attribute category or native name is invalid; refresh required.");
        // Records whether the removal actually happened, so the failure handler can tell a failed
        // policy restore after a deletion from one before it.
        var removed = false;
        MacMaterializationPolicy.Run(CancellationToken.None,
            () => {
                using var directory = OpenMacActionDirectory(path, ct);
                var stat = UnixFiles.Stat(directory) ??
                           throw new IOException("Held directory metadata is unavailable.");
                if (reviewed is { } expected && stat.Identity != expected)
                    throw new IOException("The supplementary value belongs to a different directory. Refresh the inventory and try again.");
                // The fd names the removal target. Revalidate immediately before
                // it under one stable directory revision, so a touch/swap/name
                // change between inspection and deletion is refused.
                var revision = SourceChangeToken.FromHandle(directory) ??
                               throw new IOException("Held directory revision is unavailable; refresh required.");
                var (inventory, showedCompression) = CollectMacHeldInventory(path, directory, true, ct);
                // The ordinary view may hide attributes that deletion must account for, so only
                // the compression-visible inventory may lead to a removal.
                if (!showedCompression)
                    throw new NotSupportedException("Deletion requires a complete compression-visible directory inventory.");
                if (inventory.State is not HiddenInventoryState.Complete)
                    throw new IOException("The attribute category could not be completely resolved; refresh required. " + inventory.Reason);
                var current = inventory.Items.SingleOrDefault(
                    i => i.Kind == item.Kind && i.Name == item.Name) ??
                    throw new FileNotFoundException("The exact attribute is missing; refresh required.", path);
                if (HiddenMetadataRoles.DeleteRefusal(current) is { } refusal)
                    throw new NotSupportedException(refusal);
                // If the second token is null while the first was not, they differ, and the
                // deletion is refused.
                if (SourceChangeToken.FromHandle(directory) != revision)
                    throw new IOException("The directory changed before its attribute could be removed; refresh required.");
                ct.ThrowIfCancellationRequested();
                if (MacFdRemove(directory, current.Name, 0) != 0)
                    throw InventoryError(path, Marshal.GetLastPInvokeError());
                removed = true;
                return new object();
            },
            (failure, reason) => {
                // Only a failed restore after a successful removal leaves the outcome uncertain.
                // Every other failure is a plain IOException.
                if (failure is MacMaterializationPolicy.Failure.RestoreFailed && removed)
                    throw new HiddenDataMutationUncertainException(
                        "The attribute may have been removed, but LanteZo could not restore the metadata policy. Refresh the inventory before another action.");
                throw new IOException(reason);
            });
    }

    /// <summary>
    /// Same three-attempt probe/fill/retry as ReadAttribute, using macOS fgetxattr with position 0
    /// and the chosen view options. The result is copied out before the buffer is zeroed.
    /// </summary>
    private static byte[] ReadMacHeldAttribute(
        SafeFileHandle directory, string path, string name, int max, int options) {
        for (var attempts = 0; attempts < 3; attempts++) {
            var length = MacFdGet(directory, name, null, 0, 0, options);
            if (length < 0) throw InventoryError(path, Marshal.GetLastPInvokeError());
            // Keep a defensive 16 MiB acquisition bound.
            if (length > MaxValue) throw new NotSupportedException(
                "The attribute exceeds the 16 MiB explicit-value acquisition limit.");
            if (max == 0) return Array.Empty<byte>();
            var value = new byte[(int)length];
            try {
                var observed = MacFdGet(directory, name, value, value.Length, 0, options);
                if (observed < 0 && Marshal.GetLastPInvokeError() == 34 && attempts < 2) continue;
                if (observed < 0) throw InventoryError(path, Marshal.GetLastPInvokeError());
                if (observed > value.Length) throw new IOException("The attribute query returned an invalid length.");
                // ToArray copies the bytes before finally zeroes the full buffer.
                return value.AsSpan(0, (int)Math.Min(observed, max)).ToArray();
            } finally {
                CryptographicOperations.ZeroMemory(value);
            }
        }
        throw new IOException("The attribute kept growing beyond two retries; refresh required.");
    }

    /// <summary>
    /// Error 11 aborts the whole inventory. Any other negative size is returned, and
    /// CollectInventory records it as -1 and marks the result Partial.
    /// </summary>
    internal static nint MacSizeWithoutMaterialization(string path, Func<nint> query) {
        var size = query();
        if (size < 0 && Marshal.GetLastPInvokeError() is 11) throw InventoryError(path, 11);
        return size;
    }

    /// <summary>
    /// Maps a policy failure to the state of both categories: WouldMaterialize becomes
    /// NotInspected, RestoreFailed becomes Failed, and any other failure becomes Unsupported.
    /// </summary>
    private static HiddenInventory MacInventoryUnavailable(
        string path, MacMaterializationPolicy.Failure failure, string reason) {
        var state = failure switch {
            MacMaterializationPolicy.Failure.WouldMaterialize => HiddenInventoryState.NotInspected,
            MacMaterializationPolicy.Failure.RestoreFailed => HiddenInventoryState.Failed,
            _ => HiddenInventoryState.Unsupported
        };
        return new(path, DateTimeOffset.UtcNow, [],
        [new(HiddenKind.Attribute, state, 0, "Darwin ordinary no-follow path view", reason),
            new(HiddenKind.ResourceFork, state, 0, "Darwin ordinary no-follow path view", reason)],
            "macOS metadata with materialization disabled") { Notice = reason };
    }

    /// <summary>
    /// Takes the error number explicitly, so it can be used after other calls have run since the
    /// failure. A missing object gets a fixed message instead of the system text.
    /// </summary>
    private static Exception InventoryError(string path, int error) {
        var message = Marshal.GetPInvokeErrorMessage(error);
        return error is 1 or 13
            ? new UnauthorizedAccessException($"{path}: {message}")
            : error == 2
                ? new FileNotFoundException("The inventory object is missing.", path)
                : new IOException($"{path}: {message}", error);
    }

    /// <summary>
    /// The Linux signature of flistxattr. A null names with size 0 returns the byte count needed.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "flistxattr", SetLastError = true)]
    private static unsafe partial nint LinuxFdList(
        SafeFileHandle file,
        byte[]? names,
        nint size);

    /// <summary>
    /// The same entry point declared with macOS's extra options argument.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "flistxattr", SetLastError = true)]
    private static unsafe partial nint MacFdList(
        SafeFileHandle directory,
        byte[]? names,
        nint size,
        int options);

    [LibraryImport("libc", EntryPoint = "fgetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint LinuxFdGet(SafeFileHandle file, string name, byte[]? value, nint size);

    [LibraryImport("libc", EntryPoint = "fremovexattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int LinuxFdRemove(SafeFileHandle file, string name);

    /// <summary>
    /// Lists the names of the path itself without following a final symlink.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "llistxattr", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
    private static partial nint LinuxList(string path, byte[]? names, nint size);

    /// <summary>
    /// Reads an attribute of the path itself without following a final symlink. A null value
    /// returns the length.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "lgetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint LinuxGet(string path, string name, byte[]? value, nint size);

    /// <summary>syscall(__NR_listxattrat, dirfd, path, at_flags, list, size).</summary>
    [LibraryImport("libc", EntryPoint = "syscall", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint LinuxListXattrAt(nint number, nint directory, string path, nuint flags, byte[]? names, nint size);

    /// <summary>syscall(__NR_getxattrat, dirfd, path, at_flags, name, struct xattr_args*, sizeof).</summary>
    [LibraryImport("libc", EntryPoint = "syscall", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static unsafe partial nint LinuxGetXattrAt(nint number, SafeFileHandle directory, string path, nuint flags, string name, ulong* arguments, nint size);

    /// <summary>
    /// A two-argument open with no mode, used only for opening existing objects.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "open", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int InventoryOpen(string path, int flags);

    [LibraryImport("libc", EntryPoint = "listxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint MacList(string path, byte[]? names, nint size, int options);

    /// <summary>
    /// The macOS getxattr signature: the added position (always 0 here) and options follow the
    /// size.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "getxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint MacGet(string path, string name, byte[]? value, nint size, uint position, int options);

    [LibraryImport("libc", EntryPoint = "fgetxattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial nint MacFdGet(SafeFileHandle file, string name, byte[]? value, nint size, uint position, int options);

    /// <summary>
    /// The macOS removal takes an options argument; the deletion passes 0.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "fremovexattr", StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static partial int MacFdRemove(SafeFileHandle file, string name, int options);

    /// <summary>
    /// The inventory of a held macOS folder. The compression-visible view is asked for first when
    /// requested; a file system that refuses it gives the ordinary view, and CompressionProof
    /// says which one the names come from.
    /// </summary>
    private static (InventoryNames Names, bool CompressionProof) CollectMacHeldInventory(
        string path, SafeFileHandle directory, bool showCompressionBacking, CancellationToken ct) {
        // Error 22, 45 or 102 on the probe selects the ordinary view. Any other result, success or
        // failure, keeps the compression view, and CollectInventory then reports any error it
        // hits.
        if (showCompressionBacking) {
            // EINVAL or ENOTSUP means this file system has no compression-visible view.
            var probe = MacFdList(directory, null, 0, MacShowCompression);
            var error = probe < 0 ? Marshal.GetLastPInvokeError() : 0;
            if (probe >= 0 || error is not (22 or 45 or 102))
                return (CollectInventory(path, (buffer, size) => MacFdList(directory, buffer, size, MacShowCompression),
                    name => MacSizeWithoutMaterialization(path, () => MacFdGet(directory, name, null, 0, 0, MacShowCompression)), ct), true);
        }
        // The ordinary view, used when compression wasn't requested or the file system refused it.
        // CompressionProof is false.
        return (CollectInventory(path, (buffer, size) => MacFdList(directory, buffer, size, 0),
            name => MacSizeWithoutMaterialization(path, () => MacFdGet(directory, name, null, 0, 0, 0)), ct), false);
    }

    /// <summary>
    /// The names, their state and an optional reason. Reason is null whenever the state is
    /// Complete.
    /// </summary>
    internal sealed record InventoryNames(
        ImmutableArray<HiddenItem> Items, HiddenInventoryState State, string? Reason);
}
