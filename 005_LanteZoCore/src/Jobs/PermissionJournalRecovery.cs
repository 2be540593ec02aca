/*
 * Recovers permission-change journals left on disk, reports the jobs that did not end cleanly, and
 * compares one source's live security state with what its journal kept. ScanUnix opens the private
 * journal directory and passes it to Scan. Scan walks journal files in descending name order,
 * within count and byte budgets, parses each one with Read, and removes some finished journals.
 * Read checks the record sequence: a begin header, paired intent and outcome records, per-object
 * final verdicts and an optional end record. It returns null only for a complete, clean journal.
 * InspectCurrentUnix takes a job built this way, inspects the current path on Linux, or through
 * InspectCurrentDarwin on macOS, and matches the bound identity and revision digest against the
 * calls kept for that source.
 */
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Permissions;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Jobs;

/// <summary>Scans native-only permission work without deleting private recovery evidence.</summary>
public static class PermissionJournalRecovery
{
    /// <summary>
    /// If the permissions subfolder is missing, this returns an empty list without opening
    /// anything. Otherwise it opens the private handle from the journal root, not the subfolder,
    /// and scans with Scan's default limits, which also prune finished journals.
    /// </summary>
    public static IReadOnlyList<InterruptedJob> ScanUnix(string journalDirectory,
        CancellationToken cancellation = default)
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("Unix permission history requires a Unix host.");
        string directory = Path.Combine(journalDirectory, "permissions");
        if (!Directory.Exists(directory)) return Array.Empty<InterruptedJob>();
        // Scan builds its whole list before returning, so disposing the directory handle here does
        // not affect the returned jobs.
        using var root = UnixAnalysisPrivateDirectory.OpenPermissionJournalDirectory(journalDirectory);
        return Scan(root, directory, cancellation);
    }

    /// <summary>Compares the complete current state with the exact retained call, not the whole job.</summary>
    public static PermissionCurrentObservation InspectCurrentUnix(
        InterruptedJob job, int sourceIndex, CancellationToken cancellation = default)
    {
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            throw new PlatformNotSupportedException("Bound current-state inspection requires Linux or macOS.");
        // Preconditions are a permission job whose review is not for a server path, and a
        // sourceIndex inside Sources. Any failure raises ArgumentException against the job
        // parameter, even when only the index is out of range.
        if (!job.IsPermissions || job.PermissionReview is not { ServerPath: false } review
            || sourceIndex < 0 || sourceIndex >= job.Sources.Count)
            throw new ArgumentException("Select a retained local permissions source.", nameof(job));
        // The platform check above leaves only Linux or macOS, so Linux falls through to the code
        // below.
        if (OperatingSystem.IsMacOS()) return InspectCurrentDarwin(job, sourceIndex, review, cancellation);
        string path = job.Sources[sourceIndex];
        // The subject uses the path for both of its path arguments, a local authority, an Unknown
        // object kind and the NoFollow link policy.
        var subject = new PermissionSubject(Location.FileSystem(path), path, path,
            new PermissionAuthority(PermissionAuthorityKind.Local, "local"), PermissionObjectKind.Unknown,
            PermissionLinkPolicy.NoFollow, null);
        // Only the Ordinary sections are requested here, while the Darwin path names its sections
        // explicitly.
        using var inspection = new LinuxPermissionService(false, false, false, false, false, false, false,
            false).Inspect(subject, PermissionSections.Ordinary, cancellation);
        var current = inspection.Snapshot;
        var access = current.Access;
        // A missing ACL, or one that is not a PosixAcl, becomes an empty entry array, so the
        // observation never carries null entry lists.
        var posixAccess = access.Value?.Acl as PosixAcl;
        var accessEntries = posixAccess?.Entries ?? ImmutableArray<PosixAclEntry>.Empty;
        var defaults = current.Defaults.Value?.Acl as PosixAcl;
        var defaultEntries = defaults?.Entries ?? ImmutableArray<PosixAclEntry>.Empty;
        PermissionBinding? binding = current.Binding;
        // With no binding, no call comparison is possible, so identity and sameness are null. The
        // reason falls back from BindingProblem to the mode's reason and then to a fixed message.
        if (binding is null)
            return new(path, current.Mode.Value, null, null,
                current.BindingProblem ?? current.Mode.Reason ?? "The current path could not be bound.")
            {
                AccessStatus = access.Status,
                AccessEntries = accessEntries,
                DefaultStatus = current.Defaults.Status,
                DefaultEntries = defaultEntries
            };
        // Only calls aimed at this source are used, ordered by Step so that LastOrDefault below
        // picks the latest call.
        var calls = review.Calls.Where(call => call.Target == sourceIndex).OrderBy(call => call.Step).ToArray();
        var identities = calls.Select(call => call.IdentityDigest).Distinct(StringComparer.Ordinal).ToArray();
        // Sameness is decided only when exactly one distinct identity digest was kept; zero or
        // several give null. For example, two calls that both carry digest X are compared once
        // against the digest of the current binding.
        bool? same = identities.Length == 1
            ? identities[0] == PermissionJournalNames.IdentityDigest(binding.Identity) : null;
        string? relation = null;
        // The revision relation is computed only for a confirmed same identity with at least one
        // call whose section is exactly Mode or exactly Access. Owner-only or Group-only calls
        // never count.
        if (same == true && calls.LastOrDefault(call =>
            call.Section is PermissionSections.Mode or PermissionSections.Access) is { } lastTouch)
        {
            // Owner, Group and Mode are always digested. Access is added when POSIX ACLs are not
            // disabled, and Defaults is added too for directories. A regular file with ACLs
            // enabled therefore gets Owner|Group|Mode|Access.
            PermissionSections fullSections = PermissionSections.Owner | PermissionSections.Group
                | PermissionSections.Mode;
            if (!binding.PosixAclDisabled) fullSections |= PermissionSections.Access;
            if (!binding.PosixAclDisabled && binding.Identity.Kind == PermissionObjectKind.Directory)
                fullSections |= PermissionSections.Defaults;
            string? currentDigest = PermissionRevision.Read(current, fullSections)?.Digest;
            // Expected is tested before Observed and Observed before Before, so when two retained
            // digests are equal, the earlier label wins. A call whose expected equals its before
            // reports a match with expected.
            relation = currentDigest is null ? "Current security revision is unavailable"
                : currentDigest == lastTouch.Expected ? "Matches the last retained expected security revision"
                : currentDigest == lastTouch.Observed ? "Matches the last retained observed security revision"
                : currentDigest == lastTouch.Before ? "Matches the last retained before security revision"
                : "Differs from the last retained before and expected security revisions";
        }
        // Several distinct retained identities leave sameness null and add this disagreement
        // message.
        return new(path, current.Mode.Value, binding.Identity, same,
            identities.Length > 1 ? "The retained calls disagree on the original identity." : null)
        {
            AccessStatus = access.Status,
            AccessEntries = accessEntries,
            DefaultStatus = current.Defaults.Status,
            DefaultEntries = defaultEntries,
            SecurityRevisionRelation = relation
        };
    }

    /// <summary>
    /// Follows the Linux flow but requests Owner, Group, Mode, Access and Flags, reads DarwinAcl
    /// entries, reports the owner id, and has no default ACL part.
    /// </summary>
    static PermissionCurrentObservation InspectCurrentDarwin(InterruptedJob job, int sourceIndex,
        InterruptedPermissionReview review, CancellationToken cancellation)
    {
        string path = job.Sources[sourceIndex];
        var subject = new PermissionSubject(Location.FileSystem(path), path, path,
            new PermissionAuthority(PermissionAuthorityKind.Local, "local"), PermissionObjectKind.Unknown,
            PermissionLinkPolicy.NoFollow, null);
        using var inspection = new DarwinPermissionService(false, false, false, false, false, false, false,
            false).Inspect(subject, PermissionSections.Owner | PermissionSections.Group
                | PermissionSections.Mode | PermissionSections.Access | PermissionSections.Flags, cancellation);
        var current = inspection.Snapshot;
        var access = current.Access;
        var darwinAccess = access.Value?.Acl as DarwinAcl;
        var accessEntries = darwinAccess?.Entries ?? ImmutableArray<DarwinAce>.Empty;
        PermissionBinding? binding = current.Binding;
        if (binding is null)
            return new(path, current.Mode.Value, null, null,
                current.BindingProblem ?? current.Mode.Reason ?? "The current path could not be bound.")
            { AccessStatus = access.Status, DarwinAccessEntries = accessEntries,
              OwnerId = current.Owner.Value?.Id };
        var calls = review.Calls.Where(call => call.Target == sourceIndex).OrderBy(call => call.Step).ToArray();
        var identities = calls.Select(call => call.IdentityDigest).Distinct(StringComparer.Ordinal).ToArray();
        bool? same = identities.Length == 1
            ? identities[0] == PermissionJournalNames.IdentityDigest(binding.Identity) : null;
        string? relation = null;
        if (same == true && calls.LastOrDefault(call =>
            call.Section is PermissionSections.Mode or PermissionSections.Access) is { } lastTouch)
        {
            // Unlike Linux, the digested set is fixed and does not depend on object kind or ACL
            // state.
            const PermissionSections fullSections = PermissionSections.Owner | PermissionSections.Group
                | PermissionSections.Mode | PermissionSections.Access | PermissionSections.Flags;
            string? currentDigest = PermissionRevision.Read(current, fullSections)?.Digest;
            relation = currentDigest is null ? "Current security revision is unavailable"
                : currentDigest == lastTouch.Expected ? "Matches the last retained expected security revision"
                : currentDigest == lastTouch.Observed ? "Matches the last retained observed security revision"
                : currentDigest == lastTouch.Before ? "Matches the last retained before security revision"
                : "Differs from the last retained before and expected security revisions";
        }
        return new(path, current.Mode.Value, binding.Identity, same,
            identities.Length > 1 ? "The retained calls disagree on the original identity." : null)
        { AccessStatus = access.Status, DarwinAccessEntries = accessEntries,
          OwnerId = current.Owner.Value?.Id, SecurityRevisionRelation = relation };
    }

    /// <summary>
    /// keepFinished caps how many finished journals survive, counted in scan order. maximumAge
    /// defaults to 30 days. pruneFinished false turns removal off entirely.
    /// </summary>
    internal static IReadOnlyList<InterruptedJob> Scan(AnalysisPrivateDirectory directory, string path,
        CancellationToken cancellation, int keepFinished = 200, TimeSpan? maximumAge = null,
        bool pruneFinished = true)
    {
        var jobs = new List<InterruptedJob>();
        // Journals whose name-encoded start time is before this UTC cutoff are eligible for
        // removal once finished.
        DateTime cutoff = DateTime.UtcNow - (maximumAge ?? TimeSpan.FromDays(30));
        // A 64 MiB budget is charged with the length of every stream read, including the second
        // read done for maintenance.
        long remainingBytes = 64L * 1024 * 1024;
        int finishedKept = 0, inspected = 0;
        foreach (string file in directory.Entries(cancellation).Where(name =>
            PermissionJournalNames.TryParse(name, out _, out _)).OrderDescending(StringComparer.Ordinal))
        {
            cancellation.ThrowIfCancellationRequested();
            // The scan stops after 200 kept jobs whatever keepFinished says, after 512 candidate
            // names, or once the byte budget is used up.
            if (jobs.Count == 200 || ++inspected > 512 || remainingBytes <= 0) break;
            try
            {
                string filePath = Path.Combine(path, file);
                InterruptedJob? job;
                using (var owned = directory.OpenPermissionJournal(file))
                {
                    // A journal larger than the remaining budget ends the whole scan; it does not
                    // just skip that file.
                    if (owned.Stream.Length > remainingBytes) break;
                    remainingBytes -= owned.Stream.Length;
                    job = Read(owned.Stream, filePath);
                    // Both verifications run after Read and before the job is kept. If either
                    // throws an IOException or UnauthorizedAccessException, the catch below drops
                    // this file and the scan moves on.
                    owned.Verify();
                    directory.Verify();
                }
                // A null job means a cleanly finished journal. Because the condition
                // short-circuits, finishedKept only counts while pruning is on. With keepFinished
                // at 200, the 201st finished journal met is removed, as is any older than the
                // cutoff.
                if (job is not null) jobs.Add(job);
                else if (pruneFinished && (++finishedKept > keepFinished
                    || (PermissionJournalNames.TryParse(file, out var started, out _) && started < cutoff)))
                {
                    using var owned = directory.OpenPermissionJournalMaintenance(file);
                    if (owned.Stream.Length > remainingBytes) break;
                    remainingBytes -= owned.Stream.Length;
                    // The file is reopened through the maintenance handle and removed only if that
                    // fresh read still reports it as finished.
                    if (Read(owned.Stream, filePath) is null) owned.RemoveOwned();
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return jobs;
    }

    /// <summary>
    /// Returns null only for a journal with a parseable name that ended cleanly. Every other
    /// journal, damaged or unfinished, becomes an InterruptedJob.
    /// </summary>
    internal static InterruptedJob? Read(Stream stream, string path)
    {
        if (!PermissionJournalNames.TryParse(Path.GetFileName(path), out var started, out var id)) return null;
        var sources = new List<string>();
        var calls = new List<InterruptedPermissionCall>();
        var outcomes = new Dictionary<int, PermissionVerdict>();
        // The id is formatted as 32 hex digits with no hyphens, and the begin record and every
        // later record must carry exactly this text.
        string identity = id.ToString("N"); int count = 0; PermissionScope? scope = null;
        PermissionTreeSummary? treeSummary = null;
        string? template = null;
        bool damaged = false, collecting = false, terminal = false, seenServerPath = false;
        try
        {
            // The callback marks the journal damaged for any record the reader reports as bad.
            foreach (var record in JobJournal.ReadPermissionRecords(stream, () => damaged = true))
            {
                // Any record after an end record makes the journal damaged.
                if (terminal) { damaged = true; break; }
                if (!collecting)
                {
                    // The begin record needs kind Permissions, the matching id, version 1, a
                    // sourceCount of 1 to 128 and a sources array of at most 64 entries. The array
                    // may hold fewer entries than sourceCount.
                    if (record.Type != "begin" || record.Get("kind") != "Permissions"
                        || record.Get("id") != identity || Number(record.Node, "version") != 1
                        || Number(record.Node, "sourceCount") is not { } sourceCount
                        || sourceCount is < 1 or > 128
                        || record.Node["sources"] is not JsonArray array || array.Count > 64)
                    { damaged = true; break; }
                    count = Number(record.Node, "sourceCount")!.Value;
                    // A missing scope means Objects. An unrecognised scope reads as null and fails
                    // the check that follows.
                    scope = record.Node.TryGetPropertyValue("scope", out var scopeNode)
                        ? ReadScope(scopeNode) : PermissionScope.Objects;
                    // NativePropagation is accepted only with exactly one source.
                    if (scope is not (PermissionScope.Objects or PermissionScope.DefaultsForNewChildren
                        or PermissionScope.NativePropagation or PermissionScope.ReviewedTree
                        or PermissionScope.ResetTree) || scope == PermissionScope.NativePropagation && count != 1)
                    { damaged = true; break; }
                    if (record.Node.TryGetPropertyValue("serverPath", out var serverPathNode))
                    {
                        seenServerPath = true;
                        // If serverPath is present, it must be the literal true, with Objects
                        // scope and an empty sources array. A value of false is treated as damage.
                        if (serverPathNode is not JsonValue serverPathValue
                            || !serverPathValue.TryGetValue(out bool isServerPath)
                            || !isServerPath || scope != PermissionScope.Objects || array.Count != 0)
                        { damaged = true; break; }
                    }
                    // Both tree scopes must carry a valid tree summary, checked against the source
                    // count.
                    if (scope is PermissionScope.ReviewedTree or PermissionScope.ResetTree
                        && (treeSummary = ReadTree(record.Node["tree"], count)) is null)
                    { damaged = true; break; }
                    // ResetTree always needs a template. A template or template revision is
                    // allowed only for tree scopes with exactly one root, a non-empty template of
                    // at most 32767 characters without NUL, and a revision that is a digest.
                    if (scope is PermissionScope.ResetTree || record.Node.ContainsKey("template")
                        || record.Node.ContainsKey("templateRevision"))
                    {
                        template = record.Get("template");
                        if (scope is not (PermissionScope.ReviewedTree or PermissionScope.ResetTree)
                            || treeSummary is not { Roots: 1 }
                            || template is not { Length: > 0 and <= 32767 } || template.Contains('\0')
                            || !Digest(record.Get("templateRevision")))
                        { damaged = true; break; }
                    }
                    collecting = true;
                    // Each source must be a string of 1 to 32767 characters without NUL, and no
                    // more than sourceCount sources are accepted.
                    foreach (var node in array)
                        if (node is not JsonValue value || !value.TryGetValue(out string? source)
                            || source is { Length: > 32767 } or { Length: 0 } || source.Contains('\0')
                            || sources.Count == count)
                        { damaged = true; break; }
                        else sources.Add(source);
                    continue;
                }
                if (record.Type == "end") { terminal = true; continue; }
                // Every record after the header must repeat the job id and carry v equal to 1.
                if (record.Get("id") != identity || Number(record.Node, "v") != 1)
                { damaged = true; break; }
                switch (record.Type)
                {
                    case "permission-intent":
                        // An intent needs a step one past the previous call, a previous call that
                        // already has an outcome, a target that is in range and has no final
                        // verdict yet, a single-bit section up to 512, and three digests. At most
                        // sourceCount times 16 calls are allowed. Section 12 fails, since 12 & 11
                        // is 8.
                        if (calls.Count >= count * 16 || record.Step != calls.Count + 1
                            || calls.Count > 0 && calls[^1].Outcome is null
                            || Number(record.Node, "target") is not { } target || target < 0 || target >= count
                            || outcomes.ContainsKey(target)
                            || Number(record.Node, "section") is not { } section || section <= 0
                            || (section & (section - 1)) != 0 || section > 512
                            || scope == PermissionScope.NativePropagation && (calls.Count == 0 && section != 8 || calls.Count != 0)
                            || seenServerPath && section is not (2 or 4) || !Digest(record.Get("before")) || !Digest(record.Get("expected"))
                            || !Digest(record.Get("identity"))) { damaged = true; break; }
                        // The call starts with no outcome, observed digest or native error; a
                        // matching outcome record fills these in.
                        calls.Add(new InterruptedPermissionCall(record.Step, target, record.Get("identity")!, (PermissionSections)section,
                            null, record.Get("before")!, record.Get("expected")!, null, null));
                        break;
                    case "permission-outcome":
                        string? observed = record.Get("observed");
                        // An outcome must have the same step as the still-open last call; the
                        // observed digest is optional but must be well formed when present.
                        if (calls.Count == 0 || record.Step != calls.Count || calls[^1].Outcome is not null
                            || ReadVerdict(record.Get("verdict")) is not { } accepted
                            || observed is not null && !Digest(observed))
                        { damaged = true; break; }
                        // Call records are immutable, so the last entry is replaced with a copy
                        // that carries the outcome, the observed digest and any native error
                        // number.
                        calls[^1] = calls[^1] with { Outcome = accepted, Observed = observed,
                            NativeError = Number(record.Node, "error") };
                        break;
                    case "permission-object":
                        // A final object verdict needs an in-range target and no open call. Only
                        // one verdict is allowed per target, which TryAdd enforces. Its expected
                        // digest is checked but not stored.
                        if (Number(record.Node, "target") is not { } finalTarget || finalTarget < 0
                            || finalTarget >= count || calls.Count > 0 && calls[^1].Outcome is null
                            || ReadVerdict(record.Get("verdict")) is not { } finalVerdict
                            || !Digest(record.Get("expected")) || !outcomes.TryAdd(finalTarget, finalVerdict))
                        { damaged = true; break; }
                        break;
                    default: damaged = true; break;
                }
                // A break inside the switch leaves only the switch, so this check is what stops
                // reading after damage.
                if (damaged) break;
            }
        }
        catch (IOException) { damaged = true; }
        // A journal with no accepted begin record is always damaged.
        damaged |= !collecting;
        // A journal counts as finished only when it has an end record, no damage, an outcome on
        // every call with none Uncertain, and no object verdict that is Partial or Uncertain.
        if (terminal && !damaged && !calls.Any(call => call.Outcome is null or PermissionVerdict.Uncertain)
            && !outcomes.Values.Any(verdict => verdict is PermissionVerdict.Partial or PermissionVerdict.Uncertain))
            return null;
        // Completed work is the number of final object verdicts, out of the declared source count.
        return new(path, "Permissions", "Permissions and ownership", started, sources.AsReadOnly(),
            null, Array.Empty<PendingIntent>(), Array.Empty<string>(), outcomes.Count, count)
        {
            PermissionReview = new(calls.AsReadOnly(), new ReadOnlyDictionary<int, PermissionVerdict>(outcomes),
                damaged)
            { Scope = scope, Tree = treeSummary, TreeTemplate = template, ServerPath = seenServerPath }
        };
    }

    static PermissionTreeSummary? ReadTree(JsonNode? value, int count)
    {
        // Roots must lie between 1 and the source count. The other counters must lie between 0 and
        // 100000, and a missing protected count is taken as 0.
        if (value is not JsonObject node || Number(node, "roots") is not { } roots || roots is < 1 || roots > count
            || Number(node, "inaccessible") is not { } inaccessible || inaccessible is < 0 or > 100000
            || Number(node, "excluded") is not { } excluded || excluded is < 0 or > 100000
            || Number(node, "aliases") is not { } aliases || aliases is < 0 or > 100000
            || (node.ContainsKey("protected") ? Number(node, "protected") : 0) is not { } protectedCount
            || protectedCount is < 0 or > 100000)
            return null;
        return new(roots, inaccessible, excluded, aliases, protectedCount);
    }

    /// <summary>
    /// Yields the value only for a JSON value convertible to int. A missing key, a string or an
    /// object gives null.
    /// </summary>
    static int? Number(JsonObject node, string key) =>
        node[key] is JsonValue value && value.TryGetValue(out int number) ? number : null;

    /// <summary>
    /// Scope names are matched exactly and case-sensitively; any other text or a non-string gives
    /// null.
    /// </summary>
    static PermissionScope? ReadScope(JsonNode? node) => node is JsonValue value
        && value.TryGetValue(out string? text) ? text switch
        {
            "Objects" => PermissionScope.Objects,
            "DefaultsForNewChildren" => PermissionScope.DefaultsForNewChildren,
            "NativePropagation" => PermissionScope.NativePropagation,
            "ReviewedTree" => PermissionScope.ReviewedTree,
            "ResetTree" => PermissionScope.ResetTree,
            _ => null
        } : null;

    /// <summary>
    /// A digest is exactly 64 uppercase hex characters, so lowercase hex is rejected.
    /// </summary>
    static bool Digest(string? value) => value is { Length: 64 }
        && value.All(character => char.IsAsciiHexDigitUpper(character));

    /// <summary>
    /// The round-trip comparison accepts only text equal to the parsed verdict's name, so numeric
    /// text such as "1" is rejected.
    /// </summary>
    static PermissionVerdict? ReadVerdict(string? value) =>
        Enum.TryParse(value, out PermissionVerdict verdict) && value == verdict.ToString() ? verdict : null;
}
