/*
 * Turns a reviewed set of leases and a transform request into a fixed plan with one entry per
 * lease, each carrying a bit mask of the request roots mapped to it. For the existing-descendants
 * scope, it opens a traversal per lease and records as parent another live directory lease found
 * in that root's held ancestor chain. Inspection failures become a per-root problem instead of
 * aborting the build. A final pass breaks any parent cycle, so AncestorSources can safely walk
 * parent links to union masks.
 */
using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>
/// PinIndex is the lease position, and Sources has bit n set for request root n. ParentPin is null
/// when no overlapping lease was found or when Problem is set.
/// </summary>
internal sealed record StorageExecutionRoot(int PinIndex, ulong Sources, int? ParentPin, StorageProblem? Problem);

internal sealed class StorageExecutionPlan
{
    internal ImmutableArray<StorageExecutionRoot> Roots { get; }
    private StorageExecutionPlan(ImmutableArray<StorageExecutionRoot> roots) => Roots=roots;

    internal static StorageExecutionPlan Build(StorageReviewOwner owner,StorageTransformRequest request,
        Func<IStorageReviewLease,IStorageTraversal> open,Action checkpoint,CancellationToken ct)
    {
        var leases=owner.Leases;
        // Both counts are capped at 64 because source positions become bits in a ulong. C# masks
        // the shift count, so a 65th root would wrap onto bit 0.
        if(leases.Length is<1 or>64
            || request.Roots.IsDefaultOrEmpty || request.Roots.Length>64
            || !Enum.IsDefined(request.Scope))
            throw new InvalidOperationException("The execution scope exceeds its reviewed root bound.");
        var masks=new ulong[leases.Length];var indexes=new Dictionary<StorageObjectIdentity,int>();
        for(int source=0;source<request.Roots.Length;source++)
        {
            var root=request.Roots[source];
            // Roots must appear in source order, and each must name an in-range lease with the
            // same identity. Example: roots mapped to pins 1, 0 and 1 give masks pin0=0b010 and
            // pin1=0b101.
            if(root.SourceIndex!=source||root.PinIndex<0||root.PinIndex>=leases.Length
                || root.Observation.Identity!=leases[root.PinIndex].Observation.Identity)
                throw new InvalidOperationException("The execution roots do not match their reviewed owners.");
            masks[root.PinIndex]|=1UL<<root.SourceIndex;
        }
        // Dictionary.Add throws on a repeated identity, so two leases over the same object fail
        // the build.
        for(int index=0;index<leases.Length;index++) indexes.Add(leases[index].Observation.Identity,index);
        // A lease that no root maps to would carry a Sources value of 0.
        if(masks.Any(static mask=>mask==0)) throw new InvalidOperationException("Every reviewed pin needs an original source mapping.");
        var roots=new StorageExecutionRoot[leases.Length];
        for(int index=0;index<leases.Length;index++)
        {
            // The checkpoint and cancellation are tested once per lease, before any traversal is
            // opened.
            checkpoint();ct.ThrowIfCancellationRequested();
            int? parent=null;StorageProblem? problem=null;
            if(request.Scope==StorageScope.SelectedObjects) roots[index]=new StorageExecutionRoot(index,masks[index],null,null);
            else
            {
                try
                {
                    // The traversal is disposed at the end of the try, whether inspection succeeds
                    // or throws.
                    using var traversal=open(leases[index]);
                    if(!leases[index].IsAlive || traversal.Root.Identity!=leases[index].Observation.Identity)
                        throw InvalidAncestry("The reviewed root changed during overlap inspection.");
                    if(request.Scope==StorageScope.ExistingDescendants)
                    {
                        var chain=traversal.RootAncestors(ct)??throw InvalidAncestry("The held ancestor chain is unavailable.");
                        // Chains longer than 63 are rejected up front. The counter in the loop
                        // repeats the check, and the ancestors>chain.Count test catches a chain
                        // that grows while it is being enumerated.
                        if(chain.Count>63)
                            throw InvalidAncestry("The reviewed ancestry exceeds the 64-level limit.");
                        var seen=new HashSet<StorageObjectIdentity>();int ancestors=0;
                        foreach(var identity in chain)
                        {
                            if(++ancestors>63 || ancestors>chain.Count
                                || identity is null || string.IsNullOrEmpty(identity.ObjectId)
                                || identity.ObjectId.Length>256
                                || (identity.VolumeBinding is string volume
                                    && volume.Length>128)
                                || identity==traversal.Root.Identity || !seen.Add(identity)
                                || identity.Volume!=traversal.Root.Identity.Volume
                                || identity.VolumeBinding!=traversal.Root.Identity.VolumeBinding)
                                throw InvalidAncestry("The held ancestry is inconsistent with its reviewed volume and root.");
                            // Only live directory leases can become parents. If several ancestors
                            // match, the last one enumerated wins.
                            if(indexes.TryGetValue(identity,out int ownerIndex) && leases[ownerIndex].IsAlive
                                && leases[ownerIndex].Observation.IsDirectory) parent=ownerIndex;
                        }
                        if(ancestors!=chain.Count) throw InvalidAncestry("The held ancestor chain changed during inspection.");
                    }
                }
                catch(StorageInspectionException e){problem=e.Problem;}
                catch(UnauthorizedAccessException e){problem=new StorageProblem(StorageReasonKind.PermissionOrPolicy,"root-access",
                    "The reviewed root could not be opened: "+Bounded(e.Message),true);}
                catch(IOException e){problem=new StorageProblem(StorageReasonKind.TransientFailure,"root-open",
                    "The reviewed root could not be opened: "+Bounded(e.Message),true);}
                catch(NotSupportedException e){problem=new StorageProblem(StorageReasonKind.LanteZoBoundary,"root-traversal",
                    "The reviewed root traversal is unavailable: "+Bounded(e.Message),true);}
                // A root with a problem stays in the plan but gets no parent, so it cannot inherit
                // other roots' sources.
                roots[index]=new StorageExecutionRoot(index,masks[index],problem is null?parent:null,problem);
            }
        }
        for(int index=0;index<roots.Length;index++)
        {
            // Follows parent links from each root, and a repeated index means a cycle. Every root
            // visited on that walk, including any that only lead into the cycle, loses its parent
            // and gets an identity-changed problem.
            var seen=new HashSet<int>();int? step=index;
            while(step!=null)
            {
                if(!seen.Add(step.Value))
                {
                    foreach(var visited in seen) roots[visited]=roots[visited] with
                    {ParentPin=null,Problem=new StorageProblem(StorageReasonKind.IdentityChanged,"overlap-changed",
                        "Selected-root ancestry changed between held inspections; review the scope again.",true)};
                    break;
                }
                step=roots[step.Value].ParentPin;
            }
        }
        // This is checked after all inspections, so no plan is returned once the owner retired
        // mid-build.
        if(!owner.IsAlive) throw new InvalidOperationException("The reviewed lifetime owner retired during overlap inspection.");
        return new StorageExecutionPlan(ImmutableArray.Create(roots));
    }

    /// <summary>
    /// Unions the Sources of the pin and of every parent above it. For example, pin1 with parent
    /// pin0 and the masks above gives 0b111. Termination relies on Build having removed cycles.
    /// </summary>
    internal ulong AncestorSources(int pin)
    {
        ulong result=0;int? step=pin;
        while(step!=null)
        {
            result|=Roots[step.Value].Sources;
            step=Roots[step.Value].ParentPin;
        }
        return result;
    }

    /// <summary>
    /// Exception text is cut to its first 1700 characters before it is embedded in a problem
    /// message.
    /// </summary>
    private static string Bounded(string value)=>value.Length<=1700?value:value[..1700];
    /// <summary>
    /// Wraps ancestry failures so that the catches in Build turn them into a root problem rather
    /// than aborting the whole plan.
    /// </summary>
    private static StorageInspectionException InvalidAncestry(string message) =>
        new(new StorageProblem(StorageReasonKind.IdentityChanged,"overlap-inspection-failed",message,true),null);
}
