// BalloonIcon: replaces Hardcodet.NotifyIcon.Wpf's BalloonIcon, the icon shown in a tray balloon.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        None,
        Info,
        Warning,
        Error,
    }
}
