/*
 * Rebuilds a ZIP into a stage owned by LegacyZipPublicationTransaction. Write copies or edits the
 * original members when the plan has a baseline, then writes the additions, streaming local files
 * and hashing them for a move. The stage is read back in full and its count checked, then
 * captured, prepared and published, with items marked done inside the publish callback. The calls
 * must run in that order, and sources of a move are removed only after publication. Any failure is
 * recorded and the unpublished stage is cleaned up before rethrowing.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

/// <summary>
/// The legacy ZIP route, for a plan without a worker profile: the new archive is written beside
/// the original from the kept members and the local sources, read back whole, and published over
/// the original through the journaled legacy publication. A move removes its sources only after
/// the published archive is proved to be the verified one.
/// </summary>
internal sealed class ZipUpdateExecutor(Job job, IFileSystemOperations fs, JobJournal journal,
    Action<string, string, string>? replaceFile) : ExecutorBase(job, fs, journal)
{
    public override void Execute()
    {
        var plan = Job.Request.Archive ?? throw new InvalidOperationException("An archive job needs its plan.");
        var archive = Path.GetFullPath(plan.ArchivePath);
        var folder = Path.GetDirectoryName(archive) ?? throw new IOException("The archive needs a folder.");
        // Without MoveSources, move is null and every move call below is skipped.
        var move = plan.MoveSources ? new ArchiveMoveSources(Job, Fs, Journal, plan, archive) : null;
        using var publication = new LegacyZipPublicationTransaction(Job, Fs, Journal, plan, archive, folder, move, replaceFile);
        int written = 0;
        try
        {
            ArchiveMutationReadStream? source = null;
            try
            {
                // Without a baseline there is no original to read, so the archive is built from
                // additions alone.
                if (plan.Baseline is not null)
                {
                    source = new ArchiveMutationReadStream(archive);
                    publication.CaptureOpenedSource(source);
                    // The stream is rewound after CaptureOpenedSource, so the ZIP reader starts at
                    // the beginning.
                    source.Position = 0;
                }
                using var stage = publication.CreateStage();
                // The writer is disposed before Flush, so the central directory it writes on
                // disposal is already in the stage; leaveOpen keeps the stage usable.
                using (var output = new ZipArchive(stage, ZipArchiveMode.Create, leaveOpen: true))
                    written = Write(plan, source, output, move);
                stage.Flush(true);
            }
            finally { source?.Dispose(); }
            Job.Checkpoint();
            // The whole new archive is read back before it may replace anything.
            using (var check = publication.OpenStageRead())
            {
                Verify(check, written);
                // The stage is rewound after Verify, so CaptureVerifiedStage reads it from the
                // start.
                check.Position = 0;
                publication.CaptureVerifiedStage(check);
            }
            publication.Prepare();
            Job.Checkpoint();
            publication.Publish(() =>
            {
                // Items are marked done only through the publish callback, so a failed publication
                // never counts them.
                for (var i = 0; i < written; i++) Job.ItemDone();
            });
            if (move is not null)
                move.RemoveAfterPublication(publication.PreparedSha256, publication.RequiredOrigin!);
            else if (Job.Request.Sources.Count == plan.Changes.Count)
                for (var i = 0; i < plan.Changes.Count; i++) Job.RootCompleted(i);
            Job.SetSummary("The ZIP archive was saved.");
            Job.SetCurrent(null);
        }
        catch (Exception error)
        {
            publication.RecordFailure(error);
            // The stage is deleted only when unpublished, then the error is rethrown; the original
            // archive stays in place.
            publication.CleanupUnpublishedStage();
            throw;
        }
    }

    /// <summary>Writes the kept and changed members of the original, then every addition; returns the members written.</summary>
    private int Write(ArchivePlan plan, Stream? source, ZipArchive output, ArchiveMoveSources? move)
    {
        // Every written member name is recorded here, folders with their trailing '/', to catch
        // duplicates.
        var names = new HashSet<string>(StringComparer.Ordinal);
        var additions = plan.Changes.Where(change => change.Kind is ArchiveChangeKind.AddFile or ArchiveChangeKind.AddDirectory
            or ArchiveChangeKind.AddInput or ArchiveChangeKind.CreateDirectory).ToArray();
        // Names are stored without a trailing slash, so an incoming "x" and an existing "x/" or
        // "x" collide.
        var incoming = new HashSet<string>(additions.Select(change => change.MemberPath.TrimEnd('/')), StringComparer.Ordinal);
        int count = 0;
        if (source is not null)
        {
            using var original = ArchiveLegacyNames.OpenZip(source, leaveOpen: true);
            // The first member with a given name has ordinal 0 and the second has 1, so a change
            // with Ordinal 1 touches only the second duplicate.
            var ordinals = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var entry in original.Entries)
            {
                Job.Checkpoint();
                var ordinal = ordinals.GetValueOrDefault(entry.FullName);
                ordinals[entry.FullName] = ordinal + 1;
                var name = entry.FullName;
                var trimmed = name.TrimEnd('/');
                // The first matching change wins; later changes naming the same occurrence are
                // ignored.
                var change = plan.Changes.FirstOrDefault(candidate => Names(candidate, trimmed, ordinal));
                if (change?.Kind == ArchiveChangeKind.Delete) continue;
                if (change?.Kind == ArchiveChangeKind.Rename)
                    name = Renamed(change, name);
                // An incoming name replaces an existing one only when the policy says so.
                if (incoming.Contains(name.TrimEnd('/')) && !entry.FullName.EndsWith('/'))
                {
                    // Under Replace the old member is dropped and the addition writes it later;
                    // under Skip the old one is kept and the addition is skipped below. Any other
                    // policy throws.
                    if (plan.AddConflictPolicy == ArchiveAddConflictPolicy.Replace) continue;
                    if (plan.AddConflictPolicy != ArchiveAddConflictPolicy.Skip)
                        throw new IOException("“" + name + "” is already in the archive. Choose whether to replace or skip existing names.");
                }
                if (!names.Add(name)) throw new IOException("“" + name + "” would be in the archive twice.");
                // A replacement writes the local file under the possibly renamed name, with no
                // move input, so its hash is not recorded.
                if (change?.Kind == ArchiveChangeKind.Replace)
                {
                    AddFile(output, change.SourcePath!, name, null, move);
                    count++;
                    continue;
                }
                if (entry.IsEncrypted)
                    throw new IOException("“" + entry.FullName + "” is encrypted, and this ZIP route cannot rewrite encrypted members. The archive was kept.");
                // Folder entries are stored without compression. Kept files are decompressed and
                // recompressed at the plan's level, keeping their time and external attributes.
                var copy = output.CreateEntry(name, name.EndsWith('/') ? CompressionLevel.NoCompression : plan.CompressionLevel);
                copy.LastWriteTime = entry.LastWriteTime;
                copy.ExternalAttributes = entry.ExternalAttributes;
                if (!name.EndsWith('/'))
                {
                    using var from = entry.Open();
                    using var to = copy.Open();
                    from.CopyTo(to);
                }
                count++;
            }
        }
        foreach (var change in additions)
        {
            Job.Checkpoint();
            var member = change.MemberPath.TrimEnd('/');
            if (ArchivePaths.Problem(member) is { } problem) throw new IOException(problem);
            // Both "x" and "x/" are checked, so a file and a folder of the same name collide. Only
            // Skip passes over the clash; every other policy throws.
            if (names.Contains(member) || names.Contains(member + "/"))
            {
                if (plan.AddConflictPolicy == ArchiveAddConflictPolicy.Skip) { Job.ItemSkipped(); continue; }
                throw new IOException("“" + member + "” would be in the archive twice.");
            }
            if (change.Kind == ArchiveChangeKind.CreateDirectory)
            {
                names.Add(member + "/");
                // A created folder gets the current time, since it has no source.
                output.CreateEntry(member + "/").LastWriteTime = DateTimeOffset.Now;
                count++;
            }
            else if (change.Kind == ArchiveChangeKind.AddDirectory)
                count += AddFolder(output, change.SourcePath!, member, names, move);
            else
            {
                names.Add(member);
                // A move captures the source before it is read; the returned input then receives
                // the hash of the bytes written.
                AddFile(output, change.SourcePath!, member, move?.Capture(change.SourcePath!, false), move);
                count++;
            }
        }
        // Totals are added once after all members are written, with the count that Verify later
        // expects.
        Job.AddTotals(count, 0);
        return count;
    }

    /// <summary>Adds a local folder and everything below it, without following links.</summary>
    private int AddFolder(ZipArchive output, string path, string member, HashSet<string> names, ArchiveMoveSources? move)
    {
        // A vanished folder throws, and so does a link or a file given as a folder.
        var info = Fs.TryGetInfo(path) ?? throw new FileNotFoundException("The source folder no longer exists.", path);
        if (!info.IsDirectory || info.IsLink) throw new IOException("Only local folders can be added as folders: " + path);
        move?.Capture(path, true);
        if (!names.Add(member + "/")) throw new IOException("“" + member + "” would be in the archive twice.");
        var entry = output.CreateEntry(member + "/");
        entry.LastWriteTime = info.ModifiedUtc is { } modified ? new DateTimeOffset(modified) : DateTimeOffset.Now;
        // The count starts at 1 for the folder's own entry.
        int count = 1;
        // Children are sorted ordinally, so the archive order does not depend on enumeration
        // order.
        foreach (var child in Directory.EnumerateFileSystemEntries(path).Order(StringComparer.Ordinal))
        {
            Job.Checkpoint();
            var childInfo = Fs.TryGetInfo(child);
            // A child that disappeared since enumeration is passed over without counting it as
            // skipped.
            if (childInfo is null) continue;
            var childMember = member + "/" + Path.GetFileName(child);
            if (childInfo.IsLink)
            {
                Job.ItemSkipped();
                continue;
            }
            if (childInfo.IsDirectory) count += AddFolder(output, child, childMember, names, move);
            else
            {
                if (!names.Add(childMember)) throw new IOException("“" + childMember + "” would be in the archive twice.");
                AddFile(output, child, childMember, move?.Capture(child, false), move);
                count++;
            }
        }
        return count;
    }

    /// <summary>Writes one local file under member, hashing the bytes a move later proves unchanged.</summary>
    private void AddFile(ZipArchive output, string path, string member, ArchiveMoveSources.Input? input, ArchiveMoveSources? move)
    {
        Job.SetCurrent(path);
        // The file is opened before the entry is created, so a missing file fails before an empty
        // member is added.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
        var entry = output.CreateEntry(member, Job.Request.Archive!.CompressionLevel);
        entry.LastWriteTime = File.GetLastWriteTime(path);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using (var to = entry.Open())
        {
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = file.Read(buffer)) != 0)
            {
                Job.Checkpoint();
                // The hash covers exactly the bytes written to the entry, in the same order.
                hash.AppendData(buffer, 0, read);
                to.Write(buffer, 0, read);
            }
        }
        // The hash is recorded only when a move captured this file.
        if (input is not null) move!.Recorded(input, hash.GetHashAndReset());
    }

    /// <summary>Reads every member of the new archive to its end and checks its CRC-32 and count.</summary>
    private void Verify(Stream stage, int expected)
    {
        using var zip = new ZipArchive(stage, ZipArchiveMode.Read, leaveOpen: true);
        // The count is compared first: a stage holding 5 members when 6 were written is refused
        // before any content is read.
        if (zip.Entries.Count != expected)
            throw new IOException("The rebuilt ZIP does not hold the planned members; the original archive was kept.");
        var buffer = new byte[64 * 1024];
        foreach (var entry in zip.Entries)
        {
            Job.Checkpoint();
            // Folder entries have no content to read.
            if (entry.FullName.EndsWith('/')) continue;
            using var content = entry.Open();
            long length = 0;
            int read;
            while ((read = content.Read(buffer)) != 0) length += read;
            // Each member's content is read to its end, and the number of bytes read is compared
            // with the recorded length.
            if (length != entry.Length)
                throw new IOException("The rebuilt ZIP could not be read back; the original archive was kept.");
        }
    }

    /// <summary>Whether a member or folder change names this member occurrence.</summary>
    private static bool Names(ArchiveChange change, string member, int ordinal)
    {
        if (change.Kind is not (ArchiveChangeKind.Delete or ArchiveChangeKind.Rename or ArchiveChangeKind.Replace)) return false;
        var path = change.MemberPath.TrimEnd('/');
        // An exact match with no Ordinal applies to every occurrence; with an Ordinal, it applies
        // only to that occurrence.
        if (member == path) return change.Ordinal is null || change.Ordinal == ordinal;
        // A folder change covers everything below the folder.
        return change.Kind != ArchiveChangeKind.Replace && member.StartsWith(path + "/", StringComparison.Ordinal);
    }

    private static string Renamed(ArchiveChange change, string name)
    {
        var from = change.MemberPath.TrimEnd('/');
        var to = (change.NewMemberPath ?? throw new IOException("A rename needs its new name.")).TrimEnd('/');
        // Only the prefix is swapped. From "docs/" to "notes", the name "docs/a.txt" becomes
        // "notes" + "/a.txt", and "docs/" becomes "notes/".
        return to + name[from.Length..];
    }
}
