using LanteZo.Core.Listing;
using LanteZo.Core.Resources;
using LanteZo.Recovery;

namespace LanteZo.Terminal;

/// <summary>
/// The owner-thread pump the job events post to, and the small helpers the pages share.
/// </summary>
internal sealed partial class LocalTerminalSession
{
    /// <summary>
    /// Settles what the job threads queued: a rolled-back admission drops its origin, a finished
    /// job refreshes the folders it started from and releases the clipboard's move, a retired job
    /// lets go of its progress and root evidence. An exit asked for when idle then happens once no
    /// work is left.
    /// </summary>
    private void Update()
    {
        if (_disposed) return;
        while (_admissionRolledBack.TryDequeue(out var rolledBack))
        {
            _origins.TryRemove(rolledBack, out _);
            _referenceMoveOrigins.TryRemove(rolledBack, out _);
        }

        while (_finished.TryDequeue(out var job))
        {
            ClipboardJobFinished(job);
            ReopenArchiveViews(job.Request.Archive);
            // A move out of a set points the set's references at the moved items before its panel is read again.
            if (_referenceMoveOrigins.TryRemove(job, out var moved)) FollowMovedResultReferences(job, moved);
            if (_origins.TryRemove(job, out var origin)) RefreshWhenShown(origin.Panel);
            // The folders a job took from or wrote to may be on show in either panel, and so may those
            // an Undo removed items from or put them back in.
            foreach (var panel in _panels)
                if (!ReferenceEquals(panel, origin.Panel) && panel.Location is { } shown
                    && (shown.Equals(origin.Parent) || job.Request.Destination is { } destination && shown.Equals(destination)
                        || job.Request.UndoPlan?.Steps.Any(step => ShowsFolderOf(panel, step.From) || ShowsFolderOf(panel, step.To)) == true))
                    RefreshWhenShown(panel);
        }

        while (_retired.TryDequeue(out var retired))
        {
            _operationProgress.Remove(retired);
            if (_rootEvidence.Remove(retired, out var evidence)) evidence.Dispose();
        }

        FlushDeferredRefreshes();
        if (Volatile.Read(ref _exitWhenIdle) && !HasActiveWork)
        {
            StopRequested?.Invoke();
            return;
        }
        Changed?.Invoke();
    }

    /// <summary>Whether the panel lists the local folder that holds <paramref name="path"/>.</summary>
    private static bool ShowsFolderOf(ListingModel panel, string path) =>
        panel.Location is { IsFileSystem: true } shown && Path.GetDirectoryName(path) is { } folder
        && LanteZo.Core.FileSystem.PathUtil.SafetyComparer.Equals(Path.TrimEndingDirectorySeparator(shown.Path), folder);

    /// <summary>Whether the top page's submitting key asks first right now.</summary>
    private bool WouldAsk(PageEntry top) =>
        top.AskFirst && Submits(top.Page) && ReadyToSubmit(top.Page) && CanSubmitNow(top.Page);

    /// <summary>A status from work that ends after its page may be gone; nothing once the session is.</summary>
    private void TryStatus(string text)
    {
        if (_disposed) return;
        _status = text;
        Changed?.Invoke();
    }

    /// <summary>Runs work from another thread on the owner's, unless the session has ended, then repaints.</summary>
    private void AppOn(Action action) => _owner.TryPost(() =>
    {
        if (_disposed) return;
        action();
        Changed?.Invoke();
    });

    /// <summary>Hands a background result to the owner thread, as <see cref="AppOn"/>.</summary>
    private void PostWork(Action action) => AppOn(action);

    /// <summary>
    /// Opens a recovery location off the owner thread, then runs <paramref name="then"/> on it; a
    /// failure shows as the status.
    /// </summary>
    private void SpinScan(Action open, Action then)
    {
        try
        {
            open();
            AppOn(then);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            AppOn(() => _status = error.Message);
        }
    }

    /// <summary>One tab's label in its panel's header, its folder name cut to <paramref name="cells"/>; the shown tab in brackets.</summary>
    private string TabText(int side, int index, int cells)
    {
        var location = _tabs[side][index].Listing.Location;
        // The root of an image or an archive is named after its file.
        var name = location is null ? "?" : Path.GetFileName(Path.TrimEndingDirectorySeparator(location.Path)) is { Length: > 0 } leaf
            ? leaf : location is { Path: "", Container: { } file } ? Path.GetFileName(file.Path) : location.Path;
        var text = (index + 1) + ":" + TerminalText.Cell(TerminalText.NameEvidence(name), cells).TrimEnd();
        return index == _tabIndex[side] ? " [" + text + "]" : "  " + text + " ";
    }

    /// <summary>Whether a recovery item's state is told in the warning colour: anything less than whole but a low-confidence guess.</summary>
    private static bool RecoveryStateWarns(object? tag) =>
        tag is RecoveryEntryTag { DeletedFolder: false, State: { } state } && state is not (RecoveryState.Whole or RecoveryState.Low);

    /// <summary>Whether the Help paragraph at <paramref name="index"/> holds the search pattern, in any case.</summary>
    private bool HelpParagraphMatches(int index) =>
        _helpPattern is { Length: > 0 } pattern && _helpParagraphs[index].Text.Contains(pattern, StringComparison.OrdinalIgnoreCase);

    /// <summary>Why a hotlist folder may not be reached, as shown, or null.</summary>
    private string? GuardReach(string folder) => _paths.RefusalShown(folder);

    /// <summary>Whether a probe's panel is still the active one.</summary>
    private bool SamePanel(ListingModel origin) => ReferenceEquals(origin, Active);

    /// <summary>Goes to the folder a link led to, with the name it named focused.</summary>
    private void JumpTo(string? folder, string? name)
    {
        if (folder is null)
        {
            _status = "The link leads nowhere.";
            return;
        }
        var location = Location.FileSystem(folder);
        WhenLocationAllowed(location, PanelAsNow(), () => NavigateActive(location, name));
    }

    /// <summary>Why the local folder cannot be used here, or null; no folder has nothing to refuse.</summary>
    private string? Check(string? path) => path is null ? null : _paths.RefusalShown(path);
}
