using SafeSetup.Core.Remote;

namespace SafeSetup.Tests;

public class RemoteTests
{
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
        Assert.Equal(once, SshdConfig.Rewrite(once));
        var config = SshdConfig.Parse(once);
        Assert.True(config.HasSafeSetupBlock);
        // The block's "no" comes before the file's own "yes", and sshd keeps the first value.
        Assert.True(config.PasswordsDisabled);
        Assert.True(config.AdministratorsOnly);
        Assert.EndsWith(WindowsDefault, once);
        Assert.False(config.AdmitsAccount("kid", isAdministrator: false));
        Assert.True(config.AdmitsAccount(@"PC\parent", isAdministrator: true));
    }

    [Fact]
    public void ReadingFollowsSshdsOrderAndLeavesMatchBlocksOut()
    {
        var config = SshdConfig.Parse("Port 2222\nPort 22\nAllowUsers kid parent\nDenyUsers k?d\nMatch User kid\n  AllowGroups administrators\n");
        Assert.Equal(2222, config.Port);
        Assert.Empty(config.AllowGroups);
        // DenyUsers is decided before AllowUsers.
        Assert.False(config.AdmitsAccount("KID", false));
        Assert.True(config.AdmitsAccount("parent", false));
        Assert.False(config.AdmitsAccount("guest", true));
        Assert.True(SshdConfig.Parse("# nothing set\n").AdmitsAccount("kid", false));
        Assert.False(SshdConfig.Parse("DenyGroups users\n").AdmitsAccount("parent", true));
    }

    [Fact]
    public void KeyLoadsFromALineOrAPubFileAndRefusesABadLine()
    {
        Assert.True(PublicKey.TryLoad("  " + KeyLine + "\n", out var fromLine, out _));
        Assert.Equal("parent@laptop", fromLine!.Comment);

        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "# keys\n" + KeyLine + "\n");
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

        Assert.False(PublicKey.TryLoad("ssh-rsa AAAAC3NzaC1lZDI1NTE5AAAAIAABAgMEBQYHCAkKCwwNDg8QERITFBUWFxgZGhscHR4f", out _, out var mismatch));
        Assert.Contains("its data is ssh-ed25519", mismatch);
    }
}
