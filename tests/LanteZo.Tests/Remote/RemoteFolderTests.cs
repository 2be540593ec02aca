/*
 * Integration tests that open SFTP and FTPES folders on live servers named by environment
 * variables, through a TerminalRemoteHost whose trust and password questions go to Answer and are
 * recorded in _asked. Each test runs its body on a separate thread through Off and builds server
 * Locations with Open. It writes files through a provider session with Put, finds them again by
 * listing the folder, and reads them back. Copy, move and edit cases submit JobRequests to a fresh
 * JobManager and wait for them with Run. Each instance has its own temporary root, removed in
 * Dispose, and each test deletes the server files it created.
 */
using LanteZo.Core.Archives;
using LanteZo.Core.Edit;
using LanteZo.Core.FileSystem;
using LanteZo.Core.Jobs;
using LanteZo.Core.Resources;
using LanteZo.Edits;
using LanteZo.Remote.Sftp;
using LanteZo.Terminal;
using Xunit;

namespace LanteZo.Tests.Remote;

/// <summary>Server folders against the CI servers of .ci/servers.sh (eval its output first), through
/// TerminalRemoteHost as the session creates it, its questions answered as the session's keys do.</summary>
public sealed class RemoteFolderTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets its own root for its trust
    /// files, jobs and edit state.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("lantezo-remote-").FullName;
    private readonly PrototypePaths _paths;
    private readonly TerminalRemoteHost _host;
    private readonly List<TerminalRemoteQuestion> _asked = [];
    /// <summary>
    /// Eight hex digits of a new Guid give names such as lz-1a2b3c4d.txt, so tests that share one
    /// server account never meet each other's files.
    /// </summary>
    private readonly string _name = "lz-" + Guid.NewGuid().ToString("N")[..8] + ".txt";

    public RemoteFolderTests()
    {
        // All three PrototypePaths arguments are the root, which is why the tests look for
        // known_hosts and trusted_certificates directly under _root.
        _paths = new PrototypePaths(_root, _root, _root);
        // The dispatcher runs each delivery at once on the calling thread, and Answer receives
        // every question the host raises.
        _host = new TerminalRemoteHost(_paths, new OwnerDispatcher(deliver => deliver()), () => true, Answer, _ => { });
    }

    public void Dispose()
    {
        // The host and paths are disposed before the directory under them is deleted.
        _host.Dispose();
        _paths.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>A missing setting fails the test: the remote jobs are never skipped.</summary>
    private static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value
        ? value : throw new InvalidOperationException(name + " is not set: eval \"$(bash .ci/servers.sh)\" first.");

    /// <summary>Trust is remembered (R), the password typed, anything else cancelled (Esc).</summary>
    private void Answer(TerminalRemoteQuestion question)
    {
        // Questions can come from the worker thread started by Off or from job threads, so the
        // shared list is changed only under its own lock.
        lock (_asked) _asked.Add(question);
        // Remembering the decision is what writes the key or certificate to the trust files that
        // the SFTP and FTPES tests then read.
        if (question.Kind is TerminalRemoteQuestionKind.HostKey or TerminalRemoteQuestionKind.Certificate)
            question.TryAnswer(new TerminalRemoteAnswer(HostKeyDecision.Remember));
        else if (question.Kind == TerminalRemoteQuestionKind.Secret)
            question.TryAnswer(new TerminalRemoteAnswer(Secret: Env("LANTEZO_TEST_PASSWORD")));
        else question.Cancel();
    }

    private Location Open(string scheme, string port)
    {
        Assert.True(_host.TryParse($"{scheme}://{Env("LANTEZO_TEST_USER")}@{Env("LANTEZO_TEST_HOST")}:{Env(port)}/~/files",
            Location.FileSystem(_root), out var location));
        return location;
    }

    private void Put(Location folder, string text)
    {
        var session = _host.Provider.SessionOf(folder, CancellationToken.None);
        // Disposing the stream at the end of Put finishes the write before any caller lists the
        // folder.
        using var stream = session.OpenWrite(RemotePathOf(folder, _name), true, CancellationToken.None);
        stream.Write(System.Text.Encoding.UTF8.GetBytes(text));
    }

    /// <summary>
    /// Remote paths are always joined with "/", whatever the local OS uses.
    /// </summary>
    private string RemotePathOf(Location folder, string name) => _host.Provider.Resolve(folder) + "/" + name;

    private ItemRef Listed(Location folder, string? name = null)
    {
        var sink = new Sink();
        // Sink throws on any reported issue, so a listing problem fails the test instead of
        // leaving entries out; Single also fails if the name is missing or listed twice.
        _host.Provider.EnumerateAsync(folder, sink, CancellationToken.None).GetAwaiter().GetResult();
        return _host.Provider.GetItemRef(folder, sink.Entries.Single(entry => entry.Name == (name ?? _name)));
    }

    private string Read(ItemRef item)
    {
        using var content = _host.Provider.OpenContent(item)!;
        // The whole content is read in one call, and the equality assert turns a short read into a
        // failure.
        var bytes = new byte[content.Length];
        Assert.Equal(bytes.Length, content.Read(0, bytes));
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    private void BrowseAndRead(Location folder)
    {
        Put(folder, "remote text");
        Assert.Equal("remote text", Read(Listed(folder)));
        _host.Provider.SessionOf(folder, CancellationToken.None).DeleteFile(RemotePathOf(folder, _name), CancellationToken.None);
    }

    [Fact]
    public void SftpWithPasswordTrustsANewHostKeyBrowsesAndReads() => Off(() =>
    {
        BrowseAndRead(Open("sftp", "LANTEZO_SFTP_PORT"));
        // Single proves the host key was asked about exactly once for the whole browse and read,
        // so the remembered key was not asked about again.
        var key = Assert.Single(_asked, q => q.Kind == TerminalRemoteQuestionKind.HostKey).HostKey!;
        Assert.Equal(HostKeyStatus.New, key.Status);
        Assert.Contains("[127.0.0.1]:" + Env("LANTEZO_SFTP_PORT") + " " + key.KeyType + " ",
            File.ReadAllText(Path.Join(_root, "known_hosts")));
        Assert.Single(_asked, q => q.Kind == TerminalRemoteQuestionKind.Secret);
    });

    [Fact]
    public void FtpesTrustsTheCertificateBrowsesAndReads() => Off(() =>
    {
        BrowseAndRead(Open("ftpes", "LANTEZO_FTP_PORT"));
        var certificate = Assert.Single(_asked, q => q.Kind == TerminalRemoteQuestionKind.Certificate).Certificate!;
        // The fingerprint in the environment may differ in letter case from the certificate's, so
        // that comparison ignores case, while the trust file must contain it exactly.
        Assert.Equal(Env("LANTEZO_FTP_CERT_SHA256"), certificate.Certificate.Sha256, ignoreCase: true);
        Assert.Contains(certificate.Certificate.Sha256, File.ReadAllText(Path.Join(_root, "trusted_certificates")));
    });

    [Fact]
    public void SftpWithTheAgentSignsInWithoutAPassword() => Off(() =>
    {
        // This sets SSH_AUTH_SOCK for the whole process, not only for this test.
        Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", Env("LANTEZO_SSH_AUTH_SOCK"));
        Assert.True(_host.TryParse($"sftp+agent://{Env("LANTEZO_TEST_USER")}@{Env("LANTEZO_TEST_HOST")}:{Env("LANTEZO_SFTP_PORT")}/~/files",
            Location.FileSystem(_root), out var folder));
        BrowseAndRead(folder);
        // No password question means the sign-in used only the agent.
        Assert.DoesNotContain(_asked, q => q.Kind == TerminalRemoteQuestionKind.Secret);
    });

    [Fact]
    public void F5CopiesALocalFileToTheServerAndBackWithVerification() => Off(() =>
    {
        var server = Open("sftp", "LANTEZO_SFTP_PORT");
        var local = Directory.CreateDirectory(Path.Join(_root, "local")).FullName;
        var back = Directory.CreateDirectory(Path.Join(_root, "back")).FullName;
        // Random bytes make the hash check depend on the real content, and 300,000 bytes is far
        // larger than the short texts the other tests send.
        var data = System.Security.Cryptography.RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(Path.Join(local, _name), data);
        var jobs = Jobs();
        var verify = new TransferOptions { Verify = VerifyMode.ServerReported }; // F5's verification (F6 toggles it)

        // The source ItemRef carries the file's length and last-write ticks as read from disk.
        var up = Run(jobs.Submit(new JobRequest { Kind = JobKind.Copy, Destination = server, Options = verify, RequireRemoteDestinationDirectory = true,
            Sources = [new ItemRef(Location.FileSystem(local), _name, EntryKind.File, data.Length, File.GetLastWriteTimeUtc(Path.Join(local, _name)).Ticks)] }));
        // The return copy takes its source from a fresh listing of the server folder, as
        // RequireSourceListingRevision expects.
        Run(jobs.Submit(new JobRequest { Kind = JobKind.Copy, Destination = Location.FileSystem(back), Options = verify, RequireSourceListingRevision = true,
            Sources = [Listed(server)] }));

        // Convert.ToHexString writes uppercase hex, so this requires the job's read-back message
        // to show the SHA-256 of the uploaded bytes in uppercase.
        Assert.Contains(up.Issues, i => i.Message.Contains("read back: SHA-256 " + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data))));
        Assert.Equal(data, File.ReadAllBytes(Path.Join(back, _name)));
        _host.Provider.SessionOf(server, CancellationToken.None).DeleteFile(RemotePathOf(server, _name), CancellationToken.None);
    });

    [Fact]
    public void F6MovesAServerFileIntoAnotherFolderOfTheSameServer() => Off(() =>
    {
        var server = Open("sftp", "LANTEZO_SFTP_PORT");
        var session = _host.Provider.SessionOf(server, CancellationToken.None);
        var sub = RemotePathOf(server, _name + ".d");
        session.CreateDirectory(sub, CancellationToken.None);
        Put(server, "moved text");
        var into = server.WithPath(sub);
        Run(Jobs().Submit(new JobRequest { Kind = JobKind.Move, Destination = into, Sources = [Listed(server)] }));
        // A null Stat means the file is gone from its old folder, so the move did not leave a copy
        // behind.
        Assert.Null(session.Stat(RemotePathOf(server, _name), CancellationToken.None));
        Assert.Equal("moved text", Read(Listed(into)));
        session.DeleteFile(RemotePathOf(into, _name), CancellationToken.None);
        session.DeleteDirectory(sub, CancellationToken.None);
    });

    [Fact]
    public void F5CopiesBetweenTwoServersSftpToFtpes() => Off(() =>
    {
        var sftp = Open("sftp", "LANTEZO_SFTP_PORT");
        var ftp = Open("ftpes", "LANTEZO_FTP_PORT");
        var ftpSession = _host.Provider.SessionOf(ftp, CancellationToken.None);
        var sub = RemotePathOf(ftp, _name + ".d"); // the same account's folder: the copy goes one below
        ftpSession.CreateDirectory(sub, CancellationToken.None);
        Put(sftp, "between servers");
        var into = ftp.WithPath(sub);
        var copy = Run(Jobs().Submit(new JobRequest { Kind = JobKind.Copy, Destination = into, RequireRemoteDestinationDirectory = true,
            RequireSourceListingRevision = true, Options = new TransferOptions { Verify = VerifyMode.ServerReported }, Sources = [Listed(sftp)] }));
        // Only the message prefix is checked here, because the test does not compute the hash of
        // the copied text.
        Assert.Contains(copy.Issues, i => i.Message.Contains("read back: SHA-256 "));
        Assert.Equal("between servers", Read(Listed(into)));
        ftpSession.DeleteFile(RemotePathOf(into, _name), CancellationToken.None);
        ftpSession.DeleteDirectory(sub, CancellationToken.None);
        _host.Provider.SessionOf(sftp, CancellationToken.None).DeleteFile(RemotePathOf(sftp, _name), CancellationToken.None);
    });

    /// <summary>A dot file onto an FTP server: its hidden temporary name began "..", refused by the FTP library as path traversal.</summary>
    [Fact]
    public void F5CopiesADotFileOntoAnFtpServer() => Off(() =>
    {
        var ftp = Open("ftpes", "LANTEZO_FTP_PORT");
        // The leading "." makes this a dot file.
        var (local, name) = (Directory.CreateDirectory(Path.Join(_root, "local")).FullName, "." + _name);
        File.WriteAllText(Path.Join(local, name), "hidden");
        // The length 6 is the UTF-8 byte count of "hidden".
        Run(Jobs().Submit(new JobRequest { Kind = JobKind.Copy, Destination = ftp, RequireRemoteDestinationDirectory = true,
            Sources = [new ItemRef(Location.FileSystem(local), name, EntryKind.File, 6, File.GetLastWriteTimeUtc(Path.Join(local, name)).Ticks)] }));
        Assert.Equal("hidden", Read(Listed(ftp, name)));
        _host.Provider.SessionOf(ftp, CancellationToken.None).DeleteFile(RemotePathOf(ftp, name), CancellationToken.None);
    });

    [Fact]
    public void F5OutOfAnFtpFolderCountsOnlyTheSkippedFileAsSkipped() => Off(() =>
    {
        var ftp = Open("ftpes", "LANTEZO_FTP_PORT");
        var session = _host.Provider.SessionOf(ftp, CancellationToken.None);
        var sub = RemotePathOf(ftp, _name + ".d");
        session.CreateDirectory(sub, CancellationToken.None);
        Put(ftp.WithPath(sub), "incoming");
        // The local folder has the same name as the server folder and already holds a file of the
        // same name, so the copy merges into it and the file conflicts.
        var local = Directory.CreateDirectory(Path.Join(_root, "local", _name + ".d")).FullName;
        File.WriteAllText(Path.Join(local, _name), "kept");
        // The destination is the parent of that local folder, so the copied folder lands on it.
        var copy = Run(Jobs().Submit(new JobRequest { Kind = JobKind.Copy, Destination = Location.FileSystem(Path.GetDirectoryName(local)!),
            Options = new TransferOptions { Conflicts = ConflictPolicy.Skip }, Sources = [Listed(ftp, _name + ".d")] }));
        Assert.Equal(1, copy.ItemsSkipped); // the file, not the folder it merged into
        Assert.Equal("kept", File.ReadAllText(Path.Join(local, _name)));
        session.DeleteFile(sub + "/" + _name, CancellationToken.None);
        session.DeleteDirectory(sub, CancellationToken.None);
    });

    /// <summary>F4 as the session does it: a private copy is prepared (or resumed), changed, sealed and
    /// committed over exactly the reviewed server revision, then recorded as the new baseline.</summary>
    [Fact]
    public void F4EditsAServerFileInARetainedPrivateCopyAndCommitsItBack() => Off(() =>
    {
        var server = Open("sftp", "LANTEZO_SFTP_PORT");
        Put(server, "before");
        // server.Session! is the session id under which the edit store keys its remote copies.
        var (item, path, id, none) = (Listed(server), RemotePathOf(server, _name), server.Session!, CancellationToken.None);
        var store = new EditSessionStore(Path.Join(_root, "edits"), new PortableFileOperations());
        // Prepare is called twice: the first call must create the private copy, and the second
        // must find and resume it through FindRemote.
        EditPreparationResult Prepare() => EditSessionPreparation.Prepare(_host.Provider, () => store.FindRemote(id, path),
            (provider, ct) => store.CreateRemoteFrom(id, "server", path, provider, item, _host.Provider.GetOriginMark(server), ct), () => null, () => { }, none);
        var edit = Prepare();
        Assert.True(edit.Created);
        File.WriteAllText(edit.Session.WorkingPath, "after");
        // After the working file is changed, the review must report Edited before a commit is
        // prepared.
        Assert.Equal(EditState.Edited, store.ReviewWorking(edit.Session, new LocalFileSystemProvider(), () => { }).State);
        // The current server revision and its hash are read; CheckRemote returns Current only
        // while that revision still matches the session's baseline.
        var (revision, sha256) = RemoteEditRevision.Read(_host.Provider, server, path, none, null);
        Assert.Equal(CommitCheck.Current, EditSessionStore.CheckRemote(edit.Session, revision));
        using var copy = store.PrepareCommit(edit.Session, _root, none, () => { });
        // Replace lets the copy overwrite the server file, and ExpectedTarget with
        // ExpectedTargetSha256 tie the job to the revision just checked.
        Run(Jobs().Submit(new JobRequest { Kind = JobKind.Copy, Sources = [ItemRef.ForFileSystemPath(copy.Path, EntryKind.File)],
            Destination = server.WithPath(RemotePath.Parent(path)!), NewName = _name, ExpectedTarget = revision, ExpectedTargetSha256 = sha256,
            RequireRemoteDestinationDirectory = true, Options = new TransferOptions { Conflicts = ConflictPolicy.Replace, Verify = VerifyMode.ServerReported } }));
        var committed = RemoteEditRevision.Read(_host.Provider, server, path, none, null);
        // The committed file's hash must equal the sealed copy's, whatever the letter case of
        // either hex string.
        Assert.Equal(copy.Sha256, committed.Sha256, ignoreCase: true);
        // The new baseline is recorded here, which is why the resumed session then reviews as
        // Unchanged.
        store.CommittedRemote(edit.Session, copy.Sha256, committed.Revision!.Value);
        var resumed = Prepare();
        Assert.False(resumed.Created);
        Assert.Equal(EditState.Unchanged, store.ReviewWorking(resumed.Session, new LocalFileSystemProvider(), () => { }).State);
        Assert.Equal("after", Read(Listed(server)));
        _host.Provider.SessionOf(server, none).DeleteFile(path, none);
    });

    /// <summary>
    /// Each call builds a new JobManager, but every one keeps its job state in the same jobs folder
    /// under the root.
    /// </summary>
    private JobManager Jobs() => new(new PortableFileOperations(), new ProviderRegistry(new LocalFileSystemProvider(), _host.Provider),
        Path.Join(_root, "jobs"), ArchiveJobBackends.Empty, new NoStorageTransforms());

    /// <summary>Server work runs off the owner (panel) thread, as in the session: questions asked on the owner are refused.</summary>
    private static void Off(Action work)
    {
        Exception? error = null;
        // An exception on the worker thread is caught and kept, because the thread would otherwise
        // end without failing the test.
        var thread = new Thread(() => { try { work(); } catch (Exception ex) { error = ex; } });
        thread.Start();
        thread.Join();
        // ExceptionDispatchInfo rethrows the kept exception with its original stack trace, so the
        // test fails where the error happened.
        if (error is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(error);
    }

    private static Job Run(Job job)
    {
        // The job is polled every 20 ms for at most 60 seconds; if it is still running then, the
        // assert fails and shows its state and issues.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (!job.State.IsFinished() && DateTime.UtcNow < deadline) Thread.Sleep(20);
        Assert.True(job.State == JobState.Succeeded, job.Title + ": " + job.State + " " + string.Join("; ", job.Issues.Select(i => i.Message)));
        return job;
    }

    private sealed class Sink : IEnumerationSink
    {
        internal readonly List<EntryData> Entries = [];
        public void AddBatch(ReadOnlySpan<EntryData> entries) => Entries.AddRange(entries);
        /// <summary>
        /// Throwing here ends the enumeration, so Listed never returns a result from a listing that
        /// reported a problem.
        /// </summary>
        public void ReportIssue(string message) => throw new IOException(message);
    }
}
