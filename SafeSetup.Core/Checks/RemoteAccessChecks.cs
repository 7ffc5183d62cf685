/*
 * Audits the SSH remote-management setup and turns it into a sequence of Finding records with
 * codes SSH001 to SSH007. Run takes one SshState snapshot from SshState.Inspect and passes that
 * same snapshot to each private helper, so all the findings describe one moment. Inventory is used
 * only by the child check. Because Run is an iterator, the inspection happens when the caller
 * first enumerates the result, not when Run is called. A missing server yields SSH001 and, only
 * with stale routes, SSH007. A stopped and disabled server yields SSH001 alone; any other
 * installed server yields one finding per helper in a fixed order.
 */
using SafeSetup.Core.Native;
using SafeSetup.Core.Remote;

namespace SafeSetup.Core.Checks;

/// <summary>
/// Does the machine say what the setup tool promised about remote management?
///
///   1. the SSH service keeps running, and comes back with the computer;
///   2. it accepts private keys only, never passwords;
///   3. the child cannot sign in over SSH at all, whatever else is configured;
///   4. SSH is reachable from the local network only.
///
/// administrators_authorized_keys is readable only with elevation; an unelevated scan
/// reports it as "not readable from here", never as a failure.
/// </summary>
public static class RemoteAccessChecks {
    private const string Category = "Remote management";

    /// <summary>
    /// Shared remedy text for every finding whose fix is re-running the setup. The firewall and key
    /// checks use other text where re-running alone does not cover the case.
    /// </summary>
    private const string Reapply =
        "Re-run the SafeSetup remote management setup (Remote management… in the app, or " +
        "safesetup-check --enable-ssh), which rewrites these settings.";

    public static IEnumerable<Finding> Run(Inventory inv) {
        // Inspect runs once per enumeration, so enumerating the returned sequence twice inspects
        // the machine twice.
        var ssh = SshState.Inspect();

        // Without the server the other checks have nothing to read, so SSH001 is reported as Info
        // under the same code ServiceFinding would use.
        if (!ssh.ServerInstalled) {
            yield return new Finding("SSH001", Category,
                "Ensure SSH is set up the way you intend", Status.Info,
                "OpenSSH Server is not installed, so this PC cannot be managed over SSH. That " +
                "is fine unless you want to run SafeSetup here from your own computer — " +
                "Remote management… sets it up for the home network only.");
            // Nothing else to audit — unless a stale route still stops Windows identifying
            // the network.
            if (ssh.StaleRoutes.Count > 0) yield return StaleRouteFinding(ssh);
            yield break;
        }

        // ServiceFinding yields SSH001 before the early exit below, so a deliberately disabled
        // server is still reported once.
        yield return ServiceFinding(ssh);

        // A stopped copy that was switched off on purpose is not audited any further.
        if (!ssh.IsRunning && ssh.IsDisabled) yield break;

        // From here each helper returns exactly one Finding, so this path always produces SSH002
        // through SSH007 in this order, with Pass results included.
        yield return PasswordsFinding(ssh);
        yield return ChildFinding(ssh, inv);
        yield return FirewallFinding(ssh);
        yield return KeysFinding(ssh);
        yield return NetworkFinding(ssh);
        yield return StaleRouteFinding(ssh);
    }

    /// <summary>
    /// Windows cannot identify a network while any permanent route's gateway is missing
    /// (Network Location Awareness logs event 4205), so it calls it "Unidentified", treats
    /// it as Public, and never applies the Private-network rule at all.
    /// </summary>
    private static Finding StaleRouteFinding(SshState state) {
        // Called from two places: unconditionally for an installed server, where an empty list
        // gives this Pass, and only with a non-empty list when the server is missing, where this
        // branch is never reached.
        if (state.StaleRoutes.Count == 0)
            return new Finding("SSH007", Category,
                "Ensure no stale route stops Windows identifying the network", Status.Pass,
                "Every permanent route on this PC has a gateway that answers, so nothing is " +
                "stopping Windows from identifying the network.");

        // Each stale route is listed through its string form followed by its own delete command,
        // joined by semicolons; two routes A and B read "A — cmdA; B — cmdB".
        var detail = string.Join("; ", state.StaleRoutes.Select(r => $"{r} — {r.DeleteCommand}"));
        return new Finding("SSH007", Category,
            "Ensure no stale route stops Windows identifying the network", Status.Warn,
            $"A permanent route points at a gateway that does not answer: {detail}. " +
            "Windows cannot identify a network while any route's gateway is missing (Network " +
            "Location Awareness logs event 4205), so it calls the network \"Unidentified\" " +
            "and treats it as Public after every reconnect, and the SafeSetup rule never " +
            "applies."
        ) {
            Remedy = "Remove the route in an administrator PowerShell with the route delete " +
                     "command shown, then disconnect and reconnect the network. It then " +
                     "identifies itself and keeps its Private setting.",
        };
    }

    private static Finding ServiceFinding(SshState state) {
        // The connect hint is used only in the Pass message, and only when a local IPv4 address is
        // known; otherwise it is an empty string.
        var locate = state.LocalIPv4 is { } ip
            ? $" Connect from the local network with ssh <administrator>@{ip}."
            : "";

        // Branches are tried in order: Pass needs both running and Automatic, a running service
        // with any other start type falls to the Warn below, and IsDisabled is consulted only for
        // a stopped service.
        if (state.IsRunning && state.StartType == ServiceApi.StartType.Automatic)
            return new Finding("SSH001", Category, "Ensure the SSH server runs when you need it",
                Status.Pass,
                $"sshd is running on port {state.Port} and starts with Windows.{locate}");

        // Running but not set to start: after a restart nobody can sign in over SSH until
        // it is started again. Call it a warning; the fix is one re-run.
        if (state.IsRunning)
            return new Finding("SSH001", Category, "Ensure the SSH server runs when you need it",
                Status.Warn,
                $"sshd is running on port {state.Port}, but its start type is " +
                $"{state.StartType}, so it will not be there after a restart."
            ) {
                Remedy = Reapply,
            };

        // This condition matches Run's early exit (not running and disabled). If the two drift
        // apart, a disabled server could be reported as Info and still be audited, or be skipped
        // without this explanation.
        if (state.IsDisabled)
            // Off on purpose (remote management was switched off): not a problem, and the
            // other audits are skipped because of it.
            return new Finding("SSH001", Category, "Ensure the SSH server runs when you need it",
                Status.Info,
                "OpenSSH Server is installed but switched off: the sshd service is " +
                "stopped and disabled.") {
                Remedy = "Turn it back on from Remote management… when you need it.",
            };

        // Stopped, or in any other state sshd will not serve from.
        return new Finding("SSH001", Category, "Ensure the SSH server runs when you need it",
            Status.Warn,
            $"OpenSSH Server is installed but the sshd service is {state.Service}" +
            (state.StartType == ServiceApi.StartType.Unknown ? "" : $", start type {state.StartType}") +
            ".") {
            Remedy = Reapply,
        };
    }

    private static Finding PasswordsFinding(SshState state) {
        // Order matters: a missing file is Warn because sshd's defaults accept passwords, an
        // unreadable file is Unknown rather than Fail, and only a file that was read and does not
        // disable passwords is Fail.
        if (!state.Config.Exists)
            return new Finding("SSH002", Category, "Ensure SSH accepts keys only, never passwords",
                Status.Warn,
                "sshd_config does not exist yet, so sshd will start with its defaults, which " +
                "accept passwords.") {
                Remedy = Reapply,
            };

        if (!state.Config.Readable)
            return new Finding("SSH002", Category, "Ensure SSH accepts keys only, never passwords",
                Status.Unknown, "sshd_config could not be read from this scan.") {
                Remedy = "Run the scan as an administrator to read it.",
            };

        if (!state.Config.PasswordsDisabled)
            return new Finding("SSH002", Category, "Ensure SSH accepts keys only, never passwords",
                Status.Fail,
                "sshd accepts passwords. Any device on the network can try the child's, or an " +
                "administrator's, password as often as it likes.") {
                Remedy = Reapply,
            };

        return new Finding("SSH002", Category, "Ensure SSH accepts keys only, never passwords",
            Status.Pass,
            "PasswordAuthentication is off; only an authorised key can sign in.");
    }

    private static Finding ChildFinding(SshState state, Inventory inv) {
        // A missing sshd_config is Unknown here, the same as an unreadable one, whereas
        // PasswordsFinding reports a missing file as Warn.
        if (!state.Config.Exists || !state.Config.Readable)
            return new Finding("SSH003", Category, "Ensure the child cannot sign in over SSH",
                Status.Unknown, "Who may sign in is set in sshd_config, which could not be " +
                "read from this scan.") {
                Remedy = "Run the scan as an administrator to read it.",
            };

        var cfg = state.Config;

        // With a designated child, the verdict depends on that account; without one, it depends
        // only on whether sign-in is limited to administrators.
        if (inv.Child is { } child) {
            // An administrator child fails before the Allow/Deny lists are consulted, because an
            // administrators-only rule would admit them.
            if (child.IsAdministrator)
                return new Finding("SSH003", Category, "Ensure the child cannot sign in over SSH",
                    Status.Fail,
                    $"{child.Name} is an administrator, so every rule that admits administrators " +
                    "admits them too.") {
                    Remedy = "Make the child a Standard user (check ACC002); the SSH rules then " +
                             "exclude them automatically.",
                    Guide = "#standard",
                };

            // The administrator flag passed here is always false, since the branch above has
            // already returned for administrators. The Pass message names AllowGroups when the
            // config is administrators-only, and the Allow/Deny lists otherwise.
            if (!cfg.AdmitsAccount(child.Name, child.IsAdministrator))
                return new Finding("SSH003", Category, "Ensure the child cannot sign in over SSH",
                    Status.Pass,
                    cfg.AdministratorsOnly
                        ? $"AllowGroups administrators: {child.Name} is a Standard user, so sshd " +
                          "turns them away."
                        : $"sshd's Allow/Deny lists exclude {child.Name}.");

            return new Finding("SSH003", Category, "Ensure the child cannot sign in over SSH",
                Status.Fail,
                $"Nothing in sshd_config stops {child.Name} signing in over SSH from another " +
                "device — a way to keep using this PC from a phone when screen time has ended.") {
                Remedy = Reapply,
            };
        }

        // No designated child: fall back to "only administrators can sign in over SSH".
        if (!cfg.AdministratorsOnly)
            return new Finding("SSH003", Category, "Ensure the child cannot sign in over SSH",
                Status.Warn,
                "No child account is selected, and sshd_config does not limit sign-in to " +
                "administrators, so any account on this PC could use SSH.") {
                Remedy = Reapply,
            };

        // Reached only when no child is selected and the config limits sign-in to administrators.
        return new Finding("SSH003", Category, "Ensure the child cannot sign in over SSH",
            Status.Pass, "AllowGroups administrators: only administrator accounts can sign in.");
    }

    private static Finding FirewallFinding(SshState state) {
        // Profiles are compared with false rather than negated, so a flag holding anything other
        // than false is not listed as off.
        var off = new List<string>();
        // The names are joined with "and", so private and public being off reads "private and
        // public networks".
        if (state.FirewallOnPrivate == false) off.Add("private");
        if (state.FirewallOnPublic == false) off.Add("public");
        if (state.FirewallOnDomain == false) off.Add("domain");

        // Any profile with the firewall off fails before the rules are examined, because rule
        // scopes limit nothing while the firewall is off.
        if (off.Count > 0)
            return new Finding("SSH004", Category,
                "Ensure SSH is reachable from the local network only", Status.Fail,
                $"Windows Firewall is off for {string.Join(" and ", off)} networks, so no rule " +
                "limits where " + "connections to port " + $"{state.Port} come from."
            ) {
                Remedy = "Turn Windows Firewall on for every network type in Windows Security > " +
                         "Firewall & network protection.",
            };

        // The active rules are materialised once, so the counts, the tests and the message all use
        // the same list.
        var allow = state.ActiveAllowRules.ToList();
        // Only rules open to any remote address fail here. A rule that reaches beyond the local
        // subnet without being open to all reaches the Pass branch, which calls it "restricted
        // addresses".
        var wide = allow.Where(r => r.AnyRemoteAddress).ToList();

        // With one wide rule the text reads: Firewall rule "X" allows port 22; with two it reads:
        // Firewall rules "X", "Y" allow port 22.
        if (wide.Count > 0)
            return new Finding("SSH004", Category,
                "Ensure SSH is reachable from the local network only", Status.Fail,
                $"Firewall rule{(wide.Count == 1 ? "" : "s")} " +
                $"{string.Join(", ", wide.Select(r => $"\"{r.DisplayName}\""))} " +
                $"allow{(wide.Count == 1 ? "s" : "")} port {state.Port} from any address" +
                (wide.Any(r => r.FromGroupPolicy) ? " (set by Group Policy)" : "") +
                ". A router with port forwarding or UPnP would expose this PC to the internet."
            ) {
                // The short remedy is used only when every wide rule carries one of the two known
                // rule names that the setup rewrites; any other rule adds the instruction to
                // remove it or narrow it by hand.
                Remedy = wide.All(r => r.Name is Firewall.OpenSshDefaultRuleName or Firewall.SafeSetupRuleName)
                    ? Reapply
                    : "Re-run the SafeSetup remote management setup (Remote management… in the " +
                      "app, or safesetup-check --enable-ssh), which rewrites these settings. " +
                      "Rules SafeSetup did not create must be removed or narrowed by hand in " +
                      "Windows Defender Firewall with Advanced Security.",
            };

        // Having no allow rule at all is only a Warn, because the port is closed rather than
        // exposed.
        if (allow.Count == 0)
            return new Finding("SSH004", Category,
                "Ensure SSH is reachable from the local network only", Status.Warn,
                $"No enabled firewall rule allows connections to port {state.Port}, so SSH " +
                "cannot be reached from anywhere.") {
                Remedy = Reapply,
            };

        var names = allow.Select(r => $"\"{r.DisplayName}\" ({r.ScopeText}, {r.ProfilesText})");

        return new Finding("SSH004", Category,
            "Ensure SSH is reachable from the local network only", Status.Pass,
            "Allowed from " + (allow.All(r => r.LocalSubnetOnly)
                ? "the local subnet only"
                : "restricted addresses") + ": " + string.Join("; ", names) + ".");
    }

    private static Finding KeysFinding(SshState state) {
        // Conditions go from most basic to most specific: existence, readability, at least one
        // key, then permissions. The first one that applies decides the result.
        var keys = state.Keys;

        if (!keys.Exists)
            return new Finding("SSH005", Category,
                "Ensure the administrators' key file is in place and locked", Status.Warn,
                "administrators_authorized_keys does not exist, so no administrator can sign in " +
                "with a key.") {
                Remedy = "Add your public key from Remote management… (or safesetup-check " +
                         "--enable-ssh --key <file.pub>).",
            };

        // An unreadable key file is Unknown, so an unelevated scan never fails this check.
        if (!keys.Readable)
            return new Finding("SSH005", Category,
                "Ensure the administrators' key file is in place and locked", Status.Unknown,
                "administrators_authorized_keys exists, but reading it needs administrator rights " +
                "— which is as it should be.") {
                Remedy = "Run the scan as an administrator to list the keys.",
            };

        if (keys.Keys.Count == 0)
            return new Finding("SSH005", Category,
                "Ensure the administrators' key file is in place and locked", Status.Warn,
                "administrators_authorized_keys holds no keys, so no administrator can sign in.") {
                Remedy = "Add your public key from Remote management… (or safesetup-check " +
                         "--enable-ssh --key <file.pub>).",
            };

        // Only an explicit false fails. Any other permission state falls through to Pass, which
        // shows AclDetail as given.
        if (keys.AclSecure == false)
            return new Finding("SSH005", Category,
                "Ensure the administrators' key file is in place and locked", Status.Warn,
                $"The key file's permissions are too loose ({keys.AclDetail}), so sshd refuses " +
                "to use it and nobody can sign in.") {
                Remedy = Reapply,
            };

        // Each key shows its fingerprint and, when it has one, its comment in parentheses, for
        // example "fp1 (laptop); fp2".
        var fingerprints = string.Join("; ", keys.Keys.Select(
            k => k.Fingerprint + (k.Comment is null ? "" : $" ({k.Comment})")));

        return new Finding("SSH005", Category,
            "Ensure the administrators' key file is in place and locked", Status.Pass,
            $"{keys.Keys.Count} administrator key{(keys.Keys.Count == 1 ? "" : "s")}, " +
            $"{keys.AclDetail}: {fingerprints}.");
    }

    private static Finding NetworkFinding(SshState state) {
        // With no network there is nothing to classify, so the result is Info rather than Pass or
        // Warn.
        if (state.Networks.Count == 0)
            return new Finding("SSH006", Category, "Ensure the home network is marked Private",
                Status.Info, "This PC is not connected to a network right now.");

        // One untrusted network among several is enough for a Warn; the message still lists every
        // connected network with its category.
        var untrusted = state.Networks.Where(n => !n.IsTrusted).ToList();

        var names = string.Join(", ", state.Networks.Select(n => $"\"{n.Name}\" ({n.Category})"));

        if (untrusted.Count == 0)
            return new Finding("SSH006", Category, "Ensure the home network is marked Private",
                Status.Pass, "Connected to " + names + ". The SafeSetup firewall rule applies " +
                "here.");

        // Since && binds tighter than ||, exposure means either an enabled SafeSetup rule that
        // applies to Public, or any other active allow rule that applies to Public. The SafeSetup
        // rule is excluded from the second test by name, ignoring case, so only its own enabled
        // state counts for it.
        var exposed = state.SafeSetupRule is { Enabled: true } rule && rule.AppliesToPublic
                      || state.ActiveAllowRules.Any(r => r.AppliesToPublic
                                                         && !r.Name.Equals(Firewall.SafeSetupRuleName,
                                                             StringComparison.OrdinalIgnoreCase));

        return new Finding("SSH006", Category, "Ensure the home network is marked Private",
            Status.Warn, "Connected to " + names + ". " +
            (exposed
                ? "A rule allows SSH on public networks, so this PC accepts SSH connections " +
                  "wherever it is taken."
                : "SafeSetup's rule applies to private and domain networks only, so SSH is not " +
                  "reachable here.")) {
            Remedy = "If this is your home network, mark it Private: Settings > Network & " +
                     "internet > the network's properties > Private. Leave networks you do not " +
                     "control as Public.",
        };
    }
}
