using System.Text;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Archives.Cab;

/// <summary>CAB name bytes stay independent of extraction path containment.</summary>
internal static class CabNames
{
	const string WesternEuropean = "€\u0081‚ƒ„…†‡ˆ‰Š‹Œ\u008DŽ\u008F\u0090‘’“”•–—˜™š›œ\u009DžŸ";
	static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

	internal static string Decode(ReadOnlySpan<byte> name, ushort attribs, out bool invalidUtf8, out bool legacyBytes)
	{
		invalidUtf8 = legacyBytes = false;
		// Attribute bit 0x80 marks a UTF-8 name. Invalid UTF-8 under that flag sets invalidUtf8
		// and falls back to the byte mapping. legacyBytes is set only for an unflagged name with
		// bytes at or above 0x80.
		if ((attribs & 0x80) != 0)
		{
			try { return StrictUtf8.GetString(name).Replace('\\', '/'); }
			catch (DecoderFallbackException) { invalidUtf8 = true; }
		}
		if (!invalidUtf8)
			legacyBytes = HasNonAscii(name);
		// Bytes 0x80-0x9F map through the Western European table; all others map directly.
		Span<char> chars = name.Length <= 0xFF ? stackalloc char[name.Length] : new char[name.Length];
		for (int i = 0; i < name.Length; i++)
		{
			byte b = name[i];
			chars[i] = b == '\\' ? '/' : LegacyCharacter(b);
		}
		return new string(chars);
	}
	internal static char LegacyCharacter(byte value) =>
		value is < 0x80 or > 0x9F ? (char)value : WesternEuropean[value - 0x80];

	/// <summary>Encodes a raw path with backslash separators as UTF-8, flagged when it is not plain ASCII.</summary>
	internal static bool TryEncode(string rawPath, out byte[] name, out bool utf8Flag)
	{
		string backslashes = rawPath.Replace('/', '\\');
		utf8Flag = !Ascii(backslashes);
		name = StrictUtf8.GetBytes(backslashes);
		// Over 255 bytes the call fails, but name is still assigned.
		return name.Length <= 0xFF;
	}

	/// <summary>
	/// One path subtree, including descendants. Equal components keep the
	/// archive's original bytes and flag; changed or new components are
	/// logical UTF-8 without modifying already selected siblings.
	/// </summary>
	internal static bool TryRename(
		ReadOnlySpan<byte> oldName, bool oldFlag, string newRawPath, out byte[] name,
		out bool utf8Flag, out bool reencoded)
	{
		string[] components = newRawPath.Split('/');
		// When the separator counts differ, components cannot be paired, so the whole path is
		// re-encoded. reencoded then reports that an unflagged name with non-ASCII bytes lost its
		// original bytes.
		if (oldName.Count((byte)'\\') + oldName.Count((byte)'/') != components.Length - 1)
		{
			reencoded = !oldFlag && HasNonAscii(oldName);
			return TryEncode(newRawPath, out name, out utf8Flag);
		}
		using var output = new MemoryStream(0xFF);
		bool retainedNonAscii = false, replacedAscii = false;
		for (int offset = 0, part = 0; part < components.Length; part++)
		{
			ReadOnlySpan<byte> rest = oldName[offset..];
			int separator = rest.IndexOfAny((byte)'\\', (byte)'/');
			ReadOnlySpan<byte> label = separator < 0 ? rest : rest[..separator];
			// Labels are decoded with the old flag alone, so an equal label keeps its exact bytes
			// even when they are legacy bytes.
			if (string.Equals(Decode(
				label, oldFlag ? (ushort)0x80 : (ushort)0, out _, out _), components[part], StringComparison.Ordinal))
			{
				output.Write(label);
				retainedNonAscii |= HasNonAscii(label);
			}
			else
			{
				output.Write(StrictUtf8.GetBytes(components[part]));
				replacedAscii |= !Ascii(components[part]);
			}
			if (separator >= 0)
			{
				// The original separator byte is kept, whether it is a backslash or a slash.
				output.WriteByte(rest[separator]);
				offset += separator + 1;
			}
		}
		// One flag cannot describe both a new non-ASCII UTF-8 component and retained unflagged
		// non-ASCII bytes, so that mix re-encodes the whole path from its text.
		reencoded = replacedAscii && !oldFlag && retainedNonAscii;
		if (reencoded)
			return TryEncode(newRawPath, out name, out utf8Flag);
		// Example: unflagged "a\b" renamed to "a/é" keeps "a\", appends C3 A9 and sets the flag.
		utf8Flag = replacedAscii || retainedNonAscii && oldFlag;
		name = output.ToArray();
		return name.Length <= 0xFF;
	}

	/// <summary>Native bytes may decode wider than a Windows relative path.</summary>
	internal static bool IsNeighbourName(ReadOnlySpan<byte> name) =>
		name.Length is > 0 and <= 0xFF &&
		IsNeighbourName(Decode(name, 0, out _, out _));

	/// <summary>
	/// Refuses empty or over-255 names, dot names, a trailing space or dot, separators, colons,
	/// U+FFFD, reserved device names and control characters.
	/// </summary>
	internal static bool IsNeighbourName(string name) =>
		!(name.Length is 0 or > 0xFF || name is "." or ".." ||
		name[^1] is ' ' or '.' ||
		name.AsSpan().IndexOfAny("/\\:\uFFFD") >= 0 ||
		PathUtil.IsReservedWindowsName(name) || name.Any(char.IsControl));

	static bool Ascii(string value) => value.AsSpan().IndexOfAnyExceptInRange((char)0, (char)0x7F) < 0;

	static bool HasNonAscii(ReadOnlySpan<byte> value) => value.IndexOfAnyInRange(
		(byte)0x80, (byte)0xFF) >= 0;
}
