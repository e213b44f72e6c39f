using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Melraren.Interop;

namespace Melraren.Services;

/// <summary>
/// Reads the attached displays and switches the Windows display topology between Mirror (clone)
/// and Present (extend), as Win+P does.
/// </summary>
public static class DisplayService
{
    /// <summary>One attached monitor, in the process's window coordinates.</summary>
    public sealed class MonitorRect
    {
        public MonitorRect(string deviceName, NativeMethods.RECT bounds, bool isPrimary)
        {
            DeviceName = deviceName;
            Bounds = bounds;
            IsPrimary = isPrimary;
        }

        /// <summary>GDI device name, e.g. <c>\\.\DISPLAY2</c>.</summary>
        public string DeviceName { get; }

        /// <summary>Bounds on the virtual desktop, as SetWindowPos takes them.</summary>
        public NativeMethods.RECT Bounds { get; }

        public bool IsPrimary { get; }
        public int Width => Bounds.Right - Bounds.Left;
        public int Height => Bounds.Bottom - Bounds.Top;

        /// <summary>For log lines: <c>\\.\DISPLAY2 1920x1080 at (1920,0) primary</c>.</summary>
        public override string ToString() =>
            $"{DeviceName} {Width}x{Height} at ({Bounds.Left},{Bounds.Top}){(IsPrimary ? " primary" : "")}";
    }

    /// <summary>
    /// Number of displays currently in use (active display paths). Unlike the monitor count this
    /// also counts both displays while they are cloned. Falls back to SM_CMONITORS on failure.
    /// </summary>
    public static int AttachedDisplayCount()
    {
        try
        {
            if (TryQueryDisplayConfig(NativeMethods.QDC_ONLY_ACTIVE_PATHS, out var paths, out _))
                return (int)paths;
        }
        catch (Exception ex)
        {
            Log.Error("Counting active display paths failed", ex);
        }
        return NativeMethods.GetSystemMetrics(NativeMethods.SM_CMONITORS);
    }

    /// <summary>True when the current display topology is Extend. False when unknown.</summary>
    public static bool IsCurrentlyExtended()
    {
        try
        {
            return TryQueryDisplayConfig(NativeMethods.QDC_DATABASE_CURRENT, out _, out var topology)
                   && topology == NativeMethods.DISPLAYCONFIG_TOPOLOGY_EXTEND;
        }
        catch (Exception ex)
        {
            Log.Error("Reading the display topology failed", ex);
            return false;
        }
    }

    /// <summary>Duplicates the desktop on all displays. Never throws; failures are logged.</summary>
    public static void SwitchToMirror() =>
        SetTopology(NativeMethods.SDC_TOPOLOGY_CLONE, "Mirror (clone)");

    /// <summary>Extends the desktop across all displays. Never throws; failures are logged.</summary>
    public static void SwitchToExtend() =>
        SetTopology(NativeMethods.SDC_TOPOLOGY_EXTEND, "Present (extend)");

    /// <summary>
    /// The attached monitors in the process's own coordinates (GetMonitorInfo's rcMonitor), the
    /// ones SetWindowPos and GetWindowRect use. Monitors are listed in enumeration order.
    /// </summary>
    public static List<MonitorRect> GetMonitors()
    {
        var monitors = new List<MonitorRect>();

        NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero,
            (IntPtr hMonitor, IntPtr _, ref NativeMethods.RECT _, IntPtr _) =>
            {
                var info = new NativeMethods.MONITORINFOEX { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
                if (!NativeMethods.GetMonitorInfo(hMonitor, ref info))
                    return true;

                var isPrimary = (info.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0;
                monitors.Add(new MonitorRect(info.szDevice, info.rcMonitor, isPrimary));
                return true;
            },
            IntPtr.Zero);

        return monitors;
    }

    private static void SetTopology(uint topology, string name)
    {
        try
        {
            var result = NativeMethods.SetDisplayConfig(0, IntPtr.Zero, 0, IntPtr.Zero,
                topology | NativeMethods.SDC_APPLY);
            if (result == NativeMethods.ERROR_SUCCESS)
                Log.Info($"Display topology switched to {name}.");
            else
                Log.Error($"Switching the display topology to {name} failed: SetDisplayConfig returned {result}.");
        }
        catch (Exception ex)
        {
            Log.Error($"Switching the display topology to {name} threw", ex);
        }
    }

    /// <summary>
    /// Runs QueryDisplayConfig with <paramref name="flags"/>, retrying if the configuration changes
    /// between sizing and querying. Gives the number of paths returned and, for
    /// QDC_DATABASE_CURRENT, the current topology id.
    /// </summary>
    private static bool TryQueryDisplayConfig(uint flags, out uint pathCount, out uint topology)
    {
        pathCount = 0;
        topology = 0;
        var result = NativeMethods.ERROR_INSUFFICIENT_BUFFER;

        for (var attempt = 0; attempt < 3 && result == NativeMethods.ERROR_INSUFFICIENT_BUFFER; attempt++)
        {
            result = NativeMethods.GetDisplayConfigBufferSizes(flags, out var paths, out var modes);
            if (result != NativeMethods.ERROR_SUCCESS)
                break;

            var pathBuffer = new byte[paths * NativeMethods.DISPLAYCONFIG_PATH_INFO_SIZE];
            var modeBuffer = new byte[modes * NativeMethods.DISPLAYCONFIG_MODE_INFO_SIZE];
            result = flags == NativeMethods.QDC_DATABASE_CURRENT
                ? NativeMethods.QueryDisplayConfig(flags, ref paths, pathBuffer, ref modes, modeBuffer, out topology)
                : NativeMethods.QueryDisplayConfig(flags, ref paths, pathBuffer, ref modes, modeBuffer, IntPtr.Zero);
            pathCount = paths;
        }

        if (result != NativeMethods.ERROR_SUCCESS)
            Log.Warn($"QueryDisplayConfig (flags 0x{flags:X}) failed: returned {result}.");
        return result == NativeMethods.ERROR_SUCCESS;
    }
}
