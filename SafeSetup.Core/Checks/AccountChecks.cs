/*
 * Produces the account findings ACC001 to ACC006 from an Inventory, one at a time as the caller
 * enumerates them. It first settles which child account is being audited. If none was picked, it
 * yields a single Unknown ACC001 and stops. Otherwise it judges the child's group membership and
 * sign-in type, then looks across all accounts for enabled administrators, the RID 500 account and
 * administrators without a password. The enabled-administrator list built for ACC004 is reused by
 * ACC006, so both findings count the same accounts. BuildCandidateSummary only feeds the Unknown
 * ACC001 text, listing accounts the user could name instead.
 */
using SafeSetup.Core.Native;

namespace SafeSetup.Core.Checks;

public static class AccountChecks
{
    /// <summary>
    /// Findings come out in a fixed order: ACC001, ACC002, ACC003 and ACC004. ACC005 and ACC006
    /// follow only when they apply. Without a child, only the first ACC001 is yielded.
    /// </summary>
    public static IEnumerable<Finding> Run(Inventory inv)
    {
        var child = inv.Child;
        if (child is null)
        {
            // Every later check is about the child, so without one this single Unknown finding
            // carries the list of candidate accounts and the sequence ends.
            yield return new Finding("ACC001", "Account", "Account being audited", Status.Unknown, BuildCandidateSummary(inv))
            {
                Remedy = "Re-run with --child <username> to name the account to audit, or create a child account per step 1 of the guide.",
                Guide = "#account",
            };
            yield break;
        }

        // The Microsoft account address is appended only when one was cached; otherwise the detail
        // ends after the SID.
        yield return new Finding("ACC001", "Account", "Account being audited", Status.Info,
            $"Auditing \"{child.Name}\" (SID {child.Sid})" +
            (child.MicrosoftAccount is null ? "" : $", Microsoft account {child.MicrosoftAccount}"))
        {
            Guide = "#account",
        };

        yield return !child.IsAdministrator
            ? new("ACC002", "Account", "Ensure the child account is a Standard user", Status.Pass,
                $"\"{child.Name}\" is not in the Administrators group.") { Guide = "#standard" }
            : new("ACC002", "Account", "Ensure the child account is a Standard user", Status.Fail,
                $"\"{child.Name}\" is a member of the Administrators group.")
            {
                Remedy = "Settings > Accounts > Other users > select the account > Change account type > Standard User. " +
                         "As an administrator the child can disable Family Safety and delete the Edge policies.",
                Guide = "#standard",
            };

        // Arm order matters. Kind is matched first, so a Microsoft account passes even when its
        // address is not cached. Only for other kinds do the guards choose between a denied cache
        // read, a missing profile (never signed in) and a plain local account. If both guards were
        // true, the earlier denied-read arm wins.
        yield return child.Kind switch
        {
            AccountKind.MicrosoftAccount => child.MicrosoftAccount is { } address
                ? new("ACC003", "Account", "Ensure the child signs in with a Microsoft account", Status.Pass,
                      $"Linked to {address}.") { Guide = "#account" }
                : new("ACC003", "Account", "Ensure the child signs in with a Microsoft account", Status.Pass,
                      $"Windows reports \"{child.Name}\" as a Microsoft account. Its address is not cached yet, which happens until " +
                      "the child has signed in to Edge or the Store once; the Edge fix needs --allow <address> until then.") { Guide = "#account" },
            AccountKind.Entra => new("ACC003", "Account", "Ensure the child signs in with a Microsoft account", Status.Fail,
                $"\"{child.Name}\" is an Entra ID (work or school) account.")
            {
                Remedy = "Family Safety manages personal Microsoft accounts in a family group; it cannot manage a work or school account, " +
                         "which is governed by that organisation's policies instead. Create a separate child Microsoft account for this PC.",
                Guide = "#account",
            },
            // A cache that exists but could not be read is a permissions problem, not an answer.
            _ when child.IdentityLookupDenied => new("ACC003", "Account", "Ensure the child signs in with a Microsoft account", Status.Unknown,
                $"The identity cache for \"{child.Name}\" exists but could not be read.")
            {
                Remedy = "Re-run this tool as an administrator. Without elevation the cache is readable only by the account that owns it, " +
                         "so a Microsoft account here cannot be confirmed or ruled out.",
                Guide = "#account",
            },
            _ when child.ProfilePath is null => new("ACC003", "Account", "Ensure the child signs in with a Microsoft account", Status.Unknown,
                $"\"{child.Name}\" has never signed in, so no Microsoft account is cached yet.")
            {
                Remedy = "Sign in as the child once, then re-run this check.",
                Guide = "#account",
            },
            _ => new("ACC003", "Account", "Ensure the child signs in with a Microsoft account", Status.Fail,
                $"No Microsoft account is cached for \"{child.Name}\" — it looks like a local account.")
            {
                Remedy = "Family Safety can only manage a child Microsoft account in your family group. Local accounts cannot be filtered. " +
                         "Create one via Settings > Accounts > Family > Add someone.",
                Guide = "#account",
            },
        };

        // Only enabled administrators count. This list drives both the ACC004 count and the ACC006
        // password check.
        var admins = inv.Accounts.Where(a => a.IsAdministrator && !a.IsDisabled).ToList();
        var adminNames = string.Join(", ", admins.Select(a => a.Name));
        // Zero enabled administrators is treated as a probably incomplete read and warns; one is a
        // Pass. Two or more warn and name them, so three admins gives "3 enabled administrators:
        // a, b, c.".
        yield return admins.Count switch
        {
            0 => new Finding("ACC004", "Account", "Ensure administrator accounts are kept to a minimum", Status.Warn,
                "No enabled administrator account was found. Enumeration may be incomplete without elevation.")
                { Remedy = "Re-run this tool as an administrator for a complete account list." },
            1 => new("ACC004", "Account", "Ensure administrator accounts are kept to a minimum", Status.Pass,
                $"One enabled administrator: {adminNames}."),
            var n => new Finding("ACC004", "Account", "Ensure administrator accounts are kept to a minimum", Status.Warn,
                $"{n} enabled administrators: {adminNames}.")
            {
                Remedy = "Every administrator can switch the controls off. Keep this list as short as possible and make sure the child knows none of their passwords.",
                Guide = "#standard",
            },
        };

        // The account is matched by RID 500 rather than by name, so a renamed built-in
        // Administrator is still found. When no account has that RID, ACC005 is not emitted at
        // all.
        var builtIn = inv.Accounts.FirstOrDefault(a => a.Rid == 500);
        if (builtIn is not null)
        {
            yield return builtIn.IsDisabled
                ? new Finding("ACC005", "Account", "Ensure the built-in Administrator account is disabled", Status.Pass,
                    $"\"{builtIn.Name}\" is disabled.")
                : new("ACC005", "Account", "Ensure the built-in Administrator account is disabled", Status.Warn,
                      $"The built-in \"{builtIn.Name}\" account is enabled.")
                  {
                      Remedy = $"Disable it (it is off by default on Windows 11) or ensure it has a strong password: net user \"{builtIn.Name}\" /active:no",
                  };
        }

        // This is drawn from the enabled administrators only. When there are none, neither branch
        // runs and ACC006 is left out rather than passing over an empty list.
        var noPassword = admins.Where(a => a.PasswordNotRequired).ToList();
        if (noPassword.Count > 0)
        {
            yield return new Finding("ACC006", "Account", "Ensure every administrator requires a password", Status.Fail,
                $"Password not required for: {string.Join(", ", noPassword.Select(a => a.Name))}.")
            {
                Remedy = "Set a strong password on every administrator account. Without one the child can sign in as an administrator and remove all of these controls.",
                Guide = "#standard",
            };
        }
        else if (admins.Count > 0)
        {
            yield return new Finding("ACC006", "Account", "Ensure every administrator requires a password", Status.Pass,
                "All administrator accounts require a password.");
        }
    }

    /// <summary>
    /// Builds the ACC001 detail used when no child was chosen. Built-in and disabled accounts are
    /// skipped; each remaining account is written as name (role, kind[, never signed in]) and the
    /// entries are joined with semicolons.
    /// </summary>
    private static string BuildCandidateSummary(Inventory inv)
    {
        var others = inv.Accounts
            .Where(a => !a.IsBuiltIn && !a.IsDisabled)
            .Select(a =>
            {
                // Role comes first and kind second. Any kind other than Microsoft account or Entra
                // is described as a local account, so an enabled standard local account "kid" with
                // no profile becomes "kid (standard, local account, never signed in)".
                var parts = new List<string> { a.IsAdministrator ? "admin" : "standard", a.Kind switch
                {
                    AccountKind.MicrosoftAccount => "Microsoft account",
                    AccountKind.Entra => "work/school account",
                    _ => "local account",
                } };
                if (a.ProfilePath is null) parts.Add("never signed in");
                return $"{a.Name} ({string.Join(", ", parts)})";
            })
            .ToList();

        // An empty list gets a fixed sentence instead of a dangling "Accounts on this PC: ." line.
        return others.Count == 0
            ? "No candidate accounts found."
            : $"Could not pick one automatically. Accounts on this PC: {string.Join("; ", others)}.";
    }
}
