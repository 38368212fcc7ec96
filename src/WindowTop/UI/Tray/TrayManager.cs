using System;
using System.Drawing;
using System.Windows.Forms;
using NLog;

namespace WindowTop.UI.Tray;

public class TrayManager
{
    private static NotifyIcon notifyIcon;
    private static TrayContextMenu trayContextMenu;
    
    private static readonly Logger log = LogManager.GetCurrentClassLogger();

    public static void Init()
    {
        notifyIcon = new NotifyIcon();
        
        // Retrieve icon from an embedded resource and create an Icon instance 
        var stream = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Icon.ico"))?.Stream;
        notifyIcon.Icon = new Icon(stream ?? throw new InvalidOperationException("Failed to load icon"));
        notifyIcon.Visible = true; // We must set as visible when we load the icon

        notifyIcon.MouseDown += OnMouseDown;

        // Create a fake window so that the user can close the program with a context menu
        trayContextMenu = new TrayContextMenu();
        trayContextMenu.Show();
    }

    private static void OnMouseDown(object sender, MouseEventArgs e)
    {
        trayContextMenu.ShowMenu();
    }
    
    public static void HideTrayIcon()
    {
        if (notifyIcon == null) return;
        notifyIcon.Visible = false;
    } 
}
