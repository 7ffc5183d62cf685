/*
 * Inspects, plans, installs and removes a scheduled task that runs an embedded PowerShell script
 * as SYSTEM every five minutes to restart the NextDNS service after its engine has stopped itself.
 * Inspect reads the task back through the Task Scheduler COM object into a WatchdogState. Plan
 * turns that state and the NextDNS detection into an ordered list of steps, each flagged as needed
 * or not. Apply writes an undo script first, then runs only the needed steps in order and stops at
 * the first failure. Every non-removal run ends by calling Inspect again to confirm what was
 * written.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CSharp.RuntimeBinder;
using SafeSetup.Core.Checks;
using PlanStep = SafeSetup.Core.Remote.SshStep;

namespace SafeSetup.Core.Watchdog;

/// <summary>
/// A scheduled task that restarts the NextDNS service when its DNS engine has stopped itself.
///
/// The engine's own log shows it ("DNS engine stopped automatically"), so the watchdog only
/// restarts the service after that, and at most three times an hour.
///
/// The task runs as SYSTEM, so its script is embedded in the task rather than kept as a file:
/// only an administrator can change a scheduled task.
/// </summary>
public static class NextDnsWatchdog
{
    /// <summary>
    /// Must start with a backslash: Unregister trims that backslash off to delete the folder from
    /// the root, and the cmdlets get it with a trailing backslash added.
    /// </summary>
    public const string TaskFolder = @"\SafeSetup";
    public const string TaskName = "NextDNS watchdog";
    public const string TaskPath = TaskFolder + @"\" + TaskName;
    /// <summary>
    /// IntervalIso and IntervalMinutes have to agree. Register builds the trigger from the minutes,
    /// while Plan compares the interval read back from the task XML with IntervalIso, so 5 minutes
    /// must read back as "PT5M" or every plan would see the task as outdated.
    /// </summary>
    public const string IntervalIso = "PT5M";
    public const int IntervalMinutes = 5;

    /// <summary>
    /// Compared case-insensitively with the Principal UserId in the task XML, and passed to
    /// Register as the principal's user id.
    /// </summary>
    private const string SystemSid = "S-1-5-18";
    private const string AuthenticatedUsersSid = "S-1-5-11";
    /// <summary>
    /// Grants Administrators and SYSTEM full control and Authenticated Users read, on the folder
    /// and the task and inherited by objects and containers under them.
    /// </summary>
    private const string Sddl = "D:(A;OICI;FA;;;BA)(A;OICI;FA;;;SY)(A;OICI;FR;;;AU)";
    /// <summary>
    /// Compared as a whole mask: an allow entry counts as read only if every one of these bits is
    /// set.
    /// </summary>
    private const int ReadMask = 131209;
    /// <summary>
    /// Asks GetSecurityDescriptor for the DACL part of the descriptor only.
    /// </summary>
    private const int DaclSecurityInformation = 4;

    /// <summary>
    /// The script quits quietly if the service is missing, fixes the start type, and just starts
    /// the service if it is not running. Otherwise it finds nextdns.log beside the service
    /// executable and acts only when the last engine start/stop line says it stopped automatically.
    /// Its own log is cut to the last 500 lines once it passes 262144 bytes. Each Note line begins
    /// with a 19-character timestamp, which both the hourly restart count and RunOnce parse back.
    /// </summary>
    public const string Script =
        "# SafeSetup NextDNS watchdog v1 - restarts the NextDNS service when its DNS engine has stopped itself.\r\n"
        + "$ErrorActionPreference = 'SilentlyContinue'\r\n"
        + "$name = 'NextDNSService'\r\n"
        + "$svc = Get-Service -Name $name\r\n"
        + "if (-not $svc) { exit 0 }\r\n"
        + "$logDir = Join-Path $env:ProgramData 'SafeSetup'\r\n"
        + "$log = Join-Path $logDir 'nextdns-watchdog.log'\r\n"
        + "function Note([string] $message) {\r\n"
        + "  New-Item -ItemType Directory -Force -Path $logDir | Out-Null\r\n"
        + "  Add-Content -LiteralPath $log -Value ('{0:yyyy-MM-dd HH:mm:ss} {1}' -f (Get-Date), $message)\r\n"
        + "  if ((Get-Item -LiteralPath $log).Length -gt 262144) {\r\n"
        + "    $keep = Get-Content -LiteralPath $log -Tail 500\r\n"
        + "    Set-Content -LiteralPath $log -Value $keep\r\n"
        + "  }\r\n"
        + "}\r\n"
        + "if ($svc.StartType -ne 'Automatic') {\r\n"
        + "  Set-Service -Name $name -StartupType Automatic\r\n"
        + "  Note 'start type was not Automatic; set it'\r\n"
        + "}\r\n"
        + "if ($svc.Status -ne 'Running') {\r\n"
        + "  Start-Service -Name $name\r\n"
        + "  Note ('service was {0}; started it' -f $svc.Status)\r\n"
        + "  exit 0\r\n"
        + "}\r\n"
        + "$exe = (Get-CimInstance Win32_Service -Filter \"Name='$name'\").PathName -replace '\"', ''\r\n"
        + "$file = Join-Path (Split-Path -Parent $exe) 'nextdns.log'\r\n"
        + "if (-not (Test-Path -LiteralPath $file)) { exit 0 }\r\n"
        + "$last = Get-Content -LiteralPath $file -Tail 400 | Where-Object { $_ -match 'DNS engine (started|stopped)' } | Select-Object -Last 1\r\n"
        + "if (\"$last\" -notmatch 'DNS engine stopped automatically') { exit 0 }\r\n"
        + "# If it keeps stopping, something else is wrong: at most three restarts an hour.\r\n"
        + "$recent = @()\r\n"
        + "if (Test-Path -LiteralPath $log) {\r\n"
        + "  $recent = @(Get-Content -LiteralPath $log -Tail 50 | Where-Object { $_ -match 'restarted the service' } |\r\n"
        + "    ForEach-Object { [datetime]::ParseExact($_.Substring(0, 19), 'yyyy-MM-dd HH:mm:ss', $null) } |\r\n"
        + "    Where-Object { $_ -gt (Get-Date).AddHours(-1) })\r\n"
        + "}\r\n"
        + "if ($recent.Count -ge 3) { exit 0 }\r\n"
        + "Restart-Service -Name $name -Force\r\n"
        + "Start-Sleep -Seconds 10\r\n"
        + "$after = Get-Content -LiteralPath $file -Tail 50 | Where-Object { $_ -match 'DNS engine (started|stopped)' } | Select-Object -Last 1\r\n"
        + "Note ('engine had stopped itself ({0}); restarted the service; now: {1}' -f \"$last\".Trim(), \"$after\".Trim())";

    /// <summary>
    /// Same file the embedded script writes to under $env:ProgramData, read here by LastLogLine and
    /// embedded in RunOnce's script.
    /// </summary>
    public static readonly string LogPath = Environment.ExpandEnvironmentVariables(
        @"%ProgramData%\SafeSetup\nextdns-watchdog.log");

    /// <summary>
    /// Limit handed to Shell.RunPowerShell for every command this class runs.
    /// </summary>
    private static readonly TimeSpan CommandTimeout = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Task XML elements live in this namespace, so each Descendants or Element lookup in Inspect
    /// must use it or it matches nothing.
    /// </summary>
    private static readonly XNamespace TaskNs =
        "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// Inspect compares a task's arguments with this string ordinally, so any edit to Script
    /// changes it and makes every existing task count as outdated until it is registered again.
    /// </summary>
    public static string Arguments { get; } =
        "-NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -EncodedCommand "
        + Shell.Encode(Script);

    // ---------------------------------------------------------------- inspection ----

    /// <summary>
    /// Reads the task through the Task Scheduler COM API rather than schtasks' text output.
    /// </summary>
    public static WatchdogState Inspect()
    {
        // Template for "no task": Readable but not Existing, with the watchdog log's last line
        // still filled in. The failure paths copy it and only set Readable to false and ReadError.
        WatchdogState missing = new WatchdogState(
            Readable: true, ReadError: null, Exists: false, Enabled: false,
            RunsAsSystem: false, Current: false, Interval: null, ReadableByUsers: null,
            LastRun: null, LastResult: null, NextRun: null, Xml: null,
            LastLogLine: LastLogLine());

        // Only the listed exception types become a Readable=false state; anything else still
        // propagates to the caller.
        try
        {
            Type? type = Type.GetTypeFromProgID("Schedule.Service");
            if (type == null)
            {
                // No COM class registered under that ProgID means the scheduler cannot be queried
                // at all, which is reported as unreadable rather than as a missing task.
                return missing with { Readable = false, ReadError = "Task Scheduler is not available." };
            }

            dynamic service = Activator.CreateInstance(type)!;
            service.Connect();

            dynamic folder;
            // A missing folder or task is an ordinary "not installed" result, not a read error;
            // IsNotFound decides which exceptions mean that.
            try { folder = service.GetFolder(TaskFolder); }
            catch (Exception e) when (IsNotFound(e)) { return missing; }

            dynamic task;
            try { task = folder.GetTask(TaskName); }
            catch (Exception e) when (IsNotFound(e)) { return missing; }

            // The values are copied out of the dynamic COM object into typed locals here; a
            // property of an unexpected type would raise RuntimeBinderException, caught below.
            string xml = task.Xml;
            bool enabled = task.Enabled;
            DateTime lastRun = task.LastRunTime;
            int lastResult = task.LastTaskResult;
            DateTime nextRun = task.NextRunTime;

            XDocument doc = XDocument.Parse(xml);

            // The first Principal's UserId, trimmed; null when there is none, which then fails the
            // SYSTEM comparison.
            string? userId = doc.Descendants(TaskNs + "Principal").FirstOrDefault()
                ?.Element(TaskNs + "UserId")?.Value.Trim();

            XElement? exec = doc.Descendants(TaskNs + "Exec").FirstOrDefault();
            string command = exec?.Element(TaskNs + "Command")?.Value.Trim() ?? "";
            string arguments = exec?.Element(TaskNs + "Arguments")?.Value.Trim() ?? "";

            // Takes the first Repetition element that has an Interval child; null if none does,
            // which Plan shows as "(never)".
            string? interval = doc.Descendants(TaskNs + "Repetition")
                .Select((r) => r.Element(TaskNs + "Interval")?.Value.Trim())
                .FirstOrDefault((i) => i != null);

            bool runsAsSystem = string.Equals(userId, SystemSid, StringComparison.OrdinalIgnoreCase);
            // Only the file name of the command is checked, while the arguments must match the
            // current Arguments exactly, so a task pointing at a different powershell.exe path
            // still counts as current.
            bool isOurs = command.EndsWith("powershell.exe", StringComparison.OrdinalIgnoreCase)
                && arguments.Equals(Arguments, StringComparison.Ordinal);

            bool? readable;
            // Reading permissions has its own try so that failing there leaves ReadableByUsers
            // null ("unknown") instead of turning the whole inspection into a read error.
            try
            {
                string? folderDescriptor =
                    folder.GetSecurityDescriptor(DaclSecurityInformation);
                string? taskDescriptor =
                    task.GetSecurityDescriptor(DaclSecurityInformation);
                // Both the folder and the task must grant read; for example a readable folder over
                // a task with an admin-only DACL gives false.
                readable = GrantsUsersRead(folderDescriptor) && GrantsUsersRead(taskDescriptor);
            }
            catch (Exception e) when (e is COMException or UnauthorizedAccessException
                                               or RuntimeBinderException)
            {
                // Null here stops Plan from scheduling the permissions step, since Plan only does
                // that when the value is false.
                readable = null;
            }

            // A run time in the year 2000 or earlier is treated as no run recorded, and LastResult
            // is dropped with it because it would describe no real run.
            return new WatchdogState(
                Readable: true, ReadError: null, Exists: true, Enabled: enabled,
                RunsAsSystem: runsAsSystem, Current: isOurs, Interval: interval,
                ReadableByUsers: readable,
                LastRun: lastRun.Year <= 2000 ? null : lastRun,
                LastResult: lastRun.Year <= 2000 ? null : lastResult,
                NextRun: nextRun.Year <= 2000 ? null : nextRun,
                Xml: xml, LastLogLine: LastLogLine());
        }
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException
                                      or InvalidOperationException or XmlException
                                      or RuntimeBinderException or NotImplementedException)
        {
            // Every caught failure, including malformed task XML, is reported with the exception
            // message and the watchdog's log line.
            return missing with { Readable = false, ReadError = e.Message };
        }
    }

    /// <summary>
    /// Whether the descriptor lets Authenticated Users, Everyone or Users read. Without that a
    /// scan that is not running as administrator cannot see the task.
    /// </summary>
    internal static bool GrantsUsersRead(string? sddl)
    {
        try
        {
            // A descriptor that fails to parse with an ArgumentException is caught below and
            // counts as not granting read.
            RawSecurityDescriptor descriptor = new RawSecurityDescriptor(sddl);
            if (descriptor.DiscretionaryAcl == null)
            {
                // With no DACL to read, the grant cannot be shown, so the answer is no.
                return false;
            }
            AceEnumerator aces = descriptor.DiscretionaryAcl.GetEnumerator();
            while (aces.MoveNext())
            {
                GenericAce ace = aces.Current;
                // Only plain access-allowed entries can grant; every other entry type, including
                // object and callback entries, is skipped.
                if (ace is not CommonAce allow || ace.AceType != AceType.AccessAllowed)
                {
                    continue;
                }
                string sid = allow.SecurityIdentifier.Value;
                // Authenticated Users, Everyone (S-1-1-0) or BUILTIN\Users (S-1-5-32-545), with
                // GENERIC_READ or the read rights spelled out.
                bool isUsers = sid == AuthenticatedUsersSid || sid == "S-1-1-0" || sid == "S-1-5-32-545";
                // Either GENERIC_READ alone, or every bit of ReadMask; an entry carrying only some
                // of ReadMask's bits fails the check.
                if (isUsers && ((allow.AccessMask & unchecked((int)0x80000000)) != 0
                    || (allow.AccessMask & ReadMask) == ReadMask))
                {
                    return true;
                }
            }
            return false;
        }
        catch (ArgumentException)
        {
            // Parse failures give false rather than an exception, so Inspect sees false here.
            return false;
        }
    }

    /// <summary>
    /// Recognises "not found" either by exception type or, for COM errors that arrive as other
    /// exception types, by one of two HRESULT values.
    /// </summary>
    private static bool IsNotFound(Exception e)
    {
        bool notFound = e is FileNotFoundException or DirectoryNotFoundException;
        if (!notFound)
        {
            // HResult is a signed int; reinterpreting it as uint lets it be compared with the hex
            // literals, which are above int.MaxValue.
            uint hr = unchecked((uint)e.HResult);
            notFound = hr == 0x80070002 || hr == 0x80070003;
        }
        return notFound;
    }

    /// <summary>The last non-blank line of the watchdog's own log.</summary>
    private static string? LastLogLine()
    {
        try
        {
            // Reads the whole file lazily and keeps the last line that is not blank, trimmed; null
            // when the file is absent.
            return File.Exists(LogPath)
                ? File.ReadLines(LogPath).LastOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim()
                : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A log locked by a running watchdog or unreadable to this account gives null rather
            // than failing the inspection.
            return null;
        }
    }

    // ------------------------------------------------------------------- plan -------

    public static WatchdogPlan Plan(Inventory inventory, WatchdogAction action)
    {
        // Inspection happens here, so a plan reflects the task as it is now; Apply reads the state
        // it needs from the plan's State instead of looking again.
        WatchdogState state = Inspect();
        NextDns.App app = NextDns.Detect().App;

        // An unreadable task is checked before anything else because none of the later decisions
        // can be trusted without the state.
        if (!state.Readable)
        {
            return Invalid(action, state, inventory.IsElevated,
                "The watchdog task could not be read: " + state.ReadError
                + " Run SafeSetup as an administrator.");
        }
        // Removal is allowed even when NextDNS is no longer installed, so this is decided before
        // the app check.
        if (action == WatchdogAction.Remove)
        {
            if (!state.Exists)
            {
                return Invalid(action, state, inventory.IsElevated,
                    "No SafeSetup watchdog task exists on this PC, so there is nothing to remove.");
            }
            // One step that is always needed. The undo's claim holds because removal requires an
            // existing task, so its XML is in State and Apply backs it up.
            return new WatchdogPlan
            {
                Action = action, State = state, IsElevated = inventory.IsElevated,
                Steps = new[]
                {
                    new PlanStep("remove", "Remove the watchdog task",
                        "Deletes " + TaskPath + " from Task Scheduler. NextDNS itself is not "
                        + "touched; its engine just goes back to staying stopped if it stops "
                        + "itself.", true)
                },
                Notes = new[] { "The undo script re-creates the task exactly as it was." }
            };
        }
        if (!app.Installed)
        {
            return Invalid(action, state, inventory.IsElevated,
                "The NextDNS app is not installed on this PC, so there is nothing for a watchdog "
                + "to restart.");
        }

        // The task counts as current only when all five conditions hold; for example, an enabled
        // SYSTEM task with the current script but a "PT10M" interval is not current and will be
        // registered again.
        bool current = state.Exists && state.Enabled && state.RunsAsSystem
            && state.Current && state.Interval == IntervalIso;
        bool taskWork = !current;
        // The permissions step is needed only for a task that is otherwise current and is known
        // not to be readable. Registration already applies the same permissions, and an unknown
        // (null) answer does not schedule the step.
        bool readable = current && state.ReadableByUsers == false;
        // Checked in this order, so a task that is both outdated and disabled gets the "update"
        // title; "Re-create" covers a current, enabled script whose principal or interval is
        // wrong.
        string taskTitle = !state.Exists ? "Create the watchdog task"
            : !state.Current ? "Update the watchdog task to this version"
            : !state.Enabled ? "Re-enable the watchdog task"
            : "Re-create the watchdog task";
        // Lists every mismatch, not only the one the title names; for example, a disabled task
        // repeating every PT10M gives " It exists but is disabled, repeats every PT10M rather than
        // PT5M."
        string why = state.Exists && !current
            ? " It exists but "
                + String.Join(", ", new[]
                {
                    state.Current ? null : "runs an older script",
                    state.Enabled ? null : "is disabled",
                    state.RunsAsSystem ? null : "does not run as SYSTEM",
                    state.Interval == IntervalIso ? null :
                        "repeats every " + (state.Interval ?? "(never)") + " rather than " + IntervalIso
                }.Where((s) => s != null)) + "."
            : "";
        // A missing log reading counts as not stopped.
        bool stopped = app.Log?.StoppedItself == true;

        List<PlanStep> steps = new List<PlanStep>();
        // Steps are added in the order Apply runs them, so the task exists before "run" starts it.
        steps.Add(new PlanStep("task", taskTitle,
            "Registers " + TaskPath + " in Task Scheduler: runs as SYSTEM every "
            + IntervalMinutes + " minutes, hidden, with no "
            + "window. Each run reads the last engine line of nextdns.log; when it is "
            + "\"DNS engine stopped automatically\" it restarts the NextDNSService service, at "
            + "most three times an hour, and notes what it did in " + LogPath + ". It also starts "
            + "the service if it is stopped and sets it to start with Windows." + why,
            taskWork));
        steps.Add(new PlanStep("readable", "Let every account read the task",
            "Gives the SafeSetup task folder and the task the permissions Windows' own task "
            + "folders have: Administrators and SYSTEM full control, Authenticated Users read. "
            + "Without it a scan that is not running as administrator cannot see the task and "
            + "reports it as unknown. Nobody but an administrator can change or run it either "
            + "way.",
            readable));
        // Running once is needed after any registration, or on its own when the engine has stopped
        // right now, even if the task is already current.
        steps.Add(new PlanStep("run", "Run it once now",
            stopped
                ? "NextDNS's engine has stopped itself right now (the service is running, but "
                  + "nextdns.log ends with \"DNS engine stopped automatically\"). Running the "
                  + "watchdog restarts it immediately rather than "
                  + "within " + IntervalMinutes + " minutes."
                : "Runs the watchdog immediately so its first check is not "
                  + "five minutes away. The engine is running at the moment, so "
                  + "it should find nothing to do.",
            taskWork || stopped));

        List<string> notes = new List<string>
        {
            "The script runs as SYSTEM, so it is embedded in the task itself rather than kept "
            + "as a file: only an administrator can change a scheduled task, whereas a file "
            + "could be edited by anyone with write access to it.",
        };
        // Only an explicit false adds the note; an unknown lock state says nothing.
        if (app.Locked == false)
        {
            notes.Add("The NextDNS profile is not locked on this PC (check DNS003). The watchdog "
                      + "only acts on the engine stopping itself; it does not override a tray app "
                      + "that has switched NextDNS off.");
        }

        return new WatchdogPlan
        {
            Action = action, State = state, IsElevated = inventory.IsElevated,
            Steps = steps, Notes = notes
        };
    }

    /// <summary>
    /// Builds a plan with no steps and the error text; Apply returns that text as its message when
    /// the plan is not valid.
    /// </summary>
    private static WatchdogPlan Invalid(WatchdogAction action, WatchdogState state,
        bool elevated, string error)
    {
        return new WatchdogPlan
        {
            Action = action, State = state, Steps = Array.Empty<PlanStep>(),
            IsElevated = elevated, Error = error
        };
    }

    // ------------------------------------------------------------------ apply -------

    public static WatchdogOutcome Apply(WatchdogPlan plan, Action<string>? progress = null)
    {
        // Checks run in this order: an invalid plan fails first, a plan with nothing to do
        // succeeds without needing elevation, and only real work requires administrator rights.
        if (!plan.IsValid)
        {
            return new WatchdogOutcome(false, plan.Error!, null, Array.Empty<string>());
        }
        if (!plan.HasWork)
        {
            return new WatchdogOutcome(true,
                "The watchdog is already in place and up to date. Nothing was changed.",
                null, Array.Empty<string>());
        }
        if (!plan.IsElevated)
        {
            return new WatchdogOutcome(false,
                "Creating or removing a scheduled task that runs as SYSTEM needs administrator "
                + "rights.", null, Array.Empty<string>());
        }

        List<string> log = new List<string>();
        // Each line goes both to the returned log and, when a callback is given, to the caller as
        // it happens.
        void Report(string line) { log.Add(line); progress?.Invoke(line); }

        // One timestamp is shared by the backup XML and the undo script, so a pair from the same
        // run can be matched by name.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        string backupDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SafeSetup", "backups");
        // A backup of the previous task XML is written only when a task existed; BuildUndo then
        // restores from it instead of just deleting.
        string? backupXml = plan.State.Xml == null
            ? null
            : Path.Combine(backupDir, "nextdns-watchdog-previous-" + stamp + ".xml");
        string undoPath;
        try
        {
            Directory.CreateDirectory(backupDir);
            if (backupXml != null)
            {
                // Written with Encoding.Unicode; the undo script reads it back with Get-Content
                // -Raw and hands it to Register-ScheduledTask -Xml.
                File.WriteAllText(backupXml, plan.State.Xml!, Encoding.Unicode);
            }
            undoPath = Path.Combine(backupDir, "nextdns-watchdog-undo-" + stamp + ".ps1");
            // The undo script is written as UTF-8 without a byte order mark.
            File.WriteAllText(undoPath, BuildUndo(plan, backupXml), new UTF8Encoding(false));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // No step runs unless the undo script exists on disk.
            return new WatchdogOutcome(false,
                "Could not write the undo script: " + e.Message
                + " Refusing to change anything without one.", null, Array.Empty<string>());
        }
        Report("Undo script: " + undoPath);

        // Only needed steps run, in plan order; the switch maps each step id to its action, and an
        // unrecognised id fails like any other step.
        foreach (PlanStep step in plan.Steps.Where((s) => s.Needed))
        {
            Report(step.Title + "...");
            (bool ok, string output) = step.Id switch
            {
                "task" => Register(),
                "readable" => MakeReadable(),
                "run" => RunOnce(),
                "remove" => Unregister(),
                _ => (false, "Unknown step " + step.Id + ".")
            };
            Report("  " + (ok ? "done" : "FAILED") + ": " + output);
            if (!ok)
            {
                // Steps already done are not rolled back here; the message points to the undo
                // script instead.
                return new WatchdogOutcome(false,
                    "Stopped at \"" + step.Title + "\": " + output
                    + " To reverse what was done, run the undo script as an "
                    + "administrator: " + undoPath,
                    undoPath, log);
            }
        }

        // After removal there is nothing left to read back, so the health check is skipped.
        if (plan.Action == WatchdogAction.Remove)
        {
            return new WatchdogOutcome(true, "The watchdog task has been removed.", undoPath, log);
        }
        // Re-reads the task through COM so that success is judged by what Task Scheduler actually
        // holds.
        WatchdogState now = Inspect();
        if (!now.Healthy)
        {
            return new WatchdogOutcome(false,
                "The task was registered, but reading it back does not match what was written. "
                + "Open Task Scheduler and look at " + TaskPath + ". Undo: " + undoPath,
                undoPath, log);
        }
        return new WatchdogOutcome(true,
            "The watchdog is in place: " + TaskPath + " runs as SYSTEM every "
            + IntervalMinutes + " minutes and restarts "
            + "NextDNS when its engine stops itself.", undoPath, log);
    }

    /// <summary>
    /// The trigger first fires one minute from now and then repeats every IntervalMinutes.
    /// IgnoreNew and the five-minute limit keep a slow run from overlapping the next one. -Force
    /// replaces an existing task. The permissions script runs in the same command, so a freshly
    /// registered task is readable without the separate step.
    /// </summary>
    private static (bool Ok, string Output) Register()
    {
        (bool ok, string output) = Shell.RunPowerShell(
            "$ErrorActionPreference = 'Stop'\r\n"
            + "$path = '" + TaskFolder + "\\'\r\n"
            + "$name = '" + TaskName + "'\r\n"
            + "$exe = \"$env:SystemRoot\\System32\\WindowsPowerShell\\v1.0\\powershell.exe\"\r\n"
            + "$action = New-ScheduledTaskAction -Execute $exe -Argument '" + Arguments + "'\r\n"
            + "$trigger = New-ScheduledTaskTrigger -Once -At (Get-Date).AddMinutes(1) "
            + "-RepetitionInterval (New-TimeSpan -Minutes " + IntervalMinutes + ")\r\n"
            + "$principal = New-ScheduledTaskPrincipal -UserId '" + SystemSid + "' -LogonType ServiceAccount -RunLevel Highest\r\n"
            + "$settings = New-ScheduledTaskSettingsSet -MultipleInstances IgnoreNew "
            + "-ExecutionTimeLimit (New-TimeSpan -Minutes 5) -StartWhenAvailable "
            + "-AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -Hidden\r\n"
            + "Register-ScheduledTask -TaskPath $path -TaskName $name -Action $action "
            + "-Trigger $trigger -Principal $principal -Settings $settings -Force "
            + "-Description 'Created by SafeSetup. Restarts the NextDNS service when its "
            + "DNS engine has stopped itself, so the filter does not stay silently off. "
            + "Notes what it did in %ProgramData%\\SafeSetup\\nextdns-watchdog.log.' | Out-Null\r\n"
            + SetSecurityScript + "\r\n"
            + "Write-Output \"Registered $path$name, readable by every account.\"",
            CommandTimeout);
        if (!ok)
        {
            // Trim strips PowerShell's position lines and caps the length, so the reason fits in
            // one progress line.
            return (false, "Task Scheduler refused the task. " + Trim(output));
        }
        return (true, Trim(output));
    }

    /// <summary>
    /// Gives the task folder and the task Administrators and SYSTEM full control and
    /// Authenticated Users read.
    /// </summary>
    private static string SetSecurityScript =>
        "$svc = New-Object -ComObject Schedule.Service\r\n"
        + "$svc.Connect()\r\n"
        + "$folder = $svc.GetFolder('" + TaskFolder + "')\r\n"
        + "$folder.SetSecurityDescriptor('" + Sddl + "', 0)\r\n"
        + "$folder.GetTask('" + TaskName + "').SetSecurityDescriptor('" + Sddl + "', 0)";

    /// <summary>
    /// Runs the same permissions script as Register, for a task that needs nothing else.
    /// </summary>
    private static (bool Ok, string Output) MakeReadable()
    {
        (bool ok, string output) = Shell.RunPowerShell(
            "$ErrorActionPreference = 'Stop'\r\n"
            + SetSecurityScript + "\r\n"
            + "Write-Output 'Authenticated Users can now read the task and its folder.'",
            CommandTimeout);
        if (!ok)
        {
            return (false, "The permissions could not be set. " + Trim(output));
        }
        return (true, Trim(output));
    }

    /// <summary>
    /// The start time is taken two seconds early so a log line written in the same second still
    /// counts. The loop polls every half second until the task leaves Running or 30 seconds pass.
    /// The last log line is then credited to this run only if its 19-character timestamp is at or
    /// after that start.
    /// </summary>
    private static (bool Ok, string Output) RunOnce()
    {
        (bool ok, string output) = Shell.RunPowerShell(
            "$ErrorActionPreference = 'Stop'\r\n"
            + "$before = (Get-Date).AddSeconds(-2)\r\n"
            + "Start-ScheduledTask -TaskPath '" + TaskFolder + "\\' -TaskName '" + TaskName + "'\r\n"
            + "# Wait for the run to finish rather than a fixed time: a few seconds when the engine is\r\n"
            + "# fine, around fifteen when it has to restart the service.\r\n"
            + "$deadline = (Get-Date).AddSeconds(30)\r\n"
            + "do {\r\n"
            + "    Start-Sleep -Milliseconds 500\r\n"
            + "    $state = (Get-ScheduledTask -TaskPath '" + TaskFolder + "\\' -TaskName '"
            + TaskName + "').State\r\n"
            + "} while (\"$state\" -eq 'Running' -and (Get-Date) -lt $deadline)\r\n"
            + "$log = '" + LogPath.Replace("'", "''") + "'\r\n"
            + "$line = if (Test-Path -LiteralPath $log) { Get-Content -LiteralPath $log -Tail 1 } else { $null }\r\n"
            + "$when = $null\r\n"
            + "if ($line) { $when = [datetime]::ParseExact($line.Substring(0, 19), 'yyyy-MM-dd "
            + "HH:mm:ss', $null) }\r\n"
            + "if ($when -and $when -ge $before) { Write-Output \"Watchdog: $line\" }\r\n"
            + "else { Write-Output 'The watchdog ran and found the engine running, so it "
            + "did nothing.' }",
            CommandTimeout);
        if (!ok)
        {
            return (false, "The task could not be started. " + Trim(output));
        }
        return (true, Trim(output));
    }

    /// <summary>
    /// Deletes the task, then deletes the folder only if it holds no tasks and no subfolders.
    /// </summary>
    private static (bool Ok, string Output) Unregister()
    {
        // The folder goes too once nothing else is left in it.
        (bool ok, string output) = Shell.RunPowerShell(
            "$ErrorActionPreference = 'Stop'\r\n"
            + "Unregister-ScheduledTask -TaskPath '" + TaskFolder + "\\' -TaskName '" + TaskName
            + "' -Confirm:$false\r\n"
            + "$svc = New-Object -ComObject Schedule.Service\r\n"
            + "$svc.Connect()\r\n"
            + "$folder = $svc.GetFolder('" + TaskFolder + "')\r\n"
            + "if ($folder.GetTasks(1).Count -eq 0 -and $folder.GetFolders(0).Count -eq 0) { "
            + "$svc.GetFolder('\\').DeleteFolder('" + TaskFolder.TrimStart('\\') + "', 0) }\r\n"
            + "Write-Output 'Removed " + TaskPath + ".'",
            CommandTimeout);
        if (!ok)
        {
            return (false, "The task could not be removed. " + Trim(output));
        }
        return (true, Trim(output));
    }

    /// <summary>
    /// The script unregisters the task first, ignoring errors so it works whether or not a task
    /// exists now. It then re-registers the saved XML when there was a previous task, so the same
    /// script reverses both an install and a removal.
    /// </summary>
    private static string BuildUndo(WatchdogPlan plan, string? previousXml)
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine("# SafeSetup undo script, written " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                      + ". Run as administrator.");
        sb.AppendLine("# Reverses: " + (plan.Action == WatchdogAction.Remove
            ? "removing" : "installing") + " the NextDNS watchdog task " + TaskPath + ".");
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine("Unregister-ScheduledTask -TaskPath '" + TaskFolder + "\\' -TaskName '"
                      + TaskName + "' -Confirm:$false -ErrorAction SilentlyContinue");
        if (previousXml != null)
        {
            // Single quotes are doubled because the path goes into PowerShell single-quoted
            // strings.
            string quoted = previousXml.Replace("'", "''");
            sb.AppendLine("# The task as it was before SafeSetup changed it:");
            sb.AppendLine("Register-ScheduledTask -TaskPath '" + TaskFolder + "\\' -TaskName '"
                          + TaskName + "' -Xml (Get-Content -Raw -LiteralPath '"
                          + quoted + "') -Force | Out-Null");
            sb.AppendLine("Write-Host 'Restored " + TaskPath + " from " + quoted + ".'");
        }
        else
        {
            // With no backup, undoing means the task simply should not exist.
            sb.AppendLine("Write-Host 'Removed " + TaskPath
                          + ". No task existed before SafeSetup created it.'");
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keeps the non-empty trimmed lines except PowerShell's position lines and joins them with
    /// spaces; for example, 700 characters of text become the first 600 followed by "…".
    /// </summary>
    private static string Trim(string output)
    {
        // PowerShell's error position lines ("At line:", "+ ...") are noise.
        List<string> lines = new List<string>();
        foreach (string raw in output.Split(new[] { "\r\n", "\n" },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            string l = raw.Trim();
            if (l.Length > 0 && !l.StartsWith("At line:", StringComparison.Ordinal)
                && !l.StartsWith('+'))
            {
                lines.Add(l);
            }
        }
        string text = String.Join(" ", lines);
        // The cap of 600 characters keeps long PowerShell errors from flooding the outcome
        // message.
        return text.Length <= 600 ? text : text.Substring(0, 600) + "…";
    }
}
