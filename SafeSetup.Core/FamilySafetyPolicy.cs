using System.Text.Json;

namespace SafeSetup.Core;

/// <summary>One managed child's part of Family Safety's policy.</summary>
/// <param name="BlockedApps">App ids as Family Safety spells them, such as "appx:microsoft.windowsstore_8wekyb3d8bbwe".</param>
/// <param name="SyncNote">" Last synced …" for the end of a sentence, or "" when the time is unknown.</param>
public sealed record ChildPolicy(
    bool? WebRestrictionsEnabled,
    bool? ChatCategoryBlocked,
    IReadOnlyList<string> BlockedApps,
    IReadOnlyList<string> LimitedApps,
    string SyncNote);

/// <summary>
/// Family Safety's policy for the managed accounts on this PC, as it is synced down from the
/// family group.
/// <para>Where and in what format Windows keeps this policy could not be established, so this
/// reads the plainest form its callers imply, from the one place named in <see cref="PolicyPath"/>:
/// a JSON document with a SchemaVersion and, under "Users", one object per child SID holding
/// WebRestrictionsEnabled, ChatCategoryBlocked, BlockedApps, LimitedApps and LastSync.</para>
/// </summary>
public sealed class FamilySafetyPolicy
{
    public static readonly string PolicyPath = Environment.ExpandEnvironmentVariables(
        @"%ProgramData%\Microsoft\Windows\Parental Controls\FamilySafetyPolicy.json");

    private readonly Dictionary<string, ChildPolicy> _children = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Why the policy could not be read, or null.</summary>
    public string? Error { get; private init; }
    public string SchemaVersion { get; private init; } = "unknown";
    public IReadOnlyCollection<string> ChildSids => _children.Keys;

    public static FamilySafetyPolicy Load() => Load(PolicyPath);

    internal static FamilySafetyPolicy Load(string path)
    {
        if (!File.Exists(path))
            return new FamilySafetyPolicy { Error = $"there is no policy at {path}" };
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            var policy = new FamilySafetyPolicy
            {
                SchemaVersion = root.TryGetProperty("SchemaVersion", out var version) ? version.ToString() : "unknown",
            };
            if (root.TryGetProperty("Users", out var users) && users.ValueKind == JsonValueKind.Object)
            {
                foreach (var user in users.EnumerateObject())
                    policy._children[user.Name] = new ChildPolicy(
                        Flag(user.Value, "WebRestrictionsEnabled"), Flag(user.Value, "ChatCategoryBlocked"),
                        Apps(user.Value, "BlockedApps"), Apps(user.Value, "LimitedApps"),
                        user.Value.TryGetProperty("LastSync", out var sync) && sync.TryGetDateTime(out var at)
                            ? $" Last synced {at.ToLocalTime():yyyy-MM-dd HH:mm}." : "");
            }
            return policy;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return new FamilySafetyPolicy { Error = $"{path}: {e.Message}" };
        }
    }

    /// <summary>The child's policy, or null when the account is not among the managed ones.</summary>
    public ChildPolicy? For(Account account) => _children.GetValueOrDefault(account.Sid);

    /// <summary>The app ids blocked for the account; empty when none are known.</summary>
    public IReadOnlyList<string> BlockedAppsFor(Account account) => For(account)?.BlockedApps ?? [];

    /// <summary>How Family Safety names a Store app: "appx:" and the lowercased package family name.</summary>
    public static string AppId(StorePackage package) => "appx:" + package.FamilyName.ToLowerInvariant();

    private static bool? Flag(JsonElement user, string name) =>
        user.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? value.GetBoolean() : null;

    private static List<string> Apps(JsonElement user, string name) =>
        user.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array
            ? value.EnumerateArray().Where(a => a.ValueKind == JsonValueKind.String).Select(a => a.GetString()!).ToList()
            : [];
}
