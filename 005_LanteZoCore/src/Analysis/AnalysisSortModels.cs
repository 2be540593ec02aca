/*
 * Immutable value records for sort entries, sort inputs and index ranges.
 */
namespace LanteZo.Core.Analysis;

/// <summary>
/// Record equality compares Key by array reference, not by contents.
/// </summary>
internal readonly record struct AnalysisSortEntry(byte[] Key, ulong Value);

internal readonly record struct AnalysisSortInput(AnalysisSortEntry? Entry, int Bytes);

internal readonly record struct AnalysisIndexRange(ulong First, ulong Count);
