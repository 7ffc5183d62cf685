using System.Runtime.InteropServices;

namespace SafeSetup.Core.Native;

/// <summary>
/// The Windows Security Center antivirus health provider.
/// </summary>
/// <remarks>
/// Declared raw, against <c>wscapi.dll</c>'s <c>WscGetSecurityProviderHealth</c>.
/// </remarks>
internal static class Wsc
{
    /// <summary><c>WSC_SECURITY_PROVIDER_ANTIVIRUS</c>.</summary>
    private const uint ProviderAntivirus = 0x00000004;

    /// <summary>The native <c>WSC_SECURITY_PROVIDER_HEALTH</c> values.</summary>
    /// <remarks>
    /// <c>Snooze</c> is the notification-snoozed state.
    /// </remarks>
    internal enum Health
    {
        /// <summary>
        /// These members keep their implicit values of 0 to 3, matching the native enum, because
        /// the native value is cast straight to this type.
        /// </summary>
        Good,
        NotMonitored,
        Poor,
        Snooze
    }

    [DllImport("wscapi.dll")]
    private static extern int WscGetSecurityProviderHealth(uint providers, out uint health);

    /// <summary>
    /// The antivirus provider's health, or <see langword="null"/> where the call fails, answers a value outside the
    /// known set, or is unavailable.
    /// </summary>
    /// <remarks>
    /// Unavailable collapses into null rather than throwing: <c>wscapi.dll</c> or its export may be missing.
    /// </remarks>
    public static Health? AntivirusHealth()
    {
        try
        {
            int status = WscGetSecurityProviderHealth(ProviderAntivirus, out uint health);
            if (status != 0)
            {
                return null;
            }

            // The native value is checked against the defined members before the cast, so an
            // out-of-range health value returns null instead of an undefined enum value.
            return Enum.IsDefined((Health)health) ? (Health)health : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return null;
        }
    }
}
