/*
 * Builds the account picture that an audit works from. Gather first collects local users, turns
 * each name into a SID and reads administrator membership once. It then merges in profile folders
 * from the registry, keyed case-insensitively by the same SID, so a profile with no local user
 * still becomes an account. Next it adds loaded hives, cached Microsoft addresses and
 * family-managed flags to every account, and classifies each one last. ResolveChild then picks one
 * account from the finished list, and the caller stores that choice in Child.
 */
using System.Security.Principal;
using Microsoft.Win32;
using SafeSetup.Core.Native;

namespace SafeSetup.Core;

/// <summary>
/// One pass over who is on this machine and which Microsoft addresses Windows has cached:
/// the picture the audit reasons from.
/// </summary>
public sealed class Inventory
{
    private const string ProfileList = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";
    private const string IdentityStore = @"SOFTWARE\Microsoft\IdentityStore\Cache";
    private const string LogonCache = @"SOFTWARE\Microsoft\IdentityStore\LogonCache";
    /// <summary>
    /// Each subkey name under this path is read as the SID of a family-managed account.
    /// </summary>
    public const string ParentalControls = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Parental Controls\Users";

    public required List<Account> Accounts { get; init; }
    public required List<string> KnownIdentities { get; init; }
    public required bool IsElevated { get; init; }
    public required string MachineName { get; init; }
    public required string CurrentUserSid { get; init; }

    /// <summary>The one account this run audits; null when none could be picked.</summary>
    public Account? Child { get; set; }

    /// <summary>Whether this run can read the account's folders: it is elevated, or the account is the current user.</summary>
    public bool CanSeeFoldersOf(Account account) =>
        IsElevated || account.Sid.Equals(CurrentUserSid, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The dictionary is keyed by SID and ignores case, so a profile entry for an existing local
    /// user updates that user instead of adding a duplicate.
    /// </summary>
    public static Inventory Gather()
    {
        var administrators = NetApi.AdministratorSids();
        var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);

        foreach (var user in NetApi.LocalUsers())
        {
            // Users whose names cannot be translated to a SID are dropped entirely.
            var sid = ResolveSid(user.Name);
            if (sid is null) continue;
            accounts[sid] = new Account
            {
                Name = user.Name, Sid = sid, Rid = RidOf(sid), FullName = user.FullName,
                IsDisabled = user.Disabled, PasswordNotRequired = user.PasswordNotRequired,
                IsAdministrator = administrators.Contains(sid)
            };
        }
        // ProfileList subkeys are SIDs. Only the S-1-5-21- and S-1-12-1- prefixes are kept, and
        // every other profile is skipped.
        foreach (var sid in Reg.SubKeys(RegistryHive.LocalMachine, ProfileList))
        {
            if (!IsHumanSid(sid)) continue;
            var path = Reg.Str(RegistryHive.LocalMachine, $@"{ProfileList}\{sid}", "ProfileImagePath");
            if (!accounts.TryGetValue(sid, out var account))
            {
                // The name falls back from the translated SID to the profile's last folder, then
                // to the raw SID. Trimming the trailing backslash matters, since GetFileName of a
                // path ending in a backslash returns an empty string.
                account = new Account { Name = ResolveName(sid) ?? Path.GetFileName(path?.TrimEnd('\\')) ?? sid, Sid = sid, Rid = RidOf(sid), IsAdministrator = administrators.Contains(sid) };
                accounts[sid] = account;
            }
            account.ProfilePath = path;
        }

        // HKEY_USERS subkey names are the SIDs whose hives are loaded, so HiveRoot is the SID
        // itself, or null when that hive is not loaded.
        var loadedHives = Reg.SubKeys(RegistryHive.Users, "").ToHashSet(StringComparer.OrdinalIgnoreCase);
        var identities = ReadLogonCache();
        var parentalSids = Reg.SubKeys(RegistryHive.LocalMachine, ParentalControls).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var account in accounts.Values)
        {
            account.MicrosoftAccount = ResolveMicrosoftAccount(account, identities, out var denied);
            account.IdentityLookupDenied = denied;
            account.HiveLoaded = loadedHives.Contains(account.Sid);
            account.HiveRoot = account.HiveLoaded ? account.Sid : null;
            account.IsFamilyManaged = parentalSids.Contains(account.Sid);
            // Classification must come after the address lookup above, because ClassifyAccount
            // reads MicrosoftAccount.
            account.Kind = ClassifyAccount(account);
        }
        // OrderBy on a bool puts false first, so non-built-in accounts are listed before built-in
        // ones, and each group is sorted by name.
        return new Inventory
        {
            Accounts = accounts.Values.OrderBy(a => a.IsBuiltIn).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList(),
            KnownIdentities = identities.Select(i => i.Address).OrderBy(a => a, StringComparer.OrdinalIgnoreCase).ToList(),
            IsElevated = IsRunningElevated(),
            MachineName = Environment.MachineName,
            CurrentUserSid = CurrentSid()
        };
    }

    /// <summary>
    /// The child account a run audits, in order: <c>--child</c> names one exactly
    /// (account name, unqualified name, SID, Microsoft address or full name), else the sole
    /// family-managed account, else the sole eligible account. Null when no confident choice exists.
    /// </summary>
    public Account? ResolveChild(string? requested)
    {
        // An explicit request never falls back to automatic picking: if no account matches any of
        // the five forms, the result is null. The first match in list order wins.
        if (!string.IsNullOrWhiteSpace(requested))
            return Accounts.FirstOrDefault(a =>
                a.Name.Equals(requested, StringComparison.OrdinalIgnoreCase)
                || Unqualified(a.Name).Equals(Unqualified(requested), StringComparison.OrdinalIgnoreCase)
                || a.Sid.Equals(requested, StringComparison.OrdinalIgnoreCase)
                || a.MicrosoftAccount?.Equals(requested, StringComparison.OrdinalIgnoreCase) == true
                || a.FullName?.Equals(requested, StringComparison.OrdinalIgnoreCase) == true);

        // Exactly one enabled managed account is required. Two or more fall through to the
        // candidate rules below.
        var managed = Accounts.Where(a => a.IsFamilyManaged && !a.IsDisabled).ToList();
        if (managed.Count == 1) return managed[0];

        // Otherwise an enabled, non-built-in, non-administrator account with a profile,
        // preferring a single Microsoft-backed one.
        var candidates = Accounts.Where(a => !a.IsBuiltIn && !a.IsDisabled && !a.IsAdministrator && a.ProfilePath is not null).ToList();
        // With one Microsoft-backed candidate and two local ones, the Microsoft one is chosen.
        // With two Microsoft-backed candidates the result is null. With none, the result is a
        // candidate only when exactly one exists.
        var microsoftBacked = candidates.Where(a => a.IsMicrosoftAccount).ToList();
        if (microsoftBacked.Count == 1) return microsoftBacked[0];
        if (microsoftBacked.Count == 0 && candidates.Count == 1) return candidates[0];
        return null;
    }

    /// <summary>DOMAIN\name → name; a requested MACHINE\name matches the local account.</summary>
    private static string Unqualified(string name) =>
        name.LastIndexOf('\\') is >= 0 and var i ? name[(i + 1)..] : name;

    /// <summary>
    /// A missing AuthenticatingAuthority is stored as an empty string, which never counts as a
    /// Microsoft account.
    /// </summary>
    private sealed record CachedIdentity(string Address, string? DisplayName, string Authority)
    {
        public bool IsMicrosoftAccount =>
            Authority.Equals("MicrosoftAccount", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Only these two SID prefixes are treated as people. The same prefixes filter profiles and
    /// mark Entra accounts.
    /// </summary>
    private static bool IsHumanSid(string sid) =>
        sid.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)
        || sid.StartsWith("S-1-12-1-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Entra by SID prefix; a Microsoft account when an address was found for it or LSA
    /// reports one; otherwise local.
    /// </summary>
    private static AccountKind ClassifyAccount(Account account)
    {
        // The Entra test comes first. LSA is queried only when no cached address was found.
        if (account.Sid.StartsWith("S-1-12-1-", StringComparison.OrdinalIgnoreCase))
            return AccountKind.Entra;
        if (account.MicrosoftAccount is not null)
            return AccountKind.MicrosoftAccount;
        return LsaLookup.IsMicrosoftAccount(LsaLookup.Query(account.Sid))
            ? AccountKind.MicrosoftAccount
            : AccountKind.Local;
    }

    /// <summary>The addresses Windows has in its logon cache, one entry per address.</summary>
    private static List<CachedIdentity> ReadLogonCache()
    {
        // Keyed by address and ignoring case. TryAdd keeps the first entry seen, so a later
        // duplicate under another node or mapping never replaces it.
        var names = new Dictionary<string, CachedIdentity>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in Reg.SubKeys(RegistryHive.LocalMachine, LogonCache))
        {
            foreach (var mapping in new[] { "Sid2Name", "Name2Sid" })
            {
                var branch = $@"{LogonCache}\{node}\{mapping}";
                foreach (var key in Reg.SubKeys(RegistryHive.LocalMachine, branch))
                {
                    var path = $@"{branch}\{key}";
                    var address = Reg.Str(RegistryHive.LocalMachine, path, "IdentityName");
                    // Values without an '@' are not addresses and are skipped.
                    if (string.IsNullOrWhiteSpace(address) || !address.Contains('@')) continue;
                    names.TryAdd(address, new CachedIdentity(address,
                        Reg.Str(RegistryHive.LocalMachine, path, "DisplayName"),
                        Reg.Str(RegistryHive.LocalMachine, path, "AuthenticatingAuthority") ?? string.Empty));
                }
            }
        }
        return names.Values.ToList();
    }

    /// <summary>
    /// The address Windows has cached for this account: from the account's identity cache,
    /// else a unique cached Microsoft address matching its full name or its name.
    /// </summary>
    private static string? ResolveMicrosoftAccount(
        Account account, List<CachedIdentity> identities, out bool denied)
    {
        denied = false;
        // Entra accounts never get an address from here, which leaves their classification to the
        // SID prefix.
        if (account.Sid.StartsWith("S-1-12-1-", StringComparison.OrdinalIgnoreCase)) return null;

        // The SID appears twice in this path: the account's store, then its own identity cache
        // inside it.
        var cacheKey = $@"{IdentityStore}\{account.Sid}\IdentityCache\{account.Sid}";
        var owned = Reg.Str(RegistryHive.LocalMachine, cacheKey, "UserName");
        if (owned?.Contains('@') == true) return owned;
        var cache = $@"{IdentityStore}\{account.Sid}";
        // Denied means one of the account's keys could not be read. It is cleared again below
        // whenever a unique name match supplies an address, so it stays true only when no address
        // was found.
        if (Reg.Probe(RegistryHive.LocalMachine, cacheKey) == Reg.Access.Denied
            || Reg.Probe(RegistryHive.LocalMachine, cache) == Reg.Access.Denied) denied = true;

        var microsoft = identities.Where(i => i.IsMicrosoftAccount).ToList();
        if (!string.IsNullOrWhiteSpace(account.FullName))
        {
            // The full name must equal a cached display name, ignoring case, and exactly one
            // Microsoft identity may match.
            var byName = microsoft.Where(i => string.Equals(i.DisplayName, account.FullName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count == 1) { denied = false; return byName[0].Address; }
        }
        var local = Unqualified(account.Name);
        // Names shorter than three characters are not tried. Otherwise the part before '@' only
        // has to start with the name, so "sam" would match an address beginning "samuel".
        if (local.Length >= 3)
        {
            var byMailName = microsoft.Where(i => i.Address.Split('@')[0].StartsWith(local, StringComparison.OrdinalIgnoreCase)).ToList();
            if (byMailName.Count == 1) { denied = false; return byMailName[0].Address; }
        }
        // An address is never invented: without a unique match there is none.
        return null;
    }

    /// <summary>
    /// The name is qualified with the machine name, so only a local account resolves. Any failure
    /// yields null.
    /// </summary>
    private static string? ResolveSid(string accountName)
    {
        try { return new NTAccount(Environment.MachineName, accountName).Translate(typeof(SecurityIdentifier)).Value; }
        catch (Exception e) when (e is IdentityNotMappedException or SystemException) { return null; }
    }

    /// <summary>
    /// Translate returns a qualified DOMAIN\name form, which is why callers pass it through
    /// Unqualified.
    /// </summary>
    internal static string? ResolveName(string sid)
    {
        try { return new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value; }
        catch (Exception e) when (e is IdentityNotMappedException or SystemException) { return null; }
    }

    /// <summary>
    /// The RID is the last dash-separated part, so "S-1-5-21-…-1001" gives 1001. A SID with no dash
    /// or a non-numeric tail gives 0.
    /// </summary>
    private static int RidOf(string sid) =>
        sid.LastIndexOf('-') is >= 0 and var i && int.TryParse(sid[(i + 1)..], out var rid) ? rid : 0;

    /// <summary>
    /// An empty result means no current SID, so CanSeeFoldersOf then depends only on IsElevated.
    /// </summary>
    private static string CurrentSid()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User?.Value ?? string.Empty;
    }

    /// <summary>
    /// The check uses the current token's groups, so it reports whether this run holds the
    /// administrator role.
    /// </summary>
    private static bool IsRunningElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
