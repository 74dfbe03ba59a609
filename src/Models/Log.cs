using HybridClass.Models.Utils;

namespace HybridClass.Models;

/// <summary>
/// Writes log lines to a file of the day in the current process's log folder.
/// </summary>
public static class Log
{
    private static readonly object WriteLock = new();

    public static void Message(string message) => Write("INFO", message);

    public static void Error(string message) => Write("ERROR", message);

    public static void Error(string message, Exception exception) => Write("ERROR", $"{message} {exception}");

    private static void Write(string level, string message)
    {
        var path = Path.Combine(HybridClassPath.GetCurrentProcessLogFolder(), $"{DateTime.Now:yyyyMMdd}.log");
        lock (WriteLock)
        {
            // Shared, so the helper process and its starter can both append to their own files
            // while a reader has them open.
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var writer = new StreamWriter(stream);
            writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
        }
    }
}
