/*
 * Holds the data for enabling or disabling SSH: a plan carries the requested action, current
 * state, steps, elevation, optional key and administrators, notes and warnings, while an outcome
 * reports success, message, log, optional undo path and hints.
 */
using System.Security.Principal;

namespace SafeSetup.Core.Remote;

/// <summary>What the SSH options ask for.</summary>
public enum SshAction
{
    Enable,
    Disable,
}

public sealed record SshStep(string Id, string Title, string Detail, bool Needed);

public sealed class SshPlan
{
    public required SshAction Action { get; init; }
    public required SshState State { get; init; }
    public required IReadOnlyList<SshStep> Steps { get; init; }
    public required bool IsElevated { get; init; }
    public PublicKey? Key { get; init; }
    public IReadOnlyList<Account> Administrators { get; init; } = [];
    public string? Error { get; init; }
    public IReadOnlyList<string> Notes { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// A plan is valid exactly when Error is null.
    /// </summary>
    public bool IsValid => Error is null;
    /// <summary>
    /// True only if at least one step is Needed, so plans from Invalid, with no steps, report no
    /// work.
    /// </summary>
    public bool HasWork => Steps.Any(s => s.Needed);

    public static SshPlan Invalid(SshAction action, SshState state, bool elevated, string error)
        => new() { Action = action, State = state, Steps = [], IsElevated = elevated, Error = error };
}

public sealed record SshOutcome(
    bool Succeeded,
    string Message,
    string? UndoPath,
    IReadOnlyList<string> Log,
    bool RestartNeeded = false)
{
    public IReadOnlyList<string> ConnectHints { get; init; } = [];
}
