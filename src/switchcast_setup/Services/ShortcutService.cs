using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Melraren.Services;

/// <summary>
/// On startup we re-point the Desktop and Start Menu Melraren.lnk shortcuts at the
/// running executable when they are stale — silently and idempotently (a shortcut
/// already pointing at the running EXE is left untouched, no write I/O).
/// </summary>
public static class ShortcutService
{
    /// <summary>Repair the Desktop + Start Menu Melraren.lnks if they are stale.</summary>
    public static void RepairShortcuts()
    {
        try
        {
            string? exe = Environment.ProcessPath;
            if (exe == null) return;
            // Only the app exe (MelrarenApp.exe) repairs its shortcuts.
            if (!exe.Contains("MelrarenApp", StringComparison.OrdinalIgnoreCase)) return;

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            string startMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
            RepairOne(Path.Combine(desktop, "Melraren.lnk"), exe);
            RepairOne(Path.Combine(startMenu, "Programs", "Melraren.lnk"), exe);
        }
        catch (Exception ex)
        {
            Log.Error("Shortcut repair failed", ex);
        }
    }

    private static void RepairOne(string lnkPath, string exePath)
    {
        if (!File.Exists(lnkPath)) return; // user deleted it — not our business

        // WScript.Shell's late-bound COM: no extra package, reliable on Win10/11.
        dynamic? shell = null;
        try
        {
            Type? t = Type.GetTypeFromProgID("WScript.Shell");
            if (t is null) return;
            shell = Activator.CreateInstance(t);
            if (shell is null) return;

            dynamic link = shell.CreateShortcut(lnkPath);
            string target = link.TargetPath;
            if (string.Equals(target, exePath, StringComparison.OrdinalIgnoreCase)
                && File.Exists(target))
            {
                return; // already right — not a single COM write
            }

            link.TargetPath = exePath;
            link.WorkingDirectory = Path.GetDirectoryName(exePath);
            link.IconLocation = exePath + ",0";
            link.Save();
            Log.Info($"Repaired shortcut '{lnkPath}' (was '{target}').");
        }
        catch (Exception ex)
        {
            Log.Error($"Could not repair shortcut '{lnkPath}'", ex);
        }
        finally
        {
            if (shell is not null) Marshal.ReleaseComObject(shell);
        }
    }
}
