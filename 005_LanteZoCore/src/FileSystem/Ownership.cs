/*
 * Reads the numeric owner or group of a file system entry and turns a user or group ID into a
 * name. Expected failures come back as a status with a reason instead of an exception.
 * UnixOwnership checks whether the platform is enabled and sends Linux reads straight to a native
 * stat. On macOS it wraps the stat in a save, set and restore of a per-thread materialization
 * policy on a device worker thread. Map turns the raw stat outcome into an OwnerRead, and
 * UnixOwnershipNative makes the libc calls, with name lookups retried through ResolveName using
 * growing buffers.
 */
namespace LanteZo.Core.FileSystem;
using System.Runtime.InteropServices;
using LanteZo.Core.Threading;

/// <summary>
/// Raw stat outcome: Error is the native error number, zero on success, and Mask carries the bits
/// saying which of Uid and Gid were actually filled in.
/// </summary>
internal readonly record struct UnixOwnershipStat(
    int Error,
    uint Mask,
    uint Uid,
    uint Gid);

/// <summary>
/// When not validated, every owner or group read returns Unsupported before any native call, while
/// LookUp is passed through regardless of that flag.
/// </summary>
public sealed class UnixOwnership : IOwnership
{
    public bool IsSupported => _validated;
    internal const bool LinuxValidated = true;
    internal const bool MacValidated = false;
    private readonly bool _mac;
    private readonly bool _validated;
    private readonly IUnixOwnershipNative _native;

    /// <summary>
    /// Enabled on Linux only for x64 processes, and on macOS only when MacValidated is true.
    /// </summary>
    public UnixOwnership() : this(
        OperatingSystem.IsMacOS(),
        new UnixOwnershipNative(),
        OperatingSystem.IsLinux() &&
            RuntimeInformation.ProcessArchitecture == Architecture.X64 ||
        OperatingSystem.IsMacOS() && MacValidated)
    {
    }

    /// <summary>
    /// Lets a different native layer and platform flags be supplied; validated defaults to
    /// LinuxValidated.
    /// </summary>
    internal UnixOwnership(
        bool mac,
        IUnixOwnershipNative native,
        bool validated = LinuxValidated)
    {
        _mac = mac;
        _native = native;
        _validated = validated;
    }

    public OwnerRead ReadOwner(string path) => Read(path, false);
    public OwnerRead ReadGroup(string path) => Read(path, true);
    public PrincipalName LookUp(Principal principal) => _native.LookUp(principal);

    /// <summary>
    /// The Linux path is a single stat. The macOS path must run on a device worker, switches the
    /// thread's policy to 1 for the stat and restores the saved value afterwards, even when the
    /// stat throws.
    /// </summary>
    private OwnerRead Read(string path, bool group)
    {
        if (!_validated)
        {
            return Unsupported(
                "Native ownership validation is pending for this platform.");
        }
        try
        {
            if (!_mac)
            {
                return Map(_native.Stat(path, false), group, false);
            }
            if (!DeviceIoScheduler.IsDeviceWorker)
            {
                return Unsupported(
                    "A guarded ownership worker is required on macOS.");
            }

            // A negative saved value means the current policy could not be read, so the policy is
            // left unchanged and no stat is attempted.
            var previous = _native.GetMaterializationPolicy();
            if (previous < 0 || _native.SetMaterializationPolicy(1) != 0)
            {
                return Unsupported(
                    "The non-materializing ownership policy could not be established.");
            }
            OwnerRead result;
            bool restored = false;
            try
            {
                result = Map(_native.Stat(path, true), group, true);
            }
            finally
            {
                try
                {
                    restored = _native.SetMaterializationPolicy(previous) == 0;
                }
                catch (Exception ex) when (
                    ex is EntryPointNotFoundException or DllNotFoundException)
                {
                    // Never reuse a worker whose policy could not be restored.
                    restored = false;
                }
                // A worker left with the changed policy is retired so later work on that thread
                // cannot inherit it, and the read result is then replaced by Unsupported.
                if (!restored)
                {
                    DeviceIoScheduler.RetireCurrentWorker();
                }
            }
            return restored
                ? result
                : Unsupported(
                    "The ownership thread policy could not be restored; its worker was retired.");
        }
        catch (Exception ex) when (
            ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // A missing library or entry point, whether raised by the stat or by the policy calls,
            // becomes Unsupported; any other exception reaches the caller.
            return Unsupported(
                "This system does not provide the required ownership operation.");
        }
    }

    internal static OwnerRead Map(
        UnixOwnershipStat stat, bool group, bool mac)
    {
        // Error numbers are checked in order: missing-entry codes, permission codes, the
        // macOS-only materialization refusal, then platform-specific unsupported codes; anything
        // left over is Unreadable.
        if (stat.Error != 0)
        {
            if (stat.Error is 2 or 20)
            {
                return new OwnerRead(OwnerReadStatus.Gone, null,
                    "No longer there.");
            }
            if (stat.Error is 1 or 13)
            {
                return new OwnerRead(OwnerReadStatus.Denied, null,
                    "This system did not allow reading this item's ownership.");
            }
            if (mac && stat.Error == 11)
            {
                return Unsupported(
                    "Ownership was not read because it would require materializing a dataless item or parent folder.");
            }
            bool unsupported = mac
                ? stat.Error is 45 or 78 or 102
                : stat.Error is 38 or 95;
            if (unsupported)
            {
                return Unsupported(
                    "This file system does not support the required ownership operation.");
            }
            // The message for the error number is trimmed of trailing periods and given exactly
            // one, so text ending in two periods or none ends in a single period.
            return new OwnerRead(OwnerReadStatus.Unreadable, null,
                new System.ComponentModel.Win32Exception(stat.Error).Message
                    .TrimEnd('.') + ".");
        }

        // Stat ownership is an unsigned UID/GID and every 32-bit value is valid.
        const uint statxUidMask = 0x00000008;
        const uint statxGidMask = 0x00000010;
        // The requested ID is used only when its bit is set in Mask; for example, a group read
        // with Mask 0x08 has only the owner bit and returns Unsupported. The macOS stat always
        // reports both bits.
        if ((stat.Mask & (uint)(group? statxGidMask : statxUidMask))==0)
        {
            return Unsupported("The file system did not provide a usable " +
                (group ? "group" : "owner") + " ID.");
        }
        var id = group ? stat.Gid : stat.Uid;
        // The ID becomes an invariant decimal string with an empty authority, which is the form
        // LookUp accepts and parses back.
        return new OwnerRead(
            OwnerReadStatus.Ok,
            new Principal(
                group ? PrincipalKind.UnixGroup : PrincipalKind.UnixUser,
                id.ToString(
                    System.Globalization.CultureInfo.InvariantCulture),
                ""),
            null);
    }

    private static OwnerRead Unsupported(string reason)
        => new(OwnerReadStatus.Unsupported, null, reason);
}

internal sealed partial class UnixOwnershipNative : IUnixOwnershipNative
{
    private const int Eintr = 4;
    private const int Eio = 5;
    private const int Erange = 34;

    /// <summary>
    /// The reentrant lookups fill a caller-supplied record and scratch buffer and set the result
    /// pointer to the record, or leave it zero when no entry exists.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "getpwuid_r")]
    private static unsafe partial int GetPwUid(
        uint uid, byte* record, byte* buffer, nint size, nint* result);
    [LibraryImport("libc", EntryPoint = "getgrgid_r")]
    private static unsafe partial int GetGrGid(
        uint gid, byte* record, byte* buffer, nint size, nint* result);
    [LibraryImport("libc", EntryPoint = "statx",
        StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static unsafe partial int Statx(int directory, string path,
        int flags, uint mask, byte* buffer);
    [LibraryImport("libc", EntryPoint = "lstat",
        StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static unsafe partial int Lstat(string path, byte* buffer);
    [LibraryImport("libc", EntryPoint = "lstat$INODE64",
        StringMarshalling = StringMarshalling.Utf8, SetLastError = true)]
    private static unsafe partial int Lstat64(string path, byte* buffer);

    public unsafe UnixOwnershipStat Stat(string path, bool mac)
    {
        // The buffer is zeroed so any field the call does not write reads as zero.
        byte* raw = stackalloc byte[256];
        new Span<byte>(raw, 256).Clear();
        int rc;
        if (mac)
        {
            // macOS x86_64 uses the $INODE64 symbols; arm64 only exists on
            // macOS 11+ and always ships the base lstat.
            rc = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                ? Lstat(path, raw) : Lstat64(path, raw);
        }
        else
        {
            // AT_SYMLINK_NOFOLLOW | AT_NO_AUTOMOUNT; mask STATX_UID|GID.
            rc = Statx(-100, path, 0x100|0x800, 0x18u, raw);
        }
        // On failure the last native error is captured with a zero Mask, so Map handles the error
        // before looking at any ID.
        if (rc != 0)
        {
            return new(Marshal.GetLastPInvokeError(), 0, 0, 0);
        }
        // macOS ownership fields are native 32-bit values.
        return mac
            ? new(0, 0x00000018u, *(uint*)(raw + 16), *(uint*)(raw + 20))
            : new(0, *(uint*)raw, *(uint*)(raw + 20), *(uint*)(raw + 24));
    }
    public int GetMaterializationPolicy()
        => MacMaterializationPolicy.Get();
    public int SetMaterializationPolicy(int policy)
        => MacMaterializationPolicy.Set(policy);

    public unsafe PrincipalName LookUp(Principal principal)
    {
        // Only Unix users and groups with an empty authority can be named; anything else is
        // Unavailable without a native call.
        if (principal.Kind is not (
                PrincipalKind.UnixUser or
                PrincipalKind.UnixGroup
            ) || principal.Authority.Length != 0)
        {
            return new(
                NameStatus.Unavailable,
                null,
                null,
                "This system cannot name that identity namespace.");
        }
        // Id must be an unsigned decimal string, as Map writes it.
        var id = uint.Parse(
            principal.Id,
            System.Globalization.CultureInfo.InvariantCulture);
        return ResolveName(size =>
        {
            // Pointers never leave the managed result.
            byte* record = stackalloc byte[256];
            // The scratch buffer takes the size chosen by ResolveName for this attempt, while the
            // record stays on the stack.
            var buffer = new byte[size];
            fixed (byte* scratch = buffer)
            {
                nint outcome = 0;
                var rc = principal.Kind == PrincipalKind.UnixUser
                    ? GetPwUid(id, record, scratch, size, &outcome)
                    : GetGrGid(id, record, scratch, size, &outcome);
                // A zero return with a zero result pointer means the ID has no entry, which
                // ResolveName reports as NotFound.
                if (rc != 0 || outcome == 0)
                {
                    return (rc, outcome != 0, null);
                }
                // The first pointer-sized field of the returned record is taken as the name
                // pointer and must point inside the scratch buffer; otherwise the attempt counts
                // as an I/O error.
                var offset = *(nint*)outcome - (nint)scratch;
                if (offset < 0 || offset >= size)
                {
                    return (Eio, true, null);
                }
                var span = buffer.AsSpan((int)offset);
                var length = span.IndexOf((byte)0);
                // IndexOf gives -1 when no terminator exists, so a missing terminator, an empty
                // name or one longer than 4096 bytes is rejected.
                if (length is < 1 or > 4096)
                {
                    return (Eio, true, null);
                }
                return (0, true, System.Text.Encoding.UTF8.GetString(
                    span[..length]));
            }
        },
        principal.Kind == PrincipalKind.UnixUser ? "User" : "Group");
    }

    /// <summary>
    /// Tries sizes 4096, 16384, 65536, 262144 and 1048576, quadrupling after each Erange; the next
    /// size, 4194304, exceeds the limit and ends the loop with the buffer-limit result.
    /// </summary>
    internal static PrincipalName ResolveName(
        Func<int, (int Rc, bool HasOut, string? Name)> read, string type)
    {
        int interrupted = 0;
        for (int size = 4096; size <= 1048576;)
        {
            var (rc, hasOut, name) = read(size);
            if (rc == 0)
            {
                // A reported entry with a non-empty name resolves, an entry without a usable name
                // is Unavailable, and no entry at all is NotFound.
                return hasOut && !string.IsNullOrEmpty(name)
                    ? new(NameStatus.Resolved, name, type, null)
                    : hasOut
                        ? new(NameStatus.Unavailable, null, null,
                            "The account service returned an unusable name.")
                        : new(NameStatus.NotFound, null, null, null);
            }
            // Interruptions retry at the same size, at most eight times across the whole lookup; a
            // ninth falls through and, not being Erange, returns Unavailable with its error
            // number.
            if (rc == Eintr && ++interrupted <= 8)
            {
                continue;
            }
            if (rc == Erange)
            {
                size *= 4;
                continue;
            }
            return new(NameStatus.Unavailable, null, null,
                $"Account lookup is unavailable just now (error {rc}).");
        }
        return new(NameStatus.Unavailable, null, null,
            "The account lookup exceeded its bounded buffer limit.");
    }
}
