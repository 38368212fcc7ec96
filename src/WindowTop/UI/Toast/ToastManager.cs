/*
 * Adds typed shortcuts over the Notifications.Wpf NotificationManager. Each shortcut funnels into
 * the first Show overload, which builds a NotificationContent and hands it to the base Show inside
 * WpfHelpers.EnsureRunInUiThread. Error and warning toasts fall back to a 10-second expiration.
 * Notification and success toasts pass the caller's value through. The fatal-error toast builds
 * its message from an exception.
 */
using System;
using Notifications.Wpf;
using WindowTop.Helpers;

namespace WindowTop.UI.Toast;
using Environment = System.Environment;

public class ToastManager : NotificationManager
{
    public void Show(NotificationType type, string title, string message, TimeSpan? expirationTime = null, string areaName = "", Action onClick = null, Action onClose = null)
    {
        WpfHelpers.EnsureRunInUiThread(() =>
        {
            Show(new NotificationContent
                {
                    Title = title,
                    Message = message,
                    Type = type
                }
                , areaName: areaName, expirationTime, onClick, onClose);
        });
    }
    
    public void ShowError(string message, Action onClick = null, Action onClose = null, TimeSpan? expirationTime = null)
    {
        // Only a null value is replaced, so an explicit span from the caller is kept;
        // ShowError("x") gets 10 seconds.
        expirationTime ??= TimeSpan.FromSeconds(10);
        Show(NotificationType.Error, "WindowTop Error", message, expirationTime, "", onClick, onClose);
    }
    
    public void ShowWarning(string message, Action onClick = null, Action onClose = null, TimeSpan? expirationTime = null)
    {
        expirationTime ??= TimeSpan.FromSeconds(10);
        Show(NotificationType.Warning, "WindowTop", message, expirationTime, "", onClick, onClose);
    }

    /// <summary>
    /// There is no default here: a null expirationTime goes unchanged to the base Show.
    /// </summary>
    public void ShowNotification(string message, string title = "WindowTop", Action onClick = null, Action onClose = null, TimeSpan? expirationTime = null)
    {
        Show(NotificationType.Notification, title, message, expirationTime, "" , onClick, onClose);
    }
    
    public void ShowSuccess(string message, string title = "WindowTop", Action onClick = null, Action onClose = null, TimeSpan? expirationTime = null)
    {
        Show(NotificationType.Success, title, message, expirationTime, "" ,
            onClick, onClose);
    }

    public void ShowFatalError(Exception e, string operationName = null)
    {
        // For operationName "Save" the message is 'Operation "Save" Failed', a newline, then
        // e.Message; with null it starts with 'Operation Failed' instead.
        Show(NotificationType.Error, "WindowTop Fatal Error",
            operationName == null ? "Operation Failed" + Environment.NewLine + e.Message : "Operation \"" + operationName + "\" Failed" + Environment.NewLine + e.Message);
    }
}
