namespace SafeSetup.Core;

/// <summary>One audited check. Detail is plain language as written; Remedy is honest about what fixing it needs.</summary>
public sealed record Finding(
    string Id,
    string Category,
    string Title,
    Status Status,
    string Detail)
{
    /// <summary>
    /// Optional, unlike the positional members, so a finding may carry no remedy or guide.
    /// </summary>
    public string? Remedy { get; init; }
    public string? Guide { get; init; }

    /// <summary>
    /// One local command that performs this check's remedy, when one exists.
    /// </summary>
    public string? Command { get; init; }

    /// <summary>
    /// The scope that owns this finding's remedied value, when one does.
    /// </summary>
    public SettingScope? Scope { get; init; }
}
