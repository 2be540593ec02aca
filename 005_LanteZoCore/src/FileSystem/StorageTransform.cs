using System.Collections.Immutable;
using LanteZo.Core.Resources;
using System.Runtime.CompilerServices;

namespace LanteZo.Core.FileSystem;

/// <summary>One captured root and its Windows-path admission state.</summary>
public sealed record StorageTarget(ItemRef Source, string Path);

/// <summary>
/// One side-effect-free traversal. Its lifetime is selected by <c>Using</c>, so a dependent that
/// stops enumerating cannot strand a descendant lease.
/// </summary>
public interface IStorageTraversal : IDisposable
{
    IStorageObjectLease Root { get; }
    IReadOnlyList<StorageObjectIdentity> RootAncestors(CancellationToken ct);
    /// <summary>Return the fresh direct-child leases supplied by the traversal implementation.</summary>
    IEnumerable<IStorageObjectLease> Children(IStorageObjectLease directory, CancellationToken ct);
    /// <summary>One child at a time; dependent code requests leases only after an entry is admitted.</summary>
    IEnumerable<StorageTraversalEntry> Entries(IStorageObjectLease directory, CancellationToken ct)
    {
        // This is an iterator, so nothing is called until enumeration. The default cannot tell
        // files from folders, so IsDirectory stays null.
        foreach (var child in Children(directory, ct))
            yield return new StorageTraversalEntry(child.Path, null, child, null);
    }
}

/// <summary>
/// Either an admitted child observation or one path-local failure. A later download/export will
/// attach snapshot and cleanup semantics outside this read-only traversal.
/// </summary>
public sealed record StorageTraversalEntry(
    string Path, bool? IsDirectory, IStorageObjectLease? Object,
    StorageProblem? Problem)
{
    /// <summary>Optionally re-establishes this deferred child after an exceptional provider recovery.</summary>
    public Func<CancellationToken, StorageTraversalEntry>? Retry { get; init; }
}

public interface IStorageObjectLease : IDisposable
{
    string Path { get; }
    StorageObjectIdentity Identity { get; }
    StorageObservation Observe(CancellationToken ct);
    /// <summary>Restate one authoritative state fact before a Scan-derived mutation.</summary>
    StorageObservation PrepareMutation(StorageAction action, CancellationToken ct);
    /// <summary>Apply an already-admitted action.</summary>
    StorageMutationResult ApplyAdmitted(StorageAction action);
    /// <summary>NTFS rewrite volume of <paramref name="action"/> for a Batch admitted into space; 0 for the rest.</summary>
    long RewrittenBytes(StorageAction action) => 0;
}

/// <summary>
/// The only dangerous extension point available to read/scan code. This interface deliberately does
/// not receive a path string; the implementation must own any required path/container invariant.
/// </summary>
public interface IStorageTransforms
{
    StorageProblem Unavailable(StorageAction action);
    IStorageReviewLease InspectRoot(StorageTarget target, StorageAction? action, CancellationToken ct);
    IStorageTraversal OpenReviewedRoot(IStorageReviewLease root, StorageAction action, CancellationToken ct);
    /// <summary>Last decode for Review's live basis; null means that no such observation is available.</summary>
    StorageObservation? EvaluatePinnedRoot(IStorageReviewLease root, StorageAction? action) => null;
    /// <summary>
    /// Rebuild Review's decisive facts from the object pinned since
    /// <see cref="InspectRoot"/>, without a destination or relationship anchor.
    /// </summary>
    /// <exception cref="NotSupportedException">When the adapter has no such
    /// pinned-object observer.</exception>
    StorageObservation InspectPinnedRoot(
        IStorageReviewLease root, StorageAction? action, CancellationToken ct)
        => throw new NotSupportedException(
            "Pinned-root reinspection is unavailable on this adapter.");
    /// <summary>Begin a cancellable count owned by one Scan; otherwise the workload is admitted as None.</summary>
    IDisposable? StartScopeCount(
        IReadOnlyList<IStorageReviewLease> roots, StorageAction action, StorageScope scope,
        IStorageScopeCountSink sink) => null;
}

/// <summary>Until the Windows production adapter is qualified every transformation is unavailable.</summary>
public sealed class NoStorageTransforms : IStorageTransforms
{
    private readonly StorageProblem? _reason;

    public NoStorageTransforms(StorageProblem? reason = null) => _reason = reason;

    /// <summary>
    /// A reason passed to the constructor always wins. Otherwise the message depends on whether
    /// this process runs on Windows.
    /// </summary>
    public StorageProblem Unavailable(StorageAction action) => _reason ??
        (OperatingSystem.IsWindows()
            ? new StorageProblem(StorageReasonKind.LanteZoBoundary, "build-unqualified",
                "NTFS storage changes are not enabled in this build while qualification is unfinished.", false)
            : new StorageProblem(StorageReasonKind.WindowsLimitation, "platform",
                action is StorageAction.EncryptEfs or StorageAction.DecryptEfs
                    ? "EFS encryption and its key backup require Windows and a qualified NTFS volume."
                    : "NTFS compression requires a qualified Windows NTFS volume.", false));

    /// <summary>
    /// Throws for every target, whatever reason was supplied.
    /// </summary>
    public IStorageReviewLease InspectRoot(StorageTarget target, StorageAction? action, CancellationToken ct) =>
        throw new NotSupportedException("Storage transformations are unsupported on this platform.");

    public IStorageTraversal OpenReviewedRoot(IStorageReviewLease root, StorageAction action, CancellationToken ct) =>
        throw new NotSupportedException(Unavailable(action).Message);
}

/// <summary>Central Windows practice-(c) guards. Never let an invented path string into the adapter.</summary>
public static class StoragePaths
{
    /// <summary>
    /// A LanteZo-owned ordinary or volume-mapped trusted-local path: no alternate-stream syntax,
    /// slash/NUL, wildcard or dot/dot-dot child component.
    /// </summary>
    public static bool IsOrdinaryLocalPath(string? path)
    {
        // 32767 is the Windows extended-length path limit. Forward slashes are refused outright
        // rather than read as separators.
        if (string.IsNullOrEmpty(path) || path.Contains('\0') || path.Contains('/') || path.Length > 32767)
            return false;
        var rest = path.AsSpan();
        // The \\?\ prefix is stripped before the root is checked, so \\?\C:\a is judged like C:\a.
        var extended = rest.StartsWith(@"\\?\", StringComparison.Ordinal);
        if (extended) rest = rest[4..];
        int index;
        // Two roots are accepted. One is a drive root such as C:\, where components start at index
        // 3. The other is Volume{...}\, accepted only after the \\?\ prefix. Its 36-character GUID
        // puts '}' at 43 and the backslash at 44, so components start at 45.
        if (rest.Length >= 3 && char.IsAsciiLetter(rest[0]) && rest[1] is ':' && rest[2] is '\\')
            index = 3;
        else if (rest.Length >= 45 && rest.StartsWith("Volume{", StringComparison.OrdinalIgnoreCase) &&
            rest[43] is '}' && rest[44] is '\\' && extended && Guid.TryParse(rest[6..44], out _))
            index = 45;
        else return false;
        // Any colon past the root is refused, which keeps alternate-stream names such as a:b out.
        if (rest[index..].Contains(':')) return false;
        var tail = rest[index..];
        // Each backslash-separated component must pass IsChildName. A doubled backslash gives an
        // empty component and fails, while a single trailing backslash ends the loop and is
        // accepted.
        while (!tail.IsEmpty)
        {
            var separator = tail.IndexOf('\\');
            if (!IsChildName(separator < 0 ? tail : tail[..separator])) return false;
            if (separator < 0) break;
            tail = tail[(separator + 1)..];
        }
        return true;
    }

    public static bool IsChildName(ReadOnlySpan<char> name) =>
        !name.IsEmpty &&
        !name.SequenceEqual(".") &&
        !name.SequenceEqual("..") &&
        name.IndexOfAny('\\', '/', ':') < 0 &&
        name.IndexOfAny('\0', '*', '?') < 0;

    public static StorageProblem? SourceProblem(ItemRef? source) =>
        SourceProblem(source, "NTFS compression");

    internal static StorageProblem? SourceProblem(ItemRef? source, string feature)
    {
        // Arms are tried in order, so a non-local parent is reported before any name or path
        // problem. Kinds other than file and directory reach the last arm.
        string? reason = source switch
        {
            null => "The captured item is unavailable.",
            { Kind: EntryKind.File or EntryKind.Directory } item when
                !item.Parent.IsFileSystem || item.Parent.Container is not null || item.Parent.Session is not null =>
                "This item is not an ordinary local filesystem original. Archive, remote and virtual items cannot use " +
                feature + ".",
            { Kind: EntryKind.File or EntryKind.Directory } item when !IsChildName(item.Name.AsSpan()) =>
                "The captured name contains path or stream syntax that LanteZo cannot use for storage changes.",
            { Kind: EntryKind.File or EntryKind.Directory } item when !IsOrdinaryLocalPath(item.Parent.Path) =>
                "The original location is not an ordinary local Windows path that LanteZo can use for storage changes.",
            { Kind: EntryKind.File or EntryKind.Directory } item when
                !IsOrdinaryLocalPath($"{item.Parent.Path.TrimEnd('\\')}\\{item.Name}") =>
                "The captured storage path is invalid or too long.",
            { Kind: EntryKind.File or EntryKind.Directory } => null,
            _ => "Select a file or folder. This item kind cannot use " + feature + "."
        };
        return reason is null ? null : new(StorageReasonKind.LanteZoBoundary, "source-path", reason, false);
    }

    public static ImmutableArray<StorageTarget> Capture(IReadOnlyList<ItemRef> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // Capture throws on the first unusable source, so a batch yields all its targets or none.
        if (sources.Count is < 1 or > 64) throw new ArgumentException("Select between 1 and 64 roots.", nameof(sources));
        var result = ImmutableArray.CreateBuilder<StorageTarget>(sources.Count);
        for (var index = 0; index < sources.Count; index++)
        {
            var source = sources[index];
            var problem = SourceProblem(source);
            if (problem is not null) throw new ArgumentException(problem.Message, nameof(sources));
            var path = $"{source.Parent.Path.TrimEnd('\\')}\\{source.Name}";
            if (!IsOrdinaryLocalPath(path)) throw new ArgumentException("The captured storage path is invalid.", nameof(sources));
            // Only the fields listed here carry into the captured target, under a plain
            // file-system location built from the parent path.
            var pure = new ItemRef(
                Location.FileSystem(source.Parent.Path), source.Name, source.Kind, source.Size, source.Modified)
            {
                Flags = source.Flags, NativeAttributes = source.NativeAttributes,
                NativeReparseTag = source.NativeReparseTag
            };
            result.Add(new(pure, path));
        }
        // MoveToImmutable needs the count to equal the capacity. Every iteration either adds one
        // target or throws, so it does.
        return result.MoveToImmutable();
    }
}
