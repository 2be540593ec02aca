namespace LanteZo.Core.Threading;

/// <summary>
/// The order in which a device's queued work is taken: a lower value runs first. Work the user
/// is waiting on comes before navigation, which comes before probes, metadata and bulk work.
/// </summary>
public enum IoPriority
{
    Interactive = 0,
    UserActive = Interactive,
    UserForeground = Interactive,
    Foreground = 1,
    User = Foreground,
    UserInitiated = Foreground,
    UserNavigation = 2,
    OperationProbe = 3,
    Metadata = 4,
    Communicative = 5,
    UserCopyMove = 6,
    UserBulk = 7,
    Scan = 8,
    Queued = 9,
    Background = 10,
}
