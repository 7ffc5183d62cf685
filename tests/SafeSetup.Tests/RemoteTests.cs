/*
 * Exercises the remote-access pieces: parsing and rewriting sshd_config text, loading public keys,
 * and running the --enable-ssh and --disable-ssh options end to end through the Wine harness.
 * WindowsDefault mimics a stock config whose global PasswordAuthentication is yes and whose Match
 * block covers administrators. The Wine tests share the Wine collection, so they run one at a
 * time. Each gets its own prefix, which the using declaration disposes.
 */
using SafeSetup.Core.Remote;

namespace SafeSetup.Tests;

public class RemoteTests
{
    /// <summary>
    /// One key line with a trailing comment, reused both as a direct argument and as file content.
    /// </summary>
    private const string KeyLine = "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIAABAgMEBQYHCAkKCwwNDg8QERITFBUWFxgZGhscHR4f parent@laptop";

    private const string WindowsDefault = """
        # This is the sshd server system-wide configuration file.
        #Port 22
        PasswordAuthentication yes

        Match Group administrators
               AuthorizedKeysFile __PROGRAMDATA__/ssh/administrators_authorized_keys
               PasswordAuthentication no
        """;

    [Fact]
    public void RewritePutsOneBlockFirstThatOverridesTheFile()
    {
        Assert.False(SshdConfig.Parse(WindowsDefault).PasswordsDisabled);

        var once = SshdConfig.Rewrite(WindowsDefault);
        // Rewriting twice gives the same text, so a second run adds no second block.
        Assert.Equal(once, SshdConfig.Rewrite(once));
        var config = SshdConfig.Parse(once);
        Assert.True(config.HasSafeSetupBlock);
        // The block's "no" comes before the file's own "yes", and sshd keeps the first value.
        Assert.True(config.PasswordsDisabled);
        Assert.True(config.AdministratorsOnly);
        // The original file follows the block unchanged.
        Assert.EndsWith(WindowsDefault, once);
        Assert.False(config.AdmitsAccount("kid", isAdministrator: false));
        Assert.True(config.AdmitsAccount(@"PC\parent", isAdministrator: true));
    }

    [Fact]
    public void ReadingFollowsSshdsOrderAndLeavesMatchBlocksOut()
    {
        // The first Port wins, and the AllowGroups inside the Match User block is not counted as a
        // global setting.
        var config = SshdConfig.Parse("Port 2222\nPort 22\nAllowUsers kid parent\nDenyUsers k?d\nMatch User kid\n  AllowGroups administrators\n");
        Assert.Equal(2222, config.Port);
        Assert.Empty(config.AllowGroups);
        // DenyUsers is decided before AllowUsers.
        Assert.False(config.AdmitsAccount("KID", false));
        Assert.True(config.AdmitsAccount("parent", false));
        // guest is not in AllowUsers, so being an administrator does not admit it.
        Assert.False(config.AdmitsAccount("guest", true));
        // With no allow or deny directives, any account is admitted.
        Assert.True(SshdConfig.Parse("# nothing set\n").AdmitsAccount("kid", false));
        // A DenyGroups users line refuses even the administrator parent.
        Assert.False(SshdConfig.Parse("DenyGroups users\n").AdmitsAccount("parent", true));
    }

    [Fact]
    public void KeyLoadsFromALineOrAPubFileAndRefusesABadLine()
    {
        // Leading spaces and a trailing newline around the line are accepted.
        Assert.True(PublicKey.TryLoad("  " + KeyLine + "\n", out var fromLine, out _));
        Assert.Equal("parent@laptop", fromLine!.Comment);

        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "# keys\n" + KeyLine + "\n");
            // Given a file path, the file is read and its comment line skipped.
            Assert.True(PublicKey.TryLoad(file, out var fromFile, out _));
            Assert.True(fromFile!.SameKeyAs(fromLine));
            Assert.StartsWith("SHA256:", fromFile.Fingerprint);

            File.WriteAllText(file, "not a key\n");
            Assert.False(PublicKey.TryLoad(file, out _, out var empty));
            Assert.Contains("holds no public key", empty);
        }
        finally
        {
            File.Delete(file);
        }

        // The ssh-rsa prefix disagrees with the type inside the encoded data, and the error names
        // the data's type.
        Assert.False(PublicKey.TryLoad("ssh-rsa AAAAC3NzaC1lZDI1NTE5AAAAIAABAgMEBQYHCAkKCwwNDg8QERITFBUWFxgZGhscHR4f", out _, out var mismatch));
        Assert.Contains("its data is ssh-ed25519", mismatch);
    }
}

/// <summary>--enable-ssh and --disable-ssh, run through the published console program under Wine.</summary>
[Collection("Wine")]
public class RemoteOptionsTests
{
    [Fact]
    public void EnableNeedsAnAdministratorAndKeyNeedsEnable()
    {
        using var wine = new Wine();
        File.WriteAllText(Path.Combine(wine.Prefix, "drive_c", "parent.pub"),
            "ssh-ed25519 AAAAC3NzaC1lZDI1NTE5AAAAIAABAgMEBQYHCAkKCwwNDg8QERITFBUWFxgZGhscHR4f parent@laptop\n");

        // Wine lists nobody in Administrators, so there is nobody SSH could admit.
        var (code, output, error) = wine.Check("--enable-ssh", "--key", @"C:\parent.pub");
        Assert.Equal(1, code);
        Assert.Contains("ENABLE SSH", output);
        Assert.Contains("No enabled administrator account exists on this PC", error);
        // --key without --enable-ssh is refused with exit code 2.
        Assert.Equal(2, wine.Check("--key", @"C:\parent.pub").Code);
    }

    [Fact]
    public void DisableAsksFirstThenStopsWherePowerShellIsMissing()
    {
        using var wine = new Wine();
        // Registers an sshd service set to start automatically, so the disable path has a service
        // to stop.
        Assert.Equal(0, wine.Command("sc", "create", "sshd", "binPath=", @"C:\windows\system32\OpenSSH\sshd.exe", "start=", "auto").Code);
        // Seeds a firewall rule with the name the undo script is expected to re-enable.
        wine.Seed(@"[HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules]",
            @"""SafeSetup-SSH-LocalSubnet""=""v2.30|Action=Allow|Active=TRUE|Dir=In|Protocol=6|LPort=22|RA4=LocalSubnet|Profile=Private|Profile=Domain|""");

        // Standard input is closed, so the confirmation gets no answer: the plan is printed, 5 is
        // returned and no backup folder is made.
        var (declined, plan, _) = wine.Check("--disable-ssh");
        Assert.Equal(5, declined);
        Assert.Contains("[ do   ] Stop the SSH server", plan);
        Assert.Contains("[ do   ] Close the firewall to SSH", plan);
        Assert.False(Directory.Exists(wine.Backups));

        // With --yes the undo script is written first, then the run stops at the service step
        // because the prefix has no powershell.exe.
        var (code, output, _) = wine.Check("--disable-ssh", "--yes");
        Assert.Equal(1, code);
        Assert.Contains("Stopped at \"Stop the SSH server and stop it starting with Windows\"", output);
        var undo = Assert.Single(Directory.GetFiles(wine.Backups, "remote-access-undo-*.ps1"));
        Assert.Contains("Set-Service -Name sshd -StartupType Automatic", File.ReadAllText(undo));
        Assert.Contains("Enable-NetFirewallRule -Name 'SafeSetup-SSH-LocalSubnet'", File.ReadAllText(undo));
    }
}
