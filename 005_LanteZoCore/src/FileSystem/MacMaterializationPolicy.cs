/*
 * Runs a metadata read with this thread's dataless-file materialization I/O policy switched to
 * Off, then puts the earlier policy back. Because the policy is set at thread scope, Run does the
 * work inline on a DeviceIoScheduler device worker and otherwise on a fresh background thread that
 * it blocks on. Apply reads the policy, changes it only when needed, calls read and restores it in
 * a finally block. Setup failures, reads that would download, and failed restores are reported
 * through the unavailable callback with a Failure and a message. Cancellation is thrown instead.
 */
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using LanteZo.Core.Threading;

namespace LanteZo.Core.FileSystem;

internal static partial class MacMaterializationPolicy
{
    // getiopolicy_np/setiopolicy_np per bsd/sys/resource.h.
    internal const int Off = 1, Required = 11;
    internal const uint DatalessFlag = 0x40000000;
    internal const string RequiredReason = "This metadata would require downloading the item or resolving a dataless parent.";

    private const int MaterializeDatalessFiles = 3;
    private const int ThreadScope = 1;

    [LibraryImport("libc", EntryPoint = "getiopolicy_np", SetLastError = true)]
    private static partial int GetIoPolicy(int type, int scope);

    [LibraryImport("libc", EntryPoint = "setiopolicy_np", SetLastError = true)]
    private static partial int SetIoPolicy(int type, int scope, int policy);

    internal static int Get() => GetIoPolicy(MaterializeDatalessFiles, ThreadScope);

    internal static int Set(int policy) => SetIoPolicy(MaterializeDatalessFiles, ThreadScope, policy);

    internal enum Failure { PolicyUnavailable, WouldMaterialize, RestoreFailed }

    internal static T Run<T>(CancellationToken ct, Func<T> read, Func<Failure, string, T> unavailable) where T : class
    {
        ct.ThrowIfCancellationRequested();
        // Device workers can take the policy change directly, because Apply restores it afterwards
        // or retires the worker.
        if (DeviceIoScheduler.IsDeviceWorker)
        {
            return Apply(ct, read, unavailable);
        }

        T? observed = null;
        ExceptionDispatchInfo? failure = null;
        // A dedicated thread keeps the policy change confined to a thread that ends right after
        // the read.
        var thread = new Thread(() =>
        {
            try
            {
                observed = Apply(ct, read, unavailable);
            }
            catch (Exception error)
            {
                failure = ExceptionDispatchInfo.Capture(error);
            }
        })
        {
            IsBackground = true,
            Name = "LanteZo macOS metadata",
        };
        thread.Start();
        thread.Join();
        // Rethrows any exception from the worker thread on the caller with its original stack
        // trace.
        failure?.Throw();
        return observed!;
    }

    private static T Apply<T>(CancellationToken ct, Func<T> read, Func<Failure, string, T> unavailable) where T : class
    {
        ct.ThrowIfCancellationRequested();
        int original;
        try
        {
            original = Get();
            // Short-circuit: a negative Get result fails at once, and Set is called only when the
            // policy is not already Off.
            if (original < 0 || original != Off && Set(Off) != 0)
            {
                return unavailable(Failure.PolicyUnavailable,
                    "LanteZo could not disable downloads on this inspection thread.");
            }
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            return unavailable(Failure.PolicyUnavailable,
                "This system does not provide the non-downloading metadata policy.");
        }

        var restored = true;
        T result;
        try
        {
            ct.ThrowIfCancellationRequested();
            result = read();
        }
        catch (IOException error) when (error.HResult == Required)
        {
            result = unavailable(Failure.WouldMaterialize, RequiredReason);
        }
        finally
        {
            // The restore is needed only when Apply changed the policy.
            if (original != Off)
            {
                restored = false;
                try { restored = Set(original) == 0; }
                catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException) { }
                // This device worker still carries the changed policy, so it is handed to
                // RetireCurrentWorker.
                if (!restored && DeviceIoScheduler.IsDeviceWorker)
                {
                    DeviceIoScheduler.RetireCurrentWorker();
                }
            }
        }
        // Checked only after the restore, so cancellation never leaves the policy switched.
        ct.ThrowIfCancellationRequested();
        return restored ? result : unavailable(Failure.RestoreFailed,
            "LanteZo could not restore the inspection thread's original policy.");
    }
}
