/*
 * These tests check PlannedChange and FixPlan directly, with no Wine or registry. Change builds a
 * BrowserSignin DWORD change under the machine Edge policy key by default, so each case varies
 * only the desired value, the current value and the target. The assertions pin how a desired and
 * current pair becomes a ChangeKind, how a plan's summary flags follow from its changes, and how
 * labels and values are shown.
 */
using Microsoft.Win32;
using SafeSetup.Core;

namespace SafeSetup.Tests;

public class FixPlanTests
{
    private static PlannedChange Change(object? desired, object? current, PolicyTarget target = PolicyTarget.Machine) =>
        new("BrowserSignin", RegistryValueKind.DWord, desired, current, target, @"SOFTWARE\Policies\Microsoft\Edge");

    [Fact]
    public void ChangeKindFollowsDesiredAndCurrentValues()
    {
        Assert.Equal(ChangeKind.Create, Change(2, null).Change);
        Assert.Equal(ChangeKind.AlreadyCorrect, Change(2, 2).Change);
        Assert.Equal(ChangeKind.Change, Change(2, 1).Change);
        // A DWORD stored as a string is rewritten, and strings compare case-sensitively.
        Assert.Equal(ChangeKind.Change, Change(2, "2").Change);
        Assert.Equal(ChangeKind.Change, Change("off", "OFF").Change);
        // A null desired value with an existing current value means Delete; with both null there
        // is nothing to do.
        Assert.Equal(ChangeKind.Delete, Change(null, 1).Change);
        Assert.Equal(ChangeKind.AlreadyCorrect, Change(null, null).Change);
    }

    [Fact]
    public void PlanSummariesReadTheTargets()
    {
        FixPlan Plan(params PlannedChange[] changes) => new()
        {
            Scope = PolicyScope.User, Changes = changes, Allowed = [], LockedOut = [],
            Pattern = "x", IsElevated = true,
        };

        // The ChildUser change is already correct and the machine change is a deletion, so the
        // plan has work but writes nothing, only removes.
        var removal = Plan(Change(2, 2, PolicyTarget.ChildUser), Change(null, 1));
        Assert.True(removal.HasWork);
        Assert.False(removal.WritesMachineWide);
        Assert.False(removal.WritesChildAccount);
        Assert.True(removal.RemovesMachinePolicies);

        var child = Plan(Change(2, null, PolicyTarget.ChildUser));
        Assert.True(child.WritesChildAccount);
        Assert.False(child.WritesMachineWide);

        var machine = Plan(Change(2, 1));
        Assert.True(machine.WritesMachineWide);
        Assert.False(Plan(Change(2, 2)).HasWork);
        // Invalid builds a plan that carries an error, which makes IsValid false.
        Assert.False(FixPlan.Invalid("no child").IsValid);
    }

    [Fact]
    public void DisplayTextNamesTheSettingAndItsPlace()
    {
        var recommended = new PlannedChange("HomepageLocation", RegistryValueKind.String, "x", null,
            PolicyTarget.ChildUser, @"SOFTWARE\Policies\Microsoft\Edge\Recommended");
        // The label keeps the subkey below the Edge key, here Recommended, ahead of the value
        // name.
        Assert.Equal(@"Recommended\HomepageLocation", recommended.Label);
        Assert.Equal(@"the child's own SOFTWARE\Policies\Microsoft\Edge\Recommended", recommended.KeyDisplay);
        Assert.Equal("child only", recommended.TargetText);
        // A missing current value reads "not set", and string values are shown in quotes.
        Assert.Equal("not set", recommended.CurrentText);
        Assert.Equal("\"x\"", recommended.DesiredText);

        var machine = Change(null, 1);
        Assert.Equal("BrowserSignin", machine.Label);
        // A machine-target key is shown with its full HKEY_LOCAL_MACHINE path, and a null desired
        // value reads "removed".
        Assert.Equal(@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Edge", machine.KeyDisplay);
        Assert.Equal("removed", machine.DesiredText);
        Assert.Equal("1", machine.CurrentText);
    }
}
