/*
 * Gives a file a named-user ACL entry with setfacl and captures it in a LinuxAclGrantReview.
 * PosixAccessDraft.TryAdd must then insert a second named user in numeric order, ahead of the mask
 * row. setfacl has to exit with 0, so a system without it, or a filesystem without ACLs, fails at
 * that point.
 */
using System.Diagnostics;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Resources;
using LanteZo.Core.Permissions;
using Xunit;

namespace LanteZo.Tests.Core;

public class PosixAclDraftTests
{
    [Fact]
    public void AddingANamedUserBesideAnotherKeepsTheRowsInNumericOrder()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-acl-").FullName;
        try
        {
            var file = Path.Combine(root, "a.txt");
            File.WriteAllText(file, "alpha");
            // u:1234:r gives user 1234 read access, and under POSIX ACLs a named entry also brings
            // a mask entry.
            using (var setfacl = Process.Start("setfacl", ["-m", "u:1234:r", file])!)
            {
                setfacl.WaitForExit();
                Assert.Equal(0, setfacl.ExitCode);
            }
            var item = new ItemRef(Location.FileSystem(root), "a.txt", EntryKind.File, 5, 0);
            // As the ACL editor opens: a draft of the captured access rows.
            using var review = LinuxAclGrantReview.Capture(item, UnixFiles.Stat(file, followLinks: false)!.Value.Identity, CancellationToken.None);
            var draft = new PosixAccessDraft(review.Snapshot);

            // Adds user 99 with the value 6, which is read and write in POSIX permission bits, and
            // reports where the row went.
            Assert.True(draft.TryAdd(false, "99", 6, out var index));
            // User 99 sorts before user 1234 (not as text), right after the owner.
            Assert.Equal(1, index);
            Assert.Equal(["99", "1234"], draft.Rows.Where(PosixAccessDraft.IsNamed).Select(row => row.Principal!.Value.Id));
            // The mask row is second to last, after the named users.
            Assert.Equal(PosixAclTag.Mask, draft.Rows[^2].Tag);
        }
        finally { Directory.Delete(root, recursive: true); }
    }
}
