using System.IO.Compression;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Reading;

/// <summary>A ZIP met inside another archive or under the "arc" scheme, read through System.IO.Compression.</summary>
internal sealed class ZipMemberReader : IMemberReader
{
    private readonly FileStream _stream;
    private readonly ZipArchive _zip;
    private readonly ZipArchiveEntry[] _entries;

    internal ZipMemberReader(string path)
    {
        _stream = ArchiveFormats.OpenShared(path, null);
        try
        {
            _zip = ArchiveLegacyNames.OpenZip(_stream, leaveOpen: true);
            _entries = _zip.Entries.ToArray();
        }
        catch
        {
            _stream.Dispose();
            throw;
        }
    }

    public string Format => "ZIP";

    public bool SharesCursor => true;

    public IEnumerable<MemberInfo> List(Action<string> warn, CancellationToken ct)
    {
        for (int i = 0; i < _entries.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = _entries[i];
            bool folder = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
            yield return new MemberInfo(i, entry.FullName, folder ? MemberKind.Directory : MemberKind.File, entry.Length,
                entry.CompressedLength, entry.LastWriteTime.UtcDateTime, entry.IsEncrypted, null, null);
        }
    }

    public Stream Open(int index, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (_entries[index].IsEncrypted) throw new ArchiveReadPasswordRequiredException();
        return _entries[index].Open();
    }

    public void Dispose()
    {
        _zip.Dispose();
        _stream.Dispose();
    }
}
