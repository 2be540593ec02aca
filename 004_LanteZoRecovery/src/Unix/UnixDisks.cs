using System.Globalization;
using LanteZo.Core.FileSystem;

namespace LanteZo.Recovery.Unix;

/// <summary>
/// The block devices Linux lists in /sys/block, with their partitions, and what uses them: mounts
/// (/proc/self/mountinfo), swap (/proc/swaps) and holders (device mapper, RAID). What Linux does not
/// say is left out rather than guessed.
/// </summary>
public static class UnixDisks
{
    private const string Sys = "/sys/block";

    /// <summary>Every disk and partition Linux lists, whole disks first; empty where there is no /sys/block.</summary>
    public static IReadOnlyList<UnixBlockDevice> List()
    {
        if (!Directory.Exists(Sys)) return [];
        var mounts = Mounts();
        var devices = new List<UnixBlockDevice>();
        foreach (var folder in Directory.GetDirectories(Sys).Order(StringComparer.Ordinal))
        {
            var name = Path.GetFileName(folder);
            var disk = Device(folder, name, null, mounts);
            if (disk is null) continue;
            devices.Add(disk);
            foreach (var part in Directory.GetDirectories(folder).Where(p => File.Exists(Path.Join(p, "partition"))).Order(StringComparer.Ordinal))
                if (Device(part, Path.GetFileName(part), disk, mounts) is { } partition) devices.Add(partition);
        }
        return devices;
    }

    private static UnixBlockDevice? Device(string folder, string name, UnixBlockDevice? disk, ILookup<string, (string Point, string Type)> mounts)
    {
        if (!long.TryParse(Read(Path.Join(folder, "size")), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sectors) || sectors <= 0) return null;
        var numbers = Read(Path.Join(folder, "dev"));
        var deviceFolder = Path.Join(disk is null ? folder : Path.GetDirectoryName(folder)!, "device");
        var model = Read(Path.Join(deviceFolder, "model"));
        var subsystem = Directory.Exists(Path.Join(deviceFolder, "subsystem")) ? Path.GetFileName(new DirectoryInfo(Path.Join(deviceFolder, "subsystem")).LinkTarget ?? "") : null;
        var mounted = numbers is null ? [] : mounts[numbers].ToList();
        var serial = Read(Path.Join(folder, "wwid")) ?? Read(Path.Join(deviceFolder, "wwid")) ?? Read(Path.Join(deviceFolder, "serial"));
        return new UnixBlockDevice("/dev/" + name, sectors * 512, model!, subsystem!, Read(Path.Join(folder, "removable")) == "1",
            disk?.Device!, mounted.Select(m => m.Point).ToArray(), mounted.Select(m => m.Type).FirstOrDefault() ?? "")
        {
            IsLayeredVolume = name.StartsWith("dm-", StringComparison.Ordinal) || name.StartsWith("md", StringComparison.Ordinal),
            // The device numbers, size and the disk's own serial: a different disk behind the same node differs in one of them.
            Identity = numbers is null ? null : numbers + ":" + sectors.ToString(CultureInfo.InvariantCulture) + (serial is null ? "" : ":" + serial),
        };
    }

    /// <summary>What keeps Linux using <paramref name="device"/> or one of its partitions: mounts, swap and holders. Empty when nothing does.</summary>
    public static IReadOnlyList<string> LinuxUse(UnixBlockDevice device, IReadOnlyList<UnixBlockDevice> devices)
    {
        var uses = new List<string>();
        var swaps = Read("/proc/swaps")?.Split('\n').Skip(1).Select(line => line.Split(' ', 2)[0]).ToHashSet(StringComparer.Ordinal) ?? [];
        foreach (var part in devices.Where(d => d.Device == device.Device || d.Disk == device.Device))
        {
            foreach (var point in part.MountPoints) uses.Add(part.Name + " is mounted at " + point);
            if (swaps.Contains(part.Device)) uses.Add(part.Name + " is in use as swap");
            var holders = Path.Join(Sys, device.Name, part.Device == device.Device ? "" : part.Name, "holders");
            if (Directory.Exists(holders))
                foreach (var holder in Directory.GetFileSystemEntries(holders))
                    uses.Add(part.Name + " is held by " + Path.GetFileName(holder));
        }
        return uses;
    }

    /// <summary>Whether <paramref name="folder"/> lies on the disk <paramref name="device"/>; null when Linux does not say which disk holds it.</summary>
    public static bool? SharesDisk(string device, string folder)
    {
        if (UnixFiles.Stat(folder) is not { } stat) return null;
        var dev = stat.Device;
        var major = ((dev >> 8) & 0xFFF) | ((dev >> 32) & ~0xFFFUL);
        var minor = (dev & 0xFF) | ((dev >> 12) & ~0xFFUL);
        var node = $"/sys/dev/block/{major}:{minor}";
        if (major == 0 || !Directory.Exists(node)) return null;
        var disks = new HashSet<string>(StringComparer.Ordinal);
        Disks(new DirectoryInfo(node).ResolveLinkTarget(true)?.FullName ?? node, disks, 0);
        return disks.Contains(Path.GetFileName(device));
    }

    /// <summary>The whole disks below a block device's sysfs folder: its own disk, or the disks under a mapper or RAID.</summary>
    private static void Disks(string folder, HashSet<string> disks, int depth)
    {
        if (depth > 8) return;
        if (File.Exists(Path.Join(folder, "partition"))) folder = Path.GetDirectoryName(folder)!;
        var slaves = Path.Join(folder, "slaves");
        var below = Directory.Exists(slaves) ? Directory.GetFileSystemEntries(slaves) : [];
        if (below.Length == 0) disks.Add(Path.GetFileName(folder));
        foreach (var slave in below) Disks(new DirectoryInfo(slave).ResolveLinkTarget(true)?.FullName ?? slave, disks, depth + 1);
    }

    private static ILookup<string, (string Point, string Type)> Mounts() =>
        (Read("/proc/self/mountinfo") ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split(' '))
            .Where(fields => fields.Length > 9)
            .Select(fields => (Numbers: fields[2], Point: Unescape(fields[4]), Type: fields[Array.IndexOf(fields, "-") + 1]))
            .ToLookup(m => m.Numbers, m => (m.Point, m.Type));

    private static string Unescape(string field) =>
        System.Text.RegularExpressions.Regex.Replace(field, @"\\([0-7]{3})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 8)).ToString());

    private static string? Read(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() is { Length: > 0 } text ? text : null : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
