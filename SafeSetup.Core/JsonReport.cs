/*
 * Turns an audit's findings and inventory into one indented JSON report. Null members are left
 * out. The summary counts findings under each status name in lowercase.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SafeSetup.Core;

public static class JsonReport
{
    public static string Build(AuditResult audit) => Build(audit.Findings, audit.Inventory);

    public static string Build(IReadOnlyList<Finding> findings, Inventory inv)
    {
        // The version uses three parts, such as 1.2.0. The child object is null, and so omitted,
        // when no child was picked.
        var doc = new
        {
            tool = "safesetup",
            version = typeof(JsonReport).Assembly.GetName().Version?.ToString(3) ?? "unknown",
            machine = inv.MachineName,
            generatedAtUtc = DateTime.UtcNow.ToString("O"),
            administrator = inv.IsElevated,
            child = inv.Child is { } c ? new
            {
                name = c.Name,
                sid = c.Sid,
                fullName = c.FullName,
                microsoftAccount = c.MicrosoftAccount,
                kind = c.Kind.ToString(),
                isAdministrator = c.IsAdministrator,
                isFamilyManaged = c.IsFamilyManaged
            } : null,
            summary = Enum.GetValues<Status>()
                .ToDictionary(s => s.ToString().ToLowerInvariant(),
                              s => findings.Count(f => f.Status == s)),
            checks = findings.Select(f => new
            {
                id = f.Id,
                category = f.Category,
                title = f.Title,
                status = f.Status.ToString().ToLowerInvariant(),
                detail = f.Detail,
                remedy = f.Remedy,
                guide = f.Guide
            })
        };
        // WhenWritingNull drops child, remedy, guide and other nulls rather than writing them as
        // null.
        return JsonSerializer.Serialize(doc, new JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        });
    }
}
