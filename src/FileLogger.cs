using System;
using System.IO;

namespace Kiosk;

/// Time-stamped lines appended to one log file a session, in the logs folder under
/// LaunchConfig.UserDir. Safe from several threads; a failed write is dropped, never thrown.
internal static class FileLogger
{
    static readonly object gate = new();
    static string? path;

    /// Starts a new log file named after the session, the start time and the process id.
    public static void StartSession(string name)
    {
        lock (gate)
        {
            path = Path.Combine(LaunchConfig.UserDir, "logs",
                $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
        }
        Info(name + " session started");
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception? exception) =>
        Write("ERROR", exception == null ? message : message + Environment.NewLine + exception);

    static void Write(string level, string message)
    {
        lock (gate)
        {
            try
            {
                // Lines logged before any session starts go to a log of their own.
                path ??= Path.Combine(LaunchConfig.UserDir, "logs", $"early-{Environment.ProcessId}.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
            }
            catch (Exception)
            {
            }
        }
    }
}
