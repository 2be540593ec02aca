using System.Security.Cryptography;

namespace LanteZo.Core.Analysis;

/// <summary>The hash that keys schema-scoped rows: raw SHA-256 bytes of the given input.</summary>
internal static class AnalysisSchemaHash
{
    internal static byte[] Sha256Raw(ReadOnlySpan<byte> data) => SHA256.HashData(data);
}
