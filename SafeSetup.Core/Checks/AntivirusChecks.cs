/*
 * Reports the antivirus findings AVP001 to AVP006 from Windows Security's product list and health
 * state, with registry values used where those are missing. Run reads the products and health once
 * and always yields AVP001 and AVP002. If another enabled scanner is active, or Defender is
 * absent, it ends with a single AVP003. Otherwise the four Defender-specific checks follow in
 * order. Each private method returns exactly one finding. The checks from real-time protection
 * onward read only Defender's own settings, which is why they run only when Defender is the
 * scanner in charge.
 */
using SafeSetup.Core.Native;

namespace SafeSetup.Core.Checks;

/// <summary>
/// The PC has to be protected on its own, not assumed to be: Windows hands most of this to Microsoft Defender,
/// but a third-party antivirus replaces it.
/// </summary>
public static class AntivirusChecks
{
    /// <summary>
    /// This category string is attached to every finding this class produces.
    /// </summary>
    private const string Category = "Virus & threat protection";
    /// <summary>
    /// Service key whose Start value RealTimeProtection compares against ServiceDisabled.
    /// </summary>
    private const string WinDefendService = @"SYSTEM\CurrentControlSet\Services\WinDefend";
    /// <summary>
    /// Only an exact match adds the disabled-service reason; any other Start value, or none, is
    /// ignored.
    /// </summary>
    private const int ServiceDisabled = 4; // SERVICE_DISABLED

    /// <summary>
    /// Yields four findings when a third-party scanner is active or Defender is missing, and six
    /// when Defender is the scanner. AVP001 and AVP002 are produced in every case.
    /// </summary>
    public static IEnumerable<Finding> Run()
    {
        // Product list and health are read once. The same snapshot feeds Installed, Definitions
        // and the active-scanner test below, so all three judge the same state.
        var products = Defender.Products();
        var health = Wsc.AntivirusHealth();

        yield return Installed(products, health);
        yield return Definitions(products);

        // If something else is the active scanner, this tool can no longer say anything reliable about it —
        // it reads Microsoft Defender's settings, which are the ones that govern a machine with no other antivirus.
        var active = products.FirstOrDefault(p => p.Enabled && !p.IsDefender);
        if (active is not null)
        {
            // This is Info rather than Pass because none of the other product's settings were
            // read; the Remedy asks the user to confirm them by hand.
            yield return new Finding("AVP003", Category, "Ensure real-time protection is on", Status.Info,
                $"{active.Name} is the active scanner, so Microsoft Defender is in passive mode. This tool can only read " +
                "Defender's own settings, not another product's.")
            {
                Remedy = $"Open {active.Name} and confirm real-time scanning, automatic definition updates and its " +
                         "equivalent of tamper protection are all on.",
                Guide = "#security",
            };
            // Stopping here keeps RealTimeProtection and the later checks from reporting
            // Defender's passive-mode settings as if they protected the machine.
            yield break;
        }

        // Reached only when no enabled non-Defender scanner exists. Without Defender there are no
        // settings left to read, so AVP004 to AVP006 are skipped as well.
        if (!Defender.IsInstalled)
        {
            yield return new Finding("AVP003", Category, "Ensure real-time protection is on", Status.Unknown,
                "Microsoft Defender is not present on this PC, and no other scanner reported itself.")
            {
                Remedy = "Install an antivirus, or check why Defender was removed.",
                Guide = "#security",
            };
            yield break;
        }

        // These four calls fix the report order AVP003, AVP004, AVP005, AVP006. Each reads its own
        // values and does not depend on the others.
        yield return RealTimeProtection();
        yield return CloudProtection();
        yield return TamperProtection();
        yield return LastScan();
    }

    // MARK: AVP001

    private static Finding Installed(List<Defender.Product> products, Wsc.Health? health)
    {
        // The product list is appended to most Installed messages, for example "Registered: A; B."
        // built from each product's Describe text. An empty product list gives a fixed sentence
        // instead.
        var list = products.Count == 0
            ? "No antivirus is registered with Windows Security."
            : "Registered: " + string.Join("; ", products.Select(p => p.Describe)) + ".";

        // Security Center's answer wins when it is one of the four named states. Any other health,
        // including null, falls through to the registry-based arms: any enabled product means
        // Pass, registered but all disabled means Fail, and no products at all means Unknown.
        return health switch
        {
            Wsc.Health.Good => new("AVP001", Category, "Ensure an antivirus is installed and running", Status.Pass,
                $"Windows Security reports antivirus protection is on. {list}")
                { Guide = "#security" },

            Wsc.Health.Poor => new("AVP001", Category, "Ensure an antivirus is installed and running", Status.Fail,
                $"Windows Security reports this PC is not protected. {list}")
                {
                    Remedy = "Windows 11 includes Microsoft Defender Antivirus and turns it on automatically unless something " +
                             "switched it off. Open Windows Security > Virus & threat protection and turn real-time protection back " +
                             "on, or install an antivirus of your choice.",
                    Guide = "#security",
                },

            Wsc.Health.Snooze => new("AVP001", Category, "Ensure an antivirus is installed and running", Status.Fail,
                $"Antivirus alerts are snoozed, so nothing is watching this PC right now. {list}")
                {
                    Remedy = "Open Windows Security > Virus & threat protection and turn protection back on. Snoozing is meant to be temporary.",
                    Guide = "#security",
                },

            Wsc.Health.NotMonitored => new("AVP001", Category, "Ensure an antivirus is installed and running", Status.Warn,
                $"Windows Security is not monitoring antivirus on this PC. {list}")
                {
                    Remedy = "Some third-party products manage themselves and report nothing here. Open Windows Security > " +
                             "Virus & threat protection and confirm a scanner is listed and on.",
                    Guide = "#security",
                },

            // Registry fallback for when Security Center could not be queried at all.
            _ when products.Any(p => p.Enabled) => new Finding("AVP001", Category, "Ensure an antivirus is installed and running",
                    Status.Pass, $"Windows Security could not be queried directly, but a scanner reports itself as running. {list}")
                { Guide = "#security" },

            _ when products.Count > 0 => new Finding("AVP001", Category, "Ensure an antivirus is installed and running", Status.Fail,
                    $"Every registered antivirus reports itself as not running. {list}")
                {
                    Remedy = "Windows 11 includes Microsoft Defender Antivirus and turns it on automatically unless something " +
                             "switched it off. Open Windows Security > Virus & threat protection and turn real-time protection back " +
                             "on, or install an antivirus of your choice.",
                    Guide = "#security",
                },

            _ => new Finding("AVP001", Category, "Ensure an antivirus is installed and running", Status.Unknown,
                    "Neither Windows Security nor the registry reported an antivirus on this PC.")
                {
                    Remedy = "Open Windows Security > Virus & threat protection and check by hand.",
                    Guide = "#security",
                },
        };
    }

    // MARK: AVP002

    private static Finding Definitions(List<Defender.Product> products)
    {
        // A product counts as stale only while enabled, so a disabled product with old definitions
        // does not fail this check. All stale products are named together in one Fail.
        var stale = products.Where(p => p.Enabled && p.SignaturesOutOfDate).ToList();
        if (stale.Count > 0)
        {
            return new Finding("AVP002", Category, "Ensure virus definitions are up to date", Status.Fail,
                $"Windows Security reports out-of-date definitions for: {string.Join(", ", stale.Select(p => p.Name))}.")
                {
                    Remedy = "Open Windows Security > Virus & threat protection > Protection updates > Check for updates. " +
                             "A scanner with old definitions misses this week's threats.",
                    Guide = "#security",
                };
        }

        // Defender's own update date says nothing of another scanner that is the active one.
        if (products.FirstOrDefault(p => p.Enabled && !p.IsDefender) is { } active)
            return new Finding("AVP002", Category, "Ensure virus definitions are up to date", Status.Pass,
                $"Windows Security does not flag {active.Name}'s definitions as out of date.") { Guide = "#security" };

        // Defender's own update time is read only after the stale and third-party cases have
        // returned. A null result is handled just below.
        var updated = Defender.Timestamp(@"Signature Updates", "AVSignatureApplied");
        var version = Reg.Str(Microsoft.Win32.RegistryHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows Defender\Signature Updates", "AVSignatureVersion");

        // Without a date, an enabled product still passes, because Windows Security raised no
        // out-of-date flag above. With no enabled product the result is Unknown.
        if (updated is null)
        {
            return products.Any(p => p.Enabled)
                ? new("AVP002", Category, "Ensure virus definitions are up to date", Status.Pass,
                      "Windows Security does not flag the definitions as out of date, though no update date could be read from this PC.")
                  { Guide = "#security" }
                : new("AVP002", Category, "Ensure virus definitions are up to date", Status.Unknown,
                      "No definition update date could be read from this PC.")
                  {
                      Remedy = "Check Windows Security > Virus & threat protection > Protection updates.",
                      Guide = "#security",
                  };
        }

        // The age is fractional days against local time, so an update 7.5 days ago is over the
        // 7-day limit and warns, while exactly 7.0 still passes.
        var age = (DateTime.Now - updated.Value).TotalDays;
        // The version is inserted only when it could be read; without it the text begins
        // "Definitions were applied".
        var describe = $"Definitions{(version is null ? "" : $" {version}")} were applied {Defender.Age(updated.Value)} " +
                       $"({updated.Value:yyyy-MM-dd HH:mm}).";

        return age <= 7
            ? new Finding("AVP002", Category, "Ensure virus definitions are up to date", Status.Pass, describe) { Guide = "#security" }
            : new Finding("AVP002", Category, "Ensure virus definitions are up to date", Status.Warn, describe)
              {
                  Remedy = "Definitions are updated several times a day, so a gap this long usually means the PC has been off or " +
                           "offline. Sign in, connect, and run Windows Security > Virus & threat protection > Protection updates > " +
                           "Check for updates.",
                  Guide = "#security",
              };
    }

    // MARK: AVP003

    private static Finding RealTimeProtection()
    {
        // Every reason Defender is switched off is collected rather than stopping at the first, so
        // the Fail names them all, joined by semicolons.
        var away = new List<string>();

        // Only a value of exactly 1 counts. Zero, any other number or an unreadable setting adds
        // nothing.
        if (Defender.Setting("", "DisableAntiVirus") == 1) away.Add("DisableAntiVirus = 1");
        if (Defender.Setting("", "DisableAntiSpyware") == 1) away.Add("DisableAntiSpyware = 1");
        if (Defender.Setting("Real-Time Protection", "DisableRealtimeMonitoring") == 1) away.Add("DisableRealtimeMonitoring = 1");
        if (Defender.Setting("Real-Time Protection", "DisableBehaviorMonitoring") == 1) away.Add("DisableBehaviorMonitoring = 1");
        if (Defender.Setting("Real-Time Protection", "DisableIOAVProtection") == 1) away.Add("DisableIOAVProtection = 1 (downloads and attachments are not scanned)");

        // The service Start value is checked independently of the settings above, so a disabled
        // service fails the check even when no Disable value is set.
        var serviceStart = Reg.Dword(Microsoft.Win32.RegistryHive.LocalMachine, WinDefendService, "Start");
        if (serviceStart == ServiceDisabled) away.Add("the WinDefend service is disabled");

        // Any disabling reason outranks the running state; the Fail is returned before
        // IsServiceRunning is read.
        if (away.Count > 0)
        {
            return new Finding("AVP003", Category, "Ensure real-time protection is on", Status.Fail,
                $"Microsoft Defender has been switched off: {string.Join("; ", away)}.")
                {
                    Remedy = "Turn real-time protection back on in Windows Security > Virus & threat protection > Manage settings. " +
                             "If it will not stay on, these values were set by policy — clear them under " +
                             @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender.",
                    Guide = "#security",
                };
        }

        // Anything but exactly 1, including an unreadable value, gives a Warn rather than a Fail,
        // since nothing was found that switches Defender off.
        var running = Reg.Dword(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows Defender", "IsServiceRunning");
        if (running != 1)
        {
            return new Finding("AVP003", Category, "Ensure real-time protection is on", Status.Warn,
                "Nothing has disabled real-time scanning, but Microsoft Defender does not report itself as running right now.")
                {
                    Remedy = "Open Windows Security > Virus & threat protection and confirm real-time protection is on. " +
                             "If another antivirus was uninstalled recently, restart the PC.",
                    Guide = "#security",
                };
        }

        // Reached only when no disabling value was found and IsServiceRunning reads 1.
        return new Finding("AVP003", Category, "Ensure real-time protection is on", Status.Pass,
            "Microsoft Defender is running and nothing has disabled real-time scanning.")
        { Guide = "#security" };
    }

    /// <summary>
    /// Reads SpyNetReporting from Defender's Spynet settings. Only 2 passes and null is Unknown;
    /// every other value is a Warn that quotes the number, so 0 gives "SpyNetReporting = 0".
    /// </summary>
    private static Finding CloudProtection()
    {
        var reporting = Defender.Setting("Spynet", "SpyNetReporting");

        // The null arm must come before the var pattern, because a var pattern also matches null
        // and would otherwise turn an unreadable setting into a Warn.
        return reporting switch
        {
            2 => new Finding("AVP004", Category, "Ensure cloud-delivered protection is on", Status.Pass,
                "SpyNetReporting = 2 — Defender checks unknown files against Microsoft's cloud.") { Guide = "#security" },

            null => new Finding("AVP004", Category, "Ensure cloud-delivered protection is on", Status.Unknown,
                    "The cloud-delivered protection setting could not be read from this PC.")
                {
                    Remedy = "Check Windows Security > Virus & threat protection > Manage settings.",
                    Guide = "#security",
                },

            var other => new Finding("AVP004", Category, "Ensure cloud-delivered protection is on", Status.Warn,
                    $"SpyNetReporting = {other} — cloud lookups are off or reduced.")
                {
                    Remedy = "Turn on Cloud-delivered protection in Windows Security > Virus & threat protection > Manage settings. " +
                             "Brand-new malware is caught by the cloud lookup hours before a definition update reaches this PC.",
                    Guide = "#security",
                },
        };
    }

    private static Finding TamperProtection()
    {
        // The value is matched as raw numbers: 1 or 5 pass, and 0 or 4 warn.
        var state = Reg.Dword(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows Defender\Features", "TamperProtection");

        // As in CloudProtection, null is tested before the catch-all var arm. Both arms give
        // Unknown, but the catch-all quotes the unrecognised number in its detail.
        return state switch
        {
            1 or 5 => new Finding("AVP005", Category, "Ensure tamper protection is on", Status.Pass,
                "Defender's settings are protected against being changed by anything but Windows Security itself.") { Guide = "#security" },

            0 or 4 => new Finding("AVP005", Category, "Ensure tamper protection is on", Status.Warn,
                    "Tamper protection is off, so Defender can be switched off from a script or the registry.")
                {
                    Remedy = "Turn it on in Windows Security > Virus & threat protection > Manage settings > Tamper Protection. " +
                             "Guides that tell a child to \"turn off your antivirus first\" stop working once it is on.",
                    Guide = "#security",
                },

            null => new Finding("AVP005", Category, "Ensure tamper protection is on", Status.Unknown,
                    "The tamper protection setting could not be read from this PC.")
                {
                    Remedy = "Check Windows Security > Virus & threat protection > Manage settings.",
                    Guide = "#security",
                },

            var other => new Finding("AVP005", Category, "Ensure tamper protection is on", Status.Unknown,
                    $"TamperProtection = {other}, which this tool does not recognise as on or off.")
                {
                    Remedy = "Check Windows Security > Virus & threat protection > Manage settings > Tamper Protection.",
                    Guide = "#security",
                },
        };
    }

    /// <summary>
    /// Reports when Defender's last scan ran and judges its age against a 14-day window, twice the
    /// 7-day window used for definitions.
    /// </summary>
    private static Finding LastScan()
    {
        var scan = Defender.Timestamp(@"Scan", "LastScanRun");
        // A missing record is Unknown rather than Fail, because it does not show that scans are
        // failing.
        if (scan is null)
        {
            return new Finding("AVP006", Category, "Ensure a scan has run recently", Status.Unknown,
                "No record of a completed scan could be read from this PC.")
            {
                Remedy = "Run Windows Security > Virus & threat protection > Quick scan once to confirm scanning works on this machine.",
                Guide = "#security",
            };
        }

        // Only LastScanType 2 is described as a full scan; any other value, including an
        // unreadable one, is reported as quick.
        var kind = Reg.Dword(Microsoft.Win32.RegistryHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows Defender\Scan", "LastScanType") == 2 ? "full" : "quick";

        var describe = $"Last {kind} scan ran {Defender.Age(scan.Value)} ({scan.Value:yyyy-MM-dd HH:mm}).";

        // A scan 15 days ago gives TotalDays 15, which is over 14 and warns; exactly 14.0 days
        // still passes.
        return (DateTime.Now - scan.Value).TotalDays <= 14
            ? new Finding("AVP006", Category, "Ensure a scan has run recently", Status.Pass, describe) { Guide = "#security" }
            : new Finding("AVP006", Category, "Ensure a scan has run recently", Status.Warn, describe)
              {
                  Remedy = "Defender schedules its own scans, so a gap this long means they are not completing — usually because " +
                           "the PC is asleep at the scheduled time. Run a quick scan now, and check Task Scheduler > Microsoft > " +
                           "Windows > Windows Defender.",
                  Guide = "#security",
              };
    }
}
