using System.Diagnostics;

namespace LanteZo.Terminal;

/// <summary>The real probes - Windows console mode, terminfo, and tmux display.</summary>
internal sealed class SystemColorDepthProbes : IColorDepthProbes
{
    internal static readonly SystemColorDepthProbes Instance = new SystemColorDepthProbes();

    /// <summary>
    /// Windows console with virtual-terminal processing. Build 15063 is Windows 10 1703,
    /// the first with VT sequences at all; ENABLE_VIRTUAL_TERMINAL_PROCESSING is refused
    /// below that.
    /// </summary>
    public bool WindowsConsoleTrueColor(out string detail)
    {
        int build = Environment.OSVersion.Version.Build;
        if (!OperatingSystem.IsWindows() || !WindowsConsole.AcceptsVirtualTerminal())
        {
            detail = "no console with VT processing";
            return false;
        }
        if (build < 15063)
        {
            detail = $"Windows console build {build}, before 15063";
            return false;
        }
        detail = $"Windows console with VT processing, build {build}";
        return true;
    }

    /// <summary>
    /// This machine's terminfo entry for TERM. Local, so no timing needed. null when
    /// there is no entry; otherwise whether it declares RGB or Tc.
    /// </summary>
    public bool? TerminfoDirectColor(string term, out string detail)
    {
        Terminfo? entry = Terminfo.Find(term, Environment.GetEnvironmentVariable);
        if (entry == null)
        {
            detail = "no terminfo entry for " + term;
            return null;
        }
        // RGB is checked first, so an entry with both flags reports RGB.
        string? flag = entry.Has("RGB") ? "RGB" : entry.Has("Tc") ? "Tc" : null;
        detail = flag == null ? "terminfo " + term + " has neither RGB nor Tc" : $"terminfo {flag} ({term})";
        return flag != null;
    }

    /// <summary>
    /// Asks tmux rather than the environment: #{client_termfeatures} lists the features
    /// tmux records for the attached client, so RGB there means the outer terminal was
    /// found to take direct colour. null when tmux could not be asked.
    /// </summary>
    public bool? TmuxClientRgb()
    {
        string? tmux = OperatingSystem.IsWindows() ? null : TerminalHandoff.Resolve("tmux", out _);
        if (tmux == null) return null;
        try
        {
            var psi = new ProcessStartInfo(tmux)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add("display");
            psi.ArgumentList.Add("-p");
            psi.ArgumentList.Add("#{client_termfeatures}");
            using var process = Process.Start(psi);
            if (process == null) return null;
            // Closing stdin means tmux gets end-of-input instead of waiting on an open pipe.
            process.StandardInput.Close();
            // Reading stdout starts before the wait, so tmux never stalls on a full pipe while we
            // wait for it to exit.
            var output = process.StandardOutput.ReadToEndAsync();
            // Stderr is drained and discarded for the same reason; a full, unread error pipe could
            // block tmux.
            _ = process.StandardError.ReadToEndAsync();
            // The probe is bounded at 800 ms. A timeout counts as unknown, not as "no RGB".
            if (!process.WaitForExit(800))
            {
                // Kill throws InvalidOperationException when the process has already exited
                // between the wait and the kill.
                try { process.Kill(); } catch (System.InvalidOperationException) { }
                return null;
            }
            // Output may still be in flight after exit, so the read gets 200 ms more. A failing
            // tmux or unfinished read gives null.
            if (process.ExitCode != 0 || !output.Wait(200)) return null;
            // Output such as "256,RGB ,title" with a trailing newline yields true, because each
            // entry is trimmed. An empty reply yields false.
            return TmuxFeaturesListRgb(output.Result);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
                                      or System.IO.IOException or System.InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>True when a comma-separated terminfo feature list names RGB.</summary>
    internal static bool TmuxFeaturesListRgb(string features) =>
        features.Trim().Split(',').Any(feature => feature.Trim().Equals("RGB", StringComparison.Ordinal));
}
