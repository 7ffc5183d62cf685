/*
 * Decides how well SmartScreen and Defender guard what the child downloads and runs, and yields
 * findings ABC001 to ABC006. Run reads the machine-wide SmartScreen policy and Explorer toggle
 * once, works out a single off flag, and hands those raw values to the first two checks. ABC002 is
 * yielded only when SmartScreen is not off. The Edge checks read their policies through
 * EdgePolicyChecks.Resolve, the unwanted-app check reads Defender's setting, and the Store-app
 * check reads the child's own hive. Because Run is an iterator, no registry value is read until
 * the caller enumerates it.
 */
using Microsoft.Win32;

namespace SafeSetup.Core.Checks;

/// <summary>
/// App &amp; browser control. SmartScreen vets what the child downloads and opens, in
/// Edge and in Store apps; Defender's potentially-unwanted-app block stops bundled junkware.
/// </summary>
public static class AppBrowserChecks
{
    /// <summary>
    /// Shared by every finding this class produces, so all six group under one heading.
    /// </summary>
    const string Category = "App & browser control";
    /// <summary>
    /// These paths carry no hive. The first two are read from HKLM, while AppHost is appended to
    /// the child's hive root under HKEY_USERS.
    /// </summary>
    const string Explorer = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer";
    const string SystemPolicy = @"SOFTWARE\Policies\Microsoft\Windows\System";
    const string AppHost = @"SOFTWARE\Microsoft\Windows\CurrentVersion\AppHost";

    /// <summary>
    /// Yields five findings when SmartScreen is off and six otherwise, in a fixed order of ABC001,
    /// ABC002, then ABC003 to ABC006.
    /// </summary>
    public static IEnumerable<Finding> Run(Inventory inv)
    {
        int? policy = Reg.Dword(RegistryHive.LocalMachine, SystemPolicy, "EnableSmartScreen");
        string level = Reg.Str(RegistryHive.LocalMachine, SystemPolicy, "ShellSmartScreenLevel");
        string toggle = Reg.Str(RegistryHive.LocalMachine, Explorer, "SmartScreenEnabled");

        // The policy wins over everything where it is set (0 off, 1 on); otherwise only the Explorer
        // toggle "Off" disables SmartScreen. Any other toggle text, or no values at all, counts as
        // on, since Windows defaults to checking.
        bool off = policy == 0
            || policy != 1 && string.Equals(toggle, "Off", StringComparison.OrdinalIgnoreCase);

        // Worked case: with no policy and the toggle "off", off is true, since case is ignored.
        // With policy 1 and the toggle "Off", off is false because the policy outranks the toggle.
        yield return CheckAppsAndFiles(policy, level, toggle, off);
        // A block-versus-warn level means nothing while SmartScreen is disabled, so ABC002 is left
        // out rather than reported alongside ABC001's failure.
        if (!off)
            yield return CheckBlockLevel(policy, level, toggle);

        yield return CheckEdgeSmartScreen(inv);
        yield return CheckEdgeOverride(inv);
        yield return CheckUnwantedApps(inv);
        yield return CheckStoreApps(inv);
    }

    static Finding CheckAppsAndFiles(int? policy, string? level, string? toggle, bool off)
    {
        if (off)
        {
            // When off is true it came either from policy 0 or from the toggle, so policy 0 alone
            // picks the explanation shown.
            bool byPolicy = policy == 0;
            return new Finding("ABC001", Category, "Ensure SmartScreen checks apps and files", Status.Fail,
                byPolicy
                    ? "EnableSmartScreen = 0 — SmartScreen is switched off by policy."
                    : "SmartScreenEnabled = \"Off\" — SmartScreen no longer checks what the child downloads.")
            { Remedy = "Turn it back on in Windows Security > App & browser control > Reputation-based protection settings > Check apps and files. Without it, an unknown installer runs with no warning at all.", Guide = "#security" };
        }

        // The policy is named only when it is exactly 1. Any other value that did not switch
        // SmartScreen off, such as 2, falls through to the toggle text or to the default wording.
        // For example, policy 2 with no toggle reads "not configured".
        string source = policy == 1
            ? "EnableSmartScreen = 1 by policy" + (level == null ? "" : $", level \"{level}\"")
            : toggle != null ? $"SmartScreenEnabled = \"{toggle}\"" : "not configured, so the Windows default applies";

        return new Finding("ABC001", Category, "Ensure SmartScreen checks apps and files", Status.Pass,
            "Unrecognised programs are checked against Microsoft's reputation service (" + source + ").") { Guide = "#security" };
    }

    static Finding CheckBlockLevel(int? policy, string? level, string? toggle)
    {
        // && binds tighter than ||. A "Block" level counts only when the policy is 1, while the
        // toggle "RequireAdmin" counts on its own. So level "Block" with no policy set still
        // yields Warn.
        bool blocking = policy == 1 && string.Equals(level, "Block", StringComparison.OrdinalIgnoreCase)
            || string.Equals(toggle, "RequireAdmin", StringComparison.OrdinalIgnoreCase);

        if (blocking)
            return new Finding("ABC002", Category, "Ensure SmartScreen blocks instead of warning", Status.Pass,
                "A SmartScreen warning cannot be dismissed by the child.") { Guide = "#security" };

        return new Finding("ABC002", Category, "Ensure SmartScreen blocks instead of warning", Status.Warn,
            "SmartScreen warns but still offers \"Run anyway\", so the child can start the program regardless.")
        { Remedy = "Set a DWORD EnableSmartScreen = 1 and a String ShellSmartScreenLevel = \"Block\" under HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\System. Windows has no per-user form of this policy, so it covers every account on the PC, yours included — an unrecognised installer is then blocked outright. Set the value back to \"Warn\" while you install something Windows does not know.", Guide = "#security" };
    }

    static Finding CheckEdgeSmartScreen(Inventory inv)
    {
        // The result carries the resolved Value and the Scope it was found in. Scope is echoed
        // into the detail text so the parent sees where the setting came from.
        EdgePolicyChecks.Effective e = EdgePolicyChecks.Resolve(inv, "SmartScreenEnabled");

        switch (e.Value)
        {
            case 1:
                return new Finding("ABC003", Category, "Ensure SmartScreen is enforced in Edge", Status.Pass,
                    $"SmartScreenEnabled = 1 ({e.Scope}), so it cannot be turned off in Edge's settings.") { Guide = "#security" };
            case null:
                return new Finding("ABC003", Category, "Ensure SmartScreen is enforced in Edge", Status.Warn,
                    "No SmartScreenEnabled policy is set. Edge turns SmartScreen on by default, but the child owns their Edge profile and can switch it off at edge://settings/privacy.")
                { Remedy = "Add a DWORD SmartScreenEnabled = 1 alongside the step 7 policies, and SmartScreenPuaEnabled = 1 with it to block unwanted apps at download time.", Guide = "#security" };
            // Everything that is neither 1 nor unset lands here, including 0 and any value that is
            // not a number. Reg.Describe renders it for the message.
            default:
                return new Finding("ABC003", Category, "Ensure SmartScreen is enforced in Edge", Status.Fail,
                    $"SmartScreenEnabled = {Reg.Describe(e.Value)} ({e.Scope}) — malicious and phishing sites are not checked in Edge.")
                { Remedy = "Set the DWORD to 1. This policy sits in the same key as the step 7 lockdown.", Guide = "#security" };
        }
    }

    // Both overrides are checked against one PASS/WARN line: either one missing leaves Edge's
    // block page with a "continue anyway" button.
    static Finding CheckEdgeOverride(Inventory inv)
    {
        EdgePolicyChecks.Effective page = EdgePolicyChecks.Resolve(inv, "PreventSmartScreenPromptOverride");
        EdgePolicyChecks.Effective file = EdgePolicyChecks.Resolve(inv, "PreventSmartScreenPromptOverrideForFiles");

        // Each policy missing from the list must resolve to exactly the integer 1. A value that is
        // unset, 0 or not an integer fails the as-cast and is listed.
        List<string> missing = [];
        if ((page.Value as int?) != 1) missing.Add("PreventSmartScreenPromptOverride (warning pages)");
        if ((file.Value as int?) != 1) missing.Add("PreventSmartScreenPromptOverrideForFiles (downloads)");

        if (missing.Count > 0)
            return new Finding("ABC004", Category, "Ensure the child cannot click past an Edge block", Status.Warn,
                "Not set: " + string.Join("; ", missing) + ". Edge shows the warning and then lets the child continue.")
            { Remedy = "Add both as DWORD 1 in the same key as the step 7 policies. Without them the block page is a speed bump rather than a stop.", Guide = "#security" };

        // Only the warning-page policy's scope is reported, even if the file policy was resolved
        // from a different scope.
        return new Finding("ABC004", Category, "Ensure the child cannot click past an Edge block", Status.Pass,
            $"Both override policies are set ({page.Scope}).") { Guide = "#security" };
    }

    static Finding CheckUnwantedApps(Inventory inv)
    {
        int? mode = Defender.Setting("", "PUAProtection");
        EdgePolicyChecks.Effective edge = EdgePolicyChecks.Resolve(inv, "SmartScreenPuaEnabled");
        // A non-integer Edge value becomes null here and is described as not set. The note is
        // appended to every ABC005 outcome and never changes its status.
        int? edgeMode = edge.Value as int?;
        string edgeNote = edgeMode.HasValue
            ? (edgeMode == 1 ? " Edge's SmartScreenPuaEnabled = 1 as well." : $" Edge's SmartScreenPuaEnabled = {edgeMode}.")
            : " Edge's SmartScreenPuaEnabled policy is not set.";

        // Defender mode 1 passes and mode 2 is audit only. Null means the setting could not be
        // read, which gives Unknown. Any other value, 0 included, warns with the same remedy as
        // audit mode.
        return mode switch
        {
            1 => new Finding("ABC005", Category, "Ensure potentially unwanted apps are blocked", Status.Pass,
                "PUAProtection = 1 — Defender blocks bundled junkware." + edgeNote) { Guide = "#security" },
            2 => new Finding("ABC005", Category, "Ensure potentially unwanted apps are blocked", Status.Warn,
                "PUAProtection = 2 — audit mode. Unwanted apps are logged but still allowed to install." + edgeNote)
            { Remedy = "Run, as an administrator: Set-MpPreference -PUAProtection Enabled — and add a DWORD SmartScreenPuaEnabled = 1 under HKLM\\SOFTWARE\\Policies\\Microsoft\\Edge so Edge blocks them at download time too.", Guide = "#security" },
            null => new Finding("ABC005", Category, "Ensure potentially unwanted apps are blocked", Status.Unknown,
                "The potentially-unwanted-app setting could not be read from this PC." + edgeNote)
            { Remedy = "Check Windows Security > App & browser control > Reputation-based protection settings.", Guide = "#security" },
            _ => new Finding("ABC005", Category, "Ensure potentially unwanted apps are blocked", Status.Warn,
                $"PUAProtection = {mode} — bundled toolbars, \"optimisers\" and miners are not blocked." + edgeNote)
            { Remedy = "Run, as an administrator: Set-MpPreference -PUAProtection Enabled — and add a DWORD SmartScreenPuaEnabled = 1 under HKLM\\SOFTWARE\\Policies\\Microsoft\\Edge so Edge blocks them at download time too.", Guide = "#security" },
        };
    }

    // EnableWebContentEvaluation lives in the signed-in user's own hive.
    static Finding CheckStoreApps(Inventory inv)
    {
        Account? child = inv.Child;
        // SignedOut stands in when no child was resolved, so AccessTo is never called with null.
        // The Remedy below then gives the signed-out advice.
        UserHive.Access access = child == null ? UserHive.Access.SignedOut : UserHive.AccessTo(child);
        // The message separates three cases: no child, Denied, and any other unreadable state. Any
        // other state is worded as the child not being signed in.
        if (child == null || access != UserHive.Access.Readable)
            return new Finding("ABC006", Category, "Ensure SmartScreen checks Microsoft Store apps", Status.Unknown,
                child == null ? "No child account resolved, and this is a per-user setting."
                : access == UserHive.Access.Denied ? child.Name + " is signed in, but their settings need administrator rights to read."
                : child.Name + " is not signed in, so their own settings are not loaded.")
            {
                Remedy = access == UserHive.Access.Denied
                    ? "Re-run this tool from an administrator terminal to read the child's own settings."
                    : "Scan as an administrator, which loads the child's settings even while they are signed out, or check Windows Security > App & browser control > Reputation-based protection settings from their account.",
                Guide = "#security"
            };

        // The key is built under HKEY_USERS as the child's HiveRoot followed by the AppHost path.
        // The value is read from the child's hive, not from the machine.
        int? value = Reg.Dword(RegistryHive.Users, $@"{child.HiveRoot}\{AppHost}", "EnableWebContentEvaluation");

        // Only an explicit 0 warns. A missing value or any other number passes, and the text
        // claims the Windows default unless the value is exactly 1.
        if (value == 0)
            return new Finding("ABC006", Category, "Ensure SmartScreen checks Microsoft Store apps", Status.Warn,
                $"EnableWebContentEvaluation = 0 for {child.Name} — web addresses used inside Store apps are not checked.")
            { Remedy = "Signed in as the child, turn on \"SmartScreen for Microsoft Store apps\" in Windows Security > App & browser control > Reputation-based protection settings.", Guide = "#security" };

        return new Finding("ABC006", Category, "Ensure SmartScreen checks Microsoft Store apps", Status.Pass,
            value == 1 ? $"EnableWebContentEvaluation = 1 for {child.Name}." : $"Not switched off for {child.Name}, so the Windows default (on) applies.") { Guide = "#security" };
    }
}
