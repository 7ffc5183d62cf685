using System.Globalization;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using SafeSetup.Core.Native;

namespace SafeSetup.Core.Checks;

/// <summary>
/// What is on the machine that points DNS at NextDNS, and whether it is still there. Everything
/// is read; nothing is changed.
/// </summary>
internal static partial class NextDns
{
    // NextDNS publishes the service under two names: the Windows app's own "NextDNSService",
    // and the cross-platform command-line client as "nextdns". They install independently, so
    // both are looked for; seeing only one is the ordinary state for someone who picked one.
    private const string AppService = "NextDNSService";
    /// <summary>
    /// The two service names are queried separately, and either can be present without the other.
    /// </summary>
    private const string CliService = "nextdns";

    /// <summary>
    /// Both uninstall views are scanned, because a 32-bit installer registers under WOW6432Node on
    /// 64-bit Windows.
    /// </summary>
    private static readonly string[] UninstallRoots =
    [
        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
        @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
    ];

    private const string SettingsKey = @"SOFTWARE\NextDNS\Settings";

    // On 64-bit Windows a 32-bit process is redirected here.
    private const string SettingsKey32 = @"SOFTWARE\WOW6432Node\NextDNS\Settings";

    // Windows DNS-over-HTTPS settings, one key per interface.
    private const string DnscacheInterfaces = @"SYSTEM\CurrentControlSet\Services\Dnscache\InterfaceSpecificParameters";
    private const string TcpipInterfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
    private const string Tcpip6Interfaces = @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces";

    /// <summary>SHA-1 of the NextDNS root certificate. SHA-1 is how Windows names a certificate;
    /// it is not what is trusted.</summary>
    public const string RootCaThumbprint = "D47605FC0736802CEE4153DDA032D276CF2C81C7";
    private const string RootCaSubject = "CN=NextDNS Root CA";

    public const string RootCaUrl = "https://nextdns.io/ca";

    /// <summary>
    /// Only reads the registry, service state and files. Nothing here contacts the network; that is
    /// left to Live.
    /// </summary>
    public static NextDns.Installation Detect()
    {
        NextDns.App app = DetectApp();
        return new NextDns.Installation
        {
            App = app,
            CliService = ServiceApi.Query(CliService),
            CliProfile = CliConfigProfile(),
            WindowsDoh = WindowsDohSources(),
            AdapterDns = AdapterDnsSources(),
        };
    }

    private static NextDns.App DetectApp()
    {
        string? version = null;
        string? installLocation = null;
        var hasUninstallEntry = false;
        // Every matching uninstall entry counts. The first version and location found are kept, so
        // a stale second entry cannot overwrite them.
        foreach (var root in UninstallRoots)
        {
            foreach (var name in Reg.SubKeys(RegistryHive.LocalMachine, root))
            {
                var key = root + @"\" + name;
                var display = Reg.Str(RegistryHive.LocalMachine, key, "DisplayName");
                if (display is null || !display.Contains("NextDNS", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                hasUninstallEntry = true;
                version ??= Reg.Str(RegistryHive.LocalMachine, key, "DisplayVersion");
                installLocation ??= Reg.Str(RegistryHive.LocalMachine, key, "InstallLocation");
            }
        }

        // Fall back to where the installer puts files when the uninstall entry records no location.
        var programFiles = Environment.ExpandEnvironmentVariables(@"%ProgramFiles(x86)%\NextDNS");
        // The 32-bit Program Files folder is tried first, and the 64-bit one only when the first
        // is missing.
        if (!Directory.Exists(programFiles))
        {
            programFiles = Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\NextDNS");
        }
        installLocation ??= Directory.Exists(programFiles) ? programFiles : null;

        var service = ServiceApi.Query(AppService);
        // Any one trace is enough to call the app installed: an uninstall entry, a folder on disk,
        // or a registered service.
        var installed = hasUninstallEntry || installLocation is not null || service != ServiceApi.State.NotInstalled;

        var trayKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
        var tray32Key = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
        // No install location means there is no log to read. A null log is "not known", not
        // "empty".
        var log = installLocation is null ? null : ReadServiceLog(Path.Combine(installLocation, "nextdns.log"));
        // Present on disk rather than running: the process may not have been started since
        // install, and the check is about whether the software is still there.
        var trayInstalled = File.Exists(installLocation is null ? null : Path.Combine(installLocation, "NextDNS.exe"))
            || Reg.Str(RegistryHive.LocalMachine, trayKey, "NextDNS") is not null
            || Reg.Str(RegistryHive.LocalMachine, tray32Key, "NextDNS") is not null;

        return new NextDns.App(
            Installed: installed,
            Version: version,
            InstallLocation: installLocation,
            Service: service,
            StartType: ServiceApi.ConfiguredStart(AppService),
            Log: log,
            TrayInstalled: trayInstalled,
            RegistryProfile: RegistryProfile(),
            UserConfigProfiles: UserConfigProfiles());
    }

    /// <summary>Where the command-line client keeps its settings on Windows.</summary>
    private static readonly string CliConfigPath = Environment.ExpandEnvironmentVariables(@"%ProgramFiles%\nextdns\nextdns.conf");

    /// <summary>The profile the command-line client is set to, from its nextdns.conf; null when none is set.</summary>
    private static string? CliConfigProfile()
    {
        try
        {
            return File.Exists(CliConfigPath) ? ParseCliConfig(File.ReadLines(CliConfigPath)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// nextdns.conf holds one "name value" pair a line, with # comments. The profile is under
    /// "profile", or "config" in older versions, and may be repeated with a condition
    /// ("10.0.0.0/24=abcdef"); the one without a condition is the default and wins.
    /// </summary>
    internal static string? ParseCliConfig(IEnumerable<string> lines)
    {
        var values = new List<(string Name, string Value)>();
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            var space = line.IndexOfAny([' ', '\t']);
            if (line.StartsWith('#') || space <= 0) continue;
            values.Add((line[..space], line[(space + 1)..].Trim()));
        }
        var candidates = values.Where(v => v.Name == "profile").Concat(values.Where(v => v.Name == "config"))
            .Select(v => v.Value).ToList();
        var profile = candidates.FirstOrDefault(v => !v.Contains('='))
            ?? candidates.Select(v => v[(v.LastIndexOf('=') + 1)..]).FirstOrDefault();
        return profile is not null && ProfileId.IsMatch(profile) ? profile : null;
    }

    /// <summary>
    /// The profile the Windows app is set to, from its settings key in the machine hive. Both
    /// 64- and 32-bit views are read; a value that is not shaped like a profile reads as
    /// "nothing recorded".
    /// </summary>
    private static string? RegistryProfile()
    {
        // The 64-bit key is read before the 32-bit one, so a profile in the 64-bit view wins.
        foreach (var root in new[] { SettingsKey, SettingsKey32 })
        {
            using var key = Reg.Open(RegistryHive.LocalMachine, root);
            if (key is null)
            {
                continue;
            }
            foreach (var name in key.GetValueNames())
            {
                if (key.GetValue(name) is not string raw)
                {
                    continue;
                }
                var value = raw.Trim();
                // The value name must mention "config" or "profile". This keeps unrelated
                // profile-shaped strings in the same key from being picked up.
                if (ProfileId.IsMatch(value)
                    && (name.Contains("config", StringComparison.OrdinalIgnoreCase)
                        || name.Contains("profile", StringComparison.OrdinalIgnoreCase)))
                {
                    return value;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Reads the tail of the service's log. The file is held open by the service but shared, so
    /// it can be read without interrupting it; the tail is what a long-running process was last
    /// doing.
    /// </summary>
    internal static NextDns.ServiceLog? ReadServiceLog(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        string text;
        try
        {
            // FileShare.ReadWrite | Delete lets the open succeed while the service keeps writing
            // to, rotating or deleting the file.
            using var stream = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // At most the last 256 KiB is read, so a large log costs a bounded read. Older lines
            // are simply not seen.
            const int TailBytes = 256 * 1024;
            if (stream.Length > TailBytes)
            {
                stream.Seek(-TailBytes, SeekOrigin.End);
            }
            using var reader = new StreamReader(stream);
            text = reader.ReadToEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A locked or unreadable log reads as "no log" rather than failing the whole
            // detection.
            return null;
        }
        // Both CRLF and LF endings are accepted. Blank lines are dropped before parsing.
        return ParseServiceLog(text.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>
    /// Lines are read oldest to newest, so every field ends up holding the last value seen. An
    /// empty input yields all nulls and false flags.
    /// </summary>
    internal static NextDns.ServiceLog ParseServiceLog(IEnumerable<string> lines)
    {
        string? cliConfiguration = null;
        bool? enabled = null, locked = null, engine = null;
        string? registryConfiguration = null, version = null;
        DateTime? lastEvent = null;
        var sawCliMap = false;
        var stoppedWhenUnconfigured = false;
        var stoppedItself = false;
        foreach (var line in lines)
        {
            // The timestamp is 19 characters; a line whose stamp does not parse is still read,
            // because its content still answers a question.
            var stamp = Regex.Match(line, @"^(\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2})");
            // Parsing the 19-character stamp "2024/01/31 13:05:09" gives a local DateTime. A line
            // without a stamp leaves the last one in place.
            if (stamp.Success
                && DateTime.TryParseExact(stamp.Groups[1].Value, "yyyy/MM/dd HH:mm:ss",
                    CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var at))
            {
                lastEvent = at;
            }

            var map = Regex.Match(line, @"received event: settings map\[(.*)\]");
            if (map.Success)
            {
                var entries = ParseMap(map.Groups[1].Value);
                // "unknown" is not a profile: the daemon on its own has none until told one.
                cliConfiguration = entries.TryGetValue("configuration", out var id) && ProfileId.IsMatch(id) ? id : null;
                // This is true only when the latest settings map carried no usable profile. A
                // later map with a profile clears it again.
                sawCliMap = cliConfiguration is null;
                continue;
            }

            var state = Regex.Match(line, @"evaluateState: .*\benabled=(true|false)");
            if (state.Success)
            {
                enabled = state.Groups[1].Value == "true";
                // The flag is set only for a disable that follows a map with no profile. It is
                // never reset by later lines.
                if (sawCliMap && enabled is false)
                {
                    // The service was running with no profile and then reported itself not enabled.
                    stoppedWhenUnconfigured = true;
                }
                continue;
            }

            var report = Regex.Match(line, @"send event: status map\[(.*)\]");
            if (report.Success)
            {
                var entries = ParseMap(report.Groups[1].Value);
                // Fields the status map leaves out keep their earlier values rather than being
                // cleared.
                if (entries.TryGetValue("locked", out var l))
                {
                    locked = l == "true";
                }
                if (entries.TryGetValue("state", out var st))
                {
                    // "starting" counts as started: it is the transient state while the engine
                    // is coming up.
                    engine = st is "started" or "starting";
                }
                if (entries.TryGetValue("version", out var v))
                {
                    // A reported "v1.2.3" is stored as "1.2.3".
                    version = v.TrimStart('v');
                }
                continue;
            }

            // The regex needs a trailing comma after the id, so a line that ends right after it
            // does not match.
            var registry = Regex.Match(line, @"Registry information Configuration: ?([^,]*),");
            if (registry.Success)
            {
                var id = registry.Groups[1].Value.Trim();
                // An id that is not profile-shaped resets the registry profile to null, instead of
                // keeping an older one.
                registryConfiguration = ProfileId.IsMatch(id) ? id : null;
                continue;
            }
            // The Windows app's own lines for the engine starting and stopping.
            if (line.Contains("DNS engine started", StringComparison.Ordinal))
            {
                engine = true;
                stoppedItself = false;
            }
            else if (line.Contains("DNS engine stopped", StringComparison.Ordinal))
            {
                engine = false;
                // Only a stop that the log calls automatic sets the flag. A later "engine started"
                // line clears it.
                stoppedItself = line.Contains("stopped automatically", StringComparison.Ordinal);
            }
        }
        // The Windows app's registry-reported profile takes precedence over the command-line
        // client's map.
        var configuration = registryConfiguration ?? cliConfiguration;
        // A profile recorded by the Windows app counts as locked unless the log says otherwise.
        locked ??= registryConfiguration is not null ? true : null;
        return new NextDns.ServiceLog(configuration, enabled, locked, engine, registryConfiguration, lastEvent, version, stoppedWhenUnconfigured, stoppedItself);
    }

    /// <summary>
    /// Parses the body of a logged map: space-separated key:value entries, split at the first colon.
    /// </summary>
    private static Dictionary<string, string> ParseMap(string body)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Entries are split on single spaces, so a value containing a space is cut short. An entry
        // with no colon, or one starting with a colon, is skipped. A repeated key keeps its last
        // value.
        foreach (var entry in body.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var split = entry.IndexOf(':');
            if (split > 0)
            {
                // For example, "state:started" becomes the key "state" and the value "started". A
                // value like "a:b:c" keeps "b:c".
                result[entry[..split]] = entry[(split + 1)..];
            }
        }
        return result;
    }

    /// <summary>
    /// The profiles named in the Windows app's per-user settings files — an XML user.config under
    /// each account's AppData\Local\NextDNS.
    /// </summary>
    private static List<string> UserConfigProfiles()
    {
        var profiles = new List<string>();
        string usersRoot;
        try
        {
            // The parent of the current profile folder is taken as the root of all account
            // folders. "C:\Users" is the fallback when that cannot be worked out.
            usersRoot = Path.GetDirectoryName(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? @"C:\Users";
        }
        catch (ArgumentException)
        {
            usersRoot = @"C:\Users";
        }
        IEnumerable<string> accounts;
        try
        {
            // Enumeration is lazy, so an access error can also surface later, inside the loop.
            accounts = Directory.EnumerateDirectories(usersRoot)
                .Select(p => Path.Combine(p, @"AppData\Local\NextDNS"))
                .Where(Directory.Exists);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return profiles;
        }
        foreach (var root in accounts)
        {
            IEnumerable<string> paths;
            try
            {
                // AllDirectories is used because user.config sits in version- and hash-named
                // subfolders beneath the NextDNS folder.
                // Listed here, so a subfolder that cannot be read skips this account inside the catch.
                paths = Directory.EnumerateFiles(root, "user.config", SearchOption.AllDirectories).ToList();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var path in paths)
            {
                try
                {
                    var document = XDocument.Load(path);
                    var setting = document.Descendants("setting")
                        .FirstOrDefault(s => (string?)s.Attribute("name") == "Configuration");
                    var profile = setting?.Element("value")?.Value.Trim();
                    // Profiles are de-duplicated case-insensitively across all accounts and files,
                    // keeping first-seen order.
                    if (profile is not null && ProfileId.IsMatch(profile)
                        && !profiles.Contains(profile, StringComparer.OrdinalIgnoreCase))
                    {
                        profiles.Add(profile);
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or XmlException)
                {
                }
            }
        }
        return profiles;
    }

    private static List<NextDns.Source> WindowsDohSources()
    {
        var sources = new List<NextDns.Source>();
        // Each subkey is an interface GUID. Under it, each server address has its own key that
        // holds the template.
        foreach (var index in Reg.SubKeys(RegistryHive.LocalMachine, DnscacheInterfaces))
        {
            // The IPv6 template is its own key: left out, an interface still pointed at NextDNS
            // over IPv6 would appear clean.
            foreach (var family in new[] { "Doh", "Doh6" })
            {
                var key = $@"{DnscacheInterfaces}\{index}\DohInterfaceSettings\{family}";
                foreach (var name in Reg.SubKeys(RegistryHive.LocalMachine, key))
                {
                    var template = Reg.Str(RegistryHive.LocalMachine, key + @"\" + name, "DohTemplate");
                    if (template is not null && template.Contains("nextdns.io", StringComparison.OrdinalIgnoreCase))
                    {
                        var profile = ProfileFromTemplate(template);
                        // One source is added per matching server entry, so a single adapter can
                        // contribute several sources.
                        sources.Add(new NextDns.Source($"Windows encrypted DNS to {template} via {name} on adapter {AdapterName(index)}", profile));
                    }
                }
            }
        }

        return sources;
    }

    /// <summary>
    /// Adapters whose DNS servers, set by hand or supplied by DHCP, are NextDNS addresses.
    /// </summary>
    private static List<NextDns.Source> AdapterDnsSources()
    {
        var sources = new List<NextDns.Source>();
        // The IPv4 and IPv6 interface trees are walked separately. Only addresses from the IPv6
        // tree are asked for a profile.
        foreach (var (root, isIpv6) in new[] { (TcpipInterfaces, false), (Tcpip6Interfaces, true) })
        {
            foreach (var guid in Reg.SubKeys(RegistryHive.LocalMachine, root))
            {
                var key = root + @"\" + guid;

                // "NameServer" is what is set; "DhcpNameServer" is what DHCP supplied.
                foreach (var (valueName, kind) in new[] { ("NameServer", "set"), ("DhcpNameServer", "from DHCP") })
                {
                    var value = Reg.Str(RegistryHive.LocalMachine, key, valueName);
                    if (string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }

                    // Registry lists of servers may be separated by commas or spaces. A token that
                    // is not an address is ignored.
                    foreach (var token in value.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries))
                    {
                        if (IPAddress.TryParse(token, out var address) && IsNextDnsAddress(address))
                        {
                            sources.Add(new NextDns.Source($"DNS server {token} ({kind}) on adapter {AdapterName(guid)}", isIpv6 ? ProfileFromIPv6(address) : null));
                        }
                    }
                }
            }
        }

        return sources;
    }

    /// <summary>
    /// NextDNS's ranges: 45.90.28.0/24, 45.90.30.0/24 and 2a07:a8c0::/31.
    /// </summary>
    internal static bool IsNextDnsAddress(IPAddress ip)
    {
        // GetAddressBytes returns 4 bytes for IPv4 and 16 bytes for IPv6, which is how the family
        // is told apart.
        var b = ip.GetAddressBytes();
        if (b.Length == 4)
        {
            // Two prefixes: 45.90.28.0/24 and 45.90.30.0/24.
            return b[0] == 45 && b[1] == 90 && (b[2] is 28 or 30);
        }
        // IPv6: 2a07:a8c0::/31.
        return b.Length == 16 && b[0] == 0x2A && b[1] == 0x07 && b[2] == 0xA8
            && b[3] is 0xC0 or 0xC1;
    }

    /// <summary>
    /// The profile carried in a NextDNS IPv6 address; IPv4 addresses carry none.
    /// </summary>
    internal static string? ProfileFromIPv6(IPAddress ip)
    {
        var bytes = ip.GetAddressBytes();
        if (bytes.Length != 16)
        {
            return null;
        }
        // The low twelve bytes, without leading zeros, are the profile.
        var profile = Convert.ToHexString(bytes, 4, 12).TrimStart('0').ToLowerInvariant();
        var count = profile.Length;
        // A result shorter than 4 or longer than 12 characters is not a profile. This includes an
        // all-zero tail, which trims to "".
        if (count >= 4 && count <= 12)
        {
            return profile;
        }
        return null;
    }

    /// <summary>
    /// This is anchored at both ends, so a value with surrounding text never matches. Callers trim
    /// first.
    /// </summary>
    private static readonly Regex ProfileId = new(@"^[A-Za-z0-9]{4,12}$", RegexOptions.Compiled);

    /// <summary>
    /// The profile in a DNS-over-HTTPS template, the path segment after <c>nextdns.io/</c>.
    /// </summary>
    internal static string? ProfileFromTemplate(string template)
    {
        // The id must be followed by "/", "?", "#" or the end of the string. So
        // "nextdns.io/abc123/device" gives "abc123", while a 13-character segment gives nothing.
        var match = Regex.Match(template, @"nextdns\.io/([A-Za-z0-9]{4,12})(?:[/?#]|$)", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return null;
        }

        return match.Groups[1].Value;
    }

    /// <summary>
    /// The connection name Windows shows for an adapter, or its GUID where there is none.
    /// </summary>
    private static string AdapterName(string guid)
    {
        // The class GUID names the Windows network adapter class. The friendly name lives under
        // that class's Connection subkey.
        return Reg.Str(RegistryHive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}\" + guid + @"\Connection",
                "Name")
            ?? guid;
    }

    /// <summary>
    /// Whether the NextDNS root CA is in the machine root store, in the current user's, and — where
    /// the child account's hive is readable — in that account's.
    /// </summary>
    public static NextDns.RootCa RootCertificate(Inventory inv)
    {
        var (inMachineStore, expiry) = InStore(StoreLocation.LocalMachine);

        var (inCurrentUserStore, _) = InStore(StoreLocation.CurrentUser);

        bool? childHasCa = null;
        // The child's store is checked only when its hive can be read. Otherwise it stays null,
        // meaning "unknown" rather than "absent".
        if (inv.Child is { } account && UserHive.AccessTo(account) == UserHive.Access.Readable)
        {
            // Certificates in a user's registry root store are keyed by thumbprint, so a subkey
            // name can be compared directly.
            var subkeys = Reg.SubKeys(RegistryHive.Users, account.HiveRoot + @"\Software\Microsoft\SystemCertificates\Root\Certificates");
            childHasCa = subkeys.Contains(RootCaThumbprint, StringComparer.OrdinalIgnoreCase);
        }

        return new NextDns.RootCa(inMachineStore, childHasCa, inCurrentUserStore, expiry);
    }

    private static (bool, DateTime?) InStore(StoreLocation location)
    {
        try
        {
            using var store = new X509Store(StoreName.Root, location);
            // OpenExistingOnly means a store that does not exist throws instead of being created.
            store.Open(OpenFlags.OpenExistingOnly);
            foreach (var cert in store.Certificates)
            {
                // A certificate with a matching subject counts even with another thumbprint. The
                // expiry returned is that of the first match found.
                if (cert.Thumbprint.Equals(RootCaThumbprint, StringComparison.OrdinalIgnoreCase)
                    || cert.Subject.StartsWith(RootCaSubject, StringComparison.OrdinalIgnoreCase))
                {
                    return (true, cert.NotAfter);
                }
            }
        }
        catch (Exception e) when (e is CryptographicException or System.Security.SecurityException)
        {
        }
        // A store that cannot be opened reads the same as one without the certificate.
        return (false, null);
    }

    /// <summary>
    /// Asks NextDNS's test endpoint whether this machine's DNS goes through NextDNS, and with
    /// which profile. On-demand only — a live probe is a lookup, never something captured at
    /// preflight.
    /// </summary>
    public static NextDns.Probe Live(TimeSpan? timeout = null)
    {
        // A random label, so no cache along the way answers for an earlier request.
        var prefix = Guid.NewGuid().ToString("N")[..20];
        var url = $"https://{prefix}.test.nextdns.io/";
        // One client per call, disposed at the end. The default limit is six seconds.
        using var client = new HttpClient { Timeout = timeout ?? TimeSpan.FromSeconds(6) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("SafeSetup-check");
        try
        {
            using var response = client.GetAsync(url).GetAwaiter().GetResult();
            // The body is parsed whatever the HTTP status. A non-JSON body ends up in the error
            // branch.
            using var document = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var root = document.RootElement;
            // Missing or non-string fields become null, except status, which defaults to
            // "unknown".
            return new NextDns.Probe(
                Status: Field(root, "status") ?? "unknown",
                Profile: Field(root, "profile") ?? Field(root, "configuration"),
                Protocol: Field(root, "protocol"),
                Resolver: Field(root, "resolver"),
                Server: Field(root, "server"),
                ClientName: Field(root, "clientName"),
                DeviceName: Field(root, "deviceName"),
                Error: null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            // A timeout surfaces as TaskCanceledException, so it gets a fixed message. Other
            // errors pass their own message through.
            return new NextDns.Probe("unknown", null, null, null, null, null, null,
                e is TaskCanceledException ? "the request timed out" : e.Message);
        }
    }

    private static string? Field(JsonElement root, string name)
    {
        return root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(name, out var p)
            && p.ValueKind == JsonValueKind.String
            ? p.GetString()
            : null;
    }

    /// <summary>What the service's own log last recorded, read without elevation;
    /// null where a line could not be understood rather than failing the whole read.</summary>
    internal sealed record ServiceLog(
        string? Configuration, bool? Enabled, bool? Locked, bool? EngineStarted,
        string? RegistryConfiguration, DateTime? LastEvent, string? Version, bool StoppedWhenUnconfigured, bool StoppedItself)
    {
        public string? Configuration { get; init; } = Configuration;
        public bool? Enabled { get; init; } = Enabled;
        public bool? Locked { get; init; } = Locked;
        /// <summary>Whether the engine behind a profile was running at last record; distinct from
        /// <see cref="Enabled"/>, because the daemon can be enabled and down.</summary>
        public bool? EngineStarted { get; init; } = EngineStarted;
        /// <summary>The profile the Windows app's log last reported from its registry settings.</summary>
        public string? RegistryConfiguration { get; init; } = RegistryConfiguration;
        public DateTime? LastEvent { get; init; } = LastEvent;
        public string? Version { get; init; } = Version;
        public bool StoppedWhenUnconfigured { get; init; } = StoppedWhenUnconfigured;
        public bool StoppedItself { get; init; } = StoppedItself;
    }

    /// <summary>The Windows app: its install, service, log, tray and settings.</summary>
    internal sealed record App(
        bool Installed, string? Version, string? InstallLocation,
        ServiceApi.State Service, ServiceApi.StartType StartType, NextDns.ServiceLog? Log,
        bool TrayInstalled, string? RegistryProfile, IReadOnlyList<string> UserConfigProfiles)
    {
        public bool Installed { get; init; } = Installed;
        public string? Version { get; init; } = Version;
        public string? InstallLocation { get; init; } = InstallLocation;
        public ServiceApi.State Service { get; init; } = Service;
        public ServiceApi.StartType StartType { get; init; } = StartType;
        public NextDns.ServiceLog? Log { get; init; } = Log;
        public bool TrayInstalled { get; init; } = TrayInstalled;
        public string? RegistryProfile { get; init; } = RegistryProfile;
        public IReadOnlyList<string> UserConfigProfiles { get; init; } = UserConfigProfiles;

        /// <summary>The one profile the write-up means, best evidence first: the registry,
        /// then the service's own log, then an account's settings file.</summary>
        public string? Profile => RegistryProfile ?? Log?.Configuration
            ?? UserConfigProfiles.FirstOrDefault();

        /// <summary>
        /// The log's value wins. With no log value, a registry profile implies locked, matching the
        /// parser's rule.
        /// </summary>
        public bool? Locked => Log?.Locked ?? (RegistryProfile is null ? null : true);
    }

    /// <summary>One place the machine is pointed at NextDNS, and the profile it names where it
    /// names one.</summary>
    internal sealed record Source(string Description, string? Profile)
    {
        public string Description { get; init; } = Description;
        /// <summary>The profile the source names, where it names one; otherwise null. Most forms
        /// name none — an ordinary result, not a failure.</summary>
        public string? Profile { get; init; } = Profile;
    }

    internal sealed class Installation
    {
        public required NextDns.App App { get; init; }
        public required ServiceApi.State CliService { get; init; }
        public required string? CliProfile { get; init; }
        public required IReadOnlyList<NextDns.Source> WindowsDoh { get; init; }
        public required IReadOnlyList<NextDns.Source> AdapterDns { get; init; }

        /// <summary>
        /// True when any single trace exists, whether or not a profile could be named.
        /// </summary>
        public bool AnythingLocal => App.Installed || CliService != ServiceApi.State.NotInstalled || WindowsDoh.Count > 0 || AdapterDns.Count > 0;

        public IReadOnlyList<string> LocalProfiles
        {
            get
            {
                // Whatever any local source names, first sighting kept: the Windows app, the
                // command-line client, the encrypted-DNS templates and the adapter addresses.
                // Empty names are dropped.
                return new[] { App.Profile, CliProfile }
                    .Concat(WindowsDoh.Select(s => s.Profile))
                    .Concat(AdapterDns.Select(s => s.Profile))
                    .Where(p => !string.IsNullOrEmpty(p))
                    .Select(p => p!)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
        }
    }

    internal sealed record RootCa(bool InMachineStore, bool? InChildStore, bool InCurrentUserStore, DateTime? NotAfter)
    {
        public bool InMachineStore { get; init; } = InMachineStore;
        /// <summary>null where the child account's hive could not be read; otherwise whether that
        /// account's root store holds the CA.</summary>
        public bool? InChildStore { get; init; } = InChildStore;
        /// <summary>
        /// Whether the current user's own root store holds the CA, which is separate from the
        /// machine store.
        /// </summary>
        public bool InCurrentUserStore { get; init; } = InCurrentUserStore;
        public DateTime? NotAfter { get; init; } = NotAfter;
    }

    /// <summary>
    /// What NextDNS's test endpoint answered, or why it could not be reached.
    /// </summary>
    internal sealed record Probe(
        string Status, string? Profile, string? Protocol, string? Resolver,
        string? Server, string? ClientName, string? DeviceName, string? Error)
    {
        /// <summary>
        /// Reached only means the request and parsing succeeded. It says nothing about filtering.
        /// </summary>
        public bool Reached => Error is null;

        /// <summary>Positively filtering: the endpoint answered "ok" and named a profile.</summary>
        public bool Filtering => Status == "ok" && !string.IsNullOrEmpty(Profile);

        /// <summary>
        /// Shaped like one of NextDNS's profile identifiers: four to twelve letters or digits, not
        /// starting with "fp".
        /// </summary>
        public bool ProfileIsId => Profile is not null && NextDns.ProfileId.IsMatch(Profile) && !Profile.StartsWith("fp", StringComparison.Ordinal);
    }
}
