/*
 * These tests run --fix against Wine's own signed-in account, or against a signed-out child from
 * AuditTests. The checks cover asking before writing, the undo .reg files left under wine.Backups,
 * a repeated run that finds nothing to change, the undo restoring earlier values, and the move of
 * machine-wide policies into the child's hive. Registry state is read back with reg query, so each
 * assertion matches reg's text output.
 */
namespace SafeSetup.Tests;

/// <summary>--fix, run through the published console program under Wine.</summary>
[Collection("Wine")]
public class FixTests
{
    /// <summary>Wine's one account, the Unix user, whose hive is loaded.</summary>
    private const string Me = "S-1-5-21-0-0-0-1000";
    private const string MachineEdge = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Edge";

    /// <summary>
    /// The identity cache entry gives Me a Microsoft address; extra seed lines are appended after
    /// it.
    /// </summary>
    private static Wine WithAddress(params string[] more)
    {
        var wine = new Wine();
        wine.Seed([$@"[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\IdentityStore\Cache\{Me}\IdentityCache\{Me}]", @"""UserName""=""me@outlook.com""", .. more]);
        return wine;
    }

    private static string Values(Wine wine, string key) => wine.Command("reg", "query", key).Out;

    [Fact]
    public void MachineScopeWritesAsksFirstAndCanBeUndone()
    {
        using var wine = WithAddress($"[{MachineEdge}]", @"""BrowserSignin""=dword:00000001", @"""HomepageLocation""=""https://example.org""");

        // Without --yes the run exits with 5, and as the next assertions show, it writes no value
        // and leaves no backup folder.
        Assert.Equal(5, wine.Check("--fix", "--scope", "machine").Code);
        // --fix combined with --json is a usage error.
        Assert.Equal(2, wine.Check("--fix", "--json").Code);
        Assert.DoesNotContain("BrowserGuestModeEnabled", Values(wine, MachineEdge));
        Assert.False(Directory.Exists(wine.Backups));

        var (_, output, _) = wine.Check("--fix", "--scope", "machine", "--yes", "--allow", "parent@outlook.com", "--smartscreen");
        var edge = Values(wine, MachineEdge);
        Assert.Matches(@"BrowserGuestModeEnabled\s+REG_DWORD\s+0x0", edge);
        Assert.Matches(@"BrowserSignin\s+REG_DWORD\s+0x2", edge);
        // The sign-in pattern lists the cached address and the --allow address, anchored and
        // without case.
        Assert.Contains(@"(?i)^(me@outlook\.com|parent@outlook\.com)$", edge);
        Assert.Matches(@"ShellSmartScreenLevel\s+REG_SZ\s+Block", Values(wine, @"HKLM\SOFTWARE\Policies\Microsoft\Windows\System"));
        // The blocklist's value named 1 holds "*".
        Assert.Matches(@"1\s+REG_SZ\s+\*", Values(wine, MachineEdge + @"\ExtensionInstallBlocklist"));
        // Exactly one undo file is written for the run that changed something.
        var undo = Assert.Single(Directory.GetFiles(wine.Backups, "edge-policy-undo-*.reg"));
        Assert.Contains($"To reverse: reg import \"C:\\users\\{Environment.UserName}\\AppData\\Local\\SafeSetup\\backups\\{Path.GetFileName(undo)}\"", output);
        Assert.Contains("[ PASS ] Ensure Edge guest mode is disabled", output);

        // The same options run again change nothing and exit with 0.
        var (again, repeat, _) = wine.Check("--fix", "--scope", "machine", "--yes", "--allow", "parent@outlook.com", "--smartscreen");
        Assert.Equal(0, again);
        Assert.Contains("Every policy already matches. Nothing to write.", repeat);

        // The undo file is copied into drive_c so Wine's reg can import it from C:\.
        File.Copy(undo, Path.Combine(wine.Prefix, "drive_c", "undo.reg"));
        Assert.Equal(0, wine.Command("reg", "import", @"C:\undo.reg").Code);
        var restored = Values(wine, MachineEdge);
        // Importing the undo file removes the added values, restores BrowserSignin to 1, keeps the
        // homepage value and deletes the blocklist key, so querying it fails.
        Assert.DoesNotContain("BrowserGuestModeEnabled", restored);
        Assert.Matches(@"BrowserSignin\s+REG_DWORD\s+0x1", restored);
        Assert.Contains("https://example.org", restored);
        Assert.NotEqual(0, wine.Command("reg", "query", MachineEdge + @"\ExtensionInstallBlocklist").Code);
    }

    [Fact]
    public void UserScopeWritesTheChildsHiveAndRemovesMachineCopies()
    {
        using var wine = WithAddress($"[{MachineEdge}]", @"""BrowserSignin""=dword:00000002");

        // Without --scope, the machine copy of BrowserSignin is listed for removal and the 13
        // policies go into the account's own hive.
        var (_, output, _) = wine.Check("--fix", "--yes");
        Assert.Contains("[ remove ] BrowserSignin", output);
        Assert.Contains("applied 13 policies to", output);
        Assert.Matches(@"BrowserSignin\s+REG_DWORD\s+0x2", Values(wine, $@"HKEY_USERS\{Me}\SOFTWARE\Policies\Microsoft\Edge"));
        Assert.DoesNotContain("BrowserSignin", Values(wine, MachineEdge));
        Assert.Contains("BrowserSignin = 2 (per-user for", output);
    }

    [Fact]
    public void UndoKeepsWhatASignedOutChildsHiveAlreadyHeld()
    {
        using var wine = new Wine();
        // The child's hive already holds BrowserSignin = 1 before the fix.
        AuditTests.SignedOutChild(wine, @"""BrowserSignin""=dword:00000001");

        var (_, output, _) = wine.Check("--fix", "--child", "kid", "--yes");
        Assert.Contains("applied 13 policies to kid only", output);
        var undo = File.ReadAllText(Assert.Single(Directory.GetFiles(wine.Backups, "edge-policy-undo-*.reg")));
        // The undo file puts back the earlier BrowserSignin value instead of deleting it, while
        // values the fix added, such as BrowserGuestModeEnabled, are marked "=-" for deletion.
        Assert.Contains("\"BrowserSignin\"=dword:00000001", undo);
        Assert.DoesNotContain("\"BrowserSignin\"=-", undo);
        Assert.Contains("\"BrowserGuestModeEnabled\"=-", undo);
    }
}
