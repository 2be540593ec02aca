namespace LanteZo.Core.Jobs;

/// <summary>How a transfer checks what it wrote.</summary>
public enum VerifyMode
{
    None,
    /// <summary>Reads each copy back and compares it with its source.</summary>
    ReadBack,
    /// <summary>Compares content hashes of source and copy.</summary>
    ContentHash,
    /// <summary>Takes the checksum the server or device reports.</summary>
    ServerReported,

    Copy = ReadBack,
    Native = ServerReported,
}
