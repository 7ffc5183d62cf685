using System.Collections.Generic;

namespace SafeSetup.Core.Watchdog;

/// <summary>Outcome of a TenMinuteWatchdog wait.</summary>
public sealed record WatchdogOutcome(
    bool Succeeded,
    string Message,
    string? UndoPath,
    IReadOnlyList<string> Log);
