using System.IO;
using Microsoft.Win32;

namespace SafeSetup.Core;

/// <summary>An installed store app as Windows records it: name_version_architecture_resourceid_publisherid.</summary>
public sealed record StorePackage(string Name, string FamilyName, string? FullName, string? DisplayName)
{
    /// <summary>The registration's own friendly name when it has one, else the package identity.</summary>
    public string Label => DisplayName ?? Name;

    /// <summary>
    /// Matches by name prefix or by the publisher id of the family name.
    /// </summary>
    public bool IsMicrosoft =>
        Name.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase) ||
        FamilyName.EndsWith("_8wekyb3d8bbwe", StringComparison.OrdinalIgnoreCase) ||
        FamilyName.EndsWith("_cw5n1h2txyewy", StringComparison.OrdinalIgnoreCase);

    /// <summary>Lower-cased name and friendly name, for word matching.</summary>
    public string Text => (Name + " " + DisplayName).ToLowerInvariant();
    /// <summary>Text with the separators removed, so "des igner" becomes "designer".</summary>
    public string Compact => Text.Replace(" ", "").Replace("-", "").Replace("_", "");
    /// <summary>
    /// Dots also split, so "microsoft.windowscalculator" yields "microsoft" and
    /// "windowscalculator".
    /// </summary>
    public IEnumerable<string> Words => Text.Split(['.', ' ', '-', '_'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Whether the browser checks know the package as a browser, or it names itself like one.</summary>
    public bool IsBrowser => Checks.BrowserChecks.MatchStoreBrowser(this) is not null;

    public override string ToString() => DisplayName is null ? Name : $"{DisplayName} ({Name})";
}

/// <summary>What the store apps in one user profile amount to.</summary>
public sealed record UserPackages(List<StorePackage> Installed, List<StorePackage> Stale);

public static class StorePackages
{
    private const string RepositoryPackages = @"Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
    private const string AllUsersApplications = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications";
    private const string ProfilePackages = @"AppData\Local\Packages";
    private static readonly string WindowsAppsDir = Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\WindowsApps");
    private static readonly Lazy<Dictionary<string, string>> WindowsApps = new(ListWindowsApps);

    /// <summary>Every store package present for all users, from HKLM.</summary>
    public static List<StorePackage> AllUsers()
    {
        var packages = new List<StorePackage>();
        foreach (var resourceId in Reg.SubKeys(RegistryHive.LocalMachine, AllUsersApplications))
        {
            var parsed = Parse(resourceId);
            if (parsed is null) continue;
            // The registration also keeps a friendly name as a string value under its PackageFullName.
            var displayName = Reg.Str(RegistryHive.LocalMachine, @"SOFTWARE\Classes\" + RepositoryPackages + @"\" + resourceId, "DisplayName");
            // Empty or indirect display names become null, so Label falls back to the package
            // name.
            packages.Add(parsed with { DisplayName = Clean(displayName) });
        }
        return Distinct(packages);
    }

    /// <summary>
    /// The store apps in one user's HKCU (or, for another profile, its offline hive).
    /// The second list holds live registrations with no folders.
    /// Whether that counts as leftover depends on what the caller needs the app for, hence the split.
    /// </summary>
    public static UserPackages? ForUser(Account account, bool foldersVisible)
    {
        if (account.HiveRoot is not null && UserHive.AccessTo(account) == UserHive.Access.Readable)
        {
            foreach (var key in new[]
            {
                account.HiveRoot + @"\Software\Classes\" + RepositoryPackages,
                account.Sid + "_Classes" + @"\" + RepositoryPackages
            })
            {
                var resourceIds = Reg.SubKeys(RegistryHive.Users, key);
                // The first key that has any subkeys is used; an empty or unreadable key falls
                // through to the next, and then to the folder scan.
                if (resourceIds.Length == 0) continue;
                var live = new List<StorePackage>();
                var stale = new List<StorePackage>();
                foreach (var resourceId in resourceIds)
                {
                    var parsed = Parse(resourceId);
                    if (parsed is null) continue;
                    var packageKey = key + @"\" + resourceId;
                    parsed = parsed with { DisplayName = Clean(Reg.Str(RegistryHive.Users, packageKey, "DisplayName")) };
                    var root = Reg.Str(RegistryHive.Users, packageKey, "PackageRootFolder");
                    (foldersVisible && !HasFolders(parsed, root, account.ProfilePath) ? stale : live).Add(parsed);
                }
                var present = Distinct(live);
                // Stale entries whose family is also live are dropped, so a package with one
                // folderless registration and another on disk is reported only as installed.
                return new UserPackages(present, Distinct(stale.Where(s => !present.Any(p => p.FamilyName.Equals(s.FamilyName, StringComparison.OrdinalIgnoreCase)))));
            }
        }
        // No readable registrations: fall back to the profile's package folders.
        var fromFolders = account.ProfilePath is null ? null : FromProfileFolders(account.ProfilePath);
        return fromFolders is null ? null : new UserPackages(fromFolders, []);
    }

    /// <summary>Whether a store app has any files on disk, by either layout the repository uses for the folder.</summary>
    private static bool HasFolders(StorePackage package, string? rootFolder, string? profilePath)
    {
        // The registered root folder may contain environment variables, so it is expanded before
        // the check.
        if (!string.IsNullOrWhiteSpace(rootFolder) && Directory.Exists(Environment.ExpandEnvironmentVariables(rootFolder)))
            return true;
        if (package.FullName is not null && Directory.Exists(Path.Combine(WindowsAppsDir, package.FullName)))
            return true;
        return profilePath is not null && Directory.Exists(Path.Combine(profilePath, ProfilePackages, package.FamilyName));
    }

    /// <summary>Describes registrations left by uninstalled apps, for a caller that reports what it ignored.</summary>
    public static string Leftovers(IReadOnlyCollection<StorePackage> stale) =>
        stale.Count == 0 ? ""
        : $" Ignored {(stale.Count == 1 ? "1 leftover Store registration from an uninstalled app" : $"{stale.Count} leftover Store registrations from uninstalled apps")}, " +
          $"whose files are gone: {string.Join("; ", stale.Select(p => p.ToString()))}.";

    /// <summary>
    /// No loaded hive and no access: the user's own package folders are the record. The full package name is
    /// recovered only for packages found in the machine-wide WindowsApps folder.
    /// </summary>
    private static List<StorePackage>? FromProfileFolders(string profilePath)
    {
        var dir = Path.Combine(profilePath, ProfilePackages);
        var packages = new List<StorePackage>();
        try
        {
            foreach (var path in Directory.EnumerateDirectories(dir))
            {
                var folder = Path.GetFileName(path);
                var parsed = Parse(folder);
                if (parsed is null) continue;
                // A folder missing from WindowsApps leaves FullName null.
                WindowsApps.Value.TryGetValue(folder, out var fullName);
                packages.Add(parsed with { FullName = fullName });
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Null means the profile could not be read, which differs from an empty list of apps.
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            // A missing Packages folder in a listable profile means no apps, giving an empty list
            // instead of null.
            if (!CanList(profilePath)) return null;   // the profile itself is no longer there
        }
        catch (IOException)
        {
            return null;
        }
        return Distinct(packages);
    }

    /// <summary>Splits a package's full name at the underscores Windows uses between its fields.</summary>
    internal static StorePackage? Parse(string packageName)
    {
        var parts = packageName.Split('_');
        // A name needs at least two fields with a non-empty first and last, so "a_b" parses as
        // name "a" and family "a_b", while "abc" and "a_" give null.
        if (parts.Length < 2 || parts[0].Length == 0 || parts[^1].Length == 0) return null;
        var name = parts[0];
        // The family name is the first field plus the last (publisher id): "Foo_1.0_x64__abc"
        // gives "Foo_abc".
        var familyName = name + "_" + parts[^1];
        // Only a name with all five fields is kept as the full name; shorter forms such as a
        // family-name folder leave it null.
        return new StorePackage(name, familyName, parts.Length >= 5 ? packageName : null, DisplayName: null);
    }

    /// <summary>A registry value used as a store package's label: "ms-resource" and "@{...}" are indirections Windows resolves itself.</summary>
    internal static string? Clean(string? displayName) =>
        string.IsNullOrWhiteSpace(displayName) || displayName.StartsWith("ms-resource", StringComparison.OrdinalIgnoreCase) || displayName.StartsWith("@{", StringComparison.Ordinal)
            ? null
            : displayName.Trim();

    /// <summary>The PowerShell that removes the given packages, naming them by package name.</summary>
    public static string RemoveCommand(IEnumerable<StorePackage> packages) => string.Join(
        Environment.NewLine,
        packages.Select(p => p.Name).Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(name => "Get-AppxPackage -AllUsers '" + name.Replace("'", "''") + "' | Remove-AppxPackage -AllUsers"));

    /// <summary>
    /// One entry per family, case-insensitively; the entry with a display name wins, then one with
    /// a full name. Order among equals follows input order.
    /// </summary>
    private static List<StorePackage> Distinct(IEnumerable<StorePackage> packages) =>
        packages.GroupBy(p => p.FamilyName, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderByDescending(p => p.DisplayName is not null).ThenByDescending(p => p.FullName is not null).First())
                .ToList();

    private static Dictionary<string, string> ListWindowsApps()
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(WindowsAppsDir))
            {
                var folder = Path.GetFileName(dir);
                var parsed = Parse(folder);
                // Only full five-field folder names are recorded, and TryAdd keeps the first
                // folder seen for a family when several versions are present.
                if (parsed?.FullName is not null)
                    result.TryAdd(parsed.FamilyName, folder);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { /* not readable: full names stay unknown */ }
        return result;
    }

    private static bool CanList(string dir)
    {
        try
        {
            // Any() forces the enumeration, which is lazy, so access errors surface here.
            _ = Directory.EnumerateFileSystemEntries(dir).Any();
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
