using System.Runtime.InteropServices;
using LanteZo.Core.State;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Platform.Windows;

/// <summary>
/// Looks for a running LanteZo that does not take part in the Windows launch guard. Every process
/// is read from a Toolhelp snapshot (id, parent id and image name); a LanteZo image that neither
/// it nor a near ancestor holds a guard marker for is a legacy LanteZo.
/// </summary>
public static class WindowsLegacyProcessCensus
{
    private static readonly HashSet<string> EntryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "LanteZo.exe", "lantezo-tui.exe", "LanteZo.Terminal.WindowsHost.exe", "lantezo-archive-worker.exe",
    };

    internal sealed record CensusProcess(int Pid, int ParentPid, long Started, string Name);

    /// <summary>
    /// Whether a LanteZo process runs that is not this one and does not cooperate with
    /// <paramref name="guard"/>. Null when the processes could not be read.
    /// </summary>
    public static bool? LegacyLanteZoRunning(WindowsLaunchGuard guard, Action<int, string, string>? diagnostic = null)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The Windows process census is Windows-only.");
        ArgumentNullException.ThrowIfNull(guard);
        try
        {
            return Collect() is { } processes ? Decide(processes, guard.HasPeerMarker, diagnostic) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            diagnostic?.Invoke(0, "census", exception.Message);
            return null;
        }
    }

    /// <summary>True when any LanteZo process other than this one does not cooperate. Every
    /// match is reported before the answer is returned.</summary>
    internal static bool Decide(IReadOnlyList<CensusProcess> processes, Func<int, bool> hasMarker,
        Action<int, string, string>? diagnostic)
    {
        var byPid = new Dictionary<int, CensusProcess>();
        foreach (var process in processes) byPid.TryAdd(process.Pid, process);
        var denied = false;
        foreach (var process in processes)
        {
            if (process.Pid == Environment.ProcessId || !EntryNames.Contains(process.Name)) continue;
            if (Cooperating(process, hasMarker, byPid))
            {
                diagnostic?.Invoke(process.Pid, process.Name, "cooperating peer");
                continue;
            }
            diagnostic?.Invoke(process.Pid, process.Name, "match");
            denied = true;
        }
        return denied;
    }

    /// <summary>The process or an ancestor up to four hops above it holds a marker. A parent that
    /// started after its child is a later tenant of the id, not an ancestor.</summary>
    private static bool Cooperating(CensusProcess process, Func<int, bool> hasMarker,
        IReadOnlyDictionary<int, CensusProcess> byPid)
    {
        var current = process;
        for (var hops = 0; hops < 5; hops++)
        {
            if (hasMarker(current.Pid)) return true;
            if (current.ParentPid <= 4 || current.ParentPid == current.Pid
                || !byPid.TryGetValue(current.ParentPid, out var parent) || parent.Started > current.Started)
                return false;
            current = parent;
        }
        return false;
    }

    private static List<CensusProcess>? Collect()
    {
        using var snapshot = CreateToolhelp32Snapshot(0x2 /* TH32CS_SNAPPROCESS */, 0);
        if (snapshot.IsInvalid) return null;
        var entry = new ProcessEntry { Size = Marshal.SizeOf<ProcessEntry>() };
        if (!Process32First(snapshot, ref entry)) return null;
        var processes = new List<CensusProcess>();
        do
        {
            var name = new string(entry.ExeFile, 0, Math.Max(0, Array.IndexOf(entry.ExeFile, '\0')));
            processes.Add(new CensusProcess((int)entry.ProcessId, (int)entry.ParentProcessId, StartTime(entry.ProcessId), name));
            entry.Size = Marshal.SizeOf<ProcessEntry>();
        }
        while (Process32Next(snapshot, ref entry));
        return processes;
    }

    /// <summary>The creation time as a FILETIME, or long.MaxValue when it cannot be read, so an
    /// unreadable parent never counts as an ancestor.</summary>
    private static long StartTime(uint pid)
    {
        using var process = OpenProcess(0x1000 /* PROCESS_QUERY_LIMITED_INFORMATION */, false, pid);
        return !process.IsInvalid && GetProcessTimes(process, out var created, out _, out _, out _) ? created : long.MaxValue;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry
    {
        public int Size;
        public uint Usage;
        public uint ProcessId;
        public nint DefaultHeapId;
        public uint ModuleId;
        public uint Threads;
        public uint ParentProcessId;
        public int PriorityClassBase;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 260)]
        public char[] ExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle CreateToolhelp32Snapshot(uint flags, uint processId);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "Process32FirstW")]
    private static extern bool Process32First(SafeFileHandle snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "Process32NextW")]
    private static extern bool Process32Next(SafeFileHandle snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint processId);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);
}
