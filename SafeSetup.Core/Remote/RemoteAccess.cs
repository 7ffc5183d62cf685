/*
 * Plans and applies turning an SSH server on or off on this Windows PC. Plan inspects the machine
 * once and builds an SshPlan: enable gets install, firewall, config, keys, shell and service
 * steps, disable gets stop and close steps, each flagged Needed, plus notes and warnings for the
 * user. Apply runs the confirmed plan only when it is valid, has work and is elevated. It first
 * writes an undo script built from the planned state, then runs each needed step in list order and
 * stops at the first failure. The steps share one run's timestamped backup paths, and the service
 * step uses a flag set by the config step to decide whether a rejected configuration can be
 * restored. After enabling, the machine is inspected again to report whether sshd runs and
 * listens, and how to connect.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using SafeSetup.Core.Native;
using ServiceState = SafeSetup.Core.Native.ServiceApi.State;
using StartType = SafeSetup.Core.Native.ServiceApi.StartType;

namespace SafeSetup.Core.Remote;

/// <summary>
/// Remote management over SSH: installs OpenSSH Server, writes the hardening configuration,
/// authorises a key, restricts the firewall rule to the local network, and starts the service.
///
/// <para>Every run leaves an undo script and configuration/key backups behind.</para>
/// </summary>
public static class RemoteAccess
{
    /// <summary>How long the Windows Update install may take. The user is expected to wait.</summary>
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(15);

    /// <summary>How long a PowerShell snippet may take before it is assumed wedged.</summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(2);

    // ---------- Planning ----------
    private const string StartScript = """
        $ErrorActionPreference = 'Stop'
        Set-Service -Name sshd -StartupType Automatic
        $svc = Get-Service -Name sshd
        if ($svc.Status -eq 'Running') { Restart-Service -Name sshd -Force } else { Start-Service -Name sshd }
        (Get-Service -Name sshd).WaitForStatus('Running', [TimeSpan]::FromSeconds(30))
        Write-Output "sshd is running and set to start with Windows."
        """;

    /// <summary>
    /// Any action other than Disable plans an enable. The state inspected here is kept in the plan
    /// and later feeds BuildUndo, so the undo script reflects the machine as it was at planning
    /// time, not at apply time.
    /// </summary>
    public static SshPlan Plan(Inventory inventory, SshAction action, PublicKey? key = null)
    {
        var state = SshState.Inspect();
        return action == SshAction.Disable
            ? PlanDisable(inventory, state)
            : PlanEnable(inventory, state, key);
    }

    /// <summary>
    /// Builds the enable plan in two parts: the steps come from BuildEnableSteps, and the checks
    /// below add notes and warnings around them. OrderByDescending on a bool puts true first, so
    /// the current user leads the list when they are an enabled administrator. For example, Bob
    /// (admin, current), Alice (admin) and Carol (admin, disabled) give [Bob, Alice].
    /// </summary>
    private static SshPlan PlanEnable(Inventory inventory, SshState state, PublicKey? key)
    {
        // Administrators: sshd only admits those who are administrators, so the child's own
        // Standard account can never sign in over SSH — which is what "administrators only" means.
        var administrators = inventory.Accounts
            .Where(a => a.IsAdministrator && !a.IsDisabled)
            .OrderByDescending(a => a.Sid.Equals(inventory.CurrentUserSid, StringComparison.OrdinalIgnoreCase))
            .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With nobody who could sign in, the plan is returned as invalid with this message rather
        // than with steps.
        if (administrators.Count == 0)
            return SshPlan.Invalid(SshAction.Enable, state, inventory.IsElevated,
                "No enabled administrator account exists on this PC, so nobody could sign in over SSH.");

        var notes = new List<string>();
        var warnings = new List<string>();
        var existingKeys = state.Keys;
        // SameKeyAs decides whether the given key is a duplicate. This is false whenever no key
        // was passed, which makes the keys step needed for a new key.
        bool keyAlreadyPresent = key != null && existingKeys.Keys.Any(k => k.SameKeyAs(key));

        // Without a key there are three outcomes. An unreadable key file is kept and only noted. A
        // readable file with no keys returns a plan that still lists its steps but carries an
        // Error. Any existing keys are kept, and planning continues.
        if (key == null)
        {
            // Property pattern: only a file that exists but cannot be read lands here. A file that
            // does not exist has no keys, so it falls through to the Error branch.
            if (existingKeys is { Exists: true, Readable: false })
                notes.Add("The administrators' key file exists but cannot be read without administrator rights, " +
                          "so it is kept as it is. If nobody can sign in afterwards, add your key.");
            else if (existingKeys.Keys.Count == 0)
                return new SshPlan
                {
                    Action = SshAction.Enable,
                    State = state,
                    Steps = BuildEnableSteps(state, null, existingKeys, keyAlreadyPresent: false),
                    IsElevated = inventory.IsElevated,
                    Administrators = administrators,
                    Error = "Your public key is needed first: SSH signs you in with a key, not a password, and " +
                            "no administrator key exists on this PC yet. On the computer you will connect FROM, run " +
                            "ssh-keygen -t ed25519 (Enter at every prompt), then give SafeSetup the one line from the " +
                            ".pub file it names: paste it into the key box in the app, or pass --key <file.pub> in the console.",
                };
        }

        // Steps are built only after the key checks, so keyAlreadyPresent reflects the key
        // actually given.
        var steps = BuildEnableSteps(state, key, existingKeys, keyAlreadyPresent);

        // The first administrator in the sorted list is used in the sample ssh command, which is
        // the current user whenever they qualify.
        var admin = administrators[0];
        notes.Add($"Sign in over SSH as an administrator of this PC: {string.Join(", ", administrators.Select(a => a.Name))}. " +
                    (state.LocalIPv4 is string ip
                        ? $"From your own computer: ssh {admin.Name}@{ip}"
                        : "This PC has no network address right now."));
        notes.Add("Over SSH an administrator gets a full administrator token, with no UAC prompt, " +
                    "so safesetup-check --fix works remotely.");

        // Matches only when a child account is recorded and is an administrator, since AllowGroups
        // administrators would then admit them.
        if (inventory.Child is { IsAdministrator: true } child)
            warnings.Add($"{child.Name} is an administrator, so \"administrators only\" admits them too. Make the child a " +
                         "Standard user first (check ACC002).");

        // These warnings and notes concern the download only, so they appear only when the server
        // is not installed yet. IsMetered() is compared with true, so an unknown (null) result
        // gives no warning.
        if (!state.ServerInstalled)
        {
            // On a metered connection Windows will not download the feature.
            if (NetworkCost.IsMetered() == true)
                warnings.Add("This PC's connection is marked metered, so Windows will not download the " +
                             "OpenSSH Server feature: the install sits at the same percentage for ever. Turn off Metered " +
                             "connection for this network (Settings > Network & internet > Wi-Fi or Ethernet > the network's " +
                             "properties), then open Remote management again. Windows switches it on by itself on some new PCs.");

            // A pending restart usually leaves a fresh install unusable.
            if (state.RestartPending)
                warnings.Add("Windows is waiting for a restart, probably from a recent update, even though neither Windows Update nor " +
                             "the power menu may say so. Installing OpenSSH Server now usually ends as \"restart pending\" with the " +
                             "feature unusable. Restart this PC first, then open Remote management again.");
            else
                notes.Add("Installing OpenSSH Server downloads it from Windows Update and can take several minutes with no visible " +
                          "progress. If Windows has installed updates recently it may need a restart afterwards, without showing a " +
                          "prompt: if SSH does not come up, restart this PC and open Remote management again, which then finishes " +
                          "in seconds.");
        }

        // Each stale route gets its own warning, along with the command that deletes it.
        foreach (var route in state.StaleRoutes)
            warnings.Add($"A permanent route sends {route.Destination} traffic through {route.Gateway}, which does not answer. " +
                         "Windows cannot identify a network while a route's gateway is missing, so it calls this network " +
                         "\"Unidentified\" and treats it as Public after every reconnect, which blocks SSH whatever the network's " +
                         $"own properties say. Remove it in an administrator PowerShell: {route.DeleteCommand}");

        // SSH only listens on private and domain profiles, so this is the usual reason a connection times out.
        foreach (var network in state.Networks.Where(n => !n.IsTrusted))
            warnings.Add($"This PC is on \"{network.Name}\", which Windows has marked {network.Category}. SSH " +
                         "will not be reachable until it is marked Private: Settings > Network & internet > " +
                         (network.Category.Contains("Public", StringComparison.OrdinalIgnoreCase) ? "Wi-Fi or Ethernet" : "the network") +
                         " > this network's properties > Private network. The SafeSetup rule applies on private and domain " +
                         "networks only, on purpose, so a café network can never reach it.");

        // Say out loud that our rule replaces the OpenSSH default (any address, all networks).
        foreach (var rule in state.ActiveAllowRules
            .Where(r => r.AnyRemoteAddress
                && !r.Name.Equals(SshdConfig.DefaultRuleName, StringComparison.OrdinalIgnoreCase)
                && !r.Name.Equals(SshdConfig.SafeSetupRuleName, StringComparison.OrdinalIgnoreCase)))
            warnings.Add($"Firewall rule \"{rule.DisplayName}\" also allows port {state.Port} from any address" +
                         $"{(rule.FromGroupPolicy ? " (set by Group Policy)" : "")}. SafeSetup only changes rules it " +
                         "created or that OpenSSH installed; remove or narrow this one yourself.");

        // Compared with false so that an unknown firewall state (null) gives no warning.
        if (state.FirewallOnPrivate == false)
            warnings.Add("Windows Firewall is off for private networks, so no rule can limit where connections come from. " +
                         "Turn it on in Windows Security.");

        // Reaching this point means the plan has no Error. Notes and warnings are advisory and do
        // not block Apply.
        return new SshPlan
        {
            Action = SshAction.Enable,
            State = state,
            Steps = steps,
            IsElevated = inventory.IsElevated,
            Key = key,
            Administrators = administrators,
            Notes = notes,
            Warnings = warnings,
        };
    }

    /// <summary>The work still to do when enabling, given what is already in place.</summary>
    private static List<SshStep> BuildEnableSteps(SshState state, PublicKey? key, AdministratorKeys existingKeys, bool keyAlreadyPresent)
    {
        // Always listed, with what WOULD be done: the confirmation shows the whole plan, not
        // an empty list when a run finds everything already in place.
        var steps = new List<SshStep>
        {
            new("install", "Install OpenSSH Server",
                "A Windows optional feature, downloaded from Windows Update. Expect several minutes with little sign of " +
                "progress; a restart may be needed afterwards if updates were installed recently.",
                !state.ServerInstalled),
            new("firewall", "Allow SSH from the local network only",
                $"Creates the firewall rule \"{SshdConfig.SafeSetupRuleDisplayName}\": TCP {state.Port}, from " +
                "addresses on this PC's own subnet, on private and domain networks. Disables the rule the OpenSSH " +
                "feature installs, which allows every address on every network.",
                !state.ServerInstalled || !state.SafeSetupRuleCorrect || state.DefaultRule?.Enabled == true),
            new("config", "Require keys, and admit administrators only",
                "Writes a SafeSetup block at the top of sshd_config: PasswordAuthentication no, so nothing can be guessed " +
                "over the network, and AllowGroups administrators, so the child's Standard account cannot sign in at all. " +
                "The previous file is backed up first.",
                !state.ServerInstalled || !state.Config.Exists || !state.Config.Readable
                    || !state.Config.HasSafeSetupBlock || !state.Config.PasswordsDisabled || !state.Config.AdministratorsOnly),
            new("keys", existingKeys.Keys.Count > 0 && key == null
                    ? "Keep the existing administrator keys"
                    : "Authorise your key",
                key != null
                    ? $"Adds {key.Type} {key.Fingerprint}" + (key.Comment == null ? "" : $" ({key.Comment})") +
                      " to administrators_authorized_keys, which only Administrators and SYSTEM may write — sshd ignores the file otherwise."
                    : existingKeys.Keys.Count > 0
                        ? $"{existingKeys.Keys.Count} key(s) already in administrators_authorized_keys." +
                          (existingKeys.AclSecure == false ? " Its permissions will be tightened: " + existingKeys.AclDetail + "." : "")
                        : "Waiting for your public key. Paste the line, browse to the .pub file, or enter a URL " +
                          "that serves it (for example https://github.com/<username>.keys).",
                key != null
                    ? !keyAlreadyPresent || existingKeys.AclSecure == false
                    : existingKeys.Keys.Count == 0 || existingKeys.AclSecure == false),
            new("shell", "Make PowerShell the remote shell",
                "Sets HKLM\\SOFTWARE\\OpenSSH\\DefaultShell to powershell.exe, so commands sent over SSH " +
                "run in PowerShell.",
                !state.DefaultShellIsPowerShell),
            new("service", "Start the SSH server and keep it running",
                "Sets the sshd service to start with Windows, then starts (or restarts) it so the " +
                "settings above take effect.",
                !state.IsRunning || state.StartType != StartType.Automatic),
        };

        // A settings change needs a restart, even when the rule and key already came out right.
        bool configChanges = steps.Any(s => s.Id is "config" or "keys" && s.Needed);
        // `s.Id is "config" or "keys" && s.Needed` binds as (Id is config-or-keys) && Needed.
        // Example: the rule is correct and sshd is running Automatic, but a new key arrives. Keys
        // is needed and service is not, so service is forced on with a restart-only detail.
        if (configChanges && !steps.First(s => s.Id == "service").Needed)
        {
            // Index lookup by Id; the service step is always present in the list above, so
            // FindIndex never returns -1 here.
            int index = steps.FindIndex(s => s.Id == "service");
            // The `with` expression copies the step record, changing only Needed and Detail, and
            // writes it back at the same position so the run order is kept.
            steps[index] = steps[index] with
            {
                Needed = true,
                Detail = "Restarts the sshd service so the settings above take effect.",
            };
        }
        // List order is run order in Apply. Install comes first so the later steps have files to
        // work on, config precedes service so configWritten is known when the service starts, and
        // service comes last to load every change.
        return steps;
    }

    /// <summary>
    /// Disable plans only what is still open: a stopped and disabled service and closed rules give
    /// no work.
    /// </summary>
    private static SshPlan PlanDisable(Inventory inventory, SshState state)
    {
        // With no server there is nothing to stop, so the plan is invalid rather than empty.
        if (!state.ServerInstalled)
            return SshPlan.Invalid(SshAction.Disable, state, inventory.IsElevated,
                "OpenSSH Server is not installed on this PC, so there is nothing to turn off.");

        // Only the SafeSetup rule and the OpenSSH default rule count, with names compared
        // case-insensitively. Other rules that allow the port are left alone, matching the
        // "Nothing else is removed" detail.
        bool firewallOpen = state.Rules.Any(r => r.Enabled
            && (r.Name.Equals(SshdConfig.SafeSetupRuleName, StringComparison.OrdinalIgnoreCase)
                || r.Name.Equals(SshdConfig.DefaultRuleName, StringComparison.OrdinalIgnoreCase)));

        // The stop step is needed unless the service is both Stopped and Disabled. A stopped
        // service that is still set to Automatic would come back at the next boot.
        return new SshPlan
        {
            Action = SshAction.Disable,
            State = state,
            Steps =
            [
                new("stop", "Stop the SSH server and stop it starting with Windows",
                    "Stops the sshd service and sets its start type to Disabled.",
                    state.Service != ServiceState.Stopped || !state.IsDisabled),
                new("close", "Close the firewall to SSH",
                    "Disables the SafeSetup rule and the OpenSSH default rule. Nothing else is removed.",
                    firewallOpen),
            ],
            IsElevated = inventory.IsElevated,
            Notes = ["The server, its configuration and the authorised keys stay on the PC, so turning it back " +
                     "on is quick. To remove it entirely: Remove-WindowsCapability -Online -Name OpenSSH.Server~~~~0.0.1.0"],
        };
    }

    // ---------- Apply ----------

    /// <summary>
    /// Runs the confirmed plan step by step, after writing an undo script that reverses it.
    /// </summary>
    public static SshOutcome Apply(SshPlan plan, Action<string>? progress = null)
    {
        // The refusals are checked in this order, so an invalid plan reports its own Error, and a
        // plan with nothing to do reports success even without elevation. In both cases nothing is
        // written, not even an undo script.
        if (!plan.IsValid)
            return new SshOutcome(false, plan.Error, null, []);
        if (!plan.HasWork)
            return new SshOutcome(true, "Already set up the way SafeSetup would set it. Nothing was changed.", null, []);
        // Elevation is the plan's recorded value, not a fresh check.
        if (!plan.IsElevated)
            return new SshOutcome(false, "Enabling or disabling SSH installs a Windows feature, changes a service and the " +
                                         "firewall, and needs administrator rights.", null, []);

        var log = new List<string>();
        // Every progress line goes both to the returned log and to the optional live callback.
        void Say(string line)
        {
            log.Add(line);
            progress?.Invoke(line);
        }

        // One local timestamp at seconds resolution names the undo script and both backups, so the
        // files of one run can be matched up.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        // LocalApplicationData resolves for the account running this process, which is the
        // elevated user.
        string backupDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SafeSetup", "backups");
        // These paths are fixed before any step runs, because the undo script embeds them. Only
        // WriteConfig and WriteKeys create the files, which is why the undo script tests each path
        // before copying.
        string configBackup = Path.Combine(backupDir, $"sshd_config-{stamp}.bak");
        string keysBackup = Path.Combine(backupDir, $"administrators_authorized_keys-{stamp}.bak");

        // The undo script is written BEFORE anything changes: a run that stops midway must
        // still leave something that puts the machine back.
        string undoScript;
        // Only IO and access errors are turned into a refusal; other exceptions propagate out of
        // Apply.
        try
        {
            Directory.CreateDirectory(backupDir);
            undoScript = Path.Combine(backupDir, $"remote-access-undo-{stamp}.ps1");
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(undoScript, BuildUndo(plan, configBackup, keysBackup), new UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new SshOutcome(false, $"Could not write the undo script: {ex.Message} Refusing to change anything without one.", null, []);
        }
        Say($"Undo script: {undoScript}");

        // restartNeeded is set by the install step and configWritten by the config step.
        // StartService reads configWritten, which relies on config running before service in the
        // step order.
        bool restartNeeded = false;
        bool configWritten = false;

        // Steps run strictly in plan order, and steps not marked Needed are skipped entirely.
        foreach (var step in plan.Steps.Where(s => s.Needed))
        {
            // The install step gets a longer first message because it can go minutes without
            // output.
            Say(step.Id == "install"
                ? $"{step.Title}... downloading from Windows Update; this can take several minutes with no progress shown."
                : $"{step.Title}...");
            (bool ok, string message) outcome;
            try
            {
                // plan.Key can be null here when the keys step is needed only to tighten the
                // permissions on existing keys. WriteKeys checks for null and rewrites the keys
                // already in the file.
                outcome = step.Id switch
                {
                    "install" => Install(Say, out restartNeeded),
                    "firewall" => ConfigureFirewall(plan.State.Port),
                    "config" => WriteConfig(configBackup, out configWritten),
                    "keys" => WriteKeys(plan.Key!, keysBackup),
                    "shell" => SetDefaultShell(),
                    "service" => StartService(configWritten, configBackup),
                    "stop" => StopService(),
                    "close" => CloseFirewall(),
                    _ => (false, $"Unknown step {step.Id}."),
                };
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                            or System.Security.SecurityException
                                            or Win32Exception
                                            or InvalidOperationException)
            {
                // The listed exception types become an ordinary failed step, so the run stops with
                // the undo hint. Other exception types escape Apply.
                outcome = (false, ex.Message);
            }
            Say("  " + (outcome.ok ? "done" : "FAILED") + ": " + outcome.message);
            // The first failure ends the run. Earlier changes stay in place, and restartNeeded is
            // passed on so a pending restart is still reported.
            if (!outcome.ok)
                return new SshOutcome(false, $"Stopped at \"{step.Title}\": {outcome.message} " +
                                             $"Earlier steps were applied; to reverse them run " +
                                             $"the undo script as an administrator: {undoScript}", undoScript, log,
                                             RestartNeeded: restartNeeded);
        }

        // Disable returns without inspecting the machine again.
        if (plan.Action == SshAction.Disable)
            return new SshOutcome(true, "SSH is off: the sshd service is stopped and disabled, and the firewall no " +
                                        "longer lets SSH in.", undoScript, log);

        // Verify what was applied, then say exactly how to get in.
        var after = SshState.Inspect();
        // Hints are built before the running check, so a failed outcome still tells the user how
        // to connect once sshd is up.
        var hints = ConnectHints(plan, after);

        // Every step can report success while the service is still not running; that counts as a
        // failure, with the actual service state quoted.
        if (!after.IsRunning)
            return new SshOutcome(false, "Everything was written, but the sshd service is " +
                                         $"{after.Service} rather than running. See the log, " +
                                         $"then try: sshd.exe -t (as administrator) for a configuration diagnosis. Undo: {undoScript}",
                                  undoScript, log, RestartNeeded: restartNeeded) { ConnectHints = hints };

        // Listening is judged from the state inspected after the run. Not listening yet is still
        // reported as success, with advice to scan again.
        string summary = after.Listening
            ? $"SSH is on and listening on port {after.Port}, for administrators with a key, from this network only."
            : $"SSH is on, but nothing is listening on port {after.Port} yet. Give it a moment, then scan again.";
        // This is set only when Install saw the capability as InstallPending.
        if (restartNeeded)
            summary += " Windows asked for a restart to finish installing the feature: restart this PC, then open " +
                       "Remote management again to check it is listening.";

        return new SshOutcome(true, summary, undoScript, log, RestartNeeded: restartNeeded) { ConnectHints = hints };
    }

    /// <summary>How to get in, built from what the PC actually ended up with.</summary>
    private static IReadOnlyList<string> ConnectHints(SshPlan plan, SshState after)
    {
        // The first administrator from planning, or a placeholder when the list is empty.
        string administrator = plan.Administrators.FirstOrDefault()?.Name ?? "<administrator>";
        // Without an IPv4 address the machine name is used, which only works where local name
        // resolution finds it.
        string target = after.LocalIPv4 ?? Environment.MachineName;
        var hints = new List<string>
        {
            $"ssh {administrator}@{target}",
            $"ssh {administrator}@{target} safesetup-check --json",
        };
        // Added only when a host key fingerprint could be read after the run.
        if (after.HostKeyFingerprint is string fingerprint)
            hints.Add("Host key fingerprint to expect on first connection: " + fingerprint);
        return hints;
    }

    // ---------- Steps ----------

    /// <summary>
    /// Installs the server with Add-WindowsCapability, reporting the capability's state while it
    /// runs: it downloads from Windows Update and can sit silent for several minutes, which is normal.
    /// </summary>
    private static (bool ok, string message) Install(Action<string> report, out bool restartNeeded)
    {
        // The out value must be set on every return path; it becomes true only in the
        // InstallPending branch.
        restartNeeded = false;

        // 'Stop' makes an install error end the script with a failure, so it shows in the exit
        // code and stderr.
        const string installScript = "$ErrorActionPreference = 'Stop'; " +
            "Add-WindowsCapability -Online -Name 'OpenSSH.Server~~~~0.0.1.0' | Out-Null";

        Process? installer;
        try
        {
            // The script is passed through Shell.Encode with -EncodedCommand, so its quotes and
            // tildes never go through command-line parsing.
            installer = Process.Start(new ProcessStartInfo(Shell.PowerShellExe,
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {Shell.Encode(installScript)}")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or IOException)
        {
            return (false, "PowerShell could not be started: " + ex.Message);
        }
        // Process.Start can return null without throwing, so this case has its own message.
        if (installer is null)
            return (false, "PowerShell could not be started.");

        using (installer)
        {
            // Both streams are drained in the background while the loop polls. A child that fills
            // an unread pipe would otherwise block.
            var outputTask = installer.StandardOutput.ReadToEndAsync();
            var errorTask = installer.StandardError.ReadToEndAsync();
            // UtcNow is used for elapsed time, so a local clock change such as daylight saving
            // does not distort the timeout.
            var started = DateTime.UtcNow;

            // Polls every 15 seconds. The capability state is checked before HasExited, so a
            // process that has just exited after a successful install still returns success.
            while (true)
            {
                // Each poll starts a separate PowerShell query, which can take up to
                // CommandTimeout on its own.
                string state = CapabilityState();
                var elapsed = DateTime.UtcNow - started;

                // "Installed" alone is not enough: sshd.exe must also be on disk before the later
                // steps can use it.
                if (state == "Installed" && File.Exists(SshdConfig.SshdExePath))
                {
                    FinishInstaller(installer);
                    return (true, $"OpenSSH Server is installed ({elapsed:m\\:ss}).");
                }
                // InstallPending is reported as success because the feature will work after a
                // restart; the flag makes Apply tell the user so.
                if (state == "InstallPending")
                {
                    restartNeeded = true;
                    FinishInstaller(installer);
                    return (true, "OpenSSH Server is installed, but Windows needs a restart before it can be used.");
                }
                if (installer.HasExited)
                {
                    // The process has exited, so Result only waits for the remaining buffered
                    // output of both streams.
                    string detail = (outputTask.Result + Environment.NewLine + errorTask.Result).Trim();
                    // Exit code 0 without an Installed state means Windows accepted the request
                    // but the feature is not usable, which points to a restart. A non-zero code
                    // carries PowerShell's own error text.
                    return installer.ExitCode == 0
                        ? (false, $"The install finished but Windows reports OpenSSH Server as '{state}'. Restart this PC and try again.")
                        : (false, "Windows could not install OpenSSH Server. " + Trim(detail) +
                                  " (Windows Update must be reachable, and the connection must not be metered.)");
                }
                // InstallTimeout is 15 minutes. Killing the whole tree also stops any child
                // processes the installer started.
                if (elapsed > InstallTimeout)
                {
                    try { installer.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                    return (false, $"OpenSSH Server was still '{state}' after {InstallTimeout.TotalMinutes:0} minutes. " +
                                   "Check that Windows Update is reachable and the connection is not metered, " +
                                   "restart this PC, then try again.");
                }

                // elapsed is formatted as minutes and seconds, for example 3:45.
                report($"Installing OpenSSH Server... {elapsed:m\\:ss} elapsed, Windows reports '{state}'. " +
                       "It downloads from Windows Update and shows no progress of its own; several minutes is normal.");
                Thread.Sleep(TimeSpan.FromSeconds(15));
            }
        }
    }

    /// <summary>
    /// Called once the capability is already Installed or InstallPending, so a process that lingers
    /// after that only delays the result.
    /// </summary>
    private static void FinishInstaller(Process installer)
    {
        // Give the installer a moment to exit on its own, then stop it.
        if (installer.WaitForExit(TimeSpan.FromSeconds(30)))
            return;
        try { installer.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
    }

    /// <summary>
    /// PowerShell prints the State enum as its name, for example "Installed". The last line is
    /// taken and trimmed, so "\r\nInstalled\r\n" gives "Installed". A failed query or empty output
    /// gives "Unknown".
    /// </summary>
    private static string CapabilityState()
    {
        var (ok, output) = Shell.RunPowerShell(
            "(Get-WindowsCapability -Online -Name 'OpenSSH.Server~~~~0.0.1.0').State", CommandTimeout);
        string last = output.Trim().Split('\n').LastOrDefault()?.Trim() ?? "";
        return !ok || string.IsNullOrEmpty(last) ? "Unknown" : last;
    }

    /// <summary>
    /// The script can be run repeatedly. An existing rule with SafeSetup's name is updated in
    /// place, otherwise it is created, both limited to sshd.exe, TCP on the given port,
    /// LocalSubnet, and the Private and Domain profiles. The OpenSSH default rule is disabled, not
    /// removed, and only when it is enabled; its Enabled value is compared by its text, 'True'.
    /// </summary>
    private static (bool ok, string message) ConfigureFirewall(int port)
    {
        var (ok, output) = Shell.RunPowerShell($$"""
            $ErrorActionPreference = 'Stop'
            $name = '{{SshdConfig.SafeSetupRuleName}}'
            $display = '{{SshdConfig.SafeSetupRuleDisplayName}}'
            $program = "$env:SystemRoot\System32\OpenSSH\sshd.exe"
            $port = {{port}}
            $rule = Get-NetFirewallRule -Name $name -ErrorAction SilentlyContinue
            if ($rule) {
                Set-NetFirewallRule -Name $name -NewDisplayName $display -Enabled True -Direction Inbound -Action Allow -Profile Private,Domain -RemoteAddress LocalSubnet -Protocol TCP -LocalPort $port -Program $program
                Write-Output "Updated rule $name."
            } else {
                New-NetFirewallRule -Name $name -DisplayName $display -Description 'Created by SafeSetup. Lets administrators reach this PC over SSH from devices on the same network only.' -Group 'SafeSetup' -Direction Inbound -Action Allow -Profile Private,Domain -RemoteAddress LocalSubnet -Protocol TCP -LocalPort $port -Program $program -Enabled True | Out-Null
                Write-Output "Created rule $name."
            }
            $default = Get-NetFirewallRule -Name '{{SshdConfig.DefaultRuleName}}' -ErrorAction SilentlyContinue
            if ($default -and "$($default.Enabled)" -eq 'True') {
                Disable-NetFirewallRule -Name '{{SshdConfig.DefaultRuleName}}'
                Write-Output 'Disabled the OpenSSH default rule (any address, all networks).'
            }
            """, CommandTimeout);
        // Trim reduces the script's output to one line either way.
        return ok ? (true, Trim(output)) : (false, "Firewall change failed. " + Trim(output));
    }

    /// <summary>
    /// written reports whether sshd_config now holds the rewritten text. It goes back to false when
    /// the previous text is restored, so StartService does not restore again.
    /// </summary>
    private static (bool ok, string message) WriteConfig(string backupPath, out bool written)
    {
        written = false;
        // CreateDirectory does nothing if the directory already exists.
        Directory.CreateDirectory(SshdConfig.Directory);

        // sshd_config only exists once the service has run at least once.
        if (!File.Exists(SshdConfig.Path))
        {
            // Prefers copying the shipped default template. Otherwise starting sshd once makes it
            // generate the file, and it is stopped straight away.
            if (File.Exists(SshdConfig.DefaultTemplatePath))
                File.Copy(SshdConfig.DefaultTemplatePath, SshdConfig.Path);
            else
            {
                var (started, startOutput) = Shell.RunPowerShell("""
                    $ErrorActionPreference = 'Stop'
                    Start-Service -Name sshd
                    (Get-Service -Name sshd).WaitForStatus('Running', [TimeSpan]::FromSeconds(30))
                    Stop-Service -Name sshd -Force
                    """, CommandTimeout);
                // Both conditions matter: the service can start and stop without producing the
                // file.
                if (!started || !File.Exists(SshdConfig.Path))
                    return (false, "sshd_config does not exist and could not be created. " + Trim(startOutput));
            }
        }

        // The current text is backed up before it is changed, so the backup always holds what sshd
        // last had.
        string original = File.ReadAllText(SshdConfig.Path);
        File.WriteAllText(backupPath, original, new UTF8Encoding(false));

        // SshdConfig.Rewrite produces the new text; the rest of this method only writes, validates
        // and reads it back.
        string updated = SshdConfig.Rewrite(original);
        File.WriteAllText(SshdConfig.Path, updated, new UTF8Encoding(false));
        written = true;

        // Validate before restarting: sshd refuses to load a bad file, and a service that
        // will not restart is worse than one left on the previous configuration.
        if (Directory.EnumerateFiles(SshdConfig.Directory, "ssh_host_*_key").Any())
        {
            // -t makes sshd parse the file and report errors without starting a server.
            var (valid, output) = Shell.Run(SshdConfig.SshdExePath, $"-t -f \"{SshdConfig.Path}\"", CommandTimeout);
            if (!valid)
            {
                // The previous text is put back right away, so a rejected file never stays in
                // place for the service step to load.
                File.WriteAllText(SshdConfig.Path, original, new UTF8Encoding(false));
                written = false;
                return (false, "sshd rejected the new configuration, so the previous one was put back. " +
                               "sshd said: " + Trim(output));
            }
        }

        // The read-back checks the two settings that matter, PasswordsDisabled and
        // AdministratorsOnly, whatever Rewrite produced.
        var reread = SshdConfig.Read();
        if (!reread.PasswordsDisabled || !reread.AdministratorsOnly)
            return (false, "The configuration was written but does not read back as expected.");
        return (true, "sshd_config updated; previous copy at " + backupPath + ".");
    }

    /// <summary>
    /// The key file is rebuilt from the parsed existing keys plus the new one, so a duplicate key
    /// is never added twice. When key is null, only the existing keys are written again and their
    /// permissions reset.
    /// </summary>
    private static (bool ok, string message) WriteKeys(PublicKey key, string backupPath)
    {
        string path = SshdConfig.AdministratorsKeysPath;
        var lines = new List<PublicKey>();
        // The backup is written only when a key file existed; otherwise the undo script removes
        // the file, since the planned state recorded none.
        if (File.Exists(path))
        {
            string[] existing = File.ReadAllLines(path);
            File.WriteAllLines(backupPath, existing);
            lines.AddRange(PublicKey.ParseFile(existing));
        }
        if (key != null && !lines.Any(k => k.SameKeyAs(key)))
            lines.Add(key);
        // An empty result writes nothing and leaves any existing file untouched.
        if (lines.Count == 0)
            return (false, "No key to write: the file holds none and none was given.");

        // Joined with LF and ending in a newline, with no byte-order mark.
        File.WriteAllText(path, string.Join('\n', lines.Select(k => k.Line)) + "\n", new UTF8Encoding(false));

        // sshd ignores a key file that anyone but Administrators or SYSTEM can write, so the owner
        // and the access list are set to exactly those two.
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        // Building the SIDs from WellKnownSidType works the same on any Windows display language.
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        // A new FileSecurity starts with no entries, so only the rules added below end up on the
        // file.
        var acl = new FileSecurity();
        // Setting the owner needs administrator rights, which Apply has already checked through
        // plan.IsElevated.
        acl.SetOwner(administrators);
        // Protection removes inherited entries without copying them in, so nothing from the parent
        // folder adds extra writers.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        acl.AddAccessRule(new FileSystemAccessRule(system, FileSystemRights.FullControl, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(administrators, FileSystemRights.FullControl, AccessControlType.Allow));
        // Applies the owner, the protection flag and both rules to the file in one call.
        new FileInfo(path).SetAccessControl(acl);

        // The ACL is inspected again, and only an explicit true counts; an unknown result is a
        // failure.
        var (secure, detail) = AdministratorKeys.InspectAcl(path);
        if (secure != true)
            return (false, "The keys file was written but its permissions are not what sshd requires: " + detail + ".");
        return (true, $"{lines.Count} key(s) in administrators_authorized_keys, {detail}.");
    }

    /// <summary>
    /// The DefaultShell value is set to SshState.PowerShellPath.
    /// </summary>
    private static (bool ok, string message) SetDefaultShell()
    {
        // The 64-bit registry view makes a 32-bit process write the same key that the 64-bit sshd
        // reads.
        using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // CreateSubKey opens the key if it exists and creates it otherwise. A null result becomes
        // an IOException, which Apply turns into a failed step.
        using var key = baseKey.CreateSubKey(SshdConfig.RegistryPath, writable: true)
            ?? throw new IOException("Could not open HKLM\\SOFTWARE\\OpenSSH for writing.");
        key.SetValue("DefaultShell", SshState.PowerShellPath, RegistryValueKind.String);
        return (true, "Remote commands will run in Windows PowerShell.");
    }

    /// <summary>
    /// Runs StartScript: set to Automatic, restart if running, start otherwise, then wait up to 30
    /// seconds for Running.
    /// </summary>
    private static (bool ok, string message) StartService(bool configWritten, string configBackup)
    {
        var (ok, output) = Shell.RunPowerShell(StartScript, CommandTimeout);
        // Success passes on StartScript's own confirmation line.
        if (ok)
            return (true, Trim(output));

        // A service that will not start is worse than one left as it was, and sshd says exactly why.
        if (configWritten && File.Exists(configBackup))
        {
            // sshd -t runs on the rejected file before it is replaced, so its diagnosis describes
            // the new configuration.
            string reason = Shell.Run(SshdConfig.SshdExePath, $"-t -f \"{SshdConfig.Path}\"", CommandTimeout).Item2;
            File.Copy(configBackup, SshdConfig.Path, overwrite: true);
            // The service is started again on the restored file. The step still fails either way;
            // restored only changes the wording.
            var (restored, restoreOutput) = Shell.RunPowerShell(StartScript, CommandTimeout);
            return (false, "sshd would not start with the new configuration, so the previous one was restored" +
                           (restored ? " and the service is running with it" : ", but it still did not start") +
                           $". sshd said: {Trim(reason)} {Trim(restoreOutput)}");
        }
        // When no config was written in this run, the start failure is reported as it is.
        return (false, "The sshd service did not start. " + Trim(output));
    }

    /// <summary>
    /// Stops sshd only if it is not already stopped, waits up to 30 seconds, then sets it to
    /// Disabled whatever state it was in.
    /// </summary>
    private static (bool ok, string message) StopService()
    {
        var (ok, output) = Shell.RunPowerShell("""
            $ErrorActionPreference = 'Stop'
            $svc = Get-Service -Name sshd
            if ($svc.Status -ne 'Stopped') {
                Stop-Service -Name sshd -Force
                $svc.WaitForStatus('Stopped', [TimeSpan]::FromSeconds(30))
            }
            Set-Service -Name sshd -StartupType Disabled
            Write-Output 'sshd is stopped and disabled.'
            """, CommandTimeout);
        // On failure, the trimmed PowerShell output is the whole message.
        return ok ? (true, Trim(output)) : (false, Trim(output));
    }

    /// <summary>
    /// Disables whichever of the two rules exists and leaves them in place, so enabling again only
    /// has to switch them back on. A missing rule is skipped without error.
    /// </summary>
    private static (bool ok, string message) CloseFirewall()
    {
        var (ok, output) = Shell.RunPowerShell($$"""
            $ErrorActionPreference = 'Stop'
            foreach ($name in '{{SshdConfig.SafeSetupRuleName}}', '{{SshdConfig.DefaultRuleName}}') {
                $rule = Get-NetFirewallRule -Name $name -ErrorAction SilentlyContinue
                if ($rule) { Disable-NetFirewallRule -Name $name; Write-Output "Disabled $name." }
            }
            """, CommandTimeout);
        // Trimmed output on both success and failure.
        return ok ? (true, Trim(output)) : (false, Trim(output));
    }

    // ---------- Undo ----------

    /// <summary>
    /// Builds a PowerShell script that puts back what <see cref="Apply"/> changed, using the
    /// state recorded when the plan was made plus the backups this run wrote.
    /// </summary>
    private static string BuildUndo(SshPlan plan, string configBackup, string keysBackup)
    {
        // before is the state from planning, not from this moment. A change between Plan and Apply
        // is not reflected in the undo script.
        var before = plan.State;
        var script = new StringBuilder();
        script.AppendLine($"# SafeSetup - undo for \"Remote management (SSH)\": {plan.Action} on {Environment.MachineName}, {DateTime.Now:yyyy-MM-dd HH:mm}.");
        script.AppendLine("# Run from an administrator PowerShell. Puts back what SafeSetup changed.");
        // 'Continue' lets every line run even if an earlier one fails, so a partly applied run is
        // still reversed as far as possible.
        script.AppendLine("$ErrorActionPreference = 'Continue'");
        script.AppendLine();

        // Disable undo puts back only the service state and the two firewall rules it can turn
        // off.
        if (plan.Action == SshAction.Disable)
        {
            if (before.IsRunning)
                script.AppendLine("Start-Service -Name sshd");
            // StartTypeName always yields one of Automatic, Disabled or Manual.
            script.AppendLine($"Set-Service -Name sshd -StartupType {StartTypeName(before.StartType)}");
            if (before.SafeSetupRule is { Enabled: true })
                script.AppendLine($"Enable-NetFirewallRule -Name '{SshdConfig.SafeSetupRuleName}'");
            if (before.DefaultRule is { Enabled: true })
                script.AppendLine($"Enable-NetFirewallRule -Name '{SshdConfig.DefaultRuleName}'");
            return script.ToString();
        }

        // The service is stopped first so the restored files and settings are read by a fresh
        // start.
        script.AppendLine("Stop-Service -Name sshd -Force -ErrorAction SilentlyContinue");
        // When the server did not exist before, there is no earlier start type to restore, so it
        // is disabled.
        script.AppendLine(before.ServerInstalled
            ? $"Set-Service -Name sshd -StartupType {StartTypeName(before.StartType)} -ErrorAction SilentlyContinue"
            : "Set-Service -Name sshd -StartupType Disabled -ErrorAction SilentlyContinue");
        script.AppendLine();

        // A rule that SafeSetup created is removed. A rule that already existed was overwritten in
        // place, and its earlier settings were not recorded, so only a comment is written.
        script.AppendLine(before.SafeSetupRule is null
            ? $"Remove-NetFirewallRule -Name '{SshdConfig.SafeSetupRuleName}' -ErrorAction SilentlyContinue"
            : $"# The rule '{SshdConfig.SafeSetupRuleName}' existed before and was updated in place; review it in Windows Defender Firewall.");
        // The default rule is turned back on only if it was enabled when planned.
        if (before.DefaultRule is { Enabled: true })
            script.AppendLine($"Enable-NetFirewallRule -Name '{SshdConfig.DefaultRuleName}' -ErrorAction SilentlyContinue");
        script.AppendLine();

        // Single-quoted PowerShell strings need their own quotes doubled.
        string quotedConfigBackup = configBackup.Replace("'", "''");
        // Both backup paths go inside single-quoted strings, so each quote is doubled. For
        // example, O'Neil becomes O''Neil.
        string quotedKeysBackup = keysBackup.Replace("'", "''");
        script.AppendLine("$config = Join-Path $env:ProgramData 'ssh\\sshd_config'");
        // A backup is copied back only if that run actually wrote one. A file that did not exist
        // at planning time is deleted instead.
        script.AppendLine(before.Config.Exists
            ? $"if (Test-Path -LiteralPath '{quotedConfigBackup}') {{ Copy-Item -LiteralPath '{quotedConfigBackup}' -Destination $config -Force }}"
            : "Remove-Item -LiteralPath $config -Force -ErrorAction SilentlyContinue   # did not exist before");
        script.AppendLine("$keys = Join-Path $env:ProgramData 'ssh\\administrators_authorized_keys'");
        // The same pattern applies to the key file: copy back the backup, or delete a file that
        // did not exist before.
        script.AppendLine(before.Keys.Exists
            ? $"if (Test-Path -LiteralPath '{quotedKeysBackup}') {{ Copy-Item -LiteralPath '{quotedKeysBackup}' -Destination $keys -Force }}"
            : "Remove-Item -LiteralPath $keys -Force -ErrorAction SilentlyContinue   # did not exist before");
        script.AppendLine();

        // A previous DefaultShell value is written back, with its quotes doubled. If none existed,
        // the value is removed.
        script.AppendLine(before.DefaultShell is string shell
            ? $"Set-ItemProperty -Path 'HKLM:\\{SshdConfig.RegistryPath}' -Name DefaultShell -Value '{shell.Replace("'", "''")}'"
            : $"Remove-ItemProperty -Path 'HKLM:\\{SshdConfig.RegistryPath}' -Name DefaultShell -ErrorAction SilentlyContinue");

        // The service is started again only if it was running at planning time; otherwise it stays
        // stopped from the first line.
        if (before.IsRunning)
        {
            script.AppendLine();
            script.AppendLine("Start-Service -Name sshd -ErrorAction SilentlyContinue   # it was running before");
        }

        script.AppendLine();
        // When the server was installed by this run, the uninstall line is written commented out,
        // so running the script never removes the feature by itself.
        script.AppendLine(before.ServerInstalled
            ? "# OpenSSH Server was already installed before SafeSetup ran, so it is left in place."
            : "# Remove-WindowsCapability -Online -Name 'OpenSSH.Server~~~~0.0.1.0'   # uncomment to uninstall the server entirely");
        return script.ToString();
    }

    /// <summary>
    /// Any start type other than Automatic or Disabled is restored as Manual.
    /// </summary>
    private static string StartTypeName(StartType type) => type switch
    {
        StartType.Automatic => "Automatic",
        StartType.Disabled => "Disabled",
        _ => "Manual",
    };

    /// <summary>
    /// Drops blank lines and PowerShell's error-position lines (those starting with "At line:" or
    /// "+"), then joins the rest with spaces. For example, "Error X\r\nAt line:1 char:1\r\n+ Foo"
    /// becomes "Error X".
    /// </summary>
    private static string Trim(string output)
    {
        var lines = output.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("At line:", StringComparison.Ordinal) && !l.StartsWith('+'))
            .ToList();
        string joined = string.Join(" ", lines);
        // Output over 600 characters is cut to the first 600 plus an ellipsis, so a long error
        // cannot flood the outcome message.
        return joined.Length > 600 ? joined[..600] + "…" : joined;
    }
}
