using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Melraren.Interop;

namespace Melraren.Services;

/// <summary>
/// Gives a window the dark title bar so it matches the app's dark theme.
/// </summary>
public static class WindowTheme
{
    /// <summary>
    /// Applies the dark title bar now if the window's HWND already exists,
    /// otherwise once it is created.
    /// </summary>
    public static void ApplyDark(Window window)
    {
        // The handle exists once SourceInitialized has fired. Subscribing after that point would
        // never run, so apply directly.
        if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
        {
            Apply(window);
            return;
        }

        // SourceInitialized fires once per window, so this applies once.
        window.SourceInitialized += (_, _) => Apply(window);
    }

    private static void Apply(Window window)
    {
        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            if (handle == IntPtr.Zero)
                return;

            // 20 = DWMWA_USE_IMMERSIVE_DARK_MODE, 1 = dark title bar.
            const int immersiveDarkMode = 20;
            int useDark = 1;
            // The attribute value is a 4-byte BOOL, passed by reference together with its size.
            NativeMethods.DwmSetWindowAttribute(handle, immersiveDarkMode, ref useDark, Marshal.SizeOf<int>());
        }
        catch (Exception ex)
        {
            Log.Error("Dark title bar failed (older Windows build?)", ex);
        }
    }
}
