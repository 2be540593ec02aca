/*
 * Runs one archive worker inside its own cgroup and exposes its pipes, exit state and resource use
 * to the archive job code. Start launches the child from a dedicated owner thread, binds it to a
 * pidfd, writes the nonce authorization to its standard input and hands the instance back through
 * a task. After that the owner thread blocks until disposal releases it. Kill stops the cgroup and
 * then signals through the pidfd, and DisposeAsync runs Finish once: it kills, waits for exit and
 * for the standard-error drain, captures exit code, CPU and memory figures, then releases and
 * joins the owner thread. The gate lock orders disposal against the property readers, which switch
 * to the captured values once disposed is set.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using LanteZo.Core.FileSystem;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.Archives.Linux;

internal sealed class LinuxArchiveProcess : IArchiveWorkerProcess, IAsyncDisposable
{
    private readonly Process process;
    private readonly LinuxArchiveCgroup group;
    private readonly SafeFileHandle pidfd;
    /// <summary>
    /// The thread that started the child; it stays parked on release until Finish sets it, and is
    /// then joined.
    /// </summary>
    private readonly Thread owner;
    private readonly ManualResetEventSlim release;
    private readonly Task<string> errorDrain;
    /// <summary>
    /// Write end of the cancellation pipe; the child holds the read end, so disposing this end is
    /// the cancellation signal.
    /// </summary>
    private readonly AnonymousPipeServerStream cancellation;
    private readonly object gate = new();
    /// <summary>
    /// Finish task shared by every DisposeAsync call, so teardown runs only once.
    /// </summary>
    private Task? disposing;
    private bool disposed;
    private uint finalExit;
    private TimeSpan finalCpu;
    /// <summary>
    /// Set to 1 by the standard-error drain once output passes 65536 bytes; it is set with
    /// Interlocked and read with Volatile because the drain runs outside the lock.
    /// </summary>
    private int errorExceeded;
    /// <summary>
    /// First failure met while stopping; Kill records it and Finish rethrows it wrapped.
    /// </summary>
    private Exception? stopFailure;

    internal int ProcessId { get; }
    internal string ControlPath => group.Path;
    internal string FinalMemoryEvents { get; private set; } = "";
    internal string FinalMemoryPeak { get; private set; } = "";
    internal Task<string> ErrorForQualification => errorDrain;
    public Stream Input => process.StandardInput.BaseStream;
    public Stream Output => process.StandardOutput.BaseStream;
    public bool HasExited { get { lock (gate) return disposed || process.HasExited; } }
    /// <summary>
    /// After disposal the captured code is returned; the int-to-uint cast keeps the bit pattern, so
    /// -1 becomes 4294967295.
    /// </summary>
    public uint ExitCode { get { lock (gate) return (uint)(disposed ? (int)finalExit : process.ExitCode); } }
    public TimeSpan TotalProcessorTime { get { lock (gate) return disposed ? finalCpu : Cpu(); } }
    public bool ErrorLimitExceeded => Volatile.Read(in errorExceeded) != 0;
    /// <summary>The cgroup recorded an out-of-memory event; after disposal the captured events answer.</summary>
    public bool MemoryLimitExceeded { get { lock (gate) return OutOfMemory(disposed ? FinalMemoryEvents : group.ReadControl("memory.events")); } }

    private LinuxArchiveProcess(
        Process process,
        LinuxArchiveCgroup group,
        SafeFileHandle pidfd,
        Thread owner,
        ManualResetEventSlim release,
        AnonymousPipeServerStream cancellation)
    {
        this.process = process;
        this.group = group;
        this.pidfd = pidfd;
        this.owner = owner;
        this.release = release;
        ProcessId = process.Id;
        // Draining starts at construction, so a child that writes a lot of error output cannot
        // block on a full standard-error pipe.
        errorDrain = DrainError();
        this.cancellation = cancellation;
    }

    internal static LinuxArchiveProcess Start(
        string executable,
        Guid nonce,
        TimeSpan cpuLimit,
        IReadOnlyList<string> workerArguments,
        bool qualificationDiagnostics = false)
    {
        if (!OperatingSystem.IsLinux())
        {
            throw new PlatformNotSupportedException();
        }
        // Example bounds: a 30-second CPU limit passes, while 500 ms or 3 hours throws, as does a
        // 59th argument, an argument over 4096 characters or one containing NUL.
        if (nonce == Guid.Empty
            || cpuLimit < TimeSpan.FromSeconds(1) || cpuLimit > TimeSpan.FromHours(2)
            || workerArguments.Count > 58
            || workerArguments.Any(static a =>
                a is null || a.Length > 4096 || a.IndexOf('\0') >= 0))
        {
            throw new ArgumentException("A fixed bounded Linux archive launch is required.");
        }
        // The bundle is validated before the cgroup is created, so a bad bundle leaves no cgroup
        // behind.
        var assets = LinuxArchiveIsolation.ValidateBundle(executable);
        var group = LinuxArchiveCgroup.Create(nonce);
        // Continuations run asynchronously so that completing the task does not run caller code on
        // the owner thread before it reaches release.Wait.
        var ready = new TaskCompletionSource<LinuxArchiveProcess>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new ManualResetEventSlim();
        // The pidfd is intentionally opened by this owner thread so that the
        // kernel task is a parent of the process and retains process-exit
        // claim rights without prctl or subreaper ceremony.
        Thread? owner = null;
        owner = new Thread(() =>
        {
            Process? child = null;
            SafeFileHandle? descriptor = null;
            AnonymousPipeServerStream? cancellation = null;
            try
            {
                var info = ArchiveWorkerStart.Info(executable, assets.Root, "--archive-linux-launch", nonce, cpuLimit,
                    workerArguments);
                if (qualificationDiagnostics)
                {
                    info.Environment["LANTEZO_ARCHIVE_LINUX_QUAL_DIAGNOSTICS"] = "1";
                }
                cancellation = new AnonymousPipeServerStream(
                    PipeDirection.Out,
                    HandleInheritability.Inheritable);
                info.ArgumentList.Add("--archive-cancellation-handle");
                info.ArgumentList.Add(cancellation.GetClientHandleAsString());
                child = Process.Start(info)
                    ?? throw LinuxArchiveNative.Unavailable("The Linux archive launcher did not start.");
                // Dropping the parent's copy of the read end leaves the child as its only holder,
                // so closing the write end later gives the child end of file.
                cancellation.DisposeLocalCopyOfClientHandle();
                // The pidfd is opened right after the start, from this owner thread; if it cannot
                // be opened the launch is aborted through the catch below.
                var pidfd = LinuxArchiveNative.Syscall(434 /* pidfd_open */, child.Id, 0, 0, 0, 0, 0);
                if (pidfd < 0)
                {
                    throw LinuxArchiveNative.Unavailable(
                        "The Linux archive worker could not be bound to a native process descriptor.");
                }
                descriptor = new SafeFileHandle((nint)pidfd, true);
                var result = new LinuxArchiveProcess(child, group, descriptor, owner!, release, cancellation);
                // The authorization is sent only after the instance exists, so standard error is
                // already being drained, and it is flushed before the caller receives the result.
                child.StandardInput.BaseStream.Write(LinuxArchiveIsolation.Authorization(nonce));
                child.StandardInput.BaseStream.Flush();
                ready.SetResult(result);
                // The owner thread stays alive here until Finish sets release.
                release.Wait();
            }
            catch (Exception failure)
            {
                // On failure, teardown mirrors Finish: close stdin, kill the cgroup, send SIGKILL
                // through the pidfd, wait for exit, dispose the handles, and keep the cgroup for
                // review if it cannot be removed. Each secondary error is folded into an
                // AggregateException together with the original.
                try { child?.StandardInput.Close(); }
                catch (Exception e) when (e is IOException or InvalidOperationException)
                { failure = new AggregateException(failure, e); }
                try { group.Kill(); }
                catch (IOException groupFailure) { failure = new AggregateException(failure, groupFailure); }
                if (descriptor is not null)
                {
                    LinuxArchiveNative.Syscall(424 /* pidfd_send_signal */, descriptor.DangerousGetHandle(), 9, 0, 0, 0, 0);
                }
                try { child?.WaitForExit(); }
                catch (Exception s) when (s is InvalidOperationException or System.ComponentModel.Win32Exception)
                { failure = new AggregateException(failure, s); }
                cancellation?.Dispose();
                descriptor?.Dispose();
                child?.Dispose();
                try { group.Dispose(); }
                catch (IOException groupFailure)
                {
                    group.RetainForReview();
                    failure = new AggregateException(failure, groupFailure);
                }
                ready.TrySetException(failure);
            }
        })
        {
            IsBackground = true,
            Name = "LanteZo archive process owner"
        };
        try
        {
            owner.Start();
            // The calling thread blocks until the owner thread either publishes the instance or
            // fails; on failure the caller also disposes release and the cgroup before rethrowing.
            return ready.Task.GetAwaiter().GetResult();
        }
        catch
        {
            release.Dispose();
            group.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Stops the whole cgroup first and then sends SIGKILL to the child through its pidfd; failures
    /// are recorded in stopFailure, first one kept, rather than thrown, and nothing happens after
    /// disposal.
    /// </summary>
    public void Kill()
    {
        lock (gate)
        {
            if (disposed)
            {
                return;
            }
            try
            {
                group.Kill();
            }
            catch (IOException failure)
            {
                stopFailure ??= failure;
            }
            // pidfd_send_signal is deliberately identity-checked. A worker
            // that has already gone (ESRCH) is not reported as a failure.
            if (LinuxArchiveNative.Syscall(424 /* pidfd_send_signal */, pidfd.DangerousGetHandle(), 9, 0, 0, 0, 0) != 0
                && Marshal.GetLastPInvokeError() != 3 /* ESRCH */)
            {
                stopFailure ??= LinuxArchiveNative.Unavailable(
                    "The archive worker could not be stopped through its process descriptor.");
            }
        }
    }

    // Unlike Kill, this only closes the worker's cancellation pipe.
    public void RequestCancellation()
    {
        lock (gate)
        {
            if (!disposed)
            {
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Every call returns the same Finish task, and the lock makes sure concurrent callers create
    /// only one.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            return new ValueTask(disposing ??= Finish());
        }
    }

    private async Task Finish()
    {
        // Kill runs before the wait so that exit does not depend on the worker; any failures it
        // records surface at the end.
        Kill();
        await process.WaitForExitAsync().ConfigureAwait(false);
        Exception? failure = null;
        try
        {
            // The drain ends only at end of file on standard error, so awaiting it makes the
            // retained text complete before the final figures are captured.
            await errorDrain.ConfigureAwait(false);
            lock (gate)
            {
                finalExit = (uint)process.ExitCode;
                finalCpu = Cpu();
                // Memory and CPU figures are read before group.Dispose, since they come from the
                // cgroup's control files.
                FinalMemoryEvents = group.ReadControl("memory.events");
                FinalMemoryPeak = group.ReadControl("memory.peak");
                group.Dispose();
                disposed = true;
                if (stopFailure is not null)
                {
                    failure = stopFailure;
                }
            }
        }
        catch (Exception e)
        {
            // Any failure while capturing figures or removing the cgroup keeps the cgroup for
            // review and is rethrown after cleanup.
            failure = e;
            group.RetainForReview();
        }
        finally
        {
            // Disposed is set here even after a failure, so the properties then answer from the
            // captured values, which may still be empty; an empty FinalMemoryEvents reports no
            // out-of-memory event.
            lock (gate)
            {
                finalExit = (uint)process.ExitCode;
                disposed = true;
            }
            cancellation.Dispose();
            // Setting release lets the owner thread return from its wait; the thread is joined
            // before release is disposed because it is still using the event.
            release.Set();
            owner.Join();
            release.Dispose();
            pidfd.Dispose();
            process.Dispose();
        }
        // Any failure, including one recorded by Kill, is raised as an IOException that names the
        // cgroup path.
        if (failure is not null)
        {
            throw new IOException(
                "The archive worker stopped with an unresolved native-control failure: "
                + ControlPath,
                failure);
        }
    }

    /// <summary>
    /// True when an "oom" or "oom_kill" line has a count above zero; "oom_kill 1" matches, while
    /// "oom_kill 0" and "oom_group_kill 1" do not.
    /// </summary>
    private static bool OutOfMemory(string events) => events.Split('\n').Any(line =>
        (line.StartsWith("oom ", StringComparison.Ordinal) || line.StartsWith("oom_kill ", StringComparison.Ordinal))
        && long.TryParse(line.AsSpan(line.IndexOf(' ') + 1), NumberStyles.None, CultureInfo.InvariantCulture, out var count)
        && count > 0);

    /// <summary>
    /// Reads usage_usec from the cgroup's cpu.stat, so the time covers every process in the group;
    /// microseconds times ten gives 100 ns ticks, so 2500000 becomes 25000000 ticks, which is 2.5
    /// seconds. Overflow or a missing line throws.
    /// </summary>
    private TimeSpan Cpu()
    {
        foreach (var line in group.ReadControl("cpu.stat").Split('\n'))
        {
            if (line.StartsWith("usage_usec ", StringComparison.Ordinal)
                && long.TryParse(line.AsSpan(11), NumberStyles.None,
                    CultureInfo.InvariantCulture, out var microseconds)
                && microseconds >= 0)
            {
                return TimeSpan.FromTicks(checked(microseconds * 10));
            }
        }
        throw LinuxArchiveNative.Unavailable("The archive worker's native CPU accounting is unavailable.");
    }

    private async Task<string> DrainError()
    {
        // Keeps the first 16384 bytes of standard error and reads on to end of file after that;
        // the running total saturates at 65537, and the first time it passes 65536 the flag is set
        // and Kill is called once.
        var buffer = new byte[4096];
        using var retained = new MemoryStream();
        var total = 0;
        while (true)
        {
            var read = await process.StandardError.BaseStream.ReadAsync(buffer).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            var keep = Math.Min(read, Math.Max(0, 16384 - (int)retained.Length));
            if (keep > 0)
            {
                retained.Write(buffer, 0, keep);
            }
            total = Math.Min(65537, total + read);
            if (total > 65536
                && Interlocked.Exchange(ref errorExceeded, 1) == 0)
            {
                Kill();
            }
        }
        // Uses the replacing UTF-8 decoder, so a character cut at the 16384-byte boundary becomes
        // a replacement character instead of throwing.
        return Encoding.UTF8.GetString(retained.ToArray());
    }
}
