namespace LanteZo.Core.FileSystem;

/// <summary>A storage transform the user can ask for: NTFS compression or EFS encryption on or off.</summary>
/// <remarks>The routes' other words for one action are aliases of it.</remarks>
public enum StorageAction
{
    Compress,
    CompressNtfs = Compress,
    Decompress,
    DisableCompression = Decompress,
    RemoveCompression = Decompress,
    EncryptEfs,
    Encrypt = EncryptEfs,
    EncryptEfsFile = EncryptEfs,
    DecryptEfs,
    Decrypt = DecryptEfs,
    DecryptEfsFile = DecryptEfs,
    ChangeFormat,
}

/// <summary>What one storage call did to one object.</summary>
public enum StorageEffect
{
    /// <summary>No call was made for this object.</summary>
    NotProcessed,
    /// <summary>The object was passed over on purpose (e.g. in use by another program).</summary>
    Skipped,
    /// <summary>The object already had the requested state.</summary>
    AlreadySatisfied,
    AlreadyAdmitted = AlreadySatisfied,
    NoChange = AlreadySatisfied,
    /// <summary>The call changed the object and the change was observed afterwards.</summary>
    Changed,
    Mutated = Changed,
    Applied = Changed,
    Completed = Changed,
    /// <summary>A call may have run but its result could not be established.</summary>
    Uncertain,
    Unverified = Uncertain,
    UnverifiedAfterPreparation = Uncertain,
    UnverifiedAfterNativeAttempt = Uncertain,
    /// <summary>The call failed, or preparation failed so that no write was attempted.</summary>
    Failed,
    NoNativeAttempt = Failed,
    PrepareFailedNoWrite = Failed,
}

/// <summary>Why a storage object was refused or failed.</summary>
public enum StorageReasonKind
{
    Unknown,
    Unsupported,
    UnsupportedFilesystem,
    WindowsLimitation,
    LanteZoBoundary,
    RefusedPath,
    NotEligible,
    Prerequisite,
    Oversized,
    ReadOnly,
    IdentityChanged,
    Changed,
    Mismatch,
    Missing,
    Unavailable,
    Busy,
    Locked,
    TransientFailure,
    PermissionOrPolicy,
    PermissionDenied,
    AccessDenied,
    Denied,
    IoFailed,
    Failed,
}

/// <summary>
/// One observed storage state (compression or EFS) of an object: established on or off, or not
/// established. The routes' other words for on and off are aliases.
/// </summary>
public enum StorageObservationState
{
    Unknown,
    Unsupported,
    /// <summary>Not compressed or not encrypted.</summary>
    Disabled,
    No = Disabled,
    Clear = Disabled,
    None = Disabled,
    /// <summary>Compressed, or encrypted (EFS, AES-256).</summary>
    Enabled,
    Yes = Enabled,
    EfsAes256 = Enabled,
}

/// <summary>How far a storage transform reaches below the selected objects.</summary>
/// <remarks>The routes' other words for the two reaches are aliases.</remarks>
public enum StorageScope
{
    /// <summary>The selected objects themselves only.</summary>
    SelectedObjects,
    TopLevelOnly = SelectedObjects,
    /// <summary>The selected objects and everything that exists inside the selected folders.</summary>
    ExistingDescendants,
    WholeSelected = ExistingDescendants,
    Selected = ExistingDescendants,
}

/// <summary>Whether the invoker's EFS key can serve an encryption.</summary>
/// <remarks>The routes' other words for a usable key, and for one that needs provider interaction, are aliases.</remarks>
public enum StorageEfsKeyState
{
    Unknown,
    /// <summary>The certificate and its private key are present and usable without interaction.</summary>
    Healthy,
    Supported = Healthy,
    Available = Healthy,
    MatchedAvailable = Healthy,
    OrdinaryCompatible = Healthy,
    /// <summary>The key exists but its provider must ask the user before it can be used.</summary>
    InteractionRequired,
    Capi = InteractionRequired,
}

/// <summary>Which CSP family holds an EFS key.</summary>
public enum StorageEfsKeyProvider
{
    Unknown,
    CapiBacked,
    CngBacked,
}

/// <summary>How the user answered the EFS key-recovery question.</summary>
public enum StorageEfsRecoveryChoice
{
    DeclaredArrangement,
    WindowsReportedExport,
    /// <summary>The name the evidence text reads for <see cref="WindowsReportedExport"/>.</summary>
    ExportPrivateKey = WindowsReportedExport,
}

/// <summary>One reviewed storage root held open from review until the transform runs.</summary>
public interface IStorageReviewLease : IDisposable
{
    StorageTarget Target { get; }
    StorageObservation Observation { get; }
    bool IsAlive { get; }
}

/// <summary>Receives the running count of a storage scope.</summary>
public interface IStorageScopeCountSink
{
    void Add(long items, long rewrittenBytes);
    void End(bool complete);
    void WaitWhilePaused(CancellationToken ct);
}
