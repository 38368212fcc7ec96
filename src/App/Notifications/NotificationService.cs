/*
 * Wraps a toast notification manager with helpers that choose the toast type, the title and a
 * default timeout. Every helper goes through ShowNotification. It packs the arguments into a
 * NotificationRequest and hands that request's Dispatch method to the UI dispatcher helper.
 * Dispatch later builds the toast content and calls the base Show through ShowContent. Error and
 * warning toasts default to ten seconds. Information, success and exception toasts pass their
 * timeout through unchanged, including null.
 */
using System;
using System.Windows.Threading;
using Notifications.Wpf;


namespace App.Notifications;

public class NotificationService : NotificationManager
{
  public NotificationService() : base((Dispatcher)null)
  {
  }

  public void ShowNotification(NotificationType type, string title, string message, TimeSpan? timeout = null, string areaName = "", Action onClick = null, Action onClose = null)
  {
	// The request object holds the arguments until the dispatcher runs Dispatch.
	var request = new NotificationRequest
	{
		Owner = this,
		Title = title,
		Message = message,
		Type = type,
		Timeout = timeout,
		OnClick = onClick,
		OnClose = onClose
	};
	// Dispatch is queued with ApplicationIdle priority.
	UiThread.UiDispatcher.RunInUiThread2(request.Dispatch, false, 1000, DispatcherPriority.ApplicationIdle, null);
  }

  public void ShowError(string message, Action onClick = null, Action onClose = null, TimeSpan? timeout = null)
  {
    // Only a missing timeout gets the ten-second default; an explicit value, even zero, is kept.
    if (!timeout.HasValue)
    {
      timeout = TimeSpan.FromSeconds(10.0);
    }
    NotificationType type = NotificationType.Error;
    string text = "WindowTop Error";
    Action clicked = onClick;
    Action closed = onClose;
    ShowNotification(type, text, message, timeout, "", clicked, closed);
  }

  public void ShowWarning(string message, Action onClick = null, Action onClose = null, TimeSpan? timeout = null)
  {
    if (!timeout.HasValue)
    {
      timeout = TimeSpan.FromSeconds(10.0);
    }
    NotificationType type = NotificationType.Warning;
    string text = "WindowTop";
    Action clicked = onClick;
    Action closed = onClose;
    ShowNotification(type, text, message, timeout, "", clicked, closed);
  }

  public void ShowInformation(string message, string title = "WindowTop", Action onClick = null, Action onClose = null, TimeSpan? timeout = null)
  {
    NotificationType type = NotificationType.Information;
    string titleText = title;
    string messageText = message;
    Action clicked = onClick;
    Action closed = onClose;
    ShowNotification(type, titleText, messageText, timeout, "", clicked, closed);
  }

  public void ShowSuccess(string message, string title = "WindowTop", Action onClick = null, Action onClose = null, TimeSpan? timeout = null)
  {
    NotificationType type = NotificationType.Success;
    string titleText = title;
    string messageText = message;
    Action clicked = onClick;
    Action closed = onClose;
    ShowNotification(type, titleText, messageText, timeout, "", clicked, closed);
  }

  /// <summary>
  /// The timeout is always null here. For example, operation "Save" with exception message "Disk
  /// full" gives the text Operation "Save" Failed, a line break, then Disk full.
  /// </summary>
  public void ShowException(Exception exception, string operation = null)
  {
    NotificationType type = NotificationType.Error;
    string text = "WindowTop Fatal Error";
    string message;
    if (operation == null)
    {
      message = "Operation Failed" + Environment.NewLine + exception.Message;
    }
    else
    {
      message = "Operation \"" + operation + "\" Failed" + Environment.NewLine + exception.Message;
    }
    ShowNotification(type, text, message, null, "", null, null);
  }

  /// <summary>
  /// The nested request class can reach this private member of its owner, which lets it call the
  /// base Show.
  /// </summary>
  private void ShowContent(object content, string areaName, TimeSpan? expirationTime, Action onClick, Action onClose)
  {
    Show(content, areaName, expirationTime, onClick, onClose);
  }

  private sealed class NotificationRequest
  {
    public NotificationService Owner;
    public string Title;
    public string Message;
    public NotificationType Type;
    public TimeSpan? Timeout;
    public Action OnClick;
    public Action OnClose;

    internal void Dispatch()
    {
      // The content is built here, on whichever thread runs Dispatch, and not on the caller's
      // thread. The area name is always empty.
      Owner.ShowContent(new NotificationContent
      {
        Title = Title,
        Message = Message,
        Type = Type
      }, "", Timeout, OnClick, OnClose);
    }
  }
}
