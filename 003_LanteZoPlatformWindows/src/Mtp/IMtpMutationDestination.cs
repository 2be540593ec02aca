using LanteZo.Core.Resources;

namespace LanteZo.Platform.Windows.Mtp;

/// <summary>
/// A device folder that reviewed changes may be made in. Before a change is reviewed, the folder's
/// current identity is captured, so the change later applies only if the folder is still the one
/// the user saw.
/// </summary>
public interface IMtpMutationDestination
{
    /// <summary>
    /// The identity of <paramref name="folder"/> on its device, after checking that it still allows
    /// <paramref name="capability"/>; throws when the folder is gone or no longer allows it.
    /// </summary>
    string CaptureDestinationIdentity(Location folder, LocationCapabilities capability, CancellationToken ct);
}
