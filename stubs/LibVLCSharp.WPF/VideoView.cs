// VideoView: replaces LibVLCSharp.WPF's VideoView. A WPF HwndHost around a native child window
// whose handle is given to the LibVLCSharp MediaPlayer, so VLC draws its video there.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF
{
    /// <summary>
    /// Unlike LibVLCSharp.WPF, whose VideoView is a ContentControl that can show WPF content over
    /// the video, this stub is a bare HwndHost with no content.
    /// </summary>
    public class VideoView : HwndHost
    {
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;

        private IntPtr _hwnd;
        private MediaPlayer? _mediaPlayer;

        public MediaPlayer? MediaPlayer
        {
            get => _mediaPlayer;
            set
            {
                if (ReferenceEquals(_mediaPlayer, value)) return;
                Detach();
                _mediaPlayer = value;
                if (_mediaPlayer != null && _hwnd != IntPtr.Zero) _mediaPlayer.Hwnd = _hwnd;
            }
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            _hwnd = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE, 0, 0, 0, 0,
                hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            if (_hwnd == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (_mediaPlayer != null) _mediaPlayer.Hwnd = _hwnd;
            return new HandleRef(this, _hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            Detach();
            DestroyWindow(hwnd.Handle);
            _hwnd = IntPtr.Zero;
        }

        // Takes the window away from the current player, unless that player is already disposed.
        private void Detach()
        {
            if (_mediaPlayer != null && _mediaPlayer.NativeReference != IntPtr.Zero && _hwnd != IntPtr.Zero)
                _mediaPlayer.Hwnd = IntPtr.Zero;
        }

        [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
            int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyWindow(IntPtr hwnd);
    }
}
