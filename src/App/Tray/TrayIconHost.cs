/*
 * Creates a tray icon from an embedded resource, opens the popup window at once, and calls E0O on
 * the popup for every mouse press on the icon. Initialize must run before HideTrayIcon has any
 * effect.
 */
using System;
using System.Windows.Threading;


namespace App.Tray;

public class TrayIconHost
{
  private static System.Windows.Forms.NotifyIcon trayIcon;
  private static p0L.TrayPopupWindow popupWindow;
  private static readonly Logging.Logger2 logger = new Logging.Logger2("4FBD9");

  public static void Initialize()
  {
    trayIcon = new System.Windows.Forms.NotifyIcon();
    var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Icon.ico"))?.Stream;
	// A missing icon resource stops startup here, before the icon is made visible or the popup is
	// created.
	if (stream == null)
	{
	  throw new InvalidOperationException("Failed to load icon");
	}
	trayIcon.Icon = new System.Drawing.Icon(stream);
    trayIcon.Visible = true;
    // MouseDown fires for any mouse button, so left and right presses both call E0O.
    trayIcon.MouseDown += OnTrayIconMouseDown;
    popupWindow = new p0L.TrayPopupWindow();
    popupWindow.Show();
  }

  private static void OnTrayIconMouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
  {
    popupWindow.E0O();
  }

  public static void HideTrayIcon()
  {
    // Calling this before Initialize is a no-op.
    if (trayIcon == null)
    {
      return;
    }
    trayIcon.Visible = false;
  }
}
