using System.Globalization;
using PlanStep = SafeSetup.Core.Remote.SshStep;

namespace SafeSetup.Core.Watchdog;

/// <summary>What the watchdog options ask for.</summary>
public enum WatchdogAction
{
    Install,
    Remove,
}

/// <summary>The watchdog task as Task Scheduler has it now, and the last line of its own log.</summary>
public sealed record WatchdogState(
    bool Readable,
    string? ReadError,
    bool Exists,
    bool Enabled,
    bool RunsAsSystem,
    bool Current,
    string? Interval,
    bool? ReadableByUsers,
    DateTime? LastRun,
    int? LastResult,
    DateTime? NextRun,
    string? Xml,
    string? LastLogLine)
{
    /// <summary>
    /// The task exists, runs this version's script as SYSTEM every five minutes, is enabled, and
    /// is not known to be hidden from standard users.
    /// </summary>
    public bool Healthy => Exists && Current && Enabled && RunsAsSystem
        && Interval == NextDnsWatchdog.IntervalIso && ReadableByUsers != false;

    /// <summary>What the watchdog last did, from its log, which it writes only when it acts; null when it never has.</summary>
    public string? LastAction =>
        LastLogLine is not { Length: > 0 } line ? null
        : line.Length > 20 && DateTime.TryParseExact(line[..19], "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out var at)
            ? $"{line[20..].Trim().TrimEnd('.')} ({at:yyyy-MM-dd HH:mm})."
            : line;
}

/// <summary>Everything --watchdog or --remove-watchdog would do, worked out before anything changes.</summary>
public sealed class WatchdogPlan
{
    public required WatchdogAction Action { get; init; }
    public required WatchdogState State { get; init; }
    public required bool IsElevated { get; init; }
    public required IReadOnlyList<PlanStep> Steps { get; init; }
    public string? Error { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = [];

    public bool IsValid => Error is null;
    public bool HasWork => Steps.Any(s => s.Needed);

    /// <summary>The script the task runs, shown before anything is registered.</summary>
    public string Script => NextDnsWatchdog.Script;
}
