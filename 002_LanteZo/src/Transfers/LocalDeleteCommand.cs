/*
 * Records describe a local delete request and the per-root counts gathered for it, and a summary
 * class adds those roots up, recomputing every total from Roots on each read.
 */
using LanteZo.Core;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
namespace LanteZo.Transfers;

public sealed record LocalDeleteInput(bool Permanent, bool IncludeHidden = false);

public sealed record LocalDeleteRoot(
    string Path,
    LocalDeleteRootKind Kind,
    long Bytes,
    long Files,
    long Folders,
    long Links,
    long Other,
    bool Partial,
    int Mounts,
    int Unreadable,
    string? TrashProblem)
{
    /// <summary>
    /// Set through init rather than the constructor, so it stays zero when the creator leaves it
    /// out.
    /// </summary>
    public int Unaddressable { get; init; }
}

public sealed class LocalDeleteReview
{
 internal LocalDeleteReview(LocalDeleteDraft draft,int revision,LocalDeleteInput input,int rootCount,string? problem,IReadOnlyList<LocalDeleteRoot>? roots=null,IReadOnlyDictionary<ItemRef,SourcePathReview>? sources=null)
 {
  // A null roots list becomes an empty array, so the sums give zero and Partial gives false.
  Draft=draft;Revision=revision;Input=input;RootCount=rootCount;Problem=problem;Roots=roots??Array.Empty<LocalDeleteRoot>();Sources=sources;
 }
 internal LocalDeleteDraft Draft{get;}
 internal IReadOnlyDictionary<ItemRef,SourcePathReview>? Sources{get;}
 public Guid CaptureId=>Draft.CaptureId;public int Revision{get;}public LocalDeleteInput Input{get;}public int RootCount{get;}public string? Problem{get;}public IReadOnlyList<LocalDeleteRoot> Roots{get;}
 /// <summary>
 /// A root counts as trashable only when its TrashProblem is null.
 /// </summary>
 public int TrashableCount=>Roots.Count(root=>root.TrashProblem==null);
 public long Bytes=>Roots.Sum(root=>root.Bytes);
 public long Files=>Roots.Sum(root=>root.Files);
 public long Folders=>Roots.Sum(root=>root.Folders);
 public long Links=>Roots.Sum(root=>root.Links);
 public long Other=>Roots.Sum(root=>root.Other);
 public int Mounts=>Roots.Sum(root=>root.Mounts);
 public int Unreadable=>Roots.Sum(root=>root.Unreadable);
 public int Unaddressable=>Roots.Sum(root=>root.Unaddressable);
 public bool Partial=>Roots.Any(root=>root.Partial);
 /// <summary>
 /// Needs sources, no problem, and either a permanent delete or one trashable root; a trash delete
 /// where every root has a TrashProblem is not prepared.
 /// </summary>
 public bool IsPrepared=>Sources!=null&&Problem==null&&(Input.Permanent||TrashableCount>0);
}
