/*
 * Appends timestamped, level-tagged lines to one file per local calendar day under the user's
 * application data. A lock makes concurrent writers within this process append one whole line at a
 * time. Every failure, including directory creation, is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace FenbeBex.Logging;

/// <summary>Minimal rolling file logger (date-stamped files under AppData).</summary>
public static class FileLog
{
    private static readonly string LogDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalralioBiz", "Connector", "logs");
    private static readonly object Gate = new();

    public static string Directory => LogDir;

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);
    /// <summary>
    /// Only the exception's type name and message are recorded, not the stack trace or inner
    /// exceptions.
    /// </summary>
    public static void Error(string message, Exception ex) => Write("ERROR", message + " :: " + ex.GetType().Name + ": " + ex.Message);

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                System.IO.Directory.CreateDirectory(LogDir);
                // The file name comes from the local date in yyyyMMdd form, so the first write
                // after midnight starts a new file.
                var file = Path.Combine(LogDir, $"connector-{DateTime.Now:yyyyMMdd}.log");
                var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}";
                File.AppendAllText(file, line, Encoding.UTF8);
            }
        }
        catch { /* logging must never crash the agent */ }
    }
}
