/*
 * Validates the hidden worker command line, confirms the current process runs in its Windows
 * AppContainer, and then lets the cancellation channel run the selected assessment, verification
 * or transform worker on the streams it supplies. Exit code 64 signals a malformed command line;
 * 65 signals a platform, isolation or channel failure. Linux and macOS worker modes are only
 * forwarded to ArchiveWorkerEntry.
 */
using System;
using System.Globalization;
using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
using LanteZo.Platform.Windows.Shell;

namespace LanteZo.App.Services;

/// <summary>Hidden helper mode for archive format work. The worker runs only after
/// verifying its AppContainer isolation; archive I/O stays on the streams handed over by the
/// cancellation channel.</summary>
internal static class ArchiveWorker
{
    public const string Argument = "--archive-worker";
    public const string VerificationArgument = "--archive-verify-worker";
    public const string TransformArgument = "--archive-transform-worker";
    /// <summary>
    /// The -v2 variants select the same workers as their plain counterparts, but pass 2 instead of
    /// 1 as the workers' final argument.
    /// </summary>
    public const string SecretArgument = "--archive-worker-v2";
    public const string SecretVerificationArgument = "--archive-verify-worker-v2";
    public const string SecretTransformArgument = "--archive-transform-worker-v2";

    public static bool IsArgument(string argument)
    {
        return argument == Argument || argument == VerificationArgument ||
            argument == TransformArgument || argument == SecretArgument ||
            argument == SecretVerificationArgument || argument == SecretTransformArgument;
    }

    public static bool IsLinuxArgument(string argument)
    {
        return ArchiveWorkerEntry.IsLinuxArgument(argument);
    }

    public static int RunLinux(string[] args)
    {
        return ArchiveWorkerEntry.RunLinux(args);
    }

    public static bool IsMacArgument(string argument)
    {
        return ArchiveWorkerEntry.IsMacArgument(argument);
    }

    public static int RunMac(string[] args)
    {
        return ArchiveWorkerEntry.RunMac(args);
    }

    public static int Run(string[] args)
    {
        // Expects exactly mode, nonce, capability and two cancellation-channel values. The
        // capability must be 16 hex digits that match its own uppercase X16 formatting, so
        // "00000000000000ff" parses but fails the round trip and is rejected.
        if (args.Length != 5 || !IsArgument(args[0]) ||
            !Guid.TryParseExact(args[1], "D", out Guid nonce) || nonce == Guid.Empty ||
            args[2].Length != 16 || !ulong.TryParse(args[2], NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture, out ulong capability) ||
            args[2] != capability.ToString("X16", CultureInfo.InvariantCulture))
            return 64;
        long cancellationPid;
        try
        {
            // Argument errors from parsing the channel values are treated as a malformed command
            // line, like the checks above.
            cancellationPid = ArchiveWorkerCancellation.Parse(args[3], args[4]);
        }
        catch (ArgumentException)
        {
            return 64;
        }
        if (!OperatingSystem.IsWindows())
            return 65;
        // The parsed capability is handed over as a signed value, and the worker does nothing
        // further unless isolation is confirmed.
        if (!ArchiveAppContainer.TryVerifyCurrentProcess(out string failure, (long)capability))
        {
            Console.Error.WriteLine(failure);
            return 65;
        }
        try
        {
            // The worker's return value becomes the process exit code; input and output are the
            // streams handed over by the channel, not the console.
            return ArchiveWorkerCancellation.Run(cancellationPid, (input, output, ct) =>
            {
                switch (args[0])
                {
                    case TransformArgument:
                        return ArchiveTransformWorker.RunAfterIsolation(input, output, nonce, ct, 1);
                    case SecretTransformArgument:
                        return ArchiveTransformWorker.RunAfterIsolation(input, output, nonce, ct, 2);
                    case VerificationArgument:
                        return ArchiveAssessmentWorker.RunVerificationAfterIsolation(input, output, nonce, ct, 1);
                    case SecretVerificationArgument:
                        return ArchiveAssessmentWorker.RunVerificationAfterIsolation(input, output, nonce, ct, 2);
                    case SecretArgument:
                        return ArchiveAssessmentWorker.RunAfterIsolation(input, output, nonce, ct, 2);
                    // The plain Argument mode falls through to assessment with value 1.
                    default:
                        return ArchiveAssessmentWorker.RunAfterIsolation(input, output, nonce, ct, 1);
                }
            });
        }
        catch (Exception ex) when (ex is System.IO.IOException ||
            ex is ArgumentException || ex is System.UnauthorizedAccessException)
        {
            Console.Error.WriteLine("The archive worker cancellation channel is unavailable.");
            return 65;
        }
    }

}
