using System.Diagnostics;
using System.Text.Json;

namespace Melraren.Services;

/// <summary>
/// Fail-safe for unattended kiosks: process-ending exceptions are logged, reported to the
/// control plane and, when <see cref="ShouldRelaunch"/> allows it, followed by a throttled relaunch.
/// </summary>
public static class CrashGuard
{
    /// <summary>Reports a fatal to the control plane. Called best-effort on ANY
    /// process-ending exception.</summary>
    public static Func<string, Task>? FatalReporter;

    /// <summary>Decides whether a fatal crash should relaunch the app.</summary>
    public static Func<bool>? ShouldRelaunch;

    private static string RelaunchLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Melraren", "crash_relaunches.json");

    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            HandleFatal(e.ExceptionObject as Exception, "AppDomain");

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Unobserved task exceptions don't end the process (CLR default) - log and move on.
            Log.Error("Unobserved task exception (recovered)", e.Exception);
            e.SetObserved();
        };
    }

    public static void HandleFatal(Exception? ex, string source)
    {
        var detail = ex?.ToString() ?? "(no exception object)";
        Log.Error($"FATAL [{source}] - the process is going down.\n{detail}");

        // Best-effort cloud report: give it a bounded window - the process dies right after.
        try { FatalReporter?.Invoke($"[{source}] {detail}")?.Wait(TimeSpan.FromSeconds(4)); }
        catch { }

        if (ShouldRelaunch?.Invoke() == true && RelaunchAllowed())
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = Environment.ProcessPath!,
                    Arguments = $"--wait-pid {Environment.ProcessId}",
                    UseShellExecute = true
                });
                Log.Info("Crash relaunch: successor started.");
            }
            catch (Exception relaunchEx) { Log.Error("Crash relaunch failed", relaunchEx); }
        }
    }

    /// <summary>At most 5 relaunches per hour, so a crash loop cannot relaunch forever.</summary>
    private static bool RelaunchAllowed()
    {
        try
        {
            var now = DateTime.UtcNow;
            var stamps = File.Exists(RelaunchLogPath)
                ? JsonSerializer.Deserialize<List<DateTime>>(File.ReadAllText(RelaunchLogPath)) ?? []
                : [];
            stamps = stamps.Where(s => now - s < TimeSpan.FromHours(1)).ToList();
            if (stamps.Count >= 5)
            {
                Log.Warn("Crash relaunch suppressed: 5 relaunches in the last hour.");
                return false;
            }
            stamps.Add(now);
            File.WriteAllText(RelaunchLogPath, JsonSerializer.Serialize(stamps));
            return true;
        }
        catch { return true; }   // throttle bookkeeping must never block a needed relaunch
    }
}
