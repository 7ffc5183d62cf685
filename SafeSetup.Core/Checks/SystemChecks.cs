/*
 * Reads machine-wide registry values and turns them into findings SYS001 to SYS005: UAC, automatic
 * sign-in, silent elevation, Family Safety enrolment, and how complete the scan is. Run is an
 * iterator that yields them in that order. SYS003 appears only when administrators elevate with no
 * prompt while UAC is on, and FamilySafetySignals contributes exactly one SYS004. Inventory
 * supplies the account list, the chosen child and whether the scan is elevated.
 */
using Microsoft.Win32;
using SafeSetup.Core.Native;

namespace SafeSetup.Core.Checks;

/// <summary>
/// "Does this PC enforce non-admin?" — UAC, sign-in, and how much of the machine this
/// scan can actually see.
/// </summary>
public static class SystemChecks {
    private const string SystemPolicy =
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    private const string Winlogon =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    /// <summary>
    /// The service's Start value is read only so that its presence and start type appear in the
    /// SYS004 text.
    /// </summary>
    private const string WpcService = @"SYSTEM\CurrentControlSet\Services\WpcMonSvc";

    public static IEnumerable<Finding> Run(Inventory inv) {
        // UAC itself
        var lua = Reg.Dword(RegistryHive.LocalMachine, SystemPolicy, "EnableLUA");
        // The value is matched as 1, 0 or anything else. A missing or unreadable value, and any
        // other number, all land in the Unknown branch.
        yield return lua switch {
            1 => new Finding("SYS001", "System", "Ensure User Account Control is enabled",
                Status.Pass, "EnableLUA = 1."),
            0 => new Finding("SYS001", "System", "Ensure User Account Control is enabled",
                Status.Fail, "EnableLUA = 0 — UAC is switched off.") {
                Remedy = "Turn UAC back on (search \"Change User Account Control settings\"). " +
                         "With it off, administrator protections that keep a Standard child " +
                         "boxed in are weakened.",
                Guide = "#standard",
            },
            _ => new Finding("SYS001", "System", "Ensure User Account Control is enabled",
                Status.Unknown, "EnableLUA could not be read."),
        };

        // Automatic sign-in hands a fresh boot straight to whoever is set here.
        var autoUser = Reg.Str(RegistryHive.LocalMachine, Winlogon, "AutoAdminLogon");
        // Automatic sign-in is reported only when AutoAdminLogon is exactly the string "1" and a
        // non-blank user name is set. Anything else, including unreadable values, reports Pass.
        var autoName = Reg.Str(RegistryHive.LocalMachine, Winlogon, "DefaultUserName");
        if (autoUser == "1" && !string.IsNullOrWhiteSpace(autoName)) {
            // The name is matched case-insensitively against the inventory. An account not found
            // there counts as a non-administrator and gets Warn rather than Fail.
            var user = inv.Accounts.FirstOrDefault(a => a.Name.Equals(autoName,
                StringComparison.OrdinalIgnoreCase));

            yield return user?.IsAdministrator == true
                ? new Finding("SYS002", "System",
                    "Ensure there is no automatic sign-in to an administrator", Status.Fail,
                    $"Windows signs in automatically as \"{autoName}\", which is an " +
                    "administrator.") {
                    Remedy = "Turn off automatic sign-in (netplwiz > require users to enter a " +
                             "name and password). Anyone who powers on this PC currently gets " +
                             "an administrator desktop.",
                    Guide = "#standard",
                }
                : new Finding("SYS002", "System",
                    "Ensure there is no automatic sign-in to an administrator", Status.Warn,
                    $"Windows signs in automatically as \"{autoName}\".") {
                    Remedy = "Automatic sign-in skips the lock screen. Confirm this is the " +
                             "child's own Standard account and not a shared one.",
                    Guide = "#standard",
                };
        } else {
            yield return new Finding("SYS002", "System",
                "Ensure there is no automatic sign-in to an administrator", Status.Pass,
                "Automatic sign-in is not configured.");
        }

        // Elevation policy: if consent is 0, elevation is silent.
        var consent = Reg.Dword(RegistryHive.LocalMachine, SystemPolicy, "ConsentPromptBehaviorAdmin");
        // Silent elevation is reported only while UAC is on, since with EnableLUA 0 the SYS001
        // Fail already applies. An unreadable consent value yields no finding at all.
        if (consent == 0 && lua == 1) {
            yield return new Finding("SYS003", "System", "Ensure elevation requires confirmation",
                Status.Warn, "ConsentPromptBehaviorAdmin = 0 — administrators elevate with no prompt.") {
                Remedy = "Restore the default UAC level so elevation is at least confirmed on screen.",
            };
        }

        // Family Safety enforcement. Web filtering, app/game age ratings and screen time
        // live in the Microsoft account, but Windows records which accounts are enrolled
        // here.
        foreach (var f in FamilySafetySignals(inv)) yield return f;

        // Honesty about what the rest of the scan could and could not see.
        yield return new Finding("SYS005", "System", "Ensure the scan can see the whole PC",
            inv.IsElevated ? Status.Info : Status.Warn,
            inv.IsElevated
                ? "Running elevated — account, profile and policy data are fully readable."
                : "Running without administrator rights. Other users' profiles and some policy " +
                  "keys may be unreadable, so results can be incomplete.") {
            Remedy = inv.IsElevated ? null
                : "Re-run from an administrator terminal for a complete audit.",
        };
    }

    private static IEnumerable<Finding> FamilySafetySignals(Inventory inv) {
        // The signals only add detail to the message; they never decide the status.
        var signals = new List<string>();

        var svc = Reg.Dword(RegistryHive.LocalMachine, WpcService, "Start");
        if (svc.HasValue) signals.Add($"Parental Controls service (WpcMonSvc) present, start type {svc}");

        // This counts the subkeys under the Parental Controls key without matching any of them to
        // the child.
        var enrolled = Reg.SubKeys(RegistryHive.LocalMachine, Inventory.ParentalControls);
        if (enrolled.Length > 0)
            signals.Add($"{enrolled.Length} account(s) listed under the Parental Controls key");

        // Pass rests only on the child's IsFamilyManaged flag. Without a selected child the result
        // is Unknown, even when signals exist.
        if (inv.Child?.IsFamilyManaged == true) {
            yield return new Finding("SYS004", "System", "Ensure Family Safety applies to the child",
                Status.Pass, $"{inv.Child.Name} appears under the local Parental Controls key. " +
                             string.Join("; ", signals)) { Guide = "#filters" };
        } else {
            // The key existing does not prove the child in particular is enrolled, and it
            // does not prove filters are active. Say so rather than guessing.
            yield return new Finding("SYS004", "System", "Ensure Family Safety applies to the child",
                Status.Unknown,
                signals.Count > 0
                    ? "Local signals found, but enrolment cannot be confirmed from this PC. " +
                      string.Join("; ", signals) + "."
                    : "No local Family Safety signals found. Enrolment and content-filter " +
                      "settings live in your Microsoft family group, not in the registry.") {
                Remedy = "Confirm at family.microsoft.com or in the Family Safety app: web " +
                         "& search filtering on, an apps & games age limit set, and activity " +
                         "reporting on. This tool cannot read those.",
                Guide = "#filters",
            };
        }
    }
}
