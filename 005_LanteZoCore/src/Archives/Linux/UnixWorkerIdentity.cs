using System.Globalization;

namespace LanteZo.Core.Archives.Linux;

/// <summary>The identity rules a process that starts archive workers must meet.</summary>
internal static class UnixWorkerIdentity
{
    /// <summary>
    /// True when /proc/self/status lists the inheritable, permitted, effective and ambient
    /// capability sets exactly once each, every one of them empty. A missing, repeated or
    /// unparsable set counts as not clear.
    /// </summary>
    internal static bool CapabilitiesClear(string status)
    {
        ArgumentNullException.ThrowIfNull(status);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in status.Split('\n'))
        {
            int colon = line.IndexOf(':');
            if (colon < 0) continue;
            var name = line[..colon];
            if (name is not ("CapInh" or "CapPrm" or "CapEff" or "CapAmb")) continue;
            if (!seen.Add(name)
                || !ulong.TryParse(line[(colon + 1)..].Trim(), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var mask)
                || mask != 0)
                return false;
        }
        return seen.Count == 4;
    }
}
