using System.Collections.Immutable;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Jobs;

internal sealed partial class StorageTransformExecutor
{
    /// <summary>Starts the adapter's count of the reviewed scope into the job's progress; without one the
    /// totals stay unknown.</summary>
    private IDisposable? StartCount(ImmutableArray<IStorageReviewLease> pins)
    {
        job.StorageProgress.BeginCount();
        var count = adapter.StartScopeCount(pins, _request.Action, _request.Scope, job.StorageProgress);
        if (count is null) job.StorageProgress.NoCount();
        return count;
    }
}
