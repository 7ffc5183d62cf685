using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SafeSetup.Core;

/// <summary>
/// One account's own registry. Read through <see cref="Account.HiveRoot"/> while it is loaded;
/// <see cref="Open"/> loads it from the profile's NTUSER.DAT when the account is signed out, and
/// unloads it again on Dispose.
/// </summary>
public sealed class UserHive : IDisposable
{
    /// <summary>Whether the account's settings can be read from here.</summary>
    public enum Access { Readable, Denied, SignedOut }

    private readonly string? _root;
    private readonly string _sid;
    private bool _loadedHere;

    private UserHive(string sid, string? root, bool loadedHere, string? error)
    {
        _sid = sid;
        _root = root;
        _loadedHere = loadedHere;
        Error = error;
    }

    /// <summary>True when the hive can be written through <see cref="KeyPath"/>.</summary>
    public bool IsOpen => _root is not null;

    /// <summary>Why the hive could not be opened, or null.</summary>
    public string? Error { get; }

    /// <summary>SignedOut while the hive is not loaded; Denied when it is loaded but its Software key will not open from here.</summary>
    public static Access AccessTo(Account account) =>
        account.HiveRoot is null ? Access.SignedOut
        : Reg.Probe(RegistryHive.Users, account.HiveRoot + @"\Software") == Reg.Access.Denied ? Access.Denied
        : Access.Readable;

    /// <summary>The account's key under HKEY_USERS while its hive is loaded, else null.</summary>
    public static string? RootIfLoaded(Account account) => account.HiveRoot;

    /// <summary>
    /// The account's hive for writing. A hive that is already loaded is used as it is and never
    /// unloaded; a signed-out account's NTUSER.DAT is loaded under its SID, so the paths are the
    /// same either way, and unloaded again on Dispose.
    /// </summary>
    public static UserHive Open(Account account)
    {
        if (account.HiveRoot is { } loaded)
            return new UserHive(account.Sid, loaded, loadedHere: false, error: null);
        if (account.ProfilePath is null)
            return new UserHive(account.Sid, null, false,
                $"{account.Name} has never signed in, so there are no settings of theirs to load.");

        var file = Path.Combine(account.ProfilePath, "NTUSER.DAT");
        try
        {
            // Loading another account's hive needs both privileges enabled in this process's token.
            EnablePrivilege("SeBackupPrivilege");
            EnablePrivilege("SeRestorePrivilege");
            var status = RegLoadKeyW(HkeyUsers, account.Sid, file);
            if (status != 0)
                return new UserHive(account.Sid, null, false,
                    $"Could not load {account.Name}'s settings from {file}: {new Win32Exception(status).Message}");
        }
        catch (Exception e) when (e is Win32Exception or DllNotFoundException or EntryPointNotFoundException)
        {
            return new UserHive(account.Sid, null, false,
                $"Could not load {account.Name}'s settings from {file}: {e.Message}");
        }
        return new UserHive(account.Sid, account.Sid, loadedHere: true, error: null);
    }

    /// <summary>The path under HKEY_USERS of a key relative to the hive's root.</summary>
    public string KeyPath(string relative) => $@"{_root ?? _sid}\{relative}";

    /// <summary>The same key spelled from HKEY_USERS, as a .reg file names it.</summary>
    public string RegFilePath(string relative) => $@"HKEY_USERS\{_sid}\{relative}";

    public void Dispose()
    {
        if (!_loadedHere) return;
        _loadedHere = false;
        // Registry handles still open under the hive keep it from unloading; a finaliser may hold one.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        RegUnLoadKeyW(HkeyUsers, _sid);
    }

    private static readonly nint HkeyUsers = unchecked((nint)(int)0x80000003);
    private const uint TokenAdjustPrivileges = 0x0020;
    private const uint TokenQuery = 0x0008;
    private const uint SePrivilegeEnabled = 0x00000002;

    /// <summary>TOKEN_PRIVILEGES with one entry; a LUID is two DWORDs, so it sits at offset 4, not 8.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivilege
    {
        public uint Count;
        public long Luid;
        public uint Attributes;
    }

    private static void EnablePrivilege(string name)
    {
        if (!OpenProcessToken(GetCurrentProcess(), TokenAdjustPrivileges | TokenQuery, out var token))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            if (!LookupPrivilegeValueW(null, name, out var luid))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var privilege = new TokenPrivilege { Count = 1, Luid = luid, Attributes = SePrivilegeEnabled };
            // AdjustTokenPrivileges succeeds even when the privilege is not held; the load then fails with its own error.
            if (!AdjustTokenPrivileges(token, false, ref privilege, 0, 0, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            CloseHandle(token);
        }
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegLoadKeyW(nint key, string subKey, string file);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegUnLoadKeyW(nint key, string subKey);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LookupPrivilegeValueW(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TokenPrivilege state, int length, nint previous, nint returnLength);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);
}
