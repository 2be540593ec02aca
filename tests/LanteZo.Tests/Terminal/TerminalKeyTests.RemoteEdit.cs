using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace LanteZo.Tests.Terminal;

/// <summary>A server edit (F4) on the CI SFTP server of .ci/servers.sh (eval its output first), through the session's keys.</summary>
public sealed partial class TerminalKeyTests
{
    /// <summary>A commit that ends while Retained edits (E) is open: Enter resumes from the committed baseline
    /// (it showed the edit as still Edited against the old one).</summary>
    [Fact]
    public void RetainedEditsOpenedBeforeACommitEndedResumesFromTheNewBaseline()
    {
        string name = "edit-" + Guid.NewGuid().ToString("N")[..8] + ".txt", onServer = Path.Join(Env("LANTEZO_TEST_HOME"), "files", name);
        File.WriteAllText(onServer, "before");
        try
        {
            ConnectToTestServer();
            Focus(name);
            Press("F4");
            Screen(text => text.Contains("Working copy: Unchanged"));
            Press("Escape");
            // Big enough that the list below is read before the commit ends.
            string after = new('a', 32 << 20);
            File.WriteAllText(Directory.EnumerateFiles(_root, name, SearchOption.AllDirectories).Single(), after);
            Press("F4");
            Screen(text => text.Contains("Working copy: Edited"));
            Press("Enter");
            Screen(text => text.Contains("Enter Commit after review"));
            Thread.Sleep(300);
            Press("Enter");
            Press("Y");
            Screen(text => text.Contains("accepted"));
            Press("Escape");
            Press("F12");
            Press("E");
            Screen(text => text.Contains("RETAINED EDITS") && text.Contains(name));
            string committed = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(after)));
            Screen(_ => Directory.EnumerateFiles(_root, "session.json", SearchOption.AllDirectories).Any(record => File.ReadAllText(record).Contains(committed)));
            Thread.Sleep(500);
            Screen(_ => true); // the commit's acknowledgment has run before Enter
            Press("Enter");
            Assert.Contains("Working copy: Unchanged", Screen(text => text.Contains("Working copy: Unchanged") || text.Contains("Working copy: Edited")));
        }
        finally { File.Delete(onServer); }
    }
}
