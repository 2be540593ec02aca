using LanteZo.Core.Commands;
using LanteZo.Core.Jobs;
using LanteZo.Terminal;

namespace LanteZo.Tests.Terminal;

/// <summary>
/// A session as the private test host builds it: over <see cref="PrototypePaths"/> on two temp folders,
/// keys through <c>OnKey</c>, reading the composed frame once the posted work has run.
/// </summary>
public abstract class TerminalSessionFixture : IDisposable
{
    private protected readonly string _root;
    private protected readonly Queue<Action> _posted = new();
    private protected PrototypePaths _paths = null!;
    private protected LocalTerminalSession _session = null!;

    /// <param name="prefix">The name the temp folder starts with.</param>
    private protected TerminalSessionFixture(string prefix)
    {
        _root = Directory.CreateTempSubdirectory(prefix).FullName;
        Directory.CreateDirectory(Left);
        Directory.CreateDirectory(Right);
    }

    private protected string Left => Path.Join(_root, "A");
    private protected string Right => Path.Join(_root, "B");

    public void Dispose()
    {
        _session.Dispose();
        _paths.Dispose();
        Directory.Delete(_root, true);
    }

    /// <summary>A started session whose own files lie in <paramref name="fixture"/> under the root.</summary>
    private protected (PrototypePaths, LocalTerminalSession) Start(string fixture)
    {
        var paths = new PrototypePaths(Path.Join(_root, fixture), Left, Right);
        var session = new LocalTerminalSession(paths, new OwnerDispatcher(_posted.Enqueue), null, null);
        paths.CompleteStartup();
        return (paths, session);
    }

    /// <summary>Starts the session over the files the test made, once <paramref name="row"/> is listed.</summary>
    private protected void Begin(string row)
    {
        (_paths, _session) = Start("fixture");
        Screen(text => text.Contains(row));
    }

    /// <summary>Enter on a ready review; a review that asks first (its panels moved meanwhile, or it opened
    /// on a compare's key) is answered Y once its guard time has passed.</summary>
    private protected void Approve()
    {
        Thread.Sleep(300);
        Press("Enter");
        var asked = Screen(_ => true);
        if (asked.Contains("Y then confirms") || asked.Contains("? Y ")) Press("Y");
    }

    /// <summary>Starts the ready review, answers Skip to the job's conflict question in Operations (F12) and
    /// waits for the job to be taken in.</summary>
    private protected void SkipAtTheQuestion()
    {
        Approve();
        Screen(_ => _session.Jobs.Any(job => job.Decision is not null));
        Press("F12");
        Press("Enter");
        Screen(text => text.Contains("Enter Skip"));
        Press("Enter");
        JobsTakenIn();
    }

    /// <summary>Waits for every job to finish and for the session to take the finished ones in.</summary>
    private protected void JobsTakenIn()
    {
        Screen(_ => _session.Jobs.All(job => job.State.IsFinished()));
        Thread.Sleep(200);
        Screen(_ => true);
    }

    /// <summary>A setting of the CI test servers of .ci/servers.sh.</summary>
    private protected static string Env(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value
        ? value : throw new InvalidOperationException(name + " is not set: eval \"$(bash .ci/servers.sh)\" first.");

    /// <summary>Opens ~/files of the SFTP test server in the active panel: trusts its key and signs in.</summary>
    private protected void ConnectToTestServer()
    {
        _session.RegisterRemoteForTests(new LanteZo.Remote.Sftp.SshNetConnector());
        Press("L", KeyMods.Ctrl);
        Press("U", KeyMods.Ctrl);
        Type($"sftp://{Env("LANTEZO_TEST_USER")}@{Env("LANTEZO_TEST_HOST")}:{Env("LANTEZO_SFTP_PORT")}/~/files");
        Press("Enter");
        Screen(text => text.Contains("Type trust >"));
        Thread.Sleep(300); // a server question drops keys for its first 250 ms
        Type("trust");
        Type("o");
        Screen(text => text.Contains("Secret >"));
        Thread.Sleep(300);
        Type(Env("LANTEZO_TEST_PASSWORD"));
        Press("Enter");
    }

    private protected void Type(string word)
    {
        foreach (var letter in word) _session.OnKey(new KeyChord(char.ToUpperInvariant(letter).ToString()), letter.ToString());
    }

    private protected void Text(string typed) => _session.OnKey(new KeyChord(typed), typed);

    private protected void Press(string key, KeyMods mods = KeyMods.None) => _session.OnKey(new KeyChord(key, mods), "");

    /// <summary>Runs the posted work until the frame satisfies <paramref name="until"/> (or 10 s pass)
    /// and returns the last frame as text.</summary>
    private protected string Screen(Func<string, bool> until, int width = 120)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            while (_posted.TryDequeue(out var work)) work();
            var text = _session.Render(width, 40).AsMonospaceText();
            if (until(text) || DateTime.UtcNow > deadline) return text;
            Thread.Sleep(20);
        }
    }
}
