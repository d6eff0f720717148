namespace CopyHotKey;

internal static class ApplicationConfiguration
{
    /// <summary>
    /// Call before any form is created; the text rendering setting throws otherwise.
    /// </summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // net48 reads the SystemAware DPI mode from App.config (DpiAwareness).
    }
}
