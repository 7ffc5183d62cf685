using System.Text.Json;
using Microsoft.Win32;

namespace SafeSetup.Core.Checks;

/// <summary>
/// Which extensions Edge lets the child install, and the proxy or VPN extension that routes
/// around the filter. Read-only.
///
/// The entries of <c>ExtensionInstallBlocklist</c> are strings. The recommended value is a
/// String named <c>1</c> containing <c>*</c>, and this reads it back as one.
/// </summary>
public static partial class EdgeExtensionChecks
{
    private const string Category = "Edge policy";

    private const string PolicyPath = @"SOFTWARE\Policies\Microsoft\Edge";

    public const string BlocklistPath = PolicyPath + @"\ExtensionInstallBlocklist";

    /// <summary>
    /// Profile data only appears under this.
    /// </summary>
    private const string EdgeUserData = @"AppData\Local\Microsoft\Edge\User Data";

    private sealed record Extension(string Id, string Name, bool Unpacked);

    /// <summary>
    /// True when extensions are blocked for this child, and where that is set: machine-wide
    /// or in the child's own hive.
    /// </summary>
    internal static (bool Blocks, string Scope) Blocklist(Inventory inv)
    {
        // Machine-wide policy is checked first and reported as such even if the child's hive also
        // sets it; the empty prefix reads HKLM paths as they stand.
        if (BlocksAll(RegistryHive.LocalMachine, string.Empty))
            return (true, "machine-wide");
        var child = inv.Child;
        // The child's hive is read only when it is reachable, so an unloaded or unreadable hive
        // reports "not set" rather than failing.
        if (child is not null && UserHive.AccessTo(child) == UserHive.Access.Readable
            && BlocksAll(RegistryHive.Users, child.HiveRoot + @"\"))
            return (true, "per-user for " + child.Name);
        return (false, "not set");
    }

    private static bool BlocksAll(RegistryHive hive, string prefix)
    {
        using (var list = Reg.Open(hive, prefix + BlocklistPath))
        {
            // Any value name counts, but only a string whose trimmed text is exactly * matches, so
            // a DWORD or a listed ID does not block everything.
            if (list is not null && list.GetValueNames().Any(n => list.GetValue(n) as string is { } v && v.Trim() == "*"))
                return true;
        }
        // The ExtensionSettings policy can block all extensions without the blocklist key, so its
        // * entry with blocked or removed mode is accepted as well.
        var json = Reg.Str(hive, prefix + PolicyPath, "ExtensionSettings");
        if (json is not null)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                // `*` is the line that decides every extension not listed by ID.
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("*", out var star)
                    && star.TryGetProperty("installation_mode", out var mode)
                    && mode.GetString() is "blocked" or "removed")
                    return true;
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
                // Edge ignores a malformed value, or a * entry or mode of the wrong JSON type, which
                // is the same as not being set.
            }
        }
        return false;
    }

    /// <summary>
    /// The extensions in the child's Edge profiles, as Chromium records them in each profile's
    /// Preferences and Secure Preferences under extensions.settings; location 4 is an extension
    /// loaded from a folder. Edge's own built-in extensions (locations 5 and 10) are left out. The
    /// note, empty or starting with a space, says when nothing could be listed.
    /// </summary>
    private static (List<Extension> Found, string Note) InstalledExtensions(Inventory inv)
    {
        var child = inv.Child;
        if (child?.ProfilePath is null)
            return ([], child is null ? "" : $" {child.Name} has no profile folder yet, so no installed extensions were listed.");
        var userData = Path.Combine(child.ProfilePath, EdgeUserData);
        var found = new Dictionary<string, Extension>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!Directory.Exists(userData)) return ([], "");
            foreach (var profile in Directory.EnumerateDirectories(userData))
            {
                foreach (var file in new[] { "Preferences", "Secure Preferences" })
                {
                    var path = Path.Combine(profile, file);
                    if (!File.Exists(path)) continue;
                    using var document = JsonDocument.Parse(File.ReadAllText(path));
                    if (!document.RootElement.TryGetProperty("extensions", out var extensions)
                        || !extensions.TryGetProperty("settings", out var settings)
                        || settings.ValueKind != JsonValueKind.Object) continue;
                    foreach (var entry in settings.EnumerateObject())
                    {
                        var location = entry.Value.TryGetProperty("location", out var l) && l.TryGetInt32(out var n) ? n : 0;
                        if (location is 5 or 10) continue;
                        var name = entry.Value.TryGetProperty("manifest", out var manifest)
                                   && manifest.TryGetProperty("name", out var named) ? named.GetString() : null;
                        found.TryGetValue(entry.Name, out var known);
                        found[entry.Name] = new Extension(entry.Name, name ?? known?.Name ?? entry.Name,
                            location == 4 || known?.Unpacked == true);
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return ([], $" {child.Name}'s Edge profiles could not be read from here, so installed extensions were not listed.");
        }
        return (found.Values.ToList(), "");
    }

    public static IEnumerable<Finding> Run(Inventory inv)
    {
        var (blocks, blockWhere) = Blocklist(inv);
        // developer mode has to be off as well, or an extension can be added from a folder
        // and skip the blocklist entirely.
        var dev = EdgePolicyChecks.Resolve(inv, "DeveloperToolsAvailability");
        // Only the value 2 counts as off; an unset policy or any other number leaves folder
        // loading possible.
        var devOff = dev.Value is int d && d == 2;
        var (found, note) = InstalledExtensions(inv);
        var unpacked = found.Where(e => e.Unpacked).ToList();
        // Stays empty when no extensions are found, so the messages below need no separate case
        // for none.
        var examples = found.Count == 0 ? ""
            : $" {found.Count} extension(s) in {inv.Child.Name}'s Edge: "
                + string.Join(", ", found.Select(e => e.Unpacked ? $"\"{e.Name}\" (loaded from a folder)" : $"\"{e.Name}\""))
                + ".";

        if (blocks && devOff)
        {
            yield return new(Id: "EDG012", Category,
                Title: "Ensure the child cannot add Edge extensions",
                Status.Pass,
                $"Extensions are blocked ({blockWhere}) and developer tools are off ({dev.Scope}), so none can be "
                + "added from the store or loaded from a folder."
                + (found.Count > 0 ? examples + " Edge disables blocked extensions that are already installed." : "")+ note)
                { Guide = "#registry" };
            // A pass yields exactly one finding; the warning below is never produced alongside it.
            yield break;
        }
        // Each missing control adds one reason, and they are joined with "; ", so both can appear
        // in one warning.
        var cantDo = new List<string>();
        if (!blocks)
            cantDo.Add("ExtensionInstallBlocklist has no \"*\" entry, so the Add-ons store is open");
        if (!devOff)
            cantDo.Add(dev.IsSet
                ? $"DeveloperToolsAvailability = {Reg.Describe(dev.Value)} ({dev.Scope}) still allows an extension to be loaded from a folder"
                : "DeveloperToolsAvailability is not set, so an extension can be loaded from a folder with developer mode");
        // Added only when at least one installed extension came from a folder.
        var loaded = unpacked.Count > 0 ? " One has already been loaded from a folder, which is how an extension arrives without the store." : "";
        yield return new(Id: "EDG012", Category,
            Title: "Ensure the child cannot add Edge extensions",
            Status.Warn,
            $"{string.Join("; ", cantDo)}. A VPN or proxy extension routes Edge's traffic around NextDNS and Family "
            + $"Safety's filter with no administrator password.{examples}{loaded}{note}")
            { Remedy = "Add a String value named 1 = \"*\" under the ExtensionInstallBlocklist subkey of the step 7 key, and a DWORD DeveloperToolsAvailability = 2 in the key itself. Edge then disables every extension and refuses new ones; list any you approve by ID under ExtensionInstallAllowlist.", Guide = "#registry" };
    }
}
