using LanteZo.Core.Archives.Unix;

namespace LanteZo.Core.Archives.MacOS;

/// <summary>Wires the bundle's sandboxed macOS worker into the generic nonce-operation state machine.</summary>
internal static class MacArchiveJobBackend
{
    internal static IArchiveJobBackend Create(
        ArchiveWriteFormat format,
        string executable,
        bool retainArtifacts = false)
    {
        // Only fully qualified paths, so the worker never depends on the current directory.
        if (!Path.IsPathFullyQualified(executable))
        {
            throw new ArgumentException("An absolute application worker is required.", nameof(executable));
        }
        // macOS runs only the "-v2" operations; the nonce is the request's own argument in "D"
        // form, matching the one the launch carries.
        return UnixArchiveJobBackend.Create(
            format,
            (nonce, cpu) => MacArchiveProcess.Start(executable, nonce, cpu, ["archive-assess-v2", nonce.ToString("D")]),
            (nonce, cpu) => MacArchiveProcess.Start(executable, nonce, cpu, ["archive-transform-v2", nonce.ToString("D")]),
            (nonce, cpu) => MacArchiveProcess.Start(executable, nonce, cpu, ["archive-verify-v2", nonce.ToString("D")]),
            _ => MacArchiveProcess.BundleProblem(executable) is { } problem
                ? new ArchiveJobAvailability(false, problem)
                : ArchiveJobAvailability.Ready,
            retainArtifacts);
    }
}
