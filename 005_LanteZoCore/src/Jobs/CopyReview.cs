namespace LanteZo.Core.Jobs;

/// <summary>
/// What a copy left unsettled: each <see cref="Incomplete"/> one names a copied file whose source
/// no longer answers — not merely absent, but a source whose identity, mount instance, authority,
/// or content changed underfoot, so what remains is only the copy LanteZo made and must not be
/// mistaken for the file the user asked to move — plus any <see cref="Differing"/> caught by
/// verification. <see cref="LimitReached"/> means the bounded caps on those lists ran out before
/// the tree did, so refusing only because a list is full would turn completed work into a failed
/// verification; the Incomplete path is used instead, and recovery — which re-checks precisely —
/// answers what is actually owed. The Incomplete paths are atomic, so refusing to delete never
/// destroys the only surviving object.
/// </summary>
public sealed record CopyReview(
    IReadOnlyList<IncompleteCopy> Incomplete,
    IReadOnlyList<string> Differing,
    bool LimitReached);
