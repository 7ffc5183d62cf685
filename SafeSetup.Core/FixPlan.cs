using Microsoft.Win32;

namespace SafeSetup.Core;

/// <summary>
/// One policy value the fix addresses, with its live and desired values.
/// </summary>
/// <remarks>
/// A <em>change</em> rewrites a value that does not match; a <em>create</em>
/// adds a value that is missing; a <em>deletion</em> removes a value the fix
/// no longer wants; anything else is already correct.
/// </remarks>
/// <param name="Name">Policy value name, e.g. <c>DeveloperToolsAvailability</c>.</param>
/// <param name="Kind">Registry value kind (<see cref="RegistryValueKind.DWord"/> or <see cref="RegistryValueKind.String"/>).</param>
/// <param name="Desired">Value the fix writes, or <c>null</c> to remove it.</param>
/// <param name="Current">Live value, or <c>null</c> if absent.</param>
/// <param name="Target">Which hive the policy is written to.</param>
/// <param name="KeyPath">Full registry path, shown to the caller as plain text.</param>
public sealed record PlannedChange(
    string Name,
    RegistryValueKind Kind,
    object? Desired,
    object? Current,
    PolicyTarget Target,
    string KeyPath)
{
    /// <summary>What this change does to the value it addresses.</summary>
    public ChangeKind Change =>
        Desired is null ? (Current is null ? ChangeKind.AlreadyCorrect : ChangeKind.Delete)
        : Current is null ? ChangeKind.Create
        : Matches ? ChangeKind.AlreadyCorrect
        : ChangeKind.Change;

    /// <summary>True when applying the plan requires writing this value.</summary>
    public bool NeedsWrite => Change != ChangeKind.AlreadyCorrect;

    /// <summary>True when applying the plan removes this value.</summary>
    public bool IsDeletion => Change == ChangeKind.Delete;

    /// <summary>True when this write lands in <c>HKLM</c>, affecting every account.</summary>
    public bool IsMachineWrite => Target == PolicyTarget.Machine && !IsDeletion && NeedsWrite;

    /// <summary>Current value rendered for display.</summary>
    public string CurrentText => Current is null ? "not set" : Reg.Describe(Current);

    /// <summary>Desired value rendered for display.</summary>
    public string DesiredText => Desired is null ? "removed" : Reg.Describe(Desired);

    /// <summary>Where the policy lands, in words.</summary>
    public string TargetText => Target == PolicyTarget.Machine ? "all users" : "child only";

    /// <summary>The full key path, worded as the setting a parent would recognise.</summary>
    public string KeyDisplay => Target == PolicyTarget.Machine
        ? $@"HKEY_LOCAL_MACHINE\{KeyPath}"
        : $@"the child's own {KeyPath}";

    /// <summary>The setting, spelled the way the caller would read it aloud.</summary>
    public string Label
    {
        // The prefix test ignores case, matching how registry paths compare, while the slice below
        // keeps the key's own spelling.
        get
        {
            // Paths outside the Edge policy root fall back to the bare value name, since there is
            // no section to strip.
            if (!KeyPath.StartsWith(Remediation.PolicyPath + @"\", StringComparison.OrdinalIgnoreCase))
                return Name;
            // The +1 skips the backslash after "Edge", so
            // "SOFTWARE\Policies\Microsoft\Edge\Recommended" with Name "HomepageLocation" gives
            // "Recommended\HomepageLocation"; the prefix check above guarantees that backslash
            // exists.
            string section = KeyPath[(Remediation.PolicyPath.Length + 1)..];
            return $@"{section}\{Name}";
        }
    }

    /// <summary>
    /// Only same-typed int or string pairs can match; a DWord stored as another type, or any mixed
    /// pair, counts as a change so the desired value is rewritten. Strings compare
    /// case-sensitively.
    /// </summary>
    private bool Matches => (Current, Desired) switch
    {
        (int a, int b) => a == b,
        (string a, string b) => string.Equals(a, b, StringComparison.Ordinal),
        _ => false,
    };
}

/// <summary>
/// Everything the fix would do, computed without touching the machine.
/// </summary>
public sealed class FixPlan
{
    /// <summary>What the fix is aimed at.</summary>
    public required PolicyScope Scope { get; init; }

    /// <summary>The policies the fix addresses, in order.</summary>
    public required IReadOnlyList<PlannedChange> Changes { get; init; }

    /// <summary>Accounts allowed to sign into Edge.</summary>
    public required IReadOnlyList<string> Allowed { get; init; }

    /// <summary>
    /// Accounts known on this PC that can no longer sign into Edge once the fix is applied, the
    /// counterpart of Allowed.
    /// </summary>
    public required IReadOnlyList<string> LockedOut { get; init; }

    /// <summary>
    /// Empty only on an invalid plan, as built by Invalid.
    /// </summary>
    public required string Pattern { get; init; }

    /// <summary>Whether the current process can write <c>HKLM</c>.</summary>
    public required bool IsElevated { get; init; }

    /// <summary>
    /// Why the plan could not be built, or <c>null</c>.
    /// </summary>
    public string? Error { get; init; }

    /// <summary>False when the plan could not be built at all.</summary>
    public bool IsValid => Error is null;

    /// <summary>True when at least one write is required.</summary>
    public bool HasWork => Changes.Any(c => c.NeedsWrite);

    /// <summary>True when the fix removes at least one machine-wide value.</summary>
    public bool RemovesMachinePolicies => Changes.Any(c => c is { Target: PolicyTarget.Machine, IsDeletion: true });

    /// <summary>True when at least one of the writes is destined for <c>HKLM</c>.</summary>
    public bool WritesMachineWide => Changes.Any(c => c.IsMachineWrite);

    /// <summary>True when the fix writes policies the child account reads.</summary>
    public bool WritesChildAccount => Changes.Any(c => c is { Target: PolicyTarget.ChildUser, NeedsWrite: true });

    /// <summary>An empty plan carrying only an error message.</summary>
    public static FixPlan Invalid(string error) => new()
    {
        Scope = PolicyScope.User,
        Changes = Array.Empty<PlannedChange>(),
        Allowed = Array.Empty<string>(),
        LockedOut = Array.Empty<string>(),
        Pattern = string.Empty,
        IsElevated = false,
        Error = error,
    };

    /// <summary>Extra remarks worth surfacing.</summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();
}
