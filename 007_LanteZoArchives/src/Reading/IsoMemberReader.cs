/*
 * Lists an ISO 9660 image depth-first and opens its files by the index the listing gave them. The
 * constructor opens one file handle and a CDReader over it. List walks folders with a stack and
 * records each member's image path in _members. It yields MemberInfo values whose index is that
 * member's position in _members, and Open looks the path up there. Each List call clears the
 * table, so Open accepts only indices already yielded by the latest listing.
 */
using DiscUtils;
using DiscUtils.Iso9660;

namespace LanteZo.Archives.Reading;

/// <summary>An ISO 9660 image (with Joliet names where present) listed and read through DiscUtils.</summary>
internal sealed class IsoMemberReader : IMemberReader
{
    private readonly FileStream _stream;
    private readonly CDReader _image;
    private readonly List<(string Path, bool Folder)> _members = [];

    internal IsoMemberReader(string path)
    {
        _stream = ArchiveFormats.OpenShared(path, null);
        // If the image cannot be parsed, the handle is closed here: construction fails, so Dispose
        // is never reached.
        try { _image = new CDReader(_stream, true); }
        catch
        {
            _stream.Dispose();
            throw;
        }
    }

    public string Format => "ISO 9660";

    /// <summary>
    /// Every opened member is read through the one _image over the single handle _stream.
    /// </summary>
    public bool SharesCursor => true;

    public IEnumerable<MemberInfo> List(Action<string> warn, CancellationToken ct)
    {
        // Indices restart at zero on every listing, and List is lazy, so the table fills only as
        // the caller enumerates.
        _members.Clear();
        var pending = new Stack<DiscDirectoryInfo>();
        pending.Push(_image.Root);
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var folder = pending.Pop();
            foreach (var child in folder.GetDirectories())
            {
                // A folder is pushed for later and yielded at once, so it is listed before its own
                // contents.
                pending.Push(child);
                _members.Add((child.FullName, true));
                yield return new MemberInfo(_members.Count - 1, Name(child.FullName), MemberKind.Directory, -1, -1,
                    child.LastWriteTimeUtc, false, null, null);
            }
            foreach (var file in folder.GetFiles())
            {
                _members.Add((file.FullName, false));
                yield return new MemberInfo(_members.Count - 1, Name(file.FullName), MemberKind.File, file.Length, file.Length,
                    file.LastWriteTimeUtc, false, null, null);
            }
        }
    }

    public Stream Open(int index, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // An index not yet yielded by List is outside _members and throws there.
        var (path, folder) = _members[index];
        if (folder) throw new IOException("An image folder has no content to read.");
        return _image.OpenFile(path, FileMode.Open, FileAccess.Read);
    }

    /// <summary>The member path with forward slashes and no ";1" version suffix.</summary>
    private static string Name(string path)
    {
        var name = path.Replace('\\', '/').Trim('/');
        // Example: "\DOCS\README.TXT;1" becomes "DOCS/README.TXT". A ';' at position 0, or one
        // followed by a non-digit, is kept.
        int version = name.LastIndexOf(';');
        return version > 0 && name[(version + 1)..].All(char.IsAsciiDigit) ? name[..version] : name;
    }

    public void Dispose()
    {
        // Closed in reverse order of opening: the reader first, then the handle it reads.
        _image.Dispose();
        _stream.Dispose();
    }
}
