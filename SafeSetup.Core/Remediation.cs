using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SafeSetup.Core;

public static class Remediation
{
    /// <summary>
    /// A single registry value the tool owns, and where it has to live.
    /// <para>Most policies are <b>per-user</b>: Edge reads them from the signed-in account's own hive.
    /// An equivalent in <c>HKEY_LOCAL_MACHINE</c> governs every account on the PC.</para>
    /// </summary>
    private sealed record PolicyValue(
        string Key,
        string Name,
        RegistryValueKind Kind,
        object? Value,
        // True for the Windows SmartScreen policy, which Group Policy defines per-machine only.
        // It has no per-user form, so it cannot be aimed at one child at all.
        bool MachineOnly = false,
        // The setting's name when the registry value itself is named differently, if any.
        string? Alias = null)
    {
        // The name a selection refers to this value by.
        public string Handle => Alias ?? Name;
    }

    // Where Group Policy says these belong: HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Edge.
    public const string PolicyPath = @"SOFTWARE\Policies\Microsoft\Edge";
    public const string MachineKeyFull = @"HKEY_LOCAL_MACHINE\" + PolicyPath;

    public const string WindowsSystemPolicyPath = @"SOFTWARE\Policies\Microsoft\Windows\System";
    public const string WindowsSystemKeyFull = @"HKEY_LOCAL_MACHINE\" + WindowsSystemPolicyPath;

    // Parent of the policy keys, relative to a hive root.
    private const string PoliciesRoot = @"SOFTWARE\Policies";

    public const string ExtensionBlocklistPath = PolicyPath + @"\ExtensionInstallBlocklist";

    /// <summary>
    /// The JSON for the ProxySettings policy, which pins Edge to a direct connection with no proxy.
    /// </summary>
    public const string ProxyDirect = """{"ProxyMode": "direct"}""";

    public static FixPlan Plan(
        Inventory inventory,
        IEnumerable<string>? extraAllowed = null,
        PolicyScope scope = PolicyScope.User,
        IReadOnlyCollection<string>? only = null,
        bool includeWindowsSmartScreen = false)
    {
        var child = inventory.Child;
        if (child is null)
            return FixPlan.Invalid("No child account has been selected, so the Edge sign-in pattern cannot be built.");

        var allowed = BuildAllowList(child, extraAllowed);

        // Without an allow-list there is nothing to pin sign-in to, so building the restriction
        // anyway would be a lockout waiting to happen.
        if ((only is null || only.Contains("RestrictSigninToPattern", StringComparer.OrdinalIgnoreCase)) && allowed.Count == 0)
        {
            return FixPlan.Invalid(
                $"No Microsoft account address is known for \"{child.Name}\", so the sign-in pattern cannot be built. " +
                $"Sign in as the child once, then scan again.");
        }

        var pattern = allowed.Count == 0 ? string.Empty : BuildPattern(allowed);
        var notes = new List<string>();

        // A deliberately empty selection is a real request, so only a missing selection means
        // the whole plan.
        var desired = DesiredValues(pattern)
            .Where(v => only is null
                ? !v.MachineOnly || includeWindowsSmartScreen
                : only.Contains(v.Handle, StringComparer.OrdinalIgnoreCase))
            .ToArray();

        if (desired.Any(v => v.MachineOnly))
        {
            notes.Add(
                "EnableSmartScreen and ShellSmartScreenLevel are Windows' own SmartScreen policy, which has " +
                "no per-user form. They are written machine-wide and apply to every account on this PC, " +
                "yours included: an unrecognised installer is then blocked outright. Set ShellSmartScreenLevel " +
                "back to \"Warn\" while you install something Windows does not know.");
        }

        return scope == PolicyScope.Machine
            ? PlanMachine(inventory, desired, allowed, pattern, notes)
            : PlanUser(inventory, child, desired, allowed, pattern, notes);
    }

    private static FixPlan PlanMachine(
        Inventory inventory, PolicyValue[] desired, List<string> allowed, string pattern, List<string> notes)
    {
        if (desired.Any(v => !v.MachineOnly))
            notes.Add("These policies apply to every account on this PC. Anyone not in the pattern loses Microsoft Edge entirely.");

        return new FixPlan
        {
            Scope = PolicyScope.Machine,
            Changes = desired.Select(MachineChange).ToList(),
            Allowed = allowed,
            LockedOut = desired.Any(v => v.Name == "RestrictSigninToPattern")
                ? inventory.KnownIdentities.Where(a => !allowed.Contains(a, StringComparer.OrdinalIgnoreCase)).ToList()
                : [],
            Pattern = pattern,
            IsElevated = inventory.IsElevated,
            Notes = notes,
        };
    }

    private static PlannedChange MachineChange(PolicyValue v) => new(
        v.Name, v.Kind, v.Value,
        Reg.Value(RegistryHive.LocalMachine, v.Key, v.Name),
        PolicyTarget.Machine, v.Key);

    private static FixPlan PlanUser(
        Inventory inventory, Account child, PolicyValue[] desired, List<string> allowed, string pattern, List<string> notes)
    {
        var changes = new List<PlannedChange>();

        var user = desired.Where(v => !v.MachineOnly).ToArray();
        var root = UserHive.RootIfLoaded(child);
        // Reading the child's values needs both a loaded hive and read access. When either is
        // missing, the values show as unknown.
        var readable = UserHive.AccessTo(child) == UserHive.Access.Readable;

        if (user.Length > 0)
        {
            if (root is null)
                notes.Add($"{child.Name} is not signed in, so their current Edge policy values cannot be read yet. The hive will be mounted when the fix is applied; writing these values is safe either way.");
            else if (!readable)
                notes.Add($"{child.Name} is signed in, but their current Edge policy values need administrator rights to read, so they are shown as unknown here.");
        }

        foreach (var v in user)
        {
            // A current value that is unreadable counts as unknown (null). The change is still
            // planned and written, because the desired value is the same either way.
            var current = !readable ? null : Reg.Value(RegistryHive.Users, root + @"\" + v.Key, v.Name);
            changes.Add(new PlannedChange(v.Name, v.Kind, v.Value, current, PolicyTarget.ChildUser, v.Key));
        }

        // A user-scope plan has to look at HKEY_LOCAL_MACHINE too: a machine-wide value takes
        // precedence over the per-user one, so any such copy is planned for removal.
        foreach (var v in user)
        {
            // This read does not depend on hive access. A machine-wide copy is found even when the
            // child's own values cannot be read.
            var machine = Reg.Value(RegistryHive.LocalMachine, v.Key, v.Name);
            if (machine is not null)
                changes.Add(new PlannedChange(v.Name, RegistryValueKind.Unknown, null, machine, PolicyTarget.Machine, v.Key));
        }

        if (changes.Any(c => c.Target == PolicyTarget.Machine && c.IsDeletion))
            notes.Add("Machine-wide copies of these policies were found. They take precedence over per-user ones, so they will be removed — this is what restores Edge for your other accounts.");

        // Windows' own SmartScreen policy exists only in HKEY_LOCAL_MACHINE, so it is written
        // there even when the rest of the fix goes to the child's hive.
        changes.AddRange(desired.Where(v => v.MachineOnly).Select(MachineChange));

        // The tamper check can run now only if the hive is already loaded and the process is
        // elevated. Otherwise it is deferred until apply, as the note below says.
        if (user.Length > 0 && inventory.IsElevated && root is not null)
        {
            var tamper = Reg.CanUserTamper(RegistryHive.Users, root + @"\" + PoliciesRoot, child.Sid);
            if (tamper.UserCanTamper)
            {
                return FixPlan.Invalid(
                    $"Refusing to write per-user policies: {tamper.Detail}. " +
                    $"A lockdown the child can remove is worse than none, because it looks protective and is not. " +
                    $@"Use machine scope instead, or repair the permissions on their Software\Policies key.");
            }
            notes.Add($"Verified the child cannot edit their own policy key ({tamper.Detail}).");
        }
        else if (user.Length > 0 && inventory.IsElevated)
        {
            notes.Add(@"The child's permissions on Software\Policies will be verified before anything is written; the fix aborts if they could remove it themselves.");
        }

        return new FixPlan
        {
            Scope = PolicyScope.User,
            Changes = changes,
            Allowed = allowed,
            LockedOut = [],
            Pattern = pattern,
            IsElevated = inventory.IsElevated,
            Notes = notes,
        };
    }

    public static FixOutcome Apply(FixPlan plan, Inventory inventory)
    {
        // Validity is checked first, so that an invalid plan reports its own reason rather than
        // "nothing to do" or "needs elevation".
        if (!plan.IsValid)
            return new FixOutcome(FixStatus.Failed, null, plan.Error!);

        if (!plan.HasWork)
            return new FixOutcome(FixStatus.NothingToDo, null, "Every policy already matches. Nothing was written.");

        if (!plan.IsElevated)
            return new FixOutcome(FixStatus.NeedsElevation, null,
                "Applying these policies writes outside your own account and requires administrator rights.");

        // A user-scope plan that contains only machine-only changes writes nothing into the
        // child's hive, so it takes the machine path and skips mounting the hive.
        return plan.Scope != PolicyScope.Machine && plan.WritesChildAccount
            ? ApplyUser(plan, inventory)
            : ApplyMachine(plan, inventory);
    }

    private static FixOutcome ApplyMachine(FixPlan plan, Inventory inventory)
    {
        var backup = TryWriteBackup(plan, null, out var backupError);
        if (backup is null)
            return new FixOutcome(FixStatus.Failed, null, backupError);

        try
        {
            WriteMachineChanges(plan);
        }
        catch (Exception e) when (IsRegistryFailure(e))
        {
            return new FixOutcome(FixStatus.Failed, backup, WriteFailed(e, backup));
        }

        return new FixOutcome(FixStatus.Applied, backup, Summarise(plan, inventory.Child?.Name));
    }

    // Aimed at the child and nobody else: the values go into the child's own hive, which is
    // mounted if they are signed out, so only their browser sees them.
    private static FixOutcome ApplyUser(FixPlan plan, Inventory inventory)
    {
        var child = inventory.Child;
        if (child is null)
            return new FixOutcome(FixStatus.Failed, null, "No child account is selected.");

        using var hive = UserHive.Open(child);
        if (!hive.IsOpen)
            return new FixOutcome(FixStatus.Failed, null, hive.Error!);

        // Securing the key has to come before the tamper check, so that the check judges the
        // permissions the write will actually rely on.
        if (!Reg.EnsureSecuredKey(RegistryHive.Users, hive.KeyPath(PoliciesRoot), child.Sid, out var securityError))
            return new FixOutcome(FixStatus.Failed, null, securityError);

        // Last chance to catch a child who can still edit this key.
        var tamper = Reg.CanUserTamper(RegistryHive.Users, hive.KeyPath(PoliciesRoot), child.Sid);
        if (tamper.UserCanTamper)
        {
            return new FixOutcome(FixStatus.Failed, null,
                $"Refusing to write per-user policies: {tamper.Detail}. A lockdown the child can remove is worse than none. Use machine scope instead.");
        }

        // The backup is taken only after the key's security has been ensured and verified. This
        // way a refusal never leaves behind an undo file for a fix that did not run.
        var backup = TryWriteBackup(plan, hive, out var backupError);
        if (backup is null)
            return new FixOutcome(FixStatus.Failed, null, backupError);

        try
        {
            using (var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64))
            {
                // Only child-hive writes that differ from the current state are grouped by key.
                // Each key is then opened once for all of its values.
                foreach (var group in plan.Changes.Where(c => c is { Target: PolicyTarget.ChildUser, NeedsWrite: true })
                             .GroupBy(c => c.KeyPath))
                {
                    using var target = users.CreateSubKey(hive.KeyPath(group.Key), writable: true)
                        ?? throw new IOException($"Could not open {hive.RegFilePath(group.Key)} for writing.");

                    foreach (var write in group)
                        target.SetValue(write.Name, write.Desired!, write.Kind);
                }
            }

            // Machine-scope changes in the same plan (Windows SmartScreen) still must happen even
            // when the child's hive is the primary write target, so honour them here too.
            WriteMachineChanges(plan);
        }
        catch (Exception e) when (IsRegistryFailure(e))
        {
            return new FixOutcome(FixStatus.Failed, backup, WriteFailed(e, backup));
        }

        return new FixOutcome(FixStatus.Applied, backup, Summarise(plan, child.Name));
    }

    private static void WriteMachineChanges(FixPlan plan)
    {
        var writes = plan.Changes.Where(c => c is { Target: PolicyTarget.Machine, NeedsWrite: true }).ToList();
        if (writes.Count == 0) return;

        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        foreach (var group in writes.GroupBy(c => c.KeyPath))
        {
            // A group made only of deletions opens the key without creating it. A key that is
            // already missing is left absent rather than created empty.
            if (group.All(c => c.IsDeletion))
            {
                // Remove only our values, never the key they happen to live in: such a key can
                // hold any number of administrator-owned entries of its own.
                using var existing = machine.OpenSubKey(group.Key, writable: true);
                // A missing key means there is nothing to remove, so this group is skipped.
                if (existing is null) continue;

                foreach (var write in group)
                    existing.DeleteValue(write.Name, throwOnMissingValue: false);
                continue;
            }

            // Mixed groups create the key if it is needed, because at least one value has to be
            // set.
            using var target = machine.CreateSubKey(group.Key, writable: true)
                ?? throw new IOException($@"Could not open HKEY_LOCAL_MACHINE\{group.Key} for writing.");

            foreach (var write in group)
            {
                if (write.IsDeletion)
                    target.DeleteValue(write.Name, throwOnMissingValue: false);
                else
                    target.SetValue(write.Name, write.Desired!, write.Kind);
            }
        }
    }

    private static string Summarise(FixPlan plan, string? childName)
    {
        var userCount = plan.Changes.Count(c => c is { Target: PolicyTarget.ChildUser, NeedsWrite: true });
        var machineCount = plan.Changes.Count(c => c.IsMachineWrite);
        // Deletions are counted across both targets, but only machine copies are ever planned for
        // removal.
        var removedMachine = plan.Changes.Count(c => c.IsDeletion);

        var parts = new List<string>();
        if (userCount > 0) parts.Add($"applied {userCount} polic{(userCount == 1 ? "y" : "ies")} to {childName ?? "the child"} only");
        if (machineCount > 0) parts.Add($"applied {machineCount} polic{(machineCount == 1 ? "y" : "ies")} to every account on this PC");
        if (removedMachine > 0) parts.Add($"removed {removedMachine} machine-wide value{(removedMachine == 1 ? "" : "s")}");

        // The restart hint applies only when an Edge value changes, the extension blocklist's
        // included. SmartScreen-only runs get the Windows wording instead.
        var tail = plan.Changes.Any(c => c is { NeedsWrite: true, KeyPath: PolicyPath or ExtensionBlocklistPath })
            ? " Restart Edge, then confirm at edge://policy — the Applies to column shows whether each policy is machine or user scoped."
            : " Windows applies it to the next program the child opens.";

        return string.Join(", and ", parts) + "." + tail;
    }

    // Everything the registry calls can raise when a policy key cannot be created, opened,
    // written or deleted. Returned as a tidy FixOutcome instead of an unhandled exception.
    private static bool IsRegistryFailure(Exception e) => e is
        System.Security.SecurityException or
        UnauthorizedAccessException or
        IOException;

    /// <summary>
    /// Values already written stay in place after a failure, so the message points to the undo file
    /// instead of implying a rollback.
    /// </summary>
    private static string WriteFailed(Exception e, string backup) =>
        $"Write failed: {e.Message} Some values may not have been applied. Restore with: reg import \"{backup}\"";

    private static List<string> BuildAllowList(Account child, IEnumerable<string>? extra)
    {
        var allowed = new List<string>();

        // Never key sign-in to a display name: it is not the account's username, so doing so
        // locks the real account out of Edge while looking like it worked.
        if (!string.IsNullOrWhiteSpace(child.MicrosoftAccount))
            allowed.Add(child.MicrosoftAccount);

        foreach (var a in extra ?? [])
        {
            var trimmed = a?.Trim();
            // Extra addresses are trimmed, and blanks are dropped. Duplicates of each other or of
            // the account's own address are also dropped, compared case-insensitively.
            if (!string.IsNullOrWhiteSpace(trimmed) && !allowed.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
                allowed.Add(trimmed);
        }
        return allowed;
    }

    // The Edge values are per-user policies; applied to the machine-wide key they restrict
    // every account on the PC, not just the child.
    private static PolicyValue[] DesiredValues(string pattern) =>
    [
        new PolicyValue(PolicyPath, "BrowserGuestModeEnabled", RegistryValueKind.DWord, 0),
        new PolicyValue(PolicyPath, "BrowserAddProfileEnabled", RegistryValueKind.DWord, 0),
        new PolicyValue(PolicyPath, "BrowserSignin", RegistryValueKind.DWord, 2),
        new PolicyValue(PolicyPath, "InPrivateModeAvailability", RegistryValueKind.DWord, 1),
        new PolicyValue(PolicyPath, "RestrictSigninToPattern", RegistryValueKind.String, pattern),

        // Edge's SmartScreen stays on, and the child cannot click past its warnings.
        new PolicyValue(PolicyPath, "SmartScreenEnabled", RegistryValueKind.DWord, 1),
        new PolicyValue(PolicyPath, "SmartScreenPuaEnabled", RegistryValueKind.DWord, 1),
        new PolicyValue(PolicyPath, "PreventSmartScreenPromptOverride", RegistryValueKind.DWord, 1),
        new PolicyValue(PolicyPath, "PreventSmartScreenPromptOverrideForFiles", RegistryValueKind.DWord, 1),

        // Secure DNS off, and traffic pinned to a direct connection.
        new PolicyValue(PolicyPath, "DnsOverHttpsMode", RegistryValueKind.String, "off"),
        new PolicyValue(PolicyPath, "ProxySettings", RegistryValueKind.String, ProxyDirect),

        // Blocks every extension install for the child.
        new PolicyValue(ExtensionBlocklistPath, "1", RegistryValueKind.String, "*", Alias: "ExtensionInstallBlocklist"),

        // Developer tools are disabled (2), not just left at their default.
        new PolicyValue(PolicyPath, "DeveloperToolsAvailability", RegistryValueKind.DWord, 2),

        // Windows' SmartScreen — the gate that decides whether an installer runs. EnableSmartScreen
        // turns it on and ShellSmartScreenLevel chooses between warn and block.
        //
        // Machine-only: Group Policy defines these under the machine policy tree.
        new PolicyValue(WindowsSystemPolicyPath, "EnableSmartScreen", RegistryValueKind.DWord, 1, MachineOnly: true),
        new PolicyValue(WindowsSystemPolicyPath, "ShellSmartScreenLevel", RegistryValueKind.String, "Block",
            MachineOnly: true),
    ];

    public static readonly IReadOnlyList<string> WindowsSmartScreenPolicies =
    [
        "EnableSmartScreen",
        "ShellSmartScreenLevel",
    ];

    // Anchored at both ends, with each address escaped, so an allowed address can never match a
    // longer one that merely starts with it.
    private static string BuildPattern(List<string> allowed)
    {
        var alternation = string.Join("|", allowed.Select(Regex.Escape));
        // One address needs no group. With several, the group keeps ^ and $ applying to every
        // alternative, not just the first and last.
        return allowed.Count == 1
            ? $"(?i)^{alternation}$"
            : $"(?i)^({alternation})$";
    }

    /// <summary>
    /// Exports the current values of every key this fix is about to change, so the fix can be
    /// undone with a single file import rather than by hand.
    /// <para>A key that does not exist yet is recorded as a deletion (<c>[-KeyPath]</c>), which is
    /// what un-creates it again — it would otherwise be left behind as an empty policy key holding
    /// nothing. A value that existed is rewritten whole, and each value's <b>type</b> is part of
    /// that: a policy the administrator had set by hand as a string is not silently reinstated as
    /// a number. Anything that cannot be serialised faithfully fails the backup rather than
    /// producing an undo file that quietly gets it wrong.</para>
    /// <para>A failure to write the file aborts the whole fix — there is deliberately no
    /// "proceed anyway", because changing the registry with no way back breaks somebody's
    /// computer.</para>
    /// </summary>
    private static string? TryWriteBackup(FixPlan plan, UserHive? hive, out string? error)
    {
        error = null;

        var reg = new StringBuilder();
        reg.AppendLine("Windows Registry Editor Version 5.00");
        reg.AppendLine();
        reg.AppendLine("; SafeSetup - undo file for the policies the fix wrote.");
        reg.AppendLine("; Import this to restore the state captured before the fix ran.");
        if (hive is not null)
        {
            reg.AppendLine(";");
            reg.AppendLine("; NOTE: the HKEY_USERS section below only imports while that account's hive");
            reg.AppendLine("; is mounted - i.e. while the child is signed in. Sign in as the child first,");
            reg.AppendLine("; then run this as an administrator.");
        }
        reg.AppendLine();

        // Machine sections come first and are always captured. Child-hive sections are captured
        // only when a hive was passed in, that is, on the per-user apply path.
        foreach (var group in plan.Changes.Where(c => c.Target == PolicyTarget.Machine).GroupBy(c => c.KeyPath))
        {
            if (!AppendKeySection(reg, RegistryHive.LocalMachine, group.Key, $@"HKEY_LOCAL_MACHINE\{group.Key}", group, out error))
                return null;
        }

        if (hive is not null)
        {
            foreach (var group in plan.Changes.Where(c => c.Target == PolicyTarget.ChildUser).GroupBy(c => c.KeyPath))
            {
                if (!AppendKeySection(reg, RegistryHive.Users, hive.KeyPath(group.Key), hive.RegFilePath(group.Key), group, out error))
                    return null;
            }
        }

        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SafeSetup", "backups");
            Directory.CreateDirectory(dir);
            // The timestamp to the second keeps each run's undo file separate, so a second fix
            // does not overwrite the way back from the first.
            var path = Path.Combine(dir, $"edge-policy-undo-{DateTime.Now:yyyyMMdd-HHmmss}.reg");
            // Regedit expects a UTF-16 .reg file for the "Version 5.00" header.
            File.WriteAllText(path, reg.ToString(), Encoding.Unicode);
            return path;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = $"Could not write the undo file: {e.Message} Refusing to change the registry without one.";
            return null;
        }
    }

    /// <summary>
    /// Appends one key's section to the undo file. <paramref name="changes"/> supplies names that
    /// the key does not hold now — i.e. the value did not exist before — so the import deletes
    /// them rather than writing back something that was never there.
    /// </summary>
    private static bool AppendKeySection(
        StringBuilder builder, RegistryHive hive, string path, string displayPath,
        IEnumerable<PlannedChange> changes, out string? error)
    {
        error = null;

        var existing = Reg.AllValues(hive, path);
        var keyExisted = Reg.KeyExists(hive, path);
        // Every existing value is checked before anything is appended. This way a key with even
        // one unserialisable value fails the whole backup, and never leaves a partial section that
        // restores the wrong state.
        var unsupported = existing.Where(v => Serialise(v) is null).ToList();
        if (unsupported.Count > 0)
        {
            error = $"Cannot build a reliable undo file — {displayPath} holds value types this tool does " +
                    $"not serialise: {string.Join(", ", unsupported.Select(v => v.Name))}. " +
                    $"Export it manually (regedit > File > Export) and try again.";
            return false;
        }

        // A key that is missing now is un-created on import with [-path]. This drops every value
        // the fix put in it, so the existing values and added names below are not needed for that
        // key.
        if (!keyExisted)
        {
            builder.AppendLine($"[-{displayPath}]");
            builder.AppendLine();
            return true;
        }

        builder.AppendLine($"[{displayPath}]");
        foreach (var value in existing)
            builder.AppendLine(Serialise(value)!);

        // Names the plan adds that the key does not hold get a "name"=- line, so importing the file
        // removes them again. The key is read here, not the plan's Current, which is null for every
        // value of a hive that was not loaded when the plan was made. A value that existed is
        // already restored by the loop above it. A planned deletion also needs no line: its value
        // was captured in that loop.
        foreach (var added in changes.Where(c => !c.IsDeletion
                     && !existing.Any(v => v.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase))))
            builder.AppendLine($"\"{EscapeString(added.Name)}\"=-");

        builder.AppendLine();
        return true;
    }

    /// <summary>
    /// One .reg value line, or null when the value's kind or data cannot round-trip safely.
    /// </summary>
    private static string? Serialise(Reg.NamedValue value)
    {
        var name = "\"" + EscapeString(value.Name) + "\"";
        return value.Kind switch
        {
            RegistryValueKind.String when value.Value is string s => $"{name}=\"{EscapeString(s)}\"",
            RegistryValueKind.DWord when value.Value is int i => $"{name}=dword:{unchecked((uint)i):x8}",
            RegistryValueKind.QWord when value.Value is long l => $"{name}=hex(b):{Hex(BitConverter.GetBytes(l))}",
            RegistryValueKind.ExpandString when value.Value is string s => $"{name}=hex(2):{Hex(Encoding.Unicode.GetBytes(s + "\0"))}",
            RegistryValueKind.MultiString when value.Value is string[] ss => $"{name}=hex(7):{Hex(Encoding.Unicode.GetBytes(string.Join('\0', ss) + "\0\0"))}",
            RegistryValueKind.Binary when value.Value is byte[] b => $"{name}=hex:{Hex(b)}",
            _ => null,
        };
    }

    // .reg string values escape backslashes and double quotes.
    private static string EscapeString(string value) => value.Replace(@"\", @"\\").Replace("\"", "\\\"");

    /// <summary>
    /// This gives comma-separated two-digit lowercase hex, the byte format .reg uses for hex
    /// values.
    /// </summary>
    private static string Hex(byte[] bytes) => string.Join(",", bytes.Select(b => b.ToString("x2")));
}
