namespace LanteZo.Core.Threading;

/// <summary>How a device's I/O lane answers, as <see cref="DeviceIoScheduler"/> watches it.</summary>
public enum DeviceHealth
{
    /// <summary>The device's work finishes, or none is running.</summary>
    Responsive,
    /// <summary>A call on the device has run past the hang limit without progress.</summary>
    NotResponding,
    Unresponsive = NotResponding,
    /// <summary>The scheduler has stopped and takes no more work for the device.</summary>
    Unavailable,
}
