/*
 * Each test builds a fresh Wine environment, seeds registry lines in .reg text form through Seed,
 * runs the checker with command-line options through Check and asserts on its exit code, standard
 * output and standard error. SecondAccount adds a family-managed account, and SignedOutChild also
 * gives it an NTUSER.DAT; FixTests reuses both. Across these tests the exit codes are 1 when a
 * check fails, 2 for a usage error and 0 for --help. The xUnit "Wine" collection keeps these tests
 * from running in parallel with others in the same collection.
 */
using System.Net;
using System.Text.Json;

namespace SafeSetup.Tests;

/// <summary>The audit, run through the published console program under Wine.</summary>
[Collection("Wine")]
public class AuditTests
{
    /// <summary>
    /// The same SID keys the profile list, the Parental Controls entry and the identity cache,
    /// where it appears twice in the path.
    /// </summary>
    private const string Kid = "S-1-5-21-1-2-3-1001";

    /// <summary>A second, family-managed account with a cached Microsoft address.</summary>
    public static readonly string[] SecondAccount =
    [
        $@"[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{Kid}]",
        @"""ProfileImagePath""=""C:\\users\\kid""",
        $@"[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Parental Controls\Users\{Kid}]",
        $@"[HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\IdentityStore\Cache\{Kid}\IdentityCache\{Kid}]",
        @"""UserName""=""kid@outlook.com""",
    ];

    [Fact]
    public void ReportListsEveryCategoryAndTheNewerRelease()
    {
        // A local listener stands in for the update feed; Random.Shared.Next(20000, 40000) picks a
        // port from 20000 to 39999.
        using var listener = new HttpListener();
        var port = Random.Shared.Next(20000, 40000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var feed = File.ReadAllBytes(Path.Combine(Wine.Root, "stubs", "update-feed", "latest.json"));
        // Only one GetContextAsync is awaited, so the listener answers exactly one request with
        // the stub latest.json.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(feed);
            context.Response.Close();
        });

        using var wine = new Wine();
        // SAFESETUP_UPDATE_FEED points the checker at the local listener instead of its usual
        // feed.
        var (code, output, _) = wine.Check(new Dictionary<string, string> { ["SAFESETUP_UPDATE_FEED"] = $"http://127.0.0.1:{port}/latest.json" },
            "--no-color");

        // Exit code 1 follows from at least one failed check, such as the missing Edge policy key
        // in a fresh prefix.
        Assert.Equal(1, code);
        Assert.Contains("SafeSetup Checker", output);
        // Each heading must sit on its own line: a line feed before it, then CRLF and the dashed
        // rule under it.
        foreach (var section in new[] { "Account", "System", "Family Safety", "Browsers", "Edge policy", "DNS filtering",
                     "Virus & threat protection", "App & browser control", "Remote management" })
            Assert.Contains("\n  " + section + "\r\n  ---", output);
        Assert.Contains("[ FAIL ] Ensure the Edge policy key exists", output);
        Assert.Matches(@"Summary\s+\[ PASS \] \d+   \[ FAIL \] \d+", output);
        Assert.Matches(@"\d+ checks failed", output);
        // An ESC followed by "[" would begin an ANSI colour sequence, which --no-color must keep
        // out of the output.
        Assert.DoesNotContain("\u001b[", output, StringComparison.Ordinal);
        // The assertion expects the stub feed to announce 99.0.0 against the program's 1.0.0.
        Assert.Contains("SafeSetup 99.0.0 is available (this is 1.0.0)", output);
    }

    [Fact]
    public void JsonPicksTheFamilyManagedChildAndReadsSeededPolicy()
    {
        using var wine = new Wine();
        // A * entry that is not an object is a value Edge ignores, not a reason to stop the audit.
        wine.Seed([.. SecondAccount, @"[HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Edge]", @"""BrowserGuestModeEnabled""=dword:00000000",
            @"""ExtensionSettings""=""{\""*\"": \""blocked\""}"""]);

        var (code, output, _) = wine.Check("--json");
        using var report = JsonDocument.Parse(output);
        var root = report.RootElement;
        // The kid account is expected as the child because it alone carries a Parental Controls
        // entry and a cached address.
        Assert.Equal("kid", root.GetProperty("child").GetProperty("name").GetString());
        Assert.Equal("kid@outlook.com", root.GetProperty("child").GetProperty("microsoftAccount").GetString());
        var checks = root.GetProperty("checks").EnumerateArray().ToList();
        // Each summary property is a status name whose count must equal the number of checks
        // carrying that status.
        foreach (var status in root.GetProperty("summary").EnumerateObject())
            Assert.Equal(status.Value.GetInt32(), checks.Count(c => c.GetProperty("status").GetString() == status.Name));
        Assert.Equal("pass", checks.Single(c => c.GetProperty("id").GetString() == "EDG002").GetProperty("status").GetString());
        Assert.Contains("has no \"*\" entry", checks.Single(c => c.GetProperty("id").GetString() == "EDG012").GetProperty("detail").GetString());
        // The exit code is 1 exactly when some check failed, otherwise 0.
        Assert.Equal(checks.Any(c => c.GetProperty("status").GetString() == "fail") ? 1 : 0, code);

        var (byAddress, text, _) = wine.Check("--child", "KID@outlook.com", "--no-color");
        Assert.Contains($"Auditing \"kid\" (SID {Kid}), Microsoft account kid@outlook.com", text);
        Assert.Equal(1, byAddress);
    }

    /// <summary>The second account, signed out, with one Edge policy value in its own NTUSER.DAT.</summary>
    public static void SignedOutChild(Wine wine, string edgeValue)
    {
        wine.Seed(SecondAccount);
        var profile = Directory.CreateDirectory(Path.Combine(wine.Prefix, "drive_c", "users", "kid")).FullName;
        // Wine's RegLoadKey reads a hive in Wine's own registry text format.
        File.WriteAllText(Path.Combine(profile, "NTUSER.DAT"), $"""
            WINE REGISTRY Version 2
            ;; All keys relative to \\User\\{Kid}

            #arch=win64

            [Software\\Policies\\Microsoft\\Edge] 1765670000
            {edgeValue}
            """);
    }

    [Fact]
    public void ElevatedScanReadsASignedOutChildsOwnPolicy()
    {
        using var wine = new Wine();
        SignedOutChild(wine, @"""InPrivateModeAvailability""=dword:00000001");

        var (_, output, _) = wine.Check("--child", "kid", "--no-color");
        // "per-user for kid" shows the value was read from the signed-out child's own hive, not
        // from the machine.
        Assert.Contains("InPrivateModeAvailability = 1 (per-user for kid)", output);
    }

    [Fact]
    public void GroupPolicyDecidesWhetherThePrivateFirewallIsOn()
    {
        using var wine = new Wine();
        // An sshd service is registered before the audit runs, so the prefix looks like a machine
        // with OpenSSH Server installed.
        Assert.Equal(0, wine.Command("sc", "create", "sshd", "binPath=", @"C:\windows\system32\OpenSSH\sshd.exe").Code);
        // The local private-profile firewall setting is on, but the Group Policy one is off; the
        // expected message shows the policy value prevails.
        wine.Seed(@"[HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\StandardProfile]",
            @"""EnableFirewall""=dword:00000001",
            @"[HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\WindowsFirewall\PrivateProfile]",
            @"""EnableFirewall""=dword:00000000");

        var (_, output, _) = wine.Check("--no-color");
        Assert.Contains("Windows Firewall is off for private networks", output);
    }

    [Fact]
    public void UsageErrorsExitTwo()
    {
        using var wine = new Wine();
        wine.Seed(SecondAccount);
        // An unknown --child name exits with 2 and lists the known accounts with their addresses
        // on standard error.
        var (code, _, error) = wine.Check("--child", "nobody");
        Assert.Equal(2, code);
        Assert.Contains("No account matching \"nobody\"", error);
        Assert.Contains("kid  (kid@outlook.com)", error);

        // An unknown option is also a usage error, while --help exits with 0 and prints the usage
        // text.
        Assert.Equal(2, wine.Check("--bogus").Code);
        var (help, usage, _) = wine.Check("--help");
        Assert.Equal(0, help);
        Assert.Contains("Usage:", usage);
    }
}
