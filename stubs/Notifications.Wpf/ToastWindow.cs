// Stand-in for the Notifications.Wpf library (not served here): the toast window NotificationManager shows.
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace Notifications.Wpf
{
    /// <summary>
    /// A topmost window that never takes the focus, showing a title and a message on a colour chosen
    /// by the notification type. It closes itself when its time is up or when clicked.
    /// </summary>
    internal class ToastWindow : Window
    {
        private const int GWL_EXSTYLE = -20;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_NOACTIVATE = 0x08000000;

        private readonly DispatcherTimer closeTimer;
        private readonly Action onClick;

        public ToastWindow(object content, TimeSpan expirationTime, Action onClick)
        {
            this.onClick = onClick;

            // WPF makes the first window created the application's main window; a toast never is.
            if (Application.Current?.MainWindow == this)
                Application.Current.MainWindow = null;

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            ShowActivated = false;
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.Manual;
            SizeToContent = SizeToContent.Height;
            Width = 340;
            MinHeight = 60;
            Cursor = Cursors.Hand;

            var notification = (NotificationContent) content;

            var text = new StackPanel { Margin = new Thickness(14, 10, 14, 12) };
            if (!string.IsNullOrEmpty(notification.Title))
                text.Children.Add(CreateText(notification.Title, FontWeights.SemiBold));
            if (!string.IsNullOrEmpty(notification.Message))
                text.Children.Add(CreateText(notification.Message, FontWeights.Normal));

            Background = new SolidColorBrush(GetColor(notification.Type));
            Content = text;

            closeTimer = new DispatcherTimer { Interval = expirationTime };
            closeTimer.Tick += (sender, e) => Close();
            closeTimer.Start();

            MouseLeftButtonUp += ToastWindow_MouseLeftButtonUp;
            SourceInitialized += ToastWindow_SourceInitialized;
            Closed += (sender, e) => closeTimer.Stop();
        }

        private static TextBlock CreateText(string value, FontWeight weight)
        {
            return new TextBlock
            {
                Text = value,
                FontWeight = weight,
                FontSize = 13,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2)
            };
        }

        private static Color GetColor(NotificationType type)
        {
            switch (type)
            {
                case NotificationType.Success:
                    return Color.FromRgb(0x2E, 0x7D, 0x32);
                case NotificationType.Warning:
                    return Color.FromRgb(0xE6, 0x7E, 0x00);
                case NotificationType.Error:
                    return Color.FromRgb(0xC6, 0x28, 0x28);
                case NotificationType.Notification:
                    return Color.FromRgb(0x44, 0x44, 0x44);
                default:
                    return Color.FromRgb(0x00, 0x67, 0xC0);
            }
        }

        private void ToastWindow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            onClick?.Invoke();
            Close();
        }

        private void ToastWindow_SourceInitialized(object sender, EventArgs e)
        {
            // Clicks must not take the focus from the window the user works in, and the toast stays
            // out of Alt+Tab.
            var handle = new WindowInteropHelper(this).Handle;
            var exStyle = GetWindowLong(handle, GWL_EXSTYLE);
            SetWindowLong(handle, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        }

        [DllImport("user32.dll")]
        private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    }
}
