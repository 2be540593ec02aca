/*
 * Saves output on Linux by writing an unnamed stage file inside a pinned parent directory,
 * flushing it, and then linking it under a name that must not already exist. Every public entry
 * point differs only in how content reaches the stage (text with a byte order mark, raw bytes, a
 * TextWriter, a Stream or the handle itself), and all of them funnel into SaveNewCore. SaveNewCore
 * validates the path, checks an optional DestinationPathReview, and pins the parent. It records
 * the parent's identity and mount, and re-checks both before writing, before linking and after the
 * directory sync. Callers see checkpoint repeatedly, beforePublish between the stage sync and the
 * link, and published once the name exists.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using LanteZo.Core.Archives.Unix;

namespace LanteZo.Core.FileSystem
{
    internal static partial class LinuxReviewedTextOutput
    {
        /// <summary>
        /// SaveNewCore calls openat on the pinned parent's descriptor rather than on a path;
        /// failure is a negative result, with the error kept for GetLastPInvokeError.
        /// </summary>
        [LibraryImport("libc", EntryPoint = "openat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
        internal static partial int OpenAt(int directory, string leaf, int flags, uint mode);

        /// <summary>
        /// Gives the unnamed stage its final name inside the pinned parent; linkat fails instead of
        /// replacing an existing name.
        /// </summary>
        [LibraryImport("libc", EntryPoint = "linkat", SetLastError = true, StringMarshalling = StringMarshalling.Utf8)]
        internal static partial int LinkAt(int oldDirectory, string oldPath, int newDirectory, string newPath, int flags);
        internal static void SaveNew(string destination, string text, Action checkpoint, Action published, CancellationToken cancellation, Action? beforePublish = null)
        {
            ArgumentNullException.ThrowIfNull(text);
            SaveNewCore(destination, stage =>
            {
                // The text is stored as UTF-8 with its byte order mark first, so "hi" becomes 3
                // preamble bytes plus 2 text bytes; SaveNewLines writes no mark.
                byte[] content = new UTF8Encoding(true).GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray();
                WriteBytes(stage, content, checkpoint, cancellation);
            }, checkpoint, published, cancellation, beforePublish);
        }

        internal static void SaveNewBytes(string destination, ReadOnlyMemory<byte> content, Action checkpoint, Action published, CancellationToken cancellation, Action? beforePublish = null) => SaveNewCore(destination, stage => WriteBytes(stage, content, checkpoint, cancellation), checkpoint, published, cancellation, beforePublish);

        private static void WriteBytes(SafeFileHandle stage, ReadOnlyMemory<byte> content, Action checkpoint, CancellationToken cancellation)
        {
            // Writes 64 KiB slices at explicit offsets, checking cancellation and calling
            // checkpoint before each one. For example, 150000 bytes go out as 65536, 65536 and
            // 18928 bytes at offsets 0, 65536 and 131072. Empty content writes nothing and never
            // calls checkpoint.
            for (int offset = 0; offset < content.Length; offset += 65536)
            {
                cancellation.ThrowIfCancellationRequested();
                checkpoint();
                RandomAccess.Write(stage, content.Span.Slice(offset, Math.Min(65536, content.Length - offset)), offset);
            }
        }
        internal static void SaveNewLines(string destination, Action<TextWriter> write, Action checkpoint, Action published, CancellationToken cancellation)
        {
            ArgumentNullException.ThrowIfNull(write);
            SaveNewCore(destination, stage =>
            {
                // The stream is built on the handle returned by Duplicate; SaveNewCore still uses
                // stage after this delegate returns, to sync and link it.
                using var utilityStream = new FileStream(UnixArchiveNative.Duplicate(stage), FileAccess.Write, 65536, false);
                using var writer = new StreamWriter(utilityStream, new UTF8Encoding(false), 65536, true);
                write(writer);
                // The writer must flush first so its buffered characters reach the stream before
                // Flush(true) pushes the stream's data to disk.
                writer.Flush(); utilityStream.Flush(true);
            }, checkpoint, published, cancellation, null);
        }

        internal static void SaveNewStream(string destination, Action<Stream> write, Action checkpoint, Action published, CancellationToken cancellation)
        {
            ArgumentNullException.ThrowIfNull(write);
            SaveNewCore(destination, stage =>
            {
                using var stream = new FileStream(UnixArchiveNative.Duplicate(stage), FileAccess.Write, 65536, false);
                write(stream); stream.Flush(true);
            }, checkpoint, published, cancellation, null);
        }
        /// <summary>
        /// Lets a caller write through the stage handle directly and pass a review that must still
        /// describe the same parent directory.
        /// </summary>
        internal static void SaveNewStage(string destination, Action<SafeFileHandle> write,
            Action checkpoint, Action published, CancellationToken cancellation,
            DestinationPathReview? approved = null, Action? beforePublish = null)
            => SaveNewCore(destination, write, checkpoint, published, cancellation,
                beforePublish, approved);
        private static void SaveNewCore(string destination, Action<SafeFileHandle> write,
            Action checkpoint, Action published, CancellationToken cancellation,
            Action? beforePublish, DestinationPathReview? approved = null)
        {
            if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException();
            ArgumentNullException.ThrowIfNull(write);
            // These are set only after the parent is pinned. VerifyParent reads them, so it can
            // only be called after both are assigned, which the compiler enforces for the captured
            // locals.
            FileIdentity original;
            ulong mount;
            ArgumentNullException.ThrowIfNull(checkpoint);
            ArgumentNullException.ThrowIfNull(published);
            // Review the lexical destination before the first native reference;
            // writing the stage through the approved root is what constrains
            // canonical paths and symlink components.
            if (!Path.IsPathFullyQualified(destination) || destination != Path.GetFullPath(destination))
                throw new IOException("Choose an absolute, normalized output path.");
            // The full path and its final component are both refused before any native descriptor
            // is opened.
            PathUtil.RefuseAmbiguousUnixName(destination);
            string parentPath = Path.GetDirectoryName(destination)
                    ?? throw new IOException("The output path has no parent directory.");
            string name = Path.GetFileName(destination);
            UnixArchiveNative.Leaf(name);
            // A review is accepted only for an existing directory equal to parentPath that still
            // matches. Its identity and mount are compared later, once the parent is pinned.
            if (approved is not null && (approved.CreatesDirectory ||
                    approved.Directory != parentPath ||
                    !approved.Matches(new UnixFileOperations(), checkpoint)))
                throw new IOException("The reviewed output directory changed. Review Save As again.");
            // This owner id is required of the parent directory, checked on every verification,
            // and of the stage file.
            uint user = UnixArchiveNative.RequireOrdinaryIdentity();
            // The pinned handle is held for the whole save, and every later native operation is
            // relative to it rather than to parentPath.
            using var parent = UnixArchiveNative.PinDirectory(parentPath);
            // Re-pins parentPath and requires both the held handle and the fresh pin to keep the
            // original identity and mount. A rename or swap of the directory at that path
            // therefore fails the save instead of redirecting it.
            void VerifyParent()
            {
                cancellation.ThrowIfCancellationRequested();
                checkpoint();
                using var current = UnixArchiveNative.PinDirectory(parentPath);
                UnixArchiveNative.RequireCreationDirectory(current, user);
                if (UnixFiles.Stat(parent)?.Identity != original
                    || UnixFiles.Stat(current)?.Identity != original
                    || UnixFiles.LinuxMountId(parent) != mount
                    || UnixFiles.LinuxMountId(current) != mount)
                    throw new IOException("The selected output directory changed during the save.");
            }
            UnixArchiveNative.RequireCreationDirectory(parent, user);
            // Only a local ext4 directory is accepted; refuse an unresolved
            // mount rather than implying a stronger crash guarantee.
            if (!Jobs.JournalRecovery.IsLocalExt4(parentPath, parent))
                throw new IOException("Saving this output requires a local Linux ext4 directory.");
            var directory = UnixFiles.Stat(parent);
            // The parent must stat as a directory; a null stat is refused too.
            if (directory is not { IsDirectory: true }) throw new IOException("The output directory has no stable native identity.");
            original = directory.Value.Identity;
            mount = UnixFiles.LinuxMountId(parent)
                ?? throw new IOException("The output directory has no Linux mount identity.");
            if (approved is not null && (approved.ExistingAncestor != parentPath
                || approved.Identity != original.ToString() || approved.MountId != mount))
                throw new IOException("The reviewed output directory changed. Review Save As again.");
            VerifyParent();
            int directoryFd = UnixArchiveNative.Fd(parent), stageFd = -1;
            // Publishing through the verified descriptor prevents replacing a reviewed
            // writable directory with a different path object. The stage remains
            // unnamed until content is durable, so a crash cannot expose a truncated file.
            stageFd = OpenAt(directoryFd, ".", 0x00400000 | LinuxOpenFlags.Current.Directory | 0x00000002 | LinuxOpenFlags.CloseOnExec, 384);
            if (stageFd < 0) throw new IOException("This directory cannot hold an unnamed output stage.", Marshal.GetLastPInvokeError());
            using var stage = new SafeFileHandle(stageFd, true);
            var staged = UnixFiles.Stat(stage);
            // The stage must be a regular file with no links, owned by user and on the parent's
            // mount. Linking it into the parent later cannot cross mounts.
            if (!(staged is { IsRegular: true, LinkCount: 0 } && staged.Value.Owner == user && UnixFiles.LinuxMountId(stage) == mount))
                throw new IOException("The unnamed output stage could not be identified.");
            // A named temporary or lock would expose persistent recognizable files
            // and costs replacement/scan exposure. Write and flush the still private stage.
            write(stage);
            // The content is synced before beforePublish and the final parent check, so the data
            // is already durable by the time a name appears.
            UnixArchiveNative.SyncFile(stage);
            beforePublish?.Invoke();
            VerifyParent();
            // This is the only step that names the file. Error 17 maps to the occupied-name
            // message and every other failure to a generic one; in both cases nothing is replaced.
            if (LinkAt(UnixArchiveNative.Fd(stage), "", directoryFd,
                    name, 0x1000) != 0)
            {
                int error = Marshal.GetLastPInvokeError();
                throw error == 17
                    ? new IOException("A file already occupies the selected output name. Choose a new name.", error)
                    : new IOException("The output could not claim the selected name without replacement.", error);
            }
            // published runs as soon as the name exists and before the identity checks, so a
            // caller learns of a published file even when a later check throws.
            published();
            // Confirms that the entry now at name is the same file as the stage that was linked.
            FileIdentity? claimed = UnixFiles.StatChild(parent, name)?.Identity,
                          opened = UnixFiles.Stat(stage)?.Identity;
            if (claimed != opened)
                throw new IOException("The published output name changed; inspect the destination before retrying.");
            // Syncs the directory so the new entry is durable, then checks the parent and the name
            // again to catch a change made during the sync.
            UnixArchiveNative.SyncDirectory(parent);
            VerifyParent();
            FileIdentity? persisted = UnixFiles.StatChild(parent, name)?.Identity;
            opened = UnixFiles.Stat(stage)?.Identity;
            if (persisted != opened)
                throw new IOException("The published output changed; inspect the destination before retrying.");
        }
    }
}
