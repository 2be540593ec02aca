namespace LanteZo.Core.Compare;

/// <summary>How one block of a text comparison pairs the lines of the two sides.</summary>
public enum DiffKind
{
    /// <summary>The lines are equal on both sides (under the comparer the diff was given).</summary>
    Equal,
    /// <summary>Lines only the right side has.</summary>
    Insert,
    /// <summary>Lines only the left side has.</summary>
    Delete,
    /// <summary>Left lines replaced by right lines.</summary>
    Change,
    /// <summary>Lines that differ but were not paired: the alignment gave up on this region.</summary>
    Unaligned,
}
