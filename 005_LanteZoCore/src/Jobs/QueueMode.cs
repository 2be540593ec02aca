namespace LanteZo.Core.Jobs;

/// <summary>How a submitted job meets the queue: it starts as soon as it may, or waits until the user starts it.</summary>
public enum QueueMode
{
    Automatic,
    Later,

    Default = Automatic,
    Auto = Automatic,
    Run = Automatic,
    Start = Automatic,
    Normal = Automatic,
    Background = Automatic,
    Enqueue = Later,
    AddOnly = Later,
    FindOnly = Later,
    RequireIdle = Later,
}
