/*
 * Tests how Inventory.ResolveChild picks the child account. Person builds accounts, deriving the
 * SID and profile path from the name and relative id. With wraps them in an inventory whose
 * current user is the 1000 account. An explicit request must match a name form or give null, and a
 * null or blank request falls back to an automatic choice.
 */
using SafeSetup.Core;

namespace SafeSetup.Tests;

public class InventoryTests
{
    private static Account Person(string name, int rid, AccountKind kind = AccountKind.Local,
        bool managed = false, bool disabled = false, bool admin = false, string? address = null, string? fullName = null) => new()
    {
        Name = name, Sid = $"S-1-5-21-1-2-3-{rid}", Rid = rid, Kind = kind, IsFamilyManaged = managed,
        IsDisabled = disabled, IsAdministrator = admin, MicrosoftAccount = address, FullName = fullName,
        ProfilePath = $@"C:\Users\{name}",
    };

    private static Inventory With(params Account[] accounts) => new()
    {
        Accounts = accounts.ToList(), KnownIdentities = [], IsElevated = false,
        MachineName = "PC", CurrentUserSid = "S-1-5-21-1-2-3-1000",
    };

    [Fact]
    public void ExplicitRequestMatchesEveryNameFormAndNeverGuesses()
    {
        var sam = Person("sam", 1001, AccountKind.MicrosoftAccount, address: "sam@outlook.com", fullName: "Sam Smith");
        var inv = With(Person("parent", 1000, admin: true), sam, Person("kid", 1002, managed: true));

        // Matching ignores case and accepts the bare name, the machine-qualified name, the SID,
        // the account address or the full name.
        foreach (var request in new[] { "SAM", @"PC\sam", "S-1-5-21-1-2-3-1001", "Sam@Outlook.com", "sam smith" })
            Assert.Same(sam, inv.ResolveChild(request));
        // A name that matches nothing gives no child, even with a family-managed account present.
        Assert.Null(inv.ResolveChild("nobody"));
    }

    [Fact]
    public void AutomaticChoiceFollowsTheGuideOrder()
    {
        var managed = Person("kid", 1002, managed: true);
        var microsoft = Person("sam", 1001, AccountKind.MicrosoftAccount);
        var local = Person("lou", 1003);
        var admin = Person("parent", 1000, AccountKind.MicrosoftAccount, admin: true);

        // With two family-managed accounts, the enabled one is expected, ahead of the
        // administrator and MicrosoftAccount accounts listed before it.
        Assert.Same(managed, With(admin, microsoft, local, managed, Person("old", 1004, managed: true, disabled: true)).ResolveChild(null));
        Assert.Same(microsoft, With(admin, microsoft, local).ResolveChild(null));
        // Neither the administrator nor Guest is taken, leaving the single local account, and a
        // blank request acts like null.
        Assert.Same(local, With(admin, local, Person("Guest", 501)).ResolveChild(" "));
        // Two candidates of the same kind give null rather than a guess, as the next line also
        // shows for MicrosoftAccount accounts.
        Assert.Null(With(local, Person("max", 1005)).ResolveChild(null));
        Assert.Null(With(microsoft, Person("ann", 1007, AccountKind.MicrosoftAccount)).ResolveChild(null));
    }
}
