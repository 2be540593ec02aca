/*
 * Immutable records holding one command's path, optional exit code, output and error tails with
 * truncation flags, plus long and int count totals.
 */
namespace LanteZo.Core.Jobs;

public sealed record JobCommandResult(
    string Path,
    int? ExitCode,
    string? StandardOutputTail,
    string? StandardErrorTail,
    bool StandardOutputTruncated,
    bool StandardErrorTruncated,
    bool OutputIncomplete)
{
    public const int StreamTailCharacterLimit = 2000;
}

public readonly record struct JobCommandResultTotals(
    long Total,
    int Retained,
    long Omitted);
