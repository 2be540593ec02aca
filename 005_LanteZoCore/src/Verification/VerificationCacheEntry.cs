using System;
using System.Collections.Generic;

namespace LanteZo.Core.Verification;

// One cached verification result for a file.
public sealed record VerificationCacheEntry(string Key, VerificationState State, string Text, string[] Details)
{
    /// <summary>
    /// Both stay null unless set when the entry is made.
    /// </summary>
    public Dictionary<string, string>? Hashes { get; init; }
    public DateTime? CheckedUtc { get; init; }
}
