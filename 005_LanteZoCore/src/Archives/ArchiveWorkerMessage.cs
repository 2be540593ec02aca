namespace LanteZo.Core.Archives;

/// <summary>The kind byte of one framed worker message (header byte 6). Zero is no kind.</summary>
public enum ArchiveWorkerMessage : byte
{
    Hello = 1,
    Control = 2,
    Read = 3,
    Write = 4,
    SetLength = 5,
    Data = 6,
    Chunk = 7,
    RandomRead = 8,
    Destination = 9,
    Secret = 10,
    Completed = 11,
    Refused = 12,
    Truncate = SetLength,
    Result = Completed,
    Failure = Refused,
}
