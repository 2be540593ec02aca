/*
 * Replays a storage-transform journal one JSON record at a time, checking each record against a
 * strict protocol and keeping the header, the open intent, the last intent and outcome, and the
 * closing summary. Read first bounds the raw tree with ValidateTree, then deserializes the
 * envelope and checks its sequence, job and schema. It then hands the payload to the Validate
 * method for that record type. Every protocol break throws InvalidDataException internally, and
 * Read turns it into the sticky damaged flag. The derived properties EffectUncertain, CanFinish
 * and ReviewPending read this shared state to decide whether the job may close cleanly.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

internal sealed class StorageTransformJournalCollector
{
    /// <summary>
    /// Names are camelCase and matched case-sensitively, unknown members are rejected, required
    /// constructor parameters are enforced, nesting is capped at 32, and enums must be camelCase
    /// strings because integer values are disallowed.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 32,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) }
    };

    /// <summary>
    /// _sequence holds the Q of the last accepted record, and _lastCall holds the Call of the last
    /// accepted intent, so calls must run 1, 2, 3 and so on.
    /// </summary>
    private long _sequence, _lastCall;
    private Guid _job;
    private int _version;
    /// <summary>
    /// _damaged never resets; _uncertain is set once any outcome reports an Uncertain effect;
    /// _ended is set by an accepted storage-end record.
    /// </summary>
    private bool _damaged, _uncertain, _ended;
    /// <summary>
    /// One bit per root index that has already had a storage-root record, which limits those
    /// indexes to 0 through 63.
    /// </summary>
    private ulong _rootSummaries;

    internal StorageJournalHeader? Header { get; private set; }
    internal StorageJournalIntent? Pending { get; private set; }
    internal StorageJournalIntent? LastIntent { get; private set; }
    internal StorageJournalOutcome? LastOutcome { get; private set; }
    internal StorageJournalSummary? Summary { get; private set; }
    internal long Sequence => _sequence;
    /// <summary>
    /// A version of 0 is reported as no schema, which is the state before a header is accepted.
    /// </summary>
    internal int? JournalSchema => _version == 0 ? null : _version;
    /// <summary>
    /// An intent with no result counts as uncertain, because the call may have run with an unknown
    /// effect.
    /// </summary>
    internal bool EffectUncertain => _damaged || _uncertain || Pending is not null;
    internal bool Damaged => _damaged;
    internal bool Ended => _ended;
    internal bool CanFinish => Header is not null && !_damaged && !EffectUncertain;
    /// <summary>
    /// Review is needed unless the collector can finish, has ended, and holds a summary that flags
    /// neither a persistence fault nor pending review.
    /// </summary>
    internal bool ReviewPending => !CanFinish || !_ended || Summary is null
        || Summary.PersistenceFault || Summary.ReviewPending;

    internal void Fault() => _damaged = true;
    /// <summary>
    /// MemberwiseClone copies the scalar fields, while Header, Pending and the other record
    /// references stay shared with the original.
    /// </summary>
    internal StorageTransformJournalCollector Fork() =>
        (StorageTransformJournalCollector)MemberwiseClone();

    private static T Payload<T>(StorageEnvelope record) where T : class
    {
        // A null deserialization result fails the type pattern below and becomes an Invalid
        // exception.
        var value = JsonSerializer.Deserialize<T>(record.Data, Json);
        return value is T typed ? typed : throw Invalid();
    }

    private void RequireHeader()
    {
        if (Header is null) throw Invalid();
    }

    internal static void ValidateHeader(StorageJournalHeader h)
    {
        // Both Guids must be non-empty, the creation time must be UTC, recovery evidence is
        // allowed only for EncryptEfs, and there must be 1 to 64 roots.
        if (h.JobId == Guid.Empty || h.ReviewRevision == Guid.Empty ||
            h.CreatedUtc.Kind != DateTimeKind.Utc ||
            !Enum.IsDefined(h.Action) || !Enum.IsDefined(h.Scope) ||
            (h.RequiresEfsRecoveryEvidence && h.Action != StorageAction.EncryptEfs) ||
            h.Roots.IsDefault || h.Roots.Length is < 1 or > 64)
            throw Invalid();
        for (var i = 0; i < h.Roots.Length; i++)
        {
            var root = h.Roots[i];
            // Each root must sit at its own SourceIndex, and PinIndex must point inside the list;
            // with 3 roots, PinIndex must be 0, 1 or 2.
            if (root is null || root.SourceIndex != i || root.PinIndex < 0 ||
                root.PinIndex >= h.Roots.Length || !StoragePaths.IsOrdinaryLocalPath(root.Path))
                throw Invalid();
            ValidateObservation(root.Observation);
            // An EFS-enabled root is rejected when the action is DisableCompression or when its
            // compression is also enabled.
            if (root.Observation.Ineligible is not null || root.Observation.Compression is not
                    (StorageObservationState.Enabled or StorageObservationState.Disabled) ||
                root.Observation.Efs is not
                    (StorageObservationState.Enabled or StorageObservationState.Disabled) ||
                (root.Observation.Efs == StorageObservationState.Enabled && (
                    h.Action == StorageAction.DisableCompression ||
                    root.Observation.Compression == StorageObservationState.Enabled)))
                throw Invalid();
        }
        // Consent is checked against the root identities in header order.
        StorageEfsConsent.Require(h.EfsConsent, h.ReviewRevision, h.Action, h.Scope,
            h.Roots.Select(r => r.Observation.Identity).ToImmutableArray());
    }

    private void ValidateIntent(StorageJournalIntent i)
    {
        // No intent may follow an uncertain outcome. The first intent must have Call 1 because
        // _lastCall starts at 0. The consent ids must match, including both being null.
        if (_uncertain || i.Call != _lastCall + 1 || i.SourceIndex < 0 ||
            i.SourceIndex >= Header!.Roots.Length || !StoragePaths.IsOrdinaryLocalPath(i.Path) ||
            i.Desired != StorageJournalPolicy.Desired(Header.Action) ||
            i.EfsConsentId != Header.EfsConsent?.ConsentId)
            throw Invalid();
        ValidateIdentity(i.Identity);
        ValidateObservation(i.Before);
        // A reviewed key must be present exactly when the header requires recovery evidence.
        if (Header.RequiresEfsRecoveryEvidence != (i.EfsReviewedKey is not null))
            throw Invalid();
        if (i.EfsReviewedKey is { } key)
        {
            ValidateIdentity(key.SetupIdentity);
            // The setup object id must be 32 uppercase hex characters, and the volume binding must
            // parse as a Guid.
            if (key.SetupIdentity.ObjectId.Length != 32 || key.SetupIdentity.ObjectId.Any(c => !char.IsAsciiHexDigitUpper(c)) ||
                !Guid.TryParse(key.SetupIdentity.VolumeBinding, out _) || !ValidSid(key.InvokerSid) ||
                !Fingerprint(key.CertificateSha1) || !Enum.IsDefined(key.Choice))
                throw Invalid();
        }
        var root = Header.Roots[i.SourceIndex];
        // The target must be on the root's volume. A file root or a TopLevelOnly scope pins the
        // intent to the root itself, by identity and ordinal path, while recursive directory roots
        // may target other objects.
        if (i.Identity.Volume != root.Observation.Identity.Volume ||
            i.Identity.VolumeBinding != root.Observation.Identity.VolumeBinding ||
            ((!root.Observation.IsDirectory || Header.Scope == StorageScope.TopLevelOnly) &&
             (!Equals(i.Identity, root.Observation.Identity) || !StringComparer.Ordinal.Equals(i.Path, root.Path))))
            throw Invalid();
        // The before-state must describe the same object, be eligible, not already be at the
        // desired state, not have both compression and EFS enabled, and have EFS off for
        // DisableCompression.
        if (i.Before.Identity != i.Identity ||
            i.Before.Ineligible is not null ||
            StorageJournalPolicy.State(Header.Action, i.Before) == i.Desired ||
            i.Before.Compression is not (StorageObservationState.Enabled or StorageObservationState.Disabled) ||
            i.Before.Efs is not (StorageObservationState.Enabled or StorageObservationState.Disabled) ||
            (i.Before.Compression == StorageObservationState.Enabled &&
                i.Before.Efs == StorageObservationState.Enabled) ||
            (Header.Action == StorageAction.DisableCompression &&
                i.Before.Efs != StorageObservationState.Disabled))
            throw Invalid();
    }
    private void ValidateOutcome(StorageJournalOutcome o)
    {
        // The outcome must answer the pending intent's Call; a result with nothing pending fails
        // here.
        if (Pending is not { } i || o.Call != i.Call || !Enum.IsDefined(o.Disposition))
            throw Invalid();
        // NotAttempted needs a defined reason and must not report an attempted native call. Any
        // other disposition needs a result that attempted the call and no reason.
        if (o.Disposition == StorageCallDisposition.NotAttempted
            ? !o.NoCallReason.HasValue || !Enum.IsDefined(o.NoCallReason.Value) || o.Result?.NativeCallAttempted == true
            : o.NoCallReason.HasValue || o.Result?.NativeCallAttempted != true)
            throw Invalid();
        // A NotAttempted outcome may carry no result; nothing further is checked then.
        if (o.Result is not { } result)
            return;
        ValidateObservation(result.Before);
        if (result.After is not null)
            ValidateObservation(result.After);
        if (!Enum.IsDefined(result.Effect) || result.Before.Identity != i.Identity ||
            (result.After is not null && result.After.Identity != i.Identity))
            throw Invalid();
        if (result.Problem is { } problem)
            ValidateProblem(problem);
        var keys = result.EfsKeys;
        // A key list is allowed only with a reviewed key, an attempted call and EFS enabled
        // afterwards. It may hold at most 256 well-formed entries with distinct fingerprints.
        if (keys is not null && (i.EfsReviewedKey is null || !result.NativeCallAttempted ||
            result.After?.Efs != StorageObservationState.Enabled ||
            keys.Keys.IsDefault || keys.Keys.Length > 256 ||
            keys.Keys.Any(key => key is null || !Fingerprint(key.CertificateSha1) || !Enum.IsDefined(key.State)) ||
            keys.Keys.Select(key => key.CertificateSha1).Distinct(StringComparer.Ordinal).Count() != keys.Keys.Length))
            throw Invalid();
        // A mutation made under recovery evidence must report keys that match the reviewed key.
        if (i.EfsReviewedKey is not null && result.Effect == StorageEffect.Mutated &&
            result.EfsKeys?.Matches(i.EfsReviewedKey) != true)
            throw Invalid();
        // For an attempted call, Mutated must end at the desired state, Failed must end at a known
        // state other than the desired one, and Uncertain must carry a problem. Without an
        // attempted call, Mutated and Uncertain are rejected.
        if (result.NativeCallAttempted
            ? result.Effect is not (StorageEffect.Mutated or StorageEffect.Failed or StorageEffect.Uncertain) ||
              (result.Effect == StorageEffect.Mutated &&
                (result.After is null || StorageJournalPolicy.State(Header!.Action, result.After) != i.Desired)) ||
              ((result.Effect == StorageEffect.Failed &&
                (result.After is null ||
                 StorageJournalPolicy.State(Header!.Action, result.After) is not
                    (StorageObservationState.Enabled or StorageObservationState.Disabled) ||
                 StorageJournalPolicy.State(Header.Action, result.After) == i.Desired))) ||
             (result.Effect == StorageEffect.Uncertain && result.Problem is null)
            : result.Effect is StorageEffect.Mutated or StorageEffect.Uncertain)
            throw Invalid();
    }

    /// <summary>
    /// Exactly 40 uppercase hex characters, the length of a SHA-1 digest in hex.
    /// </summary>
    private static bool Fingerprint(string? value) =>
        value is { Length: 40 } && value.All(char.IsAsciiHexDigitUpper);

    /// <summary>
    /// After the "S-1-" prefix, every dash-separated part must be a non-empty run of digits.
    /// "S-1-5-18" passes, while a trailing dash leaves an empty part and fails.
    /// </summary>
    private static bool ValidSid(string? value) =>
        value is { Length: >= 5 and <= 256 } && value.StartsWith("S-1-", StringComparison.Ordinal) &&
        value[4..].Split('-').All(part => part.Length > 0 && part.All(char.IsAsciiDigit));
    private void ValidateSummary(StorageJournalSummary s)
    {
        ValidateCounts(s.Counts);
        // When nothing can be descended into, observed items cannot exceed the distinct pinned
        // roots; pins 0, 0, 2 allow at most 2.
        if (Header!.Scope == StorageScope.TopLevelOnly ||
            Header.Roots.All(r => !r.Observation.IsDirectory))
        {
            if (s.Counts.ToCounts().Observed > Header.Roots.Select(r => r.PinIndex).Distinct().Count())
                throw Invalid();
        }
        // The summary must have one root entry per header root and at most 64 reasons.
        if (!Enum.IsDefined(s.Discovery) || s.Roots.IsDefault || s.Reasons.IsDefault ||
            s.Roots.Length != Header.Roots.Length || s.Reasons.Length > 64)
            throw Invalid();
        for (var i = 0; i < s.Roots.Length; i++)
        {
            var root = s.Roots[i];
            // Summary roots must appear in header order and carry the same identities.
            if (root is null || root.SourceIndex != i || root.Identity != Header.Roots[i].Observation.Identity ||
                !Enum.IsDefined(root.Completeness))
                throw Invalid();
        }
        foreach (var reason in s.Reasons)
        {
            if (reason is null) throw Invalid();
            ValidateProblem(reason.Problem);
            if (reason.Count <= 0) throw Invalid();
        }
        // At most 16 examples are allowed. Ambiguous duplicates are bounded by NotProcessed and
        // are allowed only when ObservationCounts is set.
        if (s.Examples.IsDefault || s.Examples.Length > 16 ||
            s.OmittedExamples < 0 || s.AmbiguousDuplicates < 0 ||
            s.AmbiguousDuplicates > s.Counts.NotProcessed ||
            (s.AmbiguousDuplicates > 0 && !s.ObservationCounts))
            throw Invalid();
        foreach (var example in s.Examples)
        {
            // The 32767 limit bounds each example path.
            if (example is null || string.IsNullOrEmpty(example.Path) ||
                example.Path.Length > 32767 ||
                !Enum.IsDefined(example.Effect))
                throw Invalid();
            if (example.Problem is { } problem)
                ValidateProblem(problem);
        }
        // Since && binds tighter than ||, an uncertain outcome requires the summary to count at
        // least one uncertain item and to flag review.
        if (_uncertain && s.Counts.Uncertain == 0 || _uncertain && !s.ReviewPending)
            throw Invalid();
        // Overall Complete discovery is accepted only if every root is also Complete.
        if (s.Discovery == StorageCompleteness.Complete &&
            s.Roots.Any(r => r.Completeness != StorageCompleteness.Complete))
            throw Invalid();
    }

    /// <summary>
    /// Applies one decoded record. Records must come in sequence from 1, the begin record first, each of the
    /// job and schema the header set; an intent must settle before the next, and nothing may follow the end.
    /// A record that breaks the protocol damages the collector instead of throwing.
    /// </summary>
    internal void Read(JsonElement root)
    {
        // Once damaged, the collector ignores all later records, so its state stays as it was at
        // the fault.
        if (_damaged) return;
        try
        {
            // The raw tree is bounded before any typed deserialization.
            ValidateTree(root);
            var record = JsonSerializer.Deserialize<StorageEnvelope>(root, Json) ?? throw Invalid();
            // Sequence numbers must be strictly consecutive, starting at 1 because _sequence
            // starts at 0.
            if (_ended || record.Q != _sequence + 1) throw Invalid();
            if (record.T == "storage-begin")
            {
                if (Header is not null || record.Q != 1) throw Invalid();
                var header = Payload<StorageJournalHeader>(record);
                ValidateHeader(header);
                // The envelope's job must match the header, and its version must match the one the
                // policy picks for that header.
                if (record.Job != header.JobId || record.V != StorageJournalPolicy.VersionFor(header)) throw Invalid();
                Header = header;
                _job = header.JobId;
                _version = record.V;
            }
            else
            {
                RequireHeader();
                if (record.Job != _job || record.V != _version) throw Invalid();
                switch (record.T)
                {
                    case "storage-intent":
                        // A new intent is refused while one is open or after the summary.
                        if (Pending is not null || Summary is not null) throw Invalid();
                        var intent = Payload<StorageJournalIntent>(record);
                        ValidateIntent(intent);
                        Pending = intent;
                        LastIntent = intent;
                        _lastCall = intent.Call;
                        break;
                    case "storage-result":
                        var outcome = Payload<StorageJournalOutcome>(record);
                        ValidateOutcome(outcome);
                        // An uncertain result blocks later intents through ValidateIntent and
                        // blocks the end through CanFinish.
                        if (outcome.Result?.Effect == StorageEffect.Uncertain) _uncertain = true;
                        Pending = null;
                        LastOutcome = outcome;
                        break;
                    case "storage-root":
                        var rootSummary = Payload<StorageJournalRootSummary>(record);
                        // Root summaries must arrive with no open intent and before the summary,
                        // at most once per index, and with an index below 64 so the bitmask can
                        // hold it. Their counts are validated but not stored.
                        if (Pending is not null || Summary is not null || rootSummary.SourceIndex < 0
                            || rootSummary.SourceIndex >= Header!.Roots.Length || rootSummary.SourceIndex >= 64
                            || (_rootSummaries & (1UL << rootSummary.SourceIndex)) != 0
                            || !Enum.IsDefined(rootSummary.Completeness))
                            throw Invalid();
                        ValidateCounts(rootSummary.Counts);
                        _rootSummaries |= 1UL << rootSummary.SourceIndex;
                        break;
                    case "storage-summary":
                        if (Pending is not null || Summary is not null) throw Invalid();
                        var summary = Payload<StorageJournalSummary>(record);
                        ValidateSummary(summary);
                        Summary = summary;
                        break;
                    case "storage-end":
                        // The end needs a summary, no open intent, a state that can finish, and no
                        // persistence fault or pending review.
                        if (Summary is null || Pending is not null || !CanFinish || Summary.PersistenceFault || Summary.ReviewPending)
                            throw Invalid();
                        var terminal = Payload<StorageJournalTerminal>(record);
                        // The terminal state must equal the final state derived from the summary
                        // snapshot.
                        if (terminal.State != ToSnapshot(Summary).FinalState()) throw Invalid();
                        _ended = true;
                        break;
                    default:
                        throw Invalid();
                }
            }
            // The sequence advances only after a record is fully accepted; a rejected record
            // leaves it unchanged.
            _sequence = record.Q;
        }
        catch (Exception ex) when (ex is InvalidDataException or JsonException or ArgumentException
            or InvalidOperationException or NotSupportedException or OverflowException)
        {
            _damaged = true;
        }
    }

    /// <summary>
    /// The snapshot takes action, scope and review revision from the header and everything else
    /// from the summary.
    /// </summary>
    internal StorageResultSnapshot ToSnapshot(StorageJournalSummary s) => new(
        Header!.Action, Header.Scope, Header.ReviewRevision, s.Counts.ToCounts())
    {
        Roots = s.Roots, Reasons = s.Reasons, Discovery = s.Discovery,
        Canceled = s.Canceled, PersistenceFault = s.PersistenceFault, ReviewPending = s.ReviewPending,
        ExecutionRefused = s.ExecutionRefused, Examples = s.Examples, OmittedExamples = s.OmittedExamples,
        AmbiguousDuplicates = s.AmbiguousDuplicates, ObservationCounts = s.ObservationCounts
    };

    private static void ValidateCounts(StorageJournalCounts? c)
    {
        if (c is null || c.Changed < 0 || c.AlreadySatisfied < 0 || c.Skipped < 0 || c.Failed < 0 ||
            c.Uncertain < 0 || c.NotProcessed < 0) throw Invalid();
        // Observed is computed and discarded so that any exception it raises happens during
        // validation, where Read turns it into damage.
        _ = c.ToCounts().Observed;
    }
    private static void ValidateIdentity(StorageObjectIdentity? i)
    {
        // The object id must be 1 to 256 characters, and the volume binding may be null or at most
        // 128 characters.
        if (i is not { } value || string.IsNullOrEmpty(value.ObjectId) || value.ObjectId.Length > 256 ||
            (value.VolumeBinding is not null && value.VolumeBinding.Length > 128))
            throw Invalid();
    }
    private static void ValidateObservation(StorageObservation? o)
    {
        if (o is null || !Enum.IsDefined(o.Compression) || !Enum.IsDefined(o.Efs))
            throw Invalid();
        ValidateIdentity(o.Identity);
        if (o.Ineligible is not null) ValidateProblem(o.Ineligible);
    }
    private static void ValidateProblem(StorageProblem? p)
    {
        // The message may be empty but not null, and it is capped at 2000 characters.
        if (p is null || !Enum.IsDefined(p.Kind) || string.IsNullOrEmpty(p.Code) ||
            p.Code.Length > 128 || p.Message is null ||
            p.Message.Length > 2000)
            throw Invalid();
    }
    /// <summary>
    /// Every protocol break uses this one exception type, which Read's filter catches.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The storage history does not form a valid, bounded sequence.");

    internal static void ValidateTree(JsonElement root)
    {
        // A budget of 8192 nodes is shared across the whole tree, and each object, array or value
        // costs one.
        var remaining = 8192;
        Walk(root);

        void Walk(JsonElement value)
        {
            if (--remaining < 0) throw Invalid();
            if (value.ValueKind == JsonValueKind.Object)
            {
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var property in value.EnumerateObject())
                {
                    // Each object may hold at most 128 properties, and duplicate names, compared
                    // ordinally, are rejected.
                    if (names.Count >= 128 || !names.Add(property.Name))
                        throw Invalid();
                    Walk(property.Value);
                }
            }
            else if (value.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in value.EnumerateArray())
                    Walk(item);
            }
        }
    }
    /// <summary>
    /// T is the record type, V the schema, Q the sequence number, and Data the payload, which is
    /// kept raw until its type is known.
    /// </summary>
    internal sealed record StorageEnvelope(string T, int V, long Q, Guid Job, JsonElement Data);
}
