// Stand-in for the Notifications.Wpf library (not served here): only the members this program calls.
namespace Notifications.Wpf
{
    /// <summary>
    /// Kind of a toast; it chooses the toast's colour.
    /// </summary>
    public enum NotificationType
    {
        Information,
        Success,
        Warning,
        Error,
        Notification
    }
}
