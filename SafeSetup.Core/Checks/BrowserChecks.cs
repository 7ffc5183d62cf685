using Microsoft.Win32;

namespace SafeSetup.Core.Checks;

/// <summary>
/// Browser checks. Chrome, Firefox and the rest ignore every Family Safety
/// web filter setting — only Microsoft Edge honours it. So the machine has
/// to be made to use Edge as the default browser, and ideally have nothing
/// else installed where the child can reach it.
/// </summary>
public static class BrowserChecks
{
    private const string AppPaths = @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths";

    // The Win32 browsers a child could have instead of Edge, keyed by the
    // App Paths name. Edge and Internet Explorer are not in this list.
    private static readonly (string Name, string Exe)[] Browsers =
    {
        ("Google Chrome",  "chrome.exe"),
        ("Mozilla Firefox","firefox.exe"),
        ("Brave",          "brave.exe"),
        ("Opera",          "opera.exe"),
        ("Vivaldi",        "vivaldi.exe"),
    };

    // Per user installers run from the child's own folders, so no machine-wide
    // app path exists to find them with. Paths are relative to the profile.
    private static readonly (string Name, string RelativePath)[] PerUserInstalls =
    {
        ("Google Chrome",   @"AppData\Local\Google\Chrome\Application\chrome.exe"),
        ("Mozilla Firefox", @"AppData\Local\Mozilla Firefox\firefox.exe"),
        ("Brave",           @"AppData\Local\BraveSoftware\Brave-Browser\Application\brave.exe"),
        ("Opera",           @"AppData\Local\Programs\Opera\opera.exe"),
        ("Vivaldi",         @"AppData\Local\Vivaldi\Application\vivaldi.exe"),
        ("Tor Browser",     @"Desktop\Tor Browser\Browser\firefox.exe"),
        ("Tor Browser",     @"AppData\Local\Tor Browser\Browser\firefox.exe"),
    };

    // A portable browser runs without installing, so it leaves no path under
    // Program Files and no InstallLocation behind. What it does leave is a
    // folder in the child's own profile. Matching folder names rather than
    // hunting for an exe: PortableApps folders are arbitrarily nested and can
    // be installed anywhere the user has write access.
    private static readonly string[] PortableMarkers =
    {
        "torbrowser", "tor-browser", "firefoxportable", "chromeportable",
        "operaportable", "braveportable", "googlechromeportable",
        "ungoogled", "portableapps",
    };

    // Microsoft Store browsers, matched against the package's text.
    //
    // Ordered: the first match wins. A marker holding a space or a dot is
    // looked for anywhere in the text; any other marker has to be a whole
    // word, or that word followed by "browser", so short names such as "tor"
    // or "arc" do not turn up inside unrelated words.
    private static readonly (string Marker, string Name)[] StoreBrowserMarkers =
    {
        ("10000examplepublisher.webexplorer", "Web Explorer"),
        ("web explorer",   "Web Explorer"),
        ("mozilla.firefox","Firefox"),
        ("firefox",        "Firefox"),
        ("bravesoftware.brave", "Brave"),
        ("brave",          "Brave"),
        ("operagx",        "Opera GX"),
        ("opera gx",       "Opera GX"),
        ("opera",          "Opera"),
        ("vivaldi",        "Vivaldi"),
        ("duckduckgo",     "DuckDuckGo"),
        ("alohabrowser",   "Aloha Browser"),
        ("aloha browser",  "Aloha Browser"),
        ("tor",            "Tor Browser"),
        ("ghostery",       "Ghostery"),
        ("waterfox",       "Waterfox"),
        ("kiwibrowser",    "Kiwi Browser"),
        ("kiwi browser",   "Kiwi Browser"),
        ("maxthon",        "Maxthon"),
        // Puffin's publisher is CloudMosa.
        ("puffinbrowser",  "Puffin"),
        ("puffin browser", "Puffin"),
        ("cloudmosa",      "Puffin"),
        ("yandexbrowser",  "Yandex Browser"),
        ("yandex browser", "Yandex Browser"),
        ("ucweb",          "UC Browser"),
        ("uc browser",     "UC Browser"),
        ("slimjet",        "Slimjet"),
        ("avast secure browser", "Avast Secure Browser"),
        ("avg secure browser",   "AVG Secure Browser"),
        ("ccleaner browser","CCleaner Browser"),
        ("norton secure browser", "Norton Secure Browser"),
        ("tempestbrowser", "Tempest"),
        ("tempest browser","Tempest"),
        ("wavebox",        "Wavebox"),
        ("sidekickbrowser","Sidekick"),
        ("sidekick browser","Sidekick"),
        ("floorp",         "Floorp"),
        ("zenbrowser",     "Zen Browser"),
        ("zen browser",    "Zen Browser"),
        ("thebrowsercompany", "Arc"),
        ("arc browser",    "Arc"),
        ("chromium",       "Chromium"),
    };

    // A browser usually names itself: a package that is not in the list above
    // still counts as a possible browser when its text holds one of these words,
    private static readonly string[] BrowserWords = { "browser", "surf", "internet", "explorer" };
    // unless it holds one of these, because a name such as "File Explorer"
    // is not a browser at all.
    private static readonly string[] NotBrowsers = { "file explorer", "fileexplorer",
        "explorerpatcher", "surfshark" };

    // Files and folders a browser writes while browsing; their newest write
    // time stands in for when the child last browsed with it.
    private static readonly string[] BrowsingFiles =
    {
        "History", "history.db", "Cookies", "Visited Links", "Web Data",
        "places.sqlite","cookies.sqlite",
    };
    private static readonly string[] BrowsingFolders =
        { "EBWebView", "IndexedDB", "Cache_Data" };

    // Search depths kept shallow so the walk does not crawl the whole tree.
    internal static readonly (string Folder, int Depth)[] UserFolders =
        { ("Downloads", 2), ("Desktop", 2), ("Documents", 2) };

    public static IEnumerable<Finding> Run(Inventory inv)
    {
        // Findings come out in the order BRW001, BRW002, BRW003, BRW004, then BRW007. The method
        // is lazy, so no check runs until the caller enumerates it. The Store check always adds
        // exactly one finding.
        foreach (var f in MachineWideBrowsers()) yield return f;
        foreach (var f in ChildProfileBrowsers(inv)) yield return f;
        foreach (var f in DefaultBrowser(inv)) yield return f;
        foreach (var f in PortableBrowsers(inv)) yield return f;
        yield return StoreBrowsers(inv);
    }

    /// <summary>
    /// A portable browser runs without installing, so nothing else in this file
    /// sees it: no machine-wide app path, no uninstall key, no path under
    /// Program Files. It lives in a folder the child unpacked themselves, in a
    /// directory they already own.
    ///
    /// Matched on folder names rather than on firefox.exe or chrome.exe, because
    /// PortableApps.com installs nest the browser several folders down and can
    /// live anywhere the user can write.
    /// </summary>
    private static IEnumerable<Finding> PortableBrowsers(Inventory inv)
    {
        var child = inv.Child;
        // Without a profile path the scan cannot start, so a single Unknown finding is returned
        // under the same ID.
        if (child?.ProfilePath is null)
        {
            yield return new Finding("BRW004", "Browsers",
                "Ensure there is no portable browser in the child's folders",
                Status.Unknown, "The child's profile folder is not known, so it was not scanned.")
            { Guide = "#browsers" };
            yield break;
        }

        // The walk stops after the default maximum of 10 matches, so the reported list can be
        // partial.
        var (matches, blocked) = SearchChildFolders(child.ProfilePath, UserFolders,
            entry =>
            {
                // Spaces and underscores are removed and the name is lowercased before matching,
                // so "Tor Browser", "tor_browser" and "TorBrowser" all become "torbrowser".
                // Hyphens are kept, which is why "tor-browser" is its own marker.
                var name = Path.GetFileName(entry).Replace(" ", "").Replace("_", "")
                                .ToLowerInvariant();
                // This is a substring test, so a folder such as "PortableApps.com" or
                // "FirefoxPortable64" still matches. Both files and folders are tested.
                return PortableMarkers.Any(marker => name.Contains(marker));
            });

        // A match fails the check even when some folders could not be read. Unreadable folders
        // give Unknown only when nothing matched and the tool is not elevated. An elevated run
        // that hit a denial still reports Pass.
        if (matches.Count > 0)
            yield return new Finding("BRW004", "Browsers",
                "Ensure there is no portable browser in the child's folders",
                Status.Fail,
                "Possible portable browser: " + string.Join("; ", matches.Distinct()) + ".")
            {
                Remedy = "A portable browser runs without installing and ignores every "
                       + "policy here. Delete it and check activity reporting in Family "
                       + "Safety for how it arrived.",
                Guide = "#browsers",
            };
        else if (blocked && !inv.IsElevated)
            yield return new Finding("BRW004", "Browsers",
                "Ensure there is no portable browser in the child's folders",
                Status.Unknown, "Some of the child's folders could not be read.")
            { Remedy = "Re-run this tool as an administrator for a complete scan.",
              Guide = "#browsers" };
        else
            yield return new Finding("BRW004", "Browsers",
                "Ensure there is no portable browser in the child's folders",
                Status.Pass,
                "Nothing matching a known portable browser was found in Downloads, Desktop or Documents.")
            { Guide = "#browsers" };
    }

    // Names a Store package as a browser: a known one by its marker, or an
    // unknown one by a browser-like word in its text. Null when it is not one.
    internal static (string Name, bool Known)? MatchStoreBrowser(StorePackage package)
    {
        var text = package.Text;
        var words = package.Words.ToList();

        // Order matters because the first marker that matches decides the name. For example,
        // "operagx" comes before "opera" so Opera GX is not reported as plain Opera. A marker with
        // a space or a dot is matched anywhere in the whole text. Any other marker must equal a
        // word, or that word plus "browser", so "tor" matches "tor" or "torbrowser" but not
        // "history".
        foreach (var (marker, label) in StoreBrowserMarkers)
            if (marker.Contains(' ') || marker.Contains('.')
                    ? text.Contains(marker)
                    : words.Any(w => w == marker || w == marker + "browser"))
                return (label, true);

        // This runs only after the known markers have had their turn, so a known browser is still
        // named even when its package is Microsoft's or contains an excluded phrase. The
        // exclusions only stop the browser-word guess below.
        if (package.IsMicrosoft || NotBrowsers.Any(text.Contains))
            return null;

        // "web" is tested against whole words only, because inside the text it would also hit
        // words like "webcam". The other browser words are plain substring tests. The result is
        // marked unknown and carries the package's own label.
        if (BrowserWords.Any(text.Contains) || words.Contains("web"))
            return (package.Label, false);
        return null;
    }

    /// <summary>
    /// When the child last used a Store browser, judged from the newest write
    /// to any of the browsing files and folders found in its package folder.
    /// The walk is bounded, so a large package folder cannot stall the report.
    /// </summary>
    internal static DateTime? LastBrowsed(string profilePath, string familyName)
    {
        var root = Path.Combine(profilePath, @"AppData\Local\Packages", familyName);
        DateTime? newest = null;

        // This keeps the latest time seen. Times come from File/Directory.GetLastWriteTime and are
        // in local time.
        void Newest(DateTime time) { if (newest is null || time > newest) newest = time; }

        try
        {
            // No package folder in the profile means no browsing data, so the method returns null
            // and the report says "no browsing data found".
            if (!Directory.Exists(root)) return null;

            var folders = new List<string> { root };
            // The enumeration does not include the starting folder itself, which is why root is
            // added first. The depth limit of 4 and the cap of 500 folders bound the walk. Folders
            // past the cap are never examined, so a newer write there is missed.
            folders.AddRange(new DirectoryInfo(root)
                .EnumerateDirectories("*", new EnumerationOptions
                    { RecurseSubdirectories = true, MaxRecursionDepth = 4,
                      IgnoreInaccessible = true })
                .Take(500)
                .Select(d => d.FullName));

            foreach (var dir in folders)
            {
                foreach (var file in BrowsingFiles)
                {
                    var path = Path.Combine(dir, file);
                    if (File.Exists(path)) Newest(File.GetLastWriteTime(path));
                }
                foreach (var folder in BrowsingFolders)
                {
                    var path = Path.Combine(dir, folder);
                    if (Directory.Exists(path)) Newest(Directory.GetLastWriteTime(path));
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
        }
        return newest;
    }

    /// <summary>
    /// Browsers from the Microsoft Store, which a Standard account can install
    /// without an administrator password. Apps installed for all users and the
    /// child's own apps are checked together.
    ///
    /// A browser that is still openable fails the check. One that Family Safety
    /// has blocked cannot be opened but is still installed, so it is reported as
    /// a warning together with browser-like apps this tool does not know.
    /// </summary>
    private static Finding StoreBrowsers(Inventory inv)
    {
        var child = inv.Child;
        if (child is null)
            return new Finding("BRW007", "Browsers",
                "Ensure no browser from the Microsoft Store is installed in the child's account",
                Status.Unknown, "No child account resolved.")
            { Guide = "#browsers" };

        var userPackages = StorePackages.ForUser(child, inv.CanSeeFoldersOf(child));
        var blocked  = FamilySafetyPolicy.Load().BlockedAppsFor(child);
        var hits   = new List<(string Name, bool Known, StorePackage Package,
                               string Where, DateTime? Last, bool Blocked)>();

        // A package is reported once, wherever it was found first.
        void ReportPackage(StorePackage package, string where)
        {
            if (MatchStoreBrowser(package) is not { } match) return;
            // The same family name is counted only once, ignoring case. Because all-users packages
            // are scanned first, a package installed both ways is listed as "for all users".
            if (hits.Any(h => h.Package.FamilyName.Equals(package.FamilyName,
                    StringComparison.OrdinalIgnoreCase))) return;
            // Without a known profile path no last-use time can be read, and the entry shows as
            // having no browsing data.
            var last = child.ProfilePath is not null
                ? LastBrowsed(child.ProfilePath, package.FamilyName)
                : null;
            // A hit counts as blocked only when its AppId is in the child's Family Safety block
            // list. Known and unknown hits can both be blocked.
            hits.Add((match.Name, match.Known, package, where, last,
                      blocked.Contains(FamilySafetyPolicy.AppId(package))));
        }

        // Apps installed for all users first, then the child's own.
        foreach (var package in StorePackages.AllUsers())
            ReportPackage(package, "for all users");

        // A null listing contributes no packages here. Its effect shows up later through the
        // Unknown result and the notes.
        foreach (var package in userPackages?.Installed ?? new List<StorePackage>())
            ReportPackage(package, $"in {child.Name}'s account");

        // Stale browser packages are mentioned only in the Pass message. They never change the
        // status.
        var leftovers = (userPackages?.Stale ?? new List<StorePackage>())
            .Where(s => s.IsBrowser).ToList();

        // Unknown is returned only when the child's apps could not be listed and nothing was found
        // for all users. If all-users hits exist, the check goes on and the missing listing is
        // mentioned in the notes.
        if (hits.Count == 0 && userPackages is null)
            return new Finding("BRW007", "Browsers",
                "Ensure no browser from the Microsoft Store is installed in the child's account",
                Status.Unknown,
                $"{child.Name}'s Store apps could not be listed, so a browser "
                + "installed from the Store would not be seen.")
            {
                Remedy = "Re-run this tool as an administrator to list the apps in the child's account.",
                Guide = "#browsers",
            };

        // The three groups split the hits without overlap. An unknown hit goes to the unknown
        // group whether or not it is blocked, so it can never make the check fail.
        var openable = hits.Where(h => h.Known && !h.Blocked).ToList();
        var shut     = hits.Where(h => h.Known && h.Blocked).ToList();
        var unknown  = hits.Where(h => !h.Known).ToList();

        // Each part of the notes starts with a space so the parts can be added straight after a
        // sentence ending in a full stop.
        string notes = (shut.Count > 0 ? $" Installed but blocked in Family Safety since its last sync, so "
                       + $"{child.Name} cannot open it: {DescribeHits(shut)}." : "")
                     + (unknown.Count > 0
                        ? $" Named like a browser, but not one this tool knows: {DescribeHits(unknown)}." : "")
                     + (userPackages is null
                        ? $" {child.Name}'s own Store apps could not be listed; only apps "
                          + "installed for all users were checked." : "");

        string how = "A Store app installs without an administrator password, and Family "
                   + "Safety's web filter works only inside Edge, so these browse "
                   + "unfiltered — a DNS filter (NextDNS, step 8) is the only layer that "
                   + $"covers them. Uninstall them from Settings > Apps while signed in as {child.Name}, or paste the command, "
                   + "then block each app under Apps and games in Family Safety so it cannot "
                   + "come back, block the Microsoft Store itself (FAM001), and look through "
                   + "their activity report for what was visited.";

        if (openable.Count > 0)
            return new Finding("BRW007", "Browsers",
                "Ensure no browser from the Microsoft Store is installed in the child's account",
                Status.Fail, $"Installed from the Microsoft Store: {DescribeHits(openable)}." + notes)
            { Remedy = how,
              // Every one of them, blocked or not: lifting a block later would
              // switch an app that was left installed back on.
              Command = StorePackages.RemoveCommand(hits.Select(h => h.Package)),
              Guide = "#browsers" };

        if (shut.Count > 0 || unknown.Count > 0)
            return new Finding("BRW007", "Browsers",
                "Ensure no browser from the Microsoft Store is installed in the child's account",
                Status.Warn, "No browser that can be opened was found from the Microsoft Store, but:" + notes)
            { Remedy = (unknown.Count > 0 ? "Open each one you do not recognise, as the child, and see whether it browses the web. " : "")
                     + (shut.Count > 0 ? "A Family Safety block keeps an app from opening, but only uninstalling removes it. " : "") + how,
              Command = StorePackages.RemoveCommand(hits.Select(h => h.Package)),
              Guide = "#browsers" };

        return new Finding("BRW007", "Browsers",
            "Ensure no browser from the Microsoft Store is installed in the child's account",
            userPackages is null ? Status.Warn : Status.Pass,
            "No browser from the Microsoft Store is installed for all users or in "
            + $"{child.Name}'s account ({userPackages?.Installed.Count ?? 0} of their Store apps checked)."
            + notes + StorePackages.Leftovers(leftovers))
        { Guide = "#browsers" };
    }

    /// <summary>
    /// Each item is shown as "Name (package name, where, last used ...)" with the time in the
    /// format d MMM yyyy HH:mm, or "no browsing data found" when no time is known. Items are joined
    /// with "; ".
    /// </summary>
    internal static string DescribeHits(IEnumerable<(string Name, bool Known, StorePackage Package, string Where, DateTime? Last, bool Blocked)> items)
        => string.Join("; ", items.Select(h => $"{h.Name} ({h.Package.Name}, {h.Where}, "
            + (h.Last is { } t ? $"last used {t:d MMM yyyy HH:mm})" : "no browsing data found)")));

    /// <summary>
    /// Walks selected folders under the child's profile for entries
    /// matching `match`, up to `max` hits.
    ///
    /// Recursing a Documents or Games folder can be enormous, so the walk
    /// stops at the first `max` matches rather than enumerating everything.
    /// </summary>
    internal static (List<string> Matches, bool AccessDenied) SearchChildFolders(
        string profilePath,
        IEnumerable<(string Folder, int Depth)> folders,
        Func<string, bool> match,
        int max = 10)
    {
        var matches = new List<string>();
        bool denied = false;

        foreach (var (folder, depth) in folders)
        {
            var start = Path.Combine(profilePath, folder);
            // Directory.Exists returns false both when the folder is missing and when permissions
            // hide it. CanList tells these two cases apart.
            if (!Directory.Exists(start))
            {
                // The folder may not exist, or may be hidden from the tool
                // by its permissions.
                if (!CanList(start)) denied = true;
                continue;
            }

            try
            {
                var opts = new EnumerationOptions
                {
                    RecurseSubdirectories = depth > 0,
                    MaxRecursionDepth = depth,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.System,
                };

                foreach (var entry in Directory.EnumerateFileSystemEntries(start, "*", opts))
                {
                    if (match(entry)) matches.Add(entry);
                    // This stops reading the current folder once the cap is reached. The check
                    // after the loop then stops the remaining folders too, so the cap counts
                    // across all folders together.
                    if (matches.Count >= max) break;
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                // An exception ends the walk of this folder only. Matches already collected are
                // kept, and the walk moves on to the next folder.
                denied = true;
            }

            if (matches.Count >= max) break;
        }

        // Duplicates are removed ignoring case. This can only shorten the list, so the count stays
        // at or below max.
        return (matches.Distinct(StringComparer.OrdinalIgnoreCase).ToList(), denied);
    }

    internal static bool CanList(string dir)
    {
        // A folder that does not exist is not a denial. Walk up until
        // something answers, and report whether it could be listed.
        for (var p = dir; p is not null; p = Path.GetDirectoryName(p))
        {
            // EnumerateFileSystemEntries is lazy, so calling Any() forces the first read where a
            // denial would surface. An IOException, such as a missing folder, moves the test up to
            // the parent folder.
            try { Directory.EnumerateFileSystemEntries(p).Any(); return true; }
            catch (UnauthorizedAccessException) { return false; }
            catch (IOException) { continue; }
        }
        // This is reached only when every ancestor up to the root raised IOException. That counts
        // as not listable.
        return false;
    }

    private static IEnumerable<Finding> MachineWideBrowsers()
    {
        // Edge's own App Path cannot be removed, so present-but-not-Edge is
        // what to look for rather than absent.
        var found = new List<string>();
        foreach (var (name, exe) in Browsers)
        {
            // This reads the App Paths key's default value. The value may be quoted, so the quotes
            // are trimmed before the file check. A key whose executable no longer exists on disk
            // is not reported.
            var path = Reg.Str(RegistryHive.LocalMachine, $@"{AppPaths}\{exe}", "");
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path.Trim('"')))
                found.Add($"{name} ({path.Trim('"')})");
        }

        if (found.Count == 0)
            yield return new Finding("BRW001", "Browsers", "Ensure no other browser is installed machine-wide",
                Status.Pass, "Only Microsoft Edge was found.") { Guide = "#browsers" };
        else
            yield return new Finding("BRW001", "Browsers", "Ensure no other browser is installed machine-wide",
                Status.Warn, "Installed for all users: " + string.Join("; ", found) + ".")
            {
                Remedy = "Only Edge honours Family Safety web filtering. Uninstall these, or "
                       + "confirm Family Safety is blocking them for the child — Microsoft's "
                       + "browser blocking has historically been unreliable, so uninstalling "
                       + "is the durable fix.",
                Guide = "#browsers",
            };
    }

    private static IEnumerable<Finding> ChildProfileBrowsers(Inventory inv)
    {
        var child = inv.Child;
        if (child?.ProfilePath is null)
        {
            yield return new Finding("BRW002", "Browsers",
                "Ensure no browser is installed inside the child's profile",
                Status.Unknown, "The child's profile folder is not known, so it was not scanned.")
            { Guide = "#browsers" };
            yield break;
        }

        var found = new List<string>();
        bool denied = false;
        foreach (var (name, rel) in PerUserInstalls)
        {
            var exe = Path.Combine(child.ProfilePath, rel);
            try
            {
                // File.Exists returns false rather than throwing when access is denied. So a
                // missing file leads to a listability test on its folder, which decides whether
                // the miss counts as a denial.
                if (File.Exists(exe)) found.Add($"{name} ({exe})");
                else if (!CanList(Path.GetDirectoryName(exe)!)) denied = true;
            }
            catch (UnauthorizedAccessException) { denied = true; }
        }

        if (found.Count > 0)
            yield return new Finding("BRW002", "Browsers",
                "Ensure no browser is installed inside the child's profile", Status.Fail,
                $"Found in {child.Name}'s profile: {string.Join("; ", found)}.")
            {
                Remedy = "A Standard user can install these into their own profile without "
                       + "an administrator password, and they are not filtered. Delete the "
                       + "folders, then set the Apps & games age limit in Family Safety so "
                       + "they cannot be reinstalled from the Store.",
                Guide = "#browsers",
            };
        else if (denied && !inv.IsElevated)
            yield return new Finding("BRW002", "Browsers",
                "Ensure no browser is installed inside the child's profile", Status.Unknown,
                $"Access to {child.Name}'s profile was denied.")
            { Remedy = "Re-run this tool as an administrator to scan the child's profile folder.",
              Guide = "#browsers" };
        else
            yield return new Finding("BRW002", "Browsers",
                "Ensure no browser is installed inside the child's profile", Status.Pass,
                $"No per-user browser install found in {child.Name}'s profile.")
            { Guide = "#browsers" };
    }

    private static IEnumerable<Finding> DefaultBrowser(Inventory inv)
    {
        var child = inv.Child;
        if (child is null || child.HiveRoot is null)
        {
            yield return new Finding("BRW003", "Browsers",
                "Ensure Edge is the child's default browser", Status.Unknown,
                child is null ? "No child account resolved."
                              : $"{child.Name} is not signed in, so their user settings are not loaded.")
            {
                Remedy = "Scan as an administrator, which loads the child's settings even "
                       + "while they are signed out, or check Settings > Apps > Default apps "
                       + "from their account.",
                Guide = "#edge",
            };
            yield break;
        }

        // This is null when no UserChoice ProgId is recorded for HTTPS. Only HTTPS is checked,
        // even though the remedy also names HTTP, .htm and .html.
        var https = Reg.Str(RegistryHive.Users,
            $@"{child.HiveRoot}\SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice",
            "ProgId");

        // No per-user choice falls back to the machine-wide handler.
        if (https is null)
        {
            // When the key cannot be read, "nothing recorded" is not the same
            // as nothing existing, so the machine default is not reported then.
            bool denied = Reg.Probe(RegistryHive.Users,
                $@"{child.HiveRoot}\SOFTWARE\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice")
                == Reg.Access.Denied;

            // After a denial, the machine handler is not looked up, so the result is Unknown and
            // not a guess based on the machine default.
            var machine = denied ? null : MachineHttpsHandler();

            if (machine is not null)
            {
                // The machine handler is a command line, so "msedge" anywhere in it, ignoring
                // case, counts as Edge.
                yield return machine.Contains("msedge", StringComparison.OrdinalIgnoreCase)
                    ? new Finding("BRW003", "Browsers", "Ensure Edge is the child's default browser",
                        Status.Pass,
                        $"No per-user choice is recorded for {child.Name}, so Windows uses the "
                        + $"machine default, which is Edge ({machine}).")
                    { Guide = "#edge" }
                    : new Finding("BRW003", "Browsers", "Ensure Edge is the child's default browser",
                        Status.Fail,
                        $"No per-user choice is recorded for {child.Name}, so Windows uses the "
                        + $"machine default, which is not Edge: {machine}")
                    {
                        Remedy = "Settings > Apps > Default apps > Microsoft Edge > set HTTP, "
                               + "HTTPS, .htm and .html to Edge. Links opened from other apps "
                               + "currently skip the filter.",
                        Guide = "#edge",
                    };
            }
            else
            {
                yield return new Finding("BRW003", "Browsers",
                    "Ensure Edge is the child's default browser", Status.Unknown,
                    denied
                        ? $"The default-browser setting for {child.Name} could not be read."
                        : "No HTTPS default is recorded for this account, and the machine-wide "
                          + "handler could not be read either.")
                {
                    Remedy = denied
                        ? "Re-run this tool as an administrator to read the child's own settings."
                        : "Check Settings > Apps > Default apps while signed in as the child.",
                    Guide = "#edge",
                };
            }
            yield break;
        }

        // ProgIds such as MSEdgeHTM contain "MSEdge". Any ProgId containing it, ignoring case,
        // passes.
        bool isEdge = https.Contains("MSEdge", StringComparison.OrdinalIgnoreCase);
        yield return isEdge
            ? new Finding("BRW003", "Browsers", "Ensure Edge is the child's default browser",
                Status.Pass, $"HTTPS links open in Edge ({https}).")
                { Guide = "#edge" }
            : new Finding("BRW003", "Browsers", "Ensure Edge is the child's default browser",
                Status.Fail, $"HTTPS links open with {https}, not Edge.")
            {
                Remedy = "Settings > Apps > Default apps > Microsoft Edge > set HTTP, HTTPS, "
                       + ".htm and .html to Edge. Links opened from other apps currently skip "
                       + "the filter.",
                Guide = "#edge",
            };
    }

    private static string? MachineHttpsHandler()
    {
        // The machine's own Classes key is read first. The merged ClassesRoot view is the fallback
        // when nothing is found there.
        var cmd = Reg.Str(RegistryHive.LocalMachine, @"SOFTWARE\Classes\https\shell\open\command", "")
               ?? Reg.Str(RegistryHive.ClassesRoot, @"https\shell\open\command", "");
        // A blank or whitespace command is treated the same as no handler.
        return string.IsNullOrWhiteSpace(cmd) ? null : cmd.Trim();
    }
}
