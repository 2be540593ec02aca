using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows.Analysis;

/// <summary>
/// One process held open by handle, with the identity it had when it was taken: its id and
/// creation time (which together name exactly one process), its session, its user and its logon
/// SID. A process id alone may be reused; the held handle and creation time may not.
/// </summary>
internal sealed class NtfsMetadataPeer : IDisposable
{
    const uint ProcessQueryLimitedInformation = 0x1000, Synchronize = 0x00100000, TokenQuery = 0x0008;
    const uint SeGroupLogonId = 0xC0000000;
    readonly SafeProcessHandle _process;

    NtfsMetadataPeer(SafeProcessHandle process, int id, long creation, uint session,
        SecurityIdentifier user, SecurityIdentifier logon)
    {
        _process = process;
        ProcessId = id;
        Creation = creation;
        Session = session;
        UserSid = user;
        LogonSid = logon;
    }

    internal int ProcessId { get; }
    /// <summary>The process creation time as a FILETIME.</summary>
    internal long Creation { get; }
    internal uint Session { get; }
    internal SecurityIdentifier UserSid { get; }
    internal SecurityIdentifier LogonSid { get; }
    internal SafeProcessHandle Handle => _process;

    internal static NtfsMetadataPeer HoldSelf() => Hold(Environment.ProcessId);

    /// <summary>Opens the process and reads its identity through the held handle.</summary>
    internal static NtfsMetadataPeer Hold(int processId)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var process = OpenProcess(ProcessQueryLimitedInformation | Synchronize, false, (uint)processId);
        if (process.IsInvalid)
        {
            var error = Marshal.GetLastPInvokeError();
            process.Dispose();
            throw new IOException("The metadata peer process could not be opened.", new Win32Exception(error));
        }
        try
        {
            return Hold(process);
        }
        catch
        {
            process.Dispose();
            throw;
        }
    }

    /// <summary>Takes ownership of <paramref name="process"/>.</summary>
    internal static NtfsMetadataPeer Hold(SafeProcessHandle process)
    {
        var id = (int)GetProcessId(process);
        if (id == 0 || !GetProcessTimes(process, out var creation, out _, out _, out _)
            || !ProcessIdToSessionId((uint)id, out var session))
            throw new IOException("The metadata peer identity could not be read.", new Win32Exception(Marshal.GetLastPInvokeError()));
        if (!OpenProcessToken(process, TokenQuery, out var token))
            throw new IOException("The metadata peer token could not be opened.", new Win32Exception(Marshal.GetLastPInvokeError()));
        using (token)
        {
            var user = ReadToken(token, 1 /* TokenUser */, ReadUserSid);
            var logon = ReadToken(token, 2 /* TokenGroups */, ReadLogonSid)
                ?? throw new UnauthorizedAccessException("The metadata peer has no logon session SID.");
            return new NtfsMetadataPeer(process, id, creation, session, user, logon);
        }
    }

    /// <summary>True when <paramref name="other"/> is the same process: same id and same creation time.</summary>
    internal bool SameProcess(NtfsMetadataPeer other) => other.ProcessId == ProcessId && other.Creation == Creation;

    /// <summary>Refuses a process that runs another image, runs in another session or has exited.</summary>
    internal void RequireIdentity(string image, uint session)
    {
        var capacity = 32768;
        var buffer = new char[capacity];
        if (!QueryFullProcessImageName(_process, 0, buffer, ref capacity))
            throw new IOException("The metadata peer image could not be read.", new Win32Exception(Marshal.GetLastPInvokeError()));
        var actual = new string(buffer, 0, capacity);
        if (!string.Equals(Path.GetFullPath(actual), Path.GetFullPath(image), StringComparison.OrdinalIgnoreCase)
            || Session != session || HasExited)
            throw new UnauthorizedAccessException("The metadata peer is not the approved LanteZo process.");
    }

    internal bool HasExited => WaitForSingleObject(_process, 0) == 0;

    /// <summary>The owners this process's token may assign, with the token's stamp.</summary>
    internal Permissions.WindowsPermissionToken.OwnerSet ReadOwnerChoices(string authority) =>
        Permissions.WindowsPermissionToken.ReadOwners(_process, authority);

    /// <summary>Reads one token class into native memory, where its SID pointers stay valid,
    /// and hands the buffer to <paramref name="read"/>.</summary>
    static T ReadToken<T>(SafeAccessTokenHandle token, int kind, Func<nint, T> read)
    {
        GetTokenInformation(token, kind, 0, 0, out var needed);
        if (needed == 0)
            throw new IOException("The metadata peer token could not be read.", new Win32Exception(Marshal.GetLastPInvokeError()));
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!GetTokenInformation(token, kind, buffer, needed, out _))
                throw new IOException("The metadata peer token could not be read.", new Win32Exception(Marshal.GetLastPInvokeError()));
            return read(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>TOKEN_USER begins with a SID_AND_ATTRIBUTES whose first field points at the SID.</summary>
    static SecurityIdentifier ReadUserSid(nint tokenUser) => new(Marshal.ReadIntPtr(tokenUser));

    /// <summary>TOKEN_GROUPS: a count, then SID_AND_ATTRIBUTES entries of a pointer and a uint.</summary>
    static SecurityIdentifier? ReadLogonSid(nint groups)
    {
        var count = (uint)Marshal.ReadInt32(groups);
        var entry = groups + IntPtr.Size;
        for (var i = 0u; i < count; i++, entry += IntPtr.Size * 2)
        {
            var attributes = (uint)Marshal.ReadInt32(entry + IntPtr.Size);
            if ((attributes & SeGroupLogonId) == SeGroupLogonId) return new SecurityIdentifier(Marshal.ReadIntPtr(entry));
        }
        return null;
    }

    public void Dispose() => _process.Dispose();

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint GetProcessId(SafeProcessHandle process);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool ProcessIdToSessionId(uint processId, out uint session);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, char[] name, ref int size);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(SafeProcessHandle process, uint access, out SafeAccessTokenHandle token);
    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool GetTokenInformation(SafeAccessTokenHandle token, int kind, nint buffer, int length, out int needed);
}
