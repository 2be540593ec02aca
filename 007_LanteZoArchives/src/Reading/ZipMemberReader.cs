using System.IO.Compression;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using SharpCompress.Archives;
using SharpCompress.Readers;

namespace LanteZo.Archives.Reading;

/// <summary>
/// A ZIP met inside another archive or under the "arc" scheme, read through System.IO.Compression.
/// Given a password, its encrypted members (ZipCrypto or WinZip AES) are read through SharpCompress's
/// ZIP reader, which lists the same central directory in the same order.
/// </summary>
internal sealed class ZipMemberReader : IMemberReader
{
    private readonly FileStream _stream;
    private readonly ZipArchive _zip;
    private readonly ZipArchiveEntry[] _entries;
    private readonly FileStream? _securedStream;
    private readonly IArchive? _secured;
    private readonly IArchiveEntry[] _securedEntries = [];

    internal ZipMemberReader(string path, string? password = null)
    {
        _stream = ArchiveFormats.OpenShared(path, null);
        try
        {
            _zip = ArchiveLegacyNames.OpenZip(_stream, leaveOpen: true);
            _entries = _zip.Entries.ToArray();
            if (password is not null && _entries.Any(entry => entry.IsEncrypted))
            {
                _securedStream = ArchiveFormats.OpenShared(path, null);
                _secured = SharpCompress.Archives.Zip.ZipArchive.OpenArchive(_securedStream,
                    new ReaderOptions { Password = password, LeaveStreamOpen = true });
                _securedEntries = _secured.Entries.ToArray();
            }
        }
        catch
        {
            Dispose();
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
            yield return new MemberInfo(i, entry.FullName, folder ? MemberKind.Directory
                : ((uint)entry.ExternalAttributes >> 16 & 0xF000) == UnixStatKind.Symlink ? MemberKind.SymbolicLink : MemberKind.File, entry.Length,
                entry.CompressedLength, entry.LastWriteTime.UtcDateTime, entry.IsEncrypted, null, null);
        }
    }

    /// <summary>
    /// A plain member's CRC-32 is checked at its end (the ZIP reader checks none); an encrypted member is decrypted
    /// with the password, its CRC-32 checked where the member carries one (WinZip's AE-2 carries none); without a
    /// password it asks for one.
    /// </summary>
    public Stream Open(int index, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var entry = _entries[index];
        if (!entry.IsEncrypted) return new SevenZipMemberReader.CrcChecked(entry.Open(), entry.Crc32, entry.FullName);
        if (_secured is null) throw new ArchiveReadPasswordRequiredException();
        if (index >= _securedEntries.Length || _securedEntries[index] is not { IsEncrypted: true } secured
            || secured.Size != entry.Length)
            throw new InvalidDataException($"The encrypted member \"{entry.FullName}\" could not be found in the ZIP's directory.");
        var content = secured.OpenEntryStream();
        return secured.Crc != 0 ? new SevenZipMemberReader.CrcChecked(content, (uint)secured.Crc, entry.FullName) : content;
    }

    public void Dispose()
    {
        _secured?.Dispose();
        _securedStream?.Dispose();
        _zip?.Dispose();
        _stream.Dispose();
    }
}
