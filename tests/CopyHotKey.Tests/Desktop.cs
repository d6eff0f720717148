/*
 * Runs every UI test on one background STA thread that takes queued actions in order, so windows
 * and the clipboard always live on the same thread. The static constructor runs once, before first
 * use. It points the data folder at a fresh temp directory and sets the update URL, then starts
 * that thread. Run hands an action to the thread and blocks until it ends. Pump keeps messages
 * flowing while a test waits. The remaining helpers build histories and pasters and read private
 * fields.
 */
using System.Collections.Concurrent;
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CopyHotKey.Tests;

/// <summary>
/// Runs window and clipboard work on one long-lived STA thread, as the program's own UI thread,
/// with settings, history and logs in a fresh LocalApplicationData.
/// </summary>
internal static class Desktop
{
    private static readonly BlockingCollection<Action> Work = new();

    static Desktop()
    {
        var dataHome = Path.Combine(Path.GetTempPath(), "copyhotkey-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dataHome);
        // On non-Windows .NET, LocalApplicationData follows XDG_DATA_HOME, so AppDataDir resolves
        // inside this fresh directory.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
        // Points update checks at a local address, so nothing outside the machine is contacted.
        Environment.SetEnvironmentVariable("COPYHOTKEY_UPDATE_URL", "http://127.0.0.1:9/latest.json");
        // Consumes the queue for the whole test run. Being a background thread, it does not keep
        // the process alive at exit.
        var thread = new Thread(() => { foreach (var action in Work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static string AppDataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CopyHotKey");

    /// <summary>
    /// Must not be called from an action already on the UI thread, because the wait would block the
    /// only thread that consumes the queue.
    /// </summary>
    public static void Run(Action action)
    {
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { action(); } catch (Exception ex) { error = ex; } finally { done.Set(); }
        });
        done.Wait();
        // Rethrows on the caller's thread, keeping the original as the inner exception and its
        // message after the "UI thread: " prefix.
        if (error != null) throw new Exception("UI thread: " + error.Message, error);
    }

    /// <summary>
    /// Pumps window messages until the condition holds or the time is up.
    /// </summary>
    public static bool Pump(Func<bool> until, int timeoutMs = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        // The condition is checked before any pumping, so a condition that already holds returns
        // true at once. Each wait step is about 10 ms.
        while (!until())
        {
            if (DateTime.UtcNow > end) return false;
            Application.DoEvents();
            Thread.Sleep(10);
        }
        return true;
    }

    /// <summary>
    /// The condition never holds, so this always pumps for the full time and returns false.
    /// </summary>
    public static void Pump(int ms) => Pump(() => false, ms);

    /// <summary>
    /// Reads a private instance field by name. A wrong name leaves GetField returning null, and the
    /// call then throws.
    /// </summary>
    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    public static HistoryStore History(params string[] newestFirst)
    {
        var history = new HistoryStore(50, 100_000);
        // Adds in reverse, so the first argument ends up newest: ("newest", "second", "third")
        // adds "third", then "second", then "newest".
        foreach (var text in Enumerable.Reverse(newestFirst)) history.AddText(text, "test");
        return history;
    }

    public static Paster Paster(HistoryStore history) => new(history, Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance);
}
