namespace LanteZo.Core.Archives.Cab;

/// <summary>One clipped cache window. The buffered bytes are unvalidated payload.</summary>
internal sealed class CabReadBuffer(ICabSource source)
{
	private readonly byte[] buffer = new byte[65524];
	private long start;
	private long end;
	private long bound;

	/// <summary>
	/// The returned span points into the shared buffer, so a later call that refills the window
	/// overwrites it.
	/// </summary>
	internal ReadOnlySpan<byte> At(long offset, int count, long limit)
	{
		if (offset < 0 || offset > limit || count < 0 || count > limit - offset || count > this.buffer.Length)
			throw new EndOfStreamException();
		if (count == 0)
			return [];
		// A cached window stops at this EOF so equal offsets with different check limits cannot alias.
		if (offset < this.start || count > this.end - offset || this.bound != limit)
		{
			// Fill as much as fits below the limit so nearby later requests reuse the window. The
			// count already fits because it is checked against both.
			int read = (int)Math.Min((long)this.buffer.Length, limit - offset);
			source.ReadExactly(offset, this.buffer.AsSpan(0, read));
			this.start = offset;
			this.end = offset + read;
			this.bound = limit;
		}
		return this.buffer.AsSpan((int)(offset - this.start), count);
	}
}
