/*
 * Records and checks a journaled, step-by-step removal of the private artifacts (the verified
 * stage, each sidecar and the content snapshot) left behind by a committed content update, and
 * runs a recovery session that deletes cataloged artifacts one at a time.
 * ArchiveContentCleanupArtifact pins each artifact's path, kind, version and two digests.
 * ArchiveContentCleanupFacts is an immutable, sequence-numbered state: Reserve creates it, Advance
 * derives the next one, ValidateAfter checks it against the preparation, the content update and
 * its predecessor, and ToJson/Parse round-trip it strictly. ArchiveContentCleanupRecovery owns a
 * lease, resumes from recovery facts in its journal, writes each step to the journal around the
 * matching file action, and finishes the job only once the facts are resolved.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using LanteZo.Core.Jobs;

namespace LanteZo.Core.Archives;

/// <summary>Explicit capture for private artifacts from a committed update.</summary>
public sealed record ArchiveContentCleanupArtifact
{
    public string Path { get; }
    internal ArchiveArtifactKind Kind { get; }
    public ArchiveObjectVersion Version { get; }
    public string MetadataSha256 { get; }
    public string OriginSha256 { get; }

    /// <summary>
    /// Capture and Parse both build artifacts through this constructor, so a bad path, an undefined
    /// kind, a null version or a digest rejected by ValidateDigest throws before any property is
    /// set.
    /// </summary>
    internal ArchiveContentCleanupArtifact(
        string path,
        ArchiveArtifactKind kind,
        ArchiveObjectVersion version,
        string metadata,
        string origin)
    {
        ArchiveTransactionFacts.ValidatePath(path);
        ArgumentNullException.ThrowIfNull(version);
        if (!Enum.IsDefined(kind))
        {
            throw Invalid();
        }

        ArchiveWritePolicy.ValidateDigest(metadata);
        ArchiveWritePolicy.ValidateDigest(origin);
        Path = path;
        Kind = kind;
        Version = version;
        MetadataSha256 = metadata;
        OriginSha256 = origin;
    }

    /// <summary>
    /// Takes the version and metadata digest from the observation itself, and the origin digest
    /// from the observation's Origin.
    /// </summary>
    internal static ArchiveContentCleanupArtifact Capture(
        string path,
        ArchiveArtifactKind kind,
        ArchiveFileObservation observation)
        => new(path, kind, observation.Version, observation.MetadataDigest, observation.Origin.Digest);

    private static ArgumentException Invalid() => new("Invalid content-cleanup artifact observation.");
}

/// <summary>Exactly-once private-artifact cleanup facts for one verified write.</summary>
public sealed class ArchiveContentCleanupFacts
{
    /// <summary>
    /// Parse demands these exact values under "t" and "v", so records with another type tag or
    /// schema number are rejected rather than read.
    /// </summary>
    internal const string RecordType = "archive-content-cleanup";
    public const int SchemaVersion = 1, MaximumTransitions = 35;

    public Guid Nonce { get; }
    public int Sequence { get; }
    public ArchiveContentCleanupPhase Phase { get; }
    public string ScopeSha256 { get; }
    public string ParentIdentity { get; }
    public string ArchivePath { get; }
    public int DeletedCount { get; }
    public ReadOnlyCollection<ArchiveContentCleanupArtifact> Artifacts { get; }
    public bool IsResolved => Phase == ArchiveContentCleanupPhase.Completed;

    private ArchiveContentCleanupFacts(
        Guid nonce, int sequence, ArchiveContentCleanupPhase phase, string scope,
        string parent, string archive, int deleted, IReadOnlyList<ArchiveContentCleanupArtifact> artifacts)
    {
        // Shape rules that hold in every phase: sequence 1..MaximumTransitions, 2 to 16 artifacts,
        // and a deleted count from 0 to the artifact count. DeleteIntent needs at least one
        // artifact still left, and Completed needs all of them deleted. With 6 artifacts,
        // DeleteIntent with deleted 6 throws, and so does Completed with deleted 5.
        if (nonce == Guid.Empty || sequence is < 1 or > MaximumTransitions
            || !Enum.IsDefined(phase) || artifacts.Count is < 2 or > 16
            || deleted < 0 || deleted > artifacts.Count
            || (phase == ArchiveContentCleanupPhase.DeleteIntent && deleted == artifacts.Count)
            || (phase == ArchiveContentCleanupPhase.Completed && deleted != artifacts.Count))
        {
            throw Invalid();
        }

        ArchiveWritePolicy.ValidateDigest(scope);
        ArchiveTransactionFacts.ValidateText(parent, 4096);
        ArchiveTransactionFacts.ValidatePath(archive);
        // The archive path is seeded into the set, so no artifact may share it. Paths compare
        // case-insensitively on Windows and ordinally elsewhere. Version identities must also be
        // unique across artifacts.
        var paths = new HashSet<string>(
            OperatingSystem.IsWindows()
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal)
        { archive };
        var versions = new HashSet<string>(StringComparer.Ordinal);
        foreach (var artifact in artifacts)
        {
            if (artifact is null || !paths.Add(artifact.Path) || !versions.Add(artifact.Version.Identity))
            {
                throw Invalid();
            }
        }

        Nonce = nonce;
        Sequence = sequence;
        Phase = phase;
        ScopeSha256 = scope;
        ParentIdentity = parent;
        ArchivePath = archive;
        DeletedCount = deleted;
        // Snapshots the caller's list into a new array, so later changes to that list do not reach
        // these facts.
        Artifacts = Array.AsReadOnly(artifacts.ToArray());
    }

    /// <summary>
    /// The first state always has sequence 1, phase Cataloged and zero deletions, and takes its
    /// nonce from the content update. ValidateAfter with no predecessor then ties it to the
    /// preparation's paths and versions.
    /// </summary>
    internal static ArchiveContentCleanupFacts Reserve(
        ArchiveTransactionFacts preparation,
        ArchiveContentUpdateFacts content,
        IReadOnlyList<ArchiveContentCleanupArtifact> artifacts)
    {
        var facts = new ArchiveContentCleanupFacts(
            content.Nonce, 1, ArchiveContentCleanupPhase.Cataloged,
            Scope(content), preparation.ParentIdentity, preparation.ArchivePath, 0, artifacts);
        facts.ValidateAfter(preparation, content, null);
        return facts;
    }

    /// <summary>
    /// Copies every field except sequence and phase. Only a move to Deleted adds one to the count.
    /// The result passes the constructor's shape checks, but whether the move is a legal transition
    /// is decided only by ValidateAfter.
    /// </summary>
    internal ArchiveContentCleanupFacts Advance(ArchiveContentCleanupPhase phase)
        => new(Nonce, Sequence + 1, phase, ScopeSha256, ParentIdentity, ArchivePath,
            phase == ArchiveContentCleanupPhase.Deleted ? checked(DeletedCount + 1) : DeletedCount, Artifacts);

    /// <summary>
    /// Both the preparation and the content update must carry this nonce, and the content's scope
    /// hash must still match. The artifact count must equal sidecars plus two, because the expected
    /// list is the stage, then each sidecar, then the snapshot. With 4 sidecars that gives 6
    /// artifacts.
    /// </summary>
    internal void ValidateAfter(ArchiveTransactionFacts preparation, ArchiveContentUpdateFacts content,
        ArchiveContentCleanupFacts? previous)
    {
        if (content.Nonce != Nonce || content.Snapshot is null || Scope(content) != ScopeSha256
            || preparation.Nonce != Nonce || preparation.ParentIdentity != ParentIdentity
            || preparation.ArchivePath != ArchivePath || preparation.VerifiedStage is null
            || preparation.Sidecars.Count < 4 || preparation.Sidecars.Any(sidecar => sidecar.Version is null)
            || Artifacts.Count != preparation.Sidecars.Count + 2)
        {
            throw Invalid();
        }

        var expected = new List<(string Path, ArchiveArtifactKind Kind, ArchiveObjectVersion Version)>
        {
            (preparation.StagePath, ArchiveArtifactKind.Stage, preparation.VerifiedStage),
        };
        // Origin-evidence sidecars are expected with kind Origin and every other sidecar with kind
        // Preservation. The null check above is what makes the Version! here hold.
        expected.AddRange(preparation.Sidecars.Select(
            sidecar => (sidecar.Path,
                sidecar.Role == ArchiveSidecarRole.OriginEvidence
                    ? ArchiveArtifactKind.Origin : ArchiveArtifactKind.Preservation,
                sidecar.Version!)));
        expected.Add((content.SnapshotPath, ArchiveArtifactKind.Stage, content.Snapshot));
        for (var i = 0; i < expected.Count; i++)
        {
            // Order matters: artifact i must match expected i exactly. No artifact may carry the
            // preparation's original version, and each must sit in the same directory as the
            // archive.
            if (Artifacts[i].Path != expected[i].Path || Artifacts[i].Kind != expected[i].Kind
                || Artifacts[i].Version != expected[i].Version
                || (Artifacts[i].Version.Identity == preparation.Original?.Identity
                    || Path.GetDirectoryName(Artifacts[i].Path) != Path.GetDirectoryName(ArchivePath)))
            {
                throw Invalid();
            }
        }

        if (previous is null)
        {
            // A record with no predecessor must be the reserved state, and the content update must
            // still be at SnapshotSealed.
            if (Sequence != 1 || Phase != ArchiveContentCleanupPhase.Cataloged || DeletedCount != 0
                || content.Phase != ArchiveContentUpdatePhase.SnapshotSealed)
            {
                throw Invalid();
            }

            return;
        }

        // Any later record must follow its predecessor by exactly one sequence number and keep the
        // same identity fields and artifact list.
        if (Sequence != previous.Sequence + 1 || Nonce != previous.Nonce
            || ScopeSha256 != previous.ScopeSha256 || ParentIdentity != previous.ParentIdentity
            || ArchivePath != previous.ArchivePath || !Artifacts.SequenceEqual(previous.Artifacts))
        {
            throw Invalid();
        }

        // The legal moves are: Cataloged or Deleted to DeleteIntent; DeleteIntent to Deleted;
        // Deleted to Completed once every artifact is deleted; and any phase other than Completed
        // or NeedsReview to NeedsReview. DeleteIntent to DeleteIntent is therefore rejected.
        var intent = previous.Phase is ArchiveContentCleanupPhase.Cataloged
            or ArchiveContentCleanupPhase.Deleted && Phase == ArchiveContentCleanupPhase.DeleteIntent;
        var delete = previous.Phase == ArchiveContentCleanupPhase.DeleteIntent
            && Phase == ArchiveContentCleanupPhase.Deleted;
        var completed = previous.Phase == ArchiveContentCleanupPhase.Deleted
            && Phase == ArchiveContentCleanupPhase.Completed && DeletedCount == Artifacts.Count;
        var review = previous.Phase is not (ArchiveContentCleanupPhase.Completed
            or ArchiveContentCleanupPhase.NeedsReview) && Phase == ArchiveContentCleanupPhase.NeedsReview;
        // The count may grow only on a delete, by one. For example, a predecessor at Deleted with
        // count 2 cannot be followed by Deleted with count 3. Every move except a review also
        // needs the content update committed with retained artifacts.
        if ((!intent && !delete && !completed && !review)
            || DeletedCount != previous.DeletedCount + (delete ? 1 : 0)
            || (!review && content.Phase != ArchiveContentUpdatePhase.CommittedWithRetainedArtifacts))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Sets sequence, phase and the three output fields to fixed values before hashing. The scope
    /// stays the same while the content update moves on from SnapshotSealed, as long as nothing
    /// else in it changes. The result is uppercase hexadecimal.
    /// </summary>
    private static string Scope(ArchiveContentUpdateFacts content)
    {
        var value = content.ToJson();
        value["sequence"] = 0;
        value["phase"] = nameof(ArchiveContentUpdatePhase.SnapshotSealed);
        value["privateOutput"] = null;
        value["privateMetadata"] = null;
        value["published"] = null;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.ToJsonString())));
    }

    /// <summary>
    /// Phase is written by name and artifact kind as an integer, which is the form Parse reads
    /// back.
    /// </summary>
    internal JsonObject ToJson() => new()
    {
        ["t"] = RecordType,
        ["v"] = SchemaVersion,
        ["nonce"] = Nonce.ToString("N"),
        ["sequence"] = Sequence,
        ["phase"] = Phase.ToString(),
        ["scope"] = ScopeSha256,
        ["parent"] = ParentIdentity,
        ["archive"] = ArchivePath,
        ["deleted"] = DeletedCount,
        ["artifacts"] = new JsonArray(Artifacts.Select(a => (JsonNode)new JsonObject
        {
            ["path"] = a.Path,
            ["kind"] = (int)a.Kind,
            ["version"] = new JsonObject
            {
                ["identity"] = a.Version.Identity,
                ["length"] = a.Version.Length,
                ["sha256"] = a.Version.Sha256,
            },
            ["metadata"] = a.MetadataSha256,
            ["origin"] = a.OriginSha256,
        }).ToArray()),
    };

    internal static ArchiveContentCleanupFacts Parse(JsonObject node)
    {
        // Unknown or missing top-level keys throw. The phase text must equal the parsed enum's
        // name, so a numeric string such as "1", which Enum.TryParse would accept, is still
        // rejected.
        Keys(node, "t", "v", "nonce", "sequence", "phase", "scope", "parent",
            "archive", "deleted", "artifacts");
        if (Text(node, "t") != RecordType || Number<int>(node, "v") != SchemaVersion
            || !Guid.TryParseExact(Text(node, "nonce"), "N", out var nonce)
            || !Enum.TryParse<ArchiveContentCleanupPhase>(Text(node, "phase"), out var phase)
            || phase.ToString() != Text(node, "phase")
            || node["artifacts"] is not JsonArray array || array.Count is < 2 or > 16)
        {
            throw Invalid();
        }

        var artifacts = new ArchiveContentCleanupArtifact[array.Count];
        for (var i = 0; i < array.Count; i++)
        {
            if (array[i] is not JsonObject item || item["version"] is not JsonObject version)
            {
                throw Invalid();
            }

            Keys(item, "path", "kind", "version", "metadata", "origin");
            Keys(version, "identity", "length", "sha256");
            artifacts[i] = new ArchiveContentCleanupArtifact(
                Text(item, "path"), (ArchiveArtifactKind)Number<int>(item, "kind"),
                new ArchiveObjectVersion(Text(version, "identity"), Number<long>(version, "length"),
                    Text(version, "sha256")),
                Text(item, "metadata"), Text(item, "origin"));
        }

        // The constructor repeats every range and uniqueness check, so parsed records meet the
        // same rules as ones built in memory. Parse never calls ValidateAfter, so transitions are
        // not checked here.
        return new ArchiveContentCleanupFacts(nonce, Number<int>(node, "sequence"), phase,
            Text(node, "scope"), Text(node, "parent"), Text(node, "archive"),
            Number<int>(node, "deleted"), artifacts);
    }

    private static void Keys(JsonObject node, params string[] keys)
    {
        // An equal count plus every listed key present means the object has exactly these keys,
        // neither more nor fewer.
        if (node.Count != keys.Length || keys.Any(key => !node.ContainsKey(key)))
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// A missing key, a JSON null or a value that is not a string all throw.
    /// </summary>
    private static string Text(JsonObject node, string key)
        => node[key] is JsonValue value && value.TryGetValue<string>(out var text) && text is not null
            ? text : throw Invalid();

    /// <summary>
    /// Throws unless the node is a JsonValue that yields a T.
    /// </summary>
    private static T Number<T>(JsonObject node, string key)
        => node[key] is JsonValue value && value.TryGetValue<T>(out var number) ? number : throw Invalid();

    private static ArgumentException Invalid()
        => new("Invalid, stale or inconsistent archive artifact-cleanup facts.");
}

/// <summary>One live private-artifact cleanup session for a committed record.</summary>
internal sealed class ArchiveContentCleanupRecovery : IDisposable
{
    /// <summary>
    /// Serializes ResumeCleanup, Finish and Dispose, so Facts and the disposed flag change under
    /// one lock.
    /// </summary>
    private readonly object gate = new();
    private readonly IArchiveContentCleanupRecoveryLease lease;
    private bool disposed;

    internal ArchiveContentRecoveryFacts? Facts { get; private set; }

    /// <summary>
    /// Takes ownership of the lease: if the lookup or comparison throws, the lease is disposed
    /// here, because the caller never receives an object to dispose. SingleOrDefault also throws if
    /// two recoveries share the nonce. Stored facts that differ from the candidate in target,
    /// digests, state or restoration hash raise a NeedsReview error.
    /// </summary>
    internal ArchiveContentCleanupRecovery(IArchiveContentCleanupRecoveryLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        this.lease = lease;
        try
        {
            Facts = lease.Journal.RetainedArchiveRecovery().ContentRecoveries
                .SingleOrDefault(f => f.Nonce == lease.Candidate.Nonce);
            if (Facts is not null && (Facts.Target != lease.Candidate.Target
                || Facts.TargetMetadataSha256 != lease.Candidate.TargetMetadataSha256
                || Facts.TargetOriginSha256 != lease.Candidate.TargetOriginSha256
                || Facts.TargetState != lease.Candidate.TargetState
                || Facts.RestorationSha256 != lease.Candidate.RestorationSha256))
            {
                throw Changed();
            }
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Already resolved facts are returned after checking that they are still the journal's current
    /// entry. Otherwise the target is reviewed first. Missing facts are seeded from the candidate,
    /// and facts parked in NeedsReview move to Reviewed before the loop goes on.
    /// </summary>
    internal ArchiveContentRecoveryFacts ResumeCleanup(CancellationToken ct)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            var journal = lease.Journal;
            void Current() => journal.RequireCurrentArchiveContentRecovery(Facts!);
            // The journal write comes before Facts is updated, so Facts never gets ahead of what
            // the journal accepted.
            void Append(ArchiveContentRecoveryFacts next)
            {
                journal.ArchiveContentRecovery(next);
                Facts = next;
            }

            if (Facts?.IsResolved == true)
            {
                journal.RequireCurrentArchiveContentRecovery(Facts);
                return Facts;
            }

            try
            {
                lease.ReviewTarget(ct);
                if (Facts is null)
                {
                    Append(lease.Candidate);
                }
                else
                {
                    Current();
                    if (Facts.Phase == ArchiveContentRecoveryPhase.NeedsReview)
                    {
                        Append(Facts.Advance(ArchiveContentRecoveryPhase.Reviewed));
                    }
                }

                // ReviewedCount is the resume point, so artifacts already handled in an earlier
                // run are skipped. A missing artifact is confirmed absent and recorded as Absent,
                // with no delete.
                while (Facts!.ReviewedCount < lease.Catalog.Artifacts.Count)
                {
                    ct.ThrowIfCancellationRequested();
                    Current();
                    lease.ReviewTarget(ct);
                    var index = Facts.ReviewedCount;
                    if (!lease.HasArtifact(index))
                    {
                        lease.RequireArtifactAbsent(index);
                        Append(Facts.Advance(ArchiveContentRecoveryPhase.Absent));
                    }
                    else
                    {
                        lease.ReviewArtifact(index, ct);
                        // If an earlier run stopped after writing DeleteIntent but before the
                        // delete, the intent is not written a second time.
                        if (Facts.Phase != ArchiveContentRecoveryPhase.DeleteIntent)
                        {
                            Append(Facts.Advance(ArchiveContentRecoveryPhase.DeleteIntent));
                        }

                        // Currency, cancellation and the target are checked again just before the
                        // delete. Deleted is written only after DeleteArtifact returns, so a crash
                        // between the two leaves DeleteIntent as the last entry.
                        Current();
                        ct.ThrowIfCancellationRequested();
                        lease.ReviewTarget(ct);
                        lease.DeleteArtifact(index, ct);
                        Append(Facts.Advance(ArchiveContentRecoveryPhase.Deleted));
                    }

                    // Uses CancellationToken.None so the check after each step still runs when
                    // cancellation was requested mid-step.
                    lease.ReviewTarget(CancellationToken.None);
                }

                // A final sweep confirms every cataloged index is absent before Completed is
                // written.
                for (var index = 0; index < lease.Catalog.Artifacts.Count; index++)
                {
                    lease.RequireArtifactAbsent(index);
                }
                lease.ReviewTarget(CancellationToken.None);
                Append(Facts.Advance(ArchiveContentRecoveryPhase.Completed));
                return Facts;
            }
            catch
            {
                // After any failure the journal is first put into recovery, then NeedsReview is
                // tried. An error from that write is swallowed so the original exception is the
                // one rethrown.
                journal.RequireRecovery();
                if (Facts is not null)
                {
                    try { Append(Facts.Advance(ArchiveContentRecoveryPhase.NeedsReview)); } catch { }
                }
                throw;
            }
        }
    }

    /// <summary>
    /// Closes the job as Completed only when the facts are resolved, still current in the journal,
    /// and the target passes review once more.
    /// </summary>
    internal void Finish(string summary)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (Facts?.IsResolved != true)
            {
                throw Changed();
            }
            lease.Journal.RequireCurrentArchiveContentRecovery(Facts);
            lease.ReviewTarget(CancellationToken.None);
            lease.Journal.Finish(JobState.Completed, summary);
        }
    }

    /// <summary>
    /// Only the first call disposes the lease. Later calls do nothing, and other methods then throw
    /// ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        lock (gate)
        {
            if (!disposed)
            {
                disposed = true;
                lease.Dispose();
            }
        }
    }

    private static ArchiveWriteException Changed() => new(ArchiveWriteReason.NeedsReview,
        "The recovery target, journal or catalog objects changed; retain them for review.");
}
