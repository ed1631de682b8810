/*
 * Writes log lines, each stamped with time, level and module, by appending them to one dated file
 * in the AppPaths log directory.
 */
using MiWinMa.Core.Paths;

namespace MiWinMa.Core.Logging;

public interface IAppLogger
{
    void Info(string message, string? module = null);
    void Warning(string message, string? module = null);
    void Error(string message, Exception? exception = null, string? module = null);
}

public sealed class FileLogger : IAppLogger
{
    private readonly string _logFile;
    private readonly object _gate = new();
    /// <summary>
    /// The date is fixed at construction, so a long-lived logger keeps writing to the file of the
    /// day it was created.
    /// </summary>
    public FileLogger(AppPaths paths) => _logFile = Path.Combine(paths.Logs, $"miwinma-{DateTime.Now:yyyyMMdd}.log");
    public void Info(string message, string? module = null) => Write("INFO", message, null, module);
    public void Warning(string message, string? module = null) => Write("WARN", message, null, module);
    public void Error(string message, Exception? exception = null, string? module = null) => Write("ERROR", message, exception, module);
    private void Write(string level, string message, Exception? exception, string? module)
    {
        var line = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss zzz}] [{level}] [{module ?? "Core"}] {message}";
        if (exception is not null) line += Environment.NewLine + exception;
        // The lock keeps threads that share this instance from interleaving their appends; other
        // instances and other processes are not covered by it.
        lock (_gate) File.AppendAllText(_logFile, line + Environment.NewLine);
    }
}
