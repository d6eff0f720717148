namespace CopyHotKey.Infrastructure;

internal static class StartupUtil
{
    /// <summary>
    /// Wraps a path in double quotes unless it is blank or already quoted.
    /// </summary>
    public static string QuoteIfNeeded(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return path;
        if (path.Length > 1 && path.StartsWith("\"") && path.EndsWith("\"")) return path;
        return "\"" + path + "\"";
    }
}
