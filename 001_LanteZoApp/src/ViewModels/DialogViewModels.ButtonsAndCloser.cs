/*
 * Describes a dialog's buttons and layout options, and provides a closer that view-model code uses
 * to close, cancel or refresh a dialog through callbacks attached by code in the same assembly.
 * DialogButton records carry a label, a result and optional hooks. DialogButtonPresentation holds
 * a snapshot that can be swapped and raises Changed after each swap. DialogCloser keeps one slot
 * each for its close, requery and dismiss callbacks, and setting CanClose or Error triggers a
 * requery.
 */
namespace LanteZo.App.ViewModels;

public sealed record DialogButton(
    string Text,
    object? Result,
    bool IsDefault = false,
    bool IsCancel = false,
    bool IsDanger = false)
{
    public DialogButtonPresentation? Presentation { get; init; }
    public Func<bool>? IsAvailable { get; init; }
    public string? HelpText { get; init; }
    public Func<bool>? Validate { get; init; }
    public Func<Task>? InvokeAsync { get; init; }
}

public sealed record DialogButtonSnapshot(
    string Text,
    string? AccessibleName = null,
    string? HelpText = null);

public sealed class DialogButtonPresentation
{
    /// <summary>
    /// The reference is replaced as a whole and accessed through Volatile, so a reader on another
    /// thread gets a complete, current snapshot.
    /// </summary>
    private DialogButtonSnapshot _snapshot;

    public DialogButtonPresentation(DialogButtonSnapshot initial)
    {
        ArgumentNullException.ThrowIfNull(initial);
        _snapshot = initial;
    }

    public DialogButtonSnapshot Snapshot => Volatile.Read(ref _snapshot);

    public event Action? Changed;

    public void Update(DialogButtonSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        Volatile.Write(ref _snapshot, snapshot);
        // Changed fires only after the new snapshot is stored, so handlers that read Snapshot see
        // the updated value.
        Changed?.Invoke();
    }
}

public sealed class DialogCloser
{
    private Action<object?>? _close;
    private Action? _requery;

    internal void Attach(Action<object?> close) => _close = close;
    internal void Detach(Action<object?> close)
    {
        // The slot is cleared only if it still holds this same delegate, so a late detach from an
        // earlier attachment cannot remove a newer one.
        if (ReferenceEquals(_close, close)) _close = null;
    }
    internal void AttachRequery(Action requery) => _requery = requery;
    internal void DetachRequery(Action requery)
    {
        if (ReferenceEquals(_requery, requery)) _requery = null;
    }

    /// <summary>
    /// With no callback attached, Close and Requery do nothing.
    /// </summary>
    public void Close(object? result = null) => _close?.Invoke(result);
    public void Requery() => _requery?.Invoke();

    private Action? _dismiss;
    private bool _canClose = true;
    private string? _error;

    internal void AttachDismiss(Action dismiss) => _dismiss = dismiss;
    internal void DetachDismiss(Action dismiss)
    {
        if (ReferenceEquals(_dismiss, dismiss)) _dismiss = null;
    }

    /// <summary>Closes the dialog as its way out would; with nothing attached, as a plain close.</summary>
    public void Cancel()
    {
        if (_dismiss is { } dismiss) dismiss();
        else Close(null);
    }

    /// <summary>Cancels even while the dialog refuses to close, as when its owner goes away.</summary>
    public void ForceCancel()
    {
        // Setting the field directly raises no requery, and CanClose stays true afterward.
        _canClose = true;
        Cancel();
    }

    /// <summary>Whether the dialog's confirming buttons may close it now.</summary>
    public bool CanClose
    {
        get => _canClose;
        // Every assignment requeries, even when the value is unchanged.
        set { _canClose = value; Requery(); }
    }

    /// <summary>A problem the dialog shows under its content; null shows none.</summary>
    public string? Error
    {
        get => _error;
        set { _error = value; Requery(); }
    }
}

public sealed record DialogBehavior
{
    /// <summary>
    /// Backdrop dismissal and both Enter confirmations default to on, and every other option
    /// defaults to false or null.
    /// </summary>
    public bool DismissOnBackdrop { get; init; } = true;
    public bool AlignTop { get; init; }
    public Avalonia.Size? PreferredSize { get; init; }
    public string? SizeKey { get; init; }
    public Action? OnImplicitDismiss { get; init; }
    public bool KeepOperationsUsable { get; init; }
    public bool KeepOperationsUsableDuringAction { get; init; }
    public bool ConfirmOnOptionEnter { get; init; } = true;
    public bool ConfirmOnListItemEnter { get; init; } = true;
    public DialogButtonPresentation? ClosePresentation { get; init; }
}
