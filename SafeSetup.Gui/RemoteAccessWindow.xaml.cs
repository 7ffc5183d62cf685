/*
 * Drives a dialog that turns the OpenSSH server on or off using plans from RemoteAccess. The
 * constructor and Refresh build an Enable plan, and Render paints the current state, steps,
 * warnings and button states from it. The key box feeds a validated key back into a new plan.
 * OnEnable and OnDisable ask for confirmation and hand a plan to RunAsync, which applies it on a
 * worker thread, shows the outcome and replans. The shared _busy flag keeps the buttons off and
 * the window open while a plan runs.
 */
using System.Windows;
using System.Windows.Media;
using SafeSetup.Core;
using SafeSetup.Core.Native;
using SafeSetup.Core.Remote;
using Brushes = System.Windows.Media.Brushes;
using MessageBox = System.Windows.MessageBox;

namespace SafeSetup.Gui;

/// <summary>
/// Offers to enable OpenSSH Server so this machine can be reached over SSH.
///
/// The state panel is filled straight away, and the consent step lists every change and warning
/// before anything runs.
/// </summary>
public partial class RemoteAccessWindow : Window
{
    /// <summary>
    /// Supplied by the caller and reused for every plan built here, both Enable and Disable.
    /// </summary>
    private readonly Inventory _inventory;
    /// <summary>
    /// Current Enable plan, replaced after each key change and each run; Render and OnEnable read
    /// it.
    /// </summary>
    private SshPlan _plan;
    private PublicKey _key;   // the key the plan was made for, so we can tell when to replan
    /// <summary>
    /// Set only while RunAsync applies a plan; Render and OnClose check it so nothing else starts
    /// and the window stays open meanwhile.
    /// </summary>
    private bool _busy;

    /// <summary>True if anything was actually changed.</summary>
    public bool Changed { get; private set; }

    /// <summary>True if the user chose to restart elevated, and the window should relaunch.</summary>
    public bool RestartElevatedRequested { get; private set; }

    public RemoteAccessWindow(Inventory inventory)
    {
        InitializeComponent();
        _inventory = inventory;
        // The first plan has no key because the box is still empty; later plans pass _key through
        // Refresh.
        _plan = RemoteAccess.Plan(_inventory, SshAction.Enable);
        Render();
    }

    // -- refreshing ----------------------------------------------------------------------------

    /// <summary>Replan and redraw, after a chosen step has run or the key has changed.</summary>
    private void Refresh()
    {
        _plan = RemoteAccess.Plan(_inventory, SshAction.Enable, _key);
        Render();
    }

    /// <summary>Paints the dialog from the plan: what is set up now, and exactly what Enable will do.</summary>
    private void Render()
    {
        SshState state = _plan.State;
        StateList.ItemsSource = Describe(state);

        // The error text is assigned even for a valid plan; the panel is simply hidden then.
        ErrorPanel.Visibility = _plan.IsValid ? Visibility.Collapsed : Visibility.Visible;
        ErrorText.Text = _plan.Error;

        StepList.ItemsSource = _plan.Steps.Select(s => new StepRow(s)).ToList();

        WarningsList.ItemsSource = _plan.Warnings;
        WarningsPanel.Visibility = _plan.Warnings.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        NotesList.ItemsSource = _plan.Notes;
        NotesPanel.Visibility = _plan.Notes.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Disable is offered when the server is installed and is either running or not marked
        // disabled. Example: installed, stopped and not disabled gives true, so Disable appears.
        bool running = state.ServerInstalled && (state.IsRunning || !state.IsDisabled);
        DisableButton.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

        // Lacking elevation is the only state that says "restart as administrator"; once elevated
        // the button simply does the work, so there is nothing to offer.
        bool needsElevation = !_plan.IsElevated && (_plan.HasWork || running);
        // Example: not elevated, no work left, and the server installed but stopped and disabled
        // gives false, so neither the panel nor the button appears.
        ElevationPanel.Visibility = needsElevation ? Visibility.Visible : Visibility.Collapsed;
        ElevateButton.Visibility = needsElevation ? Visibility.Visible : Visibility.Collapsed;

        // Disable also needs elevation, so without it the button stays visible but greyed, leaving
        // ElevateButton as the way forward.
        DisableButton.IsEnabled = _plan.IsElevated && !_busy;
        EnableButton.IsEnabled = _plan.IsValid && _plan.HasWork && _plan.IsElevated && !_busy;
        // Example: a valid plan with no work reads "Already set up" and stays disabled; otherwise
        // a running server reads "Apply changes" and a stopped one "Enable SSH".
        EnableButton.Content = _plan.IsValid && !_plan.HasWork
            ? "Already set up"
            : state.IsRunning ? "Apply changes" : "Enable SSH";
    }

    /// <summary>What is set up right now, as plain sentences.</summary>
    private static List<string> Describe(SshState state)
    {
        List<string> lines = new();
        if (!state.ServerInstalled)
        {
            lines.Add("OpenSSH Server: not installed. It is a Windows optional feature and will be " +
                "downloaded from Windows Update.");
        }
        else
        {
            // The service status is lowercased, the start type is left out when unknown, and the
            // port is named only when the state reports listening.
            lines.Add("OpenSSH Server: installed. Service sshd is " +
                $"{state.Service.ToString().ToLowerInvariant()}" +
                $"{(state.StartType == ServiceApi.StartType.Unknown ? "." : $", start type {state.StartType}.")}" +
                $"{(state.Listening ? $" Listening on port {state.Port}." : "")}");
            // There are three cases: no config means sshd defaults, an unreadable config means no
            // elevation, and a readable one shows the password rule and who may sign in.
            // Administrators-only is reported ahead of any Allow lists.
            lines.Add(state.Config.Exists
                ? (state.Config.Readable
                    ? $"Sign-in rules: {(state.Config.PasswordsDisabled ? "keys only" : "passwords accepted")}; " +
                      $"{(state.Config.AdministratorsOnly ? "administrators only" : state.Config.AllowGroups.Count + state.Config.AllowUsers.Count > 0 ? "limited by Allow lists" : "any account")}."
                    : "Sign-in rules: sshd_config could not be read without administrator rights.")
                : "Sign-in rules: no sshd_config yet, so sshd would use its defaults (passwords accepted, anyone).");
            AdministratorKeys keys = state.Keys;
            // Keys are reported as none, unreadable, an empty file, or a count with each
            // fingerprint and the ACL detail.
            lines.Add(keys.Exists
                ? (keys.Readable
                    ? (keys.Keys.Count == 0
                        ? "Administrator keys: the file is empty."
                        : $"Administrator keys: {keys.Keys.Count} ({string.Join("; ", keys.Keys.Select(k => k.Fingerprint))}), {keys.AclDetail}.")
                    : "Administrator keys: the file exists but needs administrator rights to read.")
                : "Administrator keys: none yet.");
            // Only active allow rules are listed; with none, the line names the port that nothing
            // admits.
            List<FirewallRule> rules = state.ActiveAllowRules.ToList();
            lines.Add(rules.Count > 0
                ? "Firewall: " + string.Join("; ", rules.Select(r => $"\"{r.DisplayName}\" allows {r.ScopeText} on {r.ProfilesText}")) + "."
                : $"Firewall: nothing lets port {state.Port} in.");
        }

        // The network lines are added whether or not the server is installed. The private-networks
        // note appears when any connected network is not trusted.
        lines.Add(state.Networks.Count == 0
            ? "Network: not connected."
            : "Network: " + string.Join(", ", state.Networks.Select(n => "\"" + n.Name + "\" marked " + n.Category))
              + (state.Networks.All(n => n.IsTrusted) ? "." : ". SafeSetup's rule works on private networks only."));
        lines.Add($"This PC: {Environment.MachineName}" + (state.LocalIPv4 is null ? ", no address." : $", {state.LocalIPv4}."));
        return lines;
    }

    // -- the key box -----------------------------------------------------------------------------

    /// <summary>Validates whatever is in the box: a pasted key, a URL, or nothing.</summary>
    private void OnKeyChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Events raised before the window finishes initializing are ignored, since the controls
        // used here may not be ready yet.
        if (!IsInitialized)
        {
            return;
        }

        string value = KeyBox.Text.Trim();
        // Clearing the box drops the key and replans, so the plan goes back to having no key.
        if (value.Length == 0)
        {
            _key = null;
            KeyStatus.Text = string.Empty;
            Refresh();
            return;
        }

        // Text that starts with http and has no spaces is treated as an address. A pasted key line
        // has spaces between its fields, so it falls through to parsing.
        if (value.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !value.Contains(' '))
        {
            // A web address is only fetched when the user presses Enter.
            _key = null;
            KeyStatus.Text = "Press Enter to fetch the key from that address.";
            KeyStatus.Foreground = (Brush)FindResource("MutedFg");
            Refresh();
            return;
        }

        // TryParse writes straight into _key, so on failure _key is reset to null and a key that
        // failed validation never reaches a plan.
        if (PublicKey.TryParse(value, out _key, out string error) && _key is not null)
        {
            KeyStatus.Text = $"✓ {_key.Type}  {_key.Fingerprint}" +
                (_key.Comment is null ? "" : $"  ({_key.Comment})");
            KeyStatus.Foreground = (Brush)FindResource("PassFg");
        }
        else
        {
            _key = null;
            KeyStatus.Text = error;
            KeyStatus.Foreground = (Brush)FindResource("FailFg");
        }

        // Every branch replans, so the step list follows the key currently shown as valid.
        Refresh();
    }

    /// <summary>Enter on the box fetches a URL rather than using it directly.</summary>
    private async void OnKeyBoxKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        // Enter is consumed even when the text is not an address.
        e.Handled = true;
        string value = KeyBox.Text.Trim();
        if (!value.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        KeyStatus.Text = "Fetching " + value + "…";
        KeyStatus.Foreground = (Brush)FindResource("MutedFg");
        KeyBox.IsEnabled = false;

        (bool ok, PublicKey key, string error) = await Task.Run(() => (PublicKey.TryLoad(value, out PublicKey k, out string err), k, err));
        KeyBox.IsEnabled = true;

        if (ok && key is not null)
        {
            // The fetched line goes into the box, which raises OnKeyChanged to parse it and
            // replan; the address itself never becomes _key.
            KeyBox.Text = key.Line;
        }
        else
        {
            KeyStatus.Text = error;
            KeyStatus.Foreground = (Brush)FindResource("FailFg");
        }
    }

    /// <summary>Browse for a .pub file; the user's own key is almost certainly in %USERPROFILE%\.ssh.</summary>
    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        // The dialog opens in the profile's .ssh folder, or in the profile itself when that folder
        // is absent.
        string sshDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "Choose your public key (.pub)",
            Filter = "Public key (*.pub)|*.pub|All files (*.*)|*.*",
            InitialDirectory = Directory.Exists(sshDir) ? sshDir : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // A loaded file takes the same route as a fetched address: its line goes into the box, so
        // OnKeyChanged validates it and replans.
        if (PublicKey.TryLoad(dialog.FileName, out PublicKey key, out string error) && key is not null)
        {
            KeyBox.Text = key.Line;
        }
        else
        {
            KeyStatus.Text = error;
            KeyStatus.Foreground = (Brush)FindResource("FailFg");
        }
    }

    /// <summary>Turns the server on — the one consent point.</summary>
    private async void OnEnable(object sender, RoutedEventArgs e)
    {
        // This guards against a click on a stale plan, since the button's state changes only when
        // Render runs.
        if (!_plan.IsValid || !_plan.HasWork)
        {
            return;
        }

        // Only steps marked Needed are listed, so the prompt shows what will change, followed by
        // every warning.
        string steps = string.Join("\n", _plan.Steps.Where(s => s.Needed).Select(s => "  • " + s.Title));
        string warnings = _plan.Warnings.Count == 0 ? "" : "\n\n" + string.Join("\n\n", _plan.Warnings);
        if (MessageBox.Show(this,
            "SafeSetup will:\n" + steps + "\n\nAn undo script is written first." + warnings,
            "Enable SSH for this network?", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        await RunAsync(_plan);
    }

    private async void OnDisable(object sender, RoutedEventArgs e)
    {
        // Disable builds its own fresh plan with no key and leaves _plan alone; the Refresh after
        // the run rebuilds the Enable plan.
        SshPlan plan = RemoteAccess.Plan(_inventory, SshAction.Disable);
        if (!plan.IsValid)
        {
            MessageBox.Show(this, plan.Error, "Cannot turn off", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(this,
            "Stop the SSH server, stop it starting with Windows, and close the firewall to it?" +
            "\n\nThe configuration and keys are kept, so turning it back on is quick.",
            "Turn off SSH?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            return;
        }

        await RunAsync(plan);
    }

    private async Task RunAsync(SshPlan plan)
    {
        _busy = true;
        // Every input that could start another run or close the window is switched off until the
        // run ends.
        EnableButton.IsEnabled = DisableButton.IsEnabled = CloseButton.IsEnabled = KeyBox.IsEnabled = false;
        ResultPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Visible;
        ProgressText.Text = "Starting…";

        SshOutcome outcome;
        try
        {
            // Apply runs off the UI thread. Each progress line is sent back with
            // Dispatcher.Invoke, which waits until the text has been set.
            outcome = await Task.Run(() => RemoteAccess.Apply(plan, line => Dispatcher.Invoke(() => ProgressText.Text = line)));
        }
        finally
        {
            // The finally block lets the window be closed and edited again even if Apply throws.
            _busy = false;
            ProgressPanel.Visibility = Visibility.Collapsed;
            // Enable and Disable are not switched back on here; the closing Refresh sets them from
            // the new plan.
            CloseButton.IsEnabled = KeyBox.IsEnabled = true;
        }

        // Once set, Changed stays true across runs. A log of more than one line counts as a
        // change, so a run that logged a single line does not.
        Changed |= outcome.Log.Count > 1;
        ResultPanel.Visibility = Visibility.Visible;
        ResultPanel.Background = (Brush)FindResource(outcome.Succeeded ? "PassBg" : "FailBg");
        ResultText.Foreground = (Brush)FindResource(outcome.Succeeded ? "PassFg" : "FailFg");
        ResultText.Text = outcome.Message;

        // Connection hints are shown only after a successful run that produced some.
        bool showHints = outcome.Succeeded && outcome.ConnectHints.Count > 0;
        HintsHeading.Visibility = showHints ? Visibility.Visible : Visibility.Collapsed;
        HintsBox.Visibility = showHints ? Visibility.Visible : Visibility.Collapsed;
        HintsBox.Text = string.Join(Environment.NewLine, outcome.ConnectHints);

        // The undo line appears only when the outcome names an undo script path.
        UndoText.Text = outcome.UndoPath is null
            ? string.Empty
            : "To reverse, run as administrator:  powershell -ExecutionPolicy Bypass -File \"" + outcome.UndoPath + "\"";

        Refresh();
    }

    /// <summary>Closes the dialog and asks for the app to be restarted as administrator.</summary>
    private void OnElevate(object sender, RoutedEventArgs e)
    {
        RestartElevatedRequested = true;
        // Setting DialogResult closes the dialog with false; the caller reads
        // RestartElevatedRequested to decide on relaunching.
        DialogResult = false;
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // Closing is ignored while a run is in progress.
        if (_busy)
        {
            return;
        }

        // The dialog result tells the caller whether any run changed something.
        DialogResult = Changed;
    }
}
