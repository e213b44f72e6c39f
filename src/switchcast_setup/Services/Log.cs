using System.IO;

namespace Melraren.Services;

/// <summary>
/// Tiny file logger. All Switchcast diagnostics — breakages, recoveries, startup
/// state — go to %LocalAppData%\Melraren\logs\switchcast.log so anything that
/// misbehaves leaves a trace instead of failing silently.
/// </summary>
public static class Log
{
    private static readonly object Gate = new();
    /// <summary>
    /// Rotation is checked before each append, so the live file can exceed 2 MB by one entry. With
    /// one old file kept, the log uses at most about 4 MB on disk.
    /// </summary>
    private const long MaxBytes = 2 * 1024 * 1024; // rotate past 2 MB (one old file kept)

    public static string LogDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Melraren", "logs");

    private static string LogPath => Path.Combine(LogDir, "switchcast.log");

    /// <summary>Optional sink for ERROR entries.</summary>
    public static Action<string, string>? CloudSink;

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex == null ? message : $"{message}\n{ex}");

    /// <summary>Last N lines of the log, for the "Copy debug log" button.</summary>
    public static string ReadTail(int maxLines = 400)
    {
        try
        {
            if (!File.Exists(LogPath)) return "(log is empty - nothing has been written yet)";
            // ReadWrite sharing lets this open the file while a writer has it open; the reader
            // never takes Gate.
            using var fs = new FileStream(LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // For big logs we only want the last ~128 KB.
            if (fs.Length > 128 * 1024) fs.Seek(-128 * 1024, SeekOrigin.End);
            // After the seek, the first line read may start mid-line.
            using var sr = new StreamReader(fs);
            var lines = new List<string>();
            string? line;
            while ((line = sr.ReadLine()) != null) lines.Add(line);
            if (lines.Count > maxLines) lines.RemoveRange(0, lines.Count - maxLines);
            return string.Join(Environment.NewLine, lines);
        }
        catch (Exception ex)
        {
            return "(could not read log: " + ex.Message + ")";
        }
    }

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(LogDir);
                var info = new FileInfo(LogPath);
                if (info.Exists && info.Length > MaxBytes)
                {
                    var old = Path.Combine(LogDir, "switchcast.old.log");
                    // Move fails if the destination exists, so the old file is cleared first;
                    // deleting a missing file does not throw.
                    File.Delete(old);
                    File.Move(LogPath, old);
                }
                File.AppendAllText(LogPath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never crash the app */ }

        // The sink is called outside the lock, so a slow sink does not hold up other writers. It
        // still runs when the file write failed.
        if (level == "ERROR")
        {
            try { CloudSink?.Invoke(level, message); } catch { }
        }
    }
}
