using System;

namespace LanteZo.Interactions;

/// <summary>Headless request for an explicit provider hand-off sheet.</summary>
public abstract record ProviderPromptRequest(string Target);

/// <summary>Target is original hand-off text, never an executable, credential or secret value.</summary>
public sealed record ProviderTrustRequest(ProviderTrustKind Kind, string Target, bool Changed = false)
    : ProviderPromptRequest(Target);

/// <summary>Request for a provider secret; Target names what the secret is for.</summary>
public sealed record ProviderSecretRequest(ProviderSecretKind Kind, string Target, bool Retry = false,
                                           bool CanSave = false)
    : ProviderPromptRequest(Target);

/// <summary>Outcome of a provider prompt and the value it produced.</summary>
public readonly record struct ProviderPromptAnswer<T>(ProviderPromptDisposition Disposition, T Value)
{
    public bool Presented => Disposition == ProviderPromptDisposition.Presented;
}

/// <summary>
/// Invalid contracts, non-user work and unavailable UI
/// return <paramref name="refused"/> and never call <paramref name="present"/>.
/// </summary>
public static class ProviderPromptGate
{
    /// <summary>
    /// Checks run in a fixed order. An invalid request is Refused, work the user did not start is
    /// Deferred, and an owner-thread call or unavailable UI is Refused. In each of these cases
    /// present is never called.
    /// </summary>
    public static ProviderPromptAnswer<T> Ask<T>(ProviderPromptRequest request, bool userInitiated,
                                                 bool synchronousOwnerThread,
                                                 Func<bool> stillAvailable, Func<T> present, T refused)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(stillAvailable);
        ArgumentNullException.ThrowIfNull(present);
        // Only the two known request types with a defined Kind pass. Target must hold
        // non-whitespace text of at most 2048 characters.
        bool valid = request switch
        {
            ProviderTrustRequest t => Enum.IsDefined(t.Kind),
            ProviderSecretRequest s => Enum.IsDefined(s.Kind),
            _ => false
        } && !string.IsNullOrWhiteSpace(request.Target) && request.Target.Length <= 2048;
        if (!valid) return new(ProviderPromptDisposition.Refused, refused);
        if (!userInitiated) return new(ProviderPromptDisposition.Deferred, refused);
        if (synchronousOwnerThread || !stillAvailable()) return new(ProviderPromptDisposition.Refused, refused);
        // Availability is checked again after present, because the UI can vanish while the prompt
        // is open.
        T value = present();
        bool shown = false;
        // A produced value is disposed when it is discarded, unless it is the caller's own refused
        // value.
        try { shown = stillAvailable(); return shown ? new(ProviderPromptDisposition.Presented, value)
            : new(ProviderPromptDisposition.Refused, refused); }
        finally { if (!shown && value is IDisposable owned && !ReferenceEquals(value, refused)) owned.Dispose(); }
    }
}
