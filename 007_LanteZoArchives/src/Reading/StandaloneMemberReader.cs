namespace LanteZo.Archives.Reading;

/// <summary>
/// A single compressed stream (gzip, bzip2, xz or Zstandard) shown as a folder of one member: the
/// stream's file name without its compression suffix.
/// </summary>
internal sealed class StandaloneMemberReader(string path, ArchiveKind kind) : IMemberReader
{
    public string Format => kind switch
    {
        ArchiveKind.Gzip => "gzip",
        ArchiveKind.Bzip2 => "bzip2",
        ArchiveKind.Xz => "xz",
        _ => "Zstandard",
    };

    public bool SharesCursor => false;

    /// <summary>The member's name: the file name less ".gz", ".bz2", ".xz" or ".zst"; other names end in ".out".</summary>
    internal string MemberName
    {
        get
        {
            var name = Path.GetFileName(path);
            foreach (var suffix in (string[])[".gz", ".gzip", ".bz2", ".bzip2", ".xz", ".zst", ".zstd"])
                if (name.Length > suffix.Length && name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return name[..^suffix.Length];
            return name + ".out";
        }
    }

    public IEnumerable<MemberInfo> List(Action<string> warn, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var info = new FileInfo(path);
        yield return new MemberInfo(0, MemberName, MemberKind.File, -1, info.Length, info.LastWriteTimeUtc, false, null, Format);
    }

    public Stream Open(int index, CancellationToken ct)
    {
        if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
        ct.ThrowIfCancellationRequested();
        var source = ArchiveFormats.OpenShared(path, null);
        try { return ArchiveRegistry.Decompress(source, kind, leaveOpen: false); }
        catch
        {
            source.Dispose();
            throw;
        }
    }

    public void Dispose() { }
}
