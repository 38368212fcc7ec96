// Stand-in for the Notifications.Wpf library (not served here): only the members this program calls.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Notifications.Wpf
{
    /// <summary>
    /// Shows toasts stacked upwards from the bottom-right corner of the work area.
    /// </summary>
    public class NotificationManager
    {
        private const double ScreenMargin = 8;
        private const double Spacing = 8;

        private static readonly TimeSpan defaultExpirationTime = TimeSpan.FromSeconds(5);

        private readonly List<ToastWindow> openToasts = new List<ToastWindow>();

        /// <summary>
        /// Shows a toast for a NotificationContent that closes after expirationTime (5 seconds when
        /// null). A click runs onClick and closes the toast; closing, for any reason, runs onClose.
        /// There are no named notification areas here, so areaName is not used: every toast goes to
        /// the screen corner. Called on the UI thread.
        /// </summary>
        public void Show(object content, string areaName, TimeSpan? expirationTime, Action onClick, Action onClose)
        {
            var toast = new ToastWindow(content, expirationTime ?? defaultExpirationTime, onClick);
            toast.SizeChanged += (sender, e) => ArrangeToasts();
            toast.Closed += (sender, e) =>
            {
                openToasts.Remove(toast);
                ArrangeToasts();
                onClose?.Invoke();
            };

            openToasts.Add(toast);
            ArrangeToasts();
            toast.Show();
        }

        /// <summary>
        /// Places the newest toast lowest and the older ones above it.
        /// </summary>
        private void ArrangeToasts()
        {
            var workArea = SystemParameters.WorkArea;
            var bottom = workArea.Bottom - ScreenMargin;

            for (var i = openToasts.Count - 1; i >= 0; i--)
            {
                var toast = openToasts[i];
                // Before its first layout a toast has no height yet, so its minimum is used.
                var height = toast.ActualHeight > 0 ? toast.ActualHeight : toast.MinHeight;

                toast.Left = workArea.Right - ScreenMargin - toast.Width;
                toast.Top = bottom - height;
                bottom = toast.Top - Spacing;
            }
        }
    }
}
