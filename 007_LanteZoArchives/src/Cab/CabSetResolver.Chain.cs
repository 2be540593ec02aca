/*
 * Follows a cabinet set one neighbour at a time. TryOpenChain takes the next or previous name from
 * a volume's header and looks it up in a listing of the folder made once per resolution. It opens
 * and parses that cabinet at most once, then checks that it links back. All progress lives in the
 * ResolveState passed by reference: held volumes, names known to be invalid, recorded lookups, and
 * running totals of folder entries, file entries and table bytes. A null result always comes with
 * a refusal message.
 */
using LanteZo.Core.Archives.Cab;

namespace LanteZo.Archives.Cab;

internal static partial class CabSetResolver
{
    /// <summary>
    /// Opens the cabinet that <paramref name="from"/> names as its next (forward) or previous
    /// part. The directory is listed once per resolution and every name looked up is recorded for
    /// the later check. A cabinet is opened once and kept in Held; one that is no cabinet is
    /// remembered as invalid. The neighbour must belong to the same set, stand right beside
    /// <paramref name="from"/> and name it back. Null, with the reason, when it cannot be followed.
    /// </summary>
    private static CabSetVolume? TryOpenChain(CabSetVolume from, bool forward, out string? refusal, ref ResolveState state)
    {
        refusal = null;
        state.Cancellation.ThrowIfCancellationRequested();
        var named = forward ? from.Header.CabinetNext : from.Header.CabinetPrev;
        // A missing name, or one that fails the neighbour-name test, is refused before anything is
        // looked up.
        if (named is not { } nameBytes || !CabNames.IsNeighbourName(nameBytes.Span))
        {
            refusal = UnsafeName;
            return null;
        }
        string requested = CabNames.Decode(nameBytes.Span, 0, out _, out _);
        // BudgetReached stays set once any limit is hit, so every later step is refused as well.
        if (state.BudgetReached || state.Held.Count >= MaxCabinets)
        {
            state.BudgetReached = true;
            refusal = CabinetLimit;
            return null;
        }
        // The listing is tried only once. If it fails, Names stays null and every later step
        // reports the folder as unavailable without retrying.
        if (!state.Scanned)
        {
            state.Scanned = true;
            try { state.Names = new CabNameIndex(state.Files.ListNames(state.Directory), state.Cancellation); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { state.Names = null; }
        }
        if (state.Names is not { } index)
        {
            refusal = DirectoryUnavailable;
            return null;
        }
        var lookup = Observe(state.Files, index, requested);
        // Each lookup is recorded even when it ends in a refusal, so the later check sees every
        // name that was asked for.
        state.Lookups[requested] = lookup;
        if (lookup.ExactName is not { } exact)
        {
            // Without a single exact match, the name is ambiguous when case-insensitive names
            // collide and missing otherwise.
            refusal = lookup.Ambiguous ? Ambiguous(requested) : Missing(requested);
            return null;
        }
        // A name already found not to be a cabinet is refused without being reopened.
        if (state.Invalid.Contains(exact))
        {
            refusal = UnexpectedCabinet(CabTexts.ShortName(exact));
            return null;
        }
        if (!state.Held.TryGetValue(exact, out var volume))
        {
            // Only a regular file is opened; anything else under that name counts as missing.
            if (!lookup.State.IsRegular)
            {
                refusal = Missing(requested);
                return null;
            }
            Stream? stream = null;
            try
            {
                string path = Path.Combine(state.Directory, exact);
                stream = state.Files.OpenRead(path, false);
                var source = new CabStreamSource(stream);
                var header = CabHeader.Read(source, 0, source.Length, state.Cancellation);
                // Each total is compared against the room left. With a limit of 1000 and 990 used,
                // a header with 11 folders is refused. Subtracting first keeps the sum from
                // overflowing.
                if (header.Folders.Count > MaxFolderEntries - state.FolderEntries ||
                    header.Files.Count > MaxFolderEntries - state.FileEntries ||
                    header.TableBytes > MaxTableBytes - state.TableBytes)
                {
                    state.BudgetReached = true;
                    refusal = EntryLimit;
                    return null;
                }
                // Once held, the stream belongs to the volume. Clearing the local variable keeps
                // the finally block from closing it.
                volume = new CabSetVolume(path, stream, header, lookup.State.Identity, GetToken(stream));
                state.Held[exact] = volume;
                stream = null;
                // The totals grow only for a cabinet that is actually held.
                state.FolderEntries += header.Folders.Count;
                state.FileEntries += header.Files.Count;
                state.TableBytes += header.TableBytes;
            }
            catch (InvalidDataException)
            {
                // A header that fails to parse marks the name invalid for the rest of the
                // resolution. IO failures are not remembered, so a later call opens the file
                // again.
                state.Invalid.Add(exact);
                refusal = UnexpectedCabinet(CabTexts.ShortName(exact));
                return null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                refusal = Unreadable(requested);
                return null;
            }
            finally
            {
                // This closes the stream on every path where it was not handed to a volume,
                // including the budget refusal.
                stream?.Dispose();
            }
        }

        // The link-back check runs alike for a newly opened volume and for one already held.
        var volumeHeader = volume.Header;
        var back = forward ? volumeHeader.CabinetPrev : volumeHeader.CabinetNext;
        // The neighbour must share the set ID and sit one index above (forward) or one below
        // (backward). From index 2, forward needs 3 and backward needs 1.
        bool adjacent = volumeHeader.SetId == from.Header.SetId &&
            (forward ? volumeHeader.ICabinet == from.Header.ICabinet + 1 : volumeHeader.ICabinet + 1 == from.Header.ICabinet);
        // The neighbour's back link must decode to from's name, ignoring case. A volume that fails
        // this stays held and counted.
        if (!adjacent || back is not { } backBytes ||
            !string.Equals(CabNames.Decode(backBytes.Span, 0, out _, out _), from.Name, StringComparison.OrdinalIgnoreCase))
        {
            refusal = UnexpectedCabinet(CabTexts.ShortName(exact));
            return null;
        }
        return volume;
    }

    private static string Missing(string name) => "“" + CabTexts.ShortName(name) + "” is missing";

    private static string Ambiguous(string name) =>
        "more than one file is named “" + CabTexts.ShortName(name) + "” when letter case is ignored";

    private static string Unreadable(string name) => "“" + CabTexts.ShortName(name) + "” could not be read";
}
