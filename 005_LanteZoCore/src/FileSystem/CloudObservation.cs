namespace LanteZo.Core.FileSystem;

/// <summary>
/// The bounded pin-policy and synchronization observation from host evidence.
/// </summary>
public sealed record CloudObservation(
    CloudState Indicator,
    string PinPolicy,
    string LocalContent,
    string Synchronization)
{
    /// <summary>
    /// Gets the bounded observation description.
    /// </summary>
    public string Description =>
        $"Pin policy: {PinPolicy}; local content: {LocalContent}; synchronization: {Synchronization}";
}
