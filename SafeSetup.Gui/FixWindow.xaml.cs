/*
 * Previews and applies the "Fix now" changes for one inventory. The constructor fills the header
 * lines and builds one tickable row per other known identity, then calls Refresh. Refresh rebuilds
 * the plan from the ticked rows, the scope radio buttons and the SmartScreen box, and redraws
 * every panel from it. OnApply confirms using that same plan, hands it to Remediation.Apply, and
 * closes with a true result only on success. OnElevate only sets a flag and closes with a false
 * result, leaving the restart to whoever reads RestartElevatedRequested.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using SafeSetup.Core;

namespace SafeSetup.Gui;

/// <summary>
/// Preview and apply for "Fix now". Every value this writes is listed first; nothing is
/// applied until the person presses Apply.
///
/// Stating plainly:
///   - what registry value will be set, or removed
///   - that an undo file is written before anything changes
/// </summary>
public partial class FixWindow : Window
{
    private readonly Inventory _inventory;
    /// <summary>
    /// Replaced on every Refresh, so OnApply always works from the plan whose changes are currently
    /// on screen.
    /// </summary>
    private FixPlan _plan;

    /// <summary>True when the person asked to restart with administrator rights.</summary>
    public bool RestartElevatedRequested { get; private set; }

    private readonly ObservableCollection<AllowCandidate> _candidates = new();

    public FixWindow(Inventory inventory)
    {
        InitializeComponent();

        _inventory = inventory;
        // A first plan with nothing allowed and SmartScreen off; the Refresh call at the end of
        // the constructor replaces it.
        _plan = Remediation.Plan(inventory, null, PolicyScope.User, null, false);

        KeyLine.Text = Remediation.MachineKeyFull;
        // For example, a child named Alex with a Microsoft account yields "Locking down Microsoft
        // Edge for Alex (address)."; the parenthesised part is dropped when there is no account.
        TargetLine.Text = inventory.Child is not null
            ? $"Locking down Microsoft Edge for {inventory.Child.Name}" +
              (inventory.Child.MicrosoftAccount is { } ma ? $" ({ma})" : "") + "."
            : "No child account selected.";
        ChildAddress.Text = inventory.Child?.MicrosoftAccount ?? "unknown";

        BuildCandidates();
        CandidateList.ItemsSource = _candidates;
        Refresh();
    }

    /// <summary>
    /// Every other known identity, offered as an account that may keep access; the
    /// child's own address is left out.
    /// </summary>
    private void BuildCandidates()
    {
        var own = _inventory.Child?.MicrosoftAccount;
        foreach (var identity in _inventory.KnownIdentities)
        {
            // The comparison ignores case, so an identity differing from the child's address only
            // in letter case is still skipped. When own is null, no identity matches and every one
            // is offered.
            if (identity.Equals(own, System.StringComparison.OrdinalIgnoreCase))
                continue;
            var row = new AllowCandidate(identity, false);
            // Ticking or unticking any row rebuilds the plan immediately, so the preview never
            // lags the ticks.
            row.IncludeChanged += Refresh;
            _candidates.Add(row);
        }
    }

    private void OnScopeChanged(object sender, RoutedEventArgs e)
    {
        // Scope events raised while the XAML is still loading are ignored; the constructor's own
        // Refresh covers that first state.
        if (!IsInitialized) return;
        Refresh();
    }

    private PolicyScope SelectedScope =>
        ScopeMachine.IsChecked == true ? PolicyScope.Machine : PolicyScope.User;

    private void Refresh()
    {
        // Only ticked rows count; with none ticked an empty list, not null, is passed.
        var include = _candidates.Where(c => c.Include).Select(c => c.Address).ToList();
        var scope = SelectedScope;

        _plan = Remediation.Plan(_inventory, include, scope, null, IncludeSmartScreen.IsChecked == true);

        // An invalid plan disables Apply and clears the preview, returning early so the remaining
        // panels keep what they last showed.
        if (!_plan.IsValid)
        {
            ErrorPanel.Visibility = Visibility.Visible;
            ErrorText.Text = _plan.Error;
            ApplyButton.IsEnabled = false;
            ChangeList.ItemsSource = null;
            PatternText.Text = "(unavailable)";
            return;
        }

        ErrorPanel.Visibility = Visibility.Collapsed;
        ChangeList.ItemsSource = _plan.Changes.Select(c => new ChangeRow(c)).ToList();
        PatternText.Text = _plan.Pattern;
        // At account scope with machine copies to remove this reads, for example, "Alex's own
        // <policy path>  (plus removals from <machine key>)". The SmartScreen line is added only
        // when the plan writes machine-wide and the box is ticked.
        KeyLine.Text = (scope == PolicyScope.Machine
                ? Remediation.MachineKeyFull
                : _inventory.Child?.Name + "'s own " + Remediation.PolicyPath +
                  (_plan.RemovesMachinePolicies ? "  (plus removals from " + Remediation.MachineKeyFull + ")" : ""))
            + (_plan.WritesMachineWide && IncludeSmartScreen.IsChecked == true
                ? Environment.NewLine + Remediation.WindowsSystemKeyFull + "  (every account on this PC)"
                : "");
        NotesList.ItemsSource = _plan.Notes;
        NotesPanel.Visibility = _plan.Notes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        SigninBlurb.Text = scope == PolicyScope.User
            ? "Only the child's own Edge is restricted, so no other account on this PC is affected. The list below controls which accounts the child may sign into Edge with."
            : "These policies apply to every user of this PC. Any account not ticked below will be unable to use Edge here at all.";
        // Other accounts are offered at both scopes: at machine scope a tick lets that account keep
        // Edge, at account scope it lets the child sign into Edge with it.
        OthersPanel.Visibility = _candidates.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        OthersHeading.Text = _plan.LockedOut.Count == 0
            ? "All other accounts on this PC are allowed."
            : _plan.LockedOut.Count + " other account(s) will LOSE access to Edge on this PC. " + "Tick any that should keep it — including your own.";
        // When there is work, exactly one route is offered: elevation if not elevated, Apply if
        // elevated.
        bool elevate = !_plan.IsElevated && _plan.HasWork;
        ElevationPanel.Visibility = elevate ? Visibility.Visible : Visibility.Collapsed;
        ElevateButton.Visibility = elevate ? Visibility.Visible : Visibility.Collapsed;
        ApplyButton.IsEnabled = _plan.HasWork && _plan.IsElevated;
        ApplyButton.Content = _plan.HasWork ? "Apply" : "Nothing to apply";
    }

    private void OnApply(object sender, RoutedEventArgs e)
    {
        // Only changes that actually need a write are counted in the confirmation.
        var changed = _plan.Changes.Where(c => c.NeedsWrite).ToList();

        var detail = "";
        if (_plan.LockedOut.Count > 0)
            detail += "\n\nThese accounts will no longer be able to use Edge on this PC:\n  " +
                      string.Join("\n  ", _plan.LockedOut);
        if (_plan.RemovesMachinePolicies)
            // Say plainly that this lifts the restriction for other people, because that
            // is what a person who asked "can the parent still use it" needs to know.
            detail += "\n\nExisting machine-wide copies will be removed, restoring Edge for " +
                      "every other account on this PC.";
        if (_plan.Scope == PolicyScope.User && _plan.WritesMachineWide)
            detail += "\n\nWindows SmartScreen will be set to Block for every account on this PC, yours included.";

        var scopeText = _plan.Scope == PolicyScope.User
            ? $"{_inventory.Child?.Name}'s own account only"
            : "every account on this PC";

        // No is the default button, and any answer other than Yes returns without touching
        // anything.
        if (MessageBox.Show(
                this,
                $"Write {changed.Count} value(s), affecting {scopeText}?{detail}\n\n" +
                "An undo file will be saved first.",
                "Confirm changes",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        var outcome = Remediation.Apply(_plan, _inventory);
        MessageBox.Show(
            this,
            outcome.BackupPath is { } path ? outcome.Message + "\n\nUndo file:\n" + path : outcome.Message,
            outcome.Succeeded ? "Done" : "Could not apply",
            MessageBoxButton.OK,
            outcome.Succeeded ? MessageBoxImage.Information : MessageBoxImage.Error);

        // On failure the window stays open, so the person can change the plan, retry or cancel.
        if (outcome.Succeeded)
            DialogResult = true;
    }

    private void OnElevate(object sender, RoutedEventArgs e)
    {
        RestartElevatedRequested = true;
        // Setting DialogResult closes the dialog; the caller tells this apart from Cancel by the
        // flag.
        DialogResult = false;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
