/*
 * Command-line entry point that audits a Windows PC against a child-account setup and can
 * optionally change it. It parses the flags into local settings and rejects conflicting
 * combinations. It then gathers an inventory and resolves the child account, and runs at most one
 * change mode (SSH, NextDNS watchdog or policy fix). Each mode plans, shows the plan, checks
 * elevation, asks for confirmation, applies, and then gathers the inventory again. Last, it
 * evaluates findings, prints them as JSON or as a console report with an optional update notice,
 * and turns the result into an exit code.
 */
using SafeSetup.Core;
using SafeSetup.Core.Remote;
using SafeSetup.Core.Watchdog;
using SafeSetupCheck;

internal class Program
{
    /// <summary>
    /// Returns the process exit code. Every return path uses the codes listed in the help text: 0
    /// for no failures or nothing to do, 1 for a failure, 2 for a usage error, 3 for not Windows, 4
    /// for needs elevation and 5 for a declined confirmation.
    /// </summary>
    private static int Main(string[] args)
    {
        // Runs before any argument parsing, so on other platforms even --help gives exit code 3.
        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            System.Console.Error.WriteLine("safesetup-check only runs on Windows.");
            return 3;
        }

        string requestedChild = null;
        bool json = false;
        bool fix = false;
        bool smartScreen = false;
        bool assumeYes = false;
        var allow = new System.Collections.Generic.List<string>();
        var scope = PolicyScope.User;
        bool enableSsh = false;
        bool disableSsh = false;
        var keys = new System.Collections.Generic.List<string>();
        bool watchdog = false;
        bool removeWatchdog = false;
        // Colour starts on only when NO_COLOR is unset; any value of the variable turns it off.
        bool color = System.Environment.GetEnvironmentVariable("NO_COLOR") == null;

        // Options that take a value pre-increment i to consume the next argument, and return 2 if
        // the list has ended. A repeated --child or --scope overwrites the earlier value, while
        // --allow and --key accumulate.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--child":
                case "-c":
                    // A following argument is taken as the username even if it starts with dashes,
                    // so "--child --json" audits an account named "--json".
                    if (++i >= args.Length) { System.Console.Error.WriteLine("--child needs a username."); return 2; }
                    requestedChild = args[i];
                    break;

                case "--fix":
                    fix = true;
                    break;
                case "--smartscreen":
                    smartScreen = true;
                    break;
                case "--scope":
                    if (++i >= args.Length) { System.Console.Error.WriteLine("--scope needs 'user' or 'machine'."); return 2; }
                    // Matching ignores case, so "Machine" and "USER" are accepted.
                    if (args[i].Equals("user", System.StringComparison.OrdinalIgnoreCase)) scope = PolicyScope.User;
                    else if (args[i].Equals("machine", System.StringComparison.OrdinalIgnoreCase)) scope = PolicyScope.Machine;
                    else { System.Console.Error.WriteLine("Unknown scope \"" + args[i] + "\". Use 'user' or 'machine'."); return 2; }
                    break;
                case "-y":
                case "--yes":
                    assumeYes = true;
                    break;
                case "--allow":
                    if (++i >= args.Length) { System.Console.Error.WriteLine("--allow needs an account address."); return 2; }
                    allow.Add(args[i]);
                    break;
                case "--enable-ssh":
                    enableSsh = true;
                    break;
                case "--disable-ssh":
                    disableSsh = true;
                    break;
                case "--key":
                    if (++i >= args.Length) { System.Console.Error.WriteLine("--key needs a public key, or the path to a .pub file."); return 2; }
                    keys.Add(args[i]);
                    break;
                case "--watchdog":
                    watchdog = true;
                    break;
                case "--remove-watchdog":
                    removeWatchdog = true;
                    break;

                case "--json":
                    json = true;
                    // JSON output always disables colour, whichever order --json and other flags
                    // appear in.
                    color = false;
                    break;
                case "--no-color":
                    color = false;
                    break;

                // Help prints and returns 0 at once. Later arguments are never parsed, and the
                // combination checks below never run.
                case "-h":
                case "-?":
                case "/?":
                case "--help":
                    PrintUsage();
                    return 0;

                // An unknown option writes its error to standard error, but the usage text goes to
                // standard output.
                default:
                    System.Console.Error.WriteLine("Unknown option: " + args[i]);
                    PrintUsage();
                    return 2;
            }
        }

        // All combination checks run after the whole list is parsed, so flag order never changes
        // the verdict.
        if (fix && json)
        {
            System.Console.Error.WriteLine("--fix is interactive and cannot be combined with --json.");
            return 2;
        }

        if (enableSsh && disableSsh)
        {
            System.Console.Error.WriteLine("--enable-ssh and --disable-ssh cannot be combined.");
            return 2;
        }
        if ((enableSsh || disableSsh) && (json || fix))
        {
            System.Console.Error.WriteLine("--enable-ssh and --disable-ssh are interactive and cannot be combined with --json or --fix.");
            return 2;
        }

        if (watchdog && removeWatchdog)
        {
            System.Console.Error.WriteLine("--watchdog and --remove-watchdog cannot be combined.");
            return 2;
        }
        // With the earlier checks, this leaves the SSH, watchdog and fix modes mutually exclusive,
        // so at most one of the change blocks below runs.
        if ((watchdog || removeWatchdog) && (json || fix || enableSsh || disableSsh))
        {
            System.Console.Error.WriteLine("--watchdog and --remove-watchdog are interactive and cannot be combined with --json, --fix or the SSH options.");
            return 2;
        }

        if (smartScreen && !fix)
        {
            System.Console.Error.WriteLine("--smartscreen only means something with --fix.");
            return 2;
        }
        if (keys.Count > 0 && !enableSsh)
        {
            System.Console.Error.WriteLine("--key only means something with --enable-ssh.");
            return 2;
        }
        // Only one key is accepted per run: "--key a --key b" is rejected here, even though the
        // list can hold both.
        if (keys.Count > 1)
        {
            System.Console.Error.WriteLine("Pass one --key. Run again to authorise another.");
            return 2;
        }

        // Set before any report output, including the plans printed by the change modes.
        Report.UseColor(color);

        var inventory = Inventory.Gather();
        // The raw --child value, or null when absent, is resolved and stored on the inventory,
        // where the auditor and the planners read it.
        inventory.Child = inventory.ResolveChild(requestedChild);

        // Only a name that was given but matched nothing is fatal. Without --child, a null Child
        // carries on.
        if (requestedChild != null && inventory.Child == null)
        {
            System.Console.Error.WriteLine("No account matching \"" + requestedChild + "\" was found on " + inventory.MachineName + ".");
            System.Console.Error.WriteLine("Known accounts:");
            // Lists each non-built-in account, with its full name and Microsoft account in
            // brackets. Blank names are dropped and case-insensitive duplicates are shown once.
            // For example, full name "Sam" and account "sam" print as "Sam".
            foreach (var a in inventory.Accounts.Where(a => !a.IsBuiltIn))
            {
                var names = new[] { a.FullName, a.MicrosoftAccount }.Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(System.StringComparer.OrdinalIgnoreCase);
                string extra = string.Join(", ", names);
                System.Console.Error.WriteLine("  " + a.Name + (extra.Length > 0 ? "  (" + extra + ")" : ""));
            }
            return 2;
        }

        if (disableSsh || enableSsh)
        {
            PublicKey key = null;
            string keyError = null;
            // The key is loaded only when enabling with exactly one --key. With no --key, key
            // stays null and the planner receives null. A load failure exits 2 before any plan is
            // made.
            if (enableSsh && keys.Count == 1 && !PublicKey.TryLoad(keys[0], out key, out keyError))
            {
                System.Console.Error.WriteLine("--key: " + keyError);
                return 2;
            }

            // The earlier check keeps both flags from being set together, so this choice is
            // unambiguous.
            var sshPlan = RemoteAccess.Plan(inventory,
                disableSsh ? SshAction.Disable : SshAction.Enable, key);

            // The plan is printed before the validity check, so the user sees it even when it is
            // then rejected.
            Report.WriteSshPlan(sshPlan);

            // The gates run in this order: invalid gives 1, no work gives 0, not elevated gives 4,
            // declined gives 5. So a plan with nothing to do returns 0 even from a non-admin
            // terminal.
            if (!sshPlan.IsValid)
            {
                System.Console.Error.WriteLine("  " + sshPlan.Error);
                return 1;
            }
            if (!sshPlan.HasWork)
            {
                System.Console.WriteLine();
                System.Console.WriteLine("  Already set up this way. Nothing to change.");
                return 0;
            }
            if (!sshPlan.IsElevated)
            {
                System.Console.WriteLine();
                System.Console.Error.WriteLine("  Nothing was changed: this installs a Windows feature and changes a service and the firewall, which needs elevation.");
                System.Console.Error.WriteLine("  Right-click Start > Terminal (Admin) and run the same command again.");
                return 4;
            }
            if (!Report.Confirm(assumeYes))
            {
                return 5;
            }

            System.Console.WriteLine();
            // Apply reports progress through the callback, which indents each line to match the
            // rest of the report.
            var sshResult = RemoteAccess.Apply(sshPlan, delegate (string line) { System.Console.WriteLine("  " + line); });
            Report.WriteSshOutcome(sshResult);

            // A failed apply exits 1 without the final audit.
            if (!sshResult.Succeeded)
            {
                return 1;
            }

            System.Console.WriteLine();
            System.Console.WriteLine("  Re-running the audit...");
            // The state has changed, so the inventory is gathered again and the child is resolved
            // against it as at start-up. Control then falls through to the audit, so the final
            // report shows the new state.
            inventory = Inventory.Gather();
            inventory.Child = inventory.ResolveChild(requestedChild);
        }

        if (watchdog || removeWatchdog)
        {
            // Follows the same plan, gate and apply sequence as the SSH block, with the same exit
            // codes.
            var wdPlan = NextDnsWatchdog.Plan(inventory,
                watchdog ? WatchdogAction.Install : WatchdogAction.Remove);

            Report.WriteWatchdogPlan(wdPlan);

            if (!wdPlan.IsValid)
            {
                System.Console.Error.WriteLine("  " + wdPlan.Error);
                return 1;
            }
            if (!wdPlan.HasWork)
            {
                System.Console.WriteLine();
                System.Console.WriteLine("  Already in place and up to date. Nothing to change.");
                return 0;
            }
            if (!wdPlan.IsElevated)
            {
                System.Console.WriteLine();
                System.Console.Error.WriteLine("  Nothing was changed: a scheduled task that runs as SYSTEM needs elevation to create or remove.");
                System.Console.Error.WriteLine("  Right-click Start > Terminal (Admin) and run the same command again.");
                return 4;
            }
            if (!Report.Confirm(assumeYes))
            {
                return 5;
            }

            System.Console.WriteLine();
            var wdResult = NextDnsWatchdog.Apply(wdPlan, delegate (string line) { System.Console.WriteLine("  " + line); });
            Report.WriteWatchdogOutcome(wdResult);

            if (!wdResult.Succeeded)
            {
                return 1;
            }

            System.Console.WriteLine();
            System.Console.WriteLine("  Re-running the audit...");
            inventory = Inventory.Gather();
            inventory.Child = inventory.ResolveChild(requestedChild);
        }

        if (fix)
        {
            // Unlike the SSH and watchdog paths, an invalid fix plan prints only its error and not
            // the plan itself.
            var plan = Remediation.Plan(inventory, allow, scope, null, smartScreen);
            if (!plan.IsValid)
            {
                System.Console.Error.WriteLine(plan.Error);
                return 1;
            }

            Report.WritePlan(plan);

            if (!plan.HasWork)
            {
                System.Console.WriteLine();
                System.Console.WriteLine("  Every policy already matches. Nothing to write.");
                return 0;
            }
            if (!plan.IsElevated)
            {
                System.Console.WriteLine();
                System.Console.Error.WriteLine("  Nothing was written: --fix changes HKEY_LOCAL_MACHINE and needs elevation.");
                System.Console.Error.WriteLine("  Right-click Start > Terminal (Admin) and run the same command again.");
                return 4;
            }
            if (!Report.Confirm(assumeYes))
            {
                return 5;
            }

            // Apply receives the same inventory the plan was built from.
            var outcome = Remediation.Apply(plan, inventory);
            System.Console.WriteLine();
            System.Console.WriteLine("  " + outcome.Message);
            // The undo command is shown whenever a backup path exists, even if the apply then
            // failed, so a partial write can be reversed.
            if (outcome.BackupPath != null)
            {
                System.Console.WriteLine("  To reverse: reg import \"" + outcome.BackupPath + "\"");
            }
            if (!outcome.Succeeded)
            {
                return 1;
            }

            System.Console.WriteLine();
            System.Console.WriteLine("  Re-running the audit...");
            inventory = Inventory.Gather();
            inventory.Child = inventory.ResolveChild(requestedChild);
        }

        // The update check is started before evaluation so it can run while the audit works. It is
        // skipped for JSON so nothing but the JSON reaches standard output.
        var update = json ? null : UpdateCheck.CheckAsync(System.TimeSpan.FromSeconds(4), default(System.Threading.CancellationToken));

        // The audit always runs last, whether or not a change mode ran first.
        var findings = Auditor.Evaluate(inventory);

        if (json)
        {
            System.Console.WriteLine(Report.ToJson(findings, inventory));
        }
        else
        {
            Report.WriteConsole(findings, inventory);
            // Waits at most two more seconds after the report. If the check has not finished,
            // returned null or found nothing newer, nothing is printed.
            if (update != null && update.Wait(System.TimeSpan.FromSeconds(2)) && update.Result != null && update.Result.IsNewer)
            {
                System.Console.WriteLine();
                System.Console.WriteLine("  SafeSetup " + update.Result.LatestText + " is available (this is " + update.Result.CurrentText + "): https://downloads.example/download.html");
            }
        }

        // Only findings with Status.Fail affect the code: any such finding gives 1, and all other
        // statuses give 0.
        return findings.Any(f => f.Status == Status.Fail) ? 1 : 0;

        // Local function that prints the full usage text to standard output. It is used both for
        // --help and after an unknown option.
        void PrintUsage()
        {
            System.Console.WriteLine(@"safesetup-check - audits this PC against the SafeSetup Windows guide.

Checks the child account type, the HKLM Microsoft Edge lockdown policies, other
installed browsers, and the machine settings those depend on. Read-only: it never
changes anything.

Usage:
  safesetup-check [--child <name>] [--json] [--no-color]
  safesetup-check --fix [--child <name>] [--allow <email>]... [--smartscreen] [--yes]
  safesetup-check --enable-ssh [--key <public key or .pub file>] [--yes]
  safesetup-check --disable-ssh [--yes]
  safesetup-check --watchdog [--yes]
  safesetup-check --remove-watchdog [--yes]

Options:
  -c, --child <name>  Account to audit. Accepts a Windows username, a Microsoft
                      account address, a display name, or a SID. Auto-detected
                      when omitted.
      --json          Emit machine-readable JSON instead of a report.
      --no-color      Plain text (also honours the NO_COLOR variable).
  -h, --help          Show this help.

Fixing (the only mode that writes anything):
      --fix           Apply the Edge lockdown: the five step 7 policies, the four
                      step 9 SmartScreen policies, and the step 8 DNS-over-HTTPS
                      lock. Shows what will change, writes an undo .reg, then
                      asks before writing. Requires an administrator terminal.
      --scope <where> 'user' (default) writes into the child's own profile, so no
                      other account on the PC is touched, and removes any
                      machine-wide copies that would override it. 'machine'
                      writes to HKLM and applies to everyone.
      --allow <email> Additional account allowed to sign into Edge. Repeatable.
                      Only needed with --scope machine, where accounts outside
                      the pattern lose Edge.
      --smartscreen   Also set Windows' own SmartScreen to Block instead of Warn
                      (ShellSmartScreenLevel). This policy has no per-user form,
                      so it applies to every account on the PC, yours included.
  -y, --yes           Skip the confirmation prompt.

Remote management (so you can run this tool from your own computer):
      --enable-ssh    Install Windows' OpenSSH Server, allow it from this PC's own
                      network only, accept keys but never passwords, admit
                      administrators only, and start it. Shows every step and writes
                      an undo script first. Requires an administrator terminal.
      --key <key>     The public key to authorise: the line from your .pub file, the
                      path to it, or a URL that serves it, such as
                      https://github.com/<username>.keys. Needed the first time.
                      Make one on the computer you will connect from with:
                      ssh-keygen -t ed25519
      --disable-ssh   Stop the SSH server and close the firewall to it. The
                      configuration and keys are kept for next time.

NextDNS watchdog (check DNS006):
      --watchdog      Register a scheduled task, run as SYSTEM every 5 minutes, that
                      restarts the NextDNS service when its log shows the DNS engine
                      stopped itself — otherwise the service stays up, filtering and
                      logging nothing. Shows every step and the script, writes an undo
                      script, then asks. Requires an administrator terminal.
      --remove-watchdog
                      Delete that task. NextDNS itself is not touched.

Exit codes:
  0  no failures        1  at least one failure     2  usage error
  3  not Windows        4  needs elevation          5  fix declined

Run from an administrator terminal for a complete audit; without elevation some
profiles and policy keys cannot be read and are reported as unknown.");
        }
    }
}
