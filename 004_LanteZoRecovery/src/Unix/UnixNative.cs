/*
 * Wraps the libc calls behind descriptor passing and helper processes. A caller makes a socket
 * pair, gives the child end to Spawn as the helper's standard output, closes that end here, and
 * then talks over the parent end with Send and Receive, where descriptors travel as SCM_RIGHTS
 * control messages. Terminate and Wait end and reap the helper by its process id. Each message and
 * control header is laid out by hand, choosing Linux or Darwin offsets at every call through
 * OperatingSystem.IsLinux.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Recovery.Unix;

/// <summary>
/// The few libc calls the privileged helpers need that .NET does not offer: socket pairs, passing
/// descriptors over Unix sockets (SCM_RIGHTS), starting a helper with its standard output on a
/// socket, and ending or reaping it. Linux and macOS lay out msghdr and cmsghdr differently; both
/// are handled.
/// </summary>
internal static unsafe partial class UnixNative
{
    /// <summary>
    /// Interrupted is the errno value on which every retry loop below calls again instead of
    /// failing. MaxDescriptors caps how many descriptors one Receive can take.
    /// </summary>
    private const int Interrupted = 4, RightsType = 1, Terminate15 = 15, MaxDescriptors = 8;
    /// <summary>
    /// The socket level differs by platform, and Receive and Send both read or write it in the
    /// control header.
    /// </summary>
    private static int SocketLevel => OperatingSystem.IsLinux() ? 1 : 0xFFFF;

    [StructLayout(LayoutKind.Sequential)]
    private struct IoVector { public void* Base; public nuint Length; }

    /// <summary>
    /// Linux msghdr uses pointer-sized counts for vectors and control length. Sequential layout
    /// pads after NameLength so Vectors lands on a pointer boundary, as in C.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LinuxMessage { public void* Name; public uint NameLength; public IoVector* Vectors; public nuint VectorCount; public void* Control; public nuint ControlLength; public int Flags; }

    /// <summary>
    /// Darwin msghdr uses 32-bit counts, so the struct is shorter and the field offsets differ from
    /// the Linux layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DarwinMessage { public void* Name; public uint NameLength; public IoVector* Vectors; public int VectorCount; public void* Control; public uint ControlLength; public int Flags; }

    /// <summary>Size of a control message header, and where its data starts.</summary>
    private static int ControlHeader => OperatingSystem.IsLinux() ? 16 : 12;

    /// <summary>A connected pair of Unix stream sockets: (the end kept here, the end the helper gets).</summary>
    public static (int Parent, int Child) SocketPair()
    {
        // The two ends are interchangeable. The tuple only names which end the caller keeps.
        var pair = stackalloc int[2];
        if (socketpair(1, 1, 0, pair) != 0) throw Failure("socketpair");
        return (pair[0], pair[1]);
    }

    /// <summary>Starts <paramref name="path"/> with <paramref name="argv"/>, its standard output on <paramref name="child"/> and <paramref name="parent"/> closed in it; returns its process id.</summary>
    public static int Spawn(string path, string[] argv, int child, int parent)
    {
        // An opaque buffer for posix_spawn_file_actions_t. It must be initialised before use and
        // destroyed in the finally block.
        var actions = stackalloc byte[256];
        if (posix_spawn_file_actions_init(actions) != 0) throw Failure("posix_spawn_file_actions_init");
        var strings = new List<IntPtr>();
        try
        {
            // Runs in the child before exec: the helper's standard output becomes the child
            // socket, and then the parent end is closed so the helper holds only its own end.
            posix_spawn_file_actions_adddup2(actions, child, 1);
            posix_spawn_file_actions_addclose(actions, parent);
            // The extra slot stays zero and ends argv with the null pointer exec requires.
            var arguments = new IntPtr[argv.Length + 1];
            for (var i = 0; i < argv.Length; i++) strings.Add(arguments[i] = Marshal.StringToCoTaskMemUTF8(argv[i]));
            // A single null entry, so the helper starts with an empty environment.
            var environment = new IntPtr[1];
            var file = Marshal.StringToCoTaskMemUTF8(path);
            strings.Add(file);
            int pid;
            fixed (IntPtr* args = arguments)
            fixed (IntPtr* env = environment)
            {
                // posix_spawn returns its error number directly and does not set errno, so the
                // message comes from that return value.
                var error = posix_spawn(&pid, (byte*)file, actions, null, args, env);
                if (error != 0) throw new IOException(path + " could not be started: " + Marshal.GetPInvokeErrorMessage(error));
            }
            return pid;
        }
        finally
        {
            // Runs whether the spawn succeeds or throws, and frees every UTF-8 copy, including the
            // path.
            posix_spawn_file_actions_destroy(actions);
            foreach (var pointer in strings) Marshal.FreeCoTaskMem(pointer);
        }
    }

    public static void Close(int descriptor) => close(descriptor);

    /// <summary>Asks a started helper to end (SIGTERM).</summary>
    public static void Terminate(int pid) => kill(pid, Terminate15);

    /// <summary>Reaps a started helper, returning its raw wait status.</summary>
    public static int Wait(int pid)
    {
        int status;
        // Retries when a signal interrupts the wait. Any other error returns -1, which callers
        // must tell apart from a real status.
        while (waitpid(pid, &status, 0) < 0)
            if (Marshal.GetLastPInvokeError() != Interrupted) return -1;
        return status;
    }

    /// <summary>Receives bytes and any descriptors sent with them (added to <paramref name="descriptors"/>); 0 at the end of the stream.</summary>
    public static int Receive(int socket, Span<byte> buffer, List<int> descriptors)
    {
        // Room for the header plus eight descriptors. Only header plus 32 bytes is offered to the
        // kernel: 48 on Linux, 44 on Darwin.
        var control = stackalloc byte[ControlHeader + MaxDescriptors * 4 + 8];
        var controlLength = ControlHeader + MaxDescriptors * 4;
        fixed (byte* data = buffer)
        {
            var vector = new IoVector { Base = data, Length = (nuint)buffer.Length };
            nint read;
            int flags;
            while (true)
            {
                if (OperatingSystem.IsLinux())
                {
                    var message = new LinuxMessage { Vectors = &vector, VectorCount = 1, Control = control, ControlLength = (nuint)controlLength };
                    // The received descriptors get close-on-exec, so a later spawn does not
                    // inherit them. The Darwin path passes no flag.
                    read = recvmsg(socket, &message, 0x40000000 /* MSG_CMSG_CLOEXEC */);
                    flags = message.Flags;
                    // The kernel writes back how many control bytes it actually filled. The parse
                    // loop below reads only that many.
                    controlLength = (int)message.ControlLength;
                }
                else
                {
                    var message = new DarwinMessage { Vectors = &vector, VectorCount = 1, Control = control, ControlLength = (uint)controlLength };
                    read = recvmsg(socket, &message, 0);
                    flags = message.Flags;
                    controlLength = (int)message.ControlLength;
                }
                if (read >= 0) break;
                if (Marshal.GetLastPInvokeError() != Interrupted) throw Failure("recvmsg");
            }
            // Walks each control message. On Linux a message with one descriptor has length 16 + 4
            // = 20, yields (20 − 16) / 4 = 1 descriptor, and the loop then advances by 24.
            for (var at = 0; at + ControlHeader <= controlLength; )
            {
                var length = OperatingSystem.IsLinux() ? (int)*(nuint*)(control + at) : *(int*)(control + at);
                var level = *(int*)(control + at + (OperatingSystem.IsLinux() ? 8 : 4));
                var type = *(int*)(control + at + (OperatingSystem.IsLinux() ? 12 : 8));
                // A length shorter than a header would never advance the cursor, so the loop stops
                // instead.
                if (length < ControlHeader) break;
                if (level == SocketLevel && type == RightsType)
                    for (var i = 0; i < (length - ControlHeader) / 4; i++) descriptors.Add(*(int*)(control + at + ControlHeader + i * 4));
                // Rounds up to a multiple of 8: 20 becomes 24, and 24 stays 24.
                at += (length + 7) & ~7;
            }
            // A truncated control message (MSG_CTRUNC) lost descriptors the peer sent.
            if ((flags & 0x8) != 0) throw new IOException("More descriptors arrived than LanteZo accepts.");
            // 0 means the peer closed the stream. Descriptors may still have been added on any
            // positive read.
            return (int)read;
        }
    }

    /// <summary>Sends all of <paramref name="data"/>, with <paramref name="descriptor"/> attached to its first bytes when given.</summary>
    public static void Send(int socket, ReadOnlySpan<byte> data, int? descriptor)
    {
        // Enough for one header plus one descriptor after rounding: 24 bytes on Linux, 16 on
        // Darwin.
        var control = stackalloc byte[ControlHeader + 8];
        var done = 0;
        while (done < data.Length)
        {
            fixed (byte* bytes = data[done..])
            {
                var vector = new IoVector { Base = bytes, Length = (nuint)(data.Length - done) };
                // The descriptor rides only with the first sendmsg. After a partial send, the loop
                // sends the remaining bytes without control data.
                var attach = descriptor is not null && done == 0;
                var controlLength = 0;
                if (attach)
                {
                    controlLength = ControlHeader + 4;
                    if (OperatingSystem.IsLinux()) *(nuint*)control = (nuint)controlLength; else *(int*)control = controlLength;
                    *(int*)(control + (OperatingSystem.IsLinux() ? 8 : 4)) = SocketLevel;
                    *(int*)(control + (OperatingSystem.IsLinux() ? 12 : 8)) = RightsType;
                    *(int*)(control + ControlHeader) = descriptor!.Value;
                    // The control length passed is the rounded size: 20 becomes 24 on Linux, and
                    // 16 stays 16 on Darwin.
                    controlLength = (controlLength + 7) & ~7;
                }
                nint sent;
                if (OperatingSystem.IsLinux())
                {
                    var message = new LinuxMessage { Vectors = &vector, VectorCount = 1, Control = attach ? control : null, ControlLength = (nuint)controlLength };
                    // With this flag, a closed peer makes the call fail with an error instead of
                    // raising SIGPIPE. Darwin passes 0.
                    sent = sendmsg(socket, &message, 0x4000 /* MSG_NOSIGNAL */);
                }
                else
                {
                    var message = new DarwinMessage { Vectors = &vector, VectorCount = 1, Control = attach ? control : null, ControlLength = (uint)controlLength };
                    sent = sendmsg(socket, &message, 0);
                }
                if (sent < 0)
                {
                    // An interrupted call is retried from the same offset, still carrying the
                    // descriptor if nothing has been sent yet.
                    if (Marshal.GetLastPInvokeError() == Interrupted) continue;
                    throw Failure("sendmsg");
                }
                done += (int)sent;
            }
        }
    }

    /// <summary>
    /// Answers the broker's challenge: the token it sent is written back through the descriptor it
    /// sent with it, which proves this process received both.
    /// </summary>
    public static void EchoLinuxChallenge(SafeFileHandle pin, byte[] token)
    {
        var done = 0;
        fixed (byte* bytes = token)
            while (done < token.Length)
            {
                // Writes until every token byte is out. Short writes advance the pointer, and an
                // interruption is retried.
                var written = write((int)pin.DangerousGetHandle(), bytes + done, (nuint)(token.Length - done));
                if (written < 0)
                {
                    if (Marshal.GetLastPInvokeError() == Interrupted) continue;
                    throw Failure("write");
                }
                done += (int)written;
            }
    }

    /// <summary>The effective user id, which D-Bus's EXTERNAL authentication names.</summary>
    public static uint EffectiveUser() => geteuid();

    /// <summary>
    /// Reads errno immediately, so it must be called right after the failing import, before any
    /// other call can overwrite it.
    /// </summary>
    private static IOException Failure(string call) =>
        new(call + " failed: " + Marshal.GetPInvokeErrorMessage(Marshal.GetLastPInvokeError()));

    /// <summary>
    /// SetLastError lets Failure and the retry loops read errno. The posix_spawn imports report
    /// errors through their return values instead.
    /// </summary>
    [LibraryImport("libc", SetLastError = true)] private static partial int socketpair(int domain, int type, int protocol, int* pair);
    [LibraryImport("libc", SetLastError = true)] private static partial int close(int fd);
    [LibraryImport("libc", SetLastError = true)] private static partial int kill(int pid, int signal);
    [LibraryImport("libc", SetLastError = true)] private static partial int waitpid(int pid, int* status, int options);
    [LibraryImport("libc", SetLastError = true)] private static partial nint recvmsg(int socket, void* message, int flags);
    [LibraryImport("libc", SetLastError = true)] private static partial nint sendmsg(int socket, void* message, int flags);
    [LibraryImport("libc", SetLastError = true)] private static partial nint write(int fd, byte* data, nuint count);
    [LibraryImport("libc")] private static partial uint geteuid();
    [LibraryImport("libc")] private static partial int posix_spawn(int* pid, byte* path, void* actions, void* attributes, IntPtr* argv, IntPtr* envp);
    [LibraryImport("libc")] private static partial int posix_spawn_file_actions_init(void* actions);
    [LibraryImport("libc")] private static partial int posix_spawn_file_actions_destroy(void* actions);
    [LibraryImport("libc")] private static partial int posix_spawn_file_actions_adddup2(void* actions, int fd, int target);
    [LibraryImport("libc")] private static partial int posix_spawn_file_actions_addclose(void* actions, int fd);
}
