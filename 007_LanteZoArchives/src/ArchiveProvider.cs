using System.IO.Compression;
using System.Security.Cryptography;
using LanteZo.Archives.Cab;
using LanteZo.Archives.Rar;
using LanteZo.Archives.Reading;
using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Archives;

/// <summary>
/// Reads local archives as read-only folders ("arc" locations): TAR, plain or compressed with
/// gzip, bzip2, xz or Zstandard, single compressed streams, 7z, RAR 4 and 5, CAB, ISO 9660 and
/// ZIP. The archive is the location's container; its members are listed by folder, folders implied
/// by member names are listed too. An archive whose list or members are encrypted is read through a
/// view opened with its password (<see cref="OpenReadView"/>), held until the view is disposed.
/// Member content is copied to a private temporary file, so a reader can seek. Tests every member
/// of an archive it reads (<see cref="IArchiveTester"/>).
/// </summary>
public sealed class ArchiveProvider : ResourceProvider, IArchiveTester, ISelectedSourceReview
{
    /// <summary>Unprotected indexes kept at once; the oldest is released first.</summary>
    private const int HeldIndexes = 8;

    private readonly object _gate = new();
    private readonly Dictionary<string, ArchiveIndex> _indexes = new(StringComparer.Ordinal);
    /// <summary>The open password views by archive root, oldest first; each stays until its own holder disposes it.</summary>
    private readonly List<(Location Root, ArchiveIndex Index)> _views = [];
    private readonly ArchiveListings _listings = new();

    public override string Scheme => "arc";

    /// <summary>The identity of the archive file at a path, or null when it cannot be told.</summary>
    public Func<string, string?> GetSourceIdentity { get; set; } = ArchiveListings.DefaultSourceIdentity;

    /// <summary>Whether a change to a plan's archive is available now; null while no writer is bound.</summary>
    internal Func<ArchivePlan, ArchiveJobAvailability>? MutationAvailability { get; set; }

    /// <summary>The archive indexes held now: unprotected ones and those of open password views.</summary>
    public int RetainedIndexes
    {
        get { lock (_gate) return _indexes.Count + _views.Count; }
    }

    public override async Task EnumerateAsync(Location location, IEnumerationSink sink, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(location);
        ArgumentNullException.ThrowIfNull(sink);
        await Task.Run(() => List(location, sink, ct), ct).ConfigureAwait(false);
    }

    public override IContentSource? OpenContent(ItemRef item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Kind != EntryKind.File) return null;
        var index = Acquire(item.Parent, CancellationToken.None);
        var member = index.Find(item.Parent.Path, item.Name, item.Ordinal)
            ?? throw new FileNotFoundException("The archive member no longer exists.", item.Name);
        return index.Copy(member, item.Name, CancellationToken.None);
    }

    /// <summary>Every item was listed from this archive as it still is: the same object, length and time.</summary>
    public bool MatchesSelectedSources(IReadOnlyList<ItemRef> items, CancellationToken ct) =>
        _listings.MatchesSelectedSources(Scheme, items, GetSourceIdentity, ct);

    /// <summary>Inside the archive the folder one up; at its root, the local folder that holds the archive.</summary>
    public override Location? GetParent(Location location) =>
        ArchiveListings.RootParent(location, fullPath: true) ?? base.GetParent(location);

    /// <summary>At the archive's root, the archive file's name in its folder.</summary>
    public override string? GetNameInParent(Location location) =>
        ArchiveListings.RootName(location) ?? base.GetNameInParent(location);

    public override string GetDeviceKey(Location location) =>
        location.Container is { IsFileSystem: true } container ? PathUtil.GetDeviceKey(container.Path) : base.GetDeviceKey(location);

    /// <summary>Whether the archive may need a password before it is browsed: RAR, 7z and ZIP can carry one.</summary>
    public bool HasPasswordPreparation(Location location)
    {
        ArgumentNullException.ThrowIfNull(location);
        return location.Container is { IsFileSystem: true } container
            && KindOf(container.Path) is ArchiveKind.Rar or ArchiveKind.SevenZip or ArchiveKind.Zip;
    }

    /// <summary>
    /// Opens the archive a location is in with <paramref name="password"/> and keeps its index and
    /// the password until the returned location is disposed. Without a password, an archive whose list or members
    /// are encrypted throws <see cref="ArchiveReadPasswordRequiredException"/>; a wrong password
    /// throws <see cref="InvalidDataException"/>. <paramref name="reload"/> reads the archive anew
    /// even when an unprotected index of it is held.
    /// </summary>
    public PreparedLocation OpenReadView(Location location, ArchiveJobPassword? password, CancellationToken ct, bool reload)
    {
        ArgumentNullException.ThrowIfNull(location);
        var archive = ArchivePath(location);
        var root = location.WithPath("");
        if (reload) lock (_gate) Release(_indexes, archive);
        var index = ArchiveIndex.Build(this, archive, password, ct);
        try
        {
            if (password is null && index.Encrypted) throw new ArchiveReadPasswordRequiredException();
            if (password is not null) index.ProvePassword(ct);
        }
        catch
        {
            index.Dispose();
            throw;
        }
        lock (_gate)
        {
            index.Password = password;
            _views.Add((root, index));
        }
        return new PreparedLocation(location, new ViewLease(this, root, index));
    }

    /// <summary>A copy, which the caller disposes, of the password the open view of a location's archive holds; null when it holds none.</summary>
    public ArchiveJobPassword? CopyViewPassword(Location location)
    {
        ArgumentNullException.ThrowIfNull(location);
        lock (_gate)
        {
            if (View(location.WithPath("")) is not { Password: { } held }) return null;
            using var grant = held.CreateGrant();
            return grant.UseOnce(value => new ArchiveJobPassword(value));
        }
    }

    /// <summary>True when the location is inside a single compressed stream (gzip, bzip2, xz or Zstandard) with one payload.</summary>
    public bool IsStandaloneTarget(Location location)
    {
        ArgumentNullException.ThrowIfNull(location);
        return location.Scheme == Scheme && location.Container is { IsFileSystem: true } container
            && ArchiveRegistry.IsStandalone(KindOf(container.Path));
    }

    /// <summary>
    /// The archive file and the profile its changes are written with, for a folder of an archive
    /// the archive worker writes: TAR (plain, gzip, bzip2, xz, Zstandard), 7z, RAR 5, CAB and
    /// single gzip, bzip2 and Zstandard streams.
    /// </summary>
    internal bool TryGetWriteTarget(Location folder, out string path, out ArchiveWriteProfile profile)
    {
        ArgumentNullException.ThrowIfNull(folder);
        path = "";
        profile = null!;
        if (folder.Container is not { IsFileSystem: true } container) return false;
        var kind = KindOf(container.Path);
        if (WriteProfile(container.Path, kind) is not { } written) return false;
        path = Path.GetFullPath(container.Path);
        profile = written;
        return true;
    }

    /// <summary>Why the archive a folder is in cannot be changed here.</summary>
    internal string ReadOnlyReason(Location folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        if (folder.Container is not { IsFileSystem: true } container)
            return "Only an archive stored in a local folder can be changed here.";
        var kind = KindOf(container.Path);
        return kind switch
        {
            ArchiveKind.Unknown => "The file is no longer a readable archive.",
            ArchiveKind.Rar => "RAR 4 archives are read-only here; extract their members with F5.",
            ArchiveKind.Xz => "Single xz streams are read-only here; extract the payload with F5.",
            ArchiveKind.Iso => "Disc images are read-only; extract their members with F5.",
            ArchiveKind.Zip => "This ZIP is read through the archive reader; open it as a ZIP folder to change it.",
            _ when WriteProfile(container.Path, kind) is { } profile && Availability(container.Path, profile) is { } refused => refused,
            _ => "This archive is read-only here.",
        };
    }

    /// <summary>
    /// The SHA-256 of the archive a listing token stands for. The archive must still be the object,
    /// length and time the listing read.
    /// </summary>
    internal string ResolveListingRevision(string token, CancellationToken ct)
    {
        return _listings.Revision(token, GetSourceIdentity, ct) ?? throw Changed();
    }

    /// <summary>
    /// The path of a listed member within a reviewed archive; the member must be one file there.
    /// The review's manifest was read with the password, so the member is found in it as it is.
    /// </summary>
    internal string ReviewedMemberPath(ArchiveTargetReview target, ItemRef item, ArchiveJobPassword? password, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(item);
        ct.ThrowIfCancellationRequested();
        password?.Live();
        var member = item.Parent.Path.Trim('/').Length == 0 ? item.Name : item.Parent.Path.Trim('/') + "/" + item.Name;
        var kind = item.IsContainer ? ArchiveMemberType.Directory : ArchiveMemberType.File;
        if (!target.Assessment.Manifest.Members.Any(candidate => candidate.Type == kind
                && (kind == ArchiveMemberType.Directory ? candidate.Name.TrimEnd('/') : candidate.Name) == member))
            throw Changed();
        return member;
    }

    /// <summary>Opens one file of a reviewed archive with its password, after proving the archive is still the reviewed object.</summary>
    internal IContentSource OpenReviewedMember(ArchiveTargetReview target, string member, ArchiveJobPassword? password, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(member);
        using (var stream = new FileStream(target.Path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
        {
            if (!ArchiveListings.IsReviewed(stream, target, ct)) throw Changed();
        }
        using var index = ArchiveIndex.Build(this, target.Path, password, ct);
        var found = index.Members.Where(candidate => candidate.Kind == MemberKind.File && Normalize(candidate.Name) == member).ToArray();
        if (found.Length != 1) throw Changed();
        return index.Copy(found[0], Path.GetFileName(member), ct);
    }

    /// <summary>The identity of an opened file, or null where the platform cannot tell one.</summary>
    internal string? GetOpenedSourceIdentity(SafeFileHandle handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        return OperatingSystem.IsLinux() || OperatingSystem.IsMacOS() ? UnixFiles.Stat(handle)?.Identity.ToString() : null;
    }

    /// <summary>Archives this provider reads; ZIP is left to the ZIP tester.</summary>
    public bool CanTest(string path)
    {
        try { return KindOf(path) is not (ArchiveKind.Unknown or ArchiveKind.Zip); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Reads every member to its end. A member whose format carries a checksum that the read
    /// verified counts as checked, one without as decoded only; a failing member is damaged, and an
    /// encrypted one not checked unless a read view of the archive holds its password. A CAB goes to
    /// the cabinet tester.
    /// </summary>
    public ArchiveTestReport Test(string path, IProgress<long>? progress, CancellationToken ct)
    {
        var kind = KindOf(path);
        if (kind == ArchiveKind.Cab)
        {
            using var cabinets = new CabDiskFiles(null, true, ct, false);
            return CabTester.Run(path, cabinets, progress, ct);
        }
        // An open read view of the archive lends its password, so its encrypted members are read and checked too.
        using var password = CopyViewPassword(new Location(Scheme, "", Location.FileSystem(path)));
        using var index = ArchiveIndex.Build(this, path, password, ct);
        var lines = new List<ArchiveTestLine>();
        foreach (var warning in index.Warnings) lines.Add(new ArchiveTestLine(IssueSeverity.Warning, "", warning));
        int files = 0, verified = 0, decodedOnly = 0, damaged = 0, notChecked = 0;
        long done = 0;
        var buffer = new byte[ArchiveFormats.ByteCopyBuffer];
        foreach (var member in index.Members)
        {
            ct.ThrowIfCancellationRequested();
            if (member.Kind != MemberKind.File) continue;
            files++;
            var name = Normalize(member.Name);
            if (member.Encrypted && password is null)
            {
                notChecked++;
                lines.Add(new ArchiveTestLine(IssueSeverity.Warning, name, "Encrypted; not checked without its password."));
                continue;
            }
            try
            {
                using (var content = index.Reader.Open(member.Index, ct))
                {
                    int read;
                    while ((read = content.Read(buffer)) != 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        done += read;
                        progress?.Report(done);
                    }
                }
                if (index.Verifies(member)) verified++;
                else decodedOnly++;
            }
            catch (Exception e) when (e is InvalidDataException or IOException or NotSupportedException or CryptographicException
                or SharpCompress.Common.SharpCompressException)
            {
                damaged++;
                lines.Add(new ArchiveTestLine(IssueSeverity.Error, name, e.Message));
            }
        }
        return new ArchiveTestReport(files, verified, decodedOnly, damaged, notChecked, null!, lines, index.Warnings.Count != 0);
    }

    private void List(Location location, IEnumerationSink sink, CancellationToken ct)
    {
        var index = Acquire(location, ct);
        foreach (var warning in index.Warnings) sink.ReportIssue(warning);
        foreach (var note in index.Notes) sink.ReportNote(note);
        var folder = location.Path.Trim('/');
        if (!index.Children.TryGetValue(folder, out var children))
            throw new DirectoryNotFoundException($"\"{folder}\" is not a folder of this archive.");
        var token = _listings.Add(index.Path, index.Identity, index.Length, index.Modified);
        var problem = index.WriteProblem;
        var entries = new EntryData[children.Count];
        for (int i = 0; i < children.Count; i++)
        {
            var child = children[i];
            var full = folder.Length == 0 ? child.Name : folder + "/" + child.Name;
            if (child.Member is not { } member)
            {
                entries[i] = new EntryData(child.Name, EntryKind.Directory, -1, child.Modified)
                {
                    Tag = new ArchiveMemberTag(-1, 0, false, null)
                    {
                        ArchiveRevision = token,
                        ArchiveMutationProblem = (problem ?? ArchivePaths.Problem(full))!,
                        ArchiveSourceToken = token,
                        ArchiveSourceIdentity = index.Identity!,
                    },
                };
                continue;
            }
            var flags = member.Encrypted ? EntryFlags.Encrypted : EntryFlags.None;
            if (member.Kind is MemberKind.SymbolicLink or MemberKind.HardLink) flags |= EntryFlags.Link;
            if (member.Kind is MemberKind.Special) flags |= EntryFlags.SpecialFile;
            entries[i] = new EntryData(child.Name, EntryKind.File, member.Size,
                member.Modified is { } modified ? modified.ToUniversalTime().Ticks : 0)
            {
                Flags = flags,
                Tag = new ArchiveMemberTag(member.Index, child.Ordinal, member.Encrypted, member.Details)
                {
                    ArchiveRevision = token,
                    ArchiveMutationProblem = (problem ?? ArchivePaths.Problem(full))!,
                    ArchiveSourceToken = token,
                    ArchiveSourceIdentity = index.Identity!,
                },
            };
        }
        sink.AddBatch(entries);
    }

    /// <summary>
    /// The index of the archive a location is in: the newest open view's, else a held unprotected index
    /// that still matches the file, else a new one. An archive that needs a password to be listed
    /// throws <see cref="ArchiveReadPasswordRequiredException"/>.
    /// </summary>
    private ArchiveIndex Acquire(Location location, CancellationToken ct)
    {
        var archive = ArchivePath(location);
        var root = location.WithPath("");
        lock (_gate)
        {
            if (View(root) is { } view)
            {
                if (!view.StillMatches())
                    throw new IOException("The archive changed since it was opened. Go back and open it again.");
                return view;
            }
            if (_indexes.TryGetValue(archive, out var held))
            {
                if (held.StillMatches()) return held;
                Release(_indexes, archive);
            }
        }
        var index = ArchiveIndex.Build(this, archive, null, ct);
        lock (_gate)
        {
            if (_indexes.Remove(archive, out var raced)) raced.Dispose();
            while (_indexes.Count >= HeldIndexes)
                Release(_indexes, _indexes.MinBy(pair => pair.Value.Built).Key);
            _indexes[archive] = index;
        }
        return index;
    }

    private static void Release(Dictionary<string, ArchiveIndex> indexes, string archive)
    {
        if (indexes.Remove(archive, out var index)) index.Dispose();
    }

    /// <summary>The newest open view of an archive root; null when none is open. Called under the gate.</summary>
    private ArchiveIndex? View(Location root) => _views.FindLast(view => view.Root == root).Index;

    private void CloseView(Location root, ArchiveIndex index)
    {
        lock (_gate)
        {
            _views.Remove((root, index));
        }
        index.Dispose();
    }

    /// <summary>The profile the archive worker writes an archive of <paramref name="kind"/> with, or null when it writes none.</summary>
    private static ArchiveWriteProfile? WriteProfile(string path, ArchiveKind kind) => kind switch
    {
        ArchiveKind.Tar => new ArchiveWriteProfile(ArchiveWriteFormat.Tar),
        ArchiveKind.TarGzip => new ArchiveWriteProfile(ArchiveWriteFormat.TarGzip),
        ArchiveKind.TarBzip2 => new ArchiveWriteProfile(ArchiveWriteFormat.TarBzip2),
        ArchiveKind.TarXz => new ArchiveWriteProfile(ArchiveWriteFormat.TarXz),
        ArchiveKind.TarZstd => new ArchiveWriteProfile(ArchiveWriteFormat.TarZstd),
        ArchiveKind.Gzip => new ArchiveWriteProfile(ArchiveWriteFormat.Gzip),
        ArchiveKind.Bzip2 => new ArchiveWriteProfile(ArchiveWriteFormat.Bzip2),
        ArchiveKind.Zstd => new ArchiveWriteProfile(ArchiveWriteFormat.Zstd),
        ArchiveKind.SevenZip => ArchiveWriteProfile.ForSevenZip(),
        ArchiveKind.Rar when IsRar5(path) => ArchiveWriteProfile.ForRar5(),
        ArchiveKind.Cab => ArchiveWriteProfile.ForCab(ArchiveCabMethod.Preserve, 0, 3),
        _ => null,
    };

    /// <summary>Why the bound writer refuses a change to the archive now, or null when it takes one.</summary>
    private string? Availability(string archive, ArchiveWriteProfile profile)
    {
        var plan = new ArchivePlan(Path.GetFullPath(archive), null, [], CompressionLevel.Optimal, false, profile);
        return MutationAvailability is { } availability
            ? availability(plan) is { Available: false } refused ? refused.Reason ?? ArchiveJobAvailability.Unqualified.Reason : null
            : ArchiveJobAvailability.Unqualified.Reason;
    }

    private static bool IsRar5(string path)
    {
        using var stream = ArchiveFormats.OpenShared(path, null);
        Span<byte> head = stackalloc byte[8];
        return stream.ReadAtLeast(head, 8, throwOnEndOfStream: false) == 8 && head.SequenceEqual(ArchiveFormats.Rar5Signature);
    }

    private static ArchiveKind KindOf(string path) =>
        File.Exists(path) ? ArchiveRegistry.Detect(path) : ArchiveKind.Unknown;

    private static string ArchivePath(Location location) =>
        location.Container is { IsFileSystem: true } container
            ? Path.GetFullPath(container.Path)
            : throw new NotSupportedException("Only an archive stored in a local folder can be read here.");

    /// <summary>A member name with forward slashes, no leading "./" and no leading or trailing slash.</summary>
    private static string Normalize(string name)
    {
        var result = name.Replace('\\', '/');
        while (result.StartsWith("./", StringComparison.Ordinal)) result = result[2..];
        return result.Trim('/');
    }

    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.SourceChanged,
        "The archive changed since it was listed. Refresh the listing and try again.");

    /// <summary>One listed child of a folder: a member, or a folder (Member null) that member names imply.</summary>
    private sealed record Child(string Name, MemberInfo? Member, int Ordinal, long Modified);

    /// <summary>Releases an open view when its prepared location is disposed.</summary>
    private sealed class ViewLease(ArchiveProvider provider, Location root, ArchiveIndex index) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) provider.CloseView(root, index);
        }
    }

    /// <summary>One archive's reader, its members and its folders, with the file facts it was read at.</summary>
    private sealed class ArchiveIndex : IDisposable
    {
        private readonly object _read = new();

        private ArchiveIndex(string path, ArchiveKind kind, IMemberReader reader, string? identity, long length, long modified)
        {
            Path = path;
            Kind = kind;
            Reader = reader;
            Identity = identity;
            Length = length;
            Modified = modified;
        }

        internal string Path { get; }
        internal ArchiveKind Kind { get; }
        internal IMemberReader Reader { get; }
        internal string? Identity { get; }
        internal long Length { get; }
        internal long Modified { get; }
        internal long Built { get; } = Environment.TickCount64;
        internal List<MemberInfo> Members { get; } = [];
        internal List<string> Warnings { get; } = [];
        internal IReadOnlyList<string> Notes => (Reader as IListingNotes)?.Notes ?? [];
        internal Dictionary<string, List<Child>> Children { get; } = new(StringComparer.Ordinal);
        internal bool Encrypted => Members.Exists(member => member.Encrypted);

        /// <summary>The password an open view was opened with; disposed with the index.</summary>
        internal ArchiveJobPassword? Password { get; set; }

        /// <summary>Why the archive cannot be changed here, or null when the bound writer takes a change.</summary>
        internal string? WriteProblem { get; private set; }

        internal static ArchiveIndex Build(ArchiveProvider provider, string path, ArchiveJobPassword? password, CancellationToken ct)
        {
            var info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("The archive no longer exists.", path);
            var identity = provider.GetSourceIdentity(path);
            var kind = ArchiveRegistry.Detect(path);
            var reader = Open(path, kind, password, ct);
            var index = new ArchiveIndex(path, kind, reader, identity, info.Length, info.LastWriteTimeUtc.Ticks);
            try
            {
                index.Members.AddRange(reader.List(index.Warnings.Add, ct));
                index.Arrange();
                index.WriteProblem = WriteProfile(path, kind) is { } profile
                    ? (reader as IWriteRefusalSource)?.WriteRefusal ?? provider.Availability(path, profile)
                    : provider.ReadOnlyReason(new Location(provider.Scheme, "", Location.FileSystem(path)));
                return index;
            }
            catch
            {
                index.Dispose();
                throw;
            }
        }

        private static IMemberReader Open(string path, ArchiveKind kind, ArchiveJobPassword? password, CancellationToken ct)
        {
            switch (kind)
            {
                case ArchiveKind.Rar:
                    Rar5ReadPasswordSession? session = null;
                    if (password is not null)
                    {
                        using var grant = password.CreateGrant();
                        session = grant.UseOnce(value => new Rar5ReadPasswordSession(value, new ArchiveCryptoWorkBudget(), ct));
                    }
                    try { return RarMemberReader.Open(path, session, ct); }
                    catch (InvalidDataException e) when (e.Message == RarArchive.EncryptedListMessage && session is null)
                    {
                        throw new ArchiveReadPasswordRequiredException();
                    }
                    catch
                    {
                        session?.Dispose();
                        throw;
                    }
                case ArchiveKind.SevenZip or ArchiveKind.Zip:
                    string? text = null;
                    if (password is not null)
                    {
                        using var grant = password.CreateGrant();
                        text = grant.UseOnce(value => new string(value));
                    }
                    return kind == ArchiveKind.Zip ? new ZipMemberReader(path, text) : SevenZipMemberReader.Open(path, text, ct);
                case ArchiveKind.Cab:
                    return CabReader.Open(path, null, ct, allowCabSiblings: true);
                case ArchiveKind.Iso:
                    return new IsoMemberReader(path);
                case ArchiveKind.Unknown:
                    throw new InvalidDataException("The file is not an archive LanteZo can read.");
                default:
                    return ArchiveRegistry.IsTar(kind) ? new TarMemberReader(path, kind) : new StandaloneMemberReader(path, kind);
            }
        }

        /// <summary>Files every member under its folder, adding the folders that member names imply.</summary>
        private void Arrange()
        {
            Children[""] = [];
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var member in Members)
            {
                var name = Normalize(member.Name);
                if (name.Length == 0) continue;
                var slash = name.LastIndexOf('/');
                var folder = slash < 0 ? "" : name[..slash];
                var leaf = name[(slash + 1)..];
                var modified = member.Modified is { } time ? time.ToUniversalTime().Ticks : 0;
                EnsureFolder(folder, 0);
                if (member.Kind == MemberKind.Directory)
                {
                    EnsureFolder(name, modified);
                    continue;
                }
                var ordinal = seen.GetValueOrDefault(name);
                seen[name] = ordinal + 1;
                Children[folder].Add(new Child(leaf, member, ordinal, modified));
            }
        }

        private void EnsureFolder(string folder, long modified)
        {
            if (Children.ContainsKey(folder)) return;
            Children[folder] = [];
            var slash = folder.LastIndexOf('/');
            var parent = slash < 0 ? "" : folder[..slash];
            EnsureFolder(parent, 0);
            Children[parent].Add(new Child(folder[(slash + 1)..], null, 0, modified));
        }

        /// <summary>The member listed in <paramref name="folder"/> as <paramref name="name"/>, the <paramref name="ordinal"/>-th of that name.</summary>
        internal MemberInfo? Find(string folder, string name, int ordinal) =>
            Children.TryGetValue(folder.Trim('/'), out var children)
                ? children.FirstOrDefault(child => child.Member is not null && child.Name == name && child.Ordinal == ordinal)?.Member
                : null;

        internal bool StillMatches()
        {
            var info = new FileInfo(Path);
            return info.Exists && info.Length == Length && info.LastWriteTimeUtc.Ticks == Modified;
        }

        /// <summary>Whether the format's read of the member checks a checksum it carries.</summary>
        internal bool Verifies(MemberInfo member) => Reader switch
        {
            RarMemberReader rar => rar.Verifies(member.Index),
            SevenZipMemberReader sevenZip => sevenZip.Verifies(member.Index),
            ZipMemberReader => true,
            StandaloneMemberReader => Kind is ArchiveKind.Bzip2 or ArchiveKind.Xz,
            _ => false,
        };

        /// <summary>
        /// Reads the smallest encrypted member to its end, so a wrong password fails here and not
        /// at the first read of a member. A ZIP member carries a check value of its password (the last
        /// byte of ZipCrypto's header, WinZip AES's verifier) that opening it tests: a ZIP member that
        /// passes it but cannot be read is taken as damaged, and the next one is read, so the password
        /// is wrong when a check value refuses it; a damaged member is reported where it is read.
        /// </summary>
        internal void ProvePassword(CancellationToken ct)
        {
            var probes = Members.Where(member => member.Encrypted && member.Kind == MemberKind.File).OrderBy(member => member.Size);
            foreach (var probe in Reader is ZipMemberReader ? probes : probes.Take(1))
            {
                bool opened = false;
                try
                {
                    lock (_read)
                    {
                        using var content = Reader.Open(probe.Index, ct);
                        opened = Reader is ZipMemberReader;
                        content.CopyTo(Stream.Null);
                    }
                    return;
                }
                catch (Exception e) when (e is InvalidDataException or CryptographicException or SharpCompress.Common.SharpCompressException)
                {
                    // Past the check value a failure is the member's damage (WinZip AES checks its code as the member closes).
                    if (!opened) throw new InvalidDataException("The supplied archive password is incorrect.", e);
                }
            }
        }

        /// <summary>Copies the member to a private temporary file deleted on close, so it can be read at any offset.</summary>
        internal IContentSource Copy(MemberInfo member, string name, CancellationToken ct)
        {
            var temporary = System.IO.Path.Combine(System.IO.Path.GetTempPath(), ".lantezo-arc-member-" + Guid.NewGuid().ToString("N") + ".tmp");
            var copy = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 64 * 1024,
                FileOptions.DeleteOnClose);
            try
            {
                if (Reader.SharesCursor)
                    lock (_read) CopyTo(member, copy, ct);
                else
                    CopyTo(member, copy, ct);
                copy.Position = 0;
                return new StreamContentSource(name, copy);
            }
            catch (InvalidDataException e) when (member.Encrypted && e.Message.Contains("needs its password", StringComparison.Ordinal))
            {
                copy.Dispose();
                throw new ArchiveReadPasswordRequiredException();
            }
            catch (Exception e) when (e is InvalidDataException or SharpCompress.Common.SharpCompressException)
            {
                // A damaged member fails as a read of this item does, so a copy out asks about it and goes on.
                copy.Dispose();
                throw new IOException(e.Message, e);
            }
            catch
            {
                copy.Dispose();
                throw;
            }
        }

        private void CopyTo(MemberInfo member, Stream copy, CancellationToken ct)
        {
            using var content = Reader.Open(member.Index, ct);
            content.CopyToAsync(copy, ct).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            lock (_read) Reader.Dispose();
            Password?.Dispose();
        }
    }
}
