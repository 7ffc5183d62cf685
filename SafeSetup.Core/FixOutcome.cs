namespace SafeSetup.Core;

/// <summary>
/// The result of a fix.
/// </summary>
/// <param name="Status">Where the fix stands.</param>
/// <param name="BackupPath">Where the backup was written, or <c>null</c> if none was taken.</param>
/// <param name="Message">One-line summary.</param>
public sealed record FixOutcome(FixStatus Status, string? BackupPath, string Message)
{
    /// <summary>True when the fix was applied, with or without a pending restart.</summary>
    public bool Succeeded => Status is FixStatus.Applied or FixStatus.AppliedNeedsRestart;
}
