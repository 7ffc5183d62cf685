/*
 * Checks the Microsoft Edge lockdown policies in the registry and produces one Finding per check,
 * lazily, in a fixed order. The order is EDG001 (key exists), EDG002–EDG005 (DWORD policies),
 * EDG006 (sign-in pattern), then EDG007 and EDG011 only when a pattern exists, then EDG008, EDG009
 * and EDG010. Policy values are looked up through Resolve, which prefers HKLM and falls back to
 * the child's hive under HKEY_USERS only when UserHive reports it Readable. When the child's hive
 * cannot be read, a missing value is reported as Warn or Unknown rather than Fail, because the
 * value might be set there.
 */
using Microsoft.Win32;
using SafeSetup.Core;

namespace SafeSetup.Core.Checks;

public static class EdgePolicyChecks
{
    /// <summary>
    /// Relative to a hive root. It is opened under HKLM and HKCU directly, and under HKEY_USERS
    /// after the child's HiveRoot prefix.
    /// </summary>
    private const string PolicyPath = @"SOFTWARE\Policies\Microsoft\Edge";
    private const string RecommendedPath = @"SOFTWARE\Policies\Microsoft\Edge\Recommended";

    /// <summary>
    /// Id is the finding code, Name the registry value name, and Expected the DWORD that counts as
    /// a pass.
    /// </summary>
    private sealed record Policy(string Id, string Name, int Expected, string Title, string Why);

    /// <summary>
    /// Drives the EDG002–EDG005 loop and also supplies the names scanned for EDG009 and EDG010, so
    /// adding an entry adds a finding and extends both scans.
    /// </summary>
    private static readonly Policy[] Dwords =
    {
        new("EDG002", "BrowserGuestModeEnabled", 0,
            "Ensure Edge guest mode is disabled",
            "Guest windows carry no profile, so Family Safety filtering does not apply."),
        new("EDG003", "BrowserAddProfileEnabled", 0,
            "Ensure Edge \"Add profile\" is blocked",
            "A new, un-signed-in profile is the single most common way around the filter."),
        new("EDG004", "BrowserSignin", 2,
            "Ensure Edge sign-in is forced",
            "Value 2 forces sign-in; Edge will not browse without a signed-in profile."),
        new("EDG005", "InPrivateModeAvailability", 1,
            "Ensure Edge InPrivate is disabled",
            "Value 1 disables InPrivate windows, which bypass the filter and history."),
    };

    public static IEnumerable<Finding> Run(Inventory inv)
    {
        // EDG001: the key has to exist somewhere.
        var keyMachine = Reg.KeyExists(RegistryHive.LocalMachine, PolicyPath);
        // False when there is no child, and keyChild then short-circuits, so the null-forgiving
        // inv.Child! on the next line is never reached with a null child.
        var readableChild = inv.Child is not null && UserHive.AccessTo(inv.Child) == UserHive.Access.Readable;
        var keyChild = readableChild && Reg.KeyExists(RegistryHive.Users, $@"{inv.Child!.HiveRoot}\{PolicyPath}");
        // The key found in both places gives "HKLM and <name>'s hive". Found in neither place
        // gives null, which selects the missing-key finding below.
        var where = keyMachine && keyChild ? "HKLM and " + inv.Child!.Name + "'s hive"
                  : keyMachine ? "HKLM"
                  : keyChild ? inv.Child!.Name + "'s hive"
                  : null;

        if (where is null)
        {
            // Status, detail and remedy each re-test ChildHiveUnreadable. The remedy also branches
            // on Denied against any other unreadable state, matching the wording WhyUnreadable
            // uses.
            yield return new Finding("EDG001", "Edge policy", "Ensure the Edge policy key exists",
                ChildHiveUnreadable(inv) ? Status.Warn : Status.Fail,
                ChildHiveUnreadable(inv)
                    ? $@"No policy key in HKLM, and {WhyUnreadable(inv)}."
                    : @"No Policies\Microsoft\Edge key in HKLM or the child's hive — none of the lockdown policies are applied.")
            { Remedy = ChildHiveUnreadable(inv)
                    ? (UserHive.AccessTo(inv.Child!) == UserHive.Access.Denied
                        ? "Re-run this tool from an administrator terminal to read the child's hive, or run the fix."
                        : "Scan as an administrator, which loads the child's settings even while they are signed out, or run the fix.")
                    : @"Run the fix, import site\resources\edge-family-lockdown.reg as an administrator, or follow step 7 of the Windows guide.",
                Guide = "#registry" };
        }
        else
        {
            yield return new Finding("EDG001", "Edge policy", "Ensure the Edge policy key exists",
                Status.Pass, $@"Policies\Microsoft\Edge exists in {where}.")
            { Guide = "#registry" };
        }

        foreach (var p in Dwords)
        {
            // The "as int?" cast turns a value of any other type into null. Such a value fails the
            // comparison but still has IsSet true, so it is reported as a wrong value through
            // Reg.Describe.
            var eff = Resolve(inv, p.Name);
            var value = eff.Value as int?;
            yield return value == p.Expected
                ? new Finding(p.Id, "Edge policy", p.Title, Status.Pass,
                    $"{p.Name} = {p.Expected} ({eff.Scope}).")
                { Guide = "#registry" }
                : new Finding(p.Id, "Edge policy", p.Title,
                    eff.IsSet ? Status.Fail : ChildHiveUnreadable(inv) ? Status.Warn : Status.Fail,
                    eff.IsSet ? $"{p.Name} = {Reg.Describe(eff.Value)} ({eff.Scope}, expected {p.Expected}). {p.Why}"
                    : !ChildHiveUnreadable(inv) ? $"{p.Name} is not set. {p.Why}"
                    : $"{p.Name} is not set machine-wide, and {WhyUnreadable(inv)}.")
                { Remedy = $"Set a DWORD {p.Name} = {p.Expected} — run the fix, which writes it " +
                           "to the child's hive by default.",
                  Guide = "#registry" };
        }

        // Like the DWORD policies, HKLM wins over the child's hive. A non-string value becomes
        // null and is treated the same as unset.
        var patternPolicy = Resolve(inv, "RestrictSigninToPattern");
        var pattern = patternPolicy.Value as string;

        // Whitespace-only counts as unset. With the child's hive unreadable the result is Unknown
        // rather than Fail, because the pattern may live there.
        if (string.IsNullOrWhiteSpace(pattern) && ChildHiveUnreadable(inv))
        {
            yield return new Finding("EDG006", "Edge policy", "Ensure Edge sign-in is restricted to the child",
                Status.Unknown,
                $"RestrictSigninToPattern is not set machine-wide, and {WhyUnreadable(inv)}.")
            { Remedy = UserHive.AccessTo(inv.Child!) == UserHive.Access.Denied
                    ? "Re-run this tool from an administrator terminal to read the child's hive, or run the fix."
                    : "Scan as an administrator, which loads the child's settings even while they are signed out, or run the fix.",
              Guide = "#registry" };
        }
        else if (string.IsNullOrWhiteSpace(pattern))
        {
            yield return new Finding("EDG006", "Edge policy", "Ensure Edge sign-in is restricted to the child",
                Status.Fail, "RestrictSigninToPattern is not set, so any Microsoft account may sign into Edge.")
            { Remedy = "Set a String value RestrictSigninToPattern under HKLM\\SOFTWARE\\Policies\\Microsoft\\Edge to the child's address as a regex, e.g. child@outlook\\.com",
              Guide = "#registry" };
        }
        else
        {
            yield return new Finding("EDG006", "Edge policy", "Ensure Edge sign-in is restricted to the child",
                Status.Pass, $"RestrictSigninToPattern = \"{pattern}\".")
            { Guide = "#registry" };

            // The pattern follow-up checks run only on the pass branch. EDG007 comes first, so an
            // invalid pattern is reported before EDG011 silently stops on the same pattern.
            foreach (var f in CheckPatternMatchesChild(pattern, inv))
                yield return f;

            foreach (var f in CheckWhoElseIsLockedOut(pattern, inv))
                yield return f;
        }

        // Only HKLM is checked for this name. A copy under HKCU or the child's hive produces no
        // finding.
        var forced = Reg.Value(RegistryHive.LocalMachine, PolicyPath, "ForceBrowserSignin");
        if (forced is not null)
            yield return new Finding("EDG008", "Edge policy", "Ensure no Chrome-only policy names are used",
                Status.Warn, $"ForceBrowserSignin = {Reg.Describe(forced)} is present. Edge ignores this name.")
            { Remedy = "Delete ForceBrowserSignin and rely on BrowserSignin = 2, which is the Edge policy.",
              Guide = "#registry" };

        // Collects every tracked policy name that also has a value under the Recommended subkey
        // and reports them together in one Fail.
        var recommended = Dwords.Select(p => p.Name)
            .Concat(new[] { "RestrictSigninToPattern" })
            .Where(n => Reg.Value(RegistryHive.LocalMachine, RecommendedPath, n) is not null)
            .ToList();
        if (recommended.Count > 0)
            yield return new Finding("EDG009", "Edge policy", "Ensure the policies are mandatory, not recommended",
                Status.Fail, $"Found under the Recommended subkey: {string.Join(", ", recommended)}.")
            { Remedy = @"Values under HKLM\SOFTWARE\Policies\Microsoft\Edge\Recommended are only defaults — the user can change them back. Move them to HKLM\SOFTWARE\Policies\Microsoft\Edge.",
              Guide = "#registry" };

        // EDG010: policies set under HKCU for the current user, and whether
        // an HKLM value masks them.
        var mineOnly = Dwords.Select(p => p.Name)
            .Concat(new[] { "RestrictSigninToPattern" })
            .Where(n => Reg.Value(RegistryHive.CurrentUser, PolicyPath, n) is not null)
            .ToList();
        // HKCU here is the account running the tool, which need not be the child.
        if (mineOnly.Count > 0)
        {
            // Names present in both HKCU and HKLM. Any overlap turns the Info finding into a Warn
            // that lists only those names.
            var overridden = mineOnly.Where(n => Reg.Value(RegistryHive.LocalMachine, PolicyPath, n) is not null).ToList();
            yield return overridden.Count == 0
                ? new Finding("EDG010", "Edge policy", "Ensure per-user policies are not masked by machine-wide ones",
                    Status.Info,
                    $"Set under HKCU for the current user: {string.Join(", ", mineOnly)}. No HKLM value overrides them.")
                { Guide = "#registry" }
                : new Finding("EDG010", "Edge policy", "Ensure per-user policies are not masked by machine-wide ones",
                    Status.Warn,
                    $"Set in both hives: {string.Join(", ", overridden)}. Edge applies the HKLM value and ignores HKCU.")
                { Remedy = @"Machine-wide policies take precedence over per-user ones, so editing the HKCU copy has no effect while the HKLM value exists. Keep the policy in one hive to avoid confusion.",
                  Guide = "#registry" };
        }
    }

    /// <summary>The value Edge would read for this policy, and where it came from.</summary>
    internal readonly record struct Effective(object? Value, string Scope)
    {
        /// <summary>
        /// Only the value decides IsSet. Resolve pairs a null value with the scope "not set".
        /// </summary>
        public bool IsSet => Value is not null;
    }

    /// <remarks>Machine-wide wins over per-user; the child's hive is read only
    /// when it is readable.</remarks>
    internal static Effective Resolve(Inventory inv, string name)
    {
        // An HKLM value returns at once, so a conflicting per-user value in the child's hive is
        // never read or reported here.
        if (Reg.Value(RegistryHive.LocalMachine, PolicyPath, name) is { } m)
            return new Effective(m, "machine-wide");

        // The child's hive is opened as HiveRoot followed by PolicyPath under HKEY_USERS, only
        // after the access check passes.
        if (inv.Child is { } child && UserHive.AccessTo(child) == UserHive.Access.Readable &&
            Reg.Value(RegistryHive.Users, $@"{child.HiveRoot}\{PolicyPath}", name) is { } u)
            return new Effective(u, $"per-user for {child.Name}");

        return new Effective(null, "not set");
    }

    /// <summary>
    /// False when there is no child. True for every access state other than Readable, which
    /// includes Denied.
    /// </summary>
    private static bool ChildHiveUnreadable(Inventory inv) =>
        inv.Child is not null && UserHive.AccessTo(inv.Child) != UserHive.Access.Readable;

    /// <summary>
    /// Callers reach this only after ChildHiveUnreadable returned true, so inv.Child is non-null.
    /// Any state other than Denied is worded as the child being signed out.
    /// </summary>
    private static string WhyUnreadable(Inventory inv) =>
        UserHive.AccessTo(inv.Child!) == UserHive.Access.Denied
            ? $"{inv.Child!.Name}'s hive needs administrator rights to read"
            : $"{inv.Child!.Name} is signed out so their hive could not be read";

    /// <summary>
    /// EDG007: the restriction names one specific account, so a typo or a stale
    /// address locks the child out of Edge entirely.
    /// </summary>
    private static IEnumerable<Finding> CheckPatternMatchesChild(string pattern, Inventory inv)
    {
        // Null either when there is no child or when the child's Microsoft account is unknown.
        // Both lead to the Unknown finding below.
        var address = inv.Child?.MicrosoftAccount;

        System.Text.RegularExpressions.Regex? rx;
        string? error = null;
        // Case-sensitive matching with a one-second timeout. A malformed pattern throws
        // ArgumentException, whose message is kept for the Fail detail.
        try { rx = new System.Text.RegularExpressions.Regex(pattern,
                  System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1)); }
        catch (ArgumentException e) { rx = null; error = e.Message; }

        if (rx is null)
        {
            yield return new Finding("EDG007", "Edge policy", "Ensure the sign-in pattern matches the child's account",
                Status.Fail, $"RestrictSigninToPattern is not a valid regular expression: {error}")
            { Remedy = @"Escape dots as \. and re-check the pattern. In a .reg file each backslash is doubled, so child@outlook.com is written ""child@outlook\\.com"".",
              Guide = "#registry" };
            // An invalid pattern ends EDG007 here, and no match test is attempted.
            yield break;
        }

        if (address is null)
        {
            yield return new Finding("EDG007", "Edge policy", "Ensure the sign-in pattern matches the child's account",
                Status.Unknown, "The child's Microsoft account address is unknown, so the pattern cannot be tested.")
            { Remedy = "Verify by hand that the pattern matches the address the child signs into Edge with.",
              Guide = "#registry" };
            yield break;
        }

        bool? match;
        // A timeout is mapped to null, which yields a Warn instead of a pass or fail verdict.
        try { match = rx.IsMatch(address); }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { match = null; }

        if (match is null)
        {
            yield return new Finding("EDG007", "Edge policy", "Ensure the sign-in pattern matches the child's account",
                Status.Warn, "The pattern took too long to evaluate; Edge may behave unpredictably with it.")
            { Remedy = "Simplify the pattern to a literal address with escaped dots.", Guide = "#registry" };
            yield break;
        }

        yield return match.Value
            ? new Finding("EDG007", "Edge policy", "Ensure the sign-in pattern matches the child's account",
                Status.Pass, $"Pattern matches {address}.")
              { Guide = "#registry" }
            : new Finding("EDG007", "Edge policy", "Ensure the sign-in pattern matches the child's account",
                Status.Fail, $"Pattern \"{pattern}\" does not match the child's account {address}.")
              { Remedy = @"With BrowserSignin = 2 and a non-matching pattern the child cannot sign into Edge at all. Set the pattern to their exact address with escaped dots, starting with (?i) so that capitals do not matter (Microsoft accounts are not case-sensitive, but the pattern is), e.g. (?i)^" +
                         System.Text.RegularExpressions.Regex.Escape(address) + "$ — or re-run the fix, which writes it that way.",
                Guide = "#registry" };
    }

    /// <summary>
    /// EDG011: one RestrictSigninToPattern applies to every Microsoft account
    /// that tries to sign into Edge on this PC, not just the child's. On a PC
    /// the child only uses that is the point, but on a PC shared by the family
    /// the lockdown turns away every other account known to have signed in on it.
    /// </summary>
    private static IEnumerable<Finding> CheckWhoElseIsLockedOut(string pattern, Inventory inv)
    {
        // Reads HKLM only, unlike Resolve. A pattern or forced sign-in set just in the child's
        // hive is treated as affecting nobody else.
        var browserSignin = Reg.Dword(RegistryHive.LocalMachine, PolicyPath, "BrowserSignin");
        var restricts = Reg.Str(RegistryHive.LocalMachine, PolicyPath, "RestrictSigninToPattern");

        // Without forced sign-in and a machine-wide pattern, Edge turns nobody away.
        if (browserSignin is not 2 || restricts is null)
        {
            // The first message is used when both values are absent. The second is used when
            // exactly one of them is missing.
            yield return new Finding("EDG011", "Edge policy", "Ensure no other account is locked out of Edge",
                Status.Pass,
                restricts is null && browserSignin is not 2
                    ? "The lockdown is scoped to the child's own account, so no other user of this PC is affected."
                    : "No machine-wide sign-in restriction is in force, so no other user of this PC is affected.")
            { Guide = "#registry" };
            yield break;
        }

        System.Text.RegularExpressions.Regex? rx;
        // Reaching here means the HKLM pattern exists, which is the same string Resolve gave
        // EDG007. An invalid pattern is therefore already reported, and this check yields nothing.
        try { rx = new(restricts, System.Text.RegularExpressions.RegexOptions.None, TimeSpan.FromSeconds(1)); }
        catch (ArgumentException) { yield break; } // EDG007 has already reported it.

        var locked = new List<string>();
        // The child's own address is skipped case-insensitively. With no child, Equals(null) is
        // false, so every identity is tested.
        foreach (var who in inv.KnownIdentities)
        {
            if (who.Equals(inv.Child?.MicrosoftAccount, StringComparison.OrdinalIgnoreCase)) continue;
            // A timeout on any single identity abandons EDG011 entirely, and no finding is
            // yielded.
            try { if (!rx.IsMatch(who)) locked.Add(who); }
            catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { yield break; }
        }

        // The remedy widens the pattern with only the first locked account. It substitutes a
        // placeholder address when the child's is unknown, giving for example
        // (?i)^(child@outlook\.com|x@y\.com)$.
        yield return locked.Count == 0
            ? new Finding("EDG011", "Edge policy", "Ensure no other account is locked out of Edge",
                Status.Pass, "Every account that has signed in on this PC either matches the pattern or is the child's.")
              { Guide = "#registry" }
            : new Finding("EDG011", "Edge policy", "Ensure no other account is locked out of Edge",
                Status.Warn, $"With BrowserSignin = 2, these accounts cannot sign into Edge on this PC: {string.Join(", ", locked)}.")
            { Remedy = $"Intended on a PC used only by the child. If one of these is yours, widen the pattern to include it, e.g. (?i)^({System.Text.RegularExpressions.Regex.Escape(inv.Child?.MicrosoftAccount ?? "child@outlook.com")}|{System.Text.RegularExpressions.Regex.Escape(locked[0])})$ — or re-run the fix with --allow {locked[0]}.",
              Guide = "#registry" };
    }
}
