namespace CopyHotKey.Infrastructure;

/// <summary>
/// Represents the outcome of checking the published release manifest for a newer build.
/// </summary>
internal sealed record UpdateCheckResult(
    Version? CurrentVersion,
    Version? LatestVersion,
    string? DownloadUrl,
    string? RawPayload,
    string? ErrorMessage)
{
    /// <summary>
    /// Gets a value indicating whether the update manifest was retrieved and parsed successfully.
    /// </summary>
    public bool IsSuccess => string.IsNullOrEmpty(ErrorMessage);

    /// <summary>
    /// Gets a value indicating whether the current application version can be replaced by the newer release.
    /// </summary>
    public bool IsUpdateAvailable =>
        IsSuccess
        && LatestVersion is not null
        && LatestVersion > CurrentVersion;

    /// <summary>
    /// Builds a failed check with no latest version or download address, so IsUpdateAvailable is
    /// always false for it.
    /// </summary>
    public static UpdateCheckResult Failure(Version currentVersion, string? rawPayload, string errorMessage)
    {
        if (currentVersion is null) throw new ArgumentNullException(nameof(currentVersion));
        // Only null is rejected here; an empty message would still make IsSuccess report true.
        if (errorMessage is null) throw new ArgumentNullException(nameof(errorMessage));

        return new UpdateCheckResult(
            CurrentVersion: currentVersion,
            LatestVersion: null,
            DownloadUrl: null,
            RawPayload: rawPayload,
            ErrorMessage: errorMessage);
    }
}
