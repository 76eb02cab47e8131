// Stand-in for Hardcodet.NotifyIcon.Wpf, which the package registry does not serve. It hands on to
// H.NotifyIcon.Wpf: ShowCustomBalloon and Dispose come from its TaskbarIcon, and the balloon tip
// is shown as its notification.
using System;
using H.NotifyIcon.Core;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon { None, Info, Warning, Error }

    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        /// <summary>
        /// An icon taken from the application's resources is never loaded into a window, so it is
        /// created here, once its properties are set, to show in the tray.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            ForceCreate(false);
        }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ShowNotification(title, message, (NotificationIcon)Enum.Parse(typeof(NotificationIcon), symbol.ToString()));
        }
    }
}
