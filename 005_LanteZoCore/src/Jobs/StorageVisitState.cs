using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

/// <summary>Immutable, owner-safe visit evidence.</summary>
internal readonly record struct StorageVisitState(ulong Owners, StorageEffect? Effect,
    bool Live, bool SubtreeComplete);
