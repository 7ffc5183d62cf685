/*
 * Renders the checker's results and planned fixes as console text, and passes JSON output straight
 * to JsonReport.Build. Findings are grouped by category, each with a badge, wrapped detail and
 * optional remedy, command and guide link, followed by a count summary. The policy, SSH and
 * watchdog plan writers show every step before Confirm asks for approval, and the outcome writers
 * show the result and how to reverse it. All coloured text goes through Write and WriteInline,
 * which read the shared _color flag set by UseColor, and WriteWrapped fits long text to the
 * console width.
 */
using System.Text;
using SafeSetup.Core;
using SafeSetup.Core.Remote;
using SafeSetup.Core.Watchdog;

namespace SafeSetupCheck;

/// <summary>
/// Console and JSON output. Console colour is optional—PASS/FAIL/WARN read
/// correctly with no escape sequences at all.
/// </summary>
public static class Report
{
    /// <summary>
    /// Read by WriteInline on every write, so UseColor only changes output written after the call;
    /// defaults to colour on.
    /// </summary>
    private static bool _color = true;

    public static void UseColor(bool enabled) => _color = enabled;

    /// <summary>
    /// GroupBy keeps categories in order of first appearance, so findings of one category print
    /// together even when they are interleaved in the list.
    /// </summary>
    public static void WriteConsole(IReadOnlyList<Finding> findings, Inventory inv)
    {
        Line();
        Write("  SafeSetup Checker", ConsoleColor.White);
        Write($"  {inv.MachineName}  |  {DateTime.Now:yyyy-MM-dd HH:mm}", ConsoleColor.DarkGray);
        Line();

        foreach (var group in findings.GroupBy(f => f.Category))
        {
            Console.WriteLine();
            Write("  " + group.Key, ConsoleColor.Cyan);
            // The underline is never shorter than four dashes: "DNS" gets 4, "Browser" gets 7.
            Write("  " + new string('-', Math.Max(4, group.Key.Length)), ConsoleColor.DarkGray);

            foreach (var f in group)
            {
                var (badge, color) = Badge(f.Status);
                Console.Write("  ");
                WriteInline(badge, color);
                Console.WriteLine(" " + f.Title);
                WriteWrapped(f.Detail, ConsoleColor.Gray);

                if (f.Remedy is { } remedy)
                    WriteWrapped("-> " + remedy, ConsoleColor.Yellow);

                if (f.Command is { } command)
                {
                    Write("           Run in an administrator PowerShell:", ConsoleColor.DarkGray);
                    // Each command line prints on its own line, indented under the heading.
                    foreach (var line in command.Split(Environment.NewLine))
                        Write("             " + line, ConsoleColor.White);
                }

                // The guide link shows for any status other than Pass and Info, since there is
                // nothing to act on for those.
                if (f.Guide is not null && f.Status is not (Status.Pass or Status.Info))
                    WriteWrapped("   " + Guide.Label(f.Guide) + ": " + Guide.Url(f.Guide), ConsoleColor.DarkGray);
            }
        }

        Summarise(findings);
    }

    private static void Summarise(IReadOnlyList<Finding> findings)
    {
        // Counts are built over every Status value, so counts[s] below never throws; a status with
        // no findings maps to 0.
        var order = new[] { Status.Pass, Status.Fail, Status.Warn, Status.Unknown, Status.Info };
        var counts = Enum.GetValues<Status>().ToDictionary(s => s, s => findings.Count(f => f.Status == s));

        Console.WriteLine();
        Line();
        Write("  Summary", ConsoleColor.White);
        Console.Write("  ");
        foreach (var s in order)
        {
            var (badge, color) = Badge(s);
            WriteInline($"{badge} {counts[s]}   ", color);
        }
        Console.WriteLine();

        Console.WriteLine();
        // Failures take priority over warnings, and the green message needs zero Fail and zero
        // Warn; Unknown items do not block it and are reported on their own line below.
        if (counts[Status.Fail] > 0)
            Write(counts[Status.Fail] == 1
                ? "  1 check failed — a way for the child to get around the filtering. Work through the arrows above."
                : $"  {counts[Status.Fail]} checks failed — each one is a way for the child to get around the filtering. " +
                  "Work through the arrows above.",
                ConsoleColor.Red);
        else if (counts[Status.Warn] > 0)
            Write("  Nothing lets the child get around the filtering, but some settings are " +
                  "weaker than recommended.", ConsoleColor.Yellow);
        else
            Write("  Everything this tool can check matches the guide.", ConsoleColor.Green);

        if (counts[Status.Unknown] > 0)
            Write($"  {counts[Status.Unknown]} item(s) could not be checked from here — read those lines.",
                  ConsoleColor.DarkGray);

        Line();
    }

    /// <summary>
    /// Writes the price of each change and the accounts that would be locked out. A machine policy
    /// that disables profile sign-in affects <b>every</b> account, so the second group is the one
    /// to read before typing y.
    /// </summary>
    public static void WritePlan(FixPlan plan)
    {
        Console.WriteLine();
        // Any scope other than User is described as machine-wide.
        Write(plan.Scope == PolicyScope.User
            ? "  Scope: PER-USER — only the child's Windows account is affected."
            : "  Scope: MACHINE-WIDE — every account on this PC is affected.", ConsoleColor.White);
        Console.WriteLine();

        // Grouping on the (Target, KeyPath) pair keeps the same key path under machine and user
        // targets in separate blocks.
        foreach (var group in plan.Changes.GroupBy(c => (c.Target, c.KeyPath)))
        {
            Console.WriteLine(group.Key.Target == PolicyTarget.Machine
                ? $"  HKEY_LOCAL_MACHINE\\{group.Key.KeyPath}   [all users]"
                : $"  The child's own {group.Key.KeyPath} key   [child only]");

            foreach (var change in group)
            {
                // Any ChangeKind other than these three prints as a green "ok", meaning no write
                // is needed.
                var (word, color) = change.Change switch
                {
                    ChangeKind.Create => ("create", ConsoleColor.Yellow),
                    ChangeKind.Change => ("change", ConsoleColor.Yellow),
                    ChangeKind.Delete => ("remove", ConsoleColor.Red),
                    _ => ("ok", ConsoleColor.Green),
                };
                Console.Write("    [ ");
                // Left-aligned to six characters so the brackets line up: "create", "change" and
                // "remove" fill all six, and "ok" is padded with four spaces.
                WriteInline($"{word,-6}", color);
                // A removal shows only the value being removed; other changes show current ->
                // desired.
                Console.WriteLine(change.Change == ChangeKind.Delete
                    ? $" ] {change.Label} = {change.DesiredText}"
                    : $" ] {change.Label}: {change.CurrentText}  ->  {change.DesiredText}");
            }
            Console.WriteLine();
        }

        Console.WriteLine("  Accounts allowed to sign into Edge (for the child's profile):");
        foreach (var name in plan.Allowed)
            Write("    " + name, ConsoleColor.Green);

        foreach (var note in plan.Notes)
        {
            Console.WriteLine();
            WriteWrapped("  " + note, ConsoleColor.Cyan);
        }

        // The lock-out warning appears only when at least one account would lose Edge access.
        if (plan.LockedOut.Count == 0)
            return;

        Console.WriteLine();
        Write("  WARNING - these policies apply to every user of this PC, not just the child.",
              ConsoleColor.Yellow);
        Write("  With BrowserSignin = 2, these accounts will no longer be able to use Edge here:",
              ConsoleColor.Yellow);
        foreach (var name in plan.LockedOut)
            Write("    " + name, ConsoleColor.Red);
        Console.WriteLine();
        Console.WriteLine("  Use --scope user to affect only the child, or add them with --allow.");
    }

    /// <summary>
    /// Prints what <c>--enable-ssh</c> or <c>--disable-ssh</c> would do. The consequences come
    /// before the question, because the user is about to turn on remote access.
    /// </summary>
    public static void WriteSshPlan(SshPlan plan)
    {
        Console.WriteLine();
        Write(plan.Action == SshAction.Enable
            ? "  Remote management: ENABLE SSH — administrators only, keys only, this network only."
            : "  Remote management: TURN OFF SSH.", ConsoleColor.White);
        Console.WriteLine();

        foreach (var step in plan.Steps)
        {
            Console.Write("    [ ");
            // "do  " and "ok  " are both four characters, so step titles start in the same column.
            WriteInline(step.Needed ? "do  " : "ok  ", step.Needed ? ConsoleColor.Yellow : ConsoleColor.Green);
            Console.WriteLine(" ] " + step.Title);
            WriteWrapped(step.Detail, ConsoleColor.Gray);
        }

        if (plan.Key is { } key)
        {
            Console.WriteLine();
            // The key comment is added in parentheses only when it is non-null.
            Write($"  Key to authorise: {key.Type} {key.Fingerprint}{(key.Comment is null ? "" : " (" + key.Comment + ")")}",
                  ConsoleColor.Green);
        }

        foreach (var note in plan.Notes)
        {
            Console.WriteLine();
            WriteWrapped("  " + note, ConsoleColor.Cyan);
        }

        foreach (var warn in plan.Warnings)
        {
            Console.WriteLine();
            WriteWrapped("  WARNING - " + warn, ConsoleColor.Yellow);
        }
    }

    public static void WriteSshOutcome(SshOutcome outcome)
    {
        Console.WriteLine();
        Write("  " + outcome.Message, outcome.Succeeded ? ConsoleColor.Green : ConsoleColor.Red);
        // Connection hints print only when the outcome supplies at least one.
        if (outcome.ConnectHints.Count > 0)
        {
            Console.WriteLine();
            Console.WriteLine("  From your own computer, on the same network:");
            foreach (var hint in outcome.ConnectHints)
                Write("    " + hint, ConsoleColor.White);
        }
        // The undo command appears only when an undo script path was produced.
        if (outcome.UndoPath is { } undo)
        {
            Console.WriteLine();
            Console.WriteLine($"  To reverse (as administrator): powershell -ExecutionPolicy Bypass -File \"{undo}\"");
        }
    }

    /// <summary>Prints what <c>--watchdog</c> would do. The consequences come before the question.</summary>
    public static void WriteWatchdogPlan(WatchdogPlan plan)
    {
        Console.WriteLine();
        Write(plan.Action == WatchdogAction.Install
            ? "  NextDNS watchdog: INSTALL — \\SafeSetup\\NextDNS watchdog, as SYSTEM, every 5 minutes."
            : "  NextDNS watchdog: REMOVE \\SafeSetup\\NextDNS watchdog.", ConsoleColor.White);
        Console.WriteLine();

        foreach (var step in plan.Steps)
        {
            Console.Write("    [ ");
            WriteInline(step.Needed ? "do  " : "ok  ", step.Needed ? ConsoleColor.Yellow : ConsoleColor.Green);
            Console.WriteLine(" ] " + step.Title);
            WriteWrapped(step.Detail, ConsoleColor.Gray);
        }

        foreach (var note in plan.Notes)
        {
            Console.WriteLine();
            WriteWrapped("  " + note, ConsoleColor.Cyan);
        }

        // Make the script visible before running anything under SYSTEM.
        if (plan.Action == WatchdogAction.Install && plan.HasWork)
        {
            Console.WriteLine();
            Write("  The task runs this script:", ConsoleColor.DarkGray);
            // Splitting on both CRLF and LF prints the script one line at a time whichever line
            // endings it uses.
            foreach (var line in plan.Script.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
                Write("    " + line, ConsoleColor.DarkGray);
        }
    }

    public static void WriteWatchdogOutcome(WatchdogOutcome outcome)
    {
        Console.WriteLine();
        Write("  " + outcome.Message, outcome.Succeeded ? ConsoleColor.Green : ConsoleColor.Red);
        if (outcome.UndoPath is { } undo)
        {
            Console.WriteLine();
            Console.WriteLine($"  To reverse (as administrator): powershell -ExecutionPolicy Bypass -File \"{undo}\"");
        }
    }

    /// <summary>
    /// Returns true at once when --yes was given. Returns false when stdin is redirected, because
    /// no person can answer. Otherwise only a trimmed "y" or "yes" in any case returns true; an
    /// empty line or end of input (null) cancels.
    /// </summary>
    public static bool Confirm(bool assumeYes)
    {
        Console.WriteLine();
        if (assumeYes)
        {
            Console.WriteLine("  --yes supplied, applying without prompting.");
            return true;
        }

        if (Console.IsInputRedirected)
        {
            Console.Error.WriteLine("  Cannot prompt (input is redirected). Re-run interactively, or pass --yes.");
            return false;
        }

        Console.Write("  Apply these changes? [y/N] ");
        var answer = Console.ReadLine()?.Trim();
        var yes = answer is not null &&
                  (answer.Equals("y", StringComparison.OrdinalIgnoreCase) ||
                   answer.Equals("yes", StringComparison.OrdinalIgnoreCase));
        if (!yes)
            Console.WriteLine("  Cancelled. Nothing was written.");
        return yes;
    }

    public static string ToJson(IReadOnlyList<Finding> findings, Inventory inv) =>
        JsonReport.Build(findings, inv);

    /// <summary>
    /// Every badge is eight characters wide, so titles align. Unknown, or any status not listed,
    /// gets the "??" badge.
    /// </summary>
    private static (string Badge, ConsoleColor Color) Badge(Status status) => status switch
    {
        Status.Pass => ("[ PASS ]", ConsoleColor.Green),
        Status.Fail => ("[ FAIL ]", ConsoleColor.Red),
        Status.Warn => ("[ WARN ]", ConsoleColor.Yellow),
        Status.Info => ("[ INFO ]", ConsoleColor.Cyan),
        _ => ("[  ??  ]", ConsoleColor.DarkGray),
    };

    /// <summary>
    /// Greedy word wrap. Splitting on spaces with empty entries removed collapses runs of spaces.
    /// The 11-space indent matches "  " plus the 8-character badge plus one space, so wrapped text
    /// sits under the finding title.
    /// </summary>
    private static void WriteWrapped(string text, ConsoleColor color)
    {
        const int indent = 11;
        // With a 100-column window this gives 100 - 11 - 1 = 88 characters per line. A very narrow
        // window still wraps at 40 rather than going to zero or below.
        var width = Math.Max(40, SafeWidth() - indent - 1);

        var line = new StringBuilder();
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The check only flushes a non-empty line, so a word longer than the width goes on a
            // line of its own without being broken.
            if (line.Length > 0 && line.Length + word.Length + 1 > width)
            {
                Write(new string(' ', indent) + line, color);
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }
        // Empty or all-space text prints nothing.
        if (line.Length > 0)
            Write(new string(' ', indent) + line, color);
    }

    private static int SafeWidth()
    {
        // Windows without a console fall back to 100 columns.
        try { return Console.WindowWidth; }
        catch (IOException) { return 100; }   // headless and piped runs have no window
    }

    /// <summary>
    /// The rule is clamped to between 20 and 76 characters: a 100-column window gives 96, capped to
    /// 76; a 30-column window gives 26.
    /// </summary>
    private static void Line() => Write("  " + new string('=', Math.Min(76, Math.Max(20, SafeWidth() - 4))),
                                         ConsoleColor.DarkGray);

    private static void Write(string text, ConsoleColor color)
    {
        WriteInline(text, color);
        Console.WriteLine();
    }

    private static void WriteInline(string text, ConsoleColor color)
    {
        if (!_color)
        {
            Console.Write(text);
            return;
        }
        // The previous colour is restored so it does not carry into the uncoloured Console.Write
        // calls that follow, such as finding titles.
        var before = Console.ForegroundColor;
        Console.ForegroundColor = color;
        Console.Write(text);
        Console.ForegroundColor = before;
    }
}
