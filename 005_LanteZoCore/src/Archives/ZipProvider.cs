using System.IO.Compression;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Archives;

/// <summary>
/// Reads a local ZIP archive as folders: members are listed by their folder path, folders implied
/// by member names are listed too, and each listed member carries the listing revision and the
/// reason it cannot be changed here, if it cannot. Content is read from a private copy of the
/// member, so a reader can seek.
/// </summary>
public sealed class ZipProvider : ResourceProvider, Jobs.ISelectedSourceReview
{
    /// <summary>The profile the archive worker rewrites ZIPs with.</summary>
    public static ArchiveWriteProfile WorkerProfile { get; } = new(ArchiveWriteFormat.Zip);

    private readonly ArchiveListings listings = new();

    public override string Scheme => "zip";

    /// <summary>The identity of the archive file at a path, or null when it cannot be told.</summary>
    public Func<string, string?> GetSourceIdentity { get; set; } = ArchiveListings.DefaultSourceIdentity;

    /// <summary>Whether the jobs compose a qualified writer for a plan; null while no writer is bound.</summary>
    internal Func<ArchivePlan, bool>? RouteComposed { get; set; }

    /// <summary>Whether a change to a plan's archive is available now; null while no writer is bound.</summary>
    internal Func<ArchivePlan, ArchiveJobAvailability>? MutationAvailability { get; set; }

    public override async Task EnumerateAsync(Location location, IEnumerationSink sink, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(sink);
        var archive = ArchivePath(location);
        await Task.Run(() => List(location, archive, sink, ct), ct).ConfigureAwait(false);
    }

    /// <summary>Every item was listed from this archive as it still is: the same object, length and time.</summary>
    public bool MatchesSelectedSources(IReadOnlyList<ItemRef> items, CancellationToken ct) =>
        listings.MatchesSelectedSources(Scheme, items, GetSourceIdentity, ct);

    /// <summary>Inside the archive the folder one up; at its root, the local folder that holds the archive.</summary>
    public override Location? GetParent(Location location) =>
        ArchiveListings.RootParent(location, fullPath: false) ?? base.GetParent(location);

    /// <summary>At the archive's root, the archive file's name in its folder.</summary>
    public override string? GetNameInParent(Location location) =>
        ArchiveListings.RootName(location) ?? base.GetNameInParent(location);

    public override IContentSource? OpenContent(ItemRef item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Kind != EntryKind.File) return null;
        var archive = ArchivePath(item.Parent);
        var member = item.Parent.Path.Length == 0 ? item.Name : item.Parent.Path.TrimEnd('/') + "/" + item.Name;
        using var stream = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var zip = ArchiveLegacyNames.OpenZip(stream, leaveOpen: true);
        var entry = zip.Entries.Where(candidate => candidate.FullName == member).Skip(item.Ordinal).FirstOrDefault()
            ?? throw new FileNotFoundException("The archive member no longer exists.", member);
        return Copy(entry, item.Name, CancellationToken.None);
    }

    /// <summary>True when the ZIP a listing shows sits in a local folder the archive worker writes in.</summary>
    internal bool UsesWorkerRoute(Location folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        return folder.Container is { IsFileSystem: true } container && RouteComposed is { } composed
            && composed(new ArchivePlan(container.Path, null, [], CompressionLevel.Optimal, false, WorkerProfile));
    }

    /// <summary>
    /// The SHA-256 of the archive a listing token stands for. The archive must still be the object,
    /// length and time the listing read.
    /// </summary>
    internal string ResolveListingRevision(string token, CancellationToken ct)
    {
        return listings.Revision(token, GetSourceIdentity, ct) ?? throw Changed();
    }

    /// <summary>The path of a listed member within a reviewed archive; the member must be one file there.</summary>
    internal string ReviewedMemberPath(ArchiveTargetReview target, ItemRef item, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(item);
        ct.ThrowIfCancellationRequested();
        var member = item.Parent.Path.Length == 0 ? item.Name : item.Parent.Path.TrimEnd('/') + "/" + item.Name;
        var kind = item.IsContainer ? ArchiveMemberType.Directory : ArchiveMemberType.File;
        if (!target.Assessment.Manifest.Members.Any(candidate => candidate.Type == kind
                && (kind == ArchiveMemberType.Directory ? candidate.Name.TrimEnd('/') : candidate.Name) == member))
            throw Changed();
        return member;
    }

    /// <summary>Opens one file of a reviewed archive, after proving the archive is still the reviewed object.</summary>
    internal IContentSource OpenReviewedMember(ArchiveTargetReview target, string member, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(member);
        using var stream = new FileStream(target.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024);
        if (!ArchiveListings.IsReviewed(stream, target, ct)) throw Changed();
        stream.Position = 0;
        using var zip = ArchiveLegacyNames.OpenZip(stream, leaveOpen: true);
        var entries = zip.Entries.Where(candidate => candidate.FullName == member).ToArray();
        if (entries.Length != 1) throw Changed();
        return Copy(entries[0], Path.GetFileName(member), ct);
    }

    private void List(Location location, string archive, IEnumerationSink sink, CancellationToken ct)
    {
        var info = new FileInfo(archive);
        if (!info.Exists) throw new FileNotFoundException("The archive no longer exists.", archive);
        var identity = GetSourceIdentity(archive);
        var token = listings.Add(archive, identity, info.Length, info.LastWriteTimeUtc.Ticks);
        var plan = new ArchivePlan(archive, null, [], CompressionLevel.Optimal, false, WorkerProfile);
        string? problem = MutationAvailability is { } availability
            ? availability(plan) is { Available: false } refused ? refused.Reason ?? ArchiveJobAvailability.Unqualified.Reason : null
            : ArchiveJobAvailability.Unqualified.Reason;
        var prefix = location.Path.Trim('/');
        prefix = prefix.Length == 0 ? "" : prefix + "/";
        using var stream = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
        ZipArchive zip;
        try { zip = ArchiveLegacyNames.OpenZip(stream, leaveOpen: true); }
        catch (InvalidDataException error) { throw new IOException("The file is not a readable ZIP archive: " + error.Message, error); }
        using (zip)
        {
            var entries = new List<EntryData>();
            var folders = new HashSet<string>(StringComparer.Ordinal);
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            int index = -1;
            foreach (var entry in zip.Entries)
            {
                index++;
                ct.ThrowIfCancellationRequested();
                // A ZIP with an encrypted member is read through the archive reader, which asks for the password.
                if (entry.IsEncrypted) throw new ArchiveReadPasswordRequiredException();
                var name = entry.FullName.Replace('\\', '/');
                if (!name.StartsWith(prefix, StringComparison.Ordinal) || name.Length == prefix.Length) continue;
                var rest = name[prefix.Length..];
                var slash = rest.IndexOf('/');
                if (slash >= 0)
                {
                    // A deeper member implies the folder that holds it.
                    var folder = rest[..slash];
                    if (folder.Length != 0 && folders.Add(folder))
                        entries.Add(new EntryData(folder, EntryKind.Directory)
                        {
                            Tag = new ZipDirectoryRevision(token, (problem ?? Unsafe(prefix + folder))!)
                            {
                                ArchiveSourceToken = token,
                                ArchiveSourceIdentity = identity!,
                            },
                        });
                    continue;
                }
                var ordinal = seen.GetValueOrDefault(name);
                seen[name] = ordinal + 1;
                var unsafeReason = Unsafe(name);
                entries.Add(new EntryData(rest, EntryKind.File, entry.Length, entry.LastWriteTime.UtcTicks)
                {
                    Flags = (entry.IsEncrypted ? EntryFlags.Encrypted : EntryFlags.None)
                        | (((uint)entry.ExternalAttributes >> 16 & 0xF000) == UnixStatKind.Symlink ? EntryFlags.Link : EntryFlags.None),
                    Tag = new ZipMemberTag(entry.FullName, index, entry.CompressedLength, entry.Crc32, entry.IsEncrypted,
                        ordinal, unsafeReason!)
                    {
                        ArchiveRevision = token,
                        ArchiveMutationProblem = (problem ?? unsafeReason)!,
                        ArchiveSourceToken = token,
                        ArchiveSourceIdentity = identity!,
                    },
                });
            }
            sink.AddBatch(entries.ToArray());
        }
    }

    /// <summary>
    /// Copies the member to a private temporary file deleted on close, so it can be read at any offset.
    /// An encrypted member is not read here: its password is asked for by the archive reader.
    /// </summary>
    private static IContentSource Copy(ZipArchiveEntry entry, string name, CancellationToken ct)
    {
        if (entry.IsEncrypted) throw new ArchiveReadPasswordRequiredException();
        var temporary = Path.Combine(Path.GetTempPath(), ".lantezo-zip-member-" + Guid.NewGuid().ToString("N") + ".tmp");
        var copy = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024,
            FileOptions.DeleteOnClose);
        try
        {
            // The ZIP reader checks no CRC-32: a member whose content does not match its length and checksum is not served.
            uint crc = 0;
            var buffer = new byte[64 * 1024];
            using (var content = entry.Open())
                for (int read; (read = content.Read(buffer)) != 0; crc = ZipTestExecutor.ZipTester.Crc32(crc, buffer.AsSpan(0, read)))
                {
                    ct.ThrowIfCancellationRequested();
                    copy.Write(buffer, 0, read);
                }
            if (copy.Length != entry.Length || crc != entry.Crc32)
                throw new IOException("“" + entry.Name + "” is damaged: its content does not match its checksum.");
            copy.Position = 0;
            return new StreamContentSource(name, copy);
        }
        catch
        {
            copy.Dispose();
            throw;
        }
    }

    private static string ArchivePath(Location location) =>
        location.Container is { IsFileSystem: true } container
            ? container.Path
            : throw new NotSupportedException("Only a ZIP stored in a local folder can be read here.");

    /// <summary>Why a member name cannot be written back exactly, or null when it can.</summary>
    private static string? Unsafe(string name) => ArchivePaths.Problem(name.TrimEnd('/'));

    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged,
        "The ZIP archive changed since it was listed. Refresh the listing and try again.");
}
