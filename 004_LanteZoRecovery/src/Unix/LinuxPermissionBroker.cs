/*
 * Reads and changes Unix file metadata through a permissions broker on the D-Bus system bus, for
 * one file identified by path and mount, inode and device identity. Each call opens a fresh
 * connection and runs Begin. Begin yields a 32-byte token and a pinned descriptor from a name
 * owner verified as uid 0. The call then sends Inspect or Apply as a hand-built body and parses
 * the reply field by field, rejecting any unexpected signature, descriptor count, size or value.
 * Apply forwards the revision of an earlier Inspect snapshot.
 */
using System.Collections.Immutable;
using System.Net.Sockets;
using System.Text;
using LanteZo.Core.Permissions;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Recovery.Unix;

internal sealed class LinuxPermissionBroker
{
    private readonly string socketPath;
    /// <summary>
    /// InspectSignature matches the body WriteTarget emits: version, token, path, handle index,
    /// identity struct and section mask. SnapshotSignature is the single observation struct
    /// ReadSnapshot parses.
    /// </summary>
    private const string Name = "org.lantezo.Permissions", Object = "/org/lantezo/Permissions",
        Interface = "org.lantezo.Permissions1", BusDaemon = "org.freedesktop.DBus",
        InspectSignature = "uayayh(ttuuq)u",
        SnapshotSignature = "(u(ttuuq)(uuuuttttxuxu)ay(uiay)(uiay)(uiay)(uiuu))", UnknownOutcome = Interface + ".OutcomeUnavailable";
    private const int MaxAclBytes = 32 * 1024 + 4, MaxReplyBytes = 98316;
    /// <summary>
    /// Strict encoder: a string holding a lone surrogate throws instead of being sent with
    /// replacement characters.
    /// </summary>
    private static readonly UTF8Encoding ExactUtf8 = new(false, true);
    public LinuxPermissionBroker(string busSocket = "/run/dbus/system_bus_socket") => socketPath = busSocket;
    /// <summary>
    /// Returns null unless this is an unprivileged x64 Linux process running from the installed
    /// path and the broker's marker, executable and polkit policy files all exist.
    /// </summary>
    internal static LinuxPermissionBroker? ForInstalledLanteZo()
    {
        if (!OperatingSystem.IsLinux() ||
            System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture != System.Runtime.InteropServices.Architecture.X64 ||
            Environment.IsPrivilegedProcess ||
            Environment.ProcessPath != "/opt/lantezo/LanteZo" ||
            !File.Exists("/var/lib/lantezo-permissions/installed") ||
            !File.Exists("/opt/lantezo/LanteZo.Permissions.Linux") ||
            !File.Exists("/usr/share/polkit-1/actions/org.lantezo.permissions.policy")) return null;
        return new("/run/dbus/system_bus_socket");
    }

    internal LinuxBrokerSnapshot Inspect(LinuxBrokerTarget target, LinuxBrokerSections sections, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        RequireSections(sections);
        try
        {
            using var bus = DBusConnection.Connect(socketPath, MaxReplyBytes, cancellation);
            // Cancellation disposes the connection, so a blocked call fails with a transport
            // error, which the catch below turns into OperationCanceledException.
            using var activeRequest = cancellation.Register(bus.Dispose);
            var (owner, token, pin) = Begin(bus);
            using (pin)
            {
            var body = WriteTarget(target, sections, token);
            cancellation.ThrowIfCancellationRequested();
            var reply = RequireReply(bus.CallRaw(owner, Object, Interface, "Inspect", InspectSignature, body, target.Pin, owner), SnapshotSignature);
            var snapshot = ReadSnapshot(reply, target, sections);
            RequireEnd(reply);
            return snapshot;
            }
        }
        catch (Exception error) when (cancellation.IsCancellationRequested && IsTransportFailure(error))
        {
            throw new OperationCanceledException(cancellation);
        }
    }

    /// <summary>
    /// The reviewed snapshot must name the same path and identity as the target and carry a 32-byte
    /// revision. That revision follows the target fields, then the change, forming the
    /// uayayh(ttuuq)uayuv body.
    /// </summary>
    internal LinuxBrokerOutcome Apply(LinuxBrokerTarget target, LinuxBrokerSnapshot reviewed, LinuxBrokerChange change, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (reviewed.Path != target.Path || reviewed.Identity != target.Identity || reviewed.Revision.Length != 32)
            throw new PermissionBindingConflictException("The broker review belongs to a different item.");
        RequireSections(reviewed.Sections);
        try
        {
            using var bus = DBusConnection.Connect(socketPath, MaxReplyBytes, cancellation);
            using var activeRequest = cancellation.Register(bus.Dispose);
            var (owner, token, pin) = Begin(bus);
            using (pin)
            {
            var request = WriteTarget(target, reviewed.Sections, token);
            request.ByteArray(reviewed.Revision.AsSpan()); WriteChange(request, change);
            cancellation.ThrowIfCancellationRequested();
            // Once the call is sent, a transport failure returns Uncertain instead of throwing,
            // even when caused by cancellation disposing the connection, because the write may
            // already have happened. Named errors from the verified owner, other than
            // OutcomeUnavailable, are rethrown unchanged.
            try
            { return ReadOutcome(RequireReply(bus.CallRaw(owner, Object, Interface, "Apply", "uayayh(ttuuq)uayuv", request, target.Pin, owner), "uiia(u(ttuuq)(uuuuttttxuxu)ay(uiay)(uiay)(uiay)(uiuu))"),
                 target, reviewed.Sections); }
            catch (DBusException error) when (error.Sender == owner && error.Name != UnknownOutcome)
            { throw; }
            catch (Exception error) when (IsTransportFailure(error))
            { return new(LinuxBrokerWriteState.Uncertain, 0, 0, null, "The broker connection ended before LanteZo could verify the outcome. Inspect the item again."); }
            }
        }
        catch (Exception error) when (cancellation.IsCancellationRequested && error is not DBusException && IsTransportFailure(error))
        {
            // Covers failures outside the Apply call itself, such as during connect or Begin;
            // broker errors are excluded so they are not reported as cancellation.
            throw new OperationCanceledException(cancellation);
        }
    }

    private static bool IsTransportFailure(Exception error) =>
        error is IOException or SocketException or ObjectDisposedException;
    /// <summary>
    /// The broker must answer with a 32-byte token, handle index 0 and exactly one descriptor. The
    /// answer must come from a unique bus name that currently owns the well-known name and runs as
    /// uid 0.
    /// </summary>
    private static (string Owner, byte[] Token, SafeFileHandle Pin) Begin(DBusConnection bus)
    {
        var begin = new DBusWriter(); begin.UInt32(1);
        var reply = bus.CallRaw(Name, Object, Interface, "Begin", "u", begin, null, null);
        try
        {
            var reader = RequireReply(reply, "ayh", 1);
            var token = reader.ByteArray(32).ToArray();
            if (token.Length != 32 || reader.UInt32() != 0 || !reply.Sender.StartsWith(':')) throw new IOException("The permissions broker sent an invalid challenge.");
            RequireEnd(reader);
            var owner = ReadBusOwner(bus, Name);
            if (reply.Sender != owner || ReadBusUid(bus, owner) != 0) throw new IOException("The permissions broker's system-bus owner could not be authenticated.");
            // Ownership moves to the SafeFileHandle, and clearing the list stops the finally block
            // from closing it; a descriptor left there by an earlier failure is closed.
            var pin = new SafeFileHandle(reply.Fds[0], true);
            reply.Fds.Clear();
            try
            {
                UnixNative.EchoLinuxChallenge(pin, token);
                return (owner, token, pin);
            }
            catch
            {
                pin.Dispose();
                throw;
            }
        }
        finally { CloseDescriptors(reply); }
    }
    private static DBusReader ReadBusIdentity(DBusConnection bus, string method, string name, string signature)
    {
        var request = new DBusWriter(); request.String(name);
        return RequireReply(bus.CallRaw(BusDaemon, "/org/freedesktop/DBus", BusDaemon, method, "s", request, null, BusDaemon), signature);
    }
    private static string ReadBusOwner(DBusConnection bus, string name)
    { var reader = ReadBusIdentity(bus, "GetNameOwner", name, "s"); var owner = reader.String(); RequireEnd(reader); return owner; }
    private static uint ReadBusUid(DBusConnection bus, string name)
    { var reader = ReadBusIdentity(bus, "GetConnectionUnixUser", name, "u"); var uid = reader.UInt32(); RequireEnd(reader); return uid; }
    private static DBusWriter WriteTarget(LinuxBrokerTarget target, LinuxBrokerSections sections, byte[] token)
    {
        var path = ExactUtf8.GetBytes(target.Path);
        // Example: "/" (1 byte) passes, while a relative path, one containing NUL, or one encoding
        // to 4096 or more bytes is rejected before anything is sent.
        if (path.Length >= 4096 || path.Length == 0 || path[0] != (byte)'/' || path.AsSpan().Contains((byte)0)) throw new ArgumentException("The original path cannot be sent to the Linux permissions broker.", nameof(target));
        var body = new DBusWriter(); body.UInt32(1);
        // UInt32(0) is the h argument, index 0 among descriptors sent with the call, and Pad(8)
        // aligns the identity struct as D-Bus requires.
        body.ByteArray(token); body.ByteArray(path); body.UInt32(0); body.Pad(8);
        body.UInt64(target.Identity.Mount); body.UInt64(target.Identity.Inode); body.UInt32(target.Identity.DeviceMajor);
        body.UInt32(target.Identity.DeviceMinor); body.UInt16(target.Identity.Kind); body.UInt32((uint)sections);
        return body;
    }
    /// <summary>
    /// Each change becomes an operation code plus a variant: 1 mode, 2 owner and group, 3 access
    /// ACL, 4 default ACL, 5 protection set and clear masks. Struct values are padded to 8 after
    /// the variant signature, and a missing uid or gid is sent as uint.MaxValue.
    /// </summary>
    private static void WriteChange(DBusWriter body, LinuxBrokerChange change)
    {
        switch (change)
        {
            case LinuxBrokerChange.Mode mode:
                body.UInt32(1); body.Signature("u"); body.UInt32(mode.Bits); break;
            case LinuxBrokerChange.Ownership owner:
                body.UInt32(2); body.Signature("(uu)"); body.Pad(8); body.UInt32(owner.Uid ?? uint.MaxValue); body.UInt32(owner.Gid ?? uint.MaxValue); break;
            case LinuxBrokerChange.Acl acl:
                if (acl.Bytes.Length > MaxAclBytes) throw new ArgumentException("The ACL exceeds the broker's size limit.");
                body.UInt32(acl.Default ? 4u : 3u);
                body.Signature("ay"); body.ByteArray(acl.Bytes.AsSpan()); break;
            case LinuxBrokerChange.Protection protection:
                body.UInt32(5); body.Signature("(uu)"); body.Pad(8); body.UInt32(protection.Set); body.UInt32(protection.Clear); break;
            default: throw new ArgumentException("This change has no Linux broker operation.", nameof(change));
        }
    }
    /// <summary>
    /// State above 3 or a positive error code is rejected. The array length must equal the
    /// remaining bytes, and with RequireEnd this allows zero or one snapshot.
    /// </summary>
    private static LinuxBrokerOutcome ReadOutcome(DBusReader reader, LinuxBrokerTarget target, LinuxBrokerSections sections)
    {
        var state = reader.UInt32(); var error = (int)reader.UInt32(); var error2 = (int)reader.UInt32();
        if (state > 3 || error > 0 || error2 > 0) throw new IOException("The permissions broker returned an invalid write result.");
        var writeState = (LinuxBrokerWriteState)state; var byteCount = reader.UInt32(); reader.Pad(8);
        if (reader.Remaining < 0 || reader.Remaining != byteCount) throw new IOException("The permissions broker returned an invalid observation array.");
        var snapshot = byteCount == 0 ? null : ReadSnapshot(reader, target, sections);
        // States 1 and 2 require a snapshot, state 0 forbids one and state 3 allows either. For
        // state 0, (uint)0 - 1 wraps to uint.MaxValue, so only 1 and 2 meet the first test.
        if ((uint)writeState - 1 <= 1 && snapshot is null || state == 0 && snapshot is not null)
            throw new IOException("The permissions broker returned inconsistent read-back evidence.");
        RequireEnd(reader); return new(writeState, error, error2, snapshot, null);
    }
    /// <summary>
    /// The first field must echo the requested section mask and the identity must equal the
    /// target's, so an observation of another item is refused.
    /// </summary>
    private static LinuxBrokerSnapshot ReadSnapshot(DBusReader reader, LinuxBrokerTarget target, LinuxBrokerSections sections)
    {
        reader.Pad(8);
        var generation = reader.UInt32(); reader.Pad(8);
        var identity = new LinuxBrokerIdentity(reader.UInt64(), reader.UInt64(), reader.UInt32(), reader.UInt32(), reader.UInt16());
        if (identity != target.Identity || generation != (uint)sections) throw new IOException("The permissions broker returned an observation for a different item or section.");
        reader.Pad(8);
        var kind = reader.UInt32(); var mode = reader.UInt32(); var links = reader.UInt32(); var userFlags = reader.UInt32();
        var size = reader.UInt64(); var allocated = reader.UInt64(); var logical = reader.UInt64(); var physical = reader.UInt64();
        var creation = (long)reader.UInt64(); var creationSubsecond = reader.UInt32(); var modified = (long)reader.UInt64(); var modifiedSubsecond = reader.UInt32();
        var revision = ImmutableArray.Create(reader.ByteArray(32));
        // The file-type bits of kind (mask 0xf000) must equal the identity's kind, and nanosecond
        // parts must stay below one second.
        if (revision.Length != 32 || (kind & 0xf000) != identity.Kind || kind > 0xffff || mode == uint.MaxValue || links == uint.MaxValue ||
            creationSubsecond >= 1_000_000_000 || modifiedSubsecond >= 1_000_000_000)
            throw new IOException("The permissions broker returned invalid native file facts.");
        // Two ACL arrays of up to MaxAclBytes and a label array of at most 24 bytes follow, each
        // preceded by its own status and error.
        var list = ReadAttribute(reader, MaxAclBytes); var defaultList = ReadAttribute(reader, MaxAclBytes); var labels = ReadAttribute(reader, 24);
        reader.Pad(8); var flags = new LinuxBrokerFlags(ReadStatus(reader), ReadError(reader), reader.UInt32(), reader.UInt32());
        return new(target.Path, identity, sections, kind, mode, links, userFlags, size, allocated, logical, physical, creation,
            creationSubsecond, modified, modifiedSubsecond, revision, list, defaultList, labels, flags);
    }
    private static LinuxBrokerAttribute ReadAttribute(DBusReader reader, int limit)
    { reader.Pad(8); return new(ReadStatus(reader), ReadError(reader), ImmutableArray.Create(reader.ByteArray(limit))); }
    /// <summary>
    /// Status values above 8 are rejected, and ReadError rejects values above int.MaxValue, so
    /// observation errors are never negative.
    /// </summary>
    private static LinuxBrokerReadStatus ReadStatus(DBusReader reader) { var value = reader.UInt32(); if (value > 8) throw new IOException("The permissions broker returned an unknown observation status."); return (LinuxBrokerReadStatus)value; }
    private static int ReadError(DBusReader reader) { var value = reader.UInt32(); if (value > int.MaxValue) throw new IOException("The permissions broker returned an invalid observation error."); return (int)value; }

    private static void RequireSections(LinuxBrokerSections sections)
    {
        // Example: 0x5 passes, while 0 or 0x10, outside the low four bits, throws.
        if ((uint)sections == 0 || ((uint)sections & ~RequestedKnown) != 0) throw new ArgumentOutOfRangeException(nameof(sections));
    }
    private const uint RequestedKnown = 0xf;
    /// <summary>
    /// On mismatch every received descriptor is closed before throwing; on success descriptors stay
    /// in the reply for the caller to take.
    /// </summary>
    private static DBusReader RequireReply(DBusReply reply, string signature, int descriptors = 0)
    {
        if (string.Equals(reply.Signature, signature, StringComparison.Ordinal) && reply.Fds.Count == descriptors) return reply.Body();
        CloseDescriptors(reply); throw new IOException("The permissions broker sent a reply with the wrong types or descriptors.");
    }
    private static void CloseDescriptors(DBusReply reply) { foreach (var fd in reply.Fds) UnixNative.Close(fd); reply.Fds.Clear(); }
    private static void RequireEnd(DBusReader body)
    { if (body.Remaining != 0) throw new IOException("The permissions broker returned unexpected data."); }
}
