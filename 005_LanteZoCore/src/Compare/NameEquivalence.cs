using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using LanteZo.Core.Resources;
using LanteZo.Core.Threading;

namespace LanteZo.Core.Compare;

/// <summary>
/// Decides which names in one folder pair with those in the other,
/// from what the two folders answer.
/// </summary>
/// <remarks>
/// Names pair first by byte equality, which asks no folder. Each direction
/// then decides a name key for its target folder from the folder's facts, or
/// from a probe. Where names could resolve to one file in the target, the
/// target's lookups are asked, and a row they cannot confirm is held back.
/// Lookups to a network folder run <see cref="NetworkParallelism" /> at a time.
/// </remarks>
public sealed class NameEquivalence
{
    /// <summary>
    /// Lookups to one network folder, in flight at once.
    /// </summary>
    public const int NetworkParallelism = 16;

    private readonly Func<Location, IFolderNameFacts?> _facts;
    private readonly Action<NameCheckProgress>? _progress;
    /// <summary>
    /// This cache is concurrent because directions run through PairAsync's run may probe from other
    /// threads.
    /// </summary>
    private readonly ConcurrentDictionary<string, NameKey> _probedDevices
        = new ConcurrentDictionary<string, NameKey>(StringComparer.Ordinal);

    /// <summary>
    /// These are read and written only through Interlocked, so a 64-bit count is never seen torn.
    /// </summary>
    private long _done;
    private long _total;
    private long _reportedAt;

    public NameEquivalence(Func<Location, IFolderNameFacts?> facts,
        Action<NameCheckProgress>? progress = null)
    {
        _facts = facts;
        _progress = progress;
    }

    /// <summary>
    /// The equivalence of each folder's own provider, by the scheme of the
    /// path that shows it.
    /// </summary>
    public static NameEquivalence For(ProviderRegistry providers,
        Action<NameCheckProgress>? progress = null) => new NameEquivalence(
        location => providers.TryGet(location.Scheme, out ResourceProvider? provider)
            ? provider?.NameFacts
            : null,
        progress);

    /// <summary>
    /// done can trail total while lookups are in flight, and it reaches total after each batch.
    /// </summary>
    public NameCheckProgress Progress => new NameCheckProgress(Interlocked.Read(ref _done),
        Interlocked.Read(ref _total));

    /// <summary>
    /// Called with each target folder and the name rule decided for it.
    /// </summary>
    internal Action<Location, FolderNameRule>? RuleDecided { get; set; }

    /// <summary>
    /// Pairs the two listings, analyzing each requested direction with its
    /// target folder's lookups, and folds the verdicts into rows.
    /// </summary>
    public IReadOnlyList<NamePair> Pair(Location left, IReadOnlyList<EntryData> leftItems,
        Location right, IReadOnlyList<EntryData> rightItems, CancellationToken ct,
        bool intoRight = true, bool intoLeft = true)
    {
        ExactPairing exact = ExactPairing.Of(leftItems, rightItems);
        Direction? lr = intoRight ? Analyze(right, leftItems, rightItems,
            exact.LeftPartner, exact.RightPartner, ct) : null;
        Direction? rl = intoLeft ? Analyze(left, rightItems, leftItems,
            exact.RightPartner, exact.LeftPartner, ct) : null;
        return Combine(leftItems, rightItems, exact, lr, rl);
    }

    /// <summary>
    /// Pairs by byte equality alone, with no verdicts. Nothing is asked of
    /// any folder.
    /// </summary>
    public static IReadOnlyList<NamePair> Exact(IReadOnlyList<EntryData> left,
        IReadOnlyList<EntryData> right) =>
        Combine(left, right, ExactPairing.Of(left, right), null, null);

    /// <summary>
    /// The same analysis with each direction run through
    /// <paramref name="run" />, one direction after the other.
    /// </summary>
    internal async Task<IReadOnlyList<NamePair>> PairAsync(Location left,
        IReadOnlyList<EntryData> leftItems, Location right,
        IReadOnlyList<EntryData> rightItems,
        Func<Location, Func<Direction?>, Task<Direction?>> run, CancellationToken ct,
        bool intoRight = true, bool intoLeft = true)
    {
        // Byte pairing asks no folder.
        ExactPairing exact = ExactPairing.Of(leftItems, rightItems);
        // The directions run one after the other, and the second starts only when the first has
        // finished.
        Direction? lr = intoRight
            ? await run(right, () => Analyze(right, leftItems, rightItems,
                exact.LeftPartner, exact.RightPartner, ct)).ConfigureAwait(false)
            : null;
        Direction? rl = intoLeft
            ? await run(left, () => Analyze(left, rightItems, leftItems,
                exact.RightPartner, exact.LeftPartner, ct)).ConfigureAwait(false)
            : null;
        return Combine(leftItems, rightItems, exact, lr, rl);
    }

    /// <summary>
    /// The key a folder stores names under, where its facts decide it:
    /// <see cref="NameKey.Exact" /> on Btrfs and on the ext family without
    /// case folding, <see cref="NameKey.Canonical" /> on case-sensitive
    /// Windows, APFS and HFS folders, otherwise <see cref="NameKey.Wide" />
    /// for these classes and FAT. <see langword="null" /> for any other class,
    /// where the key rests on a probe.
    /// </summary>
    internal static NameKey? KnownKey(FolderFacts facts) => facts.Class switch
    {
        FolderClass.Btrfs => NameKey.Exact,
        // A per-directory setting: key by its stated behaviour.
        FolderClass.Ext or FolderClass.F2fs or FolderClass.Tmpfs or FolderClass.Xfs =>
            facts.CaseFold is false ? NameKey.Exact : NameKey.Wide,
        FolderClass.Windows or FolderClass.Apfs or FolderClass.Hfs =>
            facts.CaseSensitive is true ? NameKey.Canonical : NameKey.Wide,
        // FAT and exFAT resolve names that differ in case to one file.
        FolderClass.Fat or FolderClass.ExFat => NameKey.Wide,
        _ => default(NameKey?)
    };

    private static string Why(FolderFacts facts, NameKey key, bool probed)
    {
        string what = facts.TypeName ?? facts.Class.ToString();
        return key switch
        {
            NameKey.Exact => $"{what} stores names exactly: they pair by their exact spelling, with no lookups.",
            NameKey.Canonical => probed
                ? $"{what}: the probe found no unlisted case variant, so this folder keeps case variants apart (NFC alone)."
                : $"{what} keeps case variants apart here (NFC alone).",
            _ => probed
                ? $"{what}: the probe could not show that this folder keeps case variants apart (the wide key)."
                : $"{what} may resolve names that differ in case or form to one file (the wide key)."
        };
    }

    /// <summary>
    /// Probes the folder at one listed name: looks the name up, then a case
    /// variant of it that the listing does not hold. A variant that is not
    /// found shows that case variants are kept apart; anything else gives the
    /// wide key, as do three listed names that cannot be looked up. A
    /// conclusive answer is remembered for a local device with one case rule.
    /// </summary>
    private NameKey Probe(FolderFacts facts, IReadOnlyList<EntryData> listed,
        INameLookupSession session, IFolderNameFacts provider, CancellationToken ct,
        out bool probed)
    {
        probed = false;
        // The cache is used only for a local device with one case rule. A network folder, or a
        // device whose rule may differ by directory, is probed each time.
        string? device = !facts.OneCaseRule || facts.Network ? null : facts.Device;
        if (device != null && _probedDevices.TryGetValue(device, out NameKey known))
        {
            probed = true;
            return known;
        }

        HashSet<string> names = new HashSet<string>(StringComparer.Ordinal);
        foreach (EntryData entry in listed)
        {
            if (entry.Kind != EntryKind.Parent) names.Add(entry.Name);
        }

        int inconclusive = 0;
        foreach (EntryData entry in listed)
        {
            // Names without an ASCII letter have no case variant, and refused names cannot be
            // looked up.
            if (entry.Kind == EntryKind.Parent || !entry.Name.Any(char.IsAsciiLetter)
                || provider.RefuseName(entry.Name) != null)
            {
                continue;
            }

            // Takes the first variant the listing lacks and the provider accepts. A variant the
            // listing holds would be found as its own file and show nothing.
            string? variant = CaseVariants(entry.Name)
                .FirstOrDefault(candidate => !names.Contains(candidate)
                    && provider.RefuseName(candidate) == null);
            if (variant == null) continue;

            // Two lookups planned: the listed name, then its variant.
            AddPlanned(2);
            // Each probed name plans two lookups. When the listed name itself gives no answer, the
            // second Done below balances the variant that is never asked, so done still reaches
            // total.
            NameLookup inListing = LookupSafely(session, entry.Name, ct);
            Done();
            probed = true;
            if (inListing.Outcome != NameLookupOutcome.Found)
            {
                // The listed name gave no answer, so its variant is not asked;
                // three such names settle on the wide key.
                Done();
                // Returns on the third listed name that cannot be looked up. The first name that
                // does answer settles the key through the return below.
                if (++inconclusive == 3) return NameKey.Wide;
                continue;
            }

            // The variant not found, or found as the listed name's own file,
            // is conclusive for the device.
            NameLookup heldback = LookupSafely(session, variant, ct);
            Done();
            NameKey result = heldback.Outcome == NameLookupOutcome.NotFound
                ? NameKey.Canonical
                : NameKey.Wide;
            // A variant found as a different file, or without ids to compare, gives the wide key
            // for this folder only and is not cached. A failed variant lookup is not cached
            // either.
            bool conclusive = heldback.Outcome == NameLookupOutcome.NotFound
                || (heldback.Outcome == NameLookupOutcome.Found && inListing.FileId != null
                    && heldback.FileId == inListing.FileId);
            if (device != null && conclusive) _probedDevices.TryAdd(device, result);
            return result;
        }

        return NameKey.Wide;
    }

    // Case variants of a name: every letter swapped, all upper, all lower,
    // then one letter swapped at a time, for at most eight letters.
    internal static IEnumerable<string> CaseVariants(string name)
    {
        // The order matters: Probe takes the first variant that the listing and the provider both
        // allow. Only ASCII letters change, and duplicates are possible; for ‹a› the list is ‹A›,
        // ‹A›, ‹a›, ‹A›.
        yield return string.Create(name.Length, name,
            (span, source) =>
            {
                for (int i = 0; i < span.Length; i++) span[i] = SwapCase(source[i]);
            });
        yield return string.Create(name.Length, name,
            (span, source) =>
            {
                for (int i = 0; i < span.Length; i++)
                {
                    span[i] = char.IsAsciiLetterLower(source[i])
                        ? char.ToUpperInvariant(source[i])
                        : source[i];
                }
            });
        yield return string.Create(name.Length, name,
            (span, source) =>
            {
                for (int i = 0; i < span.Length; i++)
                {
                    span[i] = char.IsAsciiLetterUpper(source[i])
                        ? char.ToLowerInvariant(source[i])
                        : source[i];
                }
            });
        // Only the first eight letters are tried one at a time.
        for (int swapped = 0, i = 0; i < name.Length && swapped < 8; i++)
        {
            if (!char.IsAsciiLetter(name[i])) continue;
            swapped++;
            char[] chars = name.ToCharArray();
            chars[i] = SwapCase(chars[i]);
            yield return new string(chars);
        }
    }

    internal static char SwapCase(char c) => char.IsAsciiLetterUpper(c)
        ? char.ToLowerInvariant(c)
        : char.IsAsciiLetterLower(c) ? char.ToUpperInvariant(c) : c;

    /// <summary>
    /// One direction's verdicts: the rows written into <paramref name="targetFolder" />
    /// from <paramref name="source" />'s listing. Indices refer to the listings;
    /// non-negative partner slots are the byte partners.
    /// </summary>
    private Direction Analyze(Location targetFolder,
        IReadOnlyList<EntryData> source, IReadOnlyList<EntryData> target,
        int[] sourcePartner, int[] targetPartner, CancellationToken ct)
    {
        Direction result = new Direction();
        IFolderNameFacts? provider = _facts(targetFolder);
        if (provider == null)
        {
            // Without lookups there are no verdicts and no confirmed pairs. The direction adds
            // only its rule.
            result.Rule = new FolderNameRule(NameKey.Exact, null,
                "This kind of folder has no lookups: names pair by their exact spelling.");
            RuleDecided?.Invoke(targetFolder, result.Rule);
            return result;
        }

        ct.ThrowIfCancellationRequested();
        FolderFacts facts;
        try
        {
            facts = provider.Describe(targetFolder, ct);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException or InvalidOperationException)
        {
            // Deciding the key must not abort a comparison the two listings
            // can still answer.
            facts = new FolderFacts(FolderClass.Unknown)
                { TypeName = "unknown (" + ex.Message + ")" };
        }

        NameKey? known = KnownKey(facts);
        if (known == NameKey.Exact)
        {
            result.Rule = new FolderNameRule(NameKey.Exact, facts,
                Why(facts, NameKey.Exact, false));
            RuleDecided?.Invoke(targetFolder, result.Rule);
            return result;
        }

        // Parent entries are left out throughout.
        var entries = new List<Entry>(source.Count + target.Count);

        // A group of exactly one source-only and one target-only name:
        // (source member, target member).
        (int lone, int served)? Map(List<int> members)
        {
            // Only a group of exactly two names can map, and then only as one source-only and one
            // target-only name.
            if (members.Count != 2) return null;
            Entry first = entries[members[0]];
            Entry second = entries[members[1]];
            if (first.SourceOnly && second.TargetOnly) return (members[0], members[1]);
            if (second.SourceOnly && first.TargetOnly) return (members[1], members[0]);
            return null;
        }

        // A source name the target refuses gets no row. Where trimming its
        // trailing dots and spaces leaves a shorter name, a target-only row
        // under that name's wide key is held back as its written form.
        var shadow = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < source.Count; i++)
        {
            if (source[i].Kind == EntryKind.Parent) continue;
            // A byte-paired entry carries both indices, so it is neither source-only nor
            // target-only. Its target row is therefore not added again below.
            if (sourcePartner[i] >= 0)
            {
                entries.Add(new Entry(i, sourcePartner[i], source[i].Name));
                continue;
            }

            if (provider.RefuseName(source[i].Name) == null) entries.Add(new Entry(i, -1, source[i].Name));
            else
            {
                // For example, ‹report.› trims to ‹report›, and a target-only ‹Report› sharing
                // that wide key is held back. A name made only of dots and spaces trims to nothing
                // and shadows no row. When several names shadow one key, the first one named wins.
                string? written = source[i].Name.TrimEnd('.', ' ');
                if (written != null && written.Length > 0 && written.Length < source[i].Name.Length)
                {
                    shadow.TryAdd(NameKeys.Wide(written), source[i].Name);
                }
            }
        }

        for (int i = 0; i < target.Count; i++)
        {
            if (target[i].Kind != EntryKind.Parent && targetPartner[i] < 0)
            {
                entries.Add(new Entry(-1, i, target[i].Name));
            }
        }

        if (shadow.Count > 0)
        {
            foreach (Entry row in entries)
            {
                if (row.TargetOnly && shadow.TryGetValue(NameKeys.Wide(row.Name), out string? shaded))
                {
                    Hold(result, row, new NameVerdict(NameVerdictKind.HeldBack,
                        "Not synchronized: the source's " + Quote(shaded) +
                        ", which this folder cannot hold, is written and opened here as " +
                        Quote(row.Name)));
                }
            }
        }

        string[] wide = new string[entries.Count];
        var byWide = new Dictionary<string, int>(StringComparer.Ordinal);
        for (int i = 0; i < entries.Count; i++)
        {
            wide[i] = NameKeys.Wide(entries[i].Name);
            byWide[wide[i]] = byWide.GetValueOrDefault(wide[i]) + 1;
        }
        // casing is true when two entries, byte-paired or not, share a wide key.
        bool casing = byWide.Values.Any(n => n > 1);
        bool hasSource = entries.Any(e => e.SourceOnly);
        // This returns before any session is opened. A folder is then asked nothing unless a row
        // could go wrong.
        if (!hasSource && !casing)
        {
            // No source-only row and no two names sharing a wide key: nothing
            // to ask.
            result.Rule = new FolderNameRule(known ?? NameKey.Wide, facts,
                Why(facts, known ?? NameKey.Wide, false));
            RuleDecided?.Invoke(targetFolder, result.Rule);
            return result;
        }

        using INameLookupSession? lookups = OpenLookups(provider, targetFolder, ct);
        bool probed = false;
        // When no two names share a wide key, any finer key forms the same groups, so no probe is
        // needed.
        NameKey key = known ?? (casing ? Probe(facts, target, lookups, provider, ct, out probed) : NameKey.Wide);
        // probed is passed as true whenever a probe ran, even when no name in the listing could be
        // looked up, so Why reports that the probe could not show the rule.
        result.Rule = new FolderNameRule(key, facts, Why(facts, key, probed || (!known.HasValue && casing)));
        RuleDecided?.Invoke(targetFolder, result.Rule);

        // Every name under the decided key.
        string[] keys = key == NameKey.Wide
            ? wide
            : entries.Select(e => NameKeys.Canonical(e.Name)).ToArray();

        // The query plan: each lone source-only name, and for each group of
        // one source-only and one target-only name the source name and, where
        // file ids count, the target name.
        var groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        for (int i = 0; i < entries.Count; i++)
        {
            if (!groups.TryGetValue(keys[i], out List<int>? members))
            {
                groups[keys[i]] = members = new List<int>();
            }
            members.Add(i);
        }

        var plan = new List<string>();
        foreach (List<int> members in groups.Values)
        {
            // A lone source-only name is asked about because the target may resolve it to a file
            // that is not listed under that key.
            if (members.Count == 1 && entries[members[0]].SourceOnly)
            {
                plan.Add(entries[members[0]].Name);
                continue;
            }

            (int lone, int served)? map = Map(members);
            if (!map.HasValue) continue;
            (int lone, int served) = map.Value;
            plan.Add(entries[lone].Name);
            // Looking up the target name as well gives its file id to compare with the source
            // name's id in Confirms.
            if (facts.FileIdsCount) plan.Add(entries[served].Name);
        }

        var looked = new Dictionary<string, NameLookup>(StringComparer.Ordinal);
        RunLookups(lookups, plan, looked, facts.Network, ct);

        // Decide. A lone source-only name the target resolves, or could not
        // be asked about, is held back, and outside the wide key so is every
        // target name sharing its wide key. A source and a target name of one
        // group pair where the lookup confirms it and are unconfirmed
        // otherwise; any other group of several names may collide.
        var ambiguous = new List<(int Index, NameLookup Lookup)>();
        foreach (List<int> members in groups.Values)
        {
            if (members.Count == 1)
            {
                Entry row = entries[members[0]];
                // Every lone source-only name was in the plan, so looked holds it. A lookup that
                // failed is held back too, with its error in the reason.
                if (!row.SourceOnly || !looked[row.Name].Resolves) continue;

                NameLookup lookup = looked[row.Name];
                Hold(result, row, new NameVerdict(NameVerdictKind.HeldBack, lookup.Outcome ==
                    NameLookupOutcome.Failed
                    ? $"Not synchronized: the target could not be asked about " +
                    $"{Quote(row.Name)} ({lookup.Error}), so it may already resolve it"
                    : "Not synchronized: the target already resolves " + Quote(row.Name)));
                ambiguous.Add((members[0], lookup));
                // Under the wide key, any target name sharing the wide key is already in this
                // group. Under a finer key, such names sit in other groups and are held back here.
                if (key != NameKey.Wide)
                {
                    for (int m = 0; m < entries.Count; m++)
                    {
                        if (!entries[m].SourceOnly && m != members[0] && wide[m] == wide[members[0]])
                        {
                            Hold(result, entries[m], new NameVerdict(NameVerdictKind.HeldBack,
                                "Not synchronized: it may be one file with " +
                                Quote(row.Name, entries[m].Name) +
                                " from the source, which the target already resolves"));
                        }
                    }
                }

                continue;
            }

            (int lone, int served)? map = Map(members);
            // Byte-paired entries in such a group are flagged too, because a write to any of them
            // may land on another.
            if (!map.HasValue)
            {
                foreach (int member in members)
                {
                    string[] others = members.Where(m => m != member).Select(m => entries[m].Name).ToArray();
                    Hold(result, entries[member], new NameVerdict(NameVerdictKind.Collides,
                        "May collide in the target with " + QuoteAll(others, entries[member].Name) +
                        "; not synchronized"));
                }

                continue;
            }

            (int loneIndex, int servedIndex) = map.Value;
            Entry loneRow = entries[loneIndex];
            Entry servedRow = entries[servedIndex];
            NameLookup loneLookup = looked[loneRow.Name];
            NameLookup? servedLookup = facts.FileIdsCount ? looked[servedRow.Name] : null;
            EntryData listedServed = target[servedRow.Target];
            // A confirmed pair carries no verdict. It becomes a row in Combine.
            if (Confirms(loneLookup, servedLookup, in listedServed, facts.FileIdsCount))
            {
                result.Confirmed[loneRow.Source] = servedRow.Target;
                continue;
            }

            NameVerdict reason = new NameVerdict(NameVerdictKind.Unconfirmed,
                $"Not synchronized: {Quote(loneRow.Name, servedRow.Name)} and " +
                $"{Quote(servedRow.Name, loneRow.Name)} may name one file in the target, " +
                "which did not confirm it");
            Hold(result, loneRow, reason);
            Hold(result, servedRow, reason);
            if (loneLookup.Resolves) ambiguous.Add((loneIndex, loneLookup));
        }

        // A source name whose lookup found a file: every target name that may
        // be that file is held back. Where file ids count and a lookup carried
        // one, the target names are looked up too and matched by id; otherwise
        // by kind, size and modification time.
        if (ambiguous.Count > 0)
        {
            // With ids, every target-side name is looked up, byte-paired ones included. RunLookups
            // skips names already answered.
            bool byIds = facts.FileIdsCount && ambiguous.Any(r => r.Lookup.FileId != null);
            if (byIds)
            {
                RunLookups(lookups, entries.Where(e => !e.SourceOnly)
                    .Select(e => e.Name).ToList(), looked, facts.Network, ct);
            }

            Dictionary<string, List<int>>? byId = null;
            if (byIds)
            {
                byId = new Dictionary<string, List<int>>(StringComparer.Ordinal);
                for (int m = 0; m < entries.Count; m++)
                {
                    if (!entries[m].SourceOnly && looked.TryGetValue(entries[m].Name, out NameLookup found)
                        && found.FileId is string id)
                    {
                        if (!byId.TryGetValue(id, out List<int>? ofId)) byId[id] = ofId = new List<int>();
                        ofId.Add(m);
                    }
                }
            }

            foreach ((int index, NameLookup lookup) in ambiguous)
            {
                if (lookup.Outcome != NameLookupOutcome.Found) continue;

                Entry row = entries[index];
                var supporters = new List<string>();
                // A lookup without an id, or with ids not counting, is checked against every
                // target row by MayMatch.
                IEnumerable<int> members = facts.FileIdsCount && lookup.FileId is { } id
                    ? byId?.GetValueOrDefault(id) ?? new List<int>()
                    : Enumerable.Range(0, entries.Count);
                foreach (int m in members)
                {
                    Entry letter = entries[m];
                    if (letter.SourceOnly) continue;

                    bool supports = facts.FileIdsCount && lookup.FileId is { } fileId
                        ? looked.TryGetValue(letter.Name, out NameLookup other) && other.FileId == fileId
                        : MayMatch(lookup, target[letter.Target]);
                    if (supports)
                    {
                        supporters.Add(letter.Name);
                        Hold(result, letter, new NameVerdict(NameVerdictKind.HeldBack,
                            "Not synchronized: " + Quote(row.Name, letter.Name) +
                            " from the source resolves to it in the target"));
                    }
                }

                // Only a verdict that is still HeldBack is reworded. A stronger kind kept by Hold
                // stays as it is.
                if (supporters.Count > 0 && result.Source.TryGetValue(row.Source, out NameVerdict? found) &&
                    found.Kind == NameVerdictKind.HeldBack && lookup.Outcome == NameLookupOutcome.Found)
                {
                    result.Source[row.Source] = found with
                    {
                        Reason = "Not synchronized: the target already resolves " +
                            Quote(row.Name, supporters[0]) + ", to " + QuoteAll(supporters, row.Name)
                    };
                }
            }
        }

        return result;
    }

    /// <summary>Whether the file a name's lookup found is the one its target
    /// row describes: where ids count and both lookups state one, the ids are
    /// compared; otherwise kind, size and modification time must agree, with
    /// both times known.</summary>
    private static bool Confirms(NameLookup lookup, NameLookup? listed,
        in EntryData entry, bool idsCount)
    {
        // Confirms decides a pairing, so any unknown size or time refuses it. MayMatch decides
        // only holding back, so there an unknown never clears a row.
        if (lookup.Outcome != NameLookupOutcome.Found) return false;

        // Ids are compared only when both lookups found a file and stated one. Otherwise the check
        // falls back to the listed kind, size and time.
        if (idsCount && lookup.FileId is { } id
            && listed is { Outcome: NameLookupOutcome.Found, FileId: { } listedId })
        {
            return string.Equals(id, listedId, StringComparison.Ordinal);
        }

        return SameKind(lookup, entry)
            && (entry.IsContainer || (lookup.Size >= 0 && entry.Size >= 0 && lookup.Size == entry.Size))
            && lookup.ModifiedTicks > 0 && entry.Modified > 0
            && lookup.ModifiedTicks == entry.Modified;
    }

    /// <summary>Whether a found name may be the file a listed entry describes:
    /// kinds agree, and sizes and modification times agree wherever both
    /// sides state one.</summary>
    private static bool MayMatch(NameLookup lookup, in EntryData entry) =>
        lookup.Outcome == NameLookupOutcome.Found
        && SameKind(lookup, entry)
        && (entry.IsContainer || lookup.Size < 0 || entry.Size < 0 || lookup.Size == entry.Size)
        && (lookup.ModifiedTicks <= 0 || entry.Modified <= 0
            || lookup.ModifiedTicks == entry.Modified);

    /// <summary>
    /// Links match only links. Whether a non-link is a directory must agree with the listed entry.
    /// </summary>
    private static bool SameKind(NameLookup lookup, in EntryData entry) =>
        lookup.IsLink == entry.Has(EntryFlags.Link)
        && (lookup.IsLink || lookup.IsDirectory == entry.IsContainer);

    private static void Hold(Direction result, Entry entry, NameVerdict verdict)
    {
        void Keep(Dictionary<int, NameVerdict> verdicts, int index, NameVerdict verdict)
        {
            // A row keeps its strongest verdict, whatever order the holds come in. A
            // later-declared NameVerdictKind outranks an earlier one, and equal kinds keep the
            // first reason.
            if (!verdicts.TryGetValue(index, out NameVerdict? existing)
                || existing.Kind < verdict.Kind)
            {
                verdicts[index] = verdict;
            }
        }

        if (entry.Source >= 0) Keep(result.Source, entry.Source, verdict);
        if (entry.Target >= 0) Keep(result.Target, entry.Target, verdict);
    }

    /// <summary>Runs the names not yet in <paramref name="into" /> through
    /// <paramref name="session" />, spreading a network folder's over up to
    /// <see cref="NetworkParallelism" /> workers.</summary>
    private void RunLookups(INameLookupSession session, IReadOnlyList<string> names,
        Dictionary<string, NameLookup> into, bool network, CancellationToken ct)
    {
        // A name already answered, or planned twice, is looked up once. Progress counts only these
        // lookups.
        string[] todo = names.Where(n => !into.ContainsKey(n)).Distinct(StringComparer.Ordinal).ToArray();
        if (todo.Length == 0) return;

        AddPlanned(todo.Length);
        NameLookup[] results = new NameLookup[todo.Length];
        // A local folder is asked one name at a time. A network folder uses at most one worker per
        // name, so 5 names use 5 workers and 40 use 16.
        int workers = network ? Math.Min(NetworkParallelism, todo.Length) : 1;
        if (workers <= 1)
        {
            for (int i = 0; i < todo.Length; i++)
            {
                ct.ThrowIfCancellationRequested();
                results[i] = LookupSafely(session, todo[i], ct);
                Done();
            }
        }
        else
        {
            // Starts at -1 so that the first Interlocked.Increment hands out slot 0. Every slot
            // goes to exactly one worker.
            int next = -1;
            // Lookups in flight, each from its own Stopwatch.GetTimestamp():
            // the scheduler is told the oldest one still running.
            long[] started = new long[workers];
            object clock = new object();
            using CancellationTokenSource stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            Task[] pool = Enumerable.Range(0, workers)
                .Select(worker => Task.Factory.StartNew(() =>
                {
                    int slot;
                    while (!stop.IsCancellationRequested && (slot = Interlocked.Increment(ref next)) < todo.Length)
                    {
                        lock (clock) started[worker] = Stopwatch.GetTimestamp();
                        try
                        {
                            results[slot] = LookupSafely(session, todo[slot], stop.Token, progress: false);
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException)
                        {
                            // Stops the other workers from taking new slots. The exception then
                            // reaches WaitAll inside an AggregateException that is not all
                            // cancellations, so it propagates.
                            stop.Cancel();
                            throw;
                        }
                        finally
                        {
                            lock (clock)
                            {
                                started[worker] = 0;
                                long floor = 0;
                                foreach (long start in started)
                                {
                                    if (start > 0 && (floor == 0 || start < floor)) floor = start;
                                }

                                // floor is the start time of the oldest lookup still running, or
                                // null when none is. A slot is cleared only under the lock, so no
                                // worker reads another's half-written time.
                                DeviceIoScheduler.CallProgressed(floor > 0 ? floor : null);
                            }
                        }

                        Done();
                    }
                }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default))
                .ToArray();
            try
            {
                // WaitAll is not given ct: the workers watch stop, which is linked to ct, and all
                // of them must finish before results is read.
                Task.WaitAll(pool, CancellationToken.None);
            }
            catch (AggregateException ex) when (ex.InnerExceptions.All(e => e is OperationCanceledException))
            {
                // Cancelled; the caller's token decides below.
            }

            // This is reached only when every fault was a cancellation. Unrun slots hold default
            // lookups, so ct must throw before the copy below.
            ct.ThrowIfCancellationRequested();
        }

        for (int i = 0; i < todo.Length; i++) into[todo[i]] = results[i];
        Report(force: true);
    }

    /// <summary>The folder's lookup session, or, where it cannot be opened,
    /// a session on which every lookup fails with the reason: an unavailable
    /// folder must not abort the comparison.</summary>
    private static INameLookupSession? OpenLookups(IFolderNameFacts provider,
        Location folder, CancellationToken ct)
    {
        try
        {
            return provider.OpenLookups(folder, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or NotSupportedException or InvalidOperationException or OperationCanceledException)
        {
            // A cancellation that does not come from ct is treated like any other failure to open.
            // Every lookup then fails with this reason, and those rows are held back.
            return new Unavailable(ex.Message);
        }
    }

    /// <summary>A lookup failure is a verdict, not a crash. Unless
    /// <paramref name="progress" /> is false, each call's end is reported to
    /// the scheduler.</summary>
    private static NameLookup LookupSafely(INameLookupSession session, string name,
        CancellationToken ct, bool progress = true)
    {
        try
        {
            return session.Lookup(name, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidOperationException or NotSupportedException or ArgumentException
            or OperationCanceledException or System.ComponentModel.Win32Exception)
        {
            // A cancellation not of our token is the provider's own timeout:
            // the lookup is answered as failed.
            return NameLookup.Failure(ex.Message);
        }
        finally
        {
            // The call's return shows the device is still answering.
            if (progress) DeviceIoScheduler.CallProgressed();
        }
    }

    private void AddPlanned(int count)
    {
        Interlocked.Add(ref _total, count);
        Report(force: true);
    }

    private void Done()
    {
        Interlocked.Increment(ref _done);
        Report(force: false);
    }

    private void Report(bool force)
    {
        // With no listener, nothing is throttled or reported.
        if (_progress == null) return;

        long now = Environment.TickCount64;
        long last = Interlocked.Read(ref _reportedAt);
        if (!force && now - last < 100) return;
        // Between forced reports, only the thread whose CompareExchange wins reports, at most once
        // per 100 ms. For example, a Done at tick 1050 after a report at 1000 is dropped.
        if (!force && Interlocked.CompareExchange(ref _reportedAt, now, last) != last) return;
        if (force) Interlocked.Exchange(ref _reportedAt, now);

        _progress(Progress);
    }

    /// <summary>Folds the byte pairing, the pairs each direction confirmed and
    /// both directions' verdicts into rows. A pair one direction did not
    /// confirm is one way in that direction; rows touched by conflicting
    /// confirmations are unconfirmed both ways.</summary>
    private static List<NamePair> Combine(IReadOnlyList<EntryData> left,
        IReadOnlyList<EntryData> right, ExactPairing exact, Direction? lr, Direction? rl)
    {
        // Copies, so that Link can add confirmed partners while exact.LeftPartner still tells byte
        // pairs apart below.
        int[] leftPartner = (int[])exact.LeftPartner.Clone();
        int[] rightPartner = (int[])exact.RightPartner.Clone();
        var bothLr = new HashSet<int>();
        var bothRl = new HashSet<int>();
        var conflicting = new HashSet<(int Left, int Right)>();
        // Records a pair one direction confirmed. A pair that is already a byte pair is only
        // marked. Two free slots are linked. A left or right row already partnered elsewhere, by
        // bytes or by the other direction's confirmation, makes the pair conflicting. Because lr
        // is linked first, its confirmation takes the slots and a differing rl pair conflicts.
        void Link(int l, int r, HashSet<int> by)
        {
            if (leftPartner[l] == r)
            {
                by.Add(l);
                return;
            }

            if (leftPartner[l] < 0 && rightPartner[r] < 0)
            {
                leftPartner[l] = r;
                rightPartner[r] = l;
                by.Add(l);
            }
            else
            {
                conflicting.Add((l, r));
            }
        }

        if (lr != null) foreach ((int si, int ti) in lr.Confirmed) Link(si, ti, bothLr);
        // rl's Confirmed maps right indices to left ones, so the arguments swap to keep Link's
        // order of left, then right.
        if (rl != null) foreach ((int si, int ti) in rl.Confirmed) Link(ti, si, bothRl);

        var rows = new List<NamePair>(left.Count + right.Count);
        bool[] targetPaired = new bool[right.Count];
        for (int i = 0; i < left.Count; i++)
        {
            if (left[i].Kind == EntryKind.Parent) continue;
            int target = leftPartner[i];
            if (target < 0)
            {
                rows.Add(new NamePair(left[i], null, lr?.OfSource(i), rl?.OfTarget(i)));
                continue;
            }

            targetPaired[target] = true;
            bool exactPair = exact.LeftPartner[i] == target;
            // A pair that only the other direction confirmed gets OneWay here when it has no
            // verdict of its own. For example, if only rl confirmed left ‹a› with right ‹A›, the
            // right folder was never shown to resolve them as one.
            NameVerdict? into = lr == null ? null
                : exactPair || bothLr.Contains(i)
                    ? Worst(lr.OfSource(i), lr.OfTarget(target))
                    : Worst(lr.OfSource(i), lr.OfTarget(target))
                        ?? OneWay(left[i].Name, right[target].Name);
            NameVerdict? out_ = rl == null ? null
                : exactPair || bothRl.Contains(i)
                    ? Worst(rl.OfSource(target), rl.OfTarget(i))
                    : Worst(rl.OfSource(target), rl.OfTarget(i))
                        ?? OneWay(right[target].Name, left[i].Name);
            rows.Add(new NamePair(left[i], right[target], into, out_));
        }

        for (int i = 0; i < right.Count; i++)
        {
            if (!targetPaired[i] && right[i].Kind != EntryKind.Parent)
            {
                rows.Add(new NamePair(null, right[i], lr?.OfTarget(i), rl?.OfSource(i)));
            }
        }

        if (conflicting.Count == 0) return rows;

        // Rows touched by a conflicting confirmation are unconfirmed both ways.
        NameVerdict unconfirmed = new NameVerdict(NameVerdictKind.Unconfirmed,
            "Not synchronized: the two folders' lookups paired these names differently");
        // Rows are matched to a conflict by name, so each row holding a conflicting left or right
        // name is unconfirmed in both directions.
        return rows.Select(row => conflicting.Any(c =>
            (row.Left is { } a && left[c.Left].Name == a.Name) ||
            (row.Right is { } b && right[c.Right].Name == b.Name))
            ? row with { IntoRight = unconfirmed, IntoLeft = unconfirmed }
            : row).ToList();
    }

    private static NameVerdict? Worst(NameVerdict? a, NameVerdict? b) =>
        a == null ? b : b == null || a.Kind >= b.Kind ? a : b;

    private static NameVerdict OneWay(string source, string target) => new NameVerdict(NameVerdictKind.OneWay,
        $"Not synchronized in this direction: {Quote(source, target)} " +
        $"and {Quote(target, source)} are one file only on the other side, and this target keeps them apart");

    /// <summary>The verdict for an item below a folder that is not synchronized:
    /// an inherited verdict stays as it is, any other becomes an inherited one
    /// naming the folder.</summary>
    internal static NameVerdict Below(string folder, NameVerdict verdict)
    {
        // An inherited verdict keeps the folder it already names, so a deep item is not rewrapped
        // by each folder in between.
        if (verdict.Kind == NameVerdictKind.Inherited) return verdict;
        return new NameVerdict(NameVerdictKind.Inherited,
            "Not synchronized: the folder " + Quote(folder) +
            " above it is not synchronized in this direction");
    }

    /// <summary>A name in guillemets, followed by its first six non-ASCII code
    /// points in brackets where another given name differs from it but shares
    /// its wide key.</summary>
    internal static string Quote(string name, params string[] others)
    {
        string framed = "‹" + name + "›";
        // Code points are shown only when some other name differs in spelling but shares this
        // one's wide key. An example is ‹é› as U+00E9 beside ‹e› followed by U+0301.
        if (Ascii.IsValid(name) || !others.Any(o => o != name && NameKeys.Wide(o) == NameKeys.Wide(name)))
        {
            return framed;
        }

        var sb = new StringBuilder();
        int shown = 0;
        for (int i = 0; i < name.Length;)
        {
            int cp = char.IsSurrogatePair(name, i) ? char.ConvertToUtf32(name, i) : name[i];
            if (cp >= 128)
            {
                // The seventh non-ASCII code point ends the list with an ellipsis, so at most six
                // are shown.
                if (shown++ == 6)
                {
                    sb.Append(" …");
                    break;
                }

                sb.Append(sb.Length == 0 ? "" : " ").Append(CultureInfo.InvariantCulture, $"U+{cp:X4}");
            }

            i += char.IsSurrogatePair(name, i) ? 2 : 1;
        }

        return $"{framed} [{sb}]";
    }

    private static string QuoteAll(IReadOnlyList<string> names, string alongside)
    {
        List<string> parts = names.Take(3).Select(n =>
        {
            string name = n;
            List<string> others = new List<string>();
            others.AddRange(names.Where(o => o != n));
            others.Add(alongside);
            return Quote(name, others.ToArray());
        }).ToList();
        // Five names, for example, read ‹a›, ‹b›, ‹c› and 2 more.
        if (names.Count > 3) parts.Add($"{names.Count - 3} more");
        return parts.Count switch
        {
            1 => parts[0],
            2 => parts[0] + " and " + parts[1],
            _ => string.Join(", ", parts.Take(parts.Count - 1)) + " and " + parts[^1]
        };
    }

    private sealed class Unavailable : INameLookupSession
    {
        private string _error;

        public Unavailable(string error) => _error = error;

        public NameLookup Lookup(string name, CancellationToken ct) => NameLookup.Failure(
            "the folder's lookups could not be opened: " + _error);

        public void Dispose()
        {
        }
    }

    /// <summary>A row of the analysis: its index in the source listing and in
    /// the target listing, -1 where it has none, and its name.</summary>
    private readonly record struct Entry(int Source, int Target, string Name)
    {
        /// <summary>
        /// An entry that is both SourceOnly and TargetOnly does not occur, since every entry has at
        /// least one index.
        /// </summary>
        public bool SourceOnly => Target < 0;
        public bool TargetOnly => Source < 0;
    }

    /// <summary>One direction's verdicts, by the indices of the source's listing
    /// and of the target folder's own, and the pairs it confirmed.</summary>
    internal sealed class Direction
    {
        public readonly Dictionary<int, NameVerdict> Source = new Dictionary<int, NameVerdict>();
        public readonly Dictionary<int, NameVerdict> Target = new Dictionary<int, NameVerdict>();
        public readonly Dictionary<int, int> Confirmed = new Dictionary<int, int>();

        /// <summary>The name rule decided for the target folder.</summary>
        public FolderNameRule? Rule;

        /// <summary>
        /// A negative index belongs to a row with no item on that side, so it never has a verdict.
        /// </summary>
        public NameVerdict? OfSource(int index) => index < 0 || !Source.TryGetValue(index, out NameVerdict? v)
            ? null
            : v;

        public NameVerdict? OfTarget(int index) => index < 0 || !Target.TryGetValue(index, out NameVerdict? v)
            ? null
            : v;
    }

    /// <summary>The byte pairing: each name's partner of equal spelling,
    /// first by first. No folder is asked.</summary>
    internal sealed class ExactPairing
    {
        public int[] LeftPartner = Array.Empty<int>();
        public int[] RightPartner = Array.Empty<int>();

        public static ExactPairing Of(IReadOnlyList<EntryData> left,
            IReadOnlyList<EntryData> right)
        {
            var result = new ExactPairing { LeftPartner = new int[left.Count], RightPartner = new int[right.Count] };
            Array.Fill(result.LeftPartner, -1);
            Array.Fill(result.RightPartner, -1);
            var pending = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
            // Equal names on one side pair in listing order. For example, a second ‹x› on the left
            // with one ‹x› on the right stays unpaired. Parent entries never pair.
            for (int i = 0; i < right.Count; i++)
            {
                if (right[i].Kind != EntryKind.Parent)
                {
                    if (!pending.TryGetValue(right[i].Name, out Queue<int>? names))
                    {
                        pending[right[i].Name] = names = new Queue<int>();
                    }
                    names.Enqueue(i);
                }
            }

            for (int i = 0; i < left.Count; i++)
            {
                if (left[i].Kind != EntryKind.Parent && pending.TryGetValue(left[i].Name, out Queue<int>? names) &&
                    names.Count > 0)
                {
                    int target = names.Dequeue();
                    result.LeftPartner[i] = target;
                    result.RightPartner[target] = i;
                }
            }

            return result;
        }
    }
}
