/*
 * Reads a one-shot password grant from a worker protocol and builds the read and/or write RAR5
 * sessions a job needs. Unencrypted profiles get an empty holder without any read from the input.
 * Encrypted profiles require protocol version 2, and the grant is disposed when Receive returns.
 */
using LanteZo.Archives.Rar;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal sealed class Rar5WorkerPasswords : IDisposable
{
    internal Rar5ReadPasswordSession? Read { get; private set; }
    internal Rar5EncryptionSession? Write { get; private set; }

    private Rar5WorkerPasswords() { }

    internal static Rar5WorkerPasswords Receive(ArchiveWorkerProtocol protocol,
        Stream input, ArchiveWriteProfile profile, ArchiveWorkerRole role,
        string binding, bool read, bool write, CancellationToken ct)
    {
        var result = new Rar5WorkerPasswords();
        if (profile.Encryption.Mode == ArchiveEncryptionMode.None) return result;
        if (protocol.ProtocolVersion != 2)
            throw new ArchiveWriteException(ArchiveWriteReason.Precondition,
                "An encrypted RAR job requires the fixed protocol-2 endpoint.");
        using var grant = ArchiveWorkerSecretWire.ReadGrant(protocol, input, role, binding, ct);
        try {
            return grant.UseOnce(password =>
            {
                // A single budget instance is shared by both sessions, capped at 64 MiB and 8 GiB.
                var budget = new ArchiveCryptoWorkBudget(
                    64L * 1024 * 1024, 8L * 1024 * 1024 * 1024);
                ct.ThrowIfCancellationRequested();
                if (read) result.Read = new Rar5ReadPasswordSession(password, budget, ct);
                if (write) result.Write = new Rar5EncryptionSession(password,
                    profile.Encryption.Mode == ArchiveEncryptionMode.Headers, budget,
                    ct, profile.Encryption.CountPower);
                ct.ThrowIfCancellationRequested();
                return result;
            });
        } catch {
            // A failure while building either session disposes any session already created before
            // the exception propagates.
            result.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Write is disposed first, and Read is still disposed and both are cleared if that throws,
        // so a repeated Dispose does nothing.
        try { Write?.Dispose(); } finally { Read?.Dispose(); Write = null; Read = null; }
    }
}
