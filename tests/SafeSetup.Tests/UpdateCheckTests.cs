/*
 * Tests UpdateCheck against a local HttpListener on a random port, reached through the feed
 * environment variable, which is cleared afterwards. The listener answers one request with the
 * given text. With null it is never started, so the request fails.
 */
using System.Net;
using System.Text;
using SafeSetup.Core;

namespace SafeSetup.Tests;

public class UpdateCheckTests
{
    private static async Task<UpdateInfo?> Against(string? feed)
    {
        var port = Random.Shared.Next(40000, 60000);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        if (feed is not null)
        {
            listener.Start();
            _ = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(feed));
                context.Response.Close();
            });
        }
        Environment.SetEnvironmentVariable(UpdateCheck.FeedVariable, $"http://127.0.0.1:{port}/latest.json");
        try { return await UpdateCheck.CheckAsync(TimeSpan.FromSeconds(5)); }
        finally { Environment.SetEnvironmentVariable(UpdateCheck.FeedVariable, null); }
    }

    [Fact]
    public async Task ComparesTheFeedWithThisBuildAndGivesNullOnFailure()
    {
        var newer = await Against("""{"version": "1.2", "built": "2026-12-01T09:30:00Z"}""");
        Assert.True(newer!.IsNewer);
        // Versions are shown with three parts, so the feed's 1.2 reads as 1.2.0.
        Assert.Equal(("1.2.0", "1.0.0"), (newer.LatestText, newer.CurrentText));
        Assert.Equal(new DateTime(2026, 12, 1, 9, 30, 0, DateTimeKind.Utc), newer.BuiltUtc);

        // An equal version is not newer, and a feed without a built field still gives a result.
        Assert.False((await Against("""{"version": "1.0.0"}"""))!.IsNewer);
        Assert.Null(await Against(null));
        // Text that is not JSON gives null, the same as a failed request.
        Assert.Null(await Against("<html>not a feed</html>"));
    }
}
