using System.Text;
using Microsoft.Extensions.Logging;

namespace AVCue.Infrastructure.Logging;

/// <summary>
/// Appends one UTF-8 line per entry (<c>time [level] category: message</c>, then the exception if any)
/// to a single file. Safe from any thread; each entry is flushed at once, because the app disposes the
/// factory rather than this provider. Never throws into the caller.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private readonly object _sync = new();
    private StreamWriter? _writer;

    public FileLoggerProvider(string filePath)
    {
        try
        {
            // FileMode.Append creates a missing file but not its folder, so the folder is made
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(filePath))!);
            // FileShare.ReadWrite lets the log be read, or opened by another writer, while this
            // one holds it.
            var stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            // No BOM, so each launch appends plain text. AutoFlush puts each entry on disk at
            // once, since Dispose may never run.
            _writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)) { AutoFlush = true };
        }
        catch (Exception)
        {
            // Logging is best effort: without a file, entries are dropped.
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
        // Shares the loggers' lock, so the writer is never closed in the middle of a line.
        lock (_sync)
        {
            try { _writer?.Dispose(); } catch (Exception) { /* Nothing left to log to. */ }
            _writer = null;
        }
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        /// <summary>
        /// Scopes are not supported, and null is an allowed return.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            lock (provider._sync)
            {
                try
                {
                    // The formatter runs inside the try, so a throwing formatter drops only its
                    // own entry.
                    var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{logLevel}] {category}: {formatter(state, exception)}";
                    if (exception != null) line += Environment.NewLine + exception;
                    // A null writer (the open failed, or the provider was disposed) drops the
                    // entry.
                    provider._writer?.WriteLine(line);
                }
                catch (Exception)
                {
                    // Never throw into the caller.
                }
            }
        }
    }
}
