namespace SafeSetup.Core;

/// <summary>One scan: what was found, and the inventory it was judged against.</summary>
public sealed record AuditResult(IReadOnlyList<Finding> Findings, Inventory Inventory)
{
    public int Count(Status status) => Findings.Count(f => f.Status == status);
}
