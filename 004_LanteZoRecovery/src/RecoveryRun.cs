namespace LanteZo.Recovery;

/// <summary>
/// A run held by a recovered row. Null image offset is a gap, preserving the sequence's length and state.
/// </summary>
public readonly record struct RecoveryRun(long? ImageOffset, long Length, ExtentState State);
