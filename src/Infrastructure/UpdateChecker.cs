using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace CopyHotKey.Infrastructure;

/// <summary>
/// Reads the published release manifest, JSON of the form { "version": "1.2.3", "url": "https://…" }.
/// </summary>
internal static class UpdateChecker
{
    private const string DefaultManifestUrl = "https://updates.example/latest.json";
    private static readonly Regex VersionToken = new(@"^\s*[vV]?(\d+(?:\.\d+){1,3})");
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>
    /// COPYHOTKEY_UPDATE_URL, when set, replaces the published manifest address.
    /// </summary>
    private static string ManifestUrl => Environment.GetEnvironmentVariable("COPYHOTKEY_UPDATE_URL") is { Length: > 0 } url ? url : DefaultManifestUrl;

    /// <summary>
    /// Reads the leading version of strings such as "v1.2.3" or "1.2.3-beta+abc".
    /// </summary>
    public static bool TryParseVersionToken(string? text, out Version? version)
    {
        version = null;
        if (string.IsNullOrEmpty(text)) return false;
        var match = VersionToken.Match(text);
        return match.Success && Version.TryParse(match.Groups[1].Value, out version);
    }

    public static async Task<UpdateCheckResult> CheckForUpdatesAsync(Version current, ILogger logger)
    {
        string? raw = null;
        try
        {
            using var response = await Http.GetAsync(ManifestUrl).ConfigureAwait(false);
            raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return Fail(current, raw, $"Manifest request failed: {(int)response.StatusCode} {response.ReasonPhrase}", logger);
            }

            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            string? versionText = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            if (!TryParseVersionToken(versionText, out var latest))
            {
                return Fail(current, raw, "Manifest has no readable version", logger);
            }
            string? url = root.TryGetProperty("url", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
            logger.LogInformation("Updater: current {Current}, latest {Latest}", current, latest);
            return new UpdateCheckResult(current, latest, url, raw, null);
        }
        catch (Exception ex)
        {
            return Fail(current, raw, $"{ex.GetType().Name}: {ex.Message}", logger);
        }
    }

    private static UpdateCheckResult Fail(Version current, string? raw, string message, ILogger logger)
    {
        logger.LogWarning("Updater: check failed: {Message}", message);
        return UpdateCheckResult.Failure(current, raw, message);
    }
}
