/*
 * Stores saved recipes in the private inventory store, one metadata entry per recipe, named from
 * the recipe's id. Limits are 64 recipes and 2 MiB of recipe payload in total. Read decodes every
 * recipe entry and fails as a whole on any oversized, undecodable or mismatched entry. ReadFor
 * narrows that result to the given session, epoch and roots. SaveNew checks limits and name
 * clashes after taking the store's catalog lock, then writes.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace LanteZo.Core.Analysis;

internal sealed class AnalysisSavedRecipes(AnalysisPrivateInventoryStore store){
 internal const int MaximumRecipes=64;
 private const int MaximumMetadataBytes=2097152;
 internal ImmutableArray<AnalysisSavedRecipe> ReadFor(SessionIdentity identity,ImmutableArray<RootBinding> roots,CancellationToken cancellation){
  // Sorted by name ignoring case, then by id, so recipes with equal names still come out in a
  // stable order.
  ArgumentNullException.ThrowIfNull(identity);return Read(store.Entries(cancellation),cancellation,out _).Where(recipe=>recipe.BelongsTo(identity,roots)).OrderBy(recipe=>recipe.Name,StringComparer.OrdinalIgnoreCase).ThenBy(recipe=>recipe.Id).ToArray().ToImmutableArray();
 }
 internal void SaveNew(AnalysisSavedRecipe recipe,SessionIdentity identity,ImmutableArray<RootBinding> roots,CancellationToken cancellation){
  // CompileFor throws unless the recipe belongs to this identity and these roots. The payload is
  // encoded before the lock is taken.
  ArgumentNullException.ThrowIfNull(recipe);ArgumentNullException.ThrowIfNull(identity);cancellation.ThrowIfCancellationRequested();recipe.CompileFor(identity,roots);var payload=recipe.Encode();
  // The counting, the clash checks and the write below all run inside the using scope that holds
  // the catalog lock handle.
  using var _=new AnalysisWorkerClose(store.OpenCatalogLock(cancellation));var names=store.Entries(cancellation);if(names.Length>=20036)throw new IOException("The private analysis store has reached its entry limit.");var recipes=Read(names,cancellation,out var bytes);
  if(recipes.Length>=MaximumRecipes)throw new IOException("The private saved recipe limit was reached.");if(payload.LongLength>MaximumMetadataBytes-bytes)throw new IOException("The private saved recipe byte limit was reached.");
  // Names clash only within the same session and epoch and are compared ignoring case. A repeated
  // id is refused outright.
  if(recipes.Any(stored=>stored.Id==recipe.Id||(stored.Session==recipe.Session&&stored.Epoch==recipe.Epoch&&stored.Name.Equals(recipe.Name,StringComparison.OrdinalIgnoreCase))))throw new IOException("Choose a different recipe name for these captured observations.");
  store.WriteMetadataNew(AnalysisPrivateNames.Recipe(recipe.Id),payload,cancellation);
 }
 private ImmutableArray<AnalysisSavedRecipe> Read(string[] names,CancellationToken cancellation,out int bytes){
  // Entries whose names are not recipe names are skipped. Each payload's length is added to bytes,
  // which SaveNew uses for its byte budget, and the decoded id must equal the id taken from the
  // entry name.
  var builder=ImmutableArray.CreateBuilder<AnalysisSavedRecipe>();bytes=0;foreach(var name in names){cancellation.ThrowIfCancellationRequested();if(!AnalysisPrivateNames.TryRecipe(name,out var id))continue;if(builder.Count>=MaximumRecipes)throw new InvalidDataException("The private saved recipe limit was reached.");var payload=store.ReadMetadata(name,cancellation,AnalysisSavedRecipe.MaximumBytes);if(payload.Length>MaximumMetadataBytes-bytes)throw new InvalidDataException("The private saved recipe byte limit was reached.");bytes+=payload.Length;var recipe=AnalysisSavedRecipe.Decode(payload);if(recipe.Id!=id)throw new InvalidDataException("The saved recipe and its generated name have different identities.");builder.Add(recipe);}return builder.ToImmutable();
 }
}
