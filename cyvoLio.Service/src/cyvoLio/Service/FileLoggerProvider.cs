/*
 * Appends log entries at Information level and above to one file, each as a timestamped line
 * followed by any exception text. Every logger made by a provider shares that provider's lock
 * object, so writes from different categories don't interleave. Write failures are swallowed.
 */
using Microsoft.Extensions.Logging;

namespace cyvoLio.Service;

public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly string _path;
    private readonly object _gate = new();

    public FileLoggerProvider(string path)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Rotation simple : repart à zéro si > 5 Mo
        try
        {
            // Checked once, at construction: a file over 5 MiB (5,242,880 bytes) is deleted so
            // logging starts fresh, and later growth is not checked.
            if (File.Exists(path) && new FileInfo(path).Length > 5 * 1024 * 1024)
                File.Delete(path);
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// categoryName is dropped, so lines carry no category.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new FileLogger(_path, _gate);

    public void Dispose() { }

    private sealed class FileLogger : ILogger
    {
        private readonly string _path;
        private readonly object _gate;

        public FileLogger(string path, object gate)
        {
            _path = path;
            _gate = gate;
        }

        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logLevel}] {formatter(state, exception)}";
            if (exception != null)
                line += Environment.NewLine + exception;

            lock (_gate)
            {
                try
                {
                    File.AppendAllText(_path, line + Environment.NewLine);
                }
                catch { /* ignore */ }
            }
        }
    }
}
