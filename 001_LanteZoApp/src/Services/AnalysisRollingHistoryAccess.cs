/*
 * Opens the rolling analysis history store, either for normal use or for review, on the I/O
 * scheduler for the history directory's device. Both routes give the store the same factory. It
 * opens the history directory as a private directory and opens a backend on the snapshots
 * directory only to compare against it. It refuses when the two match. On success the snapshot
 * backend is closed and the private directory is handed to the store; on failure the finally block
 * closes whatever is still held.
 */
using LanteZo.Core.Analysis;
using LanteZo.Core.FileSystem;
using LanteZo.Platform.Windows;

namespace LanteZo.App.Services;

internal static class AnalysisRollingHistoryAccess
{
    internal static Task<OwnedAnalysisStore> OpenAsync(AppServices services, CancellationToken cancellation)
        => OpenCoreAsync(services, cancellation, review: false);

    internal static Task<OwnedAnalysisStore> OpenReviewAsync(AppServices services, CancellationToken cancellation)
        => OpenCoreAsync(services, cancellation, review: true);

    private static Task<OwnedAnalysisStore> OpenCoreAsync(AppServices services, CancellationToken cancellation, bool review)
    {
        string path = services.Paths.AnalysisHistoryDirectory;
        // When review is false this uses OpenRollingAsync; otherwise control falls through to
        // OpenRollingReviewAsync with the same factory body.
        if (!review)
            return OwnedAnalysisStore.OpenRollingAsync(services.Io, PathUtil.GetDeviceKey(path), () =>
            {
                AnalysisPrivateDirectory? directory = null;
                IAnalysisBackend? root = null;
                try
                {
                    directory = OperatingSystem.IsWindows()
                        ? new WindowsAnalysisPrivateDirectory(Path.GetDirectoryName(path)!, Path.GetFileName(path))
                        : new UnixAnalysisPrivateDirectory(Path.GetDirectoryName(path)!, Path.GetFileName(path));
                    root = OperatingSystem.IsWindows()
                        ? new Platform.Windows.Analysis.WindowsAnalysisBackend(services.Paths.AnalysisSnapshotsDirectory)
                        : new UnixAnalysisBackend(services.Paths.AnalysisSnapshotsDirectory);
                    // A match means the history path is the snapshots directory, so rolling
                    // history is refused the right to share it.
                    if (directory.MatchesRoot(root)) throw new IOException("Rolling history cannot use the named-analysis directory.");
                    // Nulling root before closing it keeps the finally block from closing it a
                    // second time.
                    IAnalysisBackend closing = root;
                    root = null;
                    AnalysisIo.CloseOnWorker(closing);
                    // Clearing directory passes ownership to the store, so the finally block
                    // leaves it open.
                    AnalysisPrivateDirectory private_ = directory;
                    directory = null;
                    return private_;
                }
                finally
                {
                    // The nested finally still closes the directory if closing the root throws.
                    try { if (root is not null) AnalysisIo.CloseOnWorker(root); }
                    finally { if (directory is not null) AnalysisIo.CloseOnWorker(directory); }
                }
            }, cancellation);
        return OwnedAnalysisStore.OpenRollingReviewAsync(services.Io, PathUtil.GetDeviceKey(path), () =>
        {
            AnalysisPrivateDirectory? directory = null;
            IAnalysisBackend? root = null;
            try
            {
                directory = OperatingSystem.IsWindows()
                    ? new WindowsAnalysisPrivateDirectory(Path.GetDirectoryName(path)!, Path.GetFileName(path))
                    : new UnixAnalysisPrivateDirectory(Path.GetDirectoryName(path)!, Path.GetFileName(path));
                root = OperatingSystem.IsWindows()
                    ? new Platform.Windows.Analysis.WindowsAnalysisBackend(services.Paths.AnalysisSnapshotsDirectory)
                    : new UnixAnalysisBackend(services.Paths.AnalysisSnapshotsDirectory);
                if (directory.MatchesRoot(root)) throw new IOException("Rolling history cannot use the named-analysis directory.");
                IAnalysisBackend closing = root;
                root = null;
                AnalysisIo.CloseOnWorker(closing);
                AnalysisPrivateDirectory private_ = directory;
                directory = null;
                return private_;
            }
            finally
            {
                try { if (root is not null) AnalysisIo.CloseOnWorker(root); }
                finally { if (directory is not null) AnalysisIo.CloseOnWorker(directory); }
            }
        }, cancellation);
    }
}
