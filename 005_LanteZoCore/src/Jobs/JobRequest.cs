using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using LanteZo.Core.Operations;
using LanteZo.Core.Edit;
using LanteZo.Core.Tools;
using LanteZo.Core.Verification;

namespace LanteZo.Core.Jobs;

/// <summary>
/// One intent to run, fully described by the requesting component. The queue validates it, applies any
/// reviewed talk-back changes, groups it, and executes it.
/// </summary>
public sealed class JobRequest
{
    /// <summary>Archive extraction plan; the queue passes operation-wide expected state to each leaf.</summary>
    public ArchivePlan? Archive { get; init; }

    /// <summary>Elevated test source for a reviewed account archive.</summary>
    public string? ArchiveTestProviderScheme { get; init; }

    /// <summary>Official full-module publisher plan; requires the exact official channel and administrator approval.</summary>
    public ElevationPlan? Elevation { get; init; }

    /// <summary>Internal exact sanctioned retained-edit upload source. Never accepted from external callers.</summary>
    internal IRetainedEditUpload? EditUpload { get; init; }

    /// <summary>Internal one-retry authorization for an object proven newly inaccessible to-admin.</summary>
    internal bool EditRecreateApproved { get; init; }

    /// <summary>Queue-generated exact reflection of a completed specials step. Never accepted externally.</summary>
    internal bool AdministratorFileRetry { get; init; }

    /// <summary>The non-empty what-if materialization exposed to the UI/API boundary.</summary>
    public UndoPlan? UndoPlan { get; init; }

    /// <summary>Operation kind this request asks for.</summary>
    public required JobKind Kind { get; init; }

    /// <summary>The files or folders the job applies to. Empty for kinds that don't take sources.</summary>
    public IReadOnlyList<ItemRef> Sources { get; init; } = [];

    /// <summary>Destination container for two-pane kinds. Moves, copies, and path-based sets pass it.</summary>
    public Location? Destination { get; init; }

    /// <summary>Reviewed destination leaf name for one-source generalized copies.</summary>
    public string? NewName { get; init; }

    /// <summary>How it interacts with the ordinary queue.</summary>
    public QueueMode Mode { get; init; }

    /// <summary>Options that apply to transfer kinds.</summary>
    public TransferOptions Options { get; init; } = new();

    /// <summary>Optional requester prose; the queue writes a truthful fallback when this is absent.</summary>
    public string? Description { get; init; }

    /// <summary>Attribute changes for <see cref="JobKind.SetAttributes"/>.</summary>
    public AttributeChangeSet? Attributes { get; init; }

    /// <summary>Whether independent attribute steps are shown and executed in displayed order.</summary>
    public bool IndependentSteps { get; init; }

    /// <summary>Storage transform for <see cref="JobKind.TransformStorage"/>.</summary>
    public StorageTransformRequest? StorageTransform { get; init; }

    /// <summary>The optional operation the user reviewed before pressing OK. Never set by a requester.</summary>
    public RegistryChange? Registry { get; init; }

    /// <summary>
    /// Every step has a reviewed, existing, unrelated resolving name. Standard coverage only; never
    /// satisfies Fast because that grading uses name + size alone.
    /// </summary>
    public bool OnlyAsCompared { get; init; }

    /// <summary>Local no-overwrite destination names chosen from one listing snapshot, by source.</summary>
    public IReadOnlyDictionary<ItemRef, IReadOnlyList<string>>? ResolvingNames { get; init; }

    /// <summary>Exact local source files the initiator reviewed; a change goes to talk-back.</summary>
    public IReadOnlyDictionary<ItemRef, (long Size, long Ticks)>? ExpectedTargets { get; init; }

    /// <summary>Exact reviewed target or archive-member contents, by the same refs.</summary>
    public IReadOnlyDictionary<ItemRef, SourcePathReview>? ExpectedSources { get; init; }

    /// <summary>The interrupted job this transfer continues; its journal is ended once this one succeeds.</summary>
    internal InterruptedJob? ContinuationOf { get; init; }

    /// <summary>The destination leaf to create, when its absence was reviewed; otherwise its expected state.</summary>
    public DestinationPathReview? ExpectedDestinationPath { get; init; }

    /// <summary>Provider destination identity the initiator reviewed.</summary>
    public string? ExpectedProviderDestinationIdentity { get; init; }

    /// <summary>Exact destination child names and kinds checked before replacing or merging.</summary>
    public IReadOnlyDictionary<string, DestinationPathReview>? ExpectedDestinationChildren { get; init; }

    /// <summary>Reviewed absent destination directories; these never use the generic child-absence proof.</summary>
    public IReadOnlySet<string>? ExpectedAbsentDestinationDirectories { get; init; }

    /// <summary>Undeleted source files proven directories, checked so a list is not followed through a reused leaf.</summary>
    public IReadOnlyDictionary<string, SourcePathReview>? ExpectedSourceDirectories { get; init; }

    /// <summary>Reviewed source entries and kinds; drift between review and queue execution fails closed.</summary>
    public IReadOnlyDictionary<string, SourcePathReview>? ExpectedSourceEntries { get; init; }

    /// <summary>Reviewed direct children of undeleted source directories; a delete may add one reviewed trash entry.</summary>
    public IReadOnlyDictionary<string, IReadOnlySet<string>>? ExpectedSourceChildren { get; init; }

    /// <summary>Whether a local directory/reparse result (or a metadata-bearing file result) must be directly observed.</summary>
    public bool RequireResultSourceMetadata { get; init; }

    /// <summary>Whether deleting each parent directory proves and condemns the source listing handle.</summary>
    public bool RequireSourceListingRevision { get; init; }

    /// <summary>Whether a remote destination symlink's target is existing and directly writable.</summary>
    public bool RequireRemoteDestinationDirectory { get; init; }

    /// <summary>Reviewed depth/reparse tree contents; no scan occurs in execution.</summary>
    public IReadOnlyDictionary<ItemRef, ReviewedSourceTree>? ExpectedSourceTrees { get; init; }

    /// <summary>The detailed inventory the initiator reviewed; a change aborts the job for a new listing.</summary>
    public IReadOnlyDictionary<ItemRef, FolderContents>? ExpectedContents { get; init; }

    /// <summary>Names for rename-in-place, one per source in the same order.</summary>
    public IReadOnlyList<string>? NewNames { get; init; }

    /// <summary>Link creation/target details.</summary>
    public LinkOptions? Link { get; init; }

    /// <summary>Exact file target/snapshot the link kind may create or repoint; the executor adds no category rule.</summary>
    public ContentRevision? ExpectedTarget { get; init; }

    /// <summary>SHA-256 of the exact reviewed regular-file target, required for a symbolic link.</summary>
    public string? ExpectedTargetSha256 { get; init; }

    /// <summary>Shell invocations for content-editing kinds.</summary>
    public IReadOnlyList<ApplyInvocation>? Invocations { get; init; }

    /// <summary>Whether benign ignore-missing already recorded in earlier reporting remains queue state, not final review.</summary>
    public bool IgnoreMissing { get; init; }

    /// <summary>Extended registry changes, one per step. Each shows the key, the value, names and the new data.</summary>
    public IReadOnlyList<RegistryChange> RegistryChanges { get; init; } = [];

    /// <summary>Comparison rendering opened by the Compare kind.</summary>
    public ComparedLines? ComparedBeside { get; init; }
}
