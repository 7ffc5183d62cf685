using System.Globalization;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace SafeSetup.Core;

/// <summary>
/// Reads the registry for the checks. A missing key or value, or one this process may not read,
/// comes back as null (or empty), never as an exception: the checks decide what "unknown" means.
/// Every read uses the 64-bit view, as the fix writes it.
/// </summary>
public static class Reg
{
    /// <summary>Whether a key can be opened from here; a missing key counts as Ok.</summary>
    public enum Access { Ok, Denied }

    /// <summary>One value of a key, with its registry type and raw data.</summary>
    public sealed record NamedValue(string Name, RegistryValueKind Kind, object? Value);

    /// <summary>Whether an account can undo a policy key, and why.</summary>
    public sealed record TamperCheck(bool UserCanTamper, string Detail);

    /// <summary>One allow entry of a key's access list, reduced to what the tamper decision needs.</summary>
    internal sealed record AllowEntry(string Sid, int Rights);

    /// <summary>The key for reading, or null; the caller disposes it. Path "" is the hive's root.</summary>
    public static RegistryKey? Open(RegistryHive hive, string path)
    {
        try
        {
            var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            if (path.Length == 0) return root;
            using (root) return root.OpenSubKey(path, writable: false);
        }
        catch (Exception e) when (IsUnreadable(e)) { return null; }
    }

    /// <summary>The value's data as stored: int for a DWORD, long, string (unexpanded), string[] or byte[].</summary>
    public static object? Value(RegistryHive hive, string path, string name)
    {
        using var key = Open(hive, path);
        try { return key?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames); }
        catch (Exception e) when (IsUnreadable(e)) { return null; }
    }

    /// <summary>A string value, with environment variables expanded as Windows reads them.</summary>
    public static string? Str(RegistryHive hive, string path, string name)
    {
        using var key = Open(hive, path);
        try { return key?.GetValue(name) as string; }
        catch (Exception e) when (IsUnreadable(e)) { return null; }
    }

    public static int? Dword(RegistryHive hive, string path, string name) =>
        Value(hive, path, name) is int value ? value : null;

    public static string[] SubKeys(RegistryHive hive, string path)
    {
        using var key = Open(hive, path);
        try { return key?.GetSubKeyNames() ?? []; }
        catch (Exception e) when (IsUnreadable(e)) { return []; }
    }

    public static bool KeyExists(RegistryHive hive, string path)
    {
        using var key = Open(hive, path);
        return key is not null;
    }

    /// <summary>Denied only when the key exists and this process may not read it.</summary>
    public static Access Probe(RegistryHive hive, string path)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = root.OpenSubKey(path, writable: false);
            return Access.Ok;
        }
        catch (Exception e) when (e is SecurityException or UnauthorizedAccessException) { return Access.Denied; }
        catch (IOException) { return Access.Ok; }
    }

    /// <summary>Every value of the key with its type; empty when the key is missing or unreadable.</summary>
    public static List<NamedValue> AllValues(RegistryHive hive, string path)
    {
        using var key = Open(hive, path);
        var values = new List<NamedValue>();
        if (key is null) return values;
        try
        {
            foreach (var name in key.GetValueNames())
                values.Add(new NamedValue(name, key.GetValueKind(name),
                    key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)));
        }
        catch (Exception e) when (IsUnreadable(e)) { }
        return values;
    }

    /// <summary>A value as a message or a plan shows it: 1, "text", ["a", "b"] or its bytes in hex.</summary>
    public static string Describe(object value) => value switch
    {
        int i => i.ToString(CultureInfo.InvariantCulture),
        long l => l.ToString(CultureInfo.InvariantCulture),
        string s => $"\"{s}\"",
        string[] ss => "[" + string.Join(", ", ss.Select(s => $"\"{s}\"")) + "]",
        byte[] b => b.Length == 0 ? "(no bytes)" : "hex " + Convert.ToHexString(b),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "",
    };

    /// <summary>
    /// Whether the account, itself or through a group every signed-in user holds, owns the key or
    /// may write to it, delete it, change its permissions or take it over. A key that does not
    /// exist yet is judged by the nearest key above it, where the account could create it.
    /// </summary>
    public static TamperCheck CanUserTamper(RegistryHive hive, string path, string sid)
    {
        var judged = path;
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            while (true)
            {
                using var key = root.OpenSubKey(judged, RegistryKeyPermissionCheck.Default, RegistryRights.ReadPermissions);
                if (key is not null)
                {
                    var security = key.GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
                    var owner = security.GetOwner(typeof(SecurityIdentifier))?.Value;
                    var entries = security.GetAccessRules(true, true, typeof(SecurityIdentifier))
                        .Cast<RegistryAccessRule>()
                        .Where(r => r.AccessControlType == AccessControlType.Allow
                                    && (r.PropagationFlags & PropagationFlags.InheritOnly) == 0)
                        .Select(r => new AllowEntry(r.IdentityReference.Value, (int)r.RegistryRights));
                    return JudgeTamper(owner, entries, sid, judged);
                }
                var slash = judged.LastIndexOf('\\');
                if (slash < 0) return new TamperCheck(true, $"no part of {path} exists to judge");
                judged = judged[..slash];
            }
        }
        catch (Exception e) when (IsUnreadable(e) || e is InvalidOperationException)
        {
            // A key whose permissions cannot be read cannot be shown to be safe.
            return new TamperCheck(true, $"the permissions on {judged} could not be read ({e.Message})");
        }
    }

    /// <summary>Rights that let a holder change or remove a key: write, create, delete, change permissions or owner.</summary>
    private const int TamperRights = 0x0002 | 0x0004 | 0x10000 | 0x40000 | 0x80000 | 0x10000000 | 0x40000000;

    /// <summary>Groups every signed-in user holds: Everyone, Authenticated Users, Users and INTERACTIVE.</summary>
    private static readonly Dictionary<string, string> EveryoneGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        ["S-1-1-0"] = "Everyone",
        ["S-1-5-11"] = "Authenticated Users",
        ["S-1-5-32-545"] = "Users",
        ["S-1-5-4"] = "INTERACTIVE",
    };

    /// <summary>The tamper decision over a key's owner and allow entries, apart from reading them.</summary>
    internal static TamperCheck JudgeTamper(string? owner, IEnumerable<AllowEntry> entries, string sid, string keyName)
    {
        string? Who(string holder) =>
            holder.Equals(sid, StringComparison.OrdinalIgnoreCase) ? "the child's own account"
            : EveryoneGroups.TryGetValue(holder, out var group) ? group : null;

        if (owner is not null && Who(owner) is { } owns)
            return new TamperCheck(true, $"{owns} owns {keyName}, so it can change its permissions");
        foreach (var entry in entries)
        {
            if ((entry.Rights & TamperRights) != 0 && Who(entry.Sid) is { } holder)
                return new TamperCheck(true, $"{holder} may write to, delete or change the permissions of {keyName}");
        }
        return new TamperCheck(false, $"only administrators and SYSTEM can change {keyName}");
    }

    /// <summary>
    /// Creates the key when it is missing and leaves it owned by Administrators, readable by the
    /// account and writable only by Administrators and SYSTEM, with nothing inherited from above.
    /// </summary>
    public static bool EnsureSecuredKey(RegistryHive hive, string path, string sid, out string? error)
    {
        error = null;
        var where = path;
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            where = root.Name + @"\" + path;
            using (root.CreateSubKey(path, writable: true)) { }
            using var key = root.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree,
                    RegistryRights.ReadKey | RegistryRights.ChangePermissions | RegistryRights.TakeOwnership)
                ?? throw new IOException("the key could not be opened");
            var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var security = new RegistrySecurity();
            security.SetOwner(administrators);
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            foreach (var (holder, rights) in new[]
                     {
                         (new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), RegistryRights.FullControl),
                         (administrators, RegistryRights.FullControl),
                         (new SecurityIdentifier(sid), RegistryRights.ReadKey),
                     })
                security.AddAccessRule(new RegistryAccessRule(holder, rights, InheritanceFlags.ContainerInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            key.SetAccessControl(security);
            return true;
        }
        catch (Exception e) when (IsUnreadable(e) || e is ArgumentException or InvalidOperationException)
        {
            error = $"Could not secure {where}: {e.Message} Nothing was written.";
            return false;
        }
    }

    private static bool IsUnreadable(Exception e) =>
        e is SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException;
}
