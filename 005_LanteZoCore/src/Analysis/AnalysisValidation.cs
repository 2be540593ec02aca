/*
 * Checks an AnalysisSnapshot against size limits, allowed values and cross-references. It throws
 * InvalidDataException at the first rule that fails and returns nothing when all pass. Validate
 * runs in stages: header and policy, roots, objects, nodes, object aliases, facts, issues and
 * totals, then coverage details. Each stage builds lookup tables (root ids, objects and nodes by
 * id, node depth, alias nodes per object, facts per target) that later stages and
 * ValidateQualifiedCoverage read. Unsigned and Id parse canonical decimal strings and fail with
 * the same exception.
 */
using System.Globalization;
using System.Text;

namespace LanteZo.Core.Analysis;

/// <summary>Validates all cross-row invariants after storage or plugin input.</summary>
public static class AnalysisValidation
{
    /// <summary>
    /// The object, node and fact loops poll the cancellation token, and so do the
    /// qualified-coverage passes. A cancelled token raises OperationCanceledException rather than
    /// InvalidDataException.
    /// </summary>
    public static void Validate(AnalysisSnapshot s, CancellationToken cancellation = default)
    {
        // Default immutable arrays are rejected before the next check reads their Length, which a
        // default array cannot supply.
        if (s is null || s.Identity is null || s.Policy is null || s.Roots.IsDefault || s.Nodes.IsDefault ||
            s.Objects.IsDefault || s.Facts.IsDefault || s.Issues.IsDefault ||
            s.IssueTotals is null || s.BoundaryTotals is null) throw Invalid();
        // Taint must be nonzero and use only the low three bits, so 1 to 7 pass. For example, 8
        // gives 8 & ~7 = 8 and is rejected. A snapshot needs 1 to 32 roots.
        if (s.Roots.Length is < 1 or > 32 || s.Nodes.Length > 10_000_000 || s.Facts.Length > 50_000_000 ||
            s.Objects.Length > 10_000_000 || s.Issues.Length > 10_000 ||
            s.Identity.SessionId == Guid.Empty || s.Identity.Epoch < 0 || s.Identity.Revision < 0 ||
            s.Identity.ObservedUtc < s.Identity.StartedUtc ||
            !Enum.IsDefined(s.Phase) || !Enum.IsDefined(s.Coverage) ||
            !Enum.IsDefined(s.Freshness) || !Enum.IsDefined(s.Origin) ||
            !Enum.IsDefined(s.Persistence) || s.Taint == AnalysisTaint.None ||
            ((int)s.Taint & ~7) != 0 ||
            !Text(s.Identity.HostProfile, 4096) || !Text(s.Identity.TimeZoneId, 256)) throw Invalid();
        Policy(s.Policy);

        // rootIds answers membership tests from nodes and issues. roots gives NameRules,
        // Disposition and Kind for a root id.
        var rootIds = new HashSet<string>(StringComparer.Ordinal);
        var roots = new Dictionary<string, RootBinding>(StringComparer.Ordinal);
        foreach (var r in s.Roots)
        {
            // rootIds.Add returning false rejects a duplicate root id. A Verified assurance
            // requires a SourceIdentity, because && binds tighter than the surrounding ||.
            if (r is null || !Text(r.Id, 256) || !rootIds.Add(r.Id) || r.Scheme is not ("file" or "sftp" or "ftp" or "archive") ||
                !Enum.IsDefined(r.Assurance) || !Enum.IsDefined(r.Kind) || !Enum.IsDefined(r.NameRules) ||
                !Enum.IsDefined(r.Disposition) ||
                !Text(r.Label, 64 * 1024) || !Text(r.CanonicalLocator, 256 * 1024) ||
                !Text(r.DisplayLocator, 256 * 1024) || !Optional(r.SourceIdentity, 4096) ||
                !Optional(r.ObservedObjectIdentity, 4096) || !Optional(r.ConnectionIdentityReference, 4096) ||
                r.TraversalBoundary is not ("stay-on-source" or "explicit-mounts")
                || r.Assurance == IdentityAssurance.Verified && r.SourceIdentity is null
                || Encoding.UTF8.GetByteCount(r.CanonicalLocator) > 262_144 ||
                Encoding.UTF8.GetByteCount(r.DisplayLocator) > 262_144 || r.CanonicalLocator.Contains('\0'))
                throw Invalid();
            if (r.Scheme is "sftp" or "ftp")
                foreach (var locator in new[] { r.CanonicalLocator, r.DisplayLocator })
                    if (Uri.TryCreate(locator, UriKind.Absolute, out var u) && u.UserInfo.Length > 0)
                        throw Invalid();
            roots.Add(r.Id, r);
            // Unbaselined and Missing roots must carry no identity: assurance Unknown and both
            // identity strings null.
            if (r.Disposition is AnalysisRootDisposition.Unbaselined or AnalysisRootDisposition.Missing)
            {
                if (r.Assurance != IdentityAssurance.Unknown || r.SourceIdentity is not null || r.ObservedObjectIdentity is not null)
                    throw Invalid();
            }
        }
        // A second pass is needed because CoveredByRootId may name a root listed later, so the
        // roots dictionary must be complete first.
        foreach (var root in s.Roots)
        {
            // A Covered root must name a different, Selected root and have an observed identity
            // and a relative path. An empty path skips the segment check. Each '/'-separated
            // segment is measured as UTF-16 bytes under Windows rules and UTF-8 bytes otherwise,
            // so "ab" counts 4 or 2. Roots that are not Covered must leave both coverage fields
            // null.
            var ambiguous = root.Disposition != AnalysisRootDisposition.Covered ? root.CoveredByRootId is not null || root.CoveredRelativePath is not null :
                root.CoveredByRootId is null || root.CoveredByRootId == root.Id || !roots.TryGetValue(root.CoveredByRootId, out var parent) ||
                parent.Disposition != AnalysisRootDisposition.Selected || root.ObservedObjectIdentity is null ||
                root.CoveredRelativePath is not { } relative || Encoding.UTF8.GetByteCount(relative) > 256 * 1024 ||
                relative.Length > 0 &&
                relative.Split('/').Any(part => !AnalysisNames.IsObservedChild(part,
                    root.NameRules == AnalysisNameRules.Windows, root.NameRules == AnalysisNameRules.Windows ? part.Length * 2 : Encoding.UTF8.GetByteCount(part)));
            if (ambiguous) throw Invalid();
        }

        var objectIds = new HashSet<string>(StringComparer.Ordinal);
        var objects = new Dictionary<string, AnalysisObject>(StringComparer.Ordinal);
        foreach (var o in s.Objects)
        {
            cancellation.ThrowIfCancellationRequested();
            // Duplicate object ids fail through objectIds.Add. A modified precision of zero ticks
            // is rejected.
            if (o is null || !Text(o.Id, 512) || !objectIds.Add(o.Id) || !Optional(o.VerifiedIdentity, 4096) ||
                !Optional(o.VersionEvidence, 4096) || o.ModifiedPrecisionTicks == 0 || o.ObservedAliases.IsDefault) throw Invalid();
            Measurement(o.LogicalLength); Measurement(o.LinkCount); objects.Add(o.Id, o);
        }

        // sibling keys on root, parent, encoding and Base64 raw bytes, so two children with the
        // same raw name under one parent are rejected. roots_with_root_row allows one top-level
        // row per root.
        var nodes = new Dictionary<ulong, AnalysisNode>();
        var depth = new Dictionary<ulong, int>();
        var sibling = new HashSet<(string, ulong, string, string)>();
        var roots_with_root_row = new HashSet<string>(StringComparer.Ordinal);
        var aliasesByObject = new Dictionary<string, List<ulong>>(StringComparer.Ordinal);
        foreach (var n in s.Nodes)
        {
            cancellation.ThrowIfCancellationRequested();
            // Id 0 is reserved to mean "no parent". IncludedByPolicy must be true exactly when
            // MetadataState is not Excluded. Duplicate node ids fail at TryAdd.
            if (n is null || n.RawName.IsDefault || n.IssueCodes.IsDefault || n.Id == 0 || n.Id == n.ParentId ||
                !nodes.TryAdd(n.Id, n) ||
                !rootIds.Contains(n.RootId) || !Enum.IsDefined(n.Kind) || !Enum.IsDefined(n.MetadataState) ||
                n.IncludedByPolicy == (n.MetadataState == MeasurementState.Excluded) || n.Name is null || n.Name.Length == 0 || n.Name.Contains('\0') ||
                n.NameEncoding is not ("utf8" or "utf16le" or "unix-bytes") ||
                n.RawName.Length > 65536 || n.Name.Length > 65536 ||
                !Optional(n.ObservedIdentity, 4096)) throw Invalid();
            // An empty RawName is derived by encoding Name. Otherwise the stored bytes must decode
            // back to exactly Name, so the two fields cannot disagree.
            var raw = n.RawName.IsEmpty ? AnalysisRawNames.Encode(n.NameEncoding, n.Name!) : n.RawName.ToArray();
            if (AnalysisRawNames.Decode(n.NameEncoding, raw) != n.Name ||
                !sibling.Add((n.RootId, n.ParentId, n.NameEncoding, Convert.ToBase64String(raw)))) throw Invalid();
            // Times must fall inside the session window. Each created or changed timestamp must be
            // present exactly when its precision is present, and no precision may be zero.
            if (n.Times is { } times)
            {
                if (times.ObservedUtc < s.Identity.StartedUtc || times.ObservedUtc > s.Identity.ObservedUtc ||
                    times.ModifiedPrecisionTicks == 0 || times.CreatedUtc.HasValue != (times.CreatedPrecisionTicks is not null) ||
                    times.ChangedUtc.HasValue != (times.ChangedPrecisionTicks is not null) ||
                    times.CreatedPrecisionTicks == 0 || times.ChangedPrecisionTicks == 0) throw Invalid();
            }
            // The parent must already be in nodes, so every parent must appear before its children
            // in s.Nodes. It must be an included, measured directory in the same root. A top-level
            // row must be the only one for its root, and that root must be Selected with a
            // matching Kind.
            if (n.ParentId != 0)
            {
                if (!nodes.TryGetValue(n.ParentId, out var parent) || parent.Kind != AnalysisKind.Directory || !parent.IncludedByPolicy ||
                    parent.MetadataState != MeasurementState.Measured || parent.RootId != n.RootId ||
                    !AnalysisNames.IsObservedChild(n.Name, roots[n.RootId].NameRules == AnalysisNameRules.Windows, raw.Length)) throw Invalid();
            }
            else if (!roots_with_root_row.Add(n.RootId) || roots[n.RootId].Disposition != AnalysisRootDisposition.Selected || roots[n.RootId].Kind != n.Kind) throw Invalid();
            // Because the parent was processed earlier, its depth is present. Top-level rows have
            // depth 0, and a node 257 levels below one is rejected.
            var d = n.ParentId == 0 ? 0 : depth[n.ParentId] + 1;
            if (d > 256) throw Invalid(); depth.Add(n.Id, d);
            // File nodes must reference an existing object. Every other kind must reference none.
            if (n.Kind == AnalysisKind.File ? n.ObjectId is null || !objectIds.Contains(n.ObjectId) : n.ObjectId is not null) throw Invalid();
            if (n.ObjectId is { } oid)
            {
                // A node's observed identity, when present, must equal the object's verified
                // identity.
                if (n.ObservedIdentity is not null && objects[oid].VerifiedIdentity != n.ObservedIdentity) throw Invalid();
                // An unmeasured file node may carry no identity, its object may not be verified,
                // and the object's length state must equal the node's state.
                if (n.MetadataState != MeasurementState.Measured && (n.ObservedIdentity is not null || objects[oid].VerifiedIdentity is not null ||
                    objects[oid].LogicalLength.State != n.MetadataState)) throw Invalid();
                if (!aliasesByObject.TryGetValue(oid, out var list)) aliasesByObject[oid] = list = [];
                list.Add(n.Id);
            }
        }

        // Objects that declare aliases must list exactly the set of file nodes pointing at them. A
        // repeated alias shrinks the HashSet and fails the count test. Objects with no declared
        // aliases skip this check.
        foreach (var o in s.Objects)
        {
            if (o.ObservedAliases.Length > 0)
            {
                if (!aliasesByObject.TryGetValue(o.Id, out var declared) || declared.Count != o.ObservedAliases.Length) throw Invalid();
                var member = o.ObservedAliases.ToHashSet();
                if (member.Count != declared.Count || declared.Any(id => !member.Contains(id))) throw Invalid();
            }
        }

        var factIds = new HashSet<string>(StringComparer.Ordinal);
        var factsByTarget = new Dictionary<string, List<StorageFact>>(StringComparer.Ordinal);
        foreach (var f in s.Facts)
        {
            cancellation.ThrowIfCancellationRequested();
            // Exactly one of ObjectId and DirectoryId must be set.
            if (f is null || f.Includes.IsDefault || !factIds.Add(f.Id) || !Text(f.Id, 512) || !Text(f.ComponentId, 256) ||
                !Text(f.BasisId, 256) || !Text(f.Method, 256) || f.Includes.Length > 256 ||
                (f.ObjectId is null) == f.DirectoryId is null) throw Invalid();
            // An object target must exist. A directory target must be a known Directory node.
            if (f.ObjectId is { } fo ? !objectIds.Contains(fo) : !(f.DirectoryId is { } fd && nodes.TryGetValue(fd, out var dir) && dir.Kind == AnalysisKind.Directory))
                throw Invalid();
            Measurement(f.Measurement);
            // The key takes the form "d:<node id>" or "o:<object id>", the same format
            // ValidateQualifiedCoverage uses to look up object facts.
            var key = $"{(f.ObjectId is null ? $"d:{f.DirectoryId!.Value}" : $"o:{f.ObjectId}")}";
            if (!factsByTarget.TryGetValue(key, out var list)) factsByTarget[key] = list = [];
            // The count is tested before adding, so the 257th fact for one target is rejected.
            // Include entries must be non-empty and distinct.
            if (list.Count >= 256 || f.Includes.Any(i => !Text(i, 256)) || f.Includes.Distinct(StringComparer.Ordinal).Count() != f.Includes.Length) throw Invalid(); list.Add(f);
        }
        // The result of SelectComponents is discarded here; only whatever it does or throws for
        // each group matters.
        foreach (var list in factsByTarget.Values) AnalysisAggregate.SelectComponents(list.ToArray());

        // issueReferences holds (node id, code) pairs, so node IssueCodes can be matched to real
        // issues later.
        var issueReferences = new HashSet<(ulong, string)>();
        foreach (var i in s.Issues)
        {
            if (i is null || !Text(i.Code, 256) || (i.NodeId is { } issueNode && !nodes.ContainsKey(issueNode)) ||
                (i.RootId is { } issueRoot && !rootIds.Contains(issueRoot)) || !Enum.IsDefined(i.State)) throw Invalid();
            if (i.NodeId is { } issueNodeId) issueReferences.Add((issueNodeId, i.Code));
        }
        // A declared total may exceed the listed issues of that state, because the list holds at
        // most 10,000 entries, but it may not be smaller.
        foreach (var pair in s.IssueTotals)
            if (!Enum.IsDefined(pair.Key) || pair.Value < (ulong)s.Issues.Count(i => i.State == pair.Key)) throw Invalid();
        // Once any totals are declared, every listed issue's state needs an entry.
        if (s.IssueTotals.Count > 0 && s.Issues.Any(i => !s.IssueTotals.ContainsKey(i.State))) throw Invalid();
        var sampledBoundaries = AnalysisCoverage.SampledBoundaries(s);
        foreach (var pair in s.BoundaryTotals)
            if (!Enum.IsDefined(pair.Key) || pair.Value < sampledBoundaries.GetValueOrDefault(pair.Key)) throw Invalid();
        if (s.BoundaryTotals.Count > 0 && sampledBoundaries.Keys.Any(k => !s.BoundaryTotals.ContainsKey(k))) throw Invalid();
        // The sum uses checked arithmetic, so overflow raises OverflowException rather than
        // InvalidDataException. For example, with boundaries {3}, no issue totals and 2 listed
        // issues, 3 > 2 and the snapshot is rejected.
        var boundaryMinimum = (s.BoundaryTotals.Count > 0 ? s.BoundaryTotals : sampledBoundaries)
            .Values.Aggregate(0UL, (sum, value) => checked(sum + value));
        var issueMinimum = s.IssueTotals.Count > 0 ? s.IssueTotals.Values.Aggregate(0UL, (sum, value) => checked(sum + value)) : (ulong)s.Issues.Length;
        if (boundaryMinimum > issueMinimum) throw Invalid();
        // Every issue code on a node must match an issue that points at that node with the same
        // code.
        foreach (var node in s.Nodes)
            if (node.IssueCodes.Any(code => !issueReferences.Contains((node.Id, code)))) throw Invalid();
        if (s.CoverageDetails is { } details)
        {
            // The third test cannot underflow, because || stops once Completed exceeds Requested.
            // For example, with Requested 10 and Completed 7, Failed may be at most 3.
            if (details.EnumerationRequested > (ulong)s.Nodes.Count(n => n.Kind == AnalysisKind.Directory) ||
                details.EnumerationCompleted > details.EnumerationRequested ||
                details.EnumerationFailed > details.EnumerationRequested - details.EnumerationCompleted)
                throw Invalid();
            // The coverage is recomputed from the snapshot. When a qualification exists,
            // DenominatorFinal and the stale lists are taken from it only after
            // ValidateQualifiedCoverage has checked them.
            var reconciled = AnalysisCoverage.Create(s, details.EnumerationRequested, details.EnumerationCompleted, details.EnumerationFailed);
            if (details.Qualification is { } q)
            {
                ValidateQualifiedCoverage(s, details, q, nodes, objects, aliasesByObject, factsByTarget, cancellation);
                reconciled = reconciled with
                {
                    DenominatorFinal = q.EnumerationKnown && s.Phase == AnalysisPhase.Finished &&
                        s.Coverage == NamespaceCoverage.CompleteUnderPolicy,
                    StaleScopeNodes = details.StaleScopeNodes,
                    StaleRootIds = details.StaleRootIds
                };
            }
            // The stored details must match the recomputation field by field. Dictionaries are
            // compared after sorting by key.
            if (details.BoundaryTotals is null || !details.BoundaryTotals.OrderBy(p => p.Key).SequenceEqual(reconciled.BoundaryTotals.OrderBy(p => p.Key)) ||
                details.DenominatorFinal != reconciled.DenominatorFinal || details.Boundaries != reconciled.Boundaries ||
                details.ExcludedIssues != reconciled.ExcludedIssues || details.FailedIssues != reconciled.FailedIssues ||
                details.PendingIssues != reconciled.PendingIssues ||
                details.IdentityVerifiedPaths != reconciled.IdentityVerifiedPaths || details.IdentityUnverifiedPaths != reconciled.IdentityUnverifiedPaths ||
                !details.MeasurementStates.OrderBy(p => p.Key).SequenceEqual(reconciled.MeasurementStates.OrderBy(p => p.Key)) ||
                !details.StaleScopeNodes.SequenceEqual(reconciled.StaleScopeNodes) ||
                !details.StaleRootIds.SequenceEqual(reconciled.StaleRootIds)) throw Invalid();
        }
    }

    /// <summary>
    /// Checks enumeration counts against eligible directories, then confirms that the declared
    /// stale nodes and roots match what Changed measurements and stale issues imply.
    /// </summary>
    private static void ValidateQualifiedCoverage(AnalysisSnapshot s, AnalysisCoverageRecord coverage, AnalysisCoverageQualification q,
        Dictionary<ulong, AnalysisNode> nodes, Dictionary<string, AnalysisObject> objects,
        Dictionary<string, List<ulong>> aliases, Dictionary<string, List<StorageFact>> facts,
        CancellationToken cancellation)
    {
        // A directory is eligible when it is included, measured and Cloud is not true; a null
        // Cloud still counts.
        var eligible = (ulong)s.Nodes.Count(n => n.Kind == AnalysisKind.Directory && n.IncludedByPolicy &&
            n.MetadataState == MeasurementState.Measured && n.Cloud != true);
        // When the scan finished with complete coverage, every eligible directory must be
        // requested and completed with none failed. Stale lists must be strictly ascending and
        // listed root ids must exist.
        if (q.EligibleDirectories != eligible || coverage.EnumerationRequested > eligible ||
            (!q.EnumerationKnown && (coverage.EnumerationRequested != 0 || coverage.EnumerationCompleted != 0 ||
             coverage.EnumerationFailed != 0)) ||
            (q.EnumerationKnown && s.Phase == AnalysisPhase.Finished &&
             s.Coverage == NamespaceCoverage.CompleteUnderPolicy && (coverage.EnumerationRequested != eligible ||
             coverage.EnumerationCompleted != eligible || coverage.EnumerationFailed != 0)) ||
            (q.StaleScopesComplete && q.HasUnlocatedStaleScopes) || coverage.StaleScopeNodes.Length > 10_000 ||
            !coverage.StaleScopeNodes.SequenceEqual(coverage.StaleScopeNodes.Distinct().Order()) ||
            !coverage.StaleRootIds.SequenceEqual(coverage.StaleRootIds.Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)) ||
            coverage.StaleRootIds.Any(id => !s.Roots.Any(r => r.Id == id)))
            throw Invalid();
        // remaining starts as every declared stale node. Each one must be reached by some stale
        // source below, or the final check fails.
        var declared = coverage.StaleScopeNodes.ToHashSet();
        var remaining = declared.ToHashSet();
        bool knownStale = false, unlocated = false;

        // Walk every stale marker or changed base once instead of resolving the
        // parent relation for every descendant.
        foreach (var item in s.Nodes)
        {
            cancellation.ThrowIfCancellationRequested();
            if (item.MetadataState == MeasurementState.Changed)
                MarkStale(item.Id);
        }
        foreach (var item in objects.Values)
        {
            cancellation.ThrowIfCancellationRequested();
            // A changed object marks all of its alias nodes. An object with no alias nodes can't
            // be located, so it sets unlocated instead.
            if ((item.LogicalLength.State == MeasurementState.Changed || item.LinkCount.State == MeasurementState.Changed ||
                facts.TryGetValue($"o:{item.Id}", out var objectFacts) && objectFacts.Any(f => f.Measurement.State == MeasurementState.Changed)))
            {
                knownStale = true;
                if (aliases.TryGetValue(item.Id, out var ids)) foreach (var id in ids) MarkStale(id);
                else unlocated = true;
            }
        }
        foreach (var fact in s.Facts)
        {
            cancellation.ThrowIfCancellationRequested();
            if (fact.DirectoryId is { } directory && fact.Measurement.State == MeasurementState.Changed)
                MarkStale(directory);
        }
        foreach (var issue in s.Issues)
        {
            if (!AnalysisCoverage.IsStaleIssue(issue.Code, issue.State)) continue;
            knownStale = true;
            if (issue.NodeId is { } node) MarkStale(node);
            if (issue.RootId is { } root) MarkRoot(root);
            // An issue with neither a node nor a root counts as unlocated stale evidence.
            unlocated |= issue.NodeId is null && issue.RootId is null;
        }
        // Stale evidence forbids Current freshness, and unlocated evidence requires
        // HasUnlocatedStaleScopes. Non-current freshness without evidence needs some declared
        // stale scope, root or unlocated flag.
        if (remaining.Count != 0 || knownStale && s.Freshness == AnalysisFreshness.Current ||
            unlocated && !q.HasUnlocatedStaleScopes || s.Freshness != AnalysisFreshness.Current &&
            !knownStale && (coverage.StaleScopeNodes.IsEmpty && coverage.StaleRootIds.IsEmpty && !q.HasUnlocatedStaleScopes))
            throw Invalid();
        // The node's root must be in StaleRootIds. When scopes are declared complete, every marked
        // node must also be declared.
        void MarkStale(ulong id)
        {
            if (!nodes.TryGetValue(id, out var n)) throw Invalid();
            knownStale = true;
            MarkRoot(n.RootId);
            remaining.Remove(id);
            if (q.StaleScopesComplete && !declared.Contains(id)) throw Invalid();
        }
        void MarkRoot(string id)
        {
            if (!coverage.StaleRootIds.Contains(id)) throw Invalid();
        }
    }

    /// <summary>
    /// Limits are in UTF-8 bytes rather than characters, so "é" is one character but counts 2.
    /// </summary>
    private static bool Text(string? value, int bytes) => value is not null && value.Length > 0 && !value.Contains('\0') &&
        Encoding.UTF8.GetByteCount(value) <= bytes;
    private static bool Optional(string? value, int bytes) => value is null || Text(value, bytes);
    private static void Policy(ScanPolicy p)
    {
        // Every version number must be 1, and basis ids must be distinct non-empty strings.
        if (p.SchemaVersion != 1 || p.ClassificationVersion != 1 || p.AllocationVersion != 1 || p.AttributionVersion != 1 ||
            p.AnalysisMode is not ("disk" or "logical") || p.ComponentPreset is not ("standard" or "detailed") ||
            p.MountPolicy is not ("stay-on-source" or "explicit-mounts") || p.PackagePolicy is not ("opaque" or "explicit" or "contents-included") ||
            p.CloudPolicy is not ("metadata-only" or "explicit-content") || p.Limits is null || p.BasisIds.IsDefault ||
            p.Exclusions.IsDefault || p.BasisIds.Length > 256 || p.Exclusions.Length > 4096 ||
            p.Limits.Count > 64 || p.BasisIds.Any(id => !Text(id, 256)) || p.BasisIds.Distinct(StringComparer.Ordinal).Count() != p.BasisIds.Length ||
            p.Exclusions.Any(rule => !Text(rule, 8192)) ||
            p.Limits.Keys.Any(key => !Text(key, 256)))
            throw Invalid();
    }

    public static UInt128 Unsigned(string text)
    {
        // 39 digits is the length of UInt128.MaxValue, and TryParse rejects larger values of that
        // length. A leading zero is refused except for "0" itself, so "007" fails.
        if (text.Length is < 1 or > 39 || text.Length > 1 && text[0] == '0' || text.Any(c => !char.IsAsciiDigit(c)) ||
            !UInt128.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value)) throw Invalid();
        return value;
    }

    public static ulong Id(string text)
    {
        // Values above ulong.MaxValue fail with the same exception instead of being truncated.
        var value = Unsigned(text); if (value > ulong.MaxValue) throw Invalid(); return (ulong)value;
    }

    private static void Measurement(AnalysisMeasurement m)
    {
        // == and != share precedence, so this compares (State == Known) with HasValue: a value
        // must be present exactly when the state is Known.
        if (!Enum.IsDefined(m.State) || m.State == MeasurementState.Known != m.Value.HasValue)
            throw Invalid();
    }

    /// <summary>
    /// Every failure uses one message, so callers cannot tell which rule was broken.
    /// </summary>
    private static InvalidDataException Invalid() => new("Invalid analysis record or relationship.");
}
