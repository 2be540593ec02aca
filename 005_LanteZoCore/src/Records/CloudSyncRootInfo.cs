namespace LanteZo.Core.Records;

using System.Buffers.Binary;
using System.Text;

/// <summary>
/// What Windows reports about one cloud sync root, through the Cloud Files API's
/// <c>CfGetSyncRootInfoByPath</c>.
/// </summary>
/// <remarks>
/// <para>
/// Under a sync root, files can be placeholders whose content the sync provider fetches on demand.
/// The hydration and population policies say how; the rest describes the provider and its connection.
/// </para>
/// <para>
/// Parsing does not throw. It reports what is missing alongside the values, and the caller decides
/// what a gap is worth.
/// </para>
/// </remarks>
public sealed record CloudSyncRootInfo(long FileId, ushort Hydration, ushort HydrationModifier, ushort Population, ushort PopulationModifier, uint InSyncPolicy, uint HardLinkPolicy, uint ProviderStatus, string ProviderName, string ProviderVersion, int IdentityLength)
{
	/// <summary>How many bytes the fixed part of <c>CF_SYNC_ROOT_STANDARD_INFO</c> takes, up to its identity.</summary>
	/// <remarks>The layout is declared <c>#pragma pack(push, 1)</c>.</remarks>
	public const int FixedSize = 1056;

	/// <summary>
	/// The fixed part is packed with no padding. The eight numbers take 8 + 4×2 + 3×4 = 28 bytes,
	/// so the name starts at 28. The name's 256 UTF-16 characters end at 28 + 512 = 540, where the
	/// version starts. The version ends at 1052, followed by the 4-byte identity length, which
	/// makes 1056.
	/// </summary>
	private const int NameAt = 28;
	private const int VersionAt = 540;
	private const int TextChars = 256;

	/// <summary>Reads the information returned by <c>CfGetSyncRootInfoByPath</c>.</summary>
	public static CloudSyncRootInfo? Parse(ReadOnlySpan<byte> info, List<string> problems)
	{
		// A shorter buffer can't hold every field, so nothing is returned and the gap is only
		// reported.
		if (info.Length < FixedSize)
		{
			problems.Add($"The Cloud Files API returned {info.Length:N0} bytes of the sync root's information, fewer than the {FixedSize:N0} of its fixed part.");
			return null;
		}
		// The whole length it declared, not just the part it returned, so the identity
		// beyond what came back can be noticed rather than passed off as the rest of it.
		var declaredLength = BinaryPrimitives.ReadUInt32LittleEndian(info[(FixedSize - 4)..]);
		// The declared length is unsigned, and anything above int.MaxValue would turn negative as
		// an int, so it is capped there.
		var identityLength = (int)Math.Min(declaredLength, int.MaxValue);
		// A short identity is reported, but the fields read so far are still returned.
		if (declaredLength > info.Length - FixedSize)
		{
			problems.Add($"The sync root's identity is said to be {declaredLength:N0} bytes, but only {info.Length - FixedSize:N0} came with it.");
		}

		return new CloudSyncRootInfo(
			BinaryPrimitives.ReadInt64LittleEndian(info),
			BinaryPrimitives.ReadUInt16LittleEndian(info[8..]),
			BinaryPrimitives.ReadUInt16LittleEndian(info[10..]),
			BinaryPrimitives.ReadUInt16LittleEndian(info[12..]),
			BinaryPrimitives.ReadUInt16LittleEndian(info[14..]),
			BinaryPrimitives.ReadUInt32LittleEndian(info[16..]),
			BinaryPrimitives.ReadUInt32LittleEndian(info[20..]),
			BinaryPrimitives.ReadUInt32LittleEndian(info[24..]),
			Text(info.Slice(NameAt, TextChars * 2)),
			Text(info.Slice(VersionAt, TextChars * 2)),
			identityLength);
	}

	private static string Text(ReadOnlySpan<byte> chars)
	{
		var text = new StringBuilder();
		// Stopping at i + 1 leaves out a trailing odd byte. With no NUL, all 256 characters are
		// read.
		for (var i = 0; i + 1 < chars.Length; i += 2)
		{
			var c = (char)BinaryPrimitives.ReadUInt16LittleEndian(chars[i..]);
			if (c == '\0') break;
			// Control characters become '?' so a name or version can't break the line it is shown
			// on.
			text.Append(char.IsControl(c) ? '?' : c);
		}
		return text.ToString();
	}

	/// <summary>How a provider's hydration policy was stated, as words.</summary>
	public string HydrationText
	{
		get
		{
			var policy = Hydration switch
			{
				0 => "partial (only the parts read)",
				1 => "progressive (the parts read first, then the rest)",
				2 => "full (all of it before a read completes)",
				3 => "always full (all of it, and never freed up)",
				_ => $"policy {Hydration}",
			};
			var modifiers = new List<string>();
			if ((HydrationModifier & 1) != 0) modifiers.Add("data validated");
			if ((HydrationModifier & 2) != 0) modifiers.Add("streaming allowed");
			if ((HydrationModifier & 4) != 0) modifiers.Add("freed up automatically");
			if ((HydrationModifier & 8) != 0) modifiers.Add("full restart allowed");
			// Bits beyond the four known ones are shown in hex. For example, 0x13 gives "data
			// validated, streaming allowed, modifier bits 0x10".
			if ((HydrationModifier & ~0xF) != 0) modifiers.Add($"modifier bits 0x{HydrationModifier & ~0xF:X}");
			return modifiers.Count > 0 ? policy + "; " + string.Join(", ", modifiers) : policy;
		}
	}

	/// <summary>How a provider's population policy was stated, as words.</summary>
	public string PopulationText => Population switch
	{
		0 => "partial (folders are filled in as they are opened)",
		2 => "full (a folder's whole listing comes from its provider when first opened)",
		3 => "always full (folders are always complete on this device)",
		_ => $"policy {Population}",
	};

	/// <summary>How Windows reports a provider's connection, as words.</summary>
	public string StatusText => ProviderStatus switch
	{
		0 => "not connected",
		0xC0000001 => "terminated",
		0xC0000002 => "in error",
		_ => string.Join(", ", new[] { (1u, "idle"), (2u, "listing folders"), (4u, "fetching metadata"), (8u, "fetching content"),
				(0x10u, "syncing changes"), (0x20u, "syncing everything"), (0x40u, "offline (connectivity lost)") }
				.Where(s => (ProviderStatus & s.Item1) != 0).Select(s => s.Item2)
				.DefaultIfEmpty($"status 0x{ProviderStatus:X8}")),
	};
}
