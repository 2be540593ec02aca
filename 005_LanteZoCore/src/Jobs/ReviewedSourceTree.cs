using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;

namespace LanteZo.Core.Jobs;

/// <summary>A capability-bound tree whose content bytes must decrypt for the same key.</summary>
public sealed record ReviewedSourceTree(FileTreeReview Tree, ResourceProvider Provider);
