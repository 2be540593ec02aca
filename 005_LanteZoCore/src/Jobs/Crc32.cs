using System.Buffers.Binary;

namespace LanteZo.Core.Jobs;

// CRC-32 (reflected polynomial 0xEDB88320). The table is computed on first use.
public static class Crc32
{
	static uint[]? _table;

	static uint[] Table()
	{
		// Concurrent first calls may each build a table, but the tables are equal, so either
		// result works.
		if (_table is not null)
			return _table;
		var table = new uint[256];
		for (uint i = 0; i < 256; i++)
		{
			uint crc = i;
			for (int j = 0; j < 8; j++)
				crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
			table[i] = crc;
		}
		_table = table;
		return table;
	}

	public static uint HashToUInt32(ReadOnlySpan<byte> data)
	{
		return Append(0u, data);
	}

	// Continues a CRC over more data.
	public static uint Append(uint crc, ReadOnlySpan<byte> data)
	{
		var table = Table();
		// The inversions on entry and exit let calls chain: Append(HashToUInt32(a), b) equals
		// HashToUInt32(a followed by b).
		uint c = ~crc;
		foreach (byte d in data)
			c = table[(c ^ d) & 0xFF] ^ (c >> 8);
		return ~c;
	}
}
