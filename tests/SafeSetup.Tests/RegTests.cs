/*
 * Tests Reg's value formatting and its tamper judgment. JudgeTamper takes the key's owner SID, its
 * allow entries, the child's SID and a key label, and says whether the child could change the key.
 * The constants supply the SIDs and access masks used to build those entry lists.
 */
using SafeSetup.Core;

namespace SafeSetup.Tests;

public class RegTests
{
    [Fact]
    public void DescribeWritesEachKindOfValue()
    {
        Assert.Equal("2", Reg.Describe(2));
        Assert.Equal("5000000000", Reg.Describe(5_000_000_000L));
        Assert.Equal("\"off\"", Reg.Describe("off"));
        Assert.Equal("[\"a\", \"b\"]", Reg.Describe(new[] { "a", "b" }));
        // Byte arrays are written as hex with uppercase digits and no separators.
        Assert.Equal("hex 01FF", Reg.Describe(new byte[] { 1, 255 }));
    }

    private const string Child = "S-1-5-21-1-2-3-1001";
    private const string Administrators = "S-1-5-32-544";
    private const string System = "S-1-5-18";
    private const int FullControl = 0xF003F, ReadKey = 0x20019, SetValue = 0x2;

    [Fact]
    public void TamperDecisionCatchesOwnershipAndWriteAccess()
    {
        var locked = new Reg.AllowEntry[] { new(System, FullControl), new(Administrators, FullControl), new(Child, ReadKey), new("S-1-5-32-545", ReadKey) };
        // With Administrators as owner and the child holding only ReadKey, the child is judged
        // unable to tamper.
        Assert.False(Reg.JudgeTamper(Administrators, locked, Child, "Policies").UserCanTamper);

        // Owning the key is enough to rewrite its permissions.
        var owned = Reg.JudgeTamper(Child, locked, Child, "Policies");
        Assert.True(owned.UserCanTamper);
        Assert.Contains("owns", owned.Detail);

        // So is write access through a group every signed-in user holds.
        var writable = Reg.JudgeTamper(Administrators, [.. locked, new("S-1-5-11", SetValue)], Child, "Policies");
        Assert.True(writable.UserCanTamper);
        Assert.Contains("Authenticated Users", writable.Detail);
        // A child entry with FullControl is enough even when System owns the key.
        Assert.True(Reg.JudgeTamper(System, [new(Child, FullControl)], Child, "Policies").UserCanTamper);
    }
}
