using System.Diagnostics;

namespace Melraren.Services;

/// <summary>
/// Relaunch support: starts a successor instance that waits for this process
/// to exit, then shuts this one down.
/// </summary>
public static class RelaunchService
{
    /// <summary>
    /// Hard-down fallback for when the app can't recover in place: fire up
    /// a successor that waits for this process to exit, then shut down.
    /// </summary>
    public static void RelaunchAndShutdown()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = Environment.ProcessPath
                    ?? throw new InvalidOperationException("Cannot determine own executable path"),
                Arguments = $"--wait-pid {Environment.ProcessId}",
                UseShellExecute = true
            });
            Log.Info("Successor instance launched - shutting down.");
        }
        catch (Exception ex)
        {
            Log.Error("Relaunch failed - Melraren must be started manually", ex);
        }

        System.Windows.Application.Current.Shutdown();
    }
}
