using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

namespace LanteZo.Core.Archives.MacOS;

/// <summary>
/// The host's side of one sandboxed macOS archive worker: the bundle's launcher is started with
/// the launch facts, applies the worker's limits and turns itself into the worker, which checks
/// every one of them again (MacArchiveIsolation.RunWorker) before it reads a byte.
/// </summary>
internal sealed class MacArchiveProcess : IArchiveWorkerProcess
{
    private readonly Process process;
    private readonly AnonymousPipeServerStream cancellation;
    private readonly Task<string> errorDrain;
    private readonly object gate = new();
    private Task? disposing;
    private bool disposed;
    private uint finalExit;
    private TimeSpan finalCpu;
    private TimeSpan lastCpu;
    private int errorExceeded;

    internal Task<string> ErrorForQualification => errorDrain;
    public Stream Input => process.StandardInput.BaseStream;
    public Stream Output => process.StandardOutput.BaseStream;
    public bool HasExited { get { lock (gate) return disposed || process.HasExited; } }
    public uint ExitCode { get { lock (gate) return disposed ? finalExit : (uint)process.ExitCode; } }
    public TimeSpan TotalProcessorTime { get { lock (gate) return disposed ? finalCpu : Cpu(); } }
    public bool ErrorLimitExceeded => Volatile.Read(in errorExceeded) != 0;
    /// <summary>
    /// macOS gives the worker no kernel memory bound that reports an event; its managed heap limit
    /// fails inside the worker, which the host sees as a failed exit.
    /// </summary>
    public bool MemoryLimitExceeded => false;

    private MacArchiveProcess(Process process, AnonymousPipeServerStream cancellation)
    {
        this.process = process;
        this.cancellation = cancellation;
        // Draining starts at once, so a full error pipe cannot stall the worker.
        errorDrain = DrainError();
    }

    /// <summary>The launcher the bundle holds next to the application executable.</summary>
    internal static string LauncherPath(string executable) =>
        Path.Combine(Path.GetDirectoryName(executable)
            ?? throw new ArgumentException("An absolute application worker is required.", nameof(executable)),
            MacArchiveIsolation.LauncherFileName);

    /// <summary>Why no worker can start from this executable's bundle; null when the launcher is in place.</summary>
    internal static string? BundleProblem(string executable)
    {
        if (!OperatingSystem.IsMacOS()) return ArchiveJobAvailability.Unqualified.Reason;
        if (!Path.IsPathFullyQualified(executable)) return "The macOS archive executable must be an exact local package path.";
        var launcher = LauncherPath(executable);
        try
        {
            var info = new FileInfo(launcher);
            // A link could lead anywhere; only the bundle's own regular file is started.
            return info.Exists && info.LinkTarget is null
                ? null
                : "This macOS archive route requires the bundle's sandboxed archive worker.";
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return "This macOS archive route requires the bundle's sandboxed archive worker.";
        }
    }

    internal static MacArchiveProcess Start(
        string executable, Guid nonce, TimeSpan cpuLimit, IReadOnlyList<string> workerArguments)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException();
        // The same bounds the worker's startup parse enforces: a nonce, 1 s to 2 h of CPU and 1
        // to MaximumRequest request arguments without NUL or over 4096 characters.
        if (nonce == Guid.Empty
            || cpuLimit < TimeSpan.FromSeconds(1) || cpuLimit > TimeSpan.FromHours(2)
            || workerArguments.Count is < 1 or > MacArchiveIsolation.MaximumRequest
            || workerArguments.Any(static a => a is null || a.Length > 4096 || a.IndexOf('\0') >= 0))
        {
            throw new ArgumentException("A fixed bounded macOS archive launch is required.");
        }
        if (BundleProblem(executable) is { } problem) throw MacArchiveIsolation.Unavailable(problem);
        var launcher = LauncherPath(executable);
        var info = ArchiveWorkerStart.Info(launcher, Path.GetDirectoryName(launcher)!, MacArchiveIsolation.LauncherArgument,
            nonce, cpuLimit, workerArguments);
        // The worker holds the read end only; closing this write end is its cancellation.
        var cancellation = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable);
        Process? child = null;
        try
        {
            info.ArgumentList.Add(ArchiveWorkerCancellation.Argument);
            info.ArgumentList.Add(cancellation.GetClientHandleAsString());
            child = Process.Start(info)
                ?? throw MacArchiveIsolation.Unavailable("The macOS archive launcher did not start.");
            cancellation.DisposeLocalCopyOfClientHandle();
            return new MacArchiveProcess(child, cancellation);
        }
        catch
        {
            try { if (child is { HasExited: false }) child.Kill(); }
            catch (InvalidOperationException) { }
            child?.Dispose();
            cancellation.Dispose();
            throw;
        }
    }

    public void Kill()
    {
        lock (gate)
        {
            if (disposed) return;
            // A worker that has already gone is not a failure.
            try { process.Kill(); }
            catch (InvalidOperationException) { }
        }
    }

    public void RequestCancellation()
    {
        lock (gate)
        {
            if (!disposed) cancellation.Dispose();
        }
    }

    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            // Every call shares one Finish, so cleanup never runs twice.
            return new ValueTask(disposing ??= Finish());
        }
    }

    private async Task Finish()
    {
        Kill();
        await process.WaitForExitAsync().ConfigureAwait(false);
        try { await errorDrain.ConfigureAwait(false); }
        finally
        {
            lock (gate)
            {
                finalExit = (uint)process.ExitCode;
                finalCpu = Cpu();
                disposed = true;
            }
            cancellation.Dispose();
            process.Dispose();
        }
    }

    private TimeSpan Cpu()
    {
        try { return lastCpu = process.TotalProcessorTime; }
        catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // Once the worker is gone its use can no longer be read; the last reading stands, and
            // the launch's exact kernel CPU limit stopped the worker at the allowance anyway.
            return lastCpu;
        }
    }

    private async Task<string> DrainError()
    {
        var buffer = new byte[4096];
        using var retained = new MemoryStream();
        var total = 0;
        while (true)
        {
            var read = await process.StandardError.BaseStream.ReadAsync(buffer).ConfigureAwait(false);
            if (read == 0) break;
            // At most 16384 bytes are kept; reading goes on to end of file.
            var keep = Math.Min(read, Math.Max(0, 16384 - (int)retained.Length));
            if (keep > 0) retained.Write(buffer, 0, keep);
            // Past 65536 bytes of diagnostics the worker is stopped, once.
            total = Math.Min(65537, total + read);
            if (total > 65536 && Interlocked.Exchange(ref errorExceeded, 1) == 0) Kill();
        }
        return Encoding.UTF8.GetString(retained.ToArray());
    }
}
