using System.Diagnostics;
using System.IO;
using Melraren.Models;
using Microsoft.Win32;

namespace Melraren.Services;

/// <summary>
/// Two equivalent launch triggers, switchable without restart. "Standard" is an HKCU Run
/// key (no elevation prompt, but a few seconds to appear after logon). "Elevated" is an
/// <c>schtasks</c> task with a logon trigger running HIGHEST: instant at logon, no UAC prompt for
/// the user, but registering/removing it is one UAC prompt. "None" disables autostart entirely
/// (EnsureDefaultRegistration never re-creates once TaskExists() or the opt-out flag is set).
/// </summary>
public static class StartupService
{
    private const string TaskName = "Melraren";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "Melraren";

    private static string SchtasksPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "schtasks.exe");

    /// <summary>The startup mode actually registered right now (queries schtasks + the Run key).</summary>
    public static StartupMode CurrentMode()
    {
        // The task is checked before the Run key, so with both present the mode reads as Elevated.
        if (TaskExists())
        {
            return StartupMode.Elevated;
        }

        return RunKeyExists() ? StartupMode.Standard : StartupMode.None;
    }

    /// <summary>True when some startup mode is currently registered.</summary>
    public static bool IsRegistered() => CurrentMode() != StartupMode.None;

    private static bool RunKeyExists()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // A missing key, a missing value and a failed query all read as not registered.
            return key?.GetValue(RunValueName) is not null;
        }
        catch (Exception ex)
        {
            Log.Error("Run key query failed", ex);
            return false;
        }
    }

    public static bool RegisterStandard()
    {
        try
        {
            var exe = Environment.ProcessPath
                ?? throw new InvalidOperationException("Cannot determine own executable path");
            // CreateSubKey opens the key if it already exists, so re-registering overwrites the
            // value with the current path.
            using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            // Quoted so paths with spaces survive the shell's command-line splitting.
            key.SetValue(RunValueName, $"\"{exe}\"");
            Log.Info($"Startup Run entry set to '{exe}'.");
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Setting the startup Run entry failed", ex);
            return false;
        }
    }

    private static bool UnregisterStandard()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
            // A missing key or value counts as success.
            key?.DeleteValue(RunValueName, throwOnMissingValue: false);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Removing the startup Run entry failed", ex);
            return false;
        }
    }

    /// <summary>First-run seeding: sets the Run entry unless a task exists or the user opted out.</summary>
    public static void EnsureDefaultRegistration(AppConfig config)
    {
        // The task is checked before the opt-out flag, and either one stops seeding.
        if (TaskExists())
        {
            return;
        }

        if (config.StartupOptOut)
        {
            return;
        }

        // Runs on every call that gets past both checks, rewriting the Run value to the current
        // executable path. Apply(None) doesn't change config, so only StartupOptOut keeps the
        // entry from coming back.
        RegisterStandard();
    }

    private static bool TaskExists()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(SchtasksPath, $"/Query /TN \"{TaskName}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            // If schtasks hasn't exited within 5 seconds, ExitCode throws and the catch reports no
            // task.
            process.WaitForExit(5000);
            // Exit code 0 means the task exists. Any other code reads as absent.
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Log.Error("schtasks query failed", ex);
            return false;
        }
    }

    public static bool RegisterElevated()
    {
        // This is outside any try, so a missing process path throws to the caller instead of
        // returning false.
        var exe = Environment.ProcessPath
            ?? throw new InvalidOperationException("Cannot determine own executable path");
        // /F overwrites on re-register (exe path may have moved); /RL HIGHEST asks for an elevated token.
        var args = $"/Create /F /TN \"{TaskName}\" /TR \"\\\"{exe}\\\"\" /SC ONLOGON /RL HIGHEST";
        // Blocks on the UAC prompt for up to 30 seconds.
        var ok = RunElevatedProcess(SchtasksPath, args);
        if (ok)
        {
            // Only one mode at a time - clear any Run-key entry so the two can't both fire and race.
            UnregisterStandard();
            Log.Info($"Elevated startup task created for '{exe}'.");
        }

        // A failed Run-key cleanup doesn't affect the result.
        return ok;
    }

    private static bool UnregisterElevated()
    {
        var ok = RunElevatedProcess(SchtasksPath, $"/Delete /F /TN \"{TaskName}\"");
        if (ok)
        {
            Log.Info("Elevated startup task removed.");
        }

        return ok;
    }

    public static bool Apply(StartupMode wanted)
    {
        var current = CurrentMode();
        // Returning early avoids a UAC prompt when nothing changes.
        if (wanted == current)
        {
            return true;
        }

        // Leaving Elevated means deleting the task first, which is one UAC prompt. If that fails
        // or is declined, the Run key is left untouched and Apply returns false. Switching to
        // Elevated needs no Run-key step here because RegisterElevated clears it.
        return wanted switch
        {
            StartupMode.Standard => (current != StartupMode.Elevated || UnregisterElevated()) && RegisterStandard(),
            StartupMode.Elevated => RegisterElevated(),
            _ => (current != StartupMode.Elevated || UnregisterElevated()) && UnregisterStandard(),
        };
    }

    /// <summary>
    /// Runs a process elevated via ShellExecuteEx "runas", surfacing the standard UAC prompt.
    /// Blocks for at most 30 seconds; a process still running after that counts as failed rather
    /// than hanging the caller.
    /// </summary>
    private static bool RunElevatedProcess(string file, string args)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(file, args)
            {
                UseShellExecute = true,     // required for the "runas" verb
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            // With shell execute, Start can return null when no new process is started.
            if (process is null)
            {
                Log.Warn($"'{file}' did not start.");
                return false;
            }

            // The process isn't killed on timeout and may still finish later, so the registered
            // state can differ from the false returned here.
            if (!process.WaitForExit(30000))
            {
                Log.Warn($"'{file} {args}' still running after 30s - treating as failed.");
                return false;
            }

            // Shell execute allows no output redirection, so the exit code is the only success
            // signal.
            var success = process.ExitCode == 0;
            if (!success)
            {
                Log.Warn($"{file} {args} exited with {process.ExitCode}");
            }

            return success;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED (1223, declined UAC) lands here - not a crash worth Log.Warn's noise.
            Log.Info("Elevation declined by user.");
            return false;
        }
        catch (Exception ex)
        {
            Log.Error($"Failed to run '{file} {args}' elevated", ex);
            return false;
        }
    }
}
