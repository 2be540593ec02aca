using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LanteZo.Core.FileSystem;
using LanteZo.Core.State;

namespace LanteZo.App;

/// <summary>
/// Answers whether another live LanteZo instance uses the same recovery
/// authority. Raised Linux tokens need one exact administrative request because
/// kernel uid ownership cannot be crossed by an ordinary same-user process.
/// </summary>
internal static class RecoveryProcessCensus
{
    internal const string Argument = "--lantezo-recovery-process-census";
    private const string ReplyPrefix = "LanteZoRecoveryProcessCensusV1";
    private const int ReplyLimit = 4096;
    private static readonly TimeSpan AuthorizationLimit =
        TimeSpan.FromSeconds(90);

    /// <summary>
    /// A definite answer from the ordinary census, else from the optional
    /// administrator helper. An uncertain helper result is never read as no peer.
    /// </summary>
    internal static bool? OtherLanteZoRunning()
    {
        // A bounded transient ordinary failure can be followed by a definite
        // census. This does not authorise indefinite polling at startup.
        bool? ordinary() => RepeatUncertain(SingleInstance.OtherLanteZoRunning);
        return Decide(ordinary, OperatingSystem.IsLinux()
            ? AskAdministrator : null,
            OperatingSystem.IsWindows() && !WindowsTokenAuthority.IsHighIntegrity);
    }

    /// <summary>
    /// A definite ordinary answer always wins. An administrator result is returned as is, including
    /// null. With no administrator path, helperTakesCensus turns an uncertain result into false
    /// instead of null.
    /// </summary>
    internal static bool? Decide(
        Func<bool?> ordinary,
        Func<bool?>? administrator,
        bool helperTakesCensus)
    {
        var answer = ordinary();
        if (answer is not null) return answer;
        if (administrator is not null) return administrator();
        return helperTakesCensus ? false : (bool?)null;
    }

    private static bool PrivilegedCensus()
    {
        // Only uid 0 counts as privileged on Linux.
        if (OperatingSystem.IsLinux()) return UnixPermissions.CurrentUserId == 0;
        return OperatingSystem.IsWindows() && WindowsTokenAuthority.IsHighIntegrity;
    }

    /// <summary>Privileged tri-state census accepting exactly one parent pid and
    /// one 32-hex reply nonce. No GUI, config or application data is touched.</summary>
    internal static int RunHelper(string[] args)
    {
        // Exit code 2 means a rejected invocation and 3 means an uncertain census; only 0 writes a
        // reply. NumberStyles.None rejects signs and whitespace, so "-5" or " 12" fail to parse.
        if (!PrivilegedCensus() || args is not
            [
                Argument,
                var rawParent,
                var nonce
            ]
            || !int.TryParse(rawParent, NumberStyles.None,
                CultureInfo.InvariantCulture, out var parentPid)
            || parentPid <= 1 || parentPid == Environment.ProcessId
            || !ValidNonce(nonce))
            return 2;

        try
        {
            using var parent = Process.GetProcessById(parentPid);
            if (parent.HasExited) return 2;
            var tri = RepeatUncertain(
                () => SingleInstance.OtherLanteZoRunning(
                    parentProcessId: parentPid));
            if (tri is not { } running) return 3;
            Console.Out.WriteLine($"{ReplyPrefix}:{nonce}:" +
                (running ? "running" : "clear"));
            return 0;
        }
        catch (Exception ex) when (ex is ArgumentException
            or InvalidOperationException or System.ComponentModel.Win32Exception
            or IOException or UnauthorizedAccessException)
        {
            return 3;
        }
    }

    internal static bool? ParseReply(string reply, string nonce, int exitCode)
    {
        if (exitCode != 0 || !ValidNonce(nonce)) return null;
        var trimmed = reply.TrimEnd('\r', '\n');
        // The reply must carry this request's exact nonce and a known verdict. Only trailing CR/LF
        // is trimmed, so any extra text yields null.
        return trimmed == ReplyPrefix + ":" + nonce + ":clear" ? false
            : trimmed == ReplyPrefix + ":" + nonce + ":running" ? true : null;
    }

    /// <summary>Three attempts and no indefinite loop: a transient helper/peer
    /// scan failure may clear, while a persistent uncertain result stays unknown.</summary>
    internal static bool? RepeatUncertain(Func<bool?> census, Action? delay = null)
    {
        // There are at most three calls and two 100 ms pauses, so about 200 ms of sleeping in
        // total. No pause follows the last attempt.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (census() is { } definite) return definite;
            if (attempt < 2) (delay ?? (() => Thread.Sleep(100)))();
        }
        return null;
    }

    /// <summary>
    /// Accepts uppercase hex only, which matches Convert.ToHexString. Sixteen random bytes give the
    /// 32 characters.
    /// </summary>
    private static bool ValidNonce(string nonce)
        => nonce.Length == 32 && nonce.All(c => c is >= '0' and <= '9'
            or >= 'A' and <= 'F');

    private static bool? AskAdministrator()
    {
        // DevSkim: ignore DS162092. The invocation is an absolute Linux admin path, not a Zip Slip validation regex.
        const string admin = "/usr/bin/pkexec";
        if (!File.Exists(admin) ||
            Environment.ProcessPath is not { } exe) return null;
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        var startInfo = new ProcessStartInfo(admin)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add(exe);
        // Under the dotnet host the executable is dotnet itself, so the entry assembly must follow
        // as its first argument.
        if (Path.GetFileName(exe) == "dotnet")
        {
            var dll = Assembly.GetEntryAssembly()?.Location;
            // pkexec gets an absolute argv-safe DLL path, never a shell string.
            if (string.IsNullOrEmpty(dll) || !Path.IsPathFullyQualified(dll))
                return null;
            startInfo.ArgumentList.Add(dll);
        }
        startInfo.ArgumentList.Add(Argument);
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString(
            CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add(nonce);
        using var process = new Process { StartInfo = startInfo };
        try
        {
            // One 90 s deadline covers the authorisation prompt, the exit wait and both stream
            // reads.
            using var deadline = new CancellationTokenSource(AuthorizationLimit);
            if (!process.Start()) return null;
            var stdout = ReadBoundedAsync(process.StandardOutput, deadline.Token);
            // Stderr is drained as well so a full pipe cannot stall the helper.
            var stderr = ReadBoundedAsync(process.StandardError, deadline.Token);
            Task.WhenAll(process.WaitForExitAsync(deadline.Token), stdout, stderr)
                .GetAwaiter().GetResult();
            // Any nonzero exit yields null, never a "no peer" answer.
            return ParseReply(stdout.Result, nonce, process.ExitCode);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or IOException or InvalidOperationException or UnauthorizedAccessException
            or OperationCanceledException or InvalidDataException)
        {
            // A timed-out/cancelled helper is an authorisation failure.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
            catch (Exception inner) when (inner is System.ComponentModel.Win32Exception
                or InvalidOperationException) { }
            return null;
        }
    }

    private static async Task<string> ReadBoundedAsync(
        StreamReader reader, CancellationToken cancellation)
    {
        var result = new StringBuilder();
        var buffer = new char[512];
        int read;
        while ((read = await reader.ReadAsync(buffer, cancellation))
            is not 0)
        {
            // The check runs before appending, so exactly 4096 characters are allowed. Any excess
            // throws, and the caller then kills the helper and returns null.
            if (result.Length + read > ReplyLimit)
                throw new InvalidDataException(
                    "Recovery census reply exceeded its bound.");
            result.Append(buffer, 0, read);
        }
        return result.ToString();
    }
}
