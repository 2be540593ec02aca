/*
 * Defines immutable records for a storage job's journal history: one record per storage call, and
 * a snapshot holding the job's roots, status flags, result and last call. Both records build the
 * positional shape by hand, with a constructor, init-only properties and a matching Deconstruct.
 * Optional EFS members are set only through object initializers and are left out of JSON when
 * null. The snapshot also carries a journal schema number that is written to JSON only for one
 * value.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>
/// Holds one journaled storage call: the path and identity it targeted, the observation before it,
/// the desired state, and either a disposition or a reason no call was made, plus its result.
/// </summary>
public sealed record StorageHistoryCall
{
    /// <summary>
    /// The parameter names match the property names, so serializers that bind constructor
    /// parameters by name can fill each value; the two EFS properties are set separately.
    /// </summary>
    public StorageHistoryCall(
        long Call,
        int SourceIndex,
        string Path,
        StorageObjectIdentity Identity,
        StorageObservation Before,
        StorageObservationState Desired,
        StorageCallDisposition? Disposition,
        StorageNoCallReason? NoCallReason,
        StorageMutationResult Result)
    {
        this.Call = Call;
        this.SourceIndex = SourceIndex;
        this.Path = Path;
        this.Identity = Identity;
        this.Before = Before;
        this.Desired = Desired;
        this.Disposition = Disposition;
        this.NoCallReason = NoCallReason;
        this.Result = Result;
    }

    public long Call
    {
        get;
        init;
    }

    public int SourceIndex
    {
        get;
        init;
    }

    public string Path
    {
        get;
        init;
    }

    public StorageObjectIdentity Identity
    {
        get;
        init;
    }

    public StorageObservation Before
    {
        get;
        init;
    }

    public StorageObservationState Desired
    {
        get;
        init;
    }

    public StorageCallDisposition? Disposition
    {
        get;
        init;
    }

    public StorageNoCallReason? NoCallReason
    {
        get;
        init;
    }

    public StorageMutationResult Result
    {
        get;
        init;
    }

    /// <summary>
    /// Null unless set in an initializer, and then left out of the JSON; record equality still
    /// compares it, so two calls that differ only here are not equal.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? EfsConsentId
    {
        get;
        init;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StorageEfsReviewedKey? EfsReviewedKey
    {
        get;
        init;
    }

    /// <summary>
    /// Yields only the nine constructor values, so positional deconstruction never exposes the EFS
    /// consent id or reviewed key.
    /// </summary>
    public void Deconstruct(
        out long Call,
        out int SourceIndex,
        out string Path,
        out StorageObjectIdentity Identity,
        out StorageObservation Before,
        out StorageObservationState Desired,
        out StorageCallDisposition? Disposition,
        out StorageNoCallReason? NoCallReason,
        out StorageMutationResult Result)
    {
        Call = this.Call;
        SourceIndex = this.SourceIndex;
        Path = this.Path;
        Identity = this.Identity;
        Before = this.Before;
        Desired = this.Desired;
        Disposition = this.Disposition;
        NoCallReason = this.NoCallReason;
        Result = this.Result;
    }
}

/// <summary>
/// Captures a job's history state at one point, from the journal prefix and roots through the
/// action, scope, review revision and outcome flags to the result and the last recorded call.
/// </summary>
public sealed record StorageHistorySnapshot
{
    public StorageHistorySnapshot(
        StorageJournalPrefix Prefix,
        ImmutableArray<StorageHistoryRoot> Roots,
        StorageAction? Action,
        StorageScope? Scope,
        Guid? ReviewRevision,
        bool EffectUncertain,
        bool ReviewPending,
        bool Damaged,
        bool Ended,
        bool LimitReached,
        StorageResultSnapshot Result,
        StorageHistoryCall LastCall)
    {
        this.Prefix = Prefix;
        this.Roots = Roots;
        this.Action = Action;
        this.Scope = Scope;
        this.ReviewRevision = ReviewRevision;
        this.EffectUncertain = EffectUncertain;
        this.ReviewPending = ReviewPending;
        this.Damaged = Damaged;
        this.Ended = Ended;
        this.LimitReached = LimitReached;
        this.Result = Result;
        this.LastCall = LastCall;
    }

    public StorageJournalPrefix Prefix
    {
        get;
        init;
    }

    public ImmutableArray<StorageHistoryRoot> Roots
    {
        get;
        init;
    }

    public StorageAction? Action
    {
        get;
        init;
    }

    public StorageScope? Scope
    {
        get;
        init;
    }

    public Guid? ReviewRevision
    {
        get;
        init;
    }

    public bool EffectUncertain
    {
        get;
        init;
    }

    public bool ReviewPending
    {
        get;
        init;
    }

    public bool Damaged
    {
        get;
        init;
    }

    public bool Ended
    {
        get;
        init;
    }

    public bool LimitReached
    {
        get;
        init;
    }

    public StorageResultSnapshot Result
    {
        get;
        init;
    }

    public StorageHistoryCall LastCall
    {
        get;
        init;
    }

    /// <summary>
    /// Like the EFS fields on a call, this is set only in an initializer and is omitted from JSON
    /// when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public StorageEfsConsent? EfsConsent
    {
        get;
        init;
    }

    /// <summary>
    /// Being internal and unattributed, this value is not serialized under its own name; it reaches
    /// JSON only through RetainedJournalSchema.
    /// </summary>
    internal int? JournalSchema
    {
        get;
        init;
    }

    /// <summary>
    /// JsonInclude lets the serializer use this internal property under the name journalSchema, and
    /// WhenWritingNull drops it whenever the getter returns null.
    /// </summary>
    [JsonInclude]
    [JsonPropertyName("journalSchema")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    internal int? RetainedJournalSchema
    {
        // Writes the schema only when it equals 3: a value of 3 is written as "journalSchema": 3,
        // while 2 or null reads back as null and the property is omitted.
        get => JournalSchema is 3 ? JournalSchema : null;
        // Reading JSON stores any incoming number, not just 3, into JournalSchema.
        init => JournalSchema = value;
    }

    /// <summary>
    /// Like the call record, yields only the twelve constructor values and leaves out EfsConsent
    /// and the journal schema.
    /// </summary>
    public void Deconstruct(
        out StorageJournalPrefix Prefix,
        out ImmutableArray<StorageHistoryRoot> Roots,
        out StorageAction? Action,
        out StorageScope? Scope,
        out Guid? ReviewRevision,
        out bool EffectUncertain,
        out bool ReviewPending,
        out bool Damaged,
        out bool Ended,
        out bool LimitReached,
        out StorageResultSnapshot Result,
        out StorageHistoryCall LastCall)
    {
        Prefix = this.Prefix;
        Roots = this.Roots;
        Action = this.Action;
        Scope = this.Scope;
        ReviewRevision = this.ReviewRevision;
        EffectUncertain = this.EffectUncertain;
        ReviewPending = this.ReviewPending;
        Damaged = this.Damaged;
        Ended = this.Ended;
        LimitReached = this.LimitReached;
        Result = this.Result;
        LastCall = this.LastCall;
    }
}
