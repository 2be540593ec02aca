using System.Diagnostics;
using LanteZo.Core.Permissions;
using LanteZo.Recovery.Unix;
using Xunit;

namespace LanteZo.Tests.Recovery;

/// <summary>The permissions broker's D-Bus client against a private dbus-daemon (no system bus, no broker installed).</summary>
public class PermissionBrokerBusTests
{
    [Fact]
    public void TheBrokerClientTalksToABusAndReportsAMissingBrokerByItsBusError()
    {
        var dir = Directory.CreateTempSubdirectory("lantezo-bus-").FullName;
        var socket = Path.Combine(dir, "bus");
        var config = Path.Combine(dir, "bus.conf");
        File.WriteAllText(config, $"""
            <busconfig>
              <type>session</type>
              <listen>unix:path={socket}</listen>
              <auth>EXTERNAL</auth>
              <policy context="default"><allow send_destination="*"/><allow receive_sender="*"/><allow own="*"/></policy>
            </busconfig>
            """);
        using var daemon = Process.Start(new ProcessStartInfo("dbus-daemon", ["--config-file=" + config, "--nofork", "--nopidfile", "--print-address"])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // A bus that never answers must not hang the run: the client's calls end with this token.
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try
        {
            // The socket file stands before the daemon listens on it; its printed address tells it listens.
            daemon.StandardOutput.ReadLine();

            // What the broker's Begin checks of its peer: the bus names a connection's owner uid.
            using (var bus = DBusConnection.Connect(socket, 1 << 16, limit.Token))
            using (limit.Token.Register(bus.Dispose))
            {
                var request = new DBusWriter();
                request.String(bus.UniqueName);
                var reply = bus.CallRaw("org.freedesktop.DBus", "/org/freedesktop/DBus", "org.freedesktop.DBus",
                    "GetConnectionUnixUser", "s", request, null, "org.freedesktop.DBus");
                Assert.Equal(UnixNative.EffectiveUser(), reply.Body().UInt32());
            }

            var file = Path.Combine(dir, "item.txt");
            File.WriteAllText(file, "x");
            using var target = new LinuxBrokerTarget(file, default, File.OpenHandle(file));
            var error = Assert.Throws<DBusException>(() =>
                new LinuxPermissionBroker(socket).Inspect(target, LinuxBrokerSections.Mode, limit.Token));
            Assert.Equal("org.freedesktop.DBus.Error.ServiceUnknown", error.Name);
        }
        finally
        {
            daemon.Kill();
            daemon.WaitForExit();
            Directory.Delete(dir, recursive: true);
        }
    }
}
