using System.ComponentModel;
using System.Diagnostics;

namespace LanteZo.Terminal;

/// <summary>
/// Hands one check to a copy of this program that the local administrator approval (pkexec) runs,
/// and says in words why a hand-off did not succeed. The copy answers through its exit code.
/// </summary>
internal static class LocalHandoff
{
    /// <summary>Why a hand-off failed: the approval's or helper's exit code (null when nothing ran) and what it wrote.</summary>
    internal sealed record Error(int? ExitCode, string Detail);

    /// <summary>
    /// Runs <paramref name="program"/> with <paramref name="arguments"/> under pkexec, writing
    /// <paramref name="input"/> to it, and waits for it. True only on exit code 0.
    /// </summary>
    internal static bool TryPrompt(string? program, string[] arguments, string input, out Error error)
    {
        error = null!;
        if (string.IsNullOrEmpty(program))
        {
            error = new Error(null, "the program's own path is unknown");
            return false;
        }
        var start = new ProcessStartInfo("pkexec")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(program);
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start) ?? throw new IOException("pkexec did not start.");
            var output = process.StandardOutput.ReadToEndAsync();
            var problem = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input);
            process.StandardInput.Close();
            process.WaitForExit();
            if (process.ExitCode == 0) return true;
            var detail = problem.GetAwaiter().GetResult().Trim();
            error = new Error(process.ExitCode, detail.Length > 0 ? detail : output.GetAwaiter().GetResult().Trim());
            return false;
        }
        catch (Exception ex) when (ex is Win32Exception or IOException or InvalidOperationException)
        {
            error = new Error(null, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// The reason, as escaped status text, that <paramref name="name"/> was not read. pkexec exits
    /// with 126 when the approval was dismissed and 127 when it was not granted.
    /// </summary>
    internal static string Message(Error? error, string name) => error switch
    {
        null => "this account cannot read " + TerminalText.Evidence(name) + ".",
        { ExitCode: 126 } => "the approval was dismissed.",
        { ExitCode: 127 } => "the approval was not granted.",
        { ExitCode: null } => "the approval could not be asked: " + TerminalText.Evidence(error.Detail),
        _ => "the device check failed" + (error.Detail.Length > 0 ? ": " + TerminalText.Evidence(error.Detail) : "."),
    };
}
