using System.Net.Http;
using System.Text.Json;

namespace SafeSetup.Core;

/// <summary>
/// Asks the release feed beside the download page for the latest version. The feed is a small
/// JSON document: {"version": "1.2.0", "built": "2026-12-01T09:30:00Z"}.
/// </summary>
public static class UpdateCheck
{
    public const string FeedUrl = "https://downloads.example/latest.json";

    /// <summary>Points the check at another feed, such as a stand-in on this machine.</summary>
    public const string FeedVariable = "SAFESETUP_UPDATE_FEED";

    /// <summary>The latest release against this build, or null on any failure or timeout.</summary>
    public static async Task<UpdateInfo?> CheckAsync(TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var feed = Environment.GetEnvironmentVariable(FeedVariable) is { Length: > 0 } url ? url : FeedUrl;
        try
        {
            using var client = new HttpClient { Timeout = timeout };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("SafeSetup-check");
            using var document = JsonDocument.Parse(await client.GetStringAsync(feed, cancellationToken));
            var root = document.RootElement;
            if (!Version.TryParse(root.GetProperty("version").GetString(), out var latest)) return null;
            DateTime? built = root.TryGetProperty("built", out var b) && b.TryGetDateTime(out var at)
                ? at.ToUniversalTime() : null;
            var current = typeof(UpdateCheck).Assembly.GetName().Version ?? new Version(0, 0, 0);
            return new UpdateInfo(Normal(current), Normal(latest), built);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException
                                      or InvalidOperationException or KeyNotFoundException or UriFormatException)
        {
            return null;
        }
    }

    /// <summary>Missing parts read as 0, so "1.2" and "1.2.0.0" compare equal and ToString(3) works.</summary>
    private static Version Normal(Version v) =>
        new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}

public sealed record UpdateInfo(Version Current, Version Latest, DateTime? BuiltUtc)
{
    /// <summary>
    /// Compares all version parts, though the text forms show only three.
    /// </summary>
    public bool IsNewer => Latest > Current;
    public string LatestText => Latest.ToString(3);
    public string CurrentText => Current.ToString(3);
}
