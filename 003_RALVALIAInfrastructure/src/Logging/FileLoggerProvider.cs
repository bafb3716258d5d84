/*
 * Writes warning-and-worse log lines to one text file per local calendar day. Each logger from
 * CreateLogger forwards to the provider's Write, which formats the line and appends it under one
 * lock, so lines from different loggers in this process do not interleave. Old files are pruned
 * only in the constructor, so a process that runs for many days keeps adding files until the
 * provider is next built.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;

namespace RALVALIA.Infrastructure.Logging;

/// <summary>
/// A plain-text log file per day in the given folder, <c>Warning</c> and worse
/// only, seven days kept. Writes are serialised, and each line is opened,
/// appended and closed, so nothing holds the file between lines.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private const int DaysKept = 7;

    private readonly string _folder;
    private readonly Lock _gate = new();

    public FileLoggerProvider(string folder)
    {
        _folder = folder;
        Directory.CreateDirectory(folder);
        // Ordinal sort and SkipLast(7) delete all but the seven newest names; with ten matching
        // files, the three oldest go.
        foreach (var stale in Directory.GetFiles(folder, "ralvalia-*.log")
                     .Order(StringComparer.Ordinal)
                     .SkipLast(DaysKept))
        {
            File.Delete(stale); // yyyyMMdd sorts by day
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private void Write(string category, LogLevel level, string message)
    {
        // This one timestamp also picks the file, so a line stamped just after local midnight
        // lands in the new day's file.
        var now = DateTimeOffset.Now;
        var line = string.Create(
            CultureInfo.InvariantCulture,
            $"{now:O} {level} {category}: {message}{Environment.NewLine}");
        // Formatting happens before the lock; only the append is serialised.
        using var hold = _gate.EnterScope();
        File.AppendAllText(
            Path.Combine(_folder, string.Create(CultureInfo.InvariantCulture, $"ralvalia-{now:yyyyMMdd}.log")),
            line);
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Warning;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
            {
                return;
            }
            var message = formatter(state, exception);
            // An exception adds only its type name and message to the line; no stack trace is
            // written.
            provider.Write(
                category,
                logLevel,
                exception is null ? message : $"{message} ({exception.GetType().Name}: {exception.Message})");
        }
    }
}
