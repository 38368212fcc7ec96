// Stand-in for the Notifications.Wpf library (not served here): only the members this program calls.
namespace Notifications.Wpf
{
    /// <summary>
    /// Title, message and kind of a toast.
    /// </summary>
    public class NotificationContent
    {
        public string Title { get; set; }

        public string Message { get; set; }

        public NotificationType Type { get; set; }
    }
}
