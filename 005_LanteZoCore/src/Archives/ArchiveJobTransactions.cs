/*
 * Pairs a retained sidecar file with its facts and observation and disposes the file with the
 * record. Builds a bounded preview of member names for review, one JSON string per line, with an
 * omission note when names are cut off.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanteZo.Core.Archives;

internal sealed record ArchiveSealedSidecar<T>(
	T File,
	ArchiveTransactionFacts Facts,
	ArchiveFileObservation Observation) : IDisposable
	where T : class, IArchiveRetainedArtifact
{
	public void Dispose() => File.Dispose();
}
internal static class ArchiveJobReviewText
{
	internal const int MaximumCharacters = 8 * 1024;
	internal const int MaximumNameCharacters = 256;
	internal const int MaximumSamples = 128;
	private static readonly JsonSerializerOptions readable = new()
	{ Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
	internal static string Samples(IEnumerable<string> names)
	{
		System.Text.StringBuilder output = new();
		void More()
		{
			if (output.Length != 0) output.Append('\n');
			output.Append("… additional names omitted from this preview.");
		}
		int sampled = 0;
		foreach (string name in names)
		{
			// The post-increment reaches 128 only when a 129th name arrives. At most 128 names are
			// shown, and the note appears only if more names exist.
			if (sampled++ == MaximumSamples)
			{
				More();
				break;
			}
			string preview = name;
			// A name longer than 256 characters keeps its first and last 128 characters around an
			// ellipsis. For a 300-character name, tail starts at 172. A cut point is moved by one
			// character so that a surrogate pair is not split.
			if (name.Length > MaximumNameCharacters)
			{
				int head = MaximumSamples;
				int tail = name.Length - MaximumSamples;
				if (char.IsHighSurrogate(name[head - 1])) head--;
				if (char.IsLowSurrogate(name[tail])) tail++;
				preview = string.Concat(name.AsSpan(0, head), "…", name.AsSpan(tail));
			}
			// A preview containing combining marks or format characters is serialized with the
			// default encoder, which escapes them, instead of the relaxed encoder.
			bool escape = preview.Any(character =>
			{
				UnicodeCategory category = char.GetUnicodeCategory(character);
				return category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or
					UnicodeCategory.EnclosingMark or UnicodeCategory.Format;
			});
			string serialized = JsonSerializer.Serialize(preview, escape ? null : readable);
			string note = name.Length > MaximumNameCharacters
				? $" ({name.Length:N0} characters; preview shortened)" : "";
			// The total is kept 64 characters under the 8192-character limit, which leaves room to
			// append the omission note.
			if (output.Length + serialized.Length + note.Length + 1 > MaximumCharacters - 64)
			{
				More();
				break;
			}
			if (output.Length != 0) output.Append('\n');
			output.Append(serialized).Append(note);
		}
		return output.ToString();
	}
}
