/*
 * Carries one decoded worker message: its kind and payload bytes.
 */
namespace LanteZo.Core.Archives;

public sealed record ArchiveWorkerFrame(
    ArchiveWorkerMessage Kind,
    byte[] Payload);
