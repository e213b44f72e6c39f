/*
 * Installs a Windows low-level keyboard hook and turns matching key presses into HotkeyPressed
 * events. The callback keeps Ctrl, Shift and Alt state in three fields. It compares each other
 * key-down against the bindings given to SetBindings. Start installs the hook and does nothing
 * while one is installed. Stop or Dispose removes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Melraren.Interop;
using Melraren.Models;

namespace Melraren.Services;

public sealed class KeyboardHookService : IDisposable
{
    public event Action<HotkeyAction>? HotkeyPressed;

    private const int WM_KEYDOWN = 0x0100;
    private const int WM_SYSKEYDOWN = 0x0104;
    private const int WM_KEYUP = 0x0101;
    private const int WM_SYSKEYUP = 0x0105;

    private const int VK_SHIFT = 0x10;
    private const int VK_CONTROL = 0x11;
    private const int VK_MENU = 0x12;    // ALT (generic)
    private const int VK_LSHIFT = 0xA0;
    private const int VK_RSHIFT = 0xA1;
    private const int VK_LCONTROL = 0xA2;
    private const int VK_RCONTROL = 0xA3;
    private const int VK_LMENU = 0xA4;
    private const int VK_RMENU = 0xA5;

    /// <summary>
    /// Kept in a field so the delegate handed to native code stays reachable while the hook lives.
    /// A delegate referenced only from native code can be garbage-collected.
    /// </summary>
    private readonly NativeMethods.LowLevelKeyboardProc _hookProc;
    private IntPtr _hookId = IntPtr.Zero;

    // Track modifier state
    private bool _ctrlDown;
    private bool _shiftDown;
    private bool _altDown;

    // While set, modifier state is still tracked but no hotkey is dispatched.
    public static volatile bool SuppressHotkeys;

    /// <summary>
    /// SetBindings swaps in the whole dictionary, and the callback reads whichever one is current.
    /// Between two identical bindings, enumeration order decides which action fires.
    /// </summary>
    private Dictionary<HotkeyAction, HotkeyBinding> _bindings = new();

    public KeyboardHookService()
    {
        _hookProc = HookCallback;
    }

    public void SetBindings(Dictionary<HotkeyAction, HotkeyBinding> bindings)
    {
        _bindings = bindings;
    }

    public bool Start()
    {
        // Returns early so repeated calls never chain a second hook.
        if (_hookId != IntPtr.Zero) return true;

        using var curProcess = Process.GetCurrentProcess();
        using var curModule = curProcess.MainModule!;
        // Thread id 0 makes the hook cover every thread on the desktop, as low-level hooks
        // require.
        _hookId = NativeMethods.SetWindowsHookEx(NativeMethods.WH_KEYBOARD_LL,
            _hookProc,
            NativeMethods.GetModuleHandle(curModule.ModuleName),
            0);

        if (_hookId == IntPtr.Zero)
        {
            // Log the Win32 error so a missing hook can be diagnosed.
            Log.Error($"Keyboard hook failed to install. Win32 error: {Marshal.GetLastWin32Error()}");
            return false;
        }
        return true;
    }

    public void Stop()
    {
        if (_hookId == IntPtr.Zero) return;
        NativeMethods.UnhookWindowsHookEx(_hookId);
        // Cleared so a later Start installs again and a second Stop returns early.
        _hookId = IntPtr.Zero;
    }

    private static bool IsCtrl(int vk) => vk is VK_CONTROL or VK_LCONTROL or VK_RCONTROL;
    private static bool IsShift(int vk) => vk is VK_SHIFT or VK_LSHIFT or VK_RSHIFT;
    private static bool IsAlt(int vk) => vk is VK_MENU or VK_LMENU or VK_RMENU;

    private IntPtr HookCallback(int nCode, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            if (nCode >= 0)
            {
                // The first field of the native key structure is the virtual-key code.
                int vkCode = Marshal.ReadInt32(lParam);
                // The SYS variants arrive while Alt is held, so Alt combinations still reach the
                // matching below.
                bool isKeyDown = wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN;
                bool isKeyUp = wParam == WM_KEYUP || wParam == WM_SYSKEYUP;

                if (isKeyDown)
                {
                    if (IsCtrl(vkCode)) { _ctrlDown = true; }
                    else if (IsShift(vkCode)) { _shiftDown = true; }
                    else if (IsAlt(vkCode)) { _altDown = true; }
                    else if (!SuppressHotkeys)
                    {
                        foreach (var (action, binding) in _bindings)
                        {
                            // Matching is exact: a Ctrl+K binding does not fire for Ctrl+Shift+K.
                            if (vkCode == binding.VirtualKey &&
                                binding.Ctrl == _ctrlDown &&
                                binding.Shift == _shiftDown &&
                                binding.Alt == _altDown)
                            {
                                HotkeyPressed?.Invoke(action);
                                break;
                            }
                        }
                    }
                }
                else if (isKeyUp)
                {
                    // Only modifier releases change state; other key-ups are ignored.
                    if (IsCtrl(vkCode)) { _ctrlDown = false; }
                    else if (IsShift(vkCode)) { _shiftDown = false; }
                    else if (IsAlt(vkCode)) { _altDown = false; }
                }
            }
        }
        catch (Exception ex)
        {
            // Never let an exception cross back into unmanaged code.
            Log.Error("Keyboard hook callback threw", ex);
        }

        // Every message is passed on, so hotkeys are not swallowed from other windows.
        return NativeMethods.CallNextHookEx(_hookId, nCode, wParam, lParam);
    }

    public void Dispose()
    {
        Stop();
    }
}
