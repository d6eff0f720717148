using System.Text.Json;

namespace CopyHotKey;

internal sealed partial class TrayAppContext
{
    /// <summary>
    /// Encrypted when the file starts with HistoryMagic, Plaintext when it parses as JSON.
    /// </summary>
    private static HistoryFileState GetHistoryFileState()
    {
        try
        {
            if (!File.Exists(HistoryPath)) return HistoryFileState.Missing;
            var bytes = File.ReadAllBytes(HistoryPath);
            if (bytes.AsSpan().StartsWith(HistoryMagic)) return HistoryFileState.Encrypted;
            using var doc = JsonDocument.Parse(bytes);
            return HistoryFileState.Plaintext;
        }
        catch
        {
            return HistoryFileState.Unknown;
        }
    }
}
