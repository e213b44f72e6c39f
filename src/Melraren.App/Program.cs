using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Threading;
using Melraren.Services;
using Velopack;

namespace Melraren;

/// <summary>
/// Startup orchestration. Runs the Velopack install/update hooks, then holds a
/// single-instance mutex so a stray second launch doesn't fight the running one.
/// </summary>
public static class Program
{
    /// <summary>
    /// Held in a static so the mutex stays referenced for the whole run and is not collected while
    /// the app is open.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    /// <summary>
    /// One-time data move across the SwitchCast -> Melraren rename. Copies files that don't
    /// exist yet (files are never overwritten), then deletes the old folder once every file is
    /// there; if a copy or the delete fails it is simply retried on the next launch.
    /// </summary>
    private static void MigratePreRenameData()
    {
        try
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string legacy = Path.Combine(localAppData, "SwitchCast");
            string current = Path.Combine(localAppData, "Melraren");
            if (!Directory.Exists(legacy))
                return;

            // The old folder is deleted only if every file is present in the new one.
            if (!CopyMissing(legacy, current))
            {
                Log.Warn("Some app data could not be copied from the SwitchCast folder - keeping it, will retry next launch.");
                return;
            }
            try
            {
                Directory.Delete(legacy, recursive: true);
                Log.Info("Migrated app data from the SwitchCast folder to Melraren.");
            }
            catch
            {
                Log.Info("Copied app data from the SwitchCast folder; old folder still locked - will retry removal next launch.");
            }
        }
        catch (Exception ex)
        {
            Log.Error("Pre-rename data migration failed - continuing with existing data", ex);
        }
    }

    private static bool CopyMissing(string from, string to)
    {
        bool complete = true;
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
        {
            string dst = Path.Combine(to, Path.GetFileName(file));
            // Files already in the new folder win; an older copy never replaces them.
            if (!File.Exists(dst))
                try { File.Copy(file, dst); } catch { complete = false; }
        }
        foreach (string dir in Directory.GetDirectories(from))
            complete &= CopyMissing(dir, Path.Combine(to, Path.GetFileName(dir)));
        return complete;
    }

    /// <summary>
    /// Update-overlap guard: waits for the process named by --wait-pid to exit, so the
    /// new instance doesn't race the old one through the single-instance mutex.
    /// </summary>
    private static void WaitForPredecessor(string[] args)
    {
        int i = Array.IndexOf(args, "--wait-pid");
        // A missing or non-numeric value after --wait-pid means no wait.
        if (i < 0 || i + 1 >= args.Length || !int.TryParse(args[i + 1], out int pid))
            return;
        try
        {
            // Throws ArgumentException when no process has this id.
            using var predecessor = Process.GetProcessById(pid);
            if (!predecessor.WaitForExit(15_000))
                Log.Warn($"Predecessor PID {pid} still alive after 15s - starting anyway.");
        }
        catch (ArgumentException) { /* already exited before we looked */ }
        catch (Exception ex)
        {
            Log.Error("Waiting for predecessor failed", ex);
        }
    }

    [STAThread]
    public static void Main(string[] args)
    {
        CrashGuard.Install();
        var version = typeof(Program).Assembly.GetName().Version;
        Log.Info($"=== Melraren v{version?.ToString(3)} session start (pid {Environment.ProcessId}) ===");
        MigratePreRenameData();
        VelopackApp.Build().Run();
        // Must run before the mutex is taken, otherwise the still-running predecessor holds it and
        // this launch exits.
        WaitForPredecessor(args);

        // Owned from creation; createdNew false means another process in this session already
        // holds the name. We then return without owning it, so ReleaseMutex is never called on a
        // mutex we don't hold.
        _singleInstanceMutex = new Mutex(true, @"Local\Melraren_SingleInstance", out bool createdNew);
        if (!createdNew)
        {
            Log.Info("Another Melraren instance is already running - exiting.");
            return;
        }

        try
        {
            var app = new App();
            app.InitializeComponent();
            app.Run();
        }
        catch (Exception ex)
        {
            Log.Error("Fatal unhandled exception", ex);
            MessageBox.Show(
                $"Melraren crashed:\n\n{ex.Message}\n\nDetails were written to the log.",
                "Melraren",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            // Rethrown so the process still ends as a crash; the finally block still releases the
            // mutex.
            throw;
        }
        finally
        {
            _singleInstanceMutex.ReleaseMutex();
        }
    }
}
