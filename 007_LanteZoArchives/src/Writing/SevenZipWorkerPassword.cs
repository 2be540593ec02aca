/*
 * Gets the password grant for a 7z worker job: unencrypted profiles need none and return null,
 * while encrypted jobs are accepted only over protocol version 2, with the grant read from the
 * input stream.
 */
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

internal static class SevenZipWorkerPassword
{
    internal static ArchiveWorkerSecretGrant? Receive(ArchiveWorkerProtocol protocol, Stream input,
        ArchiveWriteProfile profile, ArchiveWorkerRole role, string binding, CancellationToken ct)
    {
        if (profile.Encryption.Mode == ArchiveEncryptionMode.None)
        {
            return null;
        }
        if (protocol.ProtocolVersion != 2)
        {
            throw new ArchiveWriteException(ArchiveWriteReason.UnsupportedProfile,
                "An encrypted 7z job requires the fixed protocol-2 endpoint.");
        }
        return ArchiveWorkerSecretWire.ReadGrant(protocol, input, role, binding, ct);
    }
}
