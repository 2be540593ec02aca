/*
 * Answers whether another LanteZo process is running during Linux recovery, either through the
 * unprivileged census or through a root helper launched with pkexec. The caller builds the command
 * with RootCommand, runs it, and checks the helper's output with ParseReply against the nonce it
 * generated. The helper, RunHelper, validates the same three arguments, leaves the parent's pid
 * out of its census and prints one prefixed line. Both sides retry an inconclusive census through
 * Ordinary, and null at each stage means the answer is unknown.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.State;

/// <summary>
/// Privileged process census for Linux recovery repair.
/// </summary>
public static class LinuxRecoveryCensus
{
    /// <summary>
    /// Internal argument used by the authorized LanteZo helper.
    /// </summary>
    public const string Argument = "--lantezo-recovery-process-census";

    /// <summary>
    /// A reply line reads prefix:nonce:clear or prefix:nonce:running; a reply longer than 4096
    /// characters is rejected before it is compared.
    /// </summary>
    private const string ReplyPrefix = "LanteZoRecoveryProcessCensusV1";
    private const int ReplyLimit = 4096;

    /// <summary>
    /// Reads the same legacy census the app uses, retrying transient ambiguity.
    /// </summary>
    public static bool? Ordinary(
        Func<bool?>? census = null,
        Action? delay = null)
    {
        census ??= LinuxLegacyProcessCensus.OtherLanteZoRunning;
        // Up to three attempts with a pause between them, 100 ms each by default, so a census that
        // keeps answering null costs about 200 ms before null is returned.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var value = census();
            if (value is not null) { return value; }
            if (attempt < 2) { (delay ?? (static () => Thread.Sleep(100)))(); }
        }

        return null;
    }

    /// <summary>
    /// Builds a pkexec command for LanteZo's own already-authorized process.
    /// </summary>
    public static (string FileName, IReadOnlyList<string> Arguments, string Nonce)? RootCommand(
        string program,
        string? entryAssembly,
        string pkexec = "/usr/bin/pkexec")
    {
        if (!File.Exists(pkexec)
            || string.IsNullOrEmpty(program)
            || !Path.IsPathFullyQualified(program)) { return null; }

        var arguments = new List<string> { program };
        // Under the dotnet host the entry assembly must follow it, so the helper starts the same
        // app.
        if (Path.GetFileName(program) == "dotnet")
        {
            if (string.IsNullOrEmpty(entryAssembly)
                || !Path.IsPathFullyQualified(entryAssembly)) { return null; }
            arguments.Add(entryAssembly);
        }

        // 16 random bytes become 32 uppercase hex characters, the exact shape ValidNonce demands.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        // The helper receives this process's pid so it can check that the pid is alive and leave
        // it out of its census.
        arguments.AddRange([
            Argument,
            Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
            nonce
        ]);
        return (pkexec, arguments, nonce);
    }

    /// <summary>Parses one bounded privileged reply.</summary>
    public static bool? ParseReply(string? reply, string nonce, int exitCode)
    {
        if (exitCode != 0 || reply is null || reply.Length > ReplyLimit || !ValidNonce(nonce)) { return null; }
        var line = reply.TrimEnd('\r', '\n');
        // Only an exact line with this nonce counts; a reply carrying another nonce or extra text
        // parses as null.
        if (line == $"{ReplyPrefix}:{nonce}:clear") { return false; }
        return line == $"{ReplyPrefix}:{nonce}:running" ? true : null;
    }

    /// <summary>Runs the helper mode if the current account is real root.</summary>
    public static int RunHelper(
        string[] args,
        TextWriter output,
        Func<int, bool?>? census = null,
        bool? root = null)
    {
        // Callers may force root; otherwise the platform must be Linux with a current user id of
        // 0. The parent pid must exceed 1 and differ from the helper's own pid.
        if ((root ?? OperatingSystem.IsLinux() && UnixPermissions.CurrentUserId == 0)
            && args is [var mode, var raw, var nonce]
            && mode == Argument
            && int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var parentPid)
            && parentPid > 1
            && parentPid != Environment.ProcessId
            && ValidNonce(nonce))
        {
            try
            {
                using (var parent = Process.GetProcessById(parentPid))
                {
                    // A parent that has already exited gets exit code 2, the same code as rejected
                    // arguments.
                    if (parent.HasExited) { return 2; }
                }

                census ??= excluded => LinuxLegacyProcessCensus.OtherLanteZoRunning(
                    excludedProcessId: excluded);
                // Exit code 3 marks an inconclusive census or a failed query; only exit code 0
                // comes with a reply line, which ParseReply also requires.
                var value = Ordinary(() => census(parentPid));
                if (value is null) { return 3; }
                output.WriteLine($"{ReplyPrefix}:{nonce}:{(value.Value ? "running" : "clear")}");
                output.Flush();
                return 0;
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
                or System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException) { return 3; }
        }

        return 2;
    }

    /// <summary>
    /// Exactly 32 characters from 0-9 and uppercase A-F; lowercase hex is rejected.
    /// </summary>
    private static bool ValidNonce(string nonce) => nonce.Length == 32
        && nonce.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F');
}
