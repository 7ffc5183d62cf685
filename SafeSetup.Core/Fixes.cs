using SafeSetup.Core.Checks;

namespace SafeSetup.Core;

/// <summary>
/// The remediation for every failing check, and the honest answer to "who can change this":
/// which accounts a setting applies to, and whether a child can reverse it.
///
/// The repair steps live here rather than on <see cref="Finding"/>, so the text of a check and
/// the advice for it are kept in one place; <see cref="For"/> and <see cref="Scope"/> are the
/// answers without the UI assembling them separately.
/// </summary>
public static class Fixes
{
    /// <summary>
    /// Windows Security deep links; the AVP and ABC repairs share them so every check in a group
    /// opens the same page.
    /// </summary>
    private const string WindowsSecurityVirus = "windowsdefender://threat";
    private const string WindowsSecurityApps = "windowsdefender://appbrowser";

    /// <summary>SettingScope.Level values the decision is made on.</summary>
    private const string Machine = "Machine-wide";
    /// <summary>
    /// Used as the default level in EdgePolicy too, so a policy that is not set reads as the
    /// child's own setting.
    /// </summary>
    private const string ChildAccount = "Child's account";

    /// <summary>
    /// Shared reason text for the plain administrator-only scopes; scopes with a more specific
    /// reason spell it out instead.
    /// </summary>
    private const string NeedsAdmin = "needs an administrator";

    /// <summary>
    /// The remediation for one finding, or null where there is nothing to repair: Info rows
    /// and clean Passes never carry one.
    /// </summary>
    public static FixGuide? For(Finding finding, Inventory inv)
    {
        // A Warn or Fail always reaches the switch below; Pass and Info stop here so the pane
        // shows no repair for them.
        if (finding.Status is Status.Pass or Status.Info) return null;

        // Every step text names the child; with no child account in the inventory the wording
        // falls back to "the child" rather than an empty name.
        var child = inv.Child?.Name ?? "the child";
        // An empty or whitespace remedy becomes zero steps, so the default arm of Guide returns
        // null instead of a guide with a blank step.
        var remedy = string.IsNullOrWhiteSpace(finding.Remedy)
            ? Array.Empty<string>() : [finding.Remedy];

        // Unknown mostly means "this copy isn't allowed to see what it needs to check":
        // the action is elevation, so the repair pane offers it directly. SYS005 always
        // needs it.
        if (finding.Id == "SYS005" || finding.Status == Status.Unknown
            && !inv.IsElevated && (finding.Remedy?.Contains("as an administrator",
                StringComparison.OrdinalIgnoreCase) ?? false))
            return new FixGuide(FixKind.Elevate,
            [
                "This check needs administrator rights to see the child's settings. " +
                "Restart the app as administrator, then click Scan now.",
            ]);

        // Guide can return null for an unmapped id with no remedy, and then no Command is attached
        // either.
        var guide = Guide(finding, inv, remedy, child);
        // The copy button gets the exact text where one exists, and is omitted where none does.
        return guide is not null && finding.Command is not null ? guide with { Command = finding.Command } : guide;
    }

    /// <summary>
    /// Arm order matters: the "when" arms for VPN001, SSH003 and SSH004 must stay above the plain
    /// arms for the same ids, or the guarded branch is never reached. Unlisted ids fall to a manual
    /// guide built from the finding's own remedy text.
    /// </summary>
    private static FixGuide? Guide(Finding finding, Inventory inv, string[] remedy, string child) => finding.Id switch
    {
        "EDG001" => Automatic(remedy, "BrowserGuestModeEnabled", "BrowserAddProfileEnabled", "BrowserSignin",
            "InPrivateModeAvailability", "RestrictSigninToPattern", "SmartScreenEnabled", "SmartScreenPuaEnabled",
            "PreventSmartScreenPromptOverride", "PreventSmartScreenPromptOverrideForFiles",
            "DnsOverHttpsMode", "ProxySettings", "ExtensionInstallBlocklist",
            "DeveloperToolsAvailability"),

        "EDG012" => Automatic(remedy, "ExtensionInstallBlocklist", "DeveloperToolsAvailability"),
        "EDG002" => Automatic(remedy, "BrowserGuestModeEnabled"),
        "EDG003" => Automatic(remedy, "BrowserAddProfileEnabled"),
        "EDG004" => Automatic(remedy, "BrowserSignin"),
        "EDG005" => Automatic(remedy, "InPrivateModeAvailability"),
        "EDG006" or "EDG007" => Automatic(remedy, "RestrictSigninToPattern"),

        "ACC002" => Open("ms-settings:otherusers",
            "Open Other users",
            "Settings > Accounts > Other users.",
            $"Select {child}, then Change account type.",
            "Choose Standard User and click OK."),

        "ACC004" => Open("ms-settings:otherusers", "Open Other users", remedy),

        "SYS001" or "SYS003" => Open(
            "UserAccountControlSettings.exe", "Open UAC settings", remedy),

        "SYS004" => Open("https://family.microsoft.com", "Open family.microsoft.com",
            "Sign in as the parent.",
            $"Check {child} is listed as a member of your family.",
            "Turn on web and search filtering, set an apps and games age limit, and turn on activity reporting."),

        "FAM001" => Open("https://family.microsoft.com", "Open family.microsoft.com", remedy),

        "BRW001" or "BRW006" => Open("ms-settings:appsfeatures",
            "Open Installed apps", remedy),
        "BRW007" => Manual(remedy),
        "BRW003" => Open("ms-settings:defaultapps",
            "Open Default apps",
            $"Sign in as {child} — the default browser is a per-account setting.",
            "Settings > Apps > Default apps > Microsoft Edge.",
            "Set HTTP, HTTPS, .htm and .html to Microsoft Edge."),

        "BRW005" => Manual(
            $"Sign in as {child} and open Edge.",
            "Go to edge://settings/profiles.",
            "Remove every profile that is not signed in as the child."),

        "AVP001" or "AVP002" or "AVP003" or "AVP004" or "AVP005" or "AVP006"
                => Open(WindowsSecurityVirus, "Open Virus & threat protection", remedy),

        "ABC002" => Automatic(remedy, "EnableSmartScreen", "ShellSmartScreenLevel"),
        "ABC003" => Automatic(remedy, "SmartScreenEnabled", "SmartScreenPuaEnabled"),
        "ABC004" => Automatic(remedy, "PreventSmartScreenPromptOverride",
            "PreventSmartScreenPromptOverrideForFiles"),
        "ABC001" or "ABC005" or "ABC006"
            => Open(WindowsSecurityApps, "Open App & browser control", remedy),

        "DNS004" => Automatic(remedy, "DnsOverHttpsMode"),
        "VPN001" when finding.Status == Status.Fail => Manual(remedy),
        "VPN001" => Open("ms-settings:network-vpn", "Open VPN settings", remedy),
        "VPN002" => Manual(remedy),
        "VPN003" => Open("ms-settings:network-proxy",
            "Open Proxy settings",
            $"Sign in as {child} — the proxy is a per-account setting.",
            "Settings > Network & internet > Proxy: turn off Use a proxy server and Use setup script.",
            "If the address is 127.0.0.1 or localhost, remove the program that set it first (VPN006)."),
        "VPN004" => Automatic(remedy, "ProxySettings"),
        "VPN005" => Open("ms-settings:appsfeatures", "Open Installed apps", remedy),
        "VPN006" => Manual(remedy),

        "SSH003" when finding.Remedy?.Contains("ACC002", StringComparison.Ordinal) ?? false
            => Open("ms-settings:otherusers", "Open Other users", remedy),
        "SSH004" when finding.Remedy?.StartsWith("Turn Windows Firewall on", StringComparison.Ordinal) ?? false
            => Open("windowsdefender://network", "Open Firewall & network protection", remedy),
        "SSH001" or "SSH002" or "SSH003" or "SSH004" or "SSH005"
                => new FixGuide(FixKind.RemoteAccess, remedy),

        "SSH006" => Open("ms-settings:network", "Open Network & internet", remedy),
        "DNS001" => Open("https://my.nextdns.io", "Open my.nextdns.io", remedy),
        "DNS002" => Open("services.msc", "Open Services", remedy),
        "DNS003" => Open("https://nextdns.io/download/windows/stable.msi", "Download the NextDNS installer (MSI)", remedy),
        "DNS005" => Open(NextDns.RootCaUrl, "Download NextDNS.cer", remedy),
        "DNS006" => new FixGuide(FixKind.Watchdog, remedy),

        _ => remedy.Length > 0 ? new FixGuide(FixKind.Manual, remedy) : null,
    };

    /// <summary>
    /// What this repair changes, in a fixed shape the picker reads: the reach, whether the
    /// child can change it, and why. One layout everywhere is what lets a parent compare
    /// machine-wide and one-account edits before opening either.
    /// </summary>
    public static SettingScope? Scope(Finding finding, Inventory inv) => finding.Id switch
    {
        // Accounts change every Windows account on the machine.
        "ACC002" or "ACC004" or "ACC005" or "ACC006"
            => new SettingScope(Machine, ChildCanChange: false, NeedsAdmin),
        "ACC003" => new SettingScope("Microsoft account", ChildCanChange: false,
            "linking needs an administrator"),

        // The UAC prompt belongs to the machine.
        "SYS001" or "SYS002" or "SYS003"
            => new SettingScope(Machine, false, NeedsAdmin),

        // Microsoft's own website.
        "SYS004" or "FAM001"
            => new SettingScope("Microsoft family (online)", false, "only a family organizer can change it"),

        // Edge policies.
        "EDG002" => EdgePolicy(inv, "BrowserGuestModeEnabled"),
        "EDG003" => EdgePolicy(inv, "BrowserAddProfileEnabled"),
        "EDG004" => EdgePolicy(inv, "BrowserSignin"),
        "EDG005" => EdgePolicy(inv, "InPrivateModeAvailability"),
        "EDG006" or "EDG007" => EdgePolicy(inv, "RestrictSigninToPattern"),
        "EDG012" => ExtensionScope(inv),

        // Installed browsers are machine-wide software; the per-user ones are theirs.
        "BRW001" => new SettingScope(Machine, false,
            "installing or removing for all users needs an administrator"),
        "BRW002" => new SettingScope(ChildAccount, true,
            "a Standard user can install browsers into their own profile"),
        "BRW003" => new SettingScope(ChildAccount, true, "the default browser is their own setting"),
        "BRW004" => new SettingScope(ChildAccount, true, "these are their own files"),
        "BRW005" => new SettingScope(ChildAccount, true,
            "they can remove profiles; step 7 stops them adding new ones"),
        "BRW006" => new SettingScope(ChildAccount, true, "Chrome keeps its profiles in their own account"),
        "BRW007" => new SettingScope(ChildAccount, true,
            "a Standard user can install Store apps into their own account"),

        // Defender itself is machine-wide.
        "AVP001" or "AVP002" or "AVP003" or "AVP004" or "AVP006"
                => new SettingScope(Machine, false, NeedsAdmin),
        "AVP005" => new SettingScope(Machine, false,
            "needs an administrator, and blocks programs changing Defender"),

        // SmartScreen.
        "ABC001" => new SettingScope(Machine, false, NeedsAdmin),
        "ABC002" => new SettingScope(Machine, false, "Windows reads this policy from HKLM only; there is no per-user form"),
        "ABC003" => EdgePolicy(inv, "SmartScreenEnabled",
            "until the policy is set, they can switch it off in Edge"),
        "ABC004" => EdgePolicy(inv, "PreventSmartScreenPromptOverride",
            "until the policy is set, they can click past each warning",
            childCan: "Child can click past this"),
        "ABC005" => EdgePolicy(inv, "SmartScreenPuaEnabled",
            "Defender's part needs an administrator, but they can turn off Edge's download blocking",
            "Machine-wide and child's account"),
        "ABC006" => new SettingScope(ChildAccount, true, "it is their own Windows Security setting"),

        // DNS belongs to the network it is set on.
        "DNS001" => new SettingScope("This network", false,
            "DNS settings need an administrator, or the router's password"),
        "DNS002" => new SettingScope(Machine, false,
            "only an administrator can stop or start the service"),
        "DNS006" => new SettingScope(Machine, false,
            "a scheduled task running as SYSTEM, which only an administrator can create or change"),
        "DNS003" => new SettingScope(Machine,
            finding.Status == Status.Fail, "the tray app's settings are per user and drive the service"){ChildCan = "Child can switch this off"},
        "DNS005" => new SettingScope(Machine, false,
            "trusting a certificate for every account needs an administrator"),
        "DNS004" => EdgePolicy(inv, "DnsOverHttpsMode",
            "until the policy is set, they can pick another DNS provider in Edge",
            childCan: "Child can bypass this"),

        // VPNs: the scope depends on which branch the check took.
        "VPN001" => finding.Status == Status.Warn
            ? new SettingScope(Machine, false, "connections for all users need an administrator")
            : new SettingScope(ChildAccount, true, "a Standard user can add VPN connections for themselves"),
        "VPN002" => new SettingScope(Machine, false,
            "Windows reads this policy from HKLM only, so it hides the page for every account"),
        "VPN003" => new SettingScope(ChildAccount, true, "the proxy is their own setting"),
        // A ProxyMode policy on its own is the one in force; otherwise ProxySettings.
        "VPN004" => EdgePolicy(inv,
            EdgePolicyChecks.Resolve(inv, "ProxyMode").IsSet && !EdgePolicyChecks.Resolve(inv, "ProxySettings").IsSet
                ? "ProxyMode" : "ProxySettings",
            "until the policy is set, Edge follows any proxy they set",
            childCan: "Child can bypass this"),
        "VPN005" => new SettingScope(Machine, false,
            "installing or removing a VPN app needs an administrator; using one usually does not"),
        "VPN006" => new SettingScope(ChildAccount, true, "these are their own files"),

        // Remote access is machine-wide.
        "SSH001" or "SSH002" or "SSH003" or "SSH004" or "SSH005"
            => new SettingScope(Machine, false, NeedsAdmin),
        "SSH006" => new SettingScope("This network", false, "changing a network's type needs an administrator"),

        _ => null,
    };

    /// <summary>
    /// Where an Edge policy actually lives, asked per name: machine-wide, in the child's
    /// account, or not set at all, in which case Edge's own setting applies.
    /// </summary>
    private static SettingScope EdgePolicy(Inventory inv, string name, string? unlocked = null,
        string? level = null, string? childCan = null)
    {
        // Resolve reports where the named policy is found; its Scope string is matched literally
        // below, so "machine-wide" and "not set" must stay in step with what Resolve returns.
        var scope = EdgePolicyChecks.Resolve(inv, name);
        // Whether we can even read the child's settings is not the policy's state, so
        // it gets its own caption.
        var access = inv.Child is { } account
            ? UserHive.AccessTo(account) switch { UserHive.Access.Denied => "needs administrator",
                UserHive.Access.SignedOut => $"{account.Name} is signed out", _ => null } : null;
        // Any other scope value, meaning the policy sits in the child's own account, is read as
        // locked to them. When the child's settings cannot be read, ChildCanChange is null so the
        // caption says it cannot be told rather than guessing.
        return scope.Scope switch
        {
            "machine-wide" => new SettingScope(Machine, false,
                "an Edge policy, which needs an administrator"),
            "not set" when access is not null => new SettingScope(level ?? ChildAccount, null, access),
            "not set" => new SettingScope(level ?? ChildAccount, true,
                unlocked ?? "not set yet, so Edge's own setting applies") { ChildCan = childCan ?? "Child can change this setting" },
            _ => new SettingScope(ChildAccount, false,
                "an Edge policy in their account, which they cannot edit"),
        };
    }

    /// <summary>
    /// The extension blocklist's scope; where it is not set, the caption follows the
    /// developer tools policy that also governs loading an extension from a folder.
    /// </summary>
    private static SettingScope ExtensionScope(Inventory inv)
    {
        // Uses the same "machine-wide" and "not set" strings as EdgePolicy. When the blocklist is
        // not set, the developer tools policy decides the caption, because it also controls
        // loading an extension from a folder.
        var scope = SafeSetup.Core.Checks.EdgeExtensionChecks.Blocklist(inv).Scope;
        return scope switch
        {
            "machine-wide" => new SettingScope(Machine, false, "an Edge policy, which needs an administrator"),
            "not set" => EdgePolicy(inv, "DeveloperToolsAvailability", childCan: "Child can add extensions",
                unlocked: "until the policies are set, they can add extensions from the store or load one from a folder"),
            _ => new SettingScope(ChildAccount, false, "an Edge policy in their account, which they cannot edit"),
        };
    }

    /// <summary>
    /// Automatic repairs carry the policy names to write. Two checks can name the same policy, as
    /// EDG001 and EDG012 both do, so the names are not unique across guides.
    /// </summary>
    private static FixGuide Automatic(string[] steps, params string[] policies)
        => new(FixKind.Automatic, steps) { Policies = policies };
    /// <summary>
    /// Open carries the link and the button label. The link can be a settings URI, a web address or
    /// a program name such as services.msc.
    /// </summary>
    private static FixGuide Open(string link, string label, params string[] steps)
        => new(FixKind.OpenSettings, steps) { Link = link, LinkLabel = label };
    /// <summary>
    /// Manual guides have neither a link nor policies, only the numbered steps.
    /// </summary>
    private static FixGuide Manual(params string[] steps) => new(FixKind.Manual, steps);
}
