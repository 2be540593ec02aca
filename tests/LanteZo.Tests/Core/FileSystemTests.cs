/*
 * Runs the Unix trash and the extended attribute reader on real files. The trash test points
 * XDG_DATA_HOME at a temporary folder, so the trash lives under root/data/Trash. It recycles two
 * files of the same name and restores them in turn, and puts the variable back to its saved value
 * in finally.
 */
using System.Text;
using LanteZo.Core.FileSystem;
using LanteZo.Core.HiddenData;
using Xunit;

namespace LanteZo.Tests.Core;

/// <summary>The trash test sets XDG_DATA_HOME, which the whole process reads: nothing runs beside it.</summary>
[CollectionDefinition(nameof(FileSystemTests), DisableParallelization = true)]
[Collection(nameof(FileSystemTests))]
public class FileSystemTests
{
    [Fact]
    public void AnItemGoesToTheTrashWithItsRecordAndComesBack()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-trash-").FullName;
        // The saved value may be null, and setting null in finally then removes the variable
        // again.
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        try
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
            var file = Path.Combine(root, "a b.txt");
            File.WriteAllText(file, "alpha");
            var files = new UnixFileOperations();

            Assert.Equal(RecycleClassification.Sidecar, files.ClassifyRecycle(file, 5));
            var result = Assert.Single(files.RecycleIdentified([(file, null)], null, CancellationToken.None)!);
            Assert.Equal(RecycleOutcome.Recycled, result.Outcome);
            Assert.False(File.Exists(file));
            // The first item keeps its own name under Trash/files, and that path serves as its
            // RecycledId.
            Assert.Equal(Path.Combine(root, "data", "Trash", "files", "a b.txt"), result.RecycledId);
            var record = Path.Combine(root, "data", "Trash", "info", "a b.txt.trashinfo");
            // The record holds the escaped original path on a line of its own; the escape turns
            // the space into %20.
            Assert.Contains("\nPath=" + UnixTrash.Escape(file) + "\n", File.ReadAllText(record));
            Assert.Contains("%20b.txt", UnixTrash.Escape(file));

            // A second item of that name takes another name in the trash; while it is back in place,
            // the first one may not return over it.
            File.WriteAllText(file, "other");
            var second = Assert.Single(files.RecycleIdentified([(file, null)], null, CancellationToken.None)!);
            Assert.Equal(RecycleOutcome.Recycled, second.Outcome);
            Assert.NotEqual(result.RecycledId, second.RecycledId);
            // The second item is restored first and takes the original name, which blocks the
            // first item until that file is deleted.
            Assert.True(files.TryRestoreRecycled(second.RecycledId!, file, out var error), error);
            Assert.False(files.TryRestoreRecycled(result.RecycledId!, file, out error));
            Assert.Equal("Another item now has the original name.", error);
            File.Delete(file);
            Assert.True(files.TryRestoreRecycled(result.RecycledId!, file, out error), error);
            Assert.Equal("alpha", File.ReadAllText(file));
            // A successful restore also removes the matching .trashinfo record.
            Assert.False(File.Exists(record));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void AnExtendedAttributeIsListedAndReadAsHiddenData()
    {
        var root = Directory.CreateTempSubdirectory("lantezo-hidden-").FullName;
        try
        {
            var file = Path.Combine(root, "a.txt");
            File.WriteAllText(file, "alpha");
            // The attribute is set in the user namespace, the one an unprivileged process may
            // write.
            Assert.True(Xattr.Set(file, "user.lantezo.note", "kept aside"));
            var hidden = new UnixHiddenData();

            var item = Assert.Single(hidden.List(file));
            // The size of 10 is the UTF-8 byte length of "kept aside".
            Assert.Equal(("user.lantezo.note", HiddenKind.Attribute, 10L), (item.Name, item.Kind, item.Size));
            Assert.Equal("kept aside", Encoding.UTF8.GetString(hidden.Read(file, item, 1024)));
        }
        finally { Directory.Delete(root, recursive: true); }
    }
}
