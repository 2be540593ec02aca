/*
 * Resolves an analysed path into a branch of its live root folder. When a file (or, with
 * selectFolder, a folder) is included, it is first checked, kept as the persisted child and
 * replaced by its parent. The walk then reads parents through the read callback until it reaches
 * the entry with ParentId 0. The result is a BranchSelection holding the matched root binding, the
 * root's component, the intermediate folders ordered from the root downward, and the child. Any
 * missing evidence or mismatch stops the walk with an exception.
 */
using System.Linq;
using System.Runtime.InteropServices;
using LanteZo.Core.Analysis;

namespace LanteZo.App.Services;

internal sealed partial class AnalysisIndexedAcquisition : IAsyncDisposable
{
   // Selects either a direct child's qualified parent or a tree branch's every recorded parent
   // to its containing live folder.
   static async Task<BranchSelection> GetBranchSelectionAsync(
      AnalysisPathMetadata path,
      bool includeFile,
      bool selectFolder,
      IReadOnlyList<RootBinding> roots,
      Func<ulong, CancellationToken, Task<AnalysisPathMetadata>> read,
      CancellationToken cancellation)
   {
      AnalysisPathMetadata? persistedChild = null;
      // The child step runs only when includeFile is set, for any file, or for a directory when
      // selectFolder is also set.
      if (includeFile && (path.Kind == AnalysisKind.File || selectFolder && path.Kind == AnalysisKind.Directory))
      {
         var file = path.Kind == AnalysisKind.File;
         if (path.ParentId == 0)
            throw new NotSupportedException(file
               ? "Reveal this file from an analysis of its containing folder."
               : "This is a scanned folder itself. Analyze the folder that holds it to select it there.");
         // Persisted scan ids are allocated in depth-first preorder, so proper ancestors precede
         // the child. The final parent/root proof below still prevents a crafted cycle or remap.
         if (path.ParentId >= path.Id || !path.IncludedByPolicy ||
             path.MetadataState != MeasurementState.Available || path.Cloud == true ||
             path.ObservedIdentity is null || path.Times?.CreatedUtc is not { } created ||
             path.Times.CreatedPrecisionTicks is not { } precision)
            throw new NotSupportedException(file
               ? "The file lacks verified identity and creation-time evidence."
               : "The folder lacks verified identity and creation-time evidence.");
         // When RawName is absent, it is rebuilt from Name and NameEncoding so the child always
         // carries raw name bytes.
         persistedChild = !path.RawName.IsDefaultOrEmpty
            ? path
            : path with
            {
               RawName = ImmutableCollectionsMarshal.AsImmutableArray(
                  AnalysisRawNames.Encode(path.NameEncoding, path.Name).ToArray())
            };
         // The parent must belong to the same scan root as the child, otherwise the source is
         // treated as changed.
         var previousRoot = path.RootId;
         path = await read(path.ParentId, cancellation).ConfigureAwait(false);
         if (path.RootId != previousRoot)
            throw new AnalysisSourceChangedException();
      }
      // SingleOrDefault also throws if two bindings share this root id.
      var root = roots.SingleOrDefault(root => root.Id == path.RootId);
      if (root is null || root.Scheme != "file" || root.Kind != AnalysisKind.Directory ||
          root.Assurance != IdentityAssurance.Strong ||
          root.Disposition != AnalysisRootDisposition.Qualified ||
          root.ObservedObjectIdentity is null || root.SourceIdentity is null)
         throw new NotSupportedException("This location has no qualified live folder binding.");
      var ancestry = new List<AnalysisBranchComponent>();
      while (true)
      {
         // Each pass reads one more parent, so cancellation is checked before every step.
         cancellation.ThrowIfCancellationRequested();
         if (path.RootId != root.Id ||
             path.Kind != AnalysisKind.Directory || !path.IncludedByPolicy ||
             path.MetadataState != MeasurementState.Available || path.Cloud == true ||
             path.ObservedIdentity is null || path.Times?.CreatedUtc is not { } created ||
             path.Times.CreatedPrecisionTicks is not { } precision)
            throw new NotSupportedException("This branch lacks verified identity and creation-time evidence.");
         var component = new AnalysisBranchComponent(
            path.Name, path.ObservedIdentity, created, precision);
         if (path.ParentId == 0)
         {
            // The live root, not the scan-time root, terminates this proof.
            if (path.ObservedIdentity != root.ObservedObjectIdentity)
               throw new AnalysisSourceChangedException();
            // Components were collected from the child upward; reversing puts them root-first. For
            // example, a chain 10→6→3→1 collects [6, 3] and returns [3, 6], with folder 1 as the
            // root component.
            ancestry.Reverse();
            // Validation runs only when there are intermediate folders, and the rules depend on
            // whether the platform is Windows.
            if (ancestry.Count > 0)
               AnalysisBranchComponent.Validate(ancestry, OperatingSystem.IsWindows());
            return new BranchSelection(root, component, ancestry.ToArray(), persistedChild);
         }
         // The walk stops after 48 intermediate folders, so it cannot run without bound.
         if (ancestry.Count >= 48 ||
             // Preorder ids are monotonic; this also prevents parent cycles in crafted metadata.
             path.ParentId >= path.Id)
            throw new NotSupportedException("This branch exceeds the qualified ancestry limit.");
         var raw = AnalysisRawNames.Encode(path.NameEncoding, path.Name);
         // A stored raw name must equal the re-encoded display name byte for byte, so the folder
         // can be found again by that name.
         if (!path.RawName.IsDefaultOrEmpty && !path.RawName.AsSpan().SequenceEqual(raw))
            throw new NotSupportedException("The branch has a raw name that cannot be reopened losslessly.");
         ancestry.Add(component);
         path = await read(path.ParentId, cancellation).ConfigureAwait(false);
      }
   }
}
