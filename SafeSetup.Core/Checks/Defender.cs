/*
 * Reads antivirus state from the local machine registry through Reg. Products lists the antivirus
 * providers registered under Security Center, and Setting and Timestamp read Defender values. For
 * DWORD settings, a policy value takes precedence over the live one. Age turns a past time into
 * short wording for messages.
 */
namespace SafeSetup.Core.Checks;

/// <summary>
/// Microsoft Defender Antivirus and the products that replace it.
/// </summary>
internal static class Defender
{
    private const string Live = @"SOFTWARE\Microsoft\Windows Defender";
    private const string Policy = @"SOFTWARE\Policies\Microsoft\Windows Defender";
    private const string SecurityCenterAv = @"SOFTWARE\Microsoft\Security Center\Provider\Av";
    private const string DefenderProvider = "{D68DDC3A-831F-4fae-9E44-DA132C1ACF46}";

    /// <summary>Every antivirus product registered with Security Center, including third-party ones.</summary>
    public static List<Product> Products()
    {
        List<Product> found = [];
        // Each subkey is one provider ID, and entries without a display name are skipped.
        foreach (string id in Reg.SubKeys(Microsoft.Win32.RegistryHive.LocalMachine, SecurityCenterAv))
        {
            string key = $@"{SecurityCenterAv}\{id}";
            string? name = Reg.Str(Microsoft.Win32.RegistryHive.LocalMachine, key, "DISPLAYNAME");
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }

            // A missing STATE reads as 0, which makes both Enabled and SignaturesOutOfDate false.
            // IsDefender is set when the ID matches DefenderProvider or the name contains
            // "Defender", ignoring case.
            found.Add(new Product(name, Reg.Dword(Microsoft.Win32.RegistryHive.LocalMachine, key, "STATE") ?? 0,
                              id.Equals(DefenderProvider, StringComparison.OrdinalIgnoreCase) ||
                              name.Contains("Defender", StringComparison.OrdinalIgnoreCase)));
        }

        return found;
    }

    internal sealed record Product(string Name, int State, bool IsDefender)
    {
        /// <summary>
        /// These are bit tests on State; for example, State 0x1010 has both bits set, so Describe
        /// gives "(on, definitions out of date)".
        /// </summary>
        public bool Enabled => (State & 0x1000) != 0;
        public bool SignaturesOutOfDate => (State & 0x10) != 0;
        public string Describe => !Enabled ? $"{Name} (not running)"
                                  : SignaturesOutOfDate ? $"{Name} (on, definitions out of date)" : $"{Name} (on)";
    }

    public static bool IsInstalled => Reg.KeyExists(Microsoft.Win32.RegistryHive.LocalMachine, Live);

    /// <summary>Managed value first — policy outranks the live default.</summary>
    public static int? Setting(string subkey, string name) =>
        Reg.Dword(Microsoft.Win32.RegistryHive.LocalMachine, Join(Policy, subkey), name)
        ?? Reg.Dword(Microsoft.Win32.RegistryHive.LocalMachine, Join(Live, subkey), name);

    /// <summary>Signature timestamps are FILETIMEs stored as binary values.</summary>
    public static DateTime? Timestamp(string subkey, string name)
    {
        // Needs at least 8 bytes for an Int64, of which only the first 8 are used, read in the
        // machine's byte order. Only the live key is read here, not the policy key.
        if (Reg.Value(Microsoft.Win32.RegistryHive.LocalMachine, Join(Live, subkey), name) is not byte[] bytes || bytes.Length < 8)
        {
            return null;
        }

        try
        {
            return DateTime.FromFileTimeUtc(BitConverter.ToInt64(bytes, 0)).ToLocalTime();
        }
        catch (ArgumentOutOfRangeException)
        {
            // Values outside the FILETIME range that DateTime accepts give null instead of
            // throwing.
            return null;
        }
    }

    /// <summary>Age in whole days.</summary>
    public static string Age(DateTime when)
    {
        // Floor rounds partial days down, so 36 hours ago gives 1, "yesterday"; future times give
        // zero or fewer days and read "today".
        int days = (int)Math.Floor((DateTime.Now - when).TotalDays);
        return days <= 0 ? "today" : days == 1 ? "yesterday" : $"{days} days ago";
    }

    /// <summary>
    /// An empty subkey addresses the root key itself.
    /// </summary>
    private static string Join(string root, string subkey) => string.IsNullOrEmpty(subkey) ? root : $@"{root}\{subkey}";
}
