/*
 * Compares two analysis snapshots for one metric and returns rows of per-entity differences plus
 * compatibility flags and notes. Build first claims a single process-wide slot through s_active
 * and a MemoryLease. It then estimates input size against a byte budget, validates both snapshots,
 * and maps previous roots to current roots, either from a supplied dictionary or by inference.
 * Next it projects each snapshot and derives the compatibility flags and notes. Each snapshot's
 * nodes become grouped entities keyed by encoded raw-name paths, and Match pairs those entities
 * into rows. On success the lease moves into the result; any exception disposes it, and until it
 * is disposed another Build throws.
 */
using System.Globalization;

namespace LanteZo.Core.Analysis;

/// <summary>Fail-closed bounded comparison. It never fabricates an object identity or zero baseline.</summary>
public static class AnalysisComparison
{
    /// <summary>
    /// Ceiling for Preflight's estimated cost. Every node, object, fact and issue is charged 1024
    /// before its strings are counted, so 12,289 array elements across both snapshots fail on
    /// element count alone, because 12,288 × 1024 equals this budget exactly.
    /// </summary>
    private const long InputBudget = 12L * 1024 * 1024;
    /// <summary>
    /// Ceiling shared by both Entities calls through one pathBytes counter. Each node charges four
    /// times its estimated key and display lengths plus 128, so one deep or long-named tree can use
    /// up the budget for both sides together.
    /// </summary>
    private const long PathBudget = 8L * 1024 * 1024;
    /// <summary>
    /// Holds 0 when free and 1 while a comparison holds the lease. Build sets it with
    /// CompareExchange, and only MemoryLease.Dispose clears it.
    /// </summary>
    private static int s_active;

    /// <summary>
    /// Runs the inferred branch of MapRoots and returns previous root Id to current root Id. It
    /// throws InvalidOperationException when no pair qualifies, so a caller gets no empty
    /// suggestion.
    /// </summary>
    public static System.Collections.Immutable.ImmutableDictionary<string, string> SuggestRootMapping(
        AnalysisSnapshot previous, AnalysisSnapshot current)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        return MapRoots(previous, current, null);
    }

    /// <summary>
    /// Checks a reviewed structural mapping by the rules a supplied map must meet: 1 to 32 current
    /// roots mapped, no previous root chosen twice, and each pair active on both sides with the
    /// same Kind and NameRules. A null Previous leaves that current root unmapped. The message
    /// says what to change, or how many roots are mapped.
    /// </summary>
    public static (bool Valid, string Message) ValidateRootMapping(
        System.Collections.Immutable.ImmutableArray<RootBinding> previousRoots,
        System.Collections.Immutable.ImmutableArray<RootBinding> currentRoots,
        IReadOnlyList<(RootBinding Current, RootBinding? Previous)> mapping)
    {
        ArgumentNullException.ThrowIfNull(mapping);
        // Tracks previous root Ids already chosen, compared ordinally. Current roots are not
        // checked for reuse here.
        var used = new HashSet<string>(StringComparer.Ordinal);
        int mapped = 0;
        foreach (var (after, before) in mapping)
        {
            // Unmapped current roots are skipped and do not count toward the 1 to 32 range.
            if (before is null) continue;
            if (!used.Add(before.Id))
                return (false, "Each Previous root can be mapped to one Current root only.");
            // Pairs are checked one at a time and the first failing pair returns its message. A
            // duplicate previous root is therefore reported before a kind or disposition mismatch
            // in a later pair.
            if (!previousRoots.Contains(before) || !currentRoots.Contains(after)
                || before.Kind != after.Kind || before.NameRules != after.NameRules
                || before.Disposition != AnalysisRootDisposition.Active || after.Disposition != AnalysisRootDisposition.Active)
                return (false, "Map only recorded roots of the same kind and name rules.");
            mapped++;
        }
        // The count is judged only after every pair has passed. With 3 mapped pairs the result is
        // (true, "3 roots are mapped."), and with 1 it is the singular "1 root is mapped."; N0
        // applies the user's culture.
        return mapped switch
        {
            0 => (false, "Map at least one Current root to a Previous root, or cancel."),
            > 32 => (false, "Map at most 32 roots."),
            _ => (true, mapped.ToString("N0", CultureInfo.CurrentCulture) + (mapped == 1 ? " root is mapped." : " roots are mapped."))
        };
    }

    /// <summary>
    /// Orchestrates the whole comparison. A null structuralRoots means inferred mapping with path-
    /// or identity-based evidence. A non-null map is checked strictly and makes every row's
    /// evidence Structural. Cancellation is observed throughout the loops, and no partial result is
    /// returned.
    /// </summary>
    public static AnalysisComparisonResult Build(AnalysisSnapshot previous, AnalysisSnapshot current,
        AnalysisMetric metric, IReadOnlyDictionary<string, string>? structuralRoots = null,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(current);
        // Enum.IsDefined rejects numeric casts that name no AnalysisMetric member, so later metric
        // switches see only declared values.
        if (!Enum.IsDefined(metric)) throw new ArgumentOutOfRangeException(nameof(metric));
        cancellation.ThrowIfCancellationRequested();
        // Process-wide bound includes adversarial arrays, not just a trusted historical row count.
        if (Interlocked.CompareExchange(ref s_active, 1, 0) != 0)
            throw new InvalidOperationException("The bounded comparison memory budget is in use. Close the other comparison first.");
        IDisposable lease = new MemoryLease();
        try
        {
            // Runs before validation, so oversized or malformed arrays fail on the budget or shape
            // check before anything else walks them.
            Preflight(previous, current, cancellation);
            // Projection consumes topological aggregate nodes; reject forged identities, parents, or cycles first.
            AnalysisValidation.Validate(previous, cancellation);
            AnalysisValidation.Validate(current, cancellation);
            // Throws ArgumentException for a bad supplied map and InvalidOperationException when
            // inference finds no pair. Either way no projection work starts.
            var mapping = MapRoots(previous, current, structuralRoots);
            // Revalidate every declared aggregate item before the bounded projections copy
            // selected coverage or issue references.
            var oldProjection = AnalysisAggregate.Project(previous, metric, null, cancellation);
            var newProjection = AnalysisAggregate.Project(current, metric, null, cancellation);
            // Computed before the entities because Match reads its ComparableValues,
            // VerifiedIdentityContext, PreviousComplete and CurrentComplete flags.
            var compatibility = Compatibility(previous, current, metric, mapping, structuralRoots is not null,
                oldProjection, newProjection);
            // Starts at zero and is passed by reference to both Entities calls, so PathBudget
            // bounds the previous and current paths combined.
            long pathBytes = 0;
            var oldRows = Entities(previous, metric, oldProjection, mapping, true, ref pathBytes, cancellation);
            var newRows = Entities(current, metric, newProjection, mapping, false, ref pathBytes, cancellation);
            var rows = Match(oldRows, newRows, compatibility, metric, structuralRoots is not null, cancellation);
            var result = new AnalysisComparisonResult(metric, compatibility,
                oldProjection.Totals, newProjection.Totals, rows,
                AnalysisPrivacy.Join(previous.Taint, current.Taint), lease,
                previous.Identity, current.Identity,
                new AnalysisComparisonChartContext(previous.Identity, current.Identity, false,
                    previous.Coverage, current.Coverage, previous.Freshness, current.Freshness,
                    AnalysisPrivacy.Join(previous.Taint, current.Taint), compatibility,
                    structuralRoots is not null));
            lease = null!; // ownership has exactly one successful exit
            return result;
        }
        finally { lease?.Dispose(); }
    }

    /// <summary>
    /// Estimates memory use of both snapshots and throws Limit() once the running cost passes
    /// InputBudget. Along the way it rejects default arrays, root counts outside 1 to 32, null
    /// elements, nodes with more than 10,000 issue codes, and facts with more than 256 includes.
    /// The checked arithmetic turns an overflow into OverflowException instead of a wrapped small
    /// cost.
    /// </summary>
    private static void Preflight(AnalysisSnapshot previous, AnalysisSnapshot current, CancellationToken cancellation)
    {
        // Materialization would allocate another aggregate copy of every issue/root reference before
        // the matcher's bounded work is entered. Reject the library-supported limit above that.
        var cost = 0L;
        foreach (var s in new[] { previous, current })
        {
            if (s.Roots.IsDefault || s.Nodes.IsDefault || s.Objects.IsDefault || s.Facts.IsDefault || s.Issues.IsDefault)
                throw new InvalidDataException("Invalid comparison observation arrays.");
            if (s.Roots.Length is < 1 or > 32) throw new InvalidDataException("Invalid comparison root count.");
            // Charges each element a flat 1024 before its strings, so a large count of tiny
            // records is still bounded.
            cost = checked(cost + ((long)s.Nodes.Length + s.Objects.Length + s.Facts.Length + s.Issues.Length) * 1024L);
            if (cost > InputBudget) throw Limit();
            foreach (var root in s.Roots)
            {
                if (root is null) throw new InvalidDataException("Invalid comparison root.");
                Add(root.Id, root.DisplayLocator, root.CanonicalLocator, root.SourceIdentity, root.Label,
                    root.ConnectionIdentityReference);
            }
            foreach (var n in s.Nodes)
            {
                if (n is null || n.Name is null || n.RawName.IsDefault) throw new InvalidDataException("Invalid comparison observation.");
                if (n.IssueCodes.IsDefault || n.IssueCodes.Length > 10000) throw new InvalidDataException("Invalid comparison issue references.");
                cancellation.ThrowIfCancellationRequested();
                // Per-node charge example: a 10-character Name, 20 raw bytes and 2 issue codes add
                // 160 + 160 + 32 = 352, before Add charges the RootId, identity, encoding and each
                // code at 8 per character.
                cost = checked(cost + (long)n.Name.Length * 16 + n.RawName.Length * 8L + n.IssueCodes.Length * 16L);
                if (cost > InputBudget) throw Limit();
                Add(n.RootId, n.ObservedIdentity, n.NameEncoding);
                foreach (var c in n.IssueCodes) Add(c);
            }
            foreach (var o in s.Objects)
            {
                cancellation.ThrowIfCancellationRequested();
                if (o is null || o.ObservedAliases.IsDefault) throw new InvalidDataException("Invalid comparison object.");
                cost = checked(cost + o.ObservedAliases.Length * 16L);
                Add(o.Id, o.VerifiedIdentity, o.VersionEvidence);
            }
            foreach (var f in s.Facts)
            {
                cancellation.ThrowIfCancellationRequested();
                if (f is null || f.Includes.IsDefault) throw new InvalidDataException("Invalid comparison storage fact.");
                if (f.Includes.Length > 256) throw new InvalidDataException("Invalid comparison component references.");
                cost = checked(cost + f.Includes.Length * 16L);
                Add(f.Id, f.ObjectId, f.ComponentId, f.BasisId, f.Method);
                foreach (var include in f.Includes) Add(include);
            }
            foreach (var i in s.Issues)
            {
                if (i is null)
                    throw new InvalidDataException("Invalid comparison issue.");
                Add(i.Code, i.RootId);
            }
        }
        // Charges 8 per character and treats null as length 0. It checks the budget after each
        // field, so it can throw partway through one record.
        void Add(params string?[] fields)
        {
            foreach (var value in fields)
            {
                cost = checked(cost + (value?.Length ?? 0) * 8L);
                if (cost > InputBudget) throw Limit();
            }
        }
    }
    // Explicit/provenance-proven mapping is active to active. An equality fallback is never structural.
    private static System.Collections.Immutable.ImmutableDictionary<string,string> MapRoots(AnalysisSnapshot old, AnalysisSnapshot current, IReadOnlyDictionary<string,string>? supplied)
        => MapRoots(old.Roots, old.Identity, current.Roots, current.Identity, supplied);
    /// <summary>
    /// With a supplied map, every pair must name exactly one previous and one current root. Both
    /// must be active and share Kind and NameRules, and no current root may be used twice;
    /// SingleOrDefault throws if two roots share an Id. Without a map, roots are inferred from
    /// locator and source equality plus session or captured-binding continuity. The result maps
    /// previous Id to current Id.
    /// </summary>
    internal static System.Collections.Immutable.ImmutableDictionary<string,string> MapRoots(
        System.Collections.Immutable.ImmutableArray<RootBinding> previousRoots, SessionIdentity previousIdentity,
        System.Collections.Immutable.ImmutableArray<RootBinding> currentRoots, SessionIdentity currentIdentity,
        IReadOnlyDictionary<string,string>? supplied)
    {
        var b = System.Collections.Immutable.ImmutableDictionary.CreateBuilder<string,string>(StringComparer.Ordinal);
        var used = new HashSet<string>(StringComparer.Ordinal);
        if (supplied is not null)
        {
            if (supplied.Count is < 1 or > 32)
                throw new ArgumentException("Choose explicit previous/current roots for structural comparison.", nameof(supplied));
            foreach (var pair in supplied)
            {
                // Keys are previous root Ids and values are current root Ids. Any failure throws
                // for the whole map instead of skipping that pair.
                var before = System.Linq.ImmutableArrayExtensions.SingleOrDefault(previousRoots, r => r.Id == pair.Key);
                var after = System.Linq.ImmutableArrayExtensions.SingleOrDefault(currentRoots, r => r.Id == pair.Value);
                if (before is null || after is null || before.Kind != after.Kind || before.NameRules != after.NameRules
                    || before.Disposition != AnalysisRootDisposition.Active || after.Disposition != AnalysisRootDisposition.Active
                    || !used.Add(after.Id)) throw new ArgumentException("Structural root mappings must be unique compatible active roots.", nameof(supplied));
                b.Add(before.Id, after.Id);
            }
        }
        else
        {
            // Sessions remain isolated. Equal display names, a volume serial or OS host name is not continuity.
            // A matching opaque host profile is only a guessable aggregate single-host description; unavailable
            // host context is the zero identity, never a verified continuity proof.
            var sameHost = previousIdentity.HostProfileIdentity is { HasHostContext: true } previousProfile
                && previousProfile == currentIdentity.HostProfileIdentity;
            // A current root qualifies when it is active and equal on Scheme, Kind, NameRules,
            // CanonicalLocator and SourceIdentity. It must also either share session Id, epoch,
            // host profile and connection reference with the previous root, or share a host
            // profile with host context and pass SameCapturedBinding.
            foreach (var before in previousRoots.Where(r => r.Disposition == AnalysisRootDisposition.Active))
            {
                var matches = currentRoots
                    .Where(r => r.Disposition == AnalysisRootDisposition.Active && r.Scheme == before.Scheme
                        && r.Kind == before.Kind && r.NameRules == before.NameRules && r.CanonicalLocator == before.CanonicalLocator
                        && r.SourceIdentity == before.SourceIdentity && (
                            (previousIdentity.SessionId == currentIdentity.SessionId && previousIdentity.Epoch == currentIdentity.Epoch
                                && previousIdentity.HostProfile == currentIdentity.HostProfile
                                && before.ConnectionIdentityReference == r.ConnectionIdentityReference)
                            || (sameHost && SameCapturedBinding(before, r))
                        ))
                    // Hidden limit+1 avoids retaining a huge LINQ buffer for repeated binding references.
                    .Take(2)
                    .ToArray();
                // A previous root maps only when exactly one current root qualifies and that root
                // is still unclaimed. Previous roots are visited in order: if A and B both qualify
                // only for current X, A takes X and B stays unmapped. Two candidates leave A
                // unmapped.
                if (matches.Length == 1 && used.Add(matches[0].Id)) b.Add(before.Id, matches[0].Id);
            }
        }
        // Only the inferred branch can arrive here empty, because the explicit branch adds at
        // least one pair or throws.
        if (b.Count == 0) throw new InvalidOperationException("These inventories have no matching captured roots. Choose an inventory of the same captured scope, or provide an explicit structural root mapping. No identity continuity can be inferred.");
        return b.ToImmutable();
    }
    /// <summary>
    /// Both roots must be Verified and share non-null SourceIdentity and ObservedObjectIdentity.
    /// They must also share a connection reference that parses as a non-empty 32-digit "N" Guid and
    /// equals its own round trip. ToString("N") emits lowercase, so an uppercase-hex reference
    /// parses but fails the equality and the binding is rejected.
    /// </summary>
    internal static bool SameCapturedBinding(RootBinding a, RootBinding b)
        => a.Assurance == IdentityAssurance.Verified && b.Assurance == IdentityAssurance.Verified
            && a.SourceIdentity is not null && a.SourceIdentity == b.SourceIdentity
            && a.ObservedObjectIdentity is not null && a.ObservedObjectIdentity == b.ObservedObjectIdentity
            // Match the roots' own bounded 32x128 ASCII domain. Non-conforming text is treated as absent,
            // never derived or trusted as an identity capability.
            && Guid.TryParseExact(a.ConnectionIdentityReference, "N", out var connection)
            && connection != Guid.Empty
            && a.ConnectionIdentityReference == connection.ToString("N")
            && a.ConnectionIdentityReference == b.ConnectionIdentityReference;
    /// <summary>
    /// Derives the flags that gate Match. policy means equal fingerprints. values means the
    /// metric's allocation bases agree, which matters only for OnDisk. The scope flag means all
    /// active roots are mapped with equal name encodings. verified means proven captured-binding
    /// continuity. The two complete flags mean finished, current, fully measured coverage. Every
    /// failed flag adds a user-facing note.
    /// </summary>
    private static AnalysisComparisonCompatibility Compatibility(AnalysisSnapshot old, AnalysisSnapshot current, AnalysisMetric metric, System.Collections.Immutable.ImmutableDictionary<string,string> map,
        bool structural, AnalysisProjection oldProjection, AnalysisProjection newProjection)
    {
        // Policies and metrics are orthogonal. Standard metadata also requires the same allocation domain.
        bool policy = old.Policy.Fingerprint == current.Policy.Fingerprint;
        // True only when every active root on both sides is mapped. For example, 2 active previous
        // roots, 3 active current roots and 2 mapped pairs give false.
        bool roots = map.Count == old.Roots.Count(r => r.Disposition == AnalysisRootDisposition.Active)
            && map.Count == current.Roots.Count(r => r.Disposition == AnalysisRootDisposition.Active);
        var oldEncodings = old.Nodes.ToLookup(n => n.RootId, n => n.NameEncoding, StringComparer.Ordinal);
        var newEncodings = current.Nodes.ToLookup(n => n.RootId, n => n.NameEncoding, StringComparer.Ordinal);
        // For each mapped pair, the sorted distinct NameEncoding values of all nodes under the
        // previous root must equal those under the current root. A root with no nodes yields an
        // empty set.
        bool names = map.All(pair => oldEncodings[pair.Key].Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
            .SequenceEqual(newEncodings[pair.Value].Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal), StringComparer.Ordinal));
        var comparableProjectionScope = roots && names;
        // Always false for structural comparisons. Otherwise both snapshots need equal host
        // profiles with host context, and every mapped pair must pass SameCapturedBinding.
        bool verified = structural ? false : old.Identity.HostProfileIdentity is { HasHostContext: true } profile
            && profile == current.Identity.HostProfileIdentity && map.All(pair =>
                {
                    var before = old.Roots.Single(r => r.Id == pair.Key);
                    var after = current.Roots.Single(r => r.Id == pair.Value);
                    return SameCapturedBinding(before, after);
                });
        // Describes each fact as component, basis and sorted includes joined with NUL, then
        // deduplicates and sorts the result, so fact order does not matter. The flag chooses
        // directory facts or non-directory facts.
        string[] Bases(AnalysisSnapshot s, bool directories)
            => s.Facts.Where(q => q.DirectoryId.HasValue == directories)
              .Select(u => u.ComponentId + "\0" + u.BasisId + "\0" + string.Join('\0', u.Includes.Order(StringComparer.Ordinal)))
              .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();
        // Lets a snapshot with no file basis still match when its policy declares basis Ids and it
        // has no included File or Unknown nodes. Every object-backed fact of the other snapshot
        // must then use a basis Id from that policy.
        bool EmptyFileBasis(AnalysisSnapshot empty, AnalysisSnapshot other)
            => empty.Policy.BasisIds.Length > 0
               && !empty.Nodes.Any(n => n.IncludedByPolicy && n.Kind is AnalysisKind.File or AnalysisKind.Unknown)
               && other.Facts.Where(z => z.ObjectId is not null).All(ab => empty.Policy.BasisIds.Contains(ab.BasisId, StringComparer.Ordinal));
        // A snapshot is complete only when finished, with complete and current coverage. No
        // included node may be Unknown or have pending, failed or stale metadata, and no issue may
        // be in such a state.
        bool Complete(AnalysisSnapshot s)
        {
            if (s.Phase is not AnalysisPhase.Finished || s.Coverage is not NamespaceCoverage.Complete || s.Freshness is not AnalysisFreshness.Current) return false;
            // An empty file-bearing set can rely on semantically validated storage facts under its
            // empty policy. Total positive bytes are still unavailable, so this never becomes coverage.
            if (s.Nodes.Any(n => n.IncludedByPolicy && (n.Kind == AnalysisKind.Unknown || n.MetadataState is MeasurementState.Pending or MeasurementState.Failed or MeasurementState.Stale))) return false;
            if (s.Issues.Any(static i => i.State is MeasurementState.Pending or MeasurementState.Failed or MeasurementState.Stale)) return false;
            // Also bind denominator, enumeration and included-item declarations. A stale summary,
            // omitted record, or included item absent from the snapshot leaves the denominator unproven.
            var c = s.CoverageDetails;
            // A null CoverageDetails passes once the earlier checks have passed.
            return c is null || (c.DenominatorFinal && c.EnumerationFailed == 0 && c.EnumerationPending == 0
                && c.FailedIssues == 0 && c.PendingIssues == 0 && c.StaleScopeNodes.IsEmpty && c.StaleRootIds.IsEmpty);
        }
        string[] oldBases = Bases(old, false), newBases = Bases(current, false);
        bool basis = oldBases.SequenceEqual(newBases, StringComparer.Ordinal)
                     || (oldBases.Length == 0 && EmptyFileBasis(old, current))
                     || (newBases.Length == 0 && EmptyFileBasis(current, old));
        // Metrics other than OnDisk always count as comparable here. OnDisk also needs both
        // projections' CompatibleBasis plus matching file and directory bases.
        bool values = metric != AnalysisMetric.OnDisk || (oldProjection.Totals.CompatibleBasis && newProjection.Totals.CompatibleBasis
                     && basis && Bases(old, true).SequenceEqual(Bases(current, true), StringComparer.Ordinal));
        // Notes keep a fixed order: policy, values, roots, names, then structural or unverified,
        // completeness, order, and the closing metadata caveat, which is always added.
        var notes = System.Collections.Immutable.ImmutableArray.CreateBuilder<string>();
        if (!policy) notes.Add("Scan policies differ. Values are shown side by side; affected differences are unknown.");
        if (!values) notes.Add("Allocation components or bases differ. No combined allocation difference is inferred.");
        if (!roots) notes.Add("Only some captured roots match. Unmapped observations and the total difference are unknown.");
        if (!names) notes.Add("Raw name representations differ between these roots. Membership changes and differences are unknown until an explicit compatible representation is available.");
        if (structural) notes.Add("Explicit structural comparison. Matching paths do not establish object identity or continuity.");
        else if (!verified) notes.Add("Path-based comparison. Host/profile or captured source-binding continuity cannot be established. A matching volume serial or path does not prove the same source.");
        var oldComplete = Complete(old); var currentComplete = Complete(current);
        if (!oldComplete) notes.Add("Earlier coverage is incomplete or stale. Missing earlier entries are previously unknown, not additions.");
        if (!currentComplete) notes.Add("Current coverage is incomplete or stale. Missing current entries are unknown, not removals.");
        // Never reinterpret the inventories by their capture times in the background. A caller with
        // an explicit structural mapping may choose any order; metadata-only differences remain factual.
        if (old.Identity.ObservedUtc > current.Identity.ObservedUtc)
            notes.Add("The chosen previous inventory was observed later. Differences follow the selected Previous/Current order, not chronological growth.");
        // Do not give unchanged metadata a content-comparison guarantee.
        notes.Add("All values are metadata observations over an interval. Unchanged metadata does not prove unchanged content.");
        // The comparable-scope argument combines roots and names, so a mapped subset or differing
        // encodings both clear it.
        return new AnalysisComparisonCompatibility(policy, values, roots && names, verified, oldComplete, currentComplete, notes.ToImmutable());
    }
    /// <summary>
    /// Turns one snapshot's nodes into entities. It builds a canonical key, a display path and a
    /// freshness flag per node, then groups included file nodes, sums projection charges per group
    /// and emits one entity per group. A parent must precede its children in s.Nodes, or the keys,
    /// paths and fresh lookups throw KeyNotFoundException. The old flag selects which side of the
    /// map marks roots as mapped.
    /// </summary>
    private static System.Collections.Immutable.ImmutableArray<AnalysisComparisonEntity> Entities(
        AnalysisSnapshot s, AnalysisMetric metric, AnalysisProjection projection,
        System.Collections.Immutable.ImmutableDictionary<string,string> map, bool old, ref long pathBytes, CancellationToken cancellation)
    {
        var objects = s.Objects.ToDictionary(o => o.Id, StringComparer.Ordinal);
        var roots = s.Roots.ToDictionary(r => r.Id, StringComparer.Ordinal);
        var keys = new Dictionary<ulong, string>(); var paths = new Dictionary<ulong, string>(); var nodes = new Dictionary<ulong, AnalysisNode>();
        var fresh = new Dictionary<ulong, bool>();
        // Scoped snapshot coverage or an exact changed issue makes the affected chain ineligible.
        var staleNodes = new HashSet<ulong>(s.CoverageDetails?.StaleScopeNodes ?? System.Collections.Immutable.ImmutableArray<ulong>.Empty);
        staleNodes.UnionWith(s.Issues.Where(i => i.State == MeasurementState.Changed && i.NodeId.HasValue).Select(i => i.NodeId!.Value));
        var staleRoots = new HashSet<string>(s.CoverageDetails?.StaleRootIds ?? System.Collections.Immutable.ImmutableArray<string>.Empty, StringComparer.Ordinal);
        staleRoots.UnionWith(s.Issues.Where(i => i.State == MeasurementState.Changed && i.RootId is not null).Select(i => i.RootId!));
        static string RootToken(string id) => Convert.ToHexString(AnalysisRawNames.Encode("utf16le", id));
        // The previous side looks up mapped roots by map keys and the current side by map values.
        var mapped = old ? new HashSet<string>(map.Keys, StringComparer.Ordinal) : new HashSet<string>(map.Values, StringComparer.Ordinal);
        var groups = new Dictionary<string,List<AnalysisNode>>(StringComparer.Ordinal);
        var nodeGroup = new Dictionary<ulong,string>();
        foreach (var n in s.Nodes)
        {
            cancellation.ThrowIfCancellationRequested();
            nodes.Add(n.Id, n);
            // A node is fresh only when the snapshot and its metadata are current, neither it nor
            // its root is stale, and its parent is fresh. One stale directory therefore makes its
            // whole subtree ineligible.
            fresh.Add(n.Id, s.Freshness == AnalysisFreshness.Current
                && n.MetadataState == MeasurementState.Current && !staleNodes.Contains(n.Id) && !staleRoots.Contains(n.RootId)
                && (n.ParentId == 0 || fresh[n.ParentId]));
            // Unmapped projections remain under opaque namespaces: no cross-version path alignment.
            var rootKey = n.ParentId == 0 ? (mapped.Contains(n.RootId) ? "root:" + RootToken(old ? map[n.RootId] : n.RootId) : (old ? "unmapped-old:" : "unmapped-current:") + RootToken(n.RootId)) : keys[n.ParentId];
            // Exact raw bytes, not lossy Display names.
            int rawNameLength = n.RawName.IsEmpty ? AnalysisRawNames.Encode(n.NameEncoding, n.Name).Length : n.RawName.Length;
            long pathKeyLength = n.ParentId == 0 ? rootKey.Length : checked(rootKey.Length + n.NameEncoding.Length + (long)rawNameLength * 2 + 2);
            string ownParentPath = n.ParentId == 0 ? "" : paths[n.ParentId];
            long displayLength = n.ParentId == 0 ? roots[n.RootId].CanonicalLocator.Length * (long)2 : ownParentPath.Length + (long)n.Name.Length * 2 + rawNameLength * (long)2 + 32;
            // Example: a 40-character parent key, encoding "utf8", 10 raw bytes and a 20-character
            // parent path give a key of 40 + 4 + 20 + 2 = 66 and a display of 20 + 20 + 20 + 32 =
            // 92, so (66 + 92) × 4 + 128 = 760 bytes are charged.
            if ((pathBytes = checked(pathBytes + ((pathKeyLength + displayLength) * 4L) + 128)) > PathBudget) throw Limit();
            // A child key is its parent key, "/", the encoding name, ":" and hex of the raw bytes.
            // An empty RawName falls back to the encoded Name, matching the length used in the
            // budget.
            keys.Add(n.Id, n.ParentId == 0 ? rootKey : rootKey + "/" + n.NameEncoding + ":" + Convert.ToHexString(n.RawName.IsEmpty ? AnalysisRawNames.Encode(n.NameEncoding, n.Name) : n.RawName.AsSpan()));
            var sep = roots[n.RootId].NameRules == AnalysisNameRules.Windows ? '\\' : '/';
            // Unix roots display '/' joins while keys remain canonical byte paths.
            paths.Add(n.Id, n.ParentId == 0 ? AnalysisNames.Display(roots[n.RootId].CanonicalLocator) : ownParentPath + ((ownParentPath.EndsWith(sep.ToString(), StringComparison.Ordinal)) ? "" : sep.ToString()) + AnalysisNames.DisplayName(n));
            // Directories and excluded nodes still receive keys, paths and freshness above,
            // because their descendants need them, but they form no file group.
            if (!n.IncludedByPolicy || n.Kind is not (AnalysisKind.File or AnalysisKind.Unknown)) continue;
            AnalysisObject? o = n.ObjectId is null ? null : objects.GetValueOrDefault(n.ObjectId);
            // Under OnDisk and Files, or without a verified identity, each node is its own "path:"
            // group. Under other metrics, nodes whose objects share one VerifiedIdentity are
            // grouped into a single entity.
            var group = (metric == AnalysisMetric.OnDisk || metric == AnalysisMetric.Files) || o?.VerifiedIdentity is null ? "path:" + n.Id : "object:" + o.VerifiedIdentity;
            if (!groups.TryGetValue(group, out var list)) groups.Add(group, list = []);
            list.Add(n); nodeGroup.Add(n.Id, group);
        }
        if (metric == AnalysisMetric.OnDisk)
        {
            // Adds one group per distinct directory named by a fact, if that node is included. A
            // fact naming an unknown node throws at the lookup.
            foreach (var id in s.Facts.Where(f => f.DirectoryId is not null).Select(f => f.DirectoryId!.Value).Distinct())
            {
                var n = nodes[id];
                if (!n.IncludedByPolicy) continue;
                // Own-parent attribution/order metadata only; its bytes are not an independent group total.
                groups.Add("directory:" + id, [n]);
            }
        }
        var groupValues = new Dictionary<string,UInt128>(StringComparer.Ordinal);
        var attribution = new Dictionary<string,string>(StringComparer.Ordinal);
        // Charges are summed per group with checked UInt128 addition. Directory-self charges go to
        // the directory group and the rest to the group of their first alias. Attribution keeps
        // the parent key of the last charge, or "scope" for a top-level charge.
        foreach (var c in projection.ComparisonCharges)
        {
            cancellation.ThrowIfCancellationRequested();
            string key = c.DirectorySelf ? "directory:" + c.ParentId : nodeGroup[c.Aliases[0]];
            groupValues[key] = checked(groupValues.GetValueOrDefault(key) + c.Value);
            attribution[key] = c.ParentId == 0 ? "scope" : keys[c.ParentId];
        }
        var result = System.Collections.Immutable.ImmutableArray.CreateBuilder<AnalysisComparisonEntity>();
        foreach (var pair in groups)
        {
            cancellation.ThrowIfCancellationRequested();
            var list = pair.Value;
            // Takes the first non-Current state among the group's nodes. UnmeasuredStates
            // overrides a node's default, which is Unsupported for Unknown kinds and Current
            // otherwise.
            var unstable = list.Select(n => projection.UnmeasuredStates.GetValueOrDefault(n.Id, n.Kind == AnalysisKind.Unknown ? MeasurementState.Unsupported : MeasurementState.Current))
                .ToArray().FirstOrDefault(static state => state != MeasurementState.Current);
            // A value is known only when every node is Current and at least one charge reached the
            // group. All-Current groups without a charge become Missing(Unsupported).
            bool known = unstable == MeasurementState.Current && groupValues.ContainsKey(pair.Key);
            var objectValues = list.Where(n => n.ObjectId is not null).Select(n => objects[n.ObjectId!]).DistinctBy(o => o.Id).ToArray();
            // Key prefixes keep a directory group from ever matching a file group that has the
            // same path key.
            string tag = pair.Key.StartsWith("directory:", StringComparison.Ordinal) ? "directory:" : "file:";
            // Identity and version are kept only when all distinct objects agree on one value.
            // ModifiedUtc comes from the first object, or from the first node's times when no
            // object exists. Fresh and Mapped need every node. The fingerprint joins sorted
            // distinct object fields, "|", and sorted distinct node fields, with times as UTC
            // ticks, so node order does not change it.
            result.Add(new AnalysisComparisonEntity(
                [.. list.Select(n => n.Id)],
                [.. list.Select(n => paths[n.Id]).Order(StringComparer.Ordinal)],
                known ? AnalysisMeasurement.Known(groupValues[pair.Key]) : AnalysisMeasurement.Missing(unstable == MeasurementState.Current ? MeasurementState.Unsupported : unstable),
                objectValues.Select(o => o.VerifiedIdentity).Distinct(StringComparer.Ordinal).ToArray() is [var identity] ? identity : null,
                objectValues.Select(o => o.VersionEvidence).Distinct(StringComparer.Ordinal).ToArray() is [var version] ? version : null,
                objectValues.Length == 0 ? list[0].Times?.ModifiedUtc : objectValues[0].ModifiedUtc, list.All(n => fresh[n.Id]))
            {
                Keys = [.. list.Select(n => tag + keys[n.Id]).Order(StringComparer.Ordinal)],
                MetadataFingerprint = string.Join(';', objectValues.Select(o => $"{o.LogicalLength.State}:{o.LogicalLength.Value?.ToString(CultureInfo.InvariantCulture)}:{o.LinkCount.State}:{o.LinkCount.Value?.ToString(CultureInfo.InvariantCulture)}:{ToString(o.ModifiedUtc)}:{o.ModifiedPrecisionTicks}")
                        .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)) + "|"
                    + string.Join(';', list.Select(n => $"{n.Kind}:{n.Sparse}:{n.Compressed}:{n.Cloud}:{ToString(n.Times?.ModifiedUtc)}:{n.Times?.ModifiedPrecisionTicks}:{ToString(n.Times?.CreatedUtc)}:{n.Times?.CreatedPrecisionTicks}:{ToString(n.Times?.ChangedUtc)}:{n.Times?.ChangedPrecisionTicks}")
                        .Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)),
                AttributionKey = attribution.GetValueOrDefault(pair.Key, ""),
                Mapped = list.All(n => mapped.Contains(n.RootId)),
            });
        }
        return result.ToImmutable();
    }
    /// <summary>
    /// Pairs previous and current entities. Any shared key creates a candidate. Only when a current
    /// entity shares no key can verified identity and version add one. Exactly one mutual candidate
    /// yields a measured row, while zero or several yield absence or Unknown rows. Every entity
    /// appears in some row.
    /// </summary>
    private static System.Collections.Immutable.ImmutableArray<AnalysisComparisonRow> Match(System.Collections.Immutable.ImmutableArray<AnalysisComparisonEntity> old,
        System.Collections.Immutable.ImmutableArray<AnalysisComparisonEntity> current, AnalysisComparisonCompatibility compatibility, AnalysisMetric metric, bool structural, CancellationToken cancellation)
    {
        // Exact normalized byte path only. Version/content verification does not move or repair a path.
        var oldPaths = new Dictionary<string,int>(StringComparer.Ordinal);
        // Maps every old key to its entity index; Dictionary.Add throws if two old entities claim
        // the same key.
        for (int i = 0; i < old.Length; i++) foreach (var k in old[i].Keys) oldPaths.Add(k, i);
        var oldIdentity = old.Select((e,i)=>(e,i)).Where(p=>p.e.ObservedIdentity is not null && p.e.VersionEvidence is not null).ToLookup(p=>(p.e.ObservedIdentity!,p.e.VersionEvidence!));
        var newIdentity = current.Where(e=>e.ObservedIdentity is not null && e.VersionEvidence is not null).ToLookup(e=>(e.ObservedIdentity!,e.VersionEvidence!));
        // Build current→old candidates once. Copying every old group for every current group is O(n²).
        var candidates = new HashSet<int>[current.Length];
        var oldCandidateCount = new int[old.Length];
        for (int cI = 0; cI < current.Length; cI++)
        {
            cancellation.ThrowIfCancellationRequested();
            var c = current[cI];
            // Collects the indices of old entities that share at least one key with this current
            // entity.
            var ids = c.Keys.Where(oldPaths.ContainsKey).Select(k => oldPaths[k]).ToHashSet();
            // Align semantic aliases when the path changed. Display name/order is never continuity;
            // ambiguous or unproven rows intentionally remain split/removal-addition evidence.
            if (ids.Count == 0 && compatibility.VerifiedIdentityContext && c.Mapped && c.ObservedIdentity is { } identity && c.VersionEvidence is { } version
                && newIdentity[(identity, version)].Count() == 1)
            {
                // Identity fallback: the current entity must be mapped with identity and version,
                // and unique among current entities for that pair. Exactly one old entity with the
                // same pair must also be mapped. Both must be fresh with equal fingerprints.
                // Take(2) is enough to tell one from many.
                var one = oldIdentity[(identity, version)].Where(p => p.e.Mapped && p.e.Fresh && c.Fresh
                    && p.e.MetadataFingerprint == c.MetadataFingerprint).Take(2).ToArray();
                if (one.Length == 1) ids.Add(one[0].i);
            }
            candidates[cI] = ids;
            // Counts how many current entities claim each old entity, which the next loop uses to
            // detect merges.
            foreach (var id in ids) oldCandidateCount[id]++;
        }
        var rows = System.Collections.Immutable.ImmutableArray.CreateBuilder<AnalysisComparisonRow>();
        var matched = new bool[old.Length];
        for (int cI = 0; cI < current.Length; cI++)
        {
            cancellation.ThrowIfCancellationRequested();
            var c = current[cI]; var ids = candidates[cI];
            if (ids.Count > 1 || (ids.Count == 1 && oldCandidateCount[ids.Single()] != 1))
            { rows.Add(new AnalysisComparisonRow(null, c, AnalysisChange.Unknown, Evidence(null,c), null, "Alias groups split, merge or match ambiguously. No zero baseline or identity continuity was inferred.")); continue; }
            // Without a candidate, the row is New only when the previous side proved complete,
            // comparable coverage; otherwise it is Unknown.
            if (ids.Count == 0) { rows.Add(SemanticAbsence(null, c, compatibility.PreviousComplete)); continue; }
            var id = ids.Single(); matched[id] = true; var p = old[id];
            var evidence = Evidence(p, c);
            // Any unmapped, stale or unknown side, or incomparable values, gives an Unknown row
            // with no delta, even when paths match exactly.
            if (!compatibility.ComparableValues || !p.Mapped || !c.Mapped || !p.Fresh || !c.Fresh || !p.Value.IsKnown || !c.Value.IsKnown)
            { rows.Add(new AnalysisComparisonRow(p, c, AnalysisChange.Unknown, evidence, null, "The measurements, scope, coverage freshness or policy do not support this difference.")); continue; }
            var delta = AnalysisDelta.Between(p.Value.Value!.Value, c.Value.Value!.Value);
            var keysEqual = p.Keys.SequenceEqual(c.Keys, StringComparer.Ordinal);
            // A later time is only a metadata observation. Only the same object with a changed
            // version, or a time checkpoint for different observed objects, is treated as content.
            var identityEqual = p.ObservedIdentity is { } previousIdentity && previousIdentity == c.ObservedIdentity;
            AnalysisChange change; string detail;
            // The branch order decides the change. Differing identities mean Replaced even with a
            // nonzero delta. Otherwise a nonzero delta means Increase or Decrease, and an equal
            // Files amount with equal identity but changed keys or attribution means Attribution.
            // Next come Moved, which needs changed keys and full evidence, then
            // NoObservedMetadataChange, and finally MetadataChanged.
            if (p.ObservedIdentity is not null && c.ObservedIdentity is not null && p.ObservedIdentity != c.ObservedIdentity)
            { change = AnalysisChange.Replaced; detail = "A different observed object occupies this path. This is a path-value difference, not continuity of the old file."; }
            else if (delta.Magnitude != 0) { change = delta.Negative ? AnalysisChange.Decrease : AnalysisChange.Increase; detail = "Observed metric difference; reported allocation is not a promise of consumed or reclaimable physical space."; }
            else if (metric is AnalysisMetric.Files && identityEqual && (!keysEqual || p.AttributionKey != c.AttributionKey))
            { change = AnalysisChange.Attribution; detail = "Aliases or their common-parent accounting changed with the same observed amount. No storage growth or unchanged-content proof is inferred."; }
            // Version preserves unchanged-content evidence for a moved file. It is never path identity.
            else if (!keysEqual && evidence == AnalysisComparisonEvidence.CompatibleIdentityAndVersion) { change = AnalysisChange.Moved; detail = "Observed path movement with compatible source identity and version evidence; still no content or current action authority."; }
            else if (keysEqual && p.VersionEvidence == c.VersionEvidence && p.ModifiedUtc == c.ModifiedUtc && p.MetadataFingerprint == c.MetadataFingerprint) { change = AnalysisChange.NoObservedMetadataChange; detail = "No observed metadata change. File contents were not compared."; }
            else { change = AnalysisChange.MetadataChanged; detail = "Observed paths or metadata changed. Identity continuity is not established by matching size and timestamps."; }
            rows.Add(new AnalysisComparisonRow(p, c, change, evidence, delta, detail));
        }
        for (int i = 0; i < old.Length; i++)
        {
            cancellation.ThrowIfCancellationRequested();
            // An old entity claimed only by ambiguous current entities is reported as Unknown. One
            // never claimed is Removed only when the current side is complete.
            if (!matched[i]) rows.Add(oldCandidateCount[i] > 0 ? new AnalysisComparisonRow(old[i], null, AnalysisChange.Unknown, Evidence(old[i],null), null, "The earlier alias group has an ambiguous current relationship.") : SemanticAbsence(old[i], null, compatibility.CurrentComplete));
        }
        // Rows with larger delta magnitudes come first, and rows without a delta count as 0. Ties
        // are broken by the ordinally first path of the current entity, or of the previous one
        // when there is no current entity.
        return [.. rows.OrderByDescending(r => r.Delta?.Magnitude ?? 0).ThenBy(r => r.Current?.Paths[0] ?? r.Previous!.Paths[0], StringComparer.Ordinal)];

        // Structural mode always reports Structural. Otherwise full evidence needs verified
        // context, equal non-null identity and version, both sides fresh and equal fingerprints;
        // anything less is PathBased.
        AnalysisComparisonEvidence Evidence(AnalysisComparisonEntity? a, AnalysisComparisonEntity? b)
        {
            if (structural) return AnalysisComparisonEvidence.Structural;
            return compatibility.VerifiedIdentityContext && a?.ObservedIdentity is not null && a.ObservedIdentity == b?.ObservedIdentity
                && a.VersionEvidence is not null && a.VersionEvidence == b?.VersionEvidence && a.Fresh && b!.Fresh && a.MetadataFingerprint == b.MetadataFingerprint
                    ? AnalysisComparisonEvidence.CompatibleIdentityAndVersion : AnalysisComparisonEvidence.PathBased;
        }
        // A summary denominator completes variadic omissions. Exact rows still require two mapped
        // values, so outside the live rule there is no zero baseline or total object-count comparison.
        AnalysisComparisonRow SemanticAbsence(AnalysisComparisonEntity? a, AnalysisComparisonEntity? b, bool complete)
        {
            // The live entity is the side that exists. Absence is counted only when the other side
            // is complete, values are comparable, and the live entity is mapped, fresh and known.
            // A removed entity of 4096 then gets Between(4096, 0) and a new one Between(0, value).
            var live = b ?? a!;
            bool count = complete && compatibility.ComparableValues && live.Mapped && live.Fresh && live.Value.IsKnown;
            return new(a, b, count ? (b is null ? AnalysisChange.Removed : AnalysisChange.New) : AnalysisChange.Unknown,
                Evidence(a, b), count ? AnalysisDelta.Between(a?.Value.Value ?? 0, b?.Value.Value ?? 0) : null,
                count ? (b is null ? "Absent from the current complete captured policy scope. This historical row has no live target."
                    : "Absent from the earlier complete captured policy scope. New observation, not a creation-date assertion.")
                    : "The other inventory did not establish complete comparable coverage here. Missing is unknown, not zero.");
        }
    }
    /// <summary>
    /// Shared by both budgets. Build only publishes a result after every step succeeds, so throwing
    /// this discards all work done so far.
    /// </summary>
    private static InvalidOperationException Limit() => new("This comparison exceeds the available memory budget. Choose inventories captured from a smaller scope. No partial comparison or zero baseline was published.");
    internal static string Hex(string id) => Convert.ToHexString(AnalysisRawNames.Encode("utf16le", id));
    /// <summary>
    /// Formats as invariant UTC ticks, so equal instants with different offsets give equal
    /// fingerprint text. Null becomes an empty field.
    /// </summary>
    internal static string ToString(DateTimeOffset? value) => value?.UtcTicks.ToString(CultureInfo.InvariantCulture) ?? "";
    // The lease is process-wide by design: adversarial or retained analysis snapshots must not multiply one 8 MiB path budget per recomparison, and the completed result retains it.
    // Releasing it here would reopen unbounded memory use while the result is still alive.
    private sealed class MemoryLease : IDisposable
    { private int _released; public void Dispose() { if (Interlocked.Exchange(ref _released, 1) == 0) Interlocked.Exchange(ref AnalysisComparison.s_active, 0); } }
}
