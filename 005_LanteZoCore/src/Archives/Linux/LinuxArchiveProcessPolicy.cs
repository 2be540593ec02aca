/*
 * Builds classic BPF seccomp programs from per-architecture syscall tables and installs them
 * through LinuxArchiveNative.Syscall. Apply checks that no-new-privileges is already in effect,
 * picks the Abi for the running process, builds the main policy with Build keyed to the current
 * process id, pins the instruction array and passes a Program header pointing at it.
 * ProtectMainLifetime installs a second, small program from BuildMainLifetime on the calling
 * thread only. Build emits rules in a fixed order and the first rule that returns decides, so
 * refusals placed earlier override the allow table at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace LanteZo.Core.Archives.Linux;

/// <summary>
/// Installs an irreversible, syscall-level filter policy before a helper
/// receives genuinely untrusted archive data.
///
/// <para>The filter is applied to every thread of the process. Calls outside the
/// admitted table fail with EPERM; a foreign architecture kills the process.
/// Signals may only target the worker process itself.</para>
/// </summary>
internal static partial class LinuxArchiveProcessPolicy
{
    /// <summary>
    /// Header handed to the seccomp call: an instruction count followed by a pointer, laid out
    /// sequentially to line up with the kernel's sock_fprog; Count is the number of Filter entries,
    /// not bytes.
    /// </summary>
    private struct Program
    {
        internal ushort Count;
        internal unsafe Filter* Code;
    }

    /// <summary>
    /// One classic BPF instruction of eight bytes: opcode, jump-if-true offset, jump-if-false
    /// offset, constant. The field order is the layout the kernel reads, so reordering fields
    /// breaks every program. Yes and No count instructions to skip after this one, so 0 means fall
    /// through to the next.
    /// </summary>
    internal readonly struct Filter
    {
        internal readonly ushort Code;
        internal readonly byte Yes;
        internal readonly byte No;
        internal readonly uint Value;

        public Filter(ushort code, byte yes, byte no, uint value)
        {
            Code = code;
            Yes = yes;
            No = no;
            Value = value;
        }
    }

    /// <summary>
    /// Audit is compared with the architecture field of each call, Seccomp is the syscall number
    /// used to install programs, and the other numbers feed Build. Fork and Vfork are null where no
    /// such call exists. X32 selects the x86-64 number tables throughout Build and
    /// BuildMainLifetime.
    /// </summary>
    internal readonly record struct Abi(
        uint Audit,
        long Seccomp,
        uint CloneSyscall,
        uint Exec,
        uint ExecAt,
        uint? Fork,
        uint? Vfork,
        uint Prctl,
        uint SetRlimit,
        uint Prlimit,
        bool X32);

    /// <summary>
    /// Keyed on the process architecture, so the tables match the syscalls this process actually
    /// issues.
    /// </summary>
    internal static Abi CurrentAbi() => ForArchitecture(RuntimeInformation.ProcessArchitecture);

    /// <summary>
    /// Only X64 and Arm64 have tables; an x86 or 32-bit Arm process gets
    /// PlatformNotSupportedException.
    /// </summary>
    internal static Abi ForArchitecture(Architecture architecture) => architecture switch
    {
        Architecture.X64 => new(0xC000003E, 317, 56, 59, 322, 57, 58, 157, 160, 302, true),
        // arm64 has no separate fork and vfork syscalls.
        Architecture.Arm64 => new(0xC00000B7, 277, 220, 221, 281, null, null, 167, 164, 261, false),
        _ => throw new PlatformNotSupportedException(
            "The archive syscall policy supports Linux x64 and ARM64 only."),
    };

    /// <summary>
    /// SetLastError keeps the errno of a failed call available to managed code.
    /// </summary>
    [LibraryImport("libc", EntryPoint = "prctl", SetLastError = true)]
    internal static partial int Prctl(int option, nint a, nint b, nint c, nint d);

    internal static unsafe void Apply(bool readOnlyPaths = false, bool privateGuestThreads = false)
    {
        // Checked first so non-Linux callers fail before any native call is attempted.
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
        // Option 39 is queried and must return exactly 1; per the error text the launcher has to
        // set no-new-privileges beforehand, and this method never sets it itself.
        if (Prctl(39, 0, 0, 0, 0) != 1) throw LinuxArchiveNative.Unavailable(
            "The archive launcher did not establish no-new-privileges.");
        var abi = CurrentAbi();
        // The process id becomes the only target Build admits for the kill-style calls; the
        // checked cast throws on a negative value, and Build rejects zero.
        var program = unchecked((int)Environment.ProcessId);
        Filter[] code = Build(abi, checked((uint)program), readOnlyPaths, privateGuestThreads);
        // Pinning keeps the array from moving while the kernel reads the program during the call.
        fixed (Filter* instructions = code)
        {
            // The checked cast throws OverflowException for programs longer than 65535
            // instructions.
            var filter = new Program { Count = checked((ushort)code.Length), Code = instructions };
            // The flags operand is 1 here and 0 in ProtectMainLifetime; per the summary and error
            // text this call must cover every thread, and any nonzero return becomes an exception.
            if (LinuxArchiveNative.Syscall(
                    abi.Seccomp, 1, 1, (nint)(&filter), 0, 0, 0) != 0)
                throw LinuxArchiveNative.Unavailable(
                    "The archive syscall policy could not cover every runtime thread.");
        }
    }

    /// <summary>
    /// Installs an additional filter on the calling thread that refuses the
    /// single-thread exit syscall with EPERM, so only exit_group can end it.
    /// </summary>
    internal static unsafe void ProtectMainLifetime()
    {
        var abi = CurrentAbi();
        Filter[] code = BuildMainLifetime(abi);
        fixed (Filter* instructions = code)
        {
            var filter = new Program { Count = checked((ushort)code.Length), Code = instructions };
            // With flags 0 the program attaches to the calling thread only, so other threads may
            // still use the single-thread exit.
            if (LinuxArchiveNative.Syscall(abi.Seccomp, 1, 0, (nint)(&filter), 0, 0, 0) != 0)
                throw LinuxArchiveNative.Unavailable(
                    "The archive main-thread lifetime guard could not be installed.");
        }
    }

    /// <summary>
    /// Wrong architecture kills the process, the exit number (60 with X32, 93 otherwise) returns
    /// EPERM, and every other call is allowed, leaving further decisions to any other filter
    /// already installed.
    /// </summary>
    internal static Filter[] BuildMainLifetime(Abi abi)
    {
        const ushort Load = 0x20;
        const ushort JumpEqual = 0x15;
        const ushort Return = 0x06;
        const uint Allowed = 0x7FFF0000;
        const uint Refused = 0x00050001;
        const uint KillProcess = 0x80000000;
        return
        [
            new(Load, 0, 0, 4U),
            new(JumpEqual, 1, 0, abi.Audit),
            new(Return, 0, 0, KillProcess),
            new(Load, 0, 0, 0U),
            new(JumpEqual, 0, 1, abi.X32 ? 60U : 93U),
            new(Return, 0, 0, Refused),
            new(Return, 0, 0, Allowed),
        ];
    }

    /// <summary>
    /// Builds the worker's seccomp program. A foreign audit architecture kills
    /// the process; on x86_64 the x32 ABI (bit 30 of the syscall number) and
    /// numbers beyond the newest known syscall are refused. Argument-checked
    /// groups admit threads, terminal and descriptor queries, and signals to the
    /// worker itself; a fixed table of ordinary calls is allowed and everything
    /// else fails with EPERM.
    /// </summary>
    internal static Filter[] Build(
        Abi abi,
        uint self,
        bool readOnlyPaths = false,
        bool privateGuestThreads = false)
    {
        const ushort Load = 0x20;
        const ushort JumpAlways = 0x05;
        const ushort JumpEqual = 0x15;
        const ushort JumpGreater = 0x25;
        const ushort JumpSet = 0x45;
        const ushort And = 0x54;
        const ushort Return = 0x06;
        // Refused and Missing make the call fail with an errno; KillProcess ends the whole
        // process.
        const uint Allowed = 0x7FFF0000;
        const uint Refused = 0x00050001;
        const uint Missing = 0x00050026;
        const uint KillProcess = 0x80000000;
        // Byte offsets into seccomp_data: number at 0, architecture at 4, argument n at 16 plus
        // 8n; the High offsets read the upper 32 bits, which lie 4 bytes later on these
        // little-endian targets.
        const uint Nr = 0, Arch = 4;
        const uint Arg0 = 16, Arg0High = 20, Arg1 = 24, Arg1High = 28;
        const uint Arg2 = 32, Arg2High = 36, Arg3 = 40;
        // Write access, O_CREAT, O_TRUNC, O_APPEND and O_TMPFILE.
        const uint WriteFlags = 0x400643;

        // Zero would make the signal rules below admit calls whose first argument is 0.
        if (self == 0) throw new ArgumentException(
            "A positive worker process identity is required.");
        // privateGuestThreads only loosens tkill, and it is accepted only together with
        // readOnlyPaths.
        if (privateGuestThreads && !readOnlyPaths) throw new ArgumentException(
            "The musl thread-signal exception requires the private guest policy.");
        // Any architecture other than abi.Audit kills before the number is read, so every later
        // number is interpreted in this ABI's table; the last load leaves the syscall number in
        // the accumulator, which all later rules expect.
        var filters = new List<Filter>(4)
        {
            new(Load, 0, 0, Arch),
            new(JumpEqual, 1, 0, abi.Audit),
            new(Return, 0, 0, KillProcess),
            new(Load, 0, 0, Nr),
        };
        // With X32 set, a number with bit 30 set is refused before any lookup, so 0x40000000 + 1
        // never reaches the allowed entry for 1.
        if (abi.X32) filters.AddRange([
            new(JumpSet, 0, 1, 0x40000000U),
            new(Return, 0, 0, Refused),
        ]);
        // Syscall numbers beyond the newest known entry are refused.
        filters.AddRange([
            new(JumpGreater, 0, 1, 471U),
            new(Return, 0, 0, Refused),
        ]);

        // An exact match returns EPERM; otherwise the next rule runs with the accumulator still
        // holding the number.
        void Deny(uint number)
        {
            filters.Add(new(JumpEqual, 0, 1, number));
            filters.Add(new(Return, 0, 0, Refused));
        }
        // A different number jumps 3 straight to the reload. A match refuses the call when any
        // mask bit is set in the argument's low word; otherwise it reloads the number and falls
        // through, so the call still needs a later allow entry.
        void LoadTyped(
            uint number, uint argument, uint mask)
        {
            filters.Add(new(JumpEqual, 0, 3, number));
            filters.Add(new(Load, 0, 0, argument));
            filters.Add(new(JumpSet, 0, 1, mask));
            filters.Add(new(Return, 0, 0, Refused));
            filters.Add(new(Load, 0, 0, Nr));
        }
        // A different number skips the whole body and lands on the reload; the body must return or
        // reach that reload. The byte cast throws OverflowException for bodies over 255
        // instructions.
        void Group(uint number, List<Filter> body)
        {
            filters.Add(new(JumpEqual,
                0, checked((byte)body.Count), number));
            filters.AddRange(body);
            filters.Add(new(Load, 0, 0, Nr));
        }
        // Admits only a zero upper half of the second argument and the listed values.
        static List<Filter> Requests(uint[] allowed)
        {
            // A nonzero upper half is refused; each listed value returns Allowed and an unlisted
            // value falls off the end, so callers append the instruction that follows.
            List<Filter> body =
            [
                new(Load, 0, 0, Arg1High),
                new(JumpEqual, 1, 0, 0U),
                new(Return, 0, 0, Refused),
                new(Load, 0, 0, Arg1),
            ];
            foreach (uint request in allowed)
            {
                body.Add(new(JumpEqual, 0, 1, request));
                body.Add(new(Return, 0, 0, Allowed));
            }
            return body;
        }

        // These refusals precede the allow table and therefore win: 437 and 276 also appear in the
        // allow lists, yet are refused whenever readOnlyPaths is set.
        if (readOnlyPaths)
        {
            if (abi.X32)
            {
                // open(2) carries its flags in the second argument.
                LoadTyped(2U, Arg1, WriteFlags);
            }
            // openat carries its flags in the third argument.
            LoadTyped(abi.X32 ? 257U : 56U, Arg2, WriteFlags);
            // openat2 cannot be checked by flags and is refused.
            Deny(437U);
            if (abi.X32)
            {
                // creat(2)
                Deny(85U);
            }
            foreach (uint number in abi.X32
                ? new uint[] { 82, 83, 84, 86, 87, 88, 133, 258, 259, 263,
                    264, 265, 266, 316 }
                : new uint[] { 33, 34, 35, 36, 37, 38, 276 })
                Deny(number);
        }

        // Networking, ownership and permission changes, System V IPC, tracing,
        // keys, mounts, namespaces, credential and scheduling changes are refused.
        uint[] denied = abi.X32
            ? new uint[] {
                41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 54, 55,
                288, 299, 307, 76, 90, 91, 92, 93, 94, 132, 188, 189, 190,
                197, 198, 199, 235, 260, 261, 268, 280, 29, 30, 31, 64, 65,
                66, 67, 68, 69, 70, 71, 220, 200, 101, 310, 311, 312, 298,
                321, 323, 248, 249, 250, 165, 166, 155, 272, 308, 303, 304,
                105, 106, 113, 114, 116, 117, 119, 122, 123, 126, 73, 141,
                142, 144, 251, 256, 279, 314,
            }
            : new uint[] {
                198, 199, 200, 201, 202, 203, 204, 205, 206, 207, 208, 209,
                210, 211, 212, 242, 243, 269, 45, 52, 53, 54, 55, 5, 6, 7,
                14, 15, 16, 88, 186, 187, 188, 189, 190, 191, 192, 193, 194,
                195, 196, 197, 130, 117, 270, 271, 272, 241, 280, 282, 217,
                218, 219, 40, 39, 41, 97, 268, 264, 265, 143, 144, 145, 146,
                147, 149, 151, 152, 159, 91, 32, 140, 118, 119,
                30, 238, 239, 274,
            };
        // Under privateGuestThreads the tkill number is dropped from the denied list so the
        // argument-checked group below handles it; otherwise it is refused outright.
        uint tkill = abi.X32 ? 200U : 130U;
        // Extra numbers shared by both tables plus abi.Exec, abi.ExecAt and abi.SetRlimit are
        // refused on every architecture.
        foreach (uint number in denied.Where(number => !privateGuestThreads || number != tkill)
                .Concat([425u, 426u, 427u, 424u, 434u, 438u, 428u, 429u, 430u, 431u,
                    432u, 433u, 442u, 447u, 452u, 460u, 463u, 464u, 465u, 466u, 467u,
                    469u, abi.Exec, abi.ExecAt, abi.SetRlimit]))
            Deny(number);
        // Skipped where Abi leaves these null.
        if (abi.Fork is uint fork) Deny(fork);
        if (abi.Vfork is uint vfork) Deny(vfork);

        // tkill to a positive thread id with signal 0, SIGABRT or the musl
        // cancellation signal 35 is admitted.
        if (privateGuestThreads)
            Group(tkill, [
                new(Load, 0, 0, Arg0High),
                new(JumpEqual, 1, 0, 0U),
                new(Return, 0, 0, Refused),
                new(Load, 0, 0, Arg0),
                new(JumpGreater, 1, 0, 0U),
                new(Return, 0, 0, Refused),
                new(JumpGreater, 0, 1, 0x7FFFFFFFU),
                new(Return, 0, 0, Refused),
                new(Load, 0, 0, Arg1High),
                new(JumpEqual, 1, 0, 0U),
                new(Return, 0, 0, Refused),
                new(Load, 0, 0, Arg1),
                new(JumpEqual, 0, 1, 0U),
                new(Return, 0, 0, Allowed),
                new(JumpEqual, 0, 1, 6U),
                new(Return, 0, 0, Allowed),
                new(JumpEqual, 0, 1, 35U),
                new(Return, 0, 0, Allowed),
                new(Return, 0, 0, Refused),
            ]);

        // sched_setaffinity only for the calling thread.
        Group(abi.X32 ? 203U : 122U, [
            new(Load, 0, 0, Arg0),
            new(JumpEqual, 0, 2, 0U),
            new(Load, 0, 0, Arg0High),
            new(JumpEqual, 1, 0, 0U),
            new(Return, 0, 0, Refused),
            new(Return, 0, 0, Allowed),
        ]);

        // ioctl: TCGETS, TIOCGWINSZ and FIONREAD.
        List<Filter> ioctl = Requests([0x5401, 0x5413, 0x541B]);
        // Ends the ioctl body, so an unlisted request is refused here instead of reaching later
        // rules.
        ioctl.Add(new(Return, 0, 0, Refused));
        Group(abi.X32 ? 16U : 29U, ioctl);

        // fcntl: descriptor and status queries, plus F_SETFL without O_ASYNC.
        List<Filter> fcntl = Requests([0, 1, 2, 3, 1030, 1032, 1033, 1034]);
        // Command 4 needs a zero upper half of the third argument and bit 0x2000 clear, so flags
        // 0x800 pass and 0x2800 fail; any other command jumps 7 to the final Refused.
        fcntl.Add(new(JumpEqual, 0, 7, 4U));
        fcntl.Add(new(Load, 0, 0, Arg2High));
        fcntl.Add(new(JumpEqual, 1, 0, 0U));
        fcntl.Add(new(Return, 0, 0, Refused));
        fcntl.Add(new(Load, 0, 0, Arg2));
        fcntl.Add(new(JumpSet, 0, 1, 0x2000U));
        fcntl.Add(new(Return, 0, 0, Refused));
        fcntl.Add(new(Return, 0, 0, Allowed));
        fcntl.Add(new(Return, 0, 0, Refused));
        Group(abi.X32 ? 72U : 25U, fcntl);

        // mmap without MAP_HUGETLB, memfd_create without MFD_HUGETLB.
        LoadTyped(abi.X32 ? 9U : 222U, Arg3, 0x40000U);
        // Refuses bit 4 in the second argument of this call; on success both LoadTyped checks fall
        // through to the allow table.
        LoadTyped(abi.X32 ? 319U : 279U, Arg1, 4U);

        // clone3 reports ENOSYS; clone is admitted only for threads with the
        // ordinary thread flags; prlimit may only read limits.
        filters.AddRange([
            new(JumpEqual, 0, 1, 435U),
            new(Return, 0, 0, Missing),
            new(JumpEqual, 0, 9, abi.CloneSyscall),
            new(Load, 0, 0, Arg0High),
            new(JumpEqual, 0, 6, 0U),
            new(Load, 0, 0, Arg0),
            new(JumpSet, 0, 4, 0x10000U),
            new(And, 0, 0, 0xFE82F0FFU),
            new(JumpEqual, 0, 2, 0U),
            new(Return, 0, 0, Allowed),
            new(Return, 0, 0, Refused),
            new(Return, 0, 0, Refused),
            new(JumpEqual, 0, 5, abi.Prlimit),
            new(Load, 0, 0, Arg2),
            new(JumpEqual, 0, 2, 0U),
            new(Load, 0, 0, Arg2High),
            new(JumpEqual, 1, 0, 0U),
            new(Return, 0, 0, Refused),
            new(Load, 0, 0, Nr),
        ]);

        // prctl: a fixed set of query options, PR_SET_NAME, PR_SET_VMA and
        // PR_SET_DUMPABLE(0).
        List<Filter> prctlFilters =
        [
            new(Load, 0, 0, Arg0High),
            new(JumpEqual, 0, 1, 0U),
            new(JumpAlways, 0, 0, 1U),
            new(Return, 0, 0, Refused),
            new(Load, 0, 0, Arg0),
        ];
        // Each listed option returns Allowed at once; an option with a nonzero upper half was
        // already refused above.
        foreach (uint option in new uint[] { 2, 3, 15, 16, 21, 23, 39, 42, 0x53564D41 })
        {
            prctlFilters.Add(new(JumpEqual, 0, 1, option));
            prctlFilters.Add(new(Return, 0, 0, Allowed));
        }
        // Option 4 needs its second argument zero in both halves: a zero low word loads the high
        // word, and only a zero high word reaches Allowed; any other option falls to the final
        // Refused.
        prctlFilters.Add(new(JumpEqual, 0, 6, 4U));
        prctlFilters.Add(new(Load, 0, 0, Arg1));
        prctlFilters.Add(new(JumpEqual, 0, 2, 0U));
        prctlFilters.Add(new(Load, 0, 0, Arg1High));
        prctlFilters.Add(new(JumpEqual, 1, 0, 0U));
        prctlFilters.Add(new(Return, 0, 0, Refused));
        prctlFilters.Add(new(Return, 0, 0, Allowed));
        prctlFilters.Add(new(Return, 0, 0, Refused));
        Group(abi.Prctl, prctlFilters);

        // kill, tgkill, rt_sigqueueinfo and rt_tgsigqueueinfo may only target
        // the worker process itself.
        uint[] lifecycle = abi.X32
            ? [62, 234, 129, 297]
            : [129, 131, 138, 240];
        // Seven instructions per call: a different number skips 6 to the next entry without
        // loading, so the accumulator still holds the number; a match is allowed only when the
        // first argument's low word equals self and its high word is zero, so a target of 0 or -1
        // is refused.
        foreach (uint number in lifecycle)
        {
            filters.Add(new(JumpEqual, 0, 6, number));
            filters.Add(new(Load, 0, 0, Arg0));
            filters.Add(new(JumpEqual, 0, 3, self));
            filters.Add(new(Load, 0, 0, Arg0High));
            filters.Add(new(JumpEqual, 0, 1, 0U));
            filters.Add(new(Return, 0, 0, Allowed));
            filters.Add(new(Return, 0, 0, Refused));
        }

        // Plain allow table, reached only by numbers no earlier rule returned for; entries here
        // get no argument checks.
        foreach (uint number in abi.X32
            ? new uint[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14,
                15, 17, 18, 19, 20, 21, 22, 23, 24, 25, 26, 27, 28, 32, 33,
                34, 35, 36, 37, 38, 39, 40, 60, 61, 63, 74, 75, 77, 78, 79,
                80, 81, 89, 95, 96, 97, 98, 99, 100, 102, 104, 107, 108,
                110, 111, 115, 118, 120, 121, 124, 125, 127, 128, 130, 131,
                137, 138, 140, 143, 145, 146, 147, 148, 158, 186, 187, 202,
                204, 213, 217, 218, 219, 222, 223, 224, 225, 226, 228,
                229, 230, 231, 232, 233, 247, 257, 262, 267, 269, 270, 271,
                273, 274, 275, 276, 277, 278, 280, 281, 282, 283, 284, 285,
                286, 287, 289, 290, 291, 292, 293, 294, 295, 296, 301, 302,
                303, 309, 315, 317, 318, 319, 324, 326, 327, 328, 332, 334, 436, 437,
                439, 441, 444, 445, 446, 449, 451, 453, 454, 455, 456, 457,
                458, 459, 461, 462, 468, 470, 471 }
            : [17, 19, 20, 21, 22, 23, 24, 29, 35, 36, 37, 38,
                43, 44, 46, 48, 49, 50, 56, 57, 59, 61, 62, 63, 64, 65, 66, 67, 68,
                69, 70, 71, 72, 73, 74, 75, 76, 77, 78, 79, 80, 84, 85, 86, 87,
                89, 90, 93, 94, 95, 98, 99, 100, 101, 102, 103, 107, 108,
                109, 110, 111, 112, 113, 114, 115, 120, 121, 123, 124,
                125, 126, 127, 132, 133, 134, 135, 136, 137, 139, 141, 148, 150, 153, 155, 156, 158, 160, 163, 165,
                166, 168, 169, 172, 173, 174, 175, 176, 177, 178, 179, 214,
                215, 216, 222, 226, 227, 232, 233, 243, 244, 260, 261, 263,
                266, 267, 273, 275, 276, 277, 278, 279,
                283, 285, 286, 287, 291, 293, 436, 437,
                439, 441, 444, 445, 446, 449, 451, 453, 454, 455, 456, 457,
                458, 459, 461, 462, 468, 470, 471 ])
        {
            filters.Add(new(JumpEqual, 0, 1, number));
            filters.Add(new(Return, 0, 0, Allowed));
        }

        // Any number matched nowhere fails with EPERM.
        filters.Add(new(Return, 0, 0, Refused));
        return filters.ToArray();
    }
}
