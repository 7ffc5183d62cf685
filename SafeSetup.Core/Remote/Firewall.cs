using Microsoft.Win32;

namespace SafeSetup.Core.Remote;

/// <summary>
/// Reading the Windows Firewall and the rules that affect SSH.
///
/// A firewall rule is an object, so it is read as a structure and never rearranged
/// into text.
///
/// Rules are read from the registry store the firewall service actually evaluates
/// (SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy), and
/// policy rules come from SOFTWARE\Policies\Microsoft\WindowsFirewall\FirewallRules.
/// </summary>
public static class Firewall
{
    private const string PolicyRoot = @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy";
    private const string LocalRules = PolicyRoot + @"\FirewallRules";
    private const string GroupPolicyRules = @"SOFTWARE\Policies\Microsoft\WindowsFirewall\FirewallRules";

    /// <summary>Network profiles.</summary>
    public enum Profile { Domain, Private, Public }

    /// <summary>
    /// Name given to the rule that SafeSetup creates (OpenPorts.ps1 -RestrictToLocalSubnet):
    /// TCP only, from the local subnet only, sshd only, enabled TRUE, Action=Allow, on every profile.
    /// </summary>
    public const string SafeSetupRuleName = "SafeSetup-SSH-LocalSubnet";

    /// <summary>Displayed name of the SafeSetup rule.</summary>
    public const string SafeSetupRuleDisplayName = "SafeSetup: SSH from the local network only";

    /// <summary>Name of the rule left by a fresh install of the OpenSSH server optional feature.</summary>
    public const string OpenSshDefaultRuleName = "OpenSSH-Server-In-TCP";

    /// <summary>Whether the firewall is enabled for a profile, or null when the state cannot be read here.</summary>
    public static bool? IsEnabled(Profile profile)
    {
        // The local store keeps the Private profile under the key named StandardProfile, and Group
        // Policy under PrivateProfile; any value other than Domain or Private falls through to
        // PublicProfile.
        var key = profile switch
        {
            Profile.Domain => "DomainProfile",
            Profile.Private => "StandardProfile",
            _ => "PublicProfile",
        };
        // A missing value is null, so policyOn ?? localOn falls back to the local setting only
        // when policy sets nothing.
        var policyOn = Reg.Dword(RegistryHive.LocalMachine, $@"SOFTWARE\Policies\Microsoft\WindowsFirewall\{(profile == Profile.Private ? "PrivateProfile" : key)}", "EnableFirewall");
        var localOn = Reg.Dword(RegistryHive.LocalMachine, $@"{PolicyRoot}\{key}", "EnableFirewall");

        // Policy wins where both exist; otherwise the local configuration decides.
        var value = (policyOn ?? localOn);
        // Only 0 and 1 are recognised; any other number, or no value in either place, gives null
        // rather than a guess.
        return value switch { 0 => false, 1 => true, _ => null };
    }

    /// <summary>Every inbound rule relevant to SSH on <paramref name="port"/>: local, policy, disabled included.</summary>
    public static List<FirewallRule> InboundRulesFor(int port)
    {
        var found = new List<FirewallRule>();

        // Local rules are read first, then policy rules, so the result lists local matches before
        // policy matches, and each rule is tagged with the store it came from.
        foreach (var (root, fromGroupPolicy) in new[] { (LocalRules, false), (GroupPolicyRules, true) })
        {
            using var key = Reg.Open(RegistryHive.LocalMachine, root);
            // A store that does not exist is skipped, so a machine with no policy rules still
            // returns its local matches.
            if (key is null) continue;

            foreach (var name in key.GetValueNames())
            {
                // Only string values are rule definitions; values of other registry kinds are
                // ignored.
                if (key.GetValue(name) is not string encoded) continue;
                var rule = Parse(name, encoded, fromGroupPolicy);
                // Disabled and Block rules are kept on purpose; CoversSshd checks only direction,
                // protocol, target program and port.
                if (rule.CoversSshd(port)) found.Add(rule);
            }
        }

        return found;
    }

    /// <summary>The rule with exactly this name, or null when there is none.</summary>
    public static FirewallRule? ByName(string name)
    {
        // Looks in the local store only, so a rule of the same name set by policy is never
        // returned here.
        var encoded = Reg.Str(RegistryHive.LocalMachine, LocalRules, name);
        return encoded is null ? null : Parse(name, encoded, fromGroupPolicy: false);
    }

    /// <summary>
    /// Parses one registry value: a pipe-delimited list of Key=Value pairs ending in |
    /// (for example v2.30|Action=Allow|Active=TRUE|Dir=In|Protocol=6|LPort=22|Name=@{...}|).
    /// Display names stored as indirect @{...} references are not resolved; the value
    /// name is used as the display name instead.
    /// </summary>
    public static FirewallRule Parse(string name, string encoded, bool fromGroupPolicy)
    {
        // Defaults apply when a field is absent: Allow and enabled unless stated otherwise,
        // outbound unless Dir=In.
        var action = true;
        var enabled = true;
        var inbound = false;
        int? protocol = null;
        string? program = null, service = null, appPackage = null, owner = null, displayName = null;
        var ports = new List<string>();
        var remotes = new List<string>();
        var profiles = new List<string>();

        // The first field is the format version (for example v2.30) and carries no Key=Value pair,
        // so it is skipped.
        foreach (var field in encoded.Split('|', StringSplitOptions.RemoveEmptyEntries).Skip(1))
        {
            var separator = field.IndexOf('=');
            // A field with no '=' or with an empty key is ignored rather than failing the whole
            // rule.
            if (separator <= 0) continue;
            var key = field[..separator];
            var value = field[(separator + 1)..];

            // Any Action other than Allow counts as Block, and any Active other than TRUE counts
            // as disabled.
            if (key.Equals("Action", StringComparison.OrdinalIgnoreCase)) action = value.Equals("Allow", StringComparison.OrdinalIgnoreCase);
            else if (key.Equals("Active", StringComparison.OrdinalIgnoreCase)) enabled = value.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
            else if (key.Equals("Dir", StringComparison.OrdinalIgnoreCase)) inbound = value.Equals("In", StringComparison.OrdinalIgnoreCase);
            else if (key.Equals("Protocol", StringComparison.OrdinalIgnoreCase)) protocol = int.TryParse(value, out var number) ? number : null;
            else if (key.Equals("App", StringComparison.OrdinalIgnoreCase)) program = Environment.ExpandEnvironmentVariables(value);
            else if (key.Equals("Svc", StringComparison.OrdinalIgnoreCase)) service = value;
            else if (key.Equals("AppPkgId", StringComparison.OrdinalIgnoreCase) || key.Equals("PFN", StringComparison.OrdinalIgnoreCase)) appPackage = value;
            else if (key.Equals("LUOwn", StringComparison.OrdinalIgnoreCase)) owner = value;
            else if (key.Equals("Profile", StringComparison.OrdinalIgnoreCase)) profiles.Add(value);
            else if (key.StartsWith("LPort", StringComparison.OrdinalIgnoreCase)) ports.AddRange(value.Split(',', StringSplitOptions.RemoveEmptyEntries));
            else if (key.StartsWith("RA4", StringComparison.OrdinalIgnoreCase) || key.StartsWith("RA6", StringComparison.OrdinalIgnoreCase)) remotes.AddRange(value.Split(',', StringSplitOptions.RemoveEmptyEntries));
            else if (key.Equals("Name", StringComparison.OrdinalIgnoreCase) && !value.StartsWith('@')) displayName = value;
        }

        // An indirect @{...} Name leaves displayName null, so the value name is shown instead.
        return new FirewallRule(name, displayName ?? name, enabled, action, inbound, protocol, ports, remotes, profiles,
                                program, service, appPackage, owner, fromGroupPolicy);
    }
}

/// <summary>
/// One inbound or outbound firewall rule, read from the policy store.
/// Enabled groups, group-policy rules, local-user-owned rules and any-address rules
/// are all valid and must not be treated as problems in themselves.
/// </summary>
/// <param name="Name">Registry value name, the unique name the firewall service stores.</param>
/// <param name="DisplayName">Human-readable name from the Name field, or the value name when that field is an indirect reference.</param>
/// <param name="Enabled">Active=TRUE.</param>
/// <param name="Allow">Action=Allow (otherwise Block).</param>
/// <param name="Inbound">Dir=In.</param>
/// <param name="Protocol">IP protocol number; null when not specified.</param>
/// <param name="LocalPorts">LPort values as written, possibly containing dashes (e.g. "22-24").</param>
/// <param name="RemoteAddresses">RA4/RA6 values as written, e.g. "LocalSubnet" or "10.0.0.0/24".</param>
/// <param name="Profiles">Profile values as written; empty means all profiles.</param>
/// <param name="Program">Restricted program path, or null when not program-specific.</param>
/// <param name="Service">Restricted service name, or null when not service-specific.</param>
/// <param name="AppPackage">AppPkgId/PFN for store apps, or null.</param>
/// <param name="LocalUserOwner">The local user the rule belongs to, or null.</param>
/// <param name="FromGroupPolicy">Stored under SOFTWARE\Policies rather than the local store.</param>
public sealed record FirewallRule(string Name, string DisplayName, bool Enabled, bool Allow, bool Inbound,
                                  int? Protocol, IReadOnlyList<string> LocalPorts, IReadOnlyList<string> RemoteAddresses,
                                  IReadOnlyList<string> Profiles, string? Program, string? Service, string? AppPackage,
                                  string? LocalUserOwner, bool FromGroupPolicy)
{
    private const int Tcp = 6;

    /// <summary>True when this rule would admit a connection for the given TCP port.</summary>
    public bool CoversSshd(int port)
    {
        if (!Inbound) return false;
        // A rule with no Protocol field matches any protocol, TCP included.
        if (Protocol is not null && Protocol != Tcp) return false;

        // A rule must be restricted to sshd, or to no program at all, to count as SSH access.
        if (!AppliesToSshd) return false;

        // No LPort field means the rule is not limited by port, so every port matches.
        if (LocalPorts.Count == 0) return true;

        foreach (var stored in LocalPorts)
        {
            // "Any" means every port; a dash means an inclusive range.
            if (stored.Equals("Any", StringComparison.OrdinalIgnoreCase)) return true;

            var dash = stored.IndexOf('-');
            // For "22-24" the dash is at index 2, giving low 22 and high 24, so ports 22, 23 and
            // 24 match. A value starting with a dash is not read as a range.
            if (dash > 0 &&
                int.TryParse(stored[..dash], out var low) &&
                int.TryParse(stored[(dash + 1)..], out var high) &&
                port >= low && port <= high)
                return true;

            // A value that is neither Any, a range nor a number, such as a port keyword, never
            // matches.
            if (int.TryParse(stored, out var single) && single == port) return true;
        }
        return false;
    }

    /// <summary>True when the rule is not restricted to some other program or service.</summary>
    public bool AppliesToSshd =>
        (Program is null || Path.GetFileName(Program).Equals("sshd.exe", StringComparison.OrdinalIgnoreCase)) &&
        (Service is null || Service == "*" || Service.Equals("sshd", StringComparison.OrdinalIgnoreCase)) &&
        AppPackage is null && LocalUserOwner is null;

    /// <summary>True when the rule admits traffic from any address (no remote address restriction).</summary>
    public bool AnyRemoteAddress => RemoteAddresses.Count == 0;

    /// <summary>True when every restriction stays inside the local subnet.</summary>
    public bool LocalSubnetOnly => RemoteAddresses.Count > 0 &&
        RemoteAddresses.All(a => a.Equals("LocalSubnet", StringComparison.OrdinalIgnoreCase));

    /// <summary>True when the rule applies to the Public profile as well.</summary>
    public bool AppliesToPublic =>
        Profiles.Count == 0 || Profiles.Contains("Public", StringComparer.OrdinalIgnoreCase);

    /// <summary>Plain description of the permitted source range, for output.</summary>
    public string ScopeText => AnyRemoteAddress ? "any address"
        : LocalSubnetOnly ? "the local subnet only"
        : string.Join(", ", RemoteAddresses);

    /// <summary>Plain description of the profiles the rule applies to.</summary>
    public string ProfilesText => Profiles.Count == 0 ? "all networks"
        : string.Join(", ", Profiles).ToLowerInvariant() + " networks";
}
