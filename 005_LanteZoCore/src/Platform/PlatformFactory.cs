using System.Runtime.Versioning;

namespace LanteZo.Core.Platform;

/// <summary>
/// Detects the running platform and returns the matching <see cref="IPlatform"/>.
/// Windows is opt-in: the host sets <see cref="WindowsFactory"/>. Everything
/// else gets the portable fallback.
/// </summary>
public static class PlatformFactory
{
    /// <summary>Hook the host can set to create the Windows platform.</summary>
    public static Func<IPlatform>? WindowsFactory { get; set; }

    /// <summary>
    /// Windows without a registered WindowsFactory also gets PortablePlatform; the hook is invoked
    /// on every call.
    /// </summary>
    public static IPlatform Create() =>
        OperatingSystem.IsWindows() && WindowsFactory != null
            ? WindowsFactory()
            : new PortablePlatform();
}
