using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;
using SafeSetup.Core.Native;

namespace SafeSetup.Core.Remote;

/// <summary>
/// What this PC has for remote management right now: the sshd service, its configuration and
/// key file, the firewall rules that let its port in, and the networks it is on. Read fresh by
/// <see cref="Inspect"/> for every plan and scan.
/// </summary>
public sealed class SshState
{
    private const string ServiceName = "sshd";

    /// <summary>One connected network, with the category Windows gave it.</summary>
    public sealed record Network(string Name, string Category)
    {
        /// <summary>Private and domain networks; the SafeSetup rule applies on those only.</summary>
        public bool IsTrusted => Category is nameof(NetworkList.Category.Private) or nameof(NetworkList.Category.Domain);
    }

    /// <summary>Windows PowerShell's full path, which the remote shell is set to.</summary>
    public static string PowerShellPath => Shell.PowerShellExe;

    public required ServiceApi.State Service { get; init; }
    public required ServiceApi.StartType StartType { get; init; }
    public bool IsRunning => Service == ServiceApi.State.Running;
    /// <summary>The service's start type is Disabled: switched off on purpose.</summary>
    public bool IsDisabled => StartType == ServiceApi.StartType.Disabled;
    /// <summary>The sshd service answers, or its program is on disk.</summary>
    public required bool ServerInstalled { get; init; }

    public required int Port { get; init; }
    public required bool Listening { get; init; }
    public required SshdConfig Config { get; init; }
    public required AdministratorKeys Keys { get; init; }

    /// <summary>Every inbound rule that covers the port, disabled and blocking ones included.</summary>
    public required IReadOnlyList<FirewallRule> Rules { get; init; }
    /// <summary>The enabled inbound rules that let the port in.</summary>
    public IEnumerable<FirewallRule> ActiveAllowRules => Rules.Where(r => r.Enabled && r.Allow);
    public required FirewallRule? SafeSetupRule { get; init; }
    public required FirewallRule? DefaultRule { get; init; }
    /// <summary>The SafeSetup rule is on and lets TCP on the port in from the local subnet, on private and domain networks only.</summary>
    public bool SafeSetupRuleCorrect => SafeSetupRule is { Enabled: true, Allow: true, Protocol: 6, LocalSubnetOnly: true, AppliesToPublic: false } rule
        && rule.CoversSshd(Port);
    public required bool? FirewallOnPrivate { get; init; }
    public required bool? FirewallOnPublic { get; init; }
    public required bool? FirewallOnDomain { get; init; }

    public required IReadOnlyList<Network> Networks { get; init; }
    public required IReadOnlyList<PersistentRoute> StaleRoutes { get; init; }
    /// <summary>Windows has recorded that it is waiting for a restart.</summary>
    public required bool RestartPending { get; init; }

    /// <summary>HKLM\SOFTWARE\OpenSSH DefaultShell, or null when it is not set.</summary>
    public required string? DefaultShell { get; init; }
    public bool DefaultShellIsPowerShell => string.Equals(DefaultShell, PowerShellPath, StringComparison.OrdinalIgnoreCase);
    /// <summary>The fingerprint a first connection should show, or null when no host key exists yet.</summary>
    public required string? HostKeyFingerprint { get; init; }
    public required string? LocalIPv4 { get; init; }

    public static SshState Inspect()
    {
        var service = ServiceApi.Query(ServiceName);
        var config = SshdConfig.Read();
        return new SshState
        {
            Service = service,
            StartType = ServiceApi.ConfiguredStart(ServiceName),
            ServerInstalled = service is not (ServiceApi.State.NotInstalled or ServiceApi.State.Unknown) || File.Exists(SshdConfig.SshdExePath),
            Port = config.Port,
            Listening = IsListening(config.Port),
            Config = config,
            Keys = AdministratorKeys.Read(),
            Rules = Firewall.InboundRulesFor(config.Port),
            SafeSetupRule = Firewall.ByName(SshdConfig.SafeSetupRuleName),
            DefaultRule = Firewall.ByName(SshdConfig.DefaultRuleName),
            FirewallOnPrivate = Firewall.IsEnabled(Firewall.Profile.Private),
            FirewallOnPublic = Firewall.IsEnabled(Firewall.Profile.Public),
            FirewallOnDomain = Firewall.IsEnabled(Firewall.Profile.Domain),
            Networks = NetworkList.Connected().Select(n => new Network(n.Name, n.Category.ToString())).ToList(),
            StaleRoutes = PersistentRoutes.Stale(),
            RestartPending = IsRestartPending(),
            DefaultShell = Reg.Str(RegistryHive.LocalMachine, SshdConfig.RegistryPath, "DefaultShell"),
            HostKeyFingerprint = HostKey(),
            LocalIPv4 = LocalIPv4Address(),
        };
    }

    /// <summary>The IPv4 address of the interface that is up and has a gateway, or null.</summary>
    public static string? LocalIPv4Address()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up)
                .Select(n => n.GetIPProperties())
                .Where(p => p.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                                        && !g.Address.Equals(System.Net.IPAddress.Any)))
                .SelectMany(p => p.UnicastAddresses)
                .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                ?.Address.ToString();
        }
        catch (NetworkInformationException) { return null; }
    }

    private static bool IsListening(int port)
    {
        try { return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port); }
        catch (NetworkInformationException) { return false; }
    }

    /// <summary>The markers Windows Update and servicing leave while a restart is outstanding.</summary>
    private static bool IsRestartPending() =>
        Reg.KeyExists(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending")
        || Reg.KeyExists(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired")
        || Reg.Value(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager", "PendingFileRenameOperations") is not null;

    /// <summary>The server's host key, from the public halves it keeps beside its configuration.</summary>
    private static string? HostKey()
    {
        foreach (var type in new[] { "ed25519", "ecdsa", "rsa" })
        {
            var path = System.IO.Path.Combine(SshdConfig.Directory, $"ssh_host_{type}_key.pub");
            try
            {
                if (File.Exists(path) && PublicKey.ParseFile(File.ReadAllLines(path)) is [var key, ..])
                    return key.Fingerprint;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }
}
