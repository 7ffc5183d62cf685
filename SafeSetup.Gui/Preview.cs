using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using SafeSetup.Core;
using SafeSetup.Core.Remote;

namespace SafeSetup.Gui;

/// <summary>
/// One setting to control, with what is wrong and — if there is one — a way of fixing it.
/// </summary>
public sealed class FindingRow(Finding finding, FixGuide? fix, SettingScope? scope) : INotifyPropertyChanged
{
    /// <summary>The underlying result.</summary>
    public Finding Finding { get; } = finding;

    public Core.FixGuide? Fix { get; } = fix;
    public string Category => Finding.Category;
    public string Id => Finding.Id;
    public string Title => Finding.Title;
    public string Detail => Finding.Detail;
    public string? Remedy => Finding.Remedy;
    /// <summary>
    /// Plain remedy text shows only when there is no structured fix; a row with a FixGuide presents
    /// its steps instead, even if Remedy is also set.
    /// </summary>
    public bool HasRemedy => !string.IsNullOrWhiteSpace(Finding.Remedy) && Fix is null;

    /// <summary>Where the fix is documented: a short label and a browsable URL.</summary>
    public string GuideText => Finding.Guide is { } g ? "Guide — " + Core.Guide.Label(g) + " ↗" : "";
    /// <summary>
    /// Core.Guide.Url must return an absolute URI string; the Uri constructor throws on a relative
    /// or malformed one when the binding reads this.
    /// </summary>
    public Uri? GuideUri => Finding.Guide is { } g ? new Uri(Core.Guide.Url(g)) : null;

    /// <summary>
    /// A guide link is hidden for passing and informational rows, so it appears only where
    /// something needs attention.
    /// </summary>
    public bool HasGuide => Finding.Guide is not null && Finding.Status is not (Status.Pass or Status.Info);

    public string StatusText => Finding.Status switch
    {
        Status.Pass => "PASS",
        Status.Fail => "FAIL",
        Status.Warn => "WARN",
        Status.Info => "INFO",
        _ => "N/A",
    };

    public Brush StatusForeground => Palette.Foreground(Finding.Status);
    public Brush StatusBackground => Palette.Background(Finding.Status);

    public bool HasScope => scope is not null;
    public string ScopeLevel => scope?.Level ?? "";
    /// <summary>
    /// Three cases: a lock known to be open shows what the child can do; a missing scope or a
    /// confirmed lock shows nothing; an unchecked lock (null) shows why it could not be checked.
    /// </summary>
    public string ChildCanChangeText => scope?.ChildCanChange is true
        ? "  ·  " + scope.ChildCan
        : scope is null || scope.ChildCanChange is false ? "" : "  ·  Lock not checked — " + scope.Why;
    /// <summary>
    /// Only a confirmed open lock is drawn in the warning colour; every other case uses the muted
    /// colour.
    /// </summary>
    public Brush ChildCanChangeForeground => Palette.Foreground(scope?.ChildCanChange is true ? Status.Warn : Status.Unknown);

    public bool HasFix => Fix is not null;

    public string FixButtonText => Fix?.Kind switch
    {
        FixKind.Automatic => "Fix…",
        FixKind.OpenSettings => "Open settings",
        FixKind.Elevate => "Needs administrator",
        FixKind.RemoteAccess => "Set up…",
        FixKind.Watchdog => "Set up…",
        _ => "How to fix",
    };

    /// <summary>The fix's steps, numbered when there is more than one.</summary>
    public IReadOnlyList<string> Steps =>
        Fix is { } f
            ? (f.Steps.Count == 1 ? f.Steps : f.Steps.Select((s, i) => $"{i + 1}. {s}").ToList())
            : Array.Empty<string>();

    public string? Command => Fix?.Command;
    public bool HasCommand => !string.IsNullOrWhiteSpace(Fix?.Command);

    /// <summary>True for a registry change SafeSetup can do itself.</summary>
    public bool IsAutomatic => Fix?.Kind == FixKind.Automatic;

    /// <summary>True for the watchdog step.</summary>
    public bool IsWatchdog => Fix?.Kind == FixKind.Watchdog;

    /// <summary>True for any step this app can apply from a button — a registry change or the watchdog step.</summary>
    public bool HasApply => IsAutomatic || IsWatchdog;

    /// <summary>True for a step that needs administrator rights.</summary>
    public bool IsElevate => Fix?.Kind == FixKind.Elevate;

    /// <summary>True for the remote-access step.</summary>
    public bool IsRemoteAccess => Fix?.Kind == FixKind.RemoteAccess;

    /// <summary>True when the fix comes with a link.</summary>
    public bool HasLink => Fix?.Link is not null;
    public string? LinkLabel => Fix?.LinkLabel;

    bool _isExpanded;
    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }

    string? _planText;
    /// <summary>
    /// HasPlan derives from the backing field, so it is raised here by hand; it is raised even when
    /// Set skipped an equal value, which is harmless.
    /// </summary>
    public string? PlanText { get => _planText; set { Set(ref _planText, value); Notify(nameof(HasPlan)); } }
    public bool HasPlan => _planText is not null;

    bool _canApply;
    public bool CanApply { get => _canApply; set => Set(ref _canApply, value); }

    bool _applyNeedsAdmin;
    public bool ApplyNeedsAdmin { get => _applyNeedsAdmin; set => Set(ref _applyNeedsAdmin, value); }

    string? _outcomeText;
    /// <summary>
    /// HasOutcome is raised by hand for the same reason as HasPlan.
    /// </summary>
    public string? OutcomeText { get => _outcomeText; set { Set(ref _outcomeText, value); Notify(nameof(HasOutcome)); } }
    public bool HasOutcome => _outcomeText is not null;

    bool _outcomeSucceeded;
    /// <summary>
    /// OutcomeForeground is computed from this flag and has no notification of its own.
    /// </summary>
    public bool OutcomeSucceeded { get => _outcomeSucceeded; set { Set(ref _outcomeSucceeded, value); Notify(nameof(OutcomeForeground)); } }
    public Brush OutcomeForeground => Palette.Foreground(_outcomeSucceeded ? Status.Pass : Status.Fail);

    public event PropertyChangedEventHandler? PropertyChanged;

    void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        // Equal values raise nothing, so bindings see no change notification and two-way bindings
        // do not loop.
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Notify(name);
    }

    void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>
/// One other account known on this PC, with the checkbox that decides whether it may still sign
/// into Edge.
/// </summary>
public sealed class AllowCandidate(string address, bool include) : INotifyPropertyChanged
{
    bool _include = include;

    public string Address { get; } = address;

    public bool Include
    {
        get => _include;
        set
        {
            // Returning early keeps IncludeChanged from firing when a checkbox is set to its
            // current value, so listeners rebuild the plan only on real changes.
            if (_include == value) return;
            _include = value;
            // PropertyChanged fires before IncludeChanged, so handlers of IncludeChanged see the
            // checkbox binding already updated.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Include)));
            IncludeChanged?.Invoke();
        }
    }

    /// <summary>Raised after <see cref="PropertyChanged"/> when <see cref="Include"/> changes.</summary>
    public event Action? IncludeChanged;

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>One row of the confirmation sheet: a change SafeSetup is about to make.</summary>
public sealed class ChangeRow(PlannedChange change)
{
    public string Name => change.Label;
    /// <summary>
    /// An unchanged setting shows only its value; any other kind shows current then desired, e.g.
    /// "0  →  1".
    /// </summary>
    public string Transition => change.Change == ChangeKind.AlreadyCorrect ? change.DesiredText : change.CurrentText + "  →  " + change.DesiredText;
    public string StateText => change.Change switch
    {
        ChangeKind.Create => "CREATE",
        ChangeKind.Change => "CHANGE",
        ChangeKind.Delete => "REMOVE",
        _ => "OK",
    };
    /// <summary>
    /// Any target other than ChildUser is presented as machine-wide.
    /// </summary>
    public string TargetText => change.Target == PolicyTarget.ChildUser ? "this child's account only" : "all users on this PC";
    public Brush StateForeground => Palette.Foreground(Tone);
    public Brush StateBackground => Palette.Background(Tone);

    /// <summary>
    /// Removals read as failures, unchanged items as passes, and creates or changes as warnings.
    /// </summary>
    Status Tone => change.Change switch
    {
        ChangeKind.Delete => Status.Fail,
        ChangeKind.AlreadyCorrect => Status.Pass,
        _ => Status.Warn,
    };
}

/// <summary>One step of the remote-access plan, with whether it still has to be done.</summary>
public sealed class StepRow(SshStep step)
{
    public string Title => step.Title;
    public string Detail => step.Detail;
    public string StateText => step.Needed ? "DO" : "DONE";
    public Brush StateForeground => Palette.Foreground(Tone);
    public Brush StateBackground => Palette.Background(Tone);

    Status Tone => step.Needed ? Status.Warn : Status.Pass;
}

static class Palette
{
    public static Brush Foreground(Status status) => Resolve(status switch
    {
        Status.Pass => "PassFg",
        Status.Fail => "FailFg",
        Status.Warn => "WarnFg",
        Status.Info => "InfoFg",
        _ => "MutedFg",
    });

    public static Brush Background(Status status) => Resolve(status switch
    {
        Status.Pass => "PassBg",
        Status.Fail => "FailBg",
        Status.Warn => "WarnBg",
        Status.Info => "InfoBg",
        _ => "MutedBg",
    });

    /// <summary>Looks up a brush from the application's resources, falling back to gray.</summary>
    static Brush Resolve(string key) =>
        Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
}
