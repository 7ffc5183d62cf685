/*
 * Builds the DNS-filtering findings for a scan from two separate views: how NextDNS is set up on
 * this PC, and which resolver actually answers lookups right now. Run takes one snapshot of each,
 * passes them to the check methods and yields the findings in a fixed order. DNS001 is always
 * produced, and exactly one DNS002 variant is chosen. DNS003 and DNS006 appear only when the app
 * is installed. DNS004 and DNS005 appear only when NextDNS is present locally or filtering live.
 * Every finding shares the Category label and GuideAnchor, and LockedInstallCommand supplies the
 * PowerShell behind the DNS003 remedy.
 */
using SafeSetup.Core.Checks;
using SafeSetup.Core.Native;

namespace SafeSetup.Core.Checks;

/// <summary>
/// DNS filtering (NextDNS).
///
/// The question has two parts and they fail independently. Is NextDNS set up
/// on this PC, and is it the thing answering DNS right now? The router may
/// already be filtering this PC, or may be bypassing DNS entirely, and either
/// makes a PC-side check misleading.
///
/// "Filtering is active" and "the filter cannot be switched off" are two
/// checks, because they fail independently: the engine can be filtering and
/// still flippable (the switch is in per-user settings), and it can be inert
/// and unswitchable.
/// </summary>
public static class DnsFilterChecks
{
    const string Category = "DNS filtering";
    /// <summary>
    /// Attached as Guide to every finding this class returns, so all DNS findings link to the same
    /// section.
    /// </summary>
    const string GuideAnchor = "#sites";
    /// <summary>
    /// Read only by LockedInstallCommand, which downloads the installer from here into the temp
    /// folder.
    /// </summary>
    const string MsiUrl = "https://nextdns.io/download/windows/stable.msi";
    /// <summary>
    /// Shared by DNS001 and DNS002 for the case where nextdns.log shows the engine stopped itself
    /// while the service stayed up. Any other stopped state gets a different remedy.
    /// </summary>
    const string RestartRemedy =
        "Restart the NextDNSService service as an administrator (use Copy command). " +
        "The SafeSetup watchdog (check DNS006) does this on its own within five minutes of " +
        "the engine stopping itself — set it up so this cannot go unnoticed again.";
    /// <summary>
    /// Set as a finding's Command only in the stopped-itself case. Every other finding in that
    /// position leaves Command null.
    /// </summary>
    const string RestartCommand = @"Restart-Service NextDNSService";

    /// <summary>
    /// Run is an iterator, so nothing executes until enumeration begins. Each new enumeration
    /// detects and probes again rather than reusing earlier results.
    /// </summary>
    public static IEnumerable<Finding> Run(Inventory inv)
    {
        // Both snapshots are taken once per enumeration and handed to every check, so the findings
        // describe one consistent moment.
        var local = NextDns.Detect();
        var live = NextDns.Live();

        // DNS001 comes first and does not depend on whether the app is installed.
        yield return InEffect(local, live);

        // Only one "is the app running?" finding: when the app is installed it
        // describes it, otherwise it describes why there is none.
        if (local.App.Installed)
        {
            // When the app is installed, its service and engine state decide the DNS002 result.
            yield return AppRunning(local, live);
        }
        else if (local.AnythingLocal || live.Filtering)
        {
            // Without the app, any local NextDNS setting or live filtering still counts as
            // "configured elsewhere". For example, router-only filtering with nothing local
            // reaches this branch.
            yield return ConfiguredElsewhere(local);
        }
        else
        {
            // Neither app nor settings nor live filtering, so DNS002 only records the absence.
            yield return NotInstalled();
        }

        if (local.App.Installed)
        {
            // DNS003 inspects the installed app's lock state and log, so it runs only when the app
            // exists.
            yield return ChildCannotDisable(local.App, inv);
        }

        if (local.App.Installed)
        {
            // DNS006 is tied to the app as well, because the watchdog restarts the app's service.
            yield return WatchdogInPlace(local.App);
        }

        // On a PC with no NextDNS locally and no filtering live, neither the Edge bypass check nor
        // the certificate check is produced.
        if (local.AnythingLocal || live.Filtering)
        {
            yield return EdgeCannotBypass(inv);
            yield return RootCertificateTrusted(inv);
        }
    }

    /// <summary>
    /// The outcome depends first on the machine store, then on the child's store. InChildStore is a
    /// three-state value: true, false, or null when it could not be read.
    /// </summary>
    static Finding RootCertificateTrusted(Inventory inv)
    {
        var ca = NextDns.RootCertificate(inv);
        // Falls back to the wording "the child" when the inventory has no child account.
        var child = inv.Child?.Name ?? "the child";

        if (ca.InMachineStore)
        {
            // Adds the expiry as yyyy-MM-dd when NotAfter is known; otherwise the sentence simply
            // ends with a full stop.
            return new Finding("DNS005", Category,
                "Ensure the NextDNS root certificate is trusted", Status.Pass,
                $"NextDNS Root CA is in the machine's Trusted Root store (every account)" +
                $"{(ca.NotAfter is {} until ? $", valid until {until:yyyy-MM-dd}." : ".")}")
            { Guide = GuideAnchor };
        }

        // The explicit "== true" is needed because InChildStore is nullable. Both null and false
        // fall through to the warning.
        if (ca.InChildStore == true)
        {
            return new Finding("DNS005", Category,
                "Ensure the NextDNS root certificate is trusted", Status.Pass,
                $"NextDNS Root CA is trusted in {child}'s own certificate store, though not " +
                $"machine-wide. Block pages display correctly for them.")
            { Guide = GuideAnchor };
        }

        // Trust in the scanning account's own store is only mentioned here; it never turns the
        // result into a Pass.
        var current = ca.InCurrentUserStore
            ? " It is trusted only for the account running this scan, which does not help " + child + "."
            : "";
        // When the child's store could not be read, this adds a caveat rather than claiming the
        // certificate is missing there.
        var unknown = ca.InChildStore is null
            ? " " + child + "'s own store could not be read from this scan, but the machine store is" +
              " what the instructions install to."
            : "";

        // A missing certificate is a Warn and not a Fail, because filtering itself still works.
        return new Finding("DNS005", Category,
            "Ensure the NextDNS root certificate is trusted", Status.Warn,
            $"NextDNS Root CA is not in the machine's Trusted Root store.{current}{unknown} When " +
            $"NextDNS blocks a site, {child} sees a certificate error page rather than NextDNS's " +
            $"block page, which reads as \"the internet is broken\" and invites workarounds.")
        {
            Remedy =
                "From an administrator PowerShell: " +
                @"Invoke-WebRequest -Uri ""https://nextdns.io/ca"" -OutFile ""$env:TEMP\nextdns.cer""; " +
                @"certutil -addstore -f root ""$env:TEMP\nextdns.cer""" +
                "  — this trusts it for every account. Or open NextDNS.cer and install it into " +
                "Trusted Root Certification Authorities for the Local Machine.",
            Guide = GuideAnchor
        };
    }

    /// <summary>
    /// The tests run in a fixed order and the first match wins: no answer gives Unknown; live
    /// filtering gives Pass, or Warn on a profile mismatch; "ok" without filtering gives Fail;
    /// local setup present gives Fail with a reason; nothing at all gives Warn.
    /// </summary>
    static Finding InEffect(NextDns.Installation local, NextDns.Probe live)
    {
        if (!live.Reached)
        {
            // The probe error text is embedded directly, followed by ". The PC may be offline."
            return new Finding("DNS001", Category,
                "Ensure this PC's DNS is filtered by NextDNS", Status.Unknown,
                "Could not ask NextDNS (test.nextdns.io): " + live.Error +
                ". The PC may be offline.")
            { Remedy = "Connect to the network and scan again.", Guide = GuideAnchor };
        }

        var profiles = local.LocalProfiles;
        // For example, local profiles abc123 and def456 produce " This PC is set up for profile
        // abc123/def456." No local profiles produce an empty string.
        var setupHint = profiles.Count == 0 ? "" : $" This PC is set up for profile {string.Join("/", profiles)}.";

        if (live.Filtering)
        {
            // The app's own client name becomes a friendly label. A missing client name falls back
            // to the protocol, then to "DNS". Any other value is shown as reported.
            var client = live.ClientName switch
            {
                "nextdns-windows" => "the NextDNS app",
                null => live.Protocol ?? "DNS",
                _ => live.ClientName
            };
            var via = $"Lookups reach NextDNS through {client}" +
                      (live.DeviceName is null ? "" : $" as device \"{live.DeviceName}\"") +
                      $", and a profile is filtering them (NextDNS reports it as {live.Profile})." + setupHint;

            // A mismatch needs both an ID-style live profile and at least one local profile. The
            // comparison ignores case, so abc123 matches ABC123 but xyz789 does not. The
            // null-forgiving operator relies on ProfileIsId implying a profile is present.
            bool wrongProfile = live.ProfileIsId && profiles.Count > 0
                             && !profiles.Contains(live.Profile!, StringComparer.OrdinalIgnoreCase);
            if (!wrongProfile)
            {
                return new Finding("DNS001", Category,
                    "Ensure this PC's DNS is filtered by NextDNS", Status.Pass, via)
                { Guide = GuideAnchor };
            }

            // A profile that filters but is not this PC's own is a Warn, not a Fail, because
            // lookups are still being filtered.
            return new Finding("DNS001", Category,
                "Ensure this PC's DNS is filtered by NextDNS", Status.Warn,
                via + $" That is not the profile this PC is set up for, so another device — usually " +
                $"the router — is answering first.")
            {
                Remedy = "Decide which profile should apply to this PC and align the router and the PC. " +
                         "The profile in use is the one whose settings and logs count.",
                Guide = GuideAnchor
            };
        }

        // Reached and status "ok" without Filtering means NextDNS answered but no profile was
        // attached to the lookups.
        if (live.Status == "ok")
        {
            return new Finding("DNS001", Category,
                "Ensure this PC's DNS is filtered by NextDNS", Status.Fail,
                "Lookups reach NextDNS, but no profile claims them, so nothing is filtered or logged." + setupHint)
            {
                Remedy = "Set the profile in the NextDNS app, use the DNS-over-HTTPS endpoint for your " +
                         "profile (https://dns.nextdns.io/<profile>), or link this network's IP address " +
                         "to the profile at my.nextdns.io > Setup.",
                Guide = GuideAnchor
            };
        }

        // Names the resolver address when the probe reported one.
        var who = live.Resolver is null ? "another resolver" : $"a resolver at {live.Resolver}";

        // From here on nothing is filtering, so the question is whether that contradicts a local
        // setup.
        if (local.AnythingLocal)
        {
            // Arms are tested top to bottom. A service that is not running outranks everything in
            // the log. "Log?.EngineStarted == false" is true only when Log is not null, so the
            // later "Log.Enabled" and "Log.Configuration" reads cannot dereference null. Without
            // the app, such as a CLI or adapter-only setup, the fallback wording applies.
            var reason = local.App.Installed switch
            {
                true when local.App.Service != ServiceApi.State.Running => "its service is not running",
                // A deliberate switch-off in the tray app.
                true when local.App.Log?.EngineStarted == false && local.App.Log.Enabled == false
                    => "it is switched off",
                true when local.App.Log?.EngineStarted == false && local.App.Log.Configuration is null
                    => "no profile has been set in it",
                // "DNS engine stopped automatically": the engine stopped itself
                // while the service stayed up, so every lookup went elsewhere with
                // nothing visibly wrong.
                true when local.App.Log?.StoppedItself == true => "its DNS engine stopped itself " +
                    "(nextdns.log ends with \"DNS engine stopped automatically\") and nothing has " +
                    "restarted it",
                true when local.App.Log?.EngineStarted == false  => "its DNS engine is stopped",
                _ => "the setup is not in effect"
            };

            // "Stopped itself" only needs the service started again, which the
            // DNS006 watchdog does; every other reason needs a human to act.
            var stoppedItself = local.App.Installed && local.App.Log?.StoppedItself == true;

            // The remedy follows the same precedence as the reason: start a stopped service, else
            // restart a self-stopped engine, else fix the tray app or reinstall locked.
            return new Finding("DNS001", Category,
                "Ensure this PC's DNS is filtered by NextDNS", Status.Fail,
                $"NextDNS is set up on this PC{(profiles.Count == 0 ? "" : $" (profile {string.Join("/", profiles)})")}, " +
                $"but lookups are answered by {who}: {reason}, so nothing is filtered.")
            {
                Remedy = local.App.Installed && local.App.Service != ServiceApi.State.Running
                    ? "Start the NextDNS service (see the next check)."
                    : stoppedItself
                        ? RestartRemedy
                        : "Open the NextDNS app from the tray, make sure it is switched on and shows your profile, " +
                          "or reinstall with a locked profile (see the " +
                          "\"cannot switch NextDNS off\" check).",
                Command = stoppedItself ? RestartCommand : null,
                Guide = GuideAnchor
            };
        }

        // No filter anywhere is a Warn rather than a Fail, because the other protection layers
        // still apply.
        return new Finding("DNS001", Category,
            "Ensure this PC's DNS is filtered by NextDNS", Status.Warn,
            $"No DNS filter was detected: lookups are answered by {who}. Family Safety and the Edge " +
            $"lockdown still apply, but a DNS filter is the one layer that covers every app and browser at once.")
        {
            Remedy = "Set up NextDNS for this PC (my.nextdns.io > Setup > Windows), or point the router at a filtering resolver.",
            Guide = GuideAnchor
        };
    }

    /// <summary>
    /// Reports the installed app's service and engine. When something else is filtering this PC,
    /// failures soften to Warn.
    /// </summary>
    static Finding AppRunning(NextDns.Installation local, NextDns.Probe live)
    {
        var app = local.App;
        // Each part is optional. For example, a known install folder and no profile give "NextDNS
        // app in <folder>, no profile set yet".
        var description = $"NextDNS app{(app.Version is null ? "" : " " + app.Version)}" +
                          $"{(app.InstallLocation is null ? "" : " in " + app.InstallLocation)}" +
                          $"{(app.Profile is null ? ", no profile set yet" : ", profile " + app.Profile)}";

        if (app.Service == ServiceApi.State.Running)
        {
            // A running service whose engine stopped itself is a silent outage; naming it
            // here points the remedy at the engine rather than the service.
            var stoppedItself = app.Log?.StoppedItself == true;
            // The switch is over a nullable bool. "Stopped itself" is tested before "switched
            // off", so a log showing both reports the self-stop. A null value, meaning no log or
            // unknown state, adds no sentence.
            var engine = app.Log?.EngineStarted switch
            {
                true => " Its DNS engine is running.",
                false when stoppedItself => " Its DNS engine stopped itself: the service is still running, but" +
                                            " nextdns.log ends with \"DNS engine stopped automatically\"" +
                                            $"{(app.Log?.LastEvent is {} when ? $" at {when:yyyy-MM-dd HH:mm}" : "")}" +
                                            ", with no error before it. Nothing restarts it on its own.",
                false when app.Log?.Enabled == false => " Its DNS engine is stopped: NextDNS is switched off" +
                                                       " in the tray app.",
                false => " Its DNS engine is stopped.",
                _ => ""
            };
            // Any start type other than Automatic is printed by its enum name, e.g. ", start type
            // Manual".
            var start = app.StartType == ServiceApi.StartType.Automatic
                ? " and starts with Windows"
                : $", start type {app.StartType}";
            // "!= false" lets an unknown engine state pass along with a running engine. Only an
            // engine the log shows as stopped goes on to Warn or Fail.
            if (app.Log?.EngineStarted != false)
            {
                return new Finding("DNS002", Category,
                    "Ensure the NextDNS app is running", Status.Pass,
                    $"{description}; the NextDNSService service is running{start}.{engine}")
                {
                    Guide = GuideAnchor
                };
            }

            // The severity depends on live.Filtering. Some other filter, usually the router, keeps
            // this a Warn; with no filter at all it is a Fail.
            return new Finding("DNS002", Category,
                "Ensure the NextDNS app is running", live.Filtering ? Status.Warn : Status.Fail,
                $"{description}; the NextDNSService service is running{start}.{engine}" +
                (live.Filtering ? " The router is filtering this PC in the meantime." : " Nothing is filtering this PC."))
            {
                Remedy = stoppedItself
                    ? RestartRemedy
                    : "Open NextDNS from the system tray, switch it on and enter your profile ID — or install it " +
                      "with a locked profile so this cannot happen (see the next check).",
                Command = stoppedItself ? RestartCommand : null,
                Guide = GuideAnchor
            };
        }

        // The service is not running here. Its state is lowercased into the sentence, e.g.
        // "stopped", and an Unknown start type is left out.
        return new Finding("DNS002", Category,
            "Ensure the NextDNS app is running", live.Filtering ? Status.Warn : Status.Fail,
            $"{description}; its service is {app.Service.ToString().ToLowerInvariant()}" +
            $"{(app.StartType == ServiceApi.StartType.Unknown ? "." : $" (start type {app.StartType}).")}" +
            (live.Filtering ? " The router is filtering this PC in the meantime." : " Nothing is filtering this PC."))
        {
            Remedy = "Start the service NextDNSService and set it to Automatic (services.msc), or " +
                     "repair the app from my.nextdns.io > Setup > Windows.",
            Guide = GuideAnchor
        };
    }

    /// <summary>
    /// Lists each non-app NextDNS source that was found. Every variant is Info, because DNS001
    /// already judges whether filtering works.
    /// </summary>
    static Finding ConfiguredElsewhere(NextDns.Installation local)
    {
        var via = new List<string>();
        // The CLI service is listed in any installed state, stopped included, with its state and
        // profile when known.
        if (local.CliService != ServiceApi.State.NotInstalled)
        {
            var cli = $"the nextdns command-line service ({local.CliService.ToString().ToLowerInvariant()}" +
                      $"{(local.CliProfile is null ? "" : $", profile {local.CliProfile}")})";
            via.Add(cli);
        }
        // Windows DoH entries and adapter DNS entries share the same "description (profile x)"
        // format and follow the CLI entry in that order.
        via.AddRange(local.WindowsDoh.Select(s => s.Description + (s.Profile is null ? "" : $" (profile {s.Profile})")));
        via.AddRange(local.AdapterDns.Select(s => s.Description + (s.Profile is null ? "" : $" (profile {s.Profile})")));

        // With no local source to list, filtering has to be coming from the network the PC is on.
        if (via.Count == 0)
        {
            return new Finding("DNS002", Category,
                "Ensure the NextDNS app is running", Status.Info,
                "The NextDNS app is not installed. Filtering comes from the network itself — the router, " +
                "most likely — so it stops when this PC leaves home.")
            {
                Guide = GuideAnchor
            };
        }

        // Sources are joined with "; " into a single sentence.
        return new Finding("DNS002", Category,
            "Ensure the NextDNS app is running", Status.Info,
            $"The NextDNS app is not installed; NextDNS is configured through {string.Join("; ", via)}.")
        {
            Guide = GuideAnchor
        };
    }

    /// <summary>
    /// Info rather than Warn: a missing filter is already reported by DNS001.
    /// </summary>
    static Finding NotInstalled()
    {
        return new Finding("DNS002", Category,
            "Ensure the NextDNS app is running", Status.Info,
            "The NextDNS app is not installed, and no NextDNS DNS settings were found on this PC.")
        {
            Guide = GuideAnchor
        };
    }

    /// <summary>
    /// Locked is nullable: true passes, false fails, and null is Unknown. The false and null
    /// outcomes share the same remedy and command.
    /// </summary>
    static Finding ChildCannotDisable(NextDns.App app, Inventory inv)
    {
        var child = inv.Child?.Name ?? "the child";
        // When the app has no profile, a placeholder is used, and the remedy adds a line telling
        // the reader to replace it.
        var profile = app.Profile ?? "<your profile ID>";

        var remedy =
            $"Install NextDNS with the profile locked for every account: the MSI installer with " +
            $"PROFILE={profile}, from an administrator PowerShell (use Copy command). UI=0 leaves out " +
            $"the tray app, which on a locked install only shows greyed-out settings and asks each " +
            $"new account for a profile it cannot use; SafeSetup reports NextDNS's status instead. " +
            $"Change it to UI=1 if you want the icon anyway." +
            (app.Profile is null ? " Replace <your profile ID> with the ID shown at my.nextdns.io." : "");

        // The whole sequence is one command, with the uninstaller skipped when
        // there is nothing to uninstall.
        var command = LockedInstallCommand(app, profile);

        // The Pass text mentions the registry profile when one is recorded, and notes whether a
        // tray app is still installed.
        return app.Locked switch
        {
            true => new Finding("DNS003", Category,
                "Ensure the child cannot switch NextDNS off", Status.Pass,
                "The profile is locked system-wide" +
                (app.RegistryProfile is null ? "" : $" ({app.RegistryProfile})") +
                ": the service ignores the tray app's switch, so only an administrator can stop it." +
                (app.TrayInstalled
                    ? " The tray app is installed but can only show disabled settings; reinstalling with " +
                      "UI=0 removes it."
                    : " No tray app is installed.")
            )
            { Guide = GuideAnchor },

            false => new Finding("DNS003", Category,
                "Ensure the child cannot switch NextDNS off", Status.Fail,
                "The profile is not locked: the service takes its settings from the tray app of whoever " +
                $"is signed in, and those settings are per user. When {child} signs in, their tray app " +
                $"starts with no profile and the service stops filtering — and its switch is theirs to flip." +
                (app.Log?.StoppedWhenUnconfigured == true
                    ? " The service's own log shows it stopping exactly that way when a tray app with no profile connected."
                    : "") +
                (app.UserConfigProfiles.Count > 0
                    ? $" Profile {string.Join("/", app.UserConfigProfiles)} is set in {app.UserConfigProfiles.Count} " +
                      $"user account(s) only."
                    : "")
            )
            {
                Remedy = remedy,
                Guide = GuideAnchor,
                Command = command
            },

            // Without the log the check cannot be answered at all, so it is
            // reported as unknown rather than as "not locked".
            null => new Finding("DNS003", Category,
                "Ensure the child cannot switch NextDNS off", Status.Unknown,
                "Whether the profile is locked could not be read: the service's log (nextdns.log in its " +
                "install folder) was missing or unreadable, and no machine-wide profile is set in the registry." +
                (app.TrayInstalled
                    ? " The tray icon is installed, so a signed-in user may be able to switch it off."
                    : "")
            )
            {
                Remedy = remedy,
                Guide = GuideAnchor,
                Command = command
            }
        };
    }

    /// <summary>
    /// DNS006: the watchdog that restarts the engine when it stops itself.
    ///
    /// The check reports the task's state, not just its presence: a task that
    /// exists but is disabled, or running an older script, is a misconfigured
    /// watchdog and reported as a Warn rather than a Pass.
    /// </summary>
    static Finding WatchdogInPlace(NextDns.App app)
    {
        // The task is inspected once, and every branch below reads that same snapshot.
        var watchdog = Watchdog.NextDnsWatchdog.Inspect();
        // Appended to the Warn messages when the log shows the engine stopped by itself at this
        // moment.
        var observed = app.Log?.StoppedItself == true
            ? " That is the state this PC is in right now."
            : "";

        // Readability is tested before existence, so a task list that cannot be read is never
        // reported as a missing task.
        if (!watchdog.Readable)
        {
            return new Finding("DNS006", Category,
                "Ensure the NextDNS watchdog restarts the engine when it stops itself", Status.Unknown,
                $"Whether the watchdog task exists could not be read: {watchdog.ReadError} " +
                $"A task SafeSetup set up is readable by every account; one created by an older build, " +
                $"or by hand, may not be.")
            {
                Remedy = "Run the scan as an administrator to read Task Scheduler. If the task is there, " +
                         "Set up… (or safesetup-check --watchdog) fixes its permissions so this check works unelevated.",
                Guide = GuideAnchor
            };
        }

        if (!watchdog.Exists)
        {
            return new Finding("DNS006", Category,
                "Ensure the NextDNS watchdog restarts the engine when it stops itself", Status.Warn,
                "No watchdog task. NextDNS's engine can stop itself (\"DNS engine stopped automatically\" in " +
                "nextdns.log) while its service stays running; nothing restarts it, and this PC is unfiltered " +
                "and unlogged until someone notices." + observed)
            {
                Remedy = "Set up the watchdog: Set up… in the app, or safesetup-check --watchdog. It registers a " +
                         $"scheduled task that runs as SYSTEM every {Watchdog.NextDnsWatchdog.IntervalMinutes} " +
                         "minutes and restarts the NextDNSService service when nextdns.log's " +
                         "last engine line is \"DNS engine stopped automatically\". Every step is shown first and " +
                         "an undo script is written.",
                Guide = GuideAnchor
            };
        }

        // Only a non-zero result is shown, in hex: 255 becomes " (result 0xFF)." Both zero and
        // null end the sentence with a plain full stop.
        var result = watchdog.LastResult is { } code && code != 0
            ? $" (result 0x{code:X})."
            : ".";
        // A missing last-run time is worded as the task not having run yet.
        var last = watchdog.LastRun is { } ran
            ? $" Last ran {ran:yyyy-MM-dd HH:mm}" + result
            : " It has not run yet.";
        var action = watchdog.LastAction is { } did
            ? $" Last action: {did}"
            : " It has never had to act.";

        // Each condition that fails contributes one phrase, and passing ones become null and are
        // filtered out. ReadableByUsers is named only when it is known to be false; null is
        // ignored.
        if (!watchdog.Healthy)
        {
            var wrong = new[]
            {
                watchdog.Current            ? null : "runs an older version of the script",
                watchdog.Enabled            ? null : "is disabled",
                watchdog.RunsAsSystem       ? null : "does not run as SYSTEM",
                watchdog.Interval == Watchdog.NextDnsWatchdog.IntervalIso
                                            ? null
                                            : $"repeats every {watchdog.Interval ?? "(never)"} " +
                                              $"instead of {Watchdog.NextDnsWatchdog.IntervalIso}",
                watchdog.ReadableByUsers == false
                                            ? "cannot be read by standard users, so a scan that is not " +
                                              "elevated reports it as unknown"
                                            : null
            }.Where(p => p is not null);

            // The phrases are joined with ", " after "exists but", followed by the last-run,
            // last-action and observed sentences.
            return new Finding("DNS006", Category,
                "Ensure the NextDNS watchdog restarts the engine when it stops itself", Status.Warn,
                $"The watchdog task {Watchdog.NextDnsWatchdog.TaskPath} exists but " +
                $"{string.Join(", ", wrong)}.{last}{action}{observed}")
            {
                Remedy = "Re-run the setup, which re-creates the task: Set up the watchdog: Set up… in the app, " +
                         "or safesetup-check --watchdog. It registers a scheduled task that runs as SYSTEM every " +
                         $"{Watchdog.NextDnsWatchdog.IntervalMinutes} minutes and restarts the NextDNSService service when nextdns.log's " +
                         "last engine line is \"DNS engine stopped automatically\". Every step is shown first and " +
                         "an undo script is written.",
                Guide = GuideAnchor
            };
        }

        // A healthy task passes regardless of whether the engine currently shows as stopped.
        return new Finding("DNS006", Category,
            "Ensure the NextDNS watchdog restarts the engine when it stops itself", Status.Pass,
            $"{Watchdog.NextDnsWatchdog.TaskPath} runs as SYSTEM every {Watchdog.NextDnsWatchdog.IntervalMinutes} minutes and restarts the " +
            $"service when its engine stops itself.{last}{action}")
        {
            Guide = GuideAnchor
        };
    }

    /// <summary>
    /// Returns the PowerShell lines behind the DNS003 remedy, joined into one multi-line command.
    /// Single quotes are doubled because the values sit inside PowerShell single-quoted strings;
    /// for example, a path containing O'Brien becomes O''Brien.
    /// </summary>
    static string LockedInstallCommand(NextDns.App app, string profile)
    {
        var lines = new List<string>();
        var quotedProfile = profile.Replace("'", "''");

        // Remove the recorded install first when its uninstaller is there.
        var uninstaller = app.InstallLocation is null ? null : Path.Combine(app.InstallLocation, "Uninstall.exe");
        // The uninstall step is included only when an install folder is recorded and Uninstall.exe
        // exists there at scan time.
        if (uninstaller is not null && File.Exists(uninstaller))
        {
            // "/S" runs the uninstaller silently, and -Wait plus a five-second sleep keep the
            // install from starting before it finishes.
            lines.Add($@"Start-Process '{uninstaller.Replace("'", "''")}' -ArgumentList '/S' -Wait; Start-Sleep -Seconds 5");
        }

        // The MSI is always downloaded fresh to the temp folder, whether or not an uninstall step
        // was added.
        lines.Add($@"Invoke-WebRequest -Uri {MsiUrl} -OutFile ""$env:TEMP\NextDNSSetup.msi""");
        // "/qn" installs with no UI. PROFILE locks the profile, and UI=0 leaves out the tray app,
        // as the remedy text explains.
        lines.Add($@"Start-Process msiexec -ArgumentList '/qn /i ""$env:TEMP\NextDNSSetup.msi"" PROFILE={quotedProfile} UI=0' -Wait");

        // Lines are joined with the platform newline, so the copied command runs as separate
        // PowerShell statements.
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// DNS004: whether Edge will use NextDNS at all.
    ///
    /// With its own secure DNS active Edge does not consult the operating
    /// system's resolver, so the filter is off in that browser. A template
    /// under an "off" mode is never used and is not reported as a bypass.
    /// </summary>
    static Finding EdgeCannotBypass(Inventory inv)
    {
        const string Mode = "DnsOverHttpsMode";
        const string Templates = "DnsOverHttpsTemplates";

        // Each policy is resolved through the Edge policy lookup, which gives both a value and the
        // scope it came from for the message.
        var modeValue = EdgePolicyChecks.Resolve(inv, Mode);
        var templateValue = EdgePolicyChecks.Resolve(inv, Templates);
        string? template = templateValue.Value as string;
        // The mode is lowercased, so "Off" and "off" select the same case below.
        string? mode = (modeValue.Value as string)?.ToLowerInvariant();

        // A template counts as NextDNS when it contains nextdns.io in any letter case.
        bool nextDnsTemplate = template is not null &&
                               template.Contains("nextdns.io", StringComparison.OrdinalIgnoreCase);

        switch (mode)
        {
            case "off":
                return new Finding("DNS004", Category,
                    "Ensure Edge cannot bypass the DNS filter with its own secure DNS", Status.Pass,
                    $"{Mode} = \"off\" ({modeValue.Scope}): Edge always uses " +
                    $"the system resolver.")
                { Guide = GuideAnchor };

            case "automatic":
                return new Finding("DNS004", Category,
                    "Ensure Edge cannot bypass the DNS filter with its own secure DNS", Status.Pass,
                    $"{Mode} = \"automatic\" ({modeValue.Scope}): Edge only upgrades " +
                    $"to the encrypted form of the same resolver, so the filter still applies.")
                { Guide = GuideAnchor };

            // This guarded arm has to stay above the plain "secure" arm; otherwise every secure
            // mode would pass, whatever its template.
            case "secure" when !nextDnsTemplate:
                return new Finding("DNS004", Category,
                    "Ensure Edge cannot bypass the DNS filter with its own secure DNS", Status.Fail,
                    $"{Mode} = \"secure\" ({modeValue.Scope}) with template " +
                    $"{(template is null ? "(none)" : template)}: Edge resolves " +
                    $"names through that provider, not the filter.")
                {
                    Remedy = "Set DnsOverHttpsMode to \"off\" in the step 7 key, or point " +
                             "DnsOverHttpsTemplates at https://dns.nextdns.io/<profile>.",
                    Guide = GuideAnchor
                };

            case "secure":
                return new Finding("DNS004", Category,
                    "Ensure Edge cannot bypass the DNS filter with its own secure DNS", Status.Pass,
                    $"{Mode} = \"secure\" with template {template} ({modeValue.Scope}): Edge resolves " +
                    $"through NextDNS itself.")
                { Guide = GuideAnchor };

            // No mode policy at all is a Warn, because the child can then pick a provider in
            // Edge's settings.
            case null:
                return new Finding("DNS004", Category,
                    "Ensure Edge cannot bypass the DNS filter with its own secure DNS", Status.Warn,
                    "No DnsOverHttpsMode policy is set. The child can choose any secure-DNS provider at " +
                    "edge://settings/privacy, and Edge then skips the filter entirely.")
                {
                    Remedy = "Add a string value DnsOverHttpsMode = \"off\" alongside the step 7 policies: " +
                             "Set-ItemProperty \"HKLM:\\SOFTWARE\\Policies\\Microsoft\\Edge\" " +
                             "DnsOverHttpsMode \"off\" -Type String",
                    Guide = GuideAnchor
                };

            // Any other mode string gives Unknown rather than a guess, and the remedy lists the
            // three accepted values.
            default:
                return new Finding("DNS004", Category,
                    "Ensure Edge cannot bypass the DNS filter with its own secure DNS", Status.Unknown,
                    $"{Mode} = {Reg.Describe(modeValue.Value)} ({modeValue.Scope}) is not a value this tool " +
                    $"recognises.")
                {
                    Remedy = "Edge accepts \"off\", \"automatic\" or \"secure\". Set it to \"off\".",
                    Guide = GuideAnchor
                };
        }
    }
}
