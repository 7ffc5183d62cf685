/*
 * Tests the console and JSON reports against a fixed inventory whose child has an account address.
 * Console captures what Report.WriteConsole prints by swapping Console.Out for a StringWriter and
 * restoring it in finally. Color is turned off, so the captured text carries no color codes. Row
 * gives every finding the #registry guide anchor, so guide links can be counted.
 */
using System.Text.Json;
using SafeSetup.Core;
using SafeSetupCheck;

namespace SafeSetup.Tests;

public class ReportTests
{
    private static readonly Inventory Pc = new()
    {
        Accounts = [], KnownIdentities = [], IsElevated = false, MachineName = "PC", CurrentUserSid = "",
        Child = new Account { Name = "kid", Sid = "S-1-5-21-1-2-3-1001", MicrosoftAccount = "kid@outlook.com" },
    };

    private static Finding Row(string id, Status status) =>
        new(id, "Edge policy", "Title " + id, status, "Detail " + id) { Guide = "#registry" };

    private static string Console(params Finding[] findings)
    {
        var writer = new StringWriter();
        // Console.Out is process-wide, and restoring it keeps later output from landing in this
        // writer.
        var before = System.Console.Out;
        System.Console.SetOut(writer);
        try
        {
            Report.UseColor(false);
            Report.WriteConsole(findings, Pc);
        }
        finally
        {
            System.Console.SetOut(before);
        }
        return writer.ToString();
    }

    [Fact]
    public void GuideLinksShowOnlyOnRowsThatNeedAction()
    {
        var text = Console(Row("EDG002", Status.Pass), Row("EDG003", Status.Info), Row("EDG004", Status.Warn));
        // Only the Warn row gets the guide link, not the Pass or Info rows.
        Assert.Single(text.Split('\n'), line => line.Contains("https://safesetup.net/guides/windows.html#registry"));
        // The tally marked ?? prints zero when no finding has that status.
        Assert.Contains("[  ??  ] 0", text);
    }

    [Fact]
    public void VerdictIsChosenByFailsThenWarns()
    {
        Assert.Contains("2 checks failed", Console(Row("A", Status.Fail), Row("B", Status.Fail), Row("C", Status.Warn)));
        Assert.Contains("1 check failed", Console(Row("A", Status.Fail)));
        // Warnings alone give the no-bypass verdict rather than a failure count.
        Assert.Contains("Nothing lets the child get around the filtering", Console(Row("C", Status.Warn), Row("D", Status.Pass)));
        var clean = Console(Row("D", Status.Pass), Row("E", Status.Unknown));
        Assert.Contains("Everything this tool can check matches the guide.", clean);
        Assert.Contains("1 item(s) could not be checked from here", clean);
    }

    [Fact]
    public void JsonCarriesTheChildSummaryAndChecks()
    {
        using var json = JsonDocument.Parse(JsonReport.Build(new AuditResult([Row("EDG002", Status.Pass), Row("EDG004", Status.Fail)], Pc)));
        var root = json.RootElement;
        Assert.Equal("safesetup", root.GetProperty("tool").GetString());
        Assert.Equal("1.0.0", root.GetProperty("version").GetString());
        Assert.Equal("kid@outlook.com", root.GetProperty("child").GetProperty("microsoftAccount").GetString());
        // Summary keys come in a fixed order, and every status is present even at zero.
        Assert.Equal(["pass", "fail", "warn", "info", "unknown"], root.GetProperty("summary").EnumerateObject().Select(p => p.Name));
        Assert.Equal(1, root.GetProperty("summary").GetProperty("fail").GetInt32());
        // Checks keep the order of the findings passed in, so index 1 is EDG004.
        var check = root.GetProperty("checks")[1];
        Assert.Equal("fail", check.GetProperty("status").GetString());
        // Null members are left out rather than written as null.
        Assert.False(check.TryGetProperty("remedy", out _));
        Assert.False(root.GetProperty("child").TryGetProperty("fullName", out _));
    }
}
