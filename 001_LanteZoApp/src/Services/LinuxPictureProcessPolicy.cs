using System.Runtime.InteropServices;

namespace LanteZo.App.Services;

/// <summary>
/// The process-wide restrictions of the Linux picture sandbox: the system-call ABI it checks,
/// no-new-privileges, and installing a seccomp filter program.
/// </summary>
internal static unsafe partial class LinuxPictureProcessPolicy
{
    private const int SetNoNewPrivilegesOption = 38;
    private const int SetSeccompOption = 22;
    private const int SeccompModeFilter = 2;
    private const int SeccompSetModeFilter = 1;
    private const int SeccompFilterFlagThreadSync = 1;
    // The kernel refuses longer filter programs.
    private const int MaximumInstructions = 4096;

    /// <summary>
    /// The audit architecture a filter compares against, whether x32 calls on the same
    /// architecture must be refused, and the seccomp system-call number for that ABI.
    /// </summary>
    internal readonly record struct Abi(uint AuditArchitecture, bool RejectX32, int SeccompCall);

    /// <summary>One classic BPF instruction, laid out as the kernel's sock_filter.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal readonly struct Filter
    {
        public readonly ushort Code;
        public readonly byte JumpTrue;
        public readonly byte JumpFalse;
        public readonly uint K;

        public Filter(ushort code, byte jumpTrue, byte jumpFalse, uint k)
        {
            Code = code;
            JumpTrue = jumpTrue;
            JumpFalse = jumpFalse;
            K = k;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Program
    {
        public ushort Length;
        public Filter* Instructions;
    }

    [LibraryImport("libc", EntryPoint = "prctl", SetLastError = true)]
    private static partial int Prctl(int option, nint a, nint b, nint c, nint d);

    [LibraryImport("libc", EntryPoint = "syscall", SetLastError = true)]
    private static partial long Syscall(long number, nint a, nint b, nint c);

    internal static Abi ForArchitecture(Architecture architecture) => architecture switch
    {
        Architecture.X64 => new Abi(0xC000003Eu, true, 317),
        Architecture.Arm64 => new Abi(0xC00000B7u, false, 277),
        _ => throw new PlatformNotSupportedException(
            "The picture decoder sandbox supports only x64 and Arm64 Linux processes."),
    };

    /// <summary>Keeps this process and everything it executes from gaining privileges.</summary>
    internal static void SetNoNewPrivileges(string restricting)
    {
        if (Prctl(SetNoNewPrivilegesOption, 1, 0, 0, 0) != 0)
            throw new IOException(
                $"The picture decoder could not restrict {restricting} ({Marshal.GetLastPInvokeError()}).");
    }

    /// <summary>
    /// Installs the filter for the calling thread and what it executes, or with
    /// <paramref name="synchronizeThreads"/> for every thread of the process. A refused filter
    /// throws with <paramref name="refusal"/>.
    /// </summary>
    internal static void ApplyFilter(Abi abi, Filter[] filters, bool synchronizeThreads, string refusal)
    {
        if (filters.Length == 0 || filters.Length > MaximumInstructions)
            throw new IOException(refusal + " The filter program has an unsupported length.");
        fixed (Filter* instructions = filters)
        {
            var program = new Program { Length = (ushort)filters.Length, Instructions = instructions };
            long result = synchronizeThreads
                ? Syscall(abi.SeccompCall, SeccompSetModeFilter, SeccompFilterFlagThreadSync, (nint)(&program))
                : Prctl(SetSeccompOption, SeccompModeFilter, (nint)(&program), 0, 0);
            if (result != 0)
                throw new IOException($"{refusal} ({Marshal.GetLastPInvokeError()})");
        }
    }
}
