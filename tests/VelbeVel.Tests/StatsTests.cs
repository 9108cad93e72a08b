/*
 * Tests usage pings and error reports. Both are gated by privacy choices stored in Settings, which
 * also hold the install id and the pending usage minutes. The last test sends real HTTP requests
 * to a local listener whose addresses come from environment variables, and checks what each send
 * returns and what is left in Settings.
 */
using System.Net;
using System.Net.Sockets;
using VelbeVel.Core;
using VelbeVel.Core.Updates;
using VelbeVel.Launcher;
using Xunit;

namespace VelbeVel.Tests;

public class StatsTests
{
    static readonly AppIdentity App = Temp.App;

    [Fact]
    public void Privacy_rules_install_id_and_minute_cap()
    {
        var settings = new Settings { SendUsageStats = true, SendErrorReports = true };
        // Nothing is allowed before the person has chosen.
        Assert.False(UsageStats.Allowed(settings) || ErrorReports.Allowed(settings) || UsageStats.AddUsageMinute(settings));

        // The first argument turns usage stats on and the second turns error reports on, as the
        // two tuples show.
        settings.ApplyPrivacy(false, true);
        Assert.Equal((false, true), (UsageStats.Allowed(settings), ErrorReports.Allowed(settings)));
        settings.ApplyPrivacy(true, false);
        Assert.Equal((true, false), (UsageStats.Allowed(settings), ErrorReports.Allowed(settings)));

        // A malformed id is replaced by 32 lowercase hex characters, and a second call keeps that
        // same id.
        settings.InstallId = "not-an-id";
        var id = UsageStats.EnsureInstallId(settings);
        Assert.Matches("^[0-9a-f]{32}$", id);
        Assert.Equal(id, UsageStats.EnsureInstallId(settings));

        // A negative count is treated as zero before the increment: -5 becomes 1.
        settings.UsageMinutes = -5;
        Assert.True(UsageStats.AddUsageMinute(settings));
        Assert.Equal(1, settings.UsageMinutes);
        // The cap: from MaxPendingMinutes - 1 one add succeeds and reaches the cap, and the next
        // returns false and leaves the count unchanged.
        settings.UsageMinutes = UsageStats.MaxPendingMinutes - 1;
        Assert.True(UsageStats.AddUsageMinute(settings));
        Assert.False(UsageStats.AddUsageMinute(settings));
        Assert.Equal(UsageStats.MaxPendingMinutes, settings.UsageMinutes);

        // Turning usage off forgets the id and the minutes.
        settings.ApplyPrivacy(false, false);
        Assert.Equal((null, 0), (settings.InstallId, settings.UsageMinutes));
    }

    [Fact]
    public void CleanStack_drops_source_lines_and_redacts_local_paths()
    {
        // Mixes CRLF and LF, a blank line, an "in file:line N" suffix and a localized one, Unix,
        // UNC and drive paths, and a "/home" that sits inside a word.
        var stack = "   at A.B() in C:\\src\\App\\File.cs:line 42\r\n\r\n   at C.D(String path) /home/mario/notes.txt\n"
            + "   at E.F() \\\\server\\share\\f.txt and C:\\Users\\mario\\doc.pdf\n   at G.H() in /tmp/a.cs:riga 7\n   at I.J() a/home/x";
        // Lines are trimmed, blank lines dropped and the rest joined with "\n"; source suffixes
        // vanish in both languages and each path becomes the placeholder, but "a/home/x" stays
        // because it does not start a word.
        Assert.Equal("at A.B()\nat C.D(String path) <percorso>\nat E.F() <percorso> and <percorso>\nat G.H()\nat I.J() a/home/x",
            ErrorReports.CleanStack(stack));
        // 7000 characters are cut to MaxStackLength.
        Assert.Equal(ErrorReports.MaxStackLength, ErrorReports.CleanStack(new string('x', 7000)).Length);
        Assert.Equal("", ErrorReports.CleanStack(null));
    }

    [Fact]
    public async Task Reports_go_to_the_addresses_set_in_the_environment()
    {
        // Binding port 0 lets the OS pick a free port, and the listener is stopped so HttpListener
        // can take the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var settings = new Settings();
        settings.ApplyPrivacy(true, true);
        settings.UsageMinutes = 30;
        var bodies = new List<string>();
        // Records each request's path and body under a lock, then adds two minutes before replying
        // to mimic minutes counted while the ping is in flight.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream)) lock (bodies) bodies.Add(context.Request.Url!.AbsolutePath + " " + reader.ReadToEnd());
                // Minutes counted while the ping is on its way stay for the next one.
                settings.UsageMinutes += 2;
                context.Response.Close();
            }
        });

        var client = new UpdateClient(App, typeof(StatsTests).Assembly);
        var usage = new UsageStats(client);
        var errors = new ErrorReports(client);
        // The feed override points at a file and both report URLs are cleared, so SendAsync has no
        // address to use.
        using var env = new Env(("VVTEST_UPDATE_FEED", "file:///tmp/none.json"), ("VVTEST_STATS_URL", null), ("VVTEST_ERRORS_URL", null));
        // A test feed keeps reports away from the real addresses.
        Assert.False(await usage.SendAsync(settings, installed: true));
        Assert.False(await errors.SendAsync(settings, new InvalidOperationException()));

        Environment.SetEnvironmentVariable("VVTEST_STATS_URL", $"http://127.0.0.1:{port}/ping");
        Environment.SetEnvironmentVariable("VVTEST_ERRORS_URL", $"http://127.0.0.1:{port}/errors");
        // After a successful ping, minutes = 30 + 2 added during the request - 30 sent = 2, so the
        // sent amount is subtracted rather than the count reset.
        Assert.True(await usage.SendAsync(settings, installed: true));
        Assert.Equal(2, settings.UsageMinutes);
        // installed: true is reported as mode "setup", and the app id appears in lowercase.
        Assert.Matches("^/ping .*\"app\":\"dockpdf\".*\"mode\":\"setup\",\"minutes\":30", bodies.Single());

        // The second InvalidOperationException repeats the first and is not sent; the other five
        // are sent, and the seventh is refused by the per-session cap. So MaxPerSession is 5, and
        // bodies holds 1 ping + 5 reports.
        Exception[] crashes = [new InvalidOperationException(), new InvalidOperationException(), new ArgumentException(),
            new FormatException(), new IOException(), new TimeoutException(), new NotSupportedException()];
        var sent = new List<bool>();
        foreach (var crash in crashes) sent.Add(await errors.SendAsync(settings, crash, fatal: true));
        Assert.Equal([true, false, true, true, true, true, false], sent);
        Assert.Equal(1 + ErrorReports.MaxPerSession, bodies.Count);
        // bodies[1] is the first error report, carrying the fatal flag.
        Assert.Contains("\"fatale\":true", bodies[1]);
        listener.Stop();
    }
}
