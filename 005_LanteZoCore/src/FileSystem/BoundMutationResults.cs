using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace LanteZo.Core.FileSystem;

// Move, replace, and delete share one rule: a direct basename (a child name, not a path) whose
// identity has been Bound or proven matches before the change, and the recorded identity matches
// after. Files and folders take the same path; the only differences are the API a directory-free
// parent requires and the atomic exchange a replacement uses.

public sealed record BoundReplacement(
    bool Published, bool Changed, string RetainedPath = null, string Reason = null,
    IOException InUse = null)
{
    /// <summary>
    /// Deliberately discarded by policy — the incumbent was Unproven, so nothing was at risk and
    /// the connector treats this as clear rather than as a fault. Kept distinct from a genuine
    /// UnsafeToRun so a caller does not conflate "source lost" with "policy declined".
    /// </summary>
    public bool KeptByDesign { get; init; }

    /// <summary>Sha256 of the substituted retired member read back from its retained name, when published.</summary>
    public string RetainedIdentity { get; init; }
}

/// <summary>
/// What a file must still prove after the consent it was reviewed under, in the one currency both
/// tools can reproduce. <c>Sha256</c> is the whole comparison rule — a size-and-timestamp pair is a
/// metadata claim another writer forges while replacing the bytes. <c>Length</c> and
/// <c>ModifiedUtc</c> are diagnostics; <c>ModifiedUtc</c> is never compared, precisely because a
/// move rewrites the very timestamp it would look at.
/// </summary>
public sealed record ReviewedMoveContent(string Sha256, long Length, DateTime ModifiedUtc);

/// <summary>
/// Deleted and Changed are separate flags, so a refused deletion can still report that the target
/// changed since review, with Reason saying why.
/// </summary>
public sealed record BoundDeletion(bool Deleted, bool Changed, string Reason = null);

/// <summary>
/// What a review may promise about an object's filesystem-assigned binding — directories as well as
/// files — before the move it approved. Including directories is what closes the ancestor-swap
/// acceptance window: an object a reviewer approved must not arrive as a different one because its
/// PARENT was swapped after the review, whether or not the object was opened under it.
/// </summary>
public sealed record ReviewedMoveBinding(
    string SourceIdentity, string SourceParentIdentity, string DestinationParentIdentity);

public sealed record BoundMove(bool Moved, bool Changed, string Reason = null)
{
    /// <summary>
    /// Not a positional parameter, so it defaults to false unless set in an initializer, and
    /// Deconstruct does not return it.
    /// </summary>
    public bool Uncertain { get; init; }
}

/// <summary>
/// Holds both the filesystem binding (Identity) and the content digest (Sha256, Length), the two
/// things the shared rule requires to still match.
/// </summary>
public sealed record BoundDeletionEntry(
    string Path, string Identity, bool IsDirectory, bool IsLink, string Sha256, long Length);
