/*
 * These tests write policy JSON to a uniquely named temporary file, load it through
 * FamilySafetyPolicy.Load and then delete the file, whether or not loading succeeded. Passing null
 * writes nothing, so the load sees a missing file.
 */
using SafeSetup.Core;

namespace SafeSetup.Tests;

public class FamilySafetyPolicyTests
{
    private static readonly Account Kid = new() { Name = "kid", Sid = "S-1-5-21-1-2-3-1001" };

    private static FamilySafetyPolicy Load(string? text)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        if (text is not null) File.WriteAllText(path, text);
        try { return FamilySafetyPolicy.Load(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ReadsEachManagedChildsPolicy()
    {
        // The SID is lower case here while Kid's is upper case, and BlockedApps mixes a string
        // with the number 7, so lookup ignores case and skips entries that are not strings.
        var policy = Load("""
            { "SchemaVersion": 4,
              "Users": { "s-1-5-21-1-2-3-1001": {
                  "WebRestrictionsEnabled": true, "BlockedApps": ["appx:microsoft.windowsstore_8wekyb3d8bbwe", 7],
                  "LimitedApps": [], "LastSync": "2026-12-01T09:30:00Z" } } }
            """);
        Assert.Null(policy.Error);
        Assert.Equal("4", policy.SchemaVersion);
        var child = policy.For(Kid)!;
        Assert.True(child.WebRestrictionsEnabled);
        Assert.Null(child.ChatCategoryBlocked);
        Assert.StartsWith(" Last synced 2026-12-0", child.SyncNote);
        var store = new StorePackage("Microsoft.WindowsStore", "Microsoft.WindowsStore_8wekyb3d8bbwe", null, null);
        // The lower-case appx entry must equal the AppId built from the mixed-case package family
        // name.
        Assert.Equal([FamilySafetyPolicy.AppId(store)], policy.BlockedAppsFor(Kid));
        // An account missing from Users gets an empty list, not null.
        Assert.Empty(policy.BlockedAppsFor(new Account { Name = "other", Sid = "S-1-5-21-9" }));
    }

    [Fact]
    public void MissingOrDamagedPolicyIsAnError()
    {
        Assert.Contains("there is no policy at", Load(null).Error);
        Assert.NotNull(Load("{ not json").Error);
        // Damaged JSON still gives an object whose lookups return empty lists.
        Assert.Empty(Load("{ not json").BlockedAppsFor(Kid));
    }
}
