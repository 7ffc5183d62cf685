namespace SafeSetup.Core.Watchdog;

/// <summary>What the watchdog options ask for.</summary>
public enum WatchdogAction
{
    Install,
    Remove,
}
