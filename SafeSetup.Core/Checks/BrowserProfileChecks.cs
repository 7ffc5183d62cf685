/*
 * Reads the Edge and Chrome Local State JSON inside the child's profile folder and turns the
 * profiles listed there into one finding per browser. Run yields the Edge finding (BRW005) and
 * then the Chrome finding (BRW006). Each check first needs inv.Child with a ProfilePath, then
 * calls Read, which returns a ReadOutcome together with a folder-sorted profile list. A missing,
 * denied or unparsable file is turned into an Info, Pass or Unknown finding by the switch and
 * Unreadable before any profile is examined. For Edge, each profile's signed-in address is
 * compared with the child's Microsoft account; for Chrome, any use at all counts, graded by
 * whether ChromeInstalled finds an executable.
 */
using System.Text.Json;

namespace SafeSetup.Core.Checks;

/// <summary>
/// BRW005 / BRW006 – child's Local State files.
///
/// Family Safety filters a profile <b>only when its signed-in account is the child's</b>
/// ([Remove inappropriate web content and block sites](https://support.microsoft.com/en-us/topic/remove-inappropriate-web-content-and-block-sites-on-microsoft-edge-45a331eb-d3f9-9817-be9a-3b4af4fc29e1)).
/// So what matters is what each profile is signed in as.
/// </summary>
public static class BrowserProfileChecks
{
    // %LOCALAPPDATA% is never redirected, so relative to the child's profile folder it is stable.
    private const string EdgeLocalState = @"AppData\Local\Microsoft\Edge\User Data\Local State";
    /// <summary>
    /// Both paths are joined to Account.ProfilePath, and ChromeProfiles also takes the directory of
    /// this path as the folder the remedy says to delete.
    /// </summary>
    private const string ChromeLocalState = @"AppData\Local\Google\Chrome\User Data\Local State";

    /// <summary>
    /// This is a lazy iterator, so nothing is read from disk until the caller enumerates, and each
    /// finding is built only when it is reached.
    /// </summary>
    public static IEnumerable<Finding> Run(Inventory inv)
    {
        yield return EdgeProfiles(inv);
        yield return ChromeProfiles(inv);
    }

    private static Finding EdgeProfiles(Inventory inv)
    {
        Account? child = inv.Child;
        // The null-conditional covers both a missing child and a child without a profile folder;
        // past this point child and child.ProfilePath are non-null.
        if (child?.ProfilePath is null)
        {
            return new Finding(
                "BRW005", "Browsers", "Ensure every Edge profile in the child's account is the child's",
                Status.Unknown,
                "The child's profile folder is not known, so their Edge profiles were not listed.")
            { Guide = "#registry" };
        }

        (ReadOutcome outcome, List<BrowserProfile> profiles) = Read(Path.Combine(child.ProfilePath, EdgeLocalState));
        // A Local State file that parses but lists no info_cache entries, or has no profile
        // section, is treated like a browser never opened, so an empty list never reaches the Pass
        // branch below.
        if (outcome == ReadOutcome.Found && profiles.Count == 0)
        {
            outcome = ReadOutcome.NeverOpened;
        }

        // Only NeverOpened, Denied and Unreadable return here; Found falls through, and by now its
        // list is non-empty.
        switch (outcome)
        {
            case ReadOutcome.NeverOpened:
                return new Finding(
                    "BRW005", "Browsers", "Ensure every Edge profile in the child's account is the child's",
                    Status.Info,
                    $"Edge has not been opened in {child.Name}'s account yet, so there are no profiles.")
                { Guide = "#registry" };
            case ReadOutcome.Denied:
            case ReadOutcome.Unreadable:
                return Unreadable("BRW005", "Ensure every Edge profile in the child's account is the child's",
                    child, "Edge", outcome, inv, "#registry");
        }

        // Uses BrowserProfile.ToString for each entry, giving text such as "Work" (Profile 1, not
        // signed in) joined by semicolons.
        string all = string.Join("; ", profiles);
        string? email = child.MicrosoftAccount;
        List<BrowserProfile> notChild = profiles
            .Where(p => p.SignedInAs is not null &&
                        (email is null || !p.SignedInAs.Equals(email, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Fail is reported only when the child's address is known, and each foreign address is
        // listed once via Distinct.
        if (email is not null && notChild.Count > 0)
        {
            return new Finding(
                "BRW005", "Browsers", "Ensure every Edge profile in the child's account is the child's",
                Status.Fail,
                $"{profiles.Count} Edge profile(s) in {child.Name}'s account: {all}. " +
                $"Signed in as someone other than {email}: {string.Join(", ", notChild.Select(p => p.SignedInAs).Distinct())}.")
            {
                Remedy = "Family Safety only filters the child's own Microsoft account. As the child, open " +
                         "edge://settings/profiles and remove every other profile. The step 7 lockdown " +
                         "(BrowserSignin = 2 with RestrictSigninToPattern) stops them being signed in again.",
                Guide = "#registry"
            };
        }

        // Without the child's address no comparison is possible, so the remedy depends on whether
        // the tool is already elevated.
        if (email is null)
        {
            return new Finding(
                "BRW005", "Browsers", "Ensure every Edge profile in the child's account is the child's",
                Status.Unknown,
                $"{profiles.Count} Edge profile(s) in {child.Name}'s account: {all}. " +
                "The child's Microsoft account address is not known, so they could not be compared.")
            {
                Remedy = inv.IsElevated
                    ? "Check each signed-in address above is the child's own."
                    : "Re-run this tool as an administrator so the child's address can be resolved.",
                Guide = "#registry"
            };
        }

        // Only a profile signed in as the child can have been filtered, so more than one is still a
        // finding even when that one is the child's.
        if (profiles.Count > 1 || profiles.Any(p => p.SignedInAs is null))
        {
            // This is reached only when every signed-in profile matches the child, yet a single
            // profile that is not signed in, or two profiles both signed in as the child, still
            // warn.
            return new Finding(
                "BRW005", "Browsers", "Ensure every Edge profile in the child's account is the child's",
                Status.Warn,
                $"{profiles.Count} Edge profile(s) in {child.Name}'s account: {all}.")
            {
                Remedy = "Only a profile signed in as the child is filtered. BrowserAddProfileEnabled = 0 stops " +
                         "new profiles but does not remove existing ones — as the child, open edge://settings/profiles " +
                         "and remove any profile that is not signed in as them.",
                Guide = "#registry"
            };
        }

        // Pass needs exactly one profile, signed in with the child's address.
        return new Finding(
            "BRW005", "Browsers", "Ensure every Edge profile in the child's account is the child's",
            Status.Pass,
            $"One Edge profile, signed in as the child: {all}.")
        { Guide = "#registry" };
    }

    private static Finding ChromeProfiles(Inventory inv)
    {
        Account? child = inv.Child;
        if (child?.ProfilePath is null)
        {
            return new Finding(
                "BRW006", "Browsers", "Ensure Chrome has not been used in the child's account",
                Status.Unknown,
                "The child's profile folder is not known, so their Chrome profiles were not listed.")
            { Guide = "#browsers" };
        }

        (ReadOutcome outcome, List<BrowserProfile> profiles) = Read(Path.Combine(child.ProfilePath, ChromeLocalState));

        // Unlike Edge, an empty Found list is not turned into NeverOpened: a Local State file that
        // exists counts as use, and the message then says "no profiles listed".
        switch (outcome)
        {
            // For Chrome, a missing Local State in a listable User Data folder is the good
            // outcome, so it passes.
            case ReadOutcome.NeverOpened:
                return new Finding(
                    "BRW006", "Browsers", "Ensure Chrome has not been used in the child's account",
                    Status.Pass,
                    $"No Chrome profiles in {child.Name}'s account.")
                { Guide = "#browsers" };
            case ReadOutcome.Denied:
            case ReadOutcome.Unreadable:
                return Unreadable("BRW006", "Ensure Chrome has not been used in the child's account",
                    child, "Chrome", outcome, inv, "#browsers");
        }

        string all = profiles.Count > 0 ? string.Join("; ", profiles) : "no profiles listed";
        // This is the Chrome User Data folder that holds Local State, named in both remedies as
        // what to delete.
        string userData = Path.GetDirectoryName(Path.Combine(child.ProfilePath, ChromeLocalState))!;
        // Leftover use from a Chrome that is no longer found is a warning, while a present
        // executable makes it a failure.
        if (!ChromeInstalled(child))
        {
            return new Finding(
                "BRW006", "Browsers", "Ensure Chrome has not been used in the child's account",
                Status.Warn,
                $"Chrome is not installed now, but was used in {child.Name}'s account: {all}.")
            {
                Remedy = $"Check activity reporting in Family Safety for how it arrived, then delete {userData}.",
                Guide = "#browsers"
            };
        }

        return new Finding(
            "BRW006", "Browsers", "Ensure Chrome has not been used in the child's account",
            Status.Fail,
            $"Chrome is installed and has been used in {child.Name}'s account: {all}.")
        {
            Remedy = $"Chrome is not filtered by Family Safety. Uninstall it (see BRW001/BRW002), then delete {userData}.",
            Guide = "#browsers"
        };
    }

    /// <summary>
    /// Shared by both checks: Denied words the message around access and Unreadable around the
    /// file. The administrator hint is given only for Denied without elevation; otherwise the user
    /// is sent to check the browser by hand.
    /// </summary>
    private static Finding Unreadable(string id, string title, Account child, string browser,
        ReadOutcome outcome, Inventory inv, string guide) => new(id, "Browsers", title,
            Status.Unknown,
            outcome == ReadOutcome.Denied
                ? $"Access to {child.Name}'s {browser} settings was denied."
                : $"{child.Name}'s {browser} Local State file could not be read.")
        {
            Remedy = outcome == ReadOutcome.Denied && !inv.IsElevated
                ? $"Re-run this tool as an administrator to list the child's {browser} profiles."
                : $"Sign in as the child and check {browser}'s profile menu at the top right.",
            Guide = guide
        };

    private static bool ChromeInstalled(Account child)
    {
        // Reads the default value of the App Paths key for chrome.exe and trims surrounding quotes
        // so File.Exists can test the path.
        string? registered = Reg.Str(Microsoft.Win32.RegistryHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\chrome.exe", "")?.Trim('"');

        // The candidates are the registered path, a per-user install under the child's profile,
        // and both Program Files folders. A null registered value is filtered out by the
        // IsNullOrWhiteSpace test below.
        string[] candidates =
        {
            registered!,
            Path.Combine(child.ProfilePath!, @"AppData\Local\Google\Chrome\Application\chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                         @"Google\Chrome\Application\chrome.exe")
        };

        // Any stops at the first file that exists, and a candidate that cannot be checked for lack
        // of access counts as absent instead of ending the check.
        return candidates.Any(path =>
        {
            try
            {
                return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        });
    }

    /// <summary>
    /// Folder is the info_cache key, Name is the display name falling back to that key, and
    /// SignedInAs is null when user_name is missing or blank.
    /// </summary>
    private sealed record BrowserProfile(string Folder, string Name, string? SignedInAs, DateTime? LastUsed)
    {
        public override string ToString()
        {
            string who = SignedInAs is null ? "not signed in" : $"signed in as {SignedInAs}";
            // The date is shown as year-month-day in local time and omitted when active_time was
            // absent or not positive.
            string when = LastUsed is { } d ? $", last used {d:yyyy-MM-dd}" : "";
            return $"\"{Name}\" ({Folder}, {who}{when})";
        }
    }

    /// <summary>
    /// Found means the file parsed; NeverOpened means there is no file but its folder can be
    /// listed; Denied means access was refused to the file or, when it is absent, to listing its
    /// folder; Unreadable means an I/O error or invalid JSON.
    /// </summary>
    private enum ReadOutcome { Found, NeverOpened, Denied, Unreadable }

    private static (ReadOutcome, List<BrowserProfile>) Read(string localState)
    {
        string json;
        try
        {
            // A missing file alone cannot tell "never opened" from "hidden by permissions", so
            // BrowserChecks.CanList probes the containing folder: if it can be listed the file is
            // taken as absent, otherwise the result is Denied.
            if (!File.Exists(localState))
            {
                return (BrowserChecks.CanList(Path.GetDirectoryName(localState)!) ? ReadOutcome.NeverOpened : ReadOutcome.Denied,
                        []);
            }

            using FileStream stream = new(localState, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete); // Local State is rewritten while the browser runs
            using StreamReader reader = new(stream);
            // The whole file is read inside this try, so the stream is closed before parsing
            // begins.
            json = reader.ReadToEnd();
        }
        catch (UnauthorizedAccessException)
        {
            // Access errors are kept apart from other I/O errors so the finding can suggest
            // elevation.
            return (ReadOutcome.Denied, []);
        }
        catch (IOException)
        {
            // This also covers the file vanishing after the Exists check, because
            // FileNotFoundException and DirectoryNotFoundException derive from IOException.
            return (ReadOutcome.Unreadable, []);
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            List<BrowserProfile> profiles = [];

            // Profiles live under profile.info_cache as an object keyed by folder name; a document
            // without it still returns Found with an empty list.
            if (doc.RootElement.TryGetProperty("profile", out JsonElement profile) &&
                profile.TryGetProperty("info_cache", out JsonElement cache) &&
                cache.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty entry in cache.EnumerateObject())
                {
                    string name = Text(entry.Value, "name") ?? entry.Name;
                    string? account = Text(entry.Value, "user_name");
                    // active_time is taken as Unix seconds with the fraction dropped by the cast,
                    // so 1700000000.9 becomes 1700000000, then converted to local time. Zero,
                    // negative or non-numeric values give no date.
                    DateTime? used = entry.Value.TryGetProperty("active_time", out JsonElement active) &&
                                     active.ValueKind == JsonValueKind.Number && active.GetDouble() > 0
                                         ? DateTimeOffset.FromUnixTimeSeconds((long)active.GetDouble()).LocalDateTime
                                         : null;

                    profiles.Add(new BrowserProfile(entry.Name, name,
                        string.IsNullOrWhiteSpace(account) ? null : account, used));
                }
            }

            // Sorting by folder, ignoring case, makes the listing order independent of the order
            // of keys in the JSON.
            return (ReadOutcome.Found, profiles.OrderBy(p => p.Folder, StringComparer.OrdinalIgnoreCase).ToList());
        }
        catch (JsonException)
        {
            // Invalid JSON is reported the same way as an I/O error.
            return (ReadOutcome.Unreadable, []);
        }
    }

    /// <summary>
    /// Returns the value only when the property exists and is a JSON string; numbers, nulls and
    /// objects give null, so the display name falls back to the folder key.
    /// </summary>
    private static string? Text(JsonElement element, string property) =>
        element.TryGetProperty(property, out JsonElement e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() : null;
}
