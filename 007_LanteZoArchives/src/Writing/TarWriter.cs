using System.Formats.Tar;
using System.Security.Cryptography;
using LanteZo.Core.Archives;

namespace LanteZo.Archives.Writing;

/// <summary>Bounded edit result and immutable member catalog.</summary>
internal sealed record TarWriteCatalog(TarEntryFormat Format, IReadOnlyList<TarWriteMember> Members, string Revision, long Length);

/// <summary>Exact logical member metadata and payload.</summary>
internal sealed record TarWriteMember(string Name, ArchiveMemberType Type, long Offset, long Length, int Mode, int Uid, int Gid, string UserName, string GroupName, decimal Modified, decimal? Accessed, decimal? Changed, string Sha256, int Occurrence);
