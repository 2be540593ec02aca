using LanteZo.Core.Archives;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using Xunit;
namespace LanteZo.Tests.Jobs;
public class ScratchTests
{
    [Fact]
    public void MoveRenameBulkDeleteCreateLink()
    {
        var root = Directory.CreateTempSubdirectory("lz-scratch-").FullName;
        try
        {
            var a = Directory.CreateDirectory(Path.Combine(root, "a")).FullName;
            var b = Directory.CreateDirectory(Path.Combine(root, "b")).FullName;
            Directory.CreateDirectory(Path.Combine(a, "sub"));
            File.WriteAllText(Path.Combine(a, "sub", "x.txt"), "x");
            File.WriteAllText(Path.Combine(a, "y.txt"), "y");

            var jobs = new JobManager(new PortableFileOperations(), new ProviderRegistry(new LocalFileSystemProvider()), Path.Combine(root, "j"), ArchiveJobBackends.Empty, new NoStorageTransforms());
            Job Run(JobRequest r) { var j = jobs.Submit(r); var d = DateTime.UtcNow.AddSeconds(20); while (!j.State.IsFinished() && DateTime.UtcNow < d) { if (j.Decision is { } p) p.Resolve(new Decision(DecisionAction.Replace)); Thread.Sleep(20); } Assert.True(j.State.IsFinished(), string.Join(";", j.Issues.Select(i => i.Message))); return j; }
            var la = Location.FileSystem(a); var lb = Location.FileSystem(b);
            var mv = Run(new JobRequest { Kind = JobKind.Move, Sources = [new ItemRef(la, "sub", EntryKind.Directory), new ItemRef(la, "y.txt", EntryKind.File)], Destination = lb });
            Assert.True(File.Exists(Path.Combine(b, "sub", "x.txt")), string.Join(";", mv.Issues.Select(i => i.Message)));
            Assert.True(File.ReadAllText(Path.Combine(b, "y.txt")) == "y", mv.State + ": " + string.Join(";", mv.Issues.Select(i => i.Message + " @" + i.Path)));
            Assert.False(File.Exists(Path.Combine(a, "y.txt")));
            var rn = Run(new JobRequest { Kind = JobKind.Rename, Sources = [new ItemRef(lb, "y.txt", EntryKind.File)], NewName = "z.txt" });
            Assert.True(File.Exists(Path.Combine(b, "z.txt")), rn.State + string.Join(";", rn.Issues.Select(i => i.Message)));
            File.WriteAllText(Path.Combine(b, "w.txt"), "w");
            var bulk = Run(new JobRequest { Kind = JobKind.BulkRename, Sources = [new ItemRef(lb, "z.txt", EntryKind.File), new ItemRef(lb, "w.txt", EntryKind.File)], NewNames = ["w.txt", "z.txt"] });
            Assert.Equal("w", File.ReadAllText(Path.Combine(b, "z.txt")));
            Assert.Equal("y", File.ReadAllText(Path.Combine(b, "w.txt")));
            var cr = Run(new JobRequest { Kind = JobKind.CreateDirectory, Destination = lb, NewName = "made" });
            Assert.True(Directory.Exists(Path.Combine(b, "made")), string.Join(";", cr.Issues.Select(i => i.Message)));
            var ln = Run(new JobRequest { Kind = JobKind.Link, Sources = [new ItemRef(lb, "w.txt", EntryKind.File)], Destination = lb, NewNames = ["w-link"], Link = new LinkOptions(LinkKind.Symbolic, true) });
            Assert.Equal("w-link", Path.GetFileName(Path.Combine(b, "w-link")));
            Assert.Equal("w.txt", new FileInfo(Path.Combine(b, "w-link")).LinkTarget);
            var del = Run(new JobRequest { Kind = JobKind.Delete, Sources = [new ItemRef(lb, "sub", EntryKind.Directory)] });
            Assert.False(Directory.Exists(Path.Combine(b, "sub")), string.Join(";", del.Issues.Select(i => i.Message)));
            var undo = Run(jobs.SubmitUndo(bulk.TryReserveUndo()!).Request);
        }
        finally { Directory.Delete(root, true); }
    }
}
