namespace SafeSetup.Core;

/// <summary>
/// How far a setting reaches. Every repair strip carries one, shown as a
/// one-line caption: "Machine-wide. Needs an administrator. Child can change this."
///
/// This exists because trust is the whole pitch here, and trust requires knowing what a
/// button is about to do before you press it. A machine-wide change and a change to one
/// child's account are very different decisions, and the page should never make you guess
/// which one you are about to make.
///
/// ChildCanChange is a bool?: true = a Standard child can edit it, false = needs an
/// administrator, null = the child's settings could not be read, so it cannot be told.
/// </summary>
public sealed record SettingScope(string Level, bool? ChildCanChange, string Why)
{
    /// <summary>"Child can change this setting": the common case, overridable on a scope
    /// that reads differently ("Child can click past this", "Child can add extensions").</summary>
    public string ChildCan { get; init; } = "Child can change this setting";
}
