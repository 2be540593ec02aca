using Avalonia.Controls;

namespace LanteZo.App.ViewModels;

/// <summary>
/// Shows dialogs over a window. Each method returns once the dialog closes. The named forms that
/// callers use for one purpose (closer, close, closeSignal, cancel, onClose, auxiliaryCloser; the
/// initial focus as initialFocus, control, result or initialFocusTarget; the primary check as
/// validate, canPrimary or confirmationValidate; dismissOnBackdrop or dismissOnBackgroundClick; behavior or size) are
/// all taken by ShowCustomAsync.
/// </summary>
public interface IDialogService
{
    bool IsOpen { get; }

    Task<object?> ShowCustomAsync(
        string title,
        Control content,
        DialogButtonList buttons,
        Control? initialFocus = null,
        Func<bool>? validate = null,
        DialogCloser? closer = null,
        bool resizable = false,
        Control? secondaryActions = null,
        DialogBehavior? behavior = null,
        CancellationToken cancellation = default,
        DialogCloser? close = null,
        DialogCloser? closeSignal = null,
        DialogCloser? cancel = null,
        DialogCloser? onClose = null,
        DialogCloser? auxiliaryCloser = null,
        Control? control = null,
        Control? result = null,
        Control? initialFocusTarget = null,
        Func<bool>? canPrimary = null,
        bool? dismissOnBackdrop = null,
        bool? dismissOnBackgroundClick = null,
        DialogBehavior? size = null,
        Control? primaryActions = null,
        bool suspendCaller = false,
        bool input = false,
        bool isOpenMotion = false,
        Func<bool>? confirmationValidate = null,
        bool allowScroll = false,
        Control? message = null);

    Task<MessageBoxResult> ShowMessageAsync(string title, string message, string confirmLabel = "&OK",
        string? cancelLabel = null, CancellationToken cancellation = default);

    Task<bool> ConfirmAsync(string title, string message, string confirmLabel = "OK", bool destructive = false,
        string cancelLabel = "Cancel", CancellationToken cancellation = default);

    Task ShowInformationAsync(string title, string message, bool onlyContinue = false);

    Task ShowWarningAsync(string title, string message, bool onlyContinue = false);

    Task AlertAsync(string title, string message);

    Task<string?> ShowInputAsync(string title, string message, string initial = "", CancellationToken cancel = default);

    Task<PromptResult?> PromptAsync(PromptOptions options);

    Task<string?> ChooseAsync(string title, string message, IReadOnlyList<string> choices);

    Task<T> RunAsync<T>(string label, Func<T> work);
}
