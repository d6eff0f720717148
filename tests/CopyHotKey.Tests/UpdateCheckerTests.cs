/*
 * Tests UpdateChecker against a one-shot HTTP listener on the loopback address, with the
 * environment variable naming the manifest URL swapped in for each check. Results are checked for
 * a newer version, an equal one and failed manifests. The version token parser is tested directly.
 */
using System.Net;
using System.Text;
using CopyHotKey.Infrastructure;
using Microsoft.Extensions.Logging.Abstractions;

namespace CopyHotKey.Tests;

public class UpdateCheckerTests
{
    /// <summary>
    /// Serves one response on 127.0.0.1 and checks against it.
    /// </summary>
    private static async Task<UpdateCheckResult> CheckAgainst(int status, string body, string current = "1.2.0")
    {
        // Picks a port from 49000 to 49999. If the port is already in use, Start throws.
        int port = 49000 + new Random().Next(1000);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers exactly one request with the given status and body, then closes the response.
        var serve = Task.Run(async () =>
        {
            var ctx = await listener.GetContextAsync();
            ctx.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(body);
            await ctx.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
            ctx.Response.Close();
        });
        var previous = Environment.GetEnvironmentVariable("COPYHOTKEY_UPDATE_URL");
        Environment.SetEnvironmentVariable("COPYHOTKEY_UPDATE_URL", $"http://127.0.0.1:{port}/latest.json");
        try
        {
            var result = await UpdateChecker.CheckForUpdatesAsync(new Version(current), NullLogger.Instance);
            // Awaiting the server task before returning lets the response finish before the
            // listener is disposed.
            await serve;
            return result;
        }
        finally
        {
            // Restores the earlier value so later checks and tests see it unchanged.
            Environment.SetEnvironmentVariable("COPYHOTKEY_UPDATE_URL", previous);
        }
    }

    [Fact]
    public async Task A_newer_manifest_offers_its_download_and_an_equal_one_does_not()
    {
        // The leading "v" and the "-beta" suffix are dropped, giving 1.3.0, newer than 1.2.0. The
        // raw body is kept as received.
        var newer = await CheckAgainst(200, "{ \"version\": \"v1.3.0-beta\", \"url\": \"http://127.0.0.1/dl\" }");
        Assert.True(newer.IsUpdateAvailable);
        Assert.Equal(new Version(1, 3, 0), newer.LatestVersion);
        Assert.Equal("http://127.0.0.1/dl", newer.DownloadUrl);
        Assert.Contains("v1.3.0-beta", newer.RawPayload);

        var same = await CheckAgainst(200, "{ \"version\": \"1.2.0\" }");
        Assert.True(same.IsSuccess);
        Assert.False(same.IsUpdateAvailable);
    }

    /// <summary>
    /// A 404, truncated JSON and a non-numeric version each count as failure. The current version
    /// is still reported.
    /// </summary>
    [Theory]
    [InlineData(404, "{ \"version\": \"9.0\" }")]
    [InlineData(200, "{ \"version\": ")]
    [InlineData(200, "{ \"version\": \"latest\" }")]
    public async Task A_missing_or_unreadable_manifest_is_a_failure(int status, string body)
    {
        var result = await CheckAgainst(status, body);
        Assert.False(result.IsSuccess);
        Assert.False(result.IsUpdateAvailable);
        Assert.Equal(new Version(1, 2, 0), result.CurrentVersion);
    }

    [Fact]
    public void Version_tokens_are_read_from_the_start_of_the_string()
    {
        Assert.True(UpdateChecker.TryParseVersionToken("1.2", out var v) && v == new Version(1, 2));
        Assert.True(UpdateChecker.TryParseVersionToken("v1.2.3", out v) && v == new Version(1, 2, 3));
        Assert.True(UpdateChecker.TryParseVersionToken("1.2.3.4", out v) && v == new Version(1, 2, 3, 4));
        // Text after the numeric part, here "+abc123", is ignored.
        Assert.True(UpdateChecker.TryParseVersionToken("1.0.0+abc123", out v) && v == new Version(1, 0, 0));
        Assert.False(UpdateChecker.TryParseVersionToken(null, out v));
        Assert.False(UpdateChecker.TryParseVersionToken("", out v));
        Assert.False(UpdateChecker.TryParseVersionToken("release 1.2", out v));
        // A leading word and a single number without a dot are both rejected.
        Assert.False(UpdateChecker.TryParseVersionToken("7", out v));
    }
}
