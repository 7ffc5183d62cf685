namespace SafeSetup.Core;

/// <summary>How one failing check is repaired: its kind and the steps shown to the parent.</summary>
public sealed record FixGuide(FixKind Kind, IReadOnlyList<string> Steps)
{
    /// <summary>A command that performs the repair, for the copy button.</summary>
    public string? Command { get; init; }

    /// <summary>A settings URI, web address or program the repair opens.</summary>
    public string? Link { get; init; }
    public string? LinkLabel { get; init; }

    /// <summary>The Edge policies an automatic repair writes, as Remediation.Plan selects them.</summary>
    public IReadOnlyList<string>? Policies { get; init; }
}
