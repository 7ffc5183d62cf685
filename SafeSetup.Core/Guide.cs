namespace SafeSetup.Core;

/// <summary>
/// The printed Windows guide: its address, and a label for each section anchor.
/// </summary>
public static class Guide
{
    /// <summary>
    /// Anchors from Labels are appended directly to this address, so it must not end in a fragment
    /// or query.
    /// </summary>
    public const string WindowsGuideUrl = "https://safesetup.net/guides/windows.html";

    /// <summary>Every anchor the fixes point at, with a label for the repair pane's link.
    /// An anchor missing here falls back to "Windows guide" rather than a wrong page.</summary>
    private static readonly Dictionary<string, string> Labels = new(StringComparer.OrdinalIgnoreCase)
    {
        ["#how"] = "How parental controls work",
        ["#account"] = "Step 1: Create the child's account",
        ["#standard"] = "Step 2: Make the child a Standard user",
        ["#filters"] = "Step 3: Set the content filters",
        ["#age"] = "Step 4: Settings by age",
        ["#edge"] = "Step 5: Set up Edge",
        ["#browsers"] = "Step 6: Block other browsers",
        ["#registry"] = "Step 7: Lock down Edge",
        ["#sites"] = "Step 8: Block a website",
        ["#security"] = "Step 9: Check Windows Security",
        ["#test"] = "Step 10: Test it",
    };

    /// <summary>
    /// The anchor must include its leading "#"; "#edge" gives the guide address followed by
    /// "#edge".
    /// </summary>
    public static string Url(string anchor) => WindowsGuideUrl + anchor;

    /// <summary>
    /// Lookup ignores case, so "#EDGE" also finds "Step 5: Set up Edge"; an unknown anchor gets the
    /// generic "Windows guide" label.
    /// </summary>
    public static string Label(string anchor)
        => Labels.TryGetValue(anchor, out var label) ? label : "Windows guide";
}
