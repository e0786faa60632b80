/*
 * Appends one timestamped line per message to a log file named after the local date. A lock
 * serializes directory creation and the append within the process. Every failure is swallowed so
 * logging cannot break the caller.
 */
using System.IO;

namespace RENTATRO.Recovery.App.Services;

/// <summary>
/// Registro diagnóstico diario en %LOCALAPPDATA%\WELNETIX BIOS Recovery\Logs. Nunca lanza.
/// </summary>
public static class DiagnosticLogService
{
    private static readonly object Sync = new();

    private static readonly string LogFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "WELNETIX BIOS Recovery",
        "Logs");

    /// <summary>
    /// Evaluated on every write, so messages written after local midnight go to the next day's
    /// file.
    /// </summary>
    public static string CurrentLogPath => Path.Combine(LogFolder, $"WELNETIX-BIOS-Recovery-{DateTime.Now:yyyyMMdd}.log");

    public static void Info(string message) => Write("INFO", message, null);

    public static void Error(string message, Exception? exception) => Write("ERROR", message, exception);

    private static void Write(string level, string message, Exception? exception)
    {
        try
        {
            var line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {message}";
            if (exception is not null)
                line += " | " + exception.ToString().ReplaceLineEndings(" | ");
            // Creating the folder inside the lock covers a first run or a deleted folder before
            // each append.
            lock (Sync)
            {
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(CurrentLogPath, line + Environment.NewLine);
            }
        }
        catch
        {
            // Un fallo del registro no debe interrumpir la aplicación.
        }
    }
}
