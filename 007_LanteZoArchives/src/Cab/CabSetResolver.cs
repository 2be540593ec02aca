using LanteZo.Core.Archives.Cab;
using LanteZo.Core.FileSystem;

namespace LanteZo.Archives.Cab;

/// <summary>One cabinet of a set, together with its source identity.</summary>
/// <param name="Path">Its path.</param>
/// <param name="Stream">Its bytes.</param>
/// <param name="Header">Its parsed header.</param>
/// <param name="Identity">Its identity, when known.</param>
/// <param name="ChangeToken">Its change token, when known.</param>
internal sealed record CabSetVolume(
    string Path,
    Stream Stream,
    CabHeader Header,
    string? Identity,
    string? ChangeToken)
{
    internal string Name => System.IO.Path.GetFileName(Path);
}

/// <summary>A resolved set — possibly a single cabinet.</summary>
/// <param name="Volumes">The chain in order, the resolved origin first.</param>
/// <param name="OpenedIndex">Where the directly selected cabinet stands in the chain.</param>
/// <param name="Complete">Whether the chain runs from its first cabinet to its last.</param>
/// <param name="IncompleteReason">Why the chain is not complete, when a reason is known.</param>
/// <param name="WalkedBack">The cabinets walked back to from the selected one, nearest first.</param>
/// <param name="Held">The cabinets kept open; every other cabinet opened along the way has been disposed.</param>
/// <param name="VerifyLookups">Checks that the names looked up in the directory still resolve as they did, and throws when they do not.</param>
internal sealed record CabSet(
    IReadOnlyList<CabSetVolume> Volumes,
    int OpenedIndex,
    bool Complete,
    string? IncompleteReason,
    IReadOnlyList<CabSetVolume> WalkedBack,
    IReadOnlyList<CabSetVolume> Held,
    Action VerifyLookups);

/// <summary>Follows a cabinet's chain through the directory it came from, in both directions.</summary>
internal static partial class CabSetResolver
{
    /// <summary>How many cabinets a single set may hold.</summary>
    internal const int MaxCabinets = 1024;

    /// <summary>How many folder entries a whole set's CFFOLDER tables may total.</summary>
    internal const int MaxFolderEntries = 1_048_576;

    /// <summary>How many bytes of tables a whole set may total.</summary>
    internal const int MaxTableBytes = 128 * 1024 * 1024;

    /// <summary>The refusal for a set whose directory could not be examined.</summary>
    internal const string DirectoryUnavailable = "the directory of the named cabinet could not be checked";

    private const string CabinetLimit = "the set has more than 1,024 cabinets";
    private const string EntryLimit = "the set has more entries than LanteZo lists";
    private const string UnsafeName = "the set names a neighbouring cabinet in a way LanteZo does not follow";
    private const string BackNotConfirmed = "the cabinets it names as earlier parts do not lead back to it";

    /// <summary>
    /// Resolves the set around the selected cabinet. The caller keeps ownership of opened: it is
    /// never disposed here, even when resolution throws.
    /// </summary>
    internal static CabSet Resolve(string path, Stream opened, CabHeader header, ICabFileAccess files,
        CancellationToken ct, string? selectedToken = null, string? selectedIdentity = null)
    {
        var selected = new CabSetVolume(path, opened, header, selectedIdentity, selectedToken);
        // A damaged file table discredits the references to neighbouring cabinets; the cabinet itself is kept.
        if (header.FileTableDamage != null)
            return new CabSet([selected], 0, false, null, [], [selected], () => { });
        // A cabinet that names no earlier part yet does not number itself 0 cannot be a set's
        // first cabinet, so no neighbour is followed.
        if (!HasPrevious(header) && header.ICabinet != 0)
            return new CabSet([selected], 0, false,
                UnexpectedCabinet(CabTexts.ShortName(selected.Name)), [], [selected], () => { });

        // ResolveState is a struct, so every TryOpenChain call takes it by ref; a copy would lose
        // changes to value fields such as Names, Scanned and the running counts.
        var state = new ResolveState
        {
            Cancellation = ct,
            Files = files,
            SelectedToken = selectedToken,
            Header = header,
            Selected = selected,
            Directory = Path.GetDirectoryName(path) ?? ".",
            Lookups = new Dictionary<string, CabLookup>(StringComparer.Ordinal),
            Held = new Dictionary<string, CabSetVolume>(StringComparer.Ordinal) { [selected.Name] = selected },
            Invalid = new HashSet<string>(StringComparer.Ordinal),
            FolderEntries = header.Folders.Count,
            FileEntries = header.Files.Count,
            TableBytes = header.TableBytes,
        };

        try
        {
            // Walk back as far as the chain names earlier cabinets.
            var walked = new List<CabSetVolume> { selected };
            string? backRefusal = null;
            // Each step overwrites backRefusal, so it ends holding the outcome of the last step
            // taken.
            while (HasPrevious(walked[^1].Header))
            {
                var prev = TryOpenChain(walked[^1], false, out backRefusal, ref state);
                if (prev == null) break;
                walked.Add(prev);
            }

            // From the earliest cabinet reached, walk forward until the selected cabinet is met again;
            // a cabinet that does not lead there is dropped as an origin.
            var seen = new HashSet<CabSetVolume>();
            var tail = new List<CabSetVolume>();
            // Candidates are tried from the earliest cabinet reached toward the selected one.
            // Because seen is shared across tries, a cabinet already passed is not walked again,
            // and a loop in the chain ends the try.
            int origin = walked.Count - 1;
            for (; origin > 0; origin--)
            {
                tail.Clear();
                var current = walked[origin];
                while (current != selected && seen.Add(current))
                {
                    tail.Add(current);
                    if (!HasNext(current.Header)) break;
                    // A null result ends this try with current null, so the check below fails and
                    // the next candidate is tried.
                    if ((current = TryOpenChain(current, true, out _, ref state)!) == null) break;
                }
                if (current == selected) break;
            }

            // When the selected cabinet is the origin, the chain is walked forward from it.
            string? tailRefusal = null;
            if (origin == 0)
            {
                tail.Clear();
                tail.Add(selected);
                while (HasNext(tail[^1].Header))
                {
                    var next = TryOpenChain(tail[^1], true, out tailRefusal, ref state);
                    if (next == null) break;
                    tail.Add(next);
                }
            }
            else tail.Add(selected);

            // Walking back from S reaches A, then B, so walked is [S, A, B]; if B leads forward
            // through A to S, tail is [B, A, S] and openedIndex is 2. From an earlier origin, the
            // forward walk stops at the selected cabinet.
            int openedIndex = origin == 0 ? 0 : tail.Count - 1;
            var origin_ = tail[0];
            string? incompleteReason = tailRefusal;
            // Earlier cabinets that do not lead back outweigh any other reason; an origin that still
            // names an earlier cabinet keeps the back walk's refusal.
            if (origin != walked.Count - 1)
                incompleteReason = BackNotConfirmed;
            else if (HasPrevious(origin_.Header)) incompleteReason = backRefusal ?? DirectoryUnavailable;
            // Completeness needs no reason, an origin naming no earlier cabinet, and, when the
            // chain starts at the selected cabinet, a last cabinet naming no later one.
            bool complete = incompleteReason == null && !HasPrevious(origin_.Header) && (openedIndex != 0 || !HasNext(tail[^1].Header));

            var walkedBack = walked.Skip(1).ToArray();
            // Kept open are the selected cabinet plus those walked back to, or the forward chain
            // when the selected cabinet is the origin.
            var volumes = openedIndex == 0 ? tail.ToArray() : [selected, .. walkedBack];
            var ownerMap = volumes.ToHashSet();
            // Every cabinet opened but not kept is closed here.
            foreach (var held_ in state.Held.Values.Distinct())
                if (!ownerMap.Contains(held_)) held_.Stream.Dispose();

            return new CabSet(tail.ToArray(), openedIndex, complete, incompleteReason, walkedBack, volumes,
                VerifyLater(files, state.Directory, state.Lookups));
        }
        catch
        {
            // On failure, every cabinet opened here is closed, but the selected stream stays with
            // the caller.
            foreach (var held_ in state.Held.Values.Distinct())
                if (held_ != selected) held_.Stream.Dispose();
            throw;
        }
        finally
        {
            // Runs on every exit, after success and after failure.
            if (files is CabDiskFiles diskFiles) diskFiles.ReleaseNames();
        }
    }

    /// <summary>
    /// Records how a requested name resolves now: no match, an ambiguous case-insensitive match, or
    /// one exact name with its leaf state.
    /// </summary>
    private static CabLookup Observe(ICabFileAccess files, CabNameIndex index, string requested)
    {
        var lookup = index.Find(requested);
        if (lookup.ExactName is not { } name) return lookup;
        // An unreadable leaf is recorded with a fixed state instead of failing, so a later change
        // in readability still shows up as a difference.
        try { return lookup with { State = files.ObserveLeaf(name) }; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return lookup with { State = new(name, false, null, 0L, null) }; }
    }

    /// <summary>
    /// The check rebuilds the index from a fresh listing and compares each recorded lookup by
    /// value; any difference in name, ambiguity or leaf state throws IOException.
    /// </summary>
    private static Action VerifyLater(ICabFileAccess files, string directory, Dictionary<string, CabLookup> lookups) => () =>
    {
        if (lookups.Count == 0) return;
        // The lock serialises concurrent calls sharing one lookups dictionary.
        lock (lookups)
        try
        {
            // No caller token reaches this check, so it cannot be cancelled.
            var index = new CabNameIndex(files.ListNames(directory), CancellationToken.None);
            foreach (var (requested, before) in lookups)
                if (Observe(files, index, requested) != before)
                    throw new IOException("The set of archive volumes changed since its catalog was built.");
        }
        finally { if (files is CabDiskFiles disk) disk.ReleaseNames(); }
    };

    internal static bool HasPrevious(CabHeader header) => (header.Flags & CabFormat.FlagPrevCabinet) != 0;
    internal static bool HasNext(CabHeader header) => (header.Flags & CabFormat.FlagNextCabinet) != 0;

    private static string UnexpectedCabinet(string displayedName) =>
        "“" + displayedName + "” is not the cabinet the set expects";

    /// <summary>The change token of a disk-backed stream.</summary>
    private static string? GetToken(Stream stream) => stream is FileStream fs ? SourceChangeToken.FromHandle(fs.SafeFileHandle) : null;

    /// <summary>What a resolution shares with the walk over its neighbouring cabinets.</summary>
    private struct ResolveState
    {
        public CancellationToken Cancellation;
        /// <summary>
        /// Keyed by file name; the selected cabinet is entered under its own name from the start.
        /// </summary>
        public Dictionary<string, CabSetVolume> Held;
        public CabNameIndex? Names;
        public bool Scanned;
        public ICabFileAccess Files;
        public string Directory;
        public CabSetVolume Selected;
        public Dictionary<string, CabLookup> Lookups;
        public HashSet<string> Invalid;
        public bool BudgetReached;
        public string? SelectedToken;
        public CabHeader Header;
        public int FolderEntries;
        public int FileEntries;
        public long TableBytes;
    }
}
