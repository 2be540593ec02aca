/*
 * Opens a RAR archive together with its later volumes, keeps their streams open and serves listing
 * and member reads from the parsed archive. VolumePathsOf works out the volume order from the
 * opened file's name before any stream is opened. RarArchive.Read then parses headers across those
 * streams. Every member stream from Open reads from the same volume streams.
 */
using System.Text.RegularExpressions;
using LanteZo.Archives.Rar;

namespace LanteZo.Archives.Reading;

/// <summary>
/// Lists a RAR 4 or RAR 5 archive with its volumes through <see cref="RarArchive"/> and opens a
/// member through <see cref="RarMemberStream"/>, which picks the member's decoder.
/// </summary>
internal sealed partial class RarMemberReader : IMemberReader, IVolumeStreams
{
    private readonly List<FileStream> _volumes;
    private readonly RarArchive _archive;
    private readonly Rar5ReadPasswordSession? _password;

    private RarMemberReader(List<FileStream> volumes, RarArchive archive, Rar5ReadPasswordSession? password)
    {
        _volumes = volumes;
        _archive = archive;
        _password = password;
    }

    /// <summary>Opens the archive at <paramref name="path"/> and the volumes that follow it.</summary>
    internal static RarMemberReader Open(string path, Rar5ReadPasswordSession? password, CancellationToken ct)
    {
        // If opening a volume or reading the archive throws, the streams opened so far are
        // disposed. On success the reader owns them and the password session, and Dispose releases
        // both.
        var volumes = new List<FileStream>();
        try
        {
            foreach (var volume in VolumePathsOf(path))
                volumes.Add(ArchiveFormats.OpenShared(volume, null));
            var archive = RarArchive.Read(volumes, ct, password);
            return new RarMemberReader(volumes, archive, password);
        }
        catch
        {
            foreach (var volume in volumes) volume.Dispose();
            throw;
        }
    }

    public string Format => _archive.IsRar5 ? "RAR 5" : "RAR 4";

    public bool SharesCursor => true;

    public IReadOnlyList<FileStream> VolumeStreams => _volumes;

    public IReadOnlyList<string> VolumePaths => _volumes.Select(volume => volume.Name).ToArray();

    public IEnumerable<MemberInfo> List(Action<string> warn, CancellationToken ct)
    {
        foreach (var warning in _archive.Warnings) warn(warning);
        for (int i = 0; i < _archive.Members.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var member = _archive.Members[i];
            // Details shows a version number as major.minor, so 29 becomes "RAR 2.9". Method 0 is
            // shown as "stored".
            yield return new MemberInfo(i, member.Name, member.Kind, member.UnpackedSize, member.PackedSize, member.ModifiedUtc,
                member.Encrypted, member.LinkTarget, member.Method == 0 ? "stored" : $"RAR {member.Version / 10}.{member.Version % 10}");
        }
    }

    public Stream Open(int index, CancellationToken ct) => RarMemberStream.Open(_archive, _volumes, index, _password, ct);

    /// <summary>True when the member's content carries a CRC-32 or BLAKE2sp that the read checks.</summary>
    internal bool Verifies(int index) => _archive.Members[index] is { } member && (member.Crc32 is not null || member.Blake2sp is not null);

    /// <summary>
    /// The volumes in order: "name.partN.rar" takes every part from 1 on while the next exists;
    /// "name.rar" takes "name.r00", "name.r01" ... while they exist.
    /// </summary>
    internal static IReadOnlyList<string> VolumePathsOf(string path)
    {
        var result = new List<string>();
        var full = Path.GetFullPath(path);
        var parts = PartName().Match(full);
        if (parts.Success)
        {
            // The part number keeps its zero padding. For "a.part02.rar" the width is 2, so
            // "a.part01.rar", "a.part02.rar" and so on are tried in turn until one is missing.
            int width = parts.Groups[2].Value.Length;
            for (int n = 1; ; n++)
            {
                var next = parts.Groups[1].Value + n.ToString().PadLeft(width, '0') + parts.Groups[3].Value;
                if (!File.Exists(next)) break;
                result.Add(next);
            }
            // If no part exists from 1 on, or the chain breaks before the opened file, only the
            // opened file is used.
            if (result.Count == 0 || !result.Contains(full, StringComparer.Ordinal)) return [full];
            return result;
        }
        result.Add(full);
        if (full.EndsWith(".rar", StringComparison.OrdinalIgnoreCase))
        {
            var stem = full[..^4];
            // r keeps the case of the extension's 'r', so "x.RAR" looks for "x.R00". At most r00
            // to r99 are tried, and the search stops at the first missing one.
            char r = full[^3];
            for (int n = 0; n < 100; n++)
            {
                var next = stem + "." + r + n.ToString("00");
                if (!File.Exists(next)) break;
                result.Add(next);
            }
        }
        return result;
    }

    [GeneratedRegex(@"^(.*\.part)(\d+)(\.rar)$", RegexOptions.IgnoreCase)]
    private static partial Regex PartName();

    public void Dispose()
    {
        foreach (var volume in _volumes) volume.Dispose();
        _password?.Dispose();
    }
}
