// TaskbarIcon: replaces Hardcodet.NotifyIcon.Wpf's TaskbarIcon. A WPF element (usable as a XAML
// resource) that shows a tray icon through Windows Forms' NotifyIcon: tooltip, double-click,
// the element's WPF ContextMenu on right-click, and balloon tips.
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        private readonly Forms.NotifyIcon _notifyIcon;
        private bool _disposed;

        public TaskbarIcon()
        {
            _notifyIcon = new Forms.NotifyIcon { Icon = LoadIcon(), Visible = true };
            _notifyIcon.MouseDoubleClick += OnMouseDoubleClick;
            _notifyIcon.MouseUp += OnMouseUp;
        }

        // Raised when the tray icon is double-clicked with the left button.
        public event EventHandler? TrayMouseDoubleClick;

        public string ToolTipText
        {
            get => _notifyIcon.Text;
            set => _notifyIcon.Text = value;
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon icon)
        {
            if (_disposed) return;
            _notifyIcon.ShowBalloonTip(5000, title, message, ToToolTipIcon(icon));
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
        }

        private void OnMouseDoubleClick(object? sender, Forms.MouseEventArgs e)
        {
            if (e.Button == Forms.MouseButtons.Left) TrayMouseDoubleClick?.Invoke(this, EventArgs.Empty);
        }

        private void OnMouseUp(object? sender, Forms.MouseEventArgs e)
        {
            if (e.Button != Forms.MouseButtons.Right || ContextMenu == null) return;
            ContextMenu.Placement = PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;
            // The menu's window must be in the foreground, or it stays open after a click elsewhere.
            if (PresentationSource.FromVisual(ContextMenu) is HwndSource source) SetForegroundWindow(source.Handle);
        }

        private static Icon LoadIcon()
        {
            try
            {
                var path = Environment.ProcessPath;
                if (path != null && Icon.ExtractAssociatedIcon(path) is Icon icon) return icon;
            }
            catch (Exception)
            {
                // No usable icon in the executable: fall back to the system one.
            }
            return SystemIcons.Application;
        }

        private static Forms.ToolTipIcon ToToolTipIcon(BalloonIcon icon) => icon switch
        {
            BalloonIcon.Info => Forms.ToolTipIcon.Info,
            BalloonIcon.Warning => Forms.ToolTipIcon.Warning,
            BalloonIcon.Error => Forms.ToolTipIcon.Error,
            _ => Forms.ToolTipIcon.None,
        };

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hwnd);
    }
}
