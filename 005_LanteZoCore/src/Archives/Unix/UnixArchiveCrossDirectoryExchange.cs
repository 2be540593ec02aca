/*
 * Records both sides of a name swap between a public folder and a private folder, and signals with
 * its errno a kernel-refused exchange that moved neither name.
 */
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Archives.Unix;

internal sealed record UnixArchiveCrossDirectoryReceipt(string PublicParentIdentity, string PublicLeaf, string PrivateParentIdentity, string PrivateLeaf, ArchiveObjectVersion Published, ArchiveObjectVersion Retired);

internal sealed class UnixArchiveExchangeNotPerformedException : Exception
{
    internal int Errno { get; }

    /// <summary>The kernel refused the exchange, so neither name moved.</summary>
    internal UnixArchiveExchangeNotPerformedException(int errno)
        : base("The native archive exchange was refused (errno " + errno + "); neither name moved.") => Errno = errno;
}
