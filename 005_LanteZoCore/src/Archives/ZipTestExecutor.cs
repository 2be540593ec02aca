/*
 * Tests ZIP files by wrapping ZipTester in ProviderArchiveTestExecutor, which runs the job and
 * does the reporting. ZipTester recognizes a ZIP by its first four bytes and decompresses every
 * member. It then compares the length and a CRC-32 computed with its own table against the values
 * stored for that member. Every member that finishes lands in exactly one of passed, damaged or
 * not checked, with a line for each one that did not pass.
 */
using System.IO.Compression;
using LanteZo.Core.Jobs;
using LanteZo.Core.FileSystem;

namespace LanteZo.Core.Archives;

/// <summary>
/// Tests ZIP archives when no archive provider takes the sources: every member is read to its end
/// and its CRC-32 compared with the stored one. Counting and reporting are those of every tester.
/// </summary>
internal sealed class ZipTestExecutor(Job job, IFileSystemOperations files, JobJournal journal) : IJobExecutor
{
    /// <summary>
    /// Execute only delegates, so job progress, journal and totals come entirely from the inner
    /// executor.
    /// </summary>
    private readonly ProviderArchiveTestExecutor inner = new(job, files, journal, new ZipTester());

    public void Execute() => inner.Execute();

    internal sealed class ZipTester : IArchiveTester
    {
        public bool CanTest(string path)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                Span<byte> magic = stackalloc byte[4];
                // "PK" 3 4 begins a local file header, and "PK" 5 6 is the end record that an
                // empty ZIP starts with. A file shorter than four bytes returns false.
                return stream.ReadAtLeast(magic, 4, throwOnEndOfStream: false) == 4
                    && magic[0] == (byte)'P' && magic[1] == (byte)'K' && magic[2] is 3 or 5 && magic[3] is 4 or 6;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return false; }
        }

        public ArchiveTestReport Test(string path, IProgress<long>? progress, CancellationToken ct)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024);
            ZipArchive zip;
            try { zip = ArchiveLegacyNames.OpenZip(stream, leaveOpen: true); }
            catch (InvalidDataException error) { throw new InvalidDataException(ArchiveTestTexts.Detail(error.Message), error); }
            using (zip)
            {
                var lines = new List<ArchiveTestLine>();
                int files = 0, passed = 0, damaged = 0, notChecked = 0;
                // done accumulates across members, so progress reports the total decompressed
                // bytes so far, not a per-member count.
                long done = 0;
                var buffer = new byte[64 * 1024];
                foreach (var entry in zip.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    // Folder entries carry no content.
                    if (entry.FullName.EndsWith('/')) continue;
                    files++;
                    // Encrypted members are never read; they are counted as not checked with a
                    // warning.
                    if (entry.IsEncrypted)
                    {
                        notChecked++;
                        lines.Add(new(IssueSeverity.Warning, entry.FullName, "“" + entry.Name + "” is encrypted and was not checked."));
                        continue;
                    }
                    // opened tells a failure in Open() (refused method or header) apart from a
                    // failure while decoding.
                    bool opened = false;
                    try
                    {
                        // Crc32 continues from the previous value, so chunked reading gives the
                        // one-shot result; an empty member ends at 0.
                        uint crc = 0;
                        long length = 0;
                        using (var content = entry.Open())
                        {
                            opened = true;
                            int read;
                            while ((read = content.Read(buffer)) != 0)
                            {
                                ct.ThrowIfCancellationRequested();
                                crc = Crc32(crc, buffer.AsSpan(0, read));
                                length += read;
                                done += read;
                                progress?.Report(done);
                            }
                        }
                        // A member passes only when both its length and its CRC match the stored
                        // values.
                        if (length != entry.Length || crc != entry.Crc32)
                        {
                            damaged++;
                            lines.Add(new(IssueSeverity.Error, entry.FullName, "“" + entry.Name + "” is damaged: its content does not match its checksum."));
                        }
                        else passed++;
                    }
                    catch (InvalidDataException error)
                    {
                        damaged++;
                        // Opening the member refuses its method or header; past that, the decoder calls damaged data an
                        // "unsupported compression method", which it is not.
                        lines.Add(new(IssueSeverity.Error, entry.FullName, "“" + entry.Name + "”" + (opened
                            ? " is damaged: its content could not be decompressed."
                            : ": " + ArchiveTestTexts.Detail(error.Message))));
                    }
                }
                return new ArchiveTestReport(files, passed, 0, damaged, notChecked, null!, lines);
            }
        }

        /// <summary>
        /// The table is built once, when the type is first used, and is then only read.
        /// </summary>
        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                // Each of the 256 byte values is shifted eight times, XORing with the reflected
                // polynomial whenever the low bit is set.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }

        /// <summary>Continues the ZIP CRC-32 (reflected, polynomial 0xEDB88320) over the bytes.</summary>
        internal static uint Crc32(uint crc, ReadOnlySpan<byte> bytes)
        {
            // Inverting on entry and on exit makes Crc32(0, bytes) the standard CRC-32. For
            // example, "123456789" gives 0xCBF43926.
            uint c = ~crc;
            foreach (var b in bytes) c = Table[(c ^ b) & 0xFF] ^ (c >> 8);
            return ~c;
        }
    }
}
