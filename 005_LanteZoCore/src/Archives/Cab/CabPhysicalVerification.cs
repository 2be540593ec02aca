using System.Buffers;
using System.Buffers.Binary;

namespace LanteZo.Core.Archives.Cab;

/// <summary>Physical observe-and-compare layer for rebuilt cabinets.</summary>
internal static class CabPhysicalVerification
{
	sealed class ForwardSource(Stream stream, long length, CancellationToken ct) : ICabSource
	{
		readonly byte[] cache = new byte[65524];
		long start = -1, end;
		public long Length => length;

		public void ReadExactly(long offset, Span<byte> destination)
		{
			// Bounds are checked up front, so each refill reads at least one byte while the
			// destination is non-empty. A shorter stream throws EndOfStreamException, which is an
			// IOException.
			if (offset < 0 || offset > length || destination.Length > length - offset)
				throw new EndOfStreamException();
			while (!destination.IsEmpty)
			{
				ct.ThrowIfCancellationRequested();
				// Any read outside the window seeks and refills from that offset, which is why the
				// stream must be seekable.
				if (offset < this.start || offset >= this.end)
				{
					stream.Position = offset;
					this.start = offset;
					int read = (int)Math.Min((long)this.cache.Length, length - offset);
					stream.ReadExactly(this.cache.AsSpan(0, read));
					this.end = this.start + read;
				}
				int copy = Math.Min(destination.Length, (int)(this.end - offset));
				this.cache.AsSpan((int)(offset - this.start), copy).CopyTo(destination);
				destination = destination[copy..];
				offset += copy;
			}
		}
	}

	/// <summary>Reads only the prepared 32-bit contiguous layout, without trusting the worker.</summary>
	internal static CabPhysicalObservation Inspect(
		Stream stream, ArchiveWriteManifest manifest,
		IReadOnlyList<ArchiveCabFolderWitness> witnesses, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(stream);
		ArgumentNullException.ThrowIfNull(manifest);
		ArgumentNullException.ThrowIfNull(witnesses);
		ct.ThrowIfCancellationRequested();
		if (!stream.CanRead || !stream.CanSeek || manifest.Profile.Format != ArchiveWriteFormat.Cab)
			throw Invalid();
		try
		{
			// The length is captured once, so every bounds check uses it even if the stream grows.
			var source = new ForwardSource(stream, stream.Length, ct);
			var header = CabHeader.Read(source, 0, source.Length, ct);
			CabFinding? geometry = CabRules.ClassifyHeader(header, source.Length);
			// The header must classify cleanly and hold exactly the folders the manifest and its
			// witnesses describe.
			if (geometry is not null || header.FileTableDamage is not null ||
				header.Folders.Count != ArchiveCabFeatures.FolderCount(manifest.Features) ||
				witnesses.Count != header.Folders.Count)
			{
				throw Invalid();
			}
			var reader = new CabReadBuffer(source);
			var runs = new (long Start, long Length)[header.Folders.Count];
			int reserve = header.CbCFData;
			Span<byte> encodedFolder = stackalloc byte[4];
			// Compressed-byte equality follows only the header-validated folder data blocks.
			for (int i = 0; i < header.Folders.Count; i++)
			{
				CabFolderEntry folder = header.Folders[i];
				using var digest = System.Security.Cryptography.IncrementalHash.CreateHash(
					System.Security.Cryptography.HashAlgorithmName.SHA256);
				// The witness digest covers this tag, the method, the block count, the folder's
				// reserve and every raw record, in that order, as the worker's catalog hashes it.
				digest.AppendData("FCCABW1"u8);
				BinaryPrimitives.WriteUInt16LittleEndian(encodedFolder, folder.TypeCompress);
				BinaryPrimitives.WriteUInt16LittleEndian(encodedFolder[2..], folder.CCFData);
				digest.AppendData(encodedFolder);
				digest.AppendData(folder.Reserve.Span);
				long offset = folder.CoffCabStart;
				for (int block = 0; block < folder.CCFData; block++, ct.ThrowIfCancellationRequested())
				{
					// The buffer's window moves on the next read, so the header and reserve are copied.
					byte[] raw = reader.At(offset, 8 + reserve, source.Length).ToArray();
					CabBlockHeader info = CabBlockHeader.Read(raw);
					// Every block but the last must expand to exactly the maximum size. Packed and
					// plain sizes must both lie between 1 and the largest block a decoder accepts.
					if (block != folder.CCFData - 1 && info.Plain != CabLayoutPlanner.MaximumUncompressedBlockSize ||
						info.Packed is 0 || info.Packed > CabFormat.FdiBlockLimit(folder.TypeCompress) ||
						info.Plain is 0 or > CabLayoutPlanner.MaximumUncompressedBlockSize)
					{
						throw Invalid();
					}
					ReadOnlySpan<byte> packed = reader.At(offset + 8 + reserve, info.Packed, source.Length);
					// The checksum covers the data, then the two sizes, as the worker's reader checks
					// it. A zero field means the block carries no checksum.
					if (info.Checksum != 0 && CabChecksum.Compute(raw.AsSpan(4, 4), CabChecksum.Compute(packed, 0)) != info.Checksum)
					{
						throw ChecksumMismatch();
					}
					// The whole record goes into the digest, which is matched against the witness
					// with the same folder index.
					digest.AppendData(raw);
					digest.AppendData(packed);
					offset += 8 + reserve + info.Packed;
				}
				runs[i] = (folder.CoffCabStart, offset - folder.CoffCabStart);
				if (Convert.ToHexString(digest.GetHashAndReset()) != witnesses[i].Sha256)
					throw RawMismatch();
			}
			Array.Sort(runs, static (left, right) => left.Start.CompareTo(right.Start));
			return new CabPhysicalObservation(header, witnesses, runs);
		}
		catch (ArchiveWriteException)
		{
			throw;
		}
		catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
		{
			throw new ArchiveWriteException(
				ArchiveWriteReason.SourceChanged, "The held cabinet could not be reread for physical verification.", exception);
		}
	}

	/// <summary>Counts the folders of the original cabinet, refusing one that does not classify cleanly.</summary>
	internal static int SourceFolderCount(Stream original, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(original);
		if (!original.CanRead || !original.CanSeek)
			throw RawMismatch();
		try
		{
			var source = new ForwardSource(original, original.Length, ct);
			CabHeader header = CabHeader.Read(source, 0, source.Length, ct);
			CabFinding? geometry = CabRules.ClassifyHeader(header, source.Length);
			if (geometry is not null || header.FileTableDamage is not null)
				throw RawMismatch();
			return header.Folders.Count;
		}
		catch (ArchiveWriteException)
		{
			throw;
		}
		catch (Exception exception) when (exception is InvalidDataException or
			IOException or UnauthorizedAccessException)
		{
			throw RawMismatch();
		}
	}

	internal static ArchiveWriteException RawMismatch() => new(
		ArchiveWriteReason.VerificationFailed,
		"The check of the rebuilt cabinet found that a CAB folder (a group of files compressed together) which had to be copied unchanged differs from the original. Nothing was published; the original cabinet is unchanged.")
	{ Data = {
		["LanteZo.ArchiveUserMessage"] = "The check of the rebuilt cabinet found that a CAB folder (a group of files compressed together) which had to be copied unchanged differs from the original. Nothing was published; the original cabinet is unchanged.",
		["LanteZo.CabRefusalId"] = "CAB-V-01",
	} };

	internal static ArchiveWriteException ChecksumMismatch() => new(
		ArchiveWriteReason.VerificationFailed,
		"A rebuilt data block has an incorrect checksum field. LanteZo stopped before publishing the cabinet.")
	{ Data = {
		["LanteZo.ArchiveUserMessage"] = "A rebuilt data block has an incorrect checksum field. LanteZo stopped before publishing the cabinet.",
		["LanteZo.CabRefusalId"] = "CAB-V-02",
	} };

	/// <summary>
	/// Unlike the two refusals above, this carries no user message or refusal id in Data.
	/// </summary>
	static ArchiveWriteException Invalid() => new(
		ArchiveWriteReason.ProtocolViolation,
		"The CAB worker's manifest or witness disagrees with the retained physical cabinet.");
}
