/*
 * Entry points for sandboxed worker processes on Linux and macOS. They recognise the worker
 * command-line switches, hand the arguments to the platform isolation layer, and, inside its
 * startup callback, pick an assessment, transform or verify operation by name. An operation is
 * chosen only when the request's second element equals the startup nonce. The chosen operation
 * runs under the cancellation wrapper.
 */
using System.Buffers.Binary;

namespace LanteZo.Archives.Writing;

public static class ArchiveWorkerEntry
{
    /// <summary>
    /// True only on Linux and only for the two Linux switches; on other systems it is always false.
    /// </summary>
    public static bool IsLinuxArgument(string argument) =>
        OperatingSystem.IsLinux() && argument is
            "--archive-linux-launch" or
            "--archive-linux-worker";

    public static bool IsMacArgument(string argument) => OperatingSystem.IsMacOS() &&
        argument == "--archive-mac-worker";

    /// <summary>
    /// Returns 64 for a wrong platform, an empty argument list or an unknown request, and 65 when
    /// startup throws one of the four caught exception types.
    /// </summary>
    public static int RunLinux(string[] args)
    {
        if (!OperatingSystem.IsLinux() || args.Length == 0)
        {
            return 64;
        }
        if (args[0] == "--archive-linux-launch")
        {
            // The launch switch is passed straight to the launcher and skips the worker path and
            // its exception handling here.
            return LanteZo.Core.Archives.Linux.LinuxArchiveIsolation.RunLauncher(args);
        }
        try
        {
            return LanteZo.Core.Archives.Linux.LinuxArchiveIsolation.RunWorker(args,
                startup =>
                {
                    // The request is the argument slice from index 4 up to two before the end. For
                    // example, 8 arguments give indices 4 and 5.
                    var request = args[4..^2];
                    // The request must have exactly two elements, and the second must match the
                    // nonce in hyphenated "D" form; otherwise target is null and the switch yields
                    // no operation.
                    var target = request.Length == 2 && request[1] == startup.Nonce.ToString("D")
                        ? request[0]
                        : null;
                    // Linux accepts both protocol 1 and protocol 2 names, and the suffix only sets
                    // the version passed to the worker.
                    Func<Stream, Stream, CancellationToken, int>? operation = target switch
                    {
                        "archive-assess" => (input, output, ct) =>
                            ArchiveAssessmentWorker.RunAfterIsolation(
                                input, output, startup.Nonce, ct, 1),
                        "archive-assess-v2" => (input, output, ct) =>
                            ArchiveAssessmentWorker.RunAfterIsolation(
                                input, output, startup.Nonce, ct, 2),
                        "archive-transform" => (input, output, ct) =>
                            ArchiveTransformWorker.RunAfterIsolation(
                                input, output, startup.Nonce, ct, 1),
                        "archive-transform-v2" => (input, output, ct) =>
                            ArchiveTransformWorker.RunAfterIsolation(
                                input, output, startup.Nonce, ct, 2),
                        "archive-verify" => (input, output, ct) =>
                            ArchiveAssessmentWorker.RunVerificationAfterIsolation(
                                input, output, startup.Nonce, ct, 1),
                        "archive-verify-v2" => (input, output, ct) =>
                            ArchiveAssessmentWorker.RunVerificationAfterIsolation(
                                input, output, startup.Nonce, ct, 2),
                        _ => null
                    };
                    // The startup's cancellation descriptor is widened to long for the
                    // cancellation wrapper, which then runs the operation.
                    return operation is null
                        ? 64
                        : LanteZo.Core.Archives.ArchiveWorkerCancellation.Run(
                            (long)startup.CancellationDescriptor, operation);
                });
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or
            PlatformNotSupportedException or UnauthorizedAccessException)
        {
            // Only a fixed message is printed here; unlike the macOS path, the exception text is
            // not included.
            Console.Error.WriteLine(
                "The confined Linux archive worker could not start.");
            return 65;
        }
    }

    /// <summary>
    /// Uses the same exit codes as RunLinux, but takes the request from startup.Request rather than
    /// slicing args.
    /// </summary>
    public static int RunMac(string[] args)
    {
        if (!OperatingSystem.IsMacOS() || args.Length == 0)
        {
            return 64;
        }
        try
        {
            return LanteZo.Core.Archives.MacOS.MacArchiveIsolation.RunWorker(args, startup =>
            {
                // The list pattern needs exactly two elements, and the second must match the
                // nonce. Only protocol 2 names are recognised on macOS.
                Func<Stream, Stream, CancellationToken, int>? operation = startup.Request is [_, var nonce] &&
                    nonce == startup.Nonce.ToString("D")
                        ? startup.Request[0] switch
                        {
                            "archive-assess-v2" => (input, output, ct) =>
                                ArchiveAssessmentWorker.RunAfterIsolation(
                                    input, output, startup.Nonce, ct, 2),
                            "archive-transform-v2" => (input, output, ct) =>
                                ArchiveTransformWorker.RunAfterIsolation(
                                    input, output, startup.Nonce, ct, 2),
                            "archive-verify-v2" => (input, output, ct) =>
                                ArchiveAssessmentWorker.RunVerificationAfterIsolation(
                                    input, output, startup.Nonce, ct, 2),
                            _ => null
                        }
                        : null;
                return operation is null
                    ? 64
                    : LanteZo.Core.Archives.ArchiveWorkerCancellation.Run(
                        (long)startup.CancellationDescriptor, operation);
            });
        }
        catch (Exception exception) when (exception is IOException or ArgumentException or
            PlatformNotSupportedException or UnauthorizedAccessException)
        {
            // Writes the exception message to standard error after the fixed text, then exits with
            // 65.
            Console.Error.WriteLine("The sandboxed macOS archive worker could not start: " + exception.Message);
            return 65;
        }
    }
}
