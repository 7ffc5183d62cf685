using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SafeSetup.Core;
using SafeSetup.Core.Remote;
using SafeSetup.Core.Watchdog;
using PlanStep = SafeSetup.Core.Remote.SshStep;

namespace SafeSetup.Gui;

/// <summary>
/// The whole window in code-behind: load Windows' accounts, scan a child account, render findings,
/// and apply the fixes. Keep this thin - all the real work lives in
/// <see cref="SafeSetup.Core"/>.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ObservableCollection<FindingRow> _rows = [];

    private AuditResult _audit;
    private Inventory _inventory;
    private bool _suppressAccountChange;

    // Actions taken elsewhere (remote access, for one) finish while this window is busy with its own
    // task, so the result is handed here and picked up once the scan that started it is done.
    private (string id, string line, bool succeeded)? _reopen;

    public MainWindow()
    {
        InitializeComponent();
        FitToScreen();

        // Findings are grouped by category.
        var view = new CollectionViewSource { Source = _rows };
        // Rows are grouped by Category in insertion order, so the group order follows the order of
        // the audit's findings.
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(FindingRow.Category)));
        FindingsList.ItemsSource = view.View;

        // The update check waits for the accounts, so a slow network never delays the picker.
        Loaded += async (_, _) =>
        {
            await LoadAccountsAsync();
            await ShowUpdateNoticeAsync();
        };
    }

    /// <summary>
    /// Quietly checks for the newest release and shows the notice only when it is newer than
    /// this build. When no answer comes back the notice stays hidden: this is a reminder, not a
    /// requirement.
    /// </summary>
    private async Task ShowUpdateNoticeAsync()
    {
        // A 4-second limit. A null result keeps the notice hidden.
        var update = await UpdateCheck.CheckAsync(TimeSpan.FromSeconds(4));
        if (update is null || !update.IsNewer)
            return;

        UpdateText.Text = $"SafeSetup {update.LatestText} is available (this is {update.CurrentText})";
        UpdateNotice.Visibility = Visibility.Visible;
    }

    private void OnUpdateLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        try
        {
            // UseShellExecute is required for a URL to open in the default browser. Without it the
            // start fails with a Win32Exception.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Sizes the window to the available working area rather than a fixed box, so nothing at the
    /// bottom ends up out of reach on a small screen.
    /// </summary>
    private void FitToScreen()
    {
        Rect work = SystemParameters.WorkArea;
        // Keeps a 40-pixel margin inside the work area but never goes below the minimum size. For
        // example, a 1024-wide area gives min(1100, 984) = 984, then max(760, 984) = 984.
        Width = Math.Max(MinWidth, Math.Min(Width, work.Width - 40));
        Height = Math.Max(MinHeight, Math.Min(Height, work.Height - 40));
    }

    // ------------------------------------------------------------------ data

    /// <summary>
    /// Browsing for accounts does not need a scan, so the picker is filled before anything is checked.
    /// </summary>
    private async Task LoadAccountsAsync(string childHint = null, bool keepResults = false)
    {
        SetControlsEnabled(false);
        try
        {
            var inv = await Task.Run(() =>
            {
                var i = Inventory.Gather();
                // With a null hint, ResolveChild decides the child without a preference.
                i.Child = i.ResolveChild(childHint);
                return i;
            });

            // keepResults only refreshes the picker. The header and the findings are left as the
            // last scan drew them.
            if (keepResults)
                PopulateAccounts(inv);
            else
                RenderInventory(inv);
        }
        catch (Exception ex)
        {
            StatusBar.Text = "Could not list the accounts on this PC: " + ex.Message;
        }
        finally
        {
            SetControlsEnabled(true);
        }
    }

    /// <summary>
    /// Scans only the chosen account.
    /// </summary>
    private async Task ScanAsync(string childHint = null)
    {
        BusyOverlay.Visibility = Visibility.Visible;
        SetControlsEnabled(false);
        try
        {
            // Only the SID crosses to the worker thread. The audit is assigned back on the UI
            // thread before rendering.
            _audit = await Task.Run(() => Auditor.Run(childHint));
            Render(_audit);
        }
        catch (Exception ex)
        {
            StatusBar.Text = "Scan failed: " + ex.Message;
        }
        finally
        {
            BusyOverlay.Visibility = Visibility.Collapsed;
            SetControlsEnabled(true);
        }
    }

    private void RenderInventory(Inventory inv)
    {
        _inventory = inv;
        MachineName.Text = inv.MachineName;
        string ip = SshState.LocalIPv4Address();
        IpAddress.Text = ip ?? "no network";
        CopyIpButton.Visibility = ip is null ? Visibility.Collapsed : Visibility.Visible;
        ScanLabel.Text = "·  Last Scan: never";
        ElevationText.Text = inv.IsElevated ? "ADMINISTRATOR" : "LIMITED SCAN";
        ElevationBadge.Background = (Brush)FindResource(inv.IsElevated ? "PassBg" : "WarnBg");
        ElevationText.Foreground = (Brush)FindResource(inv.IsElevated ? "PassFg" : "WarnFg");
        ElevateButton.Visibility = inv.IsElevated ? Visibility.Collapsed : Visibility.Visible;

        PopulateAccounts(inv);
        ClearResults();
    }

    /// <summary>
    /// Empties the findings list and returns to the "not scanned yet" prompt. Called whenever the
    /// selected account stops being the one the findings refer to.
    /// </summary>
    private void ClearResults()
    {
        _audit = null;
        _rows.Clear();
        SummaryChips.ItemsSource = null;
        NotScannedHint.Visibility = Visibility.Visible;
        FixButton.IsEnabled = false;
        ExportButton.IsEnabled = false;
        // The prompt names the selected account when there is one.
        StatusBar.Text = AccountPicker.SelectedItem is Account account
            ? $"Click Scan now to check {account.Name}."
            : "Choose the child account, then click Scan now.";
    }

    private void Render(AuditResult audit)
    {
        Inventory inv = audit.Inventory;
        // RenderInventory calls ClearResults, which sets _audit to null and empties the rows. That
        // is why _audit is assigned after this call, not before.
        RenderInventory(inv);
        ScanLabel.Text = $"·  Last Scan: {DateTime.Now:HH:mm}";
        // Set here so Export and Fix act on the audit just rendered.
        _audit = audit;

        NotScannedHint.Visibility = Visibility.Collapsed;
        SummaryChips.ItemsSource = new object[]
        {
            Chip("passed", Status.Pass, audit),
            Chip("failed", Status.Fail, audit),
            Chip("warnings", Status.Warn, audit),
            Chip("unchecked", Status.Unknown, audit),
        };

        _rows.Clear();
        foreach (Finding finding in audit.Findings)
        {
            // The row's fix is resolved against this scan's inventory, not the previous one.
            _rows.Add(new FindingRow(finding, Fixes.For(finding, inv), finding.Scope));
        }

        StatusBar.Text = BuildStatusLine(audit);
        // Runs after the rows are rebuilt, so it finds the fresh FindingRow for the id and not the
        // instance from before the scan.
        ReopenAfterScan();
        FixButton.IsEnabled = inv.Child is not null;
        ExportButton.IsEnabled = true;
    }

    private void PopulateAccounts(Inventory inv)
    {
        // Setting ItemsSource and SelectedItem below raises SelectionChanged. Without this flag
        // OnAccountChanged would clear the results the scan just rendered.
        _suppressAccountChange = true;

        // Most children have a Microsoft account, which Windows marks IsFamilyManaged. When none is
        // there, fall back to ordinary accounts.
        var choices = inv.Accounts.Where(a => a.IsFamilyManaged).ToList();
        // Built-in accounts are left out only in the fallback. Family-managed accounts are taken
        // as they are.
        if (choices.Count == 0)
            choices = inv.Accounts.Where(a => !a.IsBuiltIn).ToList();

        // Keep the account being checked in the list, even when the filter above left it out.
        Account current = inv.Child;
        // Inventory.Child may be filtered out above. It is re-added so SelectedItem can still
        // point at it.
        if (current is not null && !choices.Contains(current))
            choices.Add(current);

        AccountPicker.ItemsSource = choices;
        // WPF rejects DisplayMemberPath and ItemTemplate set together, so the path is reset before
        // the template is assigned.
        AccountPicker.DisplayMemberPath = null;
        AccountPicker.ItemTemplate = BuildAccountTemplate();
        // When Child is null, nothing is selected and ClearResults shows the "choose the child
        // account" prompt.
        AccountPicker.SelectedItem = inv.Child;
        _suppressAccountChange = false;
    }

    /// <summary>
    /// One template for the open list and the selected item. The label depends on the account
    /// itself, so a converter reads the account.
    /// </summary>
    private static DataTemplate BuildAccountTemplate()
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding { Converter = new AccountLabelConverter() });
        return new DataTemplate { VisualTree = text };
    }

    private object Chip(string label, Status status, AuditResult audit) => new
    {
        Label = label,
        Count = audit.Count(status),
        Foreground = Palette.Foreground(status),
        Background = Palette.Background(status),
    };

    private static string BuildStatusLine(AuditResult audit)
    {
        int failed = audit.Count(Status.Fail);
        int @unchecked = audit.Count(Status.Unknown);

        // For example, two failures read "2 checks failed — each one…". Warnings are mentioned
        // only when nothing failed.
        string result = failed == 1
            ? "1 check failed — a way for the child to get around the filtering."
            : failed > 1
                ? $"{failed} checks failed — each one is a way for the child to get around the filtering."
                : audit.Count(Status.Warn) > 0
                    ? "Nothing lets the child get around the filtering, but some settings are weaker than recommended."
                    : "Everything this tool can check matches the guide.";

        // When not elevated, the rights note replaces the unchecked count, since the missing
        // rights explain those gaps.
        if (!audit.Inventory.IsElevated)
            result += " Some checks need administrator rights to see the child's settings.";
        else if (@unchecked > 0)
            result += $" {@unchecked} item(s) could not be determined.";

        return result;
    }

    /// <summary>
    /// Freezes every control that could start work, while a scan, a reload, or a fix is running. All
    /// of them dispatch to a fresh background task, so leaving them live made it possible to start a
    /// second scan over the first one's state, reload accounts while a fix rewrote the picture, or
    /// export or fix against an audit that a simultaneous scan was still replacing. The list itself
    /// stays readable. Ended back to live by passing true.
    /// </summary>
    private void SetControlsEnabled(bool enabled)
    {
        AddChildButton.IsEnabled = enabled;
        // Remote access needs an inventory, so it stays off until accounts have loaded once.
        RemoteButton.IsEnabled = enabled && _inventory is not null;
        ScanButton.IsEnabled = enabled;
        ExportButton.IsEnabled = enabled && _audit is not null;
        AccountPicker.IsEnabled = enabled;
        // Fixing needs an audit whose inventory resolved a child.
        FixButton.IsEnabled = enabled && _audit?.Inventory.Child is not null;
    }

    // --------------------------------------------------------------- actions

    private async void OnScan(object sender, RoutedEventArgs e) =>
        await ScanAsync((AccountPicker.SelectedItem as Account)?.Sid);

    private async void OnAddChild(object sender, RoutedEventArgs e)
    {
        var window = new AddChildWindow { Owner = this };
        window.ShowDialog();

        // Whether or not an account was created, come back focused on the account that was picked,
        // and keep the results.
        await LoadAccountsAsync((AccountPicker.SelectedItem as Account)?.Sid, keepResults: true);
    }

    private void OnAccountChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes made by PopulateAccounts and clears only when the parent picks
        // an account.
        if (_suppressAccountChange || AccountPicker.SelectedItem is not Account)
            return;

        ClearResults();
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        if (_audit is null)
            return;

        // For example, "safesetup-PC1-20240102-0930.json"; the timestamp uses minutes, so two
        // exports in one minute propose the same name.
        var dialog = new SaveFileDialog
        {
            FileName = $"safesetup-{_audit.Inventory.MachineName}-{DateTime.Now:yyyyMMdd-HHmm}.json",
            Filter = "JSON report (*.json)|*.json",
        };

        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            File.WriteAllText(dialog.FileName, JsonReport.Build(_audit));
            StatusBar.Text = "Report saved to " + dialog.FileName;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, ex.Message, "Could not save report", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void OnFix(object sender, RoutedEventArgs e)
    {
        if (_audit is null)
            return;

        var window = new FixWindow(_audit.Inventory) { Owner = this };
        bool applied = window.ShowDialog() == true;

        if (window.RestartElevatedRequested)
        {
            RestartElevated();
            return;
        }

        // A cancelled or closed fix window leaves the current findings untouched.
        if (applied)
            await ScanAsync(_audit.Inventory.Child?.Sid);
    }

    private void OnElevate(object sender, RoutedEventArgs e) => RestartElevated();

    private async void OnRemoteAccess(object sender, RoutedEventArgs e) => await ShowRemoteAccessAsync();

    /// <summary>
    /// Opens the remote access panel from a finding's expanded row, and asks the window to reopen that
    /// finding once a scan has refreshed it.
    /// </summary>
    private async void OnRowRemoteAccess(object sender, RoutedEventArgs e)
    {
        FindingRow row = RowOf(sender);
        if (row is not null)
            _reopen = (row.Id, null, true);

        await ShowRemoteAccessAsync();
    }

    private async Task ShowRemoteAccessAsync()
    {
        if (_inventory is null)
            return;

        var window = new RemoteAccessWindow(_inventory) { Owner = this };
        window.ShowDialog();

        if (window.RestartElevatedRequested)
        {
            // No scan follows here either, and a declined prompt leaves this window running.
            _reopen = null;
            RestartElevated();
            return;
        }

        // With an audit present, the rescan consumes any reopen note through Render.
        if (window.Changed && _audit is not null)
        {
            await ScanAsync(_audit.Inventory.Child?.Sid);
            return;
        }

        // No scan follows, so do not leave a reopen note behind to pick up later by accident.
        _reopen = null;
        if (window.Changed)
            StatusBar.Text = "Remote management changed. Click Scan now to see the result.";
    }

    /// <summary>
    /// Writes a value to the clipboard and briefly shows a tick where the copy icon was, then puts it
    /// back. The <see cref="FrameworkElement.Tag"/> holds what gets copied.
    /// </summary>
    private async void OnCopy(object sender, RoutedEventArgs e)
    {
        // A null or blank Tag, such as the "no network" case with its button hidden, copies
        // nothing.
        if (sender is not Button button || button.Tag is not string text || string.IsNullOrWhiteSpace(text))
            return;

        try
        {
            Clipboard.SetText(text);
        }
        catch (System.Runtime.InteropServices.COMException)
        {
            // The clipboard is process-wide and another program may have it open right now.
            StatusBar.Text = "The clipboard is busy. Try again.";
            return;
        }

        StatusBar.Text = $"Copied {text}.";

        button.Content = "\uE73E";
        // The tick stays for 1.5 seconds. A second click during that time just restarts the swap.
        await Task.Delay(1500);
        button.Content = "\uE8C8";
    }

    private static FindingRow RowOf(object sender) =>
        (sender as FrameworkElement)?.DataContext as FindingRow;

    /// <summary>
    /// The copyable command on a guided finding's row. Copying names it too, so the parent still sees
    /// what they have on the clipboard after switching windows or asking for help.
    /// </summary>
    private void OnRowCopyCommand(object sender, RoutedEventArgs e)
    {
        string command = RowOf(sender)?.Command;
        if (command is null)
            return;

        try
        {
            Clipboard.SetText(command);
            StatusBar.Text = "Command copied. Right-click Start > Terminal (Admin), paste it, and press Enter.";
        }
        catch (COMException)
        {
            StatusBar.Text = "The clipboard is busy. Try again.";
        }
    }

    /// <summary>The "Open Microsoft Support page" button on a guided finding's row.</summary>
    private void OnRowOpenLink(object sender, RoutedEventArgs e)
    {
        string link = RowOf(sender)?.Fix?.Link;
        if (link is not null)
            Open(link);
    }

    private void Open(string link)
    {
        try
        {
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Could not open", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Opens a guide link from a finding's row.
    /// </summary>
    private void OnGuideNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        Open(e.Uri.AbsoluteUri);
        e.Handled = true;
    }

    /// <summary>The compact re-run button on a finding whose detail is already open.</summary>
    private async void OnRowCheckAgain(object sender, RoutedEventArgs e)
    {
        FindingRow row = RowOf(sender);
        if (row is null)
            return;

        // Reopen where the parent was once the rescan has refreshed the row.
        _reopen = (row.Id, null, true);
        await ScanAsync((AccountPicker.SelectedItem as Account)?.Sid);
    }

    /// <summary>
    /// Expands a finding's inline detail. Any other open detail closes, so the one the parent asked
    /// for is not buried under others.
    /// </summary>
    private void OnRowFix(object sender, RoutedEventArgs e)
    {
        FindingRow row = RowOf(sender);
        if (row is null)
            return;

        // One detail open at a time: selecting another entry closes the one already expanded.
        bool wasExpanded = row.IsExpanded;
        foreach (FindingRow other in _rows)
            other.IsExpanded = false;

        if (wasExpanded)
            return;

        // Drop any result left over from a previous apply/watchdog attempt before expanding, then
        // show fresh plan text for whatever kind of fix this row carries.
        row.OutcomeText = null;

        // Rows with neither fix kind expand with no plan text.
        if (row.IsAutomatic)
            PreviewAutomaticFix(row);
        else if (row.IsWatchdog)
            PreviewWatchdog(row);

        row.IsExpanded = true;
        ScrollIntoView(row);
    }

    /// <summary>
    /// Brings a row's area into view once an expansion has been laid out, so the parent does not have
    /// to scroll to reach the button they asked for.
    /// </summary>
    private void ScrollIntoView(FindingRow row)
    {
        // Forces layout so the expanded detail has a container and a size before BringIntoView
        // measures it.
        FindingsList.UpdateLayout();
        (FindingsList.ItemContainerGenerator.ContainerFromItem(row) as FrameworkElement)?.BringIntoView();
    }

    /// <summary>
    /// Computes the plan for an automated finding and shows it before anything is written.
    /// Nothing is saved unless the parent applies.
    /// </summary>
    private void PreviewAutomaticFix(FindingRow row)
    {
        Inventory inv = _audit.Inventory;
        // The preview uses the same arguments as the apply in OnRowApply, so the shown plan and the
        // written plan are built the same way.
        FixPlan plan = Remediation.Plan(inv, null, PolicyScope.Machine, row.Fix.Policies, false);
        // Apply shows only with real work and rights. Without rights, ApplyNeedsAdmin drives the
        // restart button in the row template instead.
        row.CanApply = plan.IsValid && plan.HasWork && plan.IsElevated;
        row.ApplyNeedsAdmin = plan.IsValid && plan.HasWork && !plan.IsElevated;
        row.PlanText = DescribePlan(plan, inv);
    }

    /// <summary>
    /// States who a policy change reaches: the child's own policies, a machine-wide copy that is
    /// removed, or a machine-wide write that every account on the PC gets.
    /// </summary>
    private static string DescribePlan(FixPlan plan, Inventory inv)
    {
        if (!plan.IsValid)
            return plan.Error;

        if (!plan.HasWork)
            return "Already set. Click Check again to refresh this result.";

        var lines = new List<string>();

        // Changes fall into three buckets: child-only writes, machine-wide deletions, and
        // machine-wide writes. A change matching none of them is not listed.
        var child = plan.Changes.Where(c => c is { Target: PolicyTarget.ChildUser, NeedsWrite: true }).ToList();
        var deletes = plan.Changes.Where(c => c is { Target: PolicyTarget.Machine, IsDeletion: true }).ToList();
        var machine = plan.Changes.Where(c => c.IsMachineWrite).ToList();

        if (child.Count > 0)
        {
            lines.Add($"Writes to {inv.Child.Name}'s own Edge policies (this child only):");
            lines.AddRange(child.Select(c => $"  {c.Label}:  {c.CurrentText}  →  {c.DesiredText}"));
        }

        if (deletes.Count > 0)
        {
            lines.Add("Removes the machine-wide copy, which would otherwise override it:");
            lines.AddRange(deletes.Select(c => $"  {c.Label}:  {c.CurrentText}  →  removed"));
        }

        if (machine.Count > 0)
        {
            // The key of the first change is shown as the key for all machine-wide writes.
            lines.Add($"Writes machine-wide to {machine[0].KeyDisplay} — every account on this PC, yours included:");
            lines.AddRange(machine.Select(c => $"  {c.Label}:  {c.CurrentText}  →  {c.DesiredText}"));
        }

        // Notes about SmartScreen are passed on to the parent as they stand.
        foreach (string note in plan.Notes.Where(n => n.StartsWith("EnableSmartScreen", StringComparison.Ordinal)))
            lines.Add(note);

        lines.Add("An undo file is saved first.");
        if (!plan.IsElevated)
            lines.Add("Writing this needs administrator rights.");

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Plans the NextDNS watchdog and shows it before anything is saved.
    /// </summary>
    private void PreviewWatchdog(FindingRow row)
    {
        Inventory inv = _audit.Inventory;
        WatchdogPlan plan = NextDnsWatchdog.Plan(inv, WatchdogAction.Install);
        row.CanApply = plan.IsValid && plan.HasWork && plan.IsElevated;
        row.ApplyNeedsAdmin = plan.IsValid && plan.HasWork && !plan.IsElevated;
        row.PlanText = DescribeWatchdogPlan(plan);
    }

    private static string DescribeWatchdogPlan(WatchdogPlan plan)
    {
        if (!plan.IsValid)
            return plan.Error;

        if (!plan.HasWork)
            return "The watchdog is already in place and up to date. Click Check again to refresh this result.";

        var lines = new List<string>();

        foreach (PlanStep step in plan.Steps)
        {
            // Steps already done are listed too, so the parent sees the whole sequence.
            lines.Add("[" + (step.Needed ? "DO" : "DONE") + "] " + step.Title);
            lines.Add("  " + step.Detail);
        }

        lines.AddRange(plan.Notes);
        lines.Add("An undo script is saved first.");
        // Without rights the plan is still shown, and the row offers a restart instead of Apply.
        if (!plan.IsElevated)
            lines.Add("Registering a task that runs as SYSTEM needs administrator rights.");

        return string.Join(Environment.NewLine, lines);
    }

    private async void OnRowApply(object sender, RoutedEventArgs e)
    {
        FindingRow row = RowOf(sender);
        if (row is null || _audit is null)
            return;

        Inventory inv = _audit.Inventory;
        // Hides Apply straight away so a second click cannot start the same write while the first
        // is still running.
        row.CanApply = false;

        string line;
        bool succeeded;

        if (row.IsWatchdog)
        {
            // Watchdog work is several independent steps; show them one by one as they land.
            var progress = new List<string>();
            // Progress lines show in the success colour until the outcome is known.
            row.OutcomeSucceeded = true;
            row.OutcomeText = "Working…";
            WatchdogOutcome outcome = await Task.Run(() =>
            {
                WatchdogPlan plan = NextDnsWatchdog.Plan(inv, WatchdogAction.Install);
                return NextDnsWatchdog.Apply(plan, step =>
                {
                    // The step callback runs on the worker thread. Both the list and the row are
                    // touched only on the UI thread through Invoke, so the list needs no lock.
                    Dispatcher.Invoke(() =>
                    {
                        progress.Add(step);
                        row.OutcomeText = string.Join(Environment.NewLine, progress);
                    });
                });
            });

            string undo = outcome.UndoPath;
            line = undo is null
                ? outcome.Message
                : $"{outcome.Message}{Environment.NewLine}Undo (as administrator): powershell -ExecutionPolicy Bypass -File \"{undo}\"";
            succeeded = outcome.Succeeded;

            // The per-step lines end where the work ended. Say it finished, so an empty spinner is
            // not the last thing the parent sees before the rescan lands.
            row.OutcomeText = line + Environment.NewLine + "Re-checking…";
        }
        else
        {
            FixOutcome outcome = await Task.Run(() =>
            {
                // The plan is recomputed at click time rather than reusing the preview, so the
                // write matches the registry as it is now.
                FixPlan plan = Remediation.Plan(inv, null, PolicyScope.Machine, row.Fix.Policies, false);
                return Remediation.Apply(plan, inv);
            });

            string backup = outcome.BackupPath;
            line = backup is null
                ? outcome.Message
                : $"{outcome.Message}{Environment.NewLine}Undo: reg import \"{backup}\"";
            succeeded = outcome.Succeeded;
        }

        // Picked up by ScanAsync's render: the row comes back expanded and this says what happened.
        _reopen = (row.Id, line, succeeded);
        await ScanAsync(inv.Child?.Sid);
    }

    /// <summary>
    /// Picks up an outcome and re-expands the finding an action was taken on, once the scan it ran has
    /// finished. The one place that says what happened, whatever the action was.
    /// </summary>
    private void ReopenAfterScan()
    {
        // The var pattern on a nullable tuple only matches when a value is present, so this
        // returns when nothing was handed over.
        if (_reopen is not var (id, line, succeeded))
            return;

        // Cleared before use so a missing row or an early return never leaves the note to fire
        // after a later, unrelated scan.
        _reopen = null;

        FindingRow row = _rows.FirstOrDefault(r => r.Id == id);

        string followOn = row is null ? "" : $"Re-checked: {row.StatusText}.";

        if (row is not null && row.HasFix)
        {
            if (row.IsAutomatic)
                PreviewAutomaticFix(row);
            else if (row.IsWatchdog)
                PreviewWatchdog(row);

            // Green on success, amber otherwise; a recheck without an action carries no line.
            row.OutcomeText = string.Join(Environment.NewLine,
                new[] { line, followOn }.Where(t => !string.IsNullOrEmpty(t)));
            // A plain recheck hands over a null line, so it shows in the warning colour even
            // though succeeded is true.
            row.OutcomeSucceeded = line is not null && succeeded;
            row.IsExpanded = true;
            ScrollIntoView(row);
            return;
        }

        // With no matching row the title is empty. Trim drops the leading ": " padding only when
        // followOn and line are also empty.
        StatusBar.Text = $"{row?.Title}: {followOn} {line}".Trim();
    }

    private void RestartElevated()
    {
        string exe = Environment.ProcessPath;
        if (exe is null)
            return;

        try
        {
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, Verb = "runas" });
            // Shutdown only follows a successful start, so a declined prompt leaves this window
            // running.
            Application.Current.Shutdown();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Elevation was declined at the UAC prompt; the parent can carry on unelevated.
            StatusBar.Text = "Elevation was cancelled, so nothing changed.";
        }
    }
}
