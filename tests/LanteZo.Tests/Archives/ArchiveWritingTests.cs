using System.Diagnostics;
using System.IO.Pipelines;
using System.Text;
using LanteZo.Archives;
using LanteZo.Archives.Writing;
using LanteZo.Core.Archives;
using LanteZo.Core.Archives.Unix;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Core.State;
using Xunit;
using static LanteZo.Tests.Archives.ArchiveReadingTests;

namespace LanteZo.Tests.Archives;

/// <summary>Archive writing jobs: create, add, delete, rename and replace members, read back with the program's
/// reader and with the tools that made the reading tests' archives (7z, GNU tar, gzip, bzip2, zstd).</summary>
// Level: the job route as ArchiveMutationHost.CreateUnixJobs wires it (ArchiveWriteRoutes.Compose -> UnixArchiveJobBackend
// -> JobManager.SubmitArchive / ReviewArchiveUpdateAsync), in a child dotnet as uid 65534 because TargetProblem refuses
// root, with the worker payload run in-process over ArchiveWorkerTransport in place of the confined launcher, which needs
// Landlock ABI 8 and cgroup2 delegation that this kernel lacks.
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class ArchiveWritingTests : IClassFixture<ArchiveWritingTests.Binaries>, IDisposable
{
    private const int Nobody = 65534;
    /// <summary>A modification time finer than the 100 ns .NET keeps, as seconds since 1970.</summary>
    private const string NanosecondTime = "1614834367.123456789";
    private readonly Binaries _binaries;
    private readonly string _dir = Directory.CreateTempSubdirectory("lantezo-writing-").FullName;
    private readonly ArchiveProvider _archives = new();

    public ArchiveWritingTests(Binaries binaries) => _binaries = binaries;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void ZipSevenZipRar5AndCabCreateThenAddDeleteRenameAndReplaceMembers()
    {
        foreach (var (format, name) in new[] { ("Zip", "new.zip"), ("SevenZip", "new.7z"), ("Rar5", "new.rar"), ("Cab", "new.cab") })
        {
            var archive = Sources(name);
            // CAB keeps no folders, only the folder names of its files.
            Assert.Equal(format == "Cab" ? Edited.Select(step => step.Replace("dir:0 ", "")) : Edited, Jobs(Edits(format, archive)));
            ReadsBackEdited(archive);
            // p7zip-full reads all but RAR5, whose codec it lacks.
            if (format != "Rar5") Assert.Equal("delta delta delta\n", Tool(_dir, "7z", "x", "-so", archive, "dir/c.txt"));
        }
    }

    [Fact]
    public void TarAndCompressedTarsCreateAndEditMembersKeepingExactPaxTimes()
    {
        foreach (var (format, name) in new[] { ("Tar", "new.tar"), ("TarGzip", "new.tar.gz"), ("TarBzip2", "new.tar.bz2"), ("TarZstd", "new.tar.zst") })
        {
            var archive = Sources(name);
            Assert.Equal(Edited, Jobs(Edits(format, archive)));
            ReadsBackEdited(archive);
            // GNU tar finds the compression itself and sets the PAX times to the nanosecond.
            var output = Directory.CreateDirectory(Path.Combine(_dir, "x-" + name)).FullName;
            Tool(output, "tar", "-xf", archive);
            Assert.Equal("bravo bravo\n", File.ReadAllText(Path.Combine(output, "dir", "bb.txt")));
            Assert.Equal(NanosecondTime + "\n", Tool(output, "stat", "-c", "%.9Y", "dir/bb.txt"));
            Assert.Equal("delta delta delta\n", File.ReadAllText(Path.Combine(output, "dir", "c.txt")));
            // A replaced member keeps its own metadata: c.txt's time, added in the second job.
            Assert.Equal("1614834368.123456789\n", Tool(output, "stat", "-c", "%.9Y", "dir/c.txt"));
        }
    }

    [Fact]
    public void CompressedSingleFilesAreCreatedAndTheirContentReplaced()
    {
        foreach (var (format, name, tool) in new[] { ("Gzip", "a.txt.gz", "gzip"), ("Bzip2", "a.txt.bz2", "bzip2"), ("Zstd", "a.txt.zst", "zstd") })
        {
            var archive = Sources(name);
            var member = ArchiveStandalone.MemberName;
            Assert.Equal([member + ":6", member + ":8"], Jobs(
                ["create", format, archive, member, Src("a.txt")],
                ["replace", archive, member, Src("c.txt")]));
            Assert.Equal("charlie\n", Tool(_dir, tool, "-dc", archive));
            var entry = Assert.Single(List(_archives, Root(archive)));
            Assert.Equal("charlie\n", Encoding.ASCII.GetString(Read(_archives, Root(archive), entry)));
        }
    }

    [Fact]
    public void APasswordedSevenZipIsCreatedAndUpdatedWithItsPassword()
    {
        var archive = Sources("secret.7z");
        Assert.Equal(["a.txt:6 dir:0 dir/b.txt:12", "a.txt:6 dir:0 dir/b.txt:12 dir/c.txt:8", "dir:0 dir/b.txt:12 dir/c.txt:8"], Jobs(
            ["password", "right"],
            ["create", "SevenZip", archive, "a.txt", Src("a.txt"), "dir", Src("dir")],
            ["add", archive, "dir/c.txt", Src("c.txt")],
            ["delete", archive, "a.txt"]));
        // Without its password the member commands' review asks for it (the terminal's password stage).
        Assert.Equal(["PasswordRequired"], Jobs(["locked", archive]));
        // p7zip reads the members with the password only.
        Assert.NotEqual(0, Exit(_dir, "7z", "t", "-pwrong", archive));
        Assert.Equal("charlie\n", Tool(_dir, "7z", "x", "-so", "-pright", archive, "dir/c.txt"));
        using var password = new ArchiveJobPassword("right");
        using var view = _archives.OpenReadView(Root(archive), password, default, false);
        var dir = Root(archive).WithPath("dir");
        Assert.Equal("bravo bravo\n", Encoding.ASCII.GetString(Read(_archives, dir, Named(List(_archives, dir), "b.txt"))));
        // The view holds its password until it is disposed.
        using (var copy = _archives.CopyViewPassword(dir)) Assert.NotNull(copy);
        view.Dispose();
        Assert.Throws<ObjectDisposedException>(() => password.CreateGrant());
        Assert.Null(_archives.CopyViewPassword(dir));
        // Encrypted names: the review asks AES-256 of the data, finds the names encrypted too and keeps them so.
        var hidden = Path.Combine(_dir, "hidden.7z");
        Assert.Equal(["a.txt:6", "a.txt:6 dir/c.txt:8"], Jobs(["password", "right", "names"],
            ["create", "SevenZip", hidden, "a.txt", Src("a.txt")], ["add", hidden, "dir/c.txt", Src("c.txt")]));
        Assert.NotEqual(0, Exit(_dir, "7z", "l", "-pwrong", hidden));
        Assert.Equal("charlie\n", Tool(_dir, "7z", "x", "-so", "-pright", hidden, "dir/c.txt"));
    }

    [Fact]
    public void ArchivesMadeByGnuTarAnd7zAtMode0644AreUpdatedAndKeepTheirMode()
    {
        var tar = Sources("gnu.tar");
        var sevenZip = Path.Combine(_dir, "tool.7z");
        Tool(Path.Combine(_dir, "src"), "tar", "--format=ustar", "-cf", tar, "a.txt", "dir");
        // Not solid: the writer refuses solid 7z folders (they need a write profile of their own).
        Tool(Path.Combine(_dir, "src"), "7z", "a", "-ms=off", sevenZip, "a.txt", "dir");
        foreach (var archive in new[] { tar, sevenZip })
        {
            File.SetUnixFileMode(archive, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
            Own(archive);
            Assert.Equal(["a.txt:6 dir:0 dir/b.txt:12 dir/c.txt:8", "dir:0 dir/b.txt:12 dir/c.txt:8"], Jobs(
                ["add", archive, "dir/c.txt", Src("c.txt")],
                ["delete", archive, "a.txt"]));
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead, File.GetUnixFileMode(archive));
            Assert.Equal("charlie\n", Tool(_dir, "7z", "x", "-so", archive, "dir/c.txt"));
            var dir = Root(archive).WithPath("dir");
            Assert.Equal(["b.txt", "c.txt"], List(_archives, dir).Select(e => e.Name).Order());
        }
    }

    /// <summary>Skip at the prompt about names already in the archive keeps every existing member, and the job finishes.</summary>
    [Fact]
    public void SkippingNamesAlreadyInATarKeepsItsMembers()
    {
        var archive = Sources("skip.tar");
        Assert.Equal(["a.txt:6", "a.txt:6"], Jobs(
            ["create", "Tar", archive, "a.txt", Src("a.txt")],
            ["answer", "Skip"],
            ["add", archive, "a.txt", Src("c.txt")]));
    }

    /// <summary>A CAB edit's review names the folders that no remaining file keeps: "a-b" only, though the file names
    /// sort "a-b/" before "a/" and the folder names "a" before "a-b".</summary>
    [Fact]
    public void ACabEditNamesOnlyTheFoldersThatNoRemainingFileKeeps()
    {
        var (count, samples) = ArchiveCabTransformPlan.VanishedDirectories(["a-b/y.txt", "a/x.txt"], ["a/x.txt"], [], 10);
        Assert.Equal(1, count);
        Assert.Equal(["a-b"], samples);
    }

    /// <summary>A job's stage and inputs exchange each write and read with the host, so a bzip2 file (its coder writes and
    /// reads a byte or two at a time) is written and read back in gathered chunks, and whole: a 5 MB file took minutes.</summary>
    [Fact]
    public void ABzip2FileIsWrittenAndReadInGatheredChunks()
    {
        var data = new byte[1_000_000];
        new Random(1).NextBytes(data);
        var stage = new CountedStage();
        using (var bzip2 = new StrictBzip2WriteStream(stage, 9, default)) bzip2.Write(data);
        Assert.InRange(stage.Writes, 1, 100);
        stage.Position = 0;
        using var read = new MemoryStream();
        using (var decoded = new StrictBzip2ReadStream(stage, default)) decoded.CopyTo(read);
        Assert.Equal(data, read.ToArray());
        Assert.InRange(stage.Reads, 1, 100);
    }

    private sealed class CountedStage : MemoryStream
    {
        internal int Writes { get; private set; }
        internal int Reads { get; private set; }
        public override int Read(byte[] buffer, int offset, int count) { Reads++; return base.Read(buffer, offset, count); }
        public override int Read(Span<byte> buffer) { Reads++; return base.Read(buffer); }
        public override void Write(byte[] buffer, int offset, int count) { Writes++; base.Write(buffer, offset, count); }
        public override void Write(ReadOnlySpan<byte> buffer) { Writes++; base.Write(buffer); }
        public override void WriteByte(byte value) { Writes++; base.WriteByte(value); }
    }

    /// <summary>
    /// A terminal panel inside a 7z lists it through the tab's read view; once an archive job of that archive finishes,
    /// the view is opened anew, with the password the old view held, and the panel lists the archive as it is now. Here
    /// the job runs in this process (as root in CI, where the route refuses it), so 7z makes the change first.
    /// </summary>
    [Fact]
    public void ATerminalPanelInsideAnArchiveListsItAnewAfterAnArchiveJob()
    {
        var left = Directory.CreateDirectory(Path.Combine(_dir, "L")).FullName;
        var right = Directory.CreateDirectory(Path.Combine(_dir, "R")).FullName;
        var archive = Path.Combine(left, "panel.7z");
        Sources("unused");
        Tool(Path.Combine(_dir, "src"), "7z", "a", "-ms=off", "-pright", "-mhe=on", archive, "a.txt", "dir");
        var posted = new System.Collections.Concurrent.ConcurrentQueue<Action>();
        using var paths = new LanteZo.Terminal.PrototypePaths(Path.Combine(_dir, "fixture"), left, right);
        using var session = new LanteZo.Terminal.LocalTerminalSession(paths, new LanteZo.Terminal.OwnerDispatcher(posted.Enqueue), null, null);
        paths.CompleteStartup();
        string Screen(Func<string, bool> until)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                while (posted.TryDequeue(out var work)) work();
                var text = session.Render(120, 40).AsMonospaceText();
                if (until(text) || DateTime.UtcNow > deadline) return text;
                Thread.Sleep(20);
            }
        }
        Screen(text => text.Contains("panel.7z"));
        session.OnKey(new LanteZo.Core.Commands.KeyChord("Down"), "");
        session.OnKey(new LanteZo.Core.Commands.KeyChord("Enter"), "");
        Assert.Contains("UNLOCK ARCHIVE", Screen(text => text.Contains("UNLOCK ARCHIVE")));
        foreach (var typed in "right") session.OnKey(new LanteZo.Core.Commands.KeyChord(typed.ToString().ToUpperInvariant()), typed.ToString());
        session.OnKey(new LanteZo.Core.Commands.KeyChord("Enter"), "");
        Assert.Contains("a.txt", Screen(text => text.Contains("a.txt") && text.Contains("Archive reader ready")));
        Tool(_dir, "7z", "d", "-pright", archive, "a.txt");
        var jobs = (JobManager)typeof(LanteZo.Terminal.LocalTerminalSession)
            .GetField("_jobs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(session)!;
        var job = jobs.SubmitArchive(new ArchivePlan(archive, null, [new(ArchiveChangeKind.Delete, "a.txt", null)],
            System.IO.Compression.CompressionLevel.Optimal, false, ArchiveWriteProfile.ForSevenZip()), null, QueueMode.Background, "Remove a.txt", null);
        Screen(_ => job.State.IsFinished());
        var shown = Screen(text => text.Contains("dir/") && !text.Contains("a.txt") && !text.Contains("refreshing"));
        Assert.DoesNotContain("Cannot list", shown);
        Assert.DoesNotContain("UNLOCK ARCHIVE", shown);
        Assert.DoesNotContain("a.txt", shown);
        Assert.Contains("dir/", shown);
    }

    /// <summary>The members after each of the five jobs of <see cref="Edits"/>, as "name:length", folders without a slash.</summary>
    private static readonly string[] Edited =
    [
        "a.txt:6 dir:0 dir/b.txt:12",
        "a.txt:6 dir:0 dir/b.txt:12 dir/c.txt:8",
        "dir:0 dir/b.txt:12 dir/c.txt:8",
        "dir:0 dir/bb.txt:12 dir/c.txt:8",
        "dir:0 dir/bb.txt:12 dir/c.txt:18",
    ];

    private string[][] Edits(string format, string archive) =>
    [
        ["create", format, archive, "a.txt", Src("a.txt"), "dir", Src("dir")],
        ["add", archive, "dir/c.txt", Src("c.txt")],
        ["delete", archive, "a.txt"],
        ["rename", archive, "dir/b.txt", "dir/bb.txt"],
        ["replace", archive, "dir/c.txt", Src("d.txt")],
    ];

    private void ReadsBackEdited(string archive)
    {
        var root = Root(archive);
        Assert.Equal(EntryKind.Directory, Assert.Single(List(_archives, root)).Kind);
        var dir = root.WithPath("dir");
        var members = List(_archives, dir);
        Assert.Equal(["bb.txt", "c.txt"], members.Select(e => e.Name).Order());
        Assert.Equal("bravo bravo\n", Encoding.ASCII.GetString(Read(_archives, dir, Named(members, "bb.txt"))));
        Assert.Equal("delta delta delta\n", Encoding.ASCII.GetString(Read(_archives, dir, Named(members, "c.txt"))));
    }

    /// <summary>A fresh src/ of a.txt, dir/b.txt, c.txt and d.txt (b.txt and c.txt with nanosecond times), all of the test
    /// folder owned by uid 65534; returns the archive path <paramref name="name"/> in the test folder.</summary>
    private string Sources(string name)
    {
        var src = Path.Combine(_dir, "src");
        if (Directory.Exists(src)) Directory.Delete(src, recursive: true);
        Directory.CreateDirectory(Path.Combine(src, "dir"));
        File.WriteAllText(Path.Combine(src, "a.txt"), "alpha\n");
        File.WriteAllText(Path.Combine(src, "dir", "b.txt"), "bravo bravo\n");
        File.WriteAllText(Path.Combine(src, "c.txt"), "charlie\n");
        File.WriteAllText(Path.Combine(src, "d.txt"), "delta delta delta\n");
        Tool(src, "touch", "-m", "-d", "@" + NanosecondTime, "dir/b.txt");
        Tool(src, "touch", "-m", "-d", "@1614834368.123456789", "c.txt");
        File.SetUnixFileMode(_dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Own(_dir);
        return Path.Combine(_dir, name);
    }

    /// <summary>Gives uid 65534, which the jobs run as under root, what the test made.</summary>
    private static void Own(string path)
    {
        if (Environment.IsPrivilegedProcess) Tool("/", "chown", "-R", $"{Nobody}:{Nobody}", path);
    }

    private string Src(string name) => Path.Combine(_dir, "src", name);

    /// <summary>Runs the steps in one child (as uid 65534 under root) and returns the members the program's review reads after each job.</summary>
    private string[] Jobs(params string[][] steps)
    {
        var home = Path.Combine(_dir, "job-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        var script = Path.Combine(home, "steps");
        File.WriteAllLines(script, steps.Select(step => string.Join('\t', step)));
        Own(home);
        string[] user = Environment.IsPrivilegedProcess ? ["setpriv", $"--reuid={Nobody}", $"--regid={Nobody}", "--clear-groups"] : [];
        // The test host runs under the dotnet muxer, which starts this assembly again with the startup hook.
        var dotnet = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? Environment.ProcessPath! : "dotnet";
        var command = user.Concat(["env", "-i", "HOME=" + home, "PATH=/usr/bin:/bin", "DOTNET_STARTUP_HOOKS=" + _binaries.Assembly,
            ArchiveJobChild.ScriptVariable + "=" + script, dotnet, "exec", _binaries.Assembly]).ToArray();
        var start = new ProcessStartInfo(command[0]) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = home };
        foreach (var arg in command.Skip(1)) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var read = process.StandardOutput.ReadToEndAsync();
        var finished = process.WaitForExit(TimeSpan.FromMinutes(5));
        if (!finished) process.Kill(entireProcessTree: true);
        var output = read.Result;
        Assert.True(finished, "The archive jobs did not finish: " + output);
        var results = output.Split('\n').Where(line => line.StartsWith("members\t", StringComparison.Ordinal)).Select(line => line[8..]).ToArray();
        Assert.True(process.ExitCode == 0 && results.Length == steps.Count(step => step[0] is not ("password" or "answer")), $"The archive jobs failed:\n{output}{error.Result}");
        return results;
    }

    /// <summary>Runs a tool that must succeed and returns its output.</summary>
    private static string Tool(string folder, string name, params string[] args)
    {
        var (code, output, error) = Start(folder, name, args);
        Assert.True(code == 0, $"{name} failed: {error}{output}");
        return output;
    }

    private static int Exit(string folder, string name, params string[] args) => Start(folder, name, args).Code;

    private static (int Code, string Output, string Error) Start(string folder, string name, string[] args)
    {
        var start = new ProcessStartInfo(name) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    /// <summary>The test binaries where uid 65534 can read them: in place, or else a copy (wherever the checkout lies).</summary>
    public sealed class Binaries : IDisposable
    {
        private readonly string? _copy;

        public Binaries()
        {
            var built = Path.Combine(AppContext.BaseDirectory, "LanteZo.Tests.dll");
            if (!Environment.IsPrivilegedProcess || Exit("/", "setpriv", $"--reuid={Nobody}", $"--regid={Nobody}", "--clear-groups", "test", "-r", built) == 0)
            {
                Assembly = built;
                return;
            }
            _copy = Directory.CreateTempSubdirectory("lantezo-writing-bin-").FullName;
            File.SetUnixFileMode(_copy, (UnixFileMode)0b111_101_101);
            Tool(_copy, "cp", "-r", AppContext.BaseDirectory + "/.", _copy);
            Tool(_copy, "chmod", "-R", "a+rX", _copy);
            Assembly = Path.Combine(_copy, "LanteZo.Tests.dll");
        }

        public string Assembly { get; }

        public void Dispose()
        {
            if (_copy is not null) Directory.Delete(_copy, recursive: true);
        }
    }
}

/// <summary>The job part of <see cref="ArchiveWritingTests"/>: runs the steps of a script through the job route and prints
/// after each job the members its review reads.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class ArchiveJobChild
{
    internal const string ScriptVariable = "LANTEZO_ARCHIVE_JOB_STEPS";

    internal static int Run(string script)
    {
        var home = Path.GetDirectoryName(script)!;
        var files = new PortableFileOperations();
        var zip = new ZipProvider();
        var archives = new ArchiveProvider();
        var journals = Directory.CreateDirectory(Path.Combine(home, "journals")).FullName;
        var state = Directory.CreateDirectory(Path.Combine(home, "state")).FullName;
        foreach (var folder in new[] { home, journals, state }) File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var backends = ArchiveWriteRoutes.Compose(ArchiveWriteRoutes.Qualified, ArchiveHostRouteFacts.RuntimeIdentifier(),
            format => UnixArchiveJobBackend.Create(format, Worker(ArchiveAssessmentWorker.RunAfterIsolation),
                Worker(ArchiveTransformWorker.RunAfterIsolation), Worker(ArchiveAssessmentWorker.RunVerificationAfterIsolation)),
            ArchiveHostRouteFacts.FileSystemOf, UnixArchiveJobBackend.TargetProblem)!;
        var jobs = new JobManager(files, new ProviderRegistry(new LocalFileSystemProvider(), zip, archives), journals, backends,
            new NoStorageTransforms(), mutationOwner: new AccountMutationCoordinator(state), heldJournals: LinuxHeldJournalDirectory.Open(journals));
        string? password = null;
        var names = false;
        DecisionAction? answer = null;
        ArchiveJobPassword? Password() => password is null ? null : new ArchiveJobPassword(password);
        foreach (var step in File.ReadAllLines(script).Select(line => line.Split('\t')))
        {
            if (step[0] == "password")
            {
                password = step[1];
                names = step.Length > 2 && step[2] == "names";
                continue;
            }
            if (step[0] == "answer")
            {
                answer = Enum.Parse<DecisionAction>(step[1]);
                continue;
            }
            if (step[0] == "locked")
            {
                try { new ArchiveMemberHost(jobs, zip, archives).ReviewAsync(new Location("arc", "", Location.FileSystem(step[1])), null, default).GetAwaiter().GetResult().Dispose(); }
                catch (ArchiveWriteException refusal) { Console.WriteLine("members\t" + refusal.Reason); }
                continue;
            }
            var archive = step[step[0] == "create" ? 2 : 1];
            ArchivePlan plan;
            if (step[0] == "create")
            {
                var format = Enum.Parse<ArchiveWriteFormat>(step[1]);
                var profile = format switch
                {
                    ArchiveWriteFormat.SevenZip => ArchiveWriteProfile.ForSevenZip(encryption: password is null ? null : new ArchiveEncryptionOptions(names ? ArchiveEncryptionMode.DataAndNames : ArchiveEncryptionMode.Data, 19)),
                    ArchiveWriteFormat.Rar5 => ArchiveWriteProfile.ForRar5(),
                    ArchiveWriteFormat.Cab => ArchiveWriteProfile.ForCab(),
                    _ => new ArchiveWriteProfile(format),
                };
                var changes = step.Skip(3).Chunk(2).Select(pair => new ArchiveChange(
                    Directory.Exists(pair[1]) ? ArchiveChangeKind.AddDirectory : ArchiveChangeKind.AddFile, pair[0], pair[1])).ToList();
                plan = ArchiveMutationHost.PlanNew(archive, changes, profile, Captured(files, changes.Select(c => c.SourcePath!)));
            }
            else
            {
                var review = Review(jobs, zip, archives, archive, Password());
                plan = step[0] switch
                {
                    "add" => review.CreatePlan([new ArchiveChange(ArchiveChangeKind.AddFile, step[2], step[3])]) with
                        { AddConflictPolicy = ArchiveAddConflictPolicy.Ask, ExpectedSourceRoots = Captured(files, [step[3]]) },
                    "replace" => review.CreatePlan([new ArchiveChange(ArchiveChangeKind.Replace, step[2], step[3], null, 0)]) with
                        { ExpectedSourceRoots = Captured(files, [step[3]]) },
                    "delete" => review.ReviewMemberChanges([new ArchiveChange(ArchiveChangeKind.Delete, step[2], null, null, 0)], default),
                    _ => review.ReviewMemberChanges([new ArchiveChange(ArchiveChangeKind.Rename, step[2], null, step[3], 0)], default),
                };
            }
            var job = Submit(jobs, plan, password, string.Join(' ', step.Take(3)), answer ?? DecisionAction.Proceed);
            Console.WriteLine($"job\t{step[0]}\t{job.State}\t" + string.Join("; ", job.Issues.Select(issue => issue.Message)));
            // A job that skips every name reports that nothing was added.
            if (job.State != JobState.Completed && (answer is null || job.State != JobState.CompletedWithIssues))
                return 1;
            var after = Review(jobs, zip, archives, archive, Password());
            Console.WriteLine("members\t" + string.Join(' ', after.Assessment.Manifest.Members
                .Select(member => (Name: member.Name.TrimEnd('/'), member.Length)).OrderBy(member => member.Name, StringComparer.Ordinal)
                .Select(member => member.Name + ":" + member.Length)));
        }
        return 0;
    }

    /// <summary>The review the member commands make: the provider's write target, AES-256 when a password is given.</summary>
    private static ArchiveTargetReview Review(JobManager jobs, ZipProvider zip, ArchiveProvider archives, string archive, ArchiveJobPassword? password)
    {
        var profile = archive.EndsWith(".zip", StringComparison.Ordinal) ? ZipProvider.WorkerProfile
            : archives.TryGetWriteTarget(new Location("arc", "", Location.FileSystem(archive)), out _, out var written) ? written
            : throw new IOException("No write target for " + archive);
        if (password is not null)
            profile = new ArchiveWriteProfile(profile.Format, profile.Version, profile.CompressionLevel, profile.DictionaryBytes,
                profile.SevenZip, profile.Rar5, new ArchiveEncryptionOptions(ArchiveEncryptionMode.Aes256, 19), null);
        return jobs.ReviewArchiveUpdateAsync(archive, profile, password, default, freshSafetyEvidence: true).GetAwaiter().GetResult();
    }

    private static Dictionary<string, SourcePathReview> Captured(IFileSystemOperations files, IEnumerable<string> paths) =>
        paths.ToDictionary(path => path, path => SourcePathReview.Capture(path, files, () => { })!, StringComparer.Ordinal);

    private static Job Submit(JobManager jobs, ArchivePlan plan, string? password, string title, DecisionAction answer)
    {
        var finished = new TaskCompletionSource<Job>();
        Job? job = null;
        jobs.JobFinished += done => { if (ReferenceEquals(done, job)) finished.TrySetResult(done); };
        job = password is null ? ArchiveMutationHost.Submit(jobs, plan, title)
            : jobs.SubmitArchive(plan, new ArchiveJobPassword(password), QueueMode.Background, title, null);
        if (job.State.IsFinished()) return job;
        for (var waited = 0; !finished.Task.Wait(100) && waited < 1200; waited++)
            job.Decision?.Resolve(new Decision(answer));
        return job;
    }

    private static Func<Guid, TimeSpan, IArchiveWorkerProcess> Worker(Func<Stream, Stream, Guid, CancellationToken, ushort, int> payload) =>
        (nonce, _) => new InProcessWorker((input, output, ct) => payload(input, output, nonce, ct, 2));

    /// <summary>The worker payload on a thread of this process in place of the confined worker process.</summary>
    private sealed class InProcessWorker : IArchiveWorkerProcess
    {
        private readonly Pipe _toWorker = new(), _fromWorker = new();
        private readonly CancellationTokenSource _stop = new();
        private readonly Thread _thread;
        private volatile bool _exited;
        private uint _exit;

        internal InProcessWorker(Func<Stream, Stream, CancellationToken, int> payload)
        {
            Input = _toWorker.Writer.AsStream();
            Output = _fromWorker.Reader.AsStream();
            var workerInput = _toWorker.Reader.AsStream();
            var workerOutput = _fromWorker.Writer.AsStream();
            _thread = new Thread(() =>
            {
                try
                {
                    using var transport = new ArchiveWorkerTransport(workerInput, workerOutput, _stop.Token);
                    _exit = (uint)payload(transport.Input, transport.Output, _stop.Token);
                }
                catch (Exception error)
                {
                    Console.Error.WriteLine("worker: " + error);
                    _exit = 70;
                }
                finally
                {
                    _fromWorker.Writer.Complete();
                    _exited = true;
                }
            }) { IsBackground = true };
            _thread.Start();
        }

        public Stream Input { get; }
        public Stream Output { get; }
        public bool HasExited => _exited;
        public uint ExitCode => _exit;
        public TimeSpan TotalProcessorTime => TimeSpan.Zero;
        public bool ErrorLimitExceeded => false;
        public bool MemoryLimitExceeded => false;

        public void Kill()
        {
            _stop.Cancel();
            _toWorker.Writer.Complete();
        }

        public void RequestCancellation() => _stop.Cancel();

        public ValueTask DisposeAsync()
        {
            _toWorker.Writer.Complete();
            _thread.Join();
            return ValueTask.CompletedTask;
        }
    }
}
