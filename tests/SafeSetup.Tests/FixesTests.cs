/*
 * Checks how Fixes turns one finding into a remedy guide (For) and a reach statement (Scope). The
 * tests use a fixed inventory whose only account is the child kid, and a Row helper that varies
 * only the id, status and remedy text. For gives null for passing, informational or blank-remedy
 * findings. Otherwise it picks a FixKind from the id, the status, the remedy text and whether the
 * scan is elevated.
 */
using SafeSetup.Core;

namespace SafeSetup.Tests;

public class FixesTests
{
    /// <summary>
    /// Accounts is empty, so the child exists only through the Child property, and elevated is the
    /// one input the tests vary.
    /// </summary>
    private static Inventory Pc(bool elevated = false) => new()
    {
        Accounts = [], KnownIdentities = [], IsElevated = elevated, MachineName = "PC", CurrentUserSid = "",
        Child = new Account { Name = "kid", Sid = "S-1-5-21-1-2-3-1001" },
    };

    private static Finding Row(string id, Status status, string? remedy = "Do the thing.") =>
        new(id, "Category", "Title", status, "Detail") { Remedy = remedy };

    [Fact]
    public void GuideFollowsTheFindingsIdAndState()
    {
        Assert.Null(Fixes.For(Row("EDG002", Status.Pass), Pc()));
        Assert.Null(Fixes.For(Row("EDG002", Status.Info), Pc()));
        // A whitespace-only remedy counts as none, so even a Warn finding with an unknown id gets
        // no guide.
        Assert.Null(Fixes.For(Row("XYZ001", Status.Warn, remedy: " "), Pc()));

        var edge = Fixes.For(Row("EDG002", Status.Fail), Pc())!;
        Assert.Equal(FixKind.Automatic, edge.Kind);
        Assert.Equal(["BrowserGuestModeEnabled"], edge.Policies!);

        // Unknown for lack of rights offers elevation, unless the scan already has it.
        var unknown = Row("ABC006", Status.Unknown, "Re-run this tool as an administrator.");
        Assert.Equal(FixKind.Elevate, Fixes.For(unknown, Pc())!.Kind);
        Assert.Equal(FixKind.OpenSettings, Fixes.For(unknown, Pc(elevated: true))!.Kind);
        // SYS005 still gives Elevate on an elevated scan, so the choice depends on the id as well
        // as on elevation.
        Assert.Equal(FixKind.Elevate, Fixes.For(Row("SYS005", Status.Warn), Pc(elevated: true))!.Kind);

        Assert.Equal(FixKind.Manual, Fixes.For(Row("VPN001", Status.Fail), Pc())!.Kind);
        Assert.Equal("ms-settings:network-vpn", Fixes.For(Row("VPN001", Status.Warn), Pc())!.Link);
        // The same id and status give OpenSettings here and RemoteAccess on the next line, decided
        // by the remedy text alone.
        Assert.Equal(FixKind.OpenSettings, Fixes.For(Row("SSH003", Status.Fail, "Make the child a Standard user (check ACC002)."), Pc())!.Kind);
        Assert.Equal(FixKind.RemoteAccess, Fixes.For(Row("SSH003", Status.Fail), Pc())!.Kind);
        Assert.Equal(FixKind.Watchdog, Fixes.For(Row("DNS006", Status.Warn), Pc())!.Kind);
        // The with expression copies the record and sets Command, which the guide hands back
        // unchanged.
        Assert.Equal("Get-Thing", Fixes.For(Row("BRW007", Status.Fail) with { Command = "Get-Thing" }, Pc())!.Command);
        Assert.Contains("Sign in as kid", Fixes.For(Row("BRW003", Status.Fail), Pc())!.Steps[0]);
    }

    [Fact]
    public void ScopeSaysWhoTheRemedyReachesAndWhetherTheChildCanUndoIt()
    {
        var accounts = Fixes.Scope(Row("ACC002", Status.Fail), Pc())!;
        Assert.Equal(("Machine-wide", (bool?)false), (accounts.Level, accounts.ChildCanChange));

        // A signed-out child's Edge policies cannot be read, so whether they could change them is not told.
        var edge = Fixes.Scope(Row("EDG002", Status.Fail), Pc())!;
        Assert.Equal(("Child's account", (bool?)null, "kid is signed out"), (edge.Level, edge.ChildCanChange, edge.Why));

        var tray = Fixes.Scope(Row("DNS003", Status.Fail), Pc())!;
        Assert.Equal((true, "Child can switch this off"), (tray.ChildCanChange, tray.ChildCan));
        // For DNS003 the child-can-change answer follows the status: true on Fail, false on Warn.
        Assert.False(Fixes.Scope(Row("DNS003", Status.Warn), Pc())!.ChildCanChange);
        Assert.Equal("Machine-wide", Fixes.Scope(Row("VPN001", Status.Warn), Pc())!.Level);
        // VPN001's level also follows the status: machine-wide on Warn, the child's account on
        // Fail.
        Assert.Equal("Child's account", Fixes.Scope(Row("VPN001", Status.Fail), Pc())!.Level);
        Assert.Null(Fixes.Scope(Row("XYZ001", Status.Fail), Pc()));
    }
}
