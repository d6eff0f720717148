using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace CopyHotKey.Infrastructure;

internal static class Logging
{
    /// <summary>
    /// Options for settings.json and history.json: indented, enums as their names.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string LogFilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CopyHotKey", "logs", "app.log");

    public static ILoggerFactory CreateLoggerFactory() => CreateLoggerFactory(Settings.Load().EnableLogging, true);

    /// <summary>
    /// enableLogging is the starting state; after that the file log follows the saved
    /// EnableLogging setting, so "Enable Logging" takes effect at once.
    /// </summary>
    public static ILoggerFactory CreateLoggerFactory(bool enableLogging, bool logToFile)
    {
        return LoggerFactory.Create(builder =>
        {
            builder.SetMinimumLevel(LogLevel.Information);
            if (logToFile)
            {
                builder.AddProvider(new FileLoggerProvider(LogFilePath, enableLogging));
            }
        });
    }

    /// <summary>
    /// Appends one tab-separated line per entry to app.log, beside the breadcrumbs.
    /// </summary>
    private sealed class FileLoggerProvider : ILoggerProvider
    {
        private readonly string _path;
        private readonly object _lock = new();
        private DateTime _settingsWritten;
        private bool _enabled;

        public FileLoggerProvider(string path, bool enabled)
        {
            _path = path;
            _enabled = enabled;
            _settingsWritten = File.GetLastWriteTimeUtc(Settings.FilePath);
        }

        /// <summary>
        /// Settings are read again only when settings.json has been written since.
        /// </summary>
        private bool Enabled
        {
            get
            {
                lock (_lock)
                {
                    var written = File.GetLastWriteTimeUtc(Settings.FilePath);
                    if (written != _settingsWritten)
                    {
                        _settingsWritten = written;
                        _enabled = Settings.Load().EnableLogging;
                    }
                    return _enabled;
                }
            }
        }

        public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

        public void Dispose()
        {
        }

        private void Append(string line)
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                    File.AppendAllText(_path, line);
                }
                catch { }
            }
        }

        private sealed class FileLogger : ILogger
        {
            private readonly FileLoggerProvider _provider;
            private readonly string _category;

            public FileLogger(FileLoggerProvider provider, string category)
            {
                _provider = provider;
                _category = category;
            }

            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && _provider.Enabled;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                if (!IsEnabled(logLevel)) return;
                var line = $"{DateTimeOffset.Now:o}\t{logLevel}\t{_category}\t{formatter(state, exception)}{Environment.NewLine}";
                if (exception != null) line += exception + Environment.NewLine;
                _provider.Append(line);
            }
        }
    }
}
