using System.Collections.Generic;

namespace SafeSetup.Core.Watchdog;

/// <summary>What NextDnsWatchdog.Apply did, with the undo script it wrote and its log.</summary>
public sealed record WatchdogOutcome(
    bool Succeeded,
    string Message,
    string? UndoPath,
    IReadOnlyList<string> Log);
