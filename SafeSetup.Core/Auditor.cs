using Microsoft.Win32;
using SafeSetup.Core.Checks;

namespace SafeSetup.Core;

/// <summary>Runs every check against one inventory, in the order the guide takes them.</summary>
public static class Auditor
{
    /// <summary>Gathers the PC, picks the child (by SID, or any name --child takes) and audits.</summary>
    public static AuditResult Run(string? childSid)
    {
        var inventory = Inventory.Gather();
        inventory.Child = inventory.ResolveChild(childSid);
        return new AuditResult(Evaluate(inventory), inventory);
    }

    /// <summary>
    /// Every finding, remote management last, each with the scope its remedy reaches. An elevated
    /// scan loads a signed-out child's settings for its own length, as the remedies promise;
    /// when they cannot be loaded the scan goes on as for a signed-out child.
    /// </summary>
    public static IReadOnlyList<Finding> Evaluate(Inventory inv)
    {
        var child = inv.Child;
        using var hive = inv.IsElevated && child is { HiveRoot: null, ProfilePath: not null } ? UserHive.Open(child) : null;
        // Open loads the hive under the account's SID, where the checks look for it.
        if (hive is { IsOpen: true }) child!.HiveRoot = child.Sid;
        try
        {
            IEnumerable<Finding> findings =
            [
                .. AccountChecks.Run(inv),
                .. SystemChecks.Run(inv),
                .. FamilySafetyChecks.Run(inv),
                .. BrowserChecks.Run(inv),
                .. BrowserProfileChecks.Run(inv),
                .. EdgePolicyChecks.Run(inv),
                .. EdgeExtensionChecks.Run(inv),
                .. DnsFilterChecks.Run(inv),
                .. AntivirusChecks.Run(),
                .. AppBrowserChecks.Run(inv),
                .. RemoteAccessChecks.Run(inv),
            ];
            return findings.Select(f => f with { Scope = Fixes.Scope(f, inv) }).ToList();
        }
        finally
        {
            if (hive is { IsOpen: true }) child!.HiveRoot = null;
        }
    }
}
