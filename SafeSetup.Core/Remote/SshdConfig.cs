using System.Text.RegularExpressions;

namespace SafeSetup.Core.Remote;

/// <summary>
/// OpenSSH Server's configuration file, read as sshd reads it: the first value of a single-valued
/// keyword wins, the allow and deny lists add up, and a Match block's settings are not the global
/// ones. SafeSetup's own settings live in a marked block at the top, so they come first.
/// </summary>
public sealed class SshdConfig
{
    public static readonly string Directory = Environment.ExpandEnvironmentVariables(@"%ProgramData%\ssh");
    public static readonly string Path = System.IO.Path.Combine(Directory, "sshd_config");
    public static readonly string DefaultTemplatePath = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\OpenSSH\sshd_config_default");
    public static readonly string AdministratorsKeysPath = System.IO.Path.Combine(Directory, "administrators_authorized_keys");
    public static readonly string SshdExePath = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\OpenSSH\sshd.exe");
    public const string RegistryPath = @"SOFTWARE\OpenSSH";

    public const string SafeSetupRuleName = Firewall.SafeSetupRuleName;
    public const string SafeSetupRuleDisplayName = Firewall.SafeSetupRuleDisplayName;
    public const string DefaultRuleName = Firewall.OpenSshDefaultRuleName;

    private const string BlockStart = "# SafeSetup begin: keys only, administrators only. Rewritten by SafeSetup.";
    private const string BlockEnd = "# SafeSetup end";
    private static readonly string[] Block = [BlockStart, "PasswordAuthentication no", "AllowGroups administrators", BlockEnd];

    public bool Exists { get; private init; }
    public bool Readable { get; private init; }
    public bool HasSafeSetupBlock { get; private init; }
    /// <summary>PasswordAuthentication no; sshd's default accepts passwords.</summary>
    public bool PasswordsDisabled { get; private init; }
    /// <summary>The port sshd listens on; 22 when the file sets none.</summary>
    public int Port { get; private init; } = 22;
    public IReadOnlyList<string> AllowGroups { get; private init; } = [];
    public IReadOnlyList<string> AllowUsers { get; private init; } = [];
    private IReadOnlyList<string> DenyGroups { get; init; } = [];
    private IReadOnlyList<string> DenyUsers { get; init; } = [];

    /// <summary>True when AllowGroups admits the administrators group and nothing else.</summary>
    public bool AdministratorsOnly =>
        AllowGroups.Count > 0 && AllowGroups.All(g => g.Equals("administrators", StringComparison.OrdinalIgnoreCase));

    /// <summary>The configuration on disk; Exists and Readable say whether it could be read at all.</summary>
    public static SshdConfig Read()
    {
        if (!File.Exists(Path)) return new SshdConfig();
        try { return Parse(File.ReadAllText(Path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new SshdConfig { Exists = true };
        }
    }

    /// <summary>Reads the text of an sshd_config the way sshd takes it.</summary>
    internal static SshdConfig Parse(string text)
    {
        string? passwords = null, port = null;
        List<string> allowGroups = [], allowUsers = [], denyGroups = [], denyUsers = [];
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            var parts = Regex.Split(line, @"[\s=]+").Where(p => p.Length > 0).Select(p => p.Trim('"')).ToArray();
            var keyword = parts[0].ToLowerInvariant();
            // Everything after the first Match line belongs to Match blocks, not to the global settings.
            if (keyword == "match") break;
            var values = parts.Skip(1).ToArray();
            if (values.Length == 0) continue;
            switch (keyword)
            {
                case "passwordauthentication": passwords ??= values[0]; break;
                case "port": port ??= values[0]; break;
                case "allowgroups": allowGroups.AddRange(values); break;
                case "allowusers": allowUsers.AddRange(values); break;
                case "denygroups": denyGroups.AddRange(values); break;
                case "denyusers": denyUsers.AddRange(values); break;
            }
        }
        return new SshdConfig
        {
            Exists = true,
            Readable = true,
            HasSafeSetupBlock = text.Contains(BlockStart, StringComparison.Ordinal),
            PasswordsDisabled = string.Equals(passwords, "no", StringComparison.OrdinalIgnoreCase),
            Port = int.TryParse(port, out var number) ? number : 22,
            AllowGroups = allowGroups, AllowUsers = allowUsers, DenyGroups = denyGroups, DenyUsers = denyUsers,
        };
    }

    /// <summary>
    /// Whether sshd would let the account sign in, deciding as sshd does: DenyUsers, AllowUsers,
    /// DenyGroups, then AllowGroups. Every account is in Users; administrators also in Administrators.
    /// </summary>
    public bool AdmitsAccount(string name, bool isAdministrator)
    {
        string[] groups = isAdministrator ? ["administrators", "users"] : ["users"];
        bool User(string pattern) => Matches(pattern, name)
            || (name.LastIndexOf('\\') is >= 0 and var slash && Matches(pattern, name[(slash + 1)..]));
        bool Group(string pattern) => groups.Any(g => Matches(pattern, g));

        if (DenyUsers.Any(User)) return false;
        if (AllowUsers.Count > 0 && !AllowUsers.Any(User)) return false;
        if (DenyGroups.Any(Group)) return false;
        return AllowGroups.Count == 0 || AllowGroups.Any(Group);
    }

    /// <summary>sshd's patterns: * and ? wildcards, compared without case as OpenSSH for Windows does.</summary>
    private static bool Matches(string pattern, string value) =>
        Regex.IsMatch(value, "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);

    /// <summary>
    /// The text with SafeSetup's block at the top, in place of any earlier one, so its values are
    /// the first sshd reads. Rewriting twice gives the same text.
    /// </summary>
    public static string Rewrite(string text)
    {
        var newline = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n";
        var lines = text.Split(["\r\n", "\n"], StringSplitOptions.None).ToList();
        var start = lines.IndexOf(BlockStart);
        if (start >= 0)
        {
            var end = lines.IndexOf(BlockEnd, start);
            lines.RemoveRange(start, (end < 0 ? lines.Count - 1 : end) - start + 1);
        }
        var rest = lines.SkipWhile(string.IsNullOrWhiteSpace);
        return string.Join(newline, Block.Append("").Concat(rest));
    }
}
