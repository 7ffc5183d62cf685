/*
 * Reads the child account's Family Safety policy as stored on this PC and turns it into findings
 * about the Microsoft Store block and the web filter. Run yields the Store check first, then the
 * web filter note only when it applies. Each check resolves the child from the inventory and calls
 * FamilySafetyPolicy.Load separately, so neither depends on the other having run. A missing child
 * or unreadable policy makes the Store check Unknown but silently drops the web filter note.
 */
using System.Collections.Generic;

namespace SafeSetup.Core.Checks
{
    /// <summary>
    /// Family Safety checks that read Microsoft's configuration directly rather than
    /// inferring it from what happens to be installed.
    /// </summary>
    public static class FamilySafetyChecks
    {
        /// <summary>
        /// Category label shared by every finding built here.
        /// </summary>
        private const string Category = "Family Safety";

        /// <summary>
        /// Iterator method: nothing is loaded or checked until the caller enumerates the result.
        /// FAM001 is always yielded, and FAM002 only when its check returns a non-null finding.
        /// </summary>
        public static IEnumerable<Finding> Run(Inventory inv)
        {
            yield return StoreBlocked(inv);
            Finding filter = WebFilterInsideApps(inv);
            if (filter != null) yield return filter;
        }

        /// <summary>
        /// Whether the Family Safety web filter is on for the child, and what that means for
        /// the apps that browse with Edge's engine. Teams and Copilot are the visible
        /// failures: a blocked site shows no block page inside them.
        /// </summary>
        /// <remarks>
        /// This stays informational and points the remedy at the allowed-sites list.
        /// </remarks>
        private static Finding WebFilterInsideApps(Inventory inv)
        {
            Account child = inv.Child;
            // Every case where the filter is not known to be on returns null rather than an
            // Unknown finding: no child, a load error, the child absent from the policy, or
            // WebRestrictionsEnabled false or null.
            if (child == null) return null;
            FamilySafetyPolicy policy = FamilySafetyPolicy.Load();
            // For is only called after a successful load; an error collapses straight to null.
            ChildPolicy cp = policy.Error == null ? policy.For(child) : null;
            // Comparing with true treats a null WebRestrictionsEnabled the same as false.
            if (cp == null || cp.WebRestrictionsEnabled != true) return null;

            string detail =
                "Family Safety's web filter is on for " + child.Name + ", and it also applies inside apps built on Edge's engine: " +
                "Microsoft Teams, Copilot and many Store apps. A blocked site shows no block page there, so Teams reports " +
                "\"no internet\" and Copilot asks for an address to be approved. ";
            // A null ChatCategoryBlocked counts as not blocked, so the child gets the general
            // allowed-sites advice instead of the Teams domain list.
            detail += cp.ChatCategoryBlocked == true
                ? "The chat category is blocked, which includes Teams's own domains, so Teams will not connect until " +
                  "teams.microsoft.com, teams.live.com, teams.cloud.microsoft and skype.com are on the Allowed sites list."
                : "If an app cannot connect, add its domains to the Allowed sites list at family.microsoft.com.";

            // Status is Info whatever the settings, and no Remedy is set because the detail
            // already carries the advice.
            return new Finding(
                Id: "FAM002",
                Category: Category,
                Title: "Know that the web filter also runs inside Teams, Copilot and other Edge-based apps",
                Status: Status.Info,
                Detail: detail)
            {
                Guide = "#filters"
            };
        }

        /// <summary>
        /// Builds every outcome under the same FAM001 id and title: Unknown for no child, an
        /// unreadable policy or a child missing from it, Pass when the Store is blocked, and Fail
        /// otherwise.
        /// </summary>
        private static Finding StoreBlocked(Inventory inv)
        {
            Account child = inv.Child;
            if (child == null)
                return new Finding(
                    Id: "FAM001",
                    Category: Category,
                    Title: "Ensure the Microsoft Store is blocked for the child in Family Safety",
                    Status: Status.Unknown,
                    Detail: "No child account resolved.")
                {
                    Guide = "#filters"
                };

            FamilySafetyPolicy policy = FamilySafetyPolicy.Load();
            // Error is checked before For so a failed load never reaches the per-child lookup.
            if (policy.Error != null)
                return new Finding(
                    Id: "FAM001",
                    Category: Category,
                    Title: "Ensure the Microsoft Store is blocked for the child in Family Safety",
                    Status: Status.Unknown,
                    Detail: "Family Safety's local policy could not be read: " + policy.Error + ".")
                {
                    Remedy = "Family Safety writes its policy to this PC once the child has signed in as a managed " +
                             "member of your family (SYS004). Check that, sign them in, and allow a few minutes for " +
                             "the sync; then scan again.",
                    Guide = "#filters"
                };

            ChildPolicy cp = policy.For(child);
            // The detail gives the schema version and how many accounts are listed, which
            // separates an empty policy from one that lists other children; two entries in
            // ChildSids read as "2 managed accounts listed".
            if (cp == null)
                return new Finding(
                    Id: "FAM001",
                    Category: Category,
                    Title: "Ensure the Microsoft Store is blocked for the child in Family Safety",
                    Status: Status.Unknown,
                    Detail: $"{child.Name} is not in Family Safety's local policy (SchemaVersion {policy.SchemaVersion}; " +
                            $"{Plural(policy.ChildSids.Count, "managed account")} listed), so their app limits are not known.")
                {
                    Remedy = "Family Safety writes its policy to this PC once the child has signed in as a managed " +
                             "member of your family (SYS004). Check that, sign them in, and allow a few minutes for " +
                             "the sync; then scan again.",
                    Guide = "#filters"
                };

            // Appended only to the Pass and Fail details, after SyncNote.
            string tail = $" (policy SchemaVersion {policy.SchemaVersion})";
            // The check looks for this exact entry in BlockedApps; the Store counts as blocked
            // only when it appears there.
            bool blocked = cp.BlockedApps.Contains("appx:microsoft.windowsstore_8wekyb3d8bbwe");
            if (blocked)
                return new Finding(
                    Id: "FAM001",
                    Category: Category,
                    Title: "Ensure the Microsoft Store is blocked for the child in Family Safety",
                    Status: Status.Pass,
                    Detail: $"Family Safety blocks the Microsoft Store for {child.Name}, so installing an app needs your approval " +
                            $"(\"Ask a parent\"). {Plural(cp.BlockedApps.Count, "app")} blocked in all.{cp.SyncNote}{tail}")
                {
                    Guide = "#filters"
                };

            // A time limit on the Store only changes the wording; the result is still Fail.
            bool limitedOnly = cp.LimitedApps.Contains("appx:microsoft.windowsstore_8wekyb3d8bbwe");
            return new Finding(
                Id: "FAM001",
                Category: Category,
                Title: "Ensure the Microsoft Store is blocked for the child in Family Safety",
                Status: Status.Fail,
                Detail: "Family Safety does not block the Microsoft Store for " + child.Name +
                        (limitedOnly ? " — it only has a time limit" : "") +
                        ". Any Store app installs into their account with no administrator password and no SmartScreen " +
                        "prompt, and a VPN or a browser from the Store carries their traffic past the web filter. " +
                        Plural(cp.BlockedApps.Count, "app") + " blocked in all." + cp.SyncNote + tail)
            {
                Remedy = "In the Family Safety app, or at family.microsoft.com, open " + child.Name +
                         " > Apps and games and block Microsoft Store; they then see an \"Ask a parent\" prompt instead " +
                         "of the Store, and you approve each app. The \"Turn off the Store application\" group policy " +
                         "does not help — Windows Home and Pro ignore it. Then look at VPN005 and BRW007 for anything " +
                         "already installed.",
                Guide = "#filters"
            };
        }

        /// <summary>
        /// Adds a bare "s" for any count other than one, so 0 gives "0 apps", 1 gives "1 app" and 3
        /// gives "3 apps"; nouns passed here must form their plural that way.
        /// </summary>
        private static string Plural(int count, string noun) => count == 1 ? "1 " + noun : $"{count} {noun}s";
    }
}
