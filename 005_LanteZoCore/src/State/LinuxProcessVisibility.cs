/*
 * Decides whether the kernel hides other accounts' processes from this one, returning a readable
 * reason, or null when nothing hides them. The public entry reads /proc/self/mountinfo,
 * /proc/self/status and the pid and user namespace links, then passes the raw text to the internal
 * overload, which can also be called with prepared strings. That overload checks the PID namespace
 * first. It then parses every /proc mount line, and for each proc mount with a hidepid option it
 * weighs the ptrace capability and group memberships taken from the status text. An unreadable
 * input yields a reason, not null, so null means every check passed.
 */
using System.Globalization;
using System.Text;

namespace LanteZo.Core.State;

/// <summary>
/// Discovers whether the kernel is hiding Linux processes from this process.
/// </summary>
public static class LinuxProcessVisibility
{
    /// <summary>
    /// Link texts of /proc/self/ns/pid and /proc/self/ns/user that count as the system namespaces;
    /// any other text, or null, is judged as a separate namespace.
    /// </summary>
    private const string SystemPidNamespace = "pid:[4026531836]";
    private const string SystemUserNamespace = "user:[4026531837]";
    /// <summary>
    /// Bit position tested in the hexadecimal CapEff mask: 1 &lt;&lt; 19 is the mask 0x80000.
    /// </summary>
    private const int SysPtraceCapability = 19;
    /// <summary>
    /// A 4 MiB cap on one proc file read; a larger file reads as null.
    /// </summary>
    private const int ProcFileLimit = 4194304;

    /// <summary>
    /// Reports the reason another user's processes are hidden, or null after a
    /// complete clean read found no hiding.
    /// </summary>
    /// <returns>The reason another account's processes are hidden, or null.</returns>
    public static string? ListingLimit()
    {
        if (!OperatingSystem.IsLinux()) { throw new PlatformNotSupportedException("Linux process listings."); }

        // All four reads happen before any check, and each failed read arrives as null, which the
        // overload turns into a reason.
        return ListingLimit(ReadProcText("/proc/self/mountinfo"),
            ReadProcText("/proc/self/status"),
            ReadProcLink("/proc/self/ns/pid"), ReadProcLink("/proc/self/ns/user"));
    }

    /// <summary>
    /// The order of checks matters: a foreign or unreadable PID namespace is reported before
    /// mountinfo is looked at, and every failure returns at once, so only the first problem found
    /// is reported.
    /// </summary>
    internal static string? ListingLimit(string? mountInfo, string? status, string? pidNamespace, string? userNamespace)
    {
        if (pidNamespace != SystemPidNamespace)
        {
            return pidNamespace is null
                ? "this process's PID namespace could not be read"
                : $"this process runs in a PID namespace of its own ({pidNamespace}), which shows no process outside it";
        }

        // mountinfo escapes spaces inside its fields, so a line splits on
        // single spaces; the optional tags end at a lone "-".
        if (mountInfo is null) { return "/proc/self/mountinfo could not be read"; }
        var mounts = new List<(string FileSystemType, string[] Options)>();
        foreach (var line in mountInfo.Split('\n'))
        {
            var fields = line.Split(' ');
            // Field 4 is the mount point; lines for other mount points are skipped, and so are
            // short lines such as the empty one after the trailing newline.
            if (fields.Length < 5 || fields[4] != "/proc") { continue; }

            // The search for "-" starts at index 6 because fields 0 to 5 are fixed; after the "-"
            // come the file system type, the source and the super options.
            var separator = fields.Length > 6 ? Array.IndexOf(fields, "-", 6) : -1;
            if (separator < 0 || separator + 3 >= fields.Length)
            {
                return "the /proc mount's line in /proc/self/mountinfo could not be read";
            }

            // Per-mount options in field 5 and super options are merged, e.g. "rw,nosuid" and
            // "rw,hidepid=invisible,gid=1000" give one list holding both hidepid and gid.
            mounts.Add((fields[separator + 1],
                [.. fields[5].Split(','), .. fields[separator + 3].Split(',')]));
        }

        if (mounts.Count == 0) { return "no /proc mount is listed in /proc/self/mountinfo"; }

        // Credentials count only in the system user namespace; a process in any other one is
        // judged as if it had no capability and no group.
        var sharesUserNamespace = userNamespace == SystemUserNamespace;
        var (superUser, groups) = LinuxCredentials(status);
        foreach (var (fileSystemType, options) in mounts)
        {
            if (fileSystemType != "proc")
            {
                return $"/proc is a {fileSystemType} mount, not the proc file system";
            }

            string? hidepid = null;
            uint? viewGroup = null;
            foreach (var option in options)
            {
                // A later hidepid or gid option overwrites an earlier one, so the last one wins; a
                // gid that is not plain decimal is ignored.
                if (option.StartsWith("hidepid=", StringComparison.Ordinal)) { hidepid = option["hidepid=".Length..]; }
                else if (option.StartsWith("gid=", StringComparison.Ordinal)
                    && uint.TryParse(option["gid=".Length..], NumberStyles.None,
                        CultureInfo.InvariantCulture, out var gid)) { viewGroup = gid; }
            }

            // Numeric and named spellings map to one mode; an unrecognized value maps to an empty
            // string so it stays distinct from off.
            var mode = hidepid switch
            {
                null => null,
                "off" or "0" => null,
                "noaccess" or "1" => "noaccess",
                "invisible" or "2" => "invisible",
                "ptraceable" or "4" => "ptraceable",
                _ => string.Empty
            };

            // Mounts without hiding are passed over, so with several /proc mounts each one must
            // clear before null comes back.
            if (mode is null) { continue; }

            if (mode.Length == 0)
            {
                return $"/proc is mounted with hidepid={hidepid}, which LanteZo does not know";
            }

            // CAP_SYS_PTRACE in the initial user namespace lifts every mode;
            // membership in the mount's view group lifts all but ptraceable.
            if (sharesUserNamespace && superUser) { continue; }

            if (mode != "ptraceable" && sharesUserNamespace
                && viewGroup is uint group && groups.Contains(group)) { continue; }

            return mode == "noaccess"
                ? "/proc is mounted with hidepid=noaccess: other accounts' processes cannot be read there, so they are not listed"
                : $"/proc is mounted with hidepid={mode}: other accounts' processes are hidden from this one";
        }

        return null;
    }

    // Reads whether this process holds CAP_SYS_PTRACE and which groups it
    // belongs to, from its own status file.
    private static (bool SuperUser, HashSet<uint> Groups) LinuxCredentials(string? status)
    {
        var superUser = false;
        var groups = new HashSet<uint>();

        // An unreadable status file reads as no capability and no groups.
        foreach (var line in (status ?? string.Empty).Split('\n'))
        {
            var separator = line.IndexOf(':');
            if (separator < 0) { continue; }

            // Values after the colon split on spaces and tabs, so a Gid line with four
            // tab-separated ids yields four fields.
            var fields = line[(separator + 1)..].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            switch (line[..separator])
            {
                // CapEff is hex; a value of 0000000000080000 has bit 19 set and makes superUser
                // true.
                case "CapEff" when fields.Length == 1 && ulong.TryParse(fields[0],
                    NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var effective):
                    superUser = (effective & (1UL << SysPtraceCapability)) != 0;
                    break;

                // Only the fourth Gid value, the file-system group id, is taken; a Gid line with
                // any other count of values is ignored.
                case "Gid" when fields.Length == 4 && uint.TryParse(fields[3],
                    NumberStyles.None, CultureInfo.InvariantCulture, out var group):
                    groups.Add(group);
                    break;

                case "Groups":
                    // Entries that do not parse are skipped rather than failing the whole read.
                    foreach (var field in fields)
                    {
                        if (uint.TryParse(field, NumberStyles.None,
                            CultureInfo.InvariantCulture, out var gid)) { groups.Add(gid); }
                    }
                    break;
            }
        }

        return (superUser, groups);
    }

    // Reads a proc file whole; a file over the limit or a failed read
    // yields null.
    private static string? ReadProcText(string path)
    {
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite, bufferSize: 1);
            using var copy = new MemoryStream();
            var buffer = new byte[64 * 1024];
            int read;
            // Reading until Read returns 0 handles proc files, whose reported length is often
            // zero.
            while ((read = file.Read(buffer)) > 0)
            {
                // The limit is checked before writing, so the copy never grows past it.
                if (copy.Length + read > ProcFileLimit) { return null; }
                copy.Write(buffer, 0, read);
            }

            // GetBuffer avoids a copy, but its array can be longer than the data, hence the
            // explicit length.
            return Encoding.UTF8.GetString(copy.GetBuffer(), 0, (int)copy.Length);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? ReadProcLink(string path)
    {
        // LinkTarget gives the symlink's text, such as the namespace tag compared above; it is
        // null when the path is not a link.
        try { return new FileInfo(path).LinkTarget; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
