using System.Globalization;
using SafeSetup.Core.Checks;
using SafeSetup.Core.Watchdog;

namespace SafeSetup.Tests;

public class WatchdogTests
{
    /// <summary>
    /// A fully healthy baseline; each case below changes one field of it.
    /// </summary>
    private static readonly WatchdogState Installed = new(
        Readable: true, ReadError: null, Exists: true, Enabled: true, RunsAsSystem: true, Current: true,
        Interval: "PT5M", ReadableByUsers: null, LastRun: null, LastResult: null, NextRun: null, Xml: "<Task/>",
        LastLogLine: null);

    [Fact]
    public void HealthyNeedsEveryPartOfTheTask()
    {
        Assert.True(Installed.Healthy);
        // A null ReadableByUsers counts as healthy; only false fails.
        Assert.True((Installed with { ReadableByUsers = true }).Healthy);
        Assert.False((Installed with { ReadableByUsers = false }).Healthy);
        // Any interval other than PT5M is unhealthy.
        Assert.False((Installed with { Interval = "PT1H" }).Healthy);
        Assert.False((Installed with { Current = false }).Healthy);
        Assert.False((Installed with { Enabled = false }).Healthy);
        Assert.False((Installed with { RunsAsSystem = false }).Healthy);
        Assert.False((Installed with { Exists = false }).Healthy);
    }

    [Fact]
    public void LastActionComesFromTheWatchdogsOwnLog()
    {
        Assert.Null(Installed.LastAction);
        var acted = Installed with { LastLogLine = "2026-03-01 07:05:09 service was Stopped; started it" };
        // The stamp moves after the message, cut to the minute.
        Assert.Equal("service was Stopped; started it (2026-03-01 07:05).", acted.LastAction);
        // A line that cannot be parsed is shown as it stands.
        Assert.Equal("garbled", (Installed with { LastLogLine = "garbled" }).LastAction);
    }

    [Fact]
    public void EngineStoppingItselfIsReadFromTheLastEngineLine()
    {
        // Only the last engine line decides: a later "started" undoes an earlier automatic stop.
        var stopped = NextDns.ParseServiceLog([
            "2026/03/01 07:00:00 DNS engine started",
            "2026/03/01 07:04:00 DNS engine stopped automatically",
        ]);
        Assert.True(stopped.StoppedItself);
        Assert.False(stopped.EngineStarted);
        Assert.False(NextDns.ParseServiceLog([
            "2026/03/01 07:04:00 DNS engine stopped automatically",
            "2026/03/01 07:05:00 DNS engine started",
        ]).StoppedItself);
        // A stop by the user does not count as the engine stopping itself.
        Assert.False(NextDns.ParseServiceLog(["2026/03/01 07:04:00 DNS engine stopped by user"]).StoppedItself);
    }

    [Fact]
    public void LogStampsParseWhateverThePcsCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        try
        {
            // Thai dates count years in the Buddhist era: read that way, 2026 is the year 1483.
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");
            // The stamp must come out in the Gregorian year 2026 whatever the current culture is.
            Assert.Equal(new DateTime(2026, 3, 1, 7, 4, 0), NextDns.ParseServiceLog(["2026/03/01 07:04:00 DNS engine started"]).LastEvent);
        }
        finally
        {
            // Restored in finally so the Thai culture cannot leak into other tests.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void CommandLineClientProfileIsTheUnconditionalOne()
    {
        // The unconditional profile wins over a subnet-bound one; comment lines are skipped.
        Assert.Equal("abc123", NextDns.ParseCliConfig([
            "# nextdns.conf", "listen localhost:53", "profile 10.0.3.0/24=def456", "profile abc123",
        ]));
        // The "config" keyword is read too, and a subnet-bound profile is returned when it is the
        // only one.
        Assert.Equal("def456", NextDns.ParseCliConfig(["config 10.0.3.0/24=def456"]));
        Assert.Equal("abc123", NextDns.ParseCliConfig(["config old999", "profile abc123"]));
        // A commented-out line and a value with invalid characters both give null.
        Assert.Null(NextDns.ParseCliConfig(["# profile abc123", "profile not-a-profile!"]));
    }
}

/// <summary>The watchdog options and DNS006, run through the published console program under Wine.</summary>
[Collection("Wine")]
public class WatchdogOptionsTests
{
    [Fact]
    public void UnreadableTaskSchedulerStopsBothOptionsBeforeAnyChange()
    {
        using var wine = new Wine();
        wine.Seed(@"[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NextDNS]", @"""DisplayName""=""NextDNS""");

        // Wine's Task Scheduler answers no late-bound calls, so the task reads as unreadable.
        foreach (var option in new[] { "--watchdog", "--remove-watchdog" })
        {
            var (code, _, error) = wine.Check(option, "--yes");
            Assert.Equal(1, code);
            // Both options must stop with exit code 1 and this message.
            Assert.Contains("The watchdog task could not be read", error);
        }
        // No backup folder means neither option got as far as changing anything.
        Assert.False(Directory.Exists(wine.Backups));

        var (_, json, _) = wine.Check("--json");
        Assert.Contains("\"id\": \"DNS006\"", json);
        // The [^}]* keeps the match inside DNS006's own object; an unreadable task reports
        // unknown, not fail.
        Assert.Matches("\"id\": \"DNS006\",[^}]*\"status\": \"unknown\"", json);
    }
}
