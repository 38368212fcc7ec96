/*
 * Hosts the settings pages in a navigation frame and, while the toolbar page is open, keeps a live
 * WTToolBar window floating over that page's preview area. Page names are resolved by reflection
 * to types in WindowTop.UI.Settings.Views. DrawPage closes the toolbar when the toolbar page is
 * left, and ContentFrame_OnContentRendered creates it again after a delay when that page is shown.
 * A window-procedure hook, scrolling and pane opening or closing all lead to UpdateToolbarPosition
 * or to show/hide calls, so the toolbar follows the preview area. Rendering is set to
 * software-only from load until unload.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using ModernWpf.Controls;
using ModernWpf.Media.Animation;
using NLog;
using SourceChord.FluentWPF;
using WindowTop.Helpers;
using WindowTop.Settings;
using WindowTop.UI.Settings.Views;

namespace WindowTop.UI.Settings
{
    public partial class SettingsWindow : AcrylicWindow
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Win32 messages watched by WndProcHook: the window moved and the window resized.
        /// </summary>
        private const int WM_MOVE = 0x0003;
        private const int WM_SIZE = 0x0005;

        /// <summary>
        /// Page name selected once NavView has loaded.
        /// </summary>
        private readonly string startupPage;
        /// <summary>
        /// Used to skip navigating to the page already shown, and to detect entering or leaving the
        /// toolbar page.
        /// </summary>
        private string currentPageName;
        private IntPtr hWnd;

        /// <summary>
        /// Height computed by UpdateScrollViewerHeight; it defaults to 0 until the window loads.
        /// </summary>
        public static readonly DependencyProperty scrollViewerHeightProperty = DependencyProperty.Register(nameof(ScrollViewerHeight), typeof(double), typeof(SettingsWindow), new PropertyMetadata(0.0));
        public double ScrollViewerHeight
        {
            get => (double)GetValue(scrollViewerHeightProperty);
            set => SetValue(scrollViewerHeightProperty, value);
        }

        public bool IsClosed { get; private set; }

        public WTToolBar WTToolBar { get; private set; }

        /// <summary>
        /// Restores the default render mode; the toolbar is closed here only while the app has not
        /// exited.
        /// </summary>
        private void SettingsWindow_OnUnloaded(object sender, RoutedEventArgs e)
        {
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.Default;
            if (!App.Exited)
                WTToolBar?.Close();
        }

        public SettingsWindow(string startupPage)
        {
            App.Instance.SetDefinedLanguage(false);

            InitializeComponent();

            this.startupPage = startupPage;
        }

        public static SettingsWindow GetFromDependencyObject(DependencyObject dObject)
        {
            return Window.GetWindow(dObject) as SettingsWindow;
        }

        /// <summary>
        /// Always returns zero and leaves handled false, so every message continues normally; it
        /// does nothing when no toolbar exists or the toolbar is disabled.
        /// </summary>
        private IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            if (WTToolBar == null || !Values.ToolBar.Enabled)
                return IntPtr.Zero;

            switch (msg)
            {
                case WM_MOVE:
                    UpdateToolbarPosition();
                    break;
                case WM_SIZE:
                    // On maximize, the toolbar is hidden and shown again after a delay instead of
                    // being repositioned at once.
                    if (wparam.ToInt64() == 2) // SIZE_MAXIMIZED
                        ResetToolbarPosition();
                    else
                        UpdateToolbarPosition();
                    break;
            }

            return IntPtr.Zero;
        }

        private void SettingsWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

            hWnd = new WindowInteropHelper(this).Handle;
            // If FromHwnd returns null, no hook is installed and the toolbar does not follow
            // window moves.
            HwndSource.FromHwnd(hWnd)?.AddHook(WndProcHook);

            UpdateScrollViewerHeight();
        }

        /// <summary>
        /// Example: with ActualHeight 700, RootGrid at Y=0 and ContentFrame at Y=60, the height is
        /// 640.
        /// </summary>
        private void UpdateScrollViewerHeight()
        {
            var topMargin = RootGrid.TranslatePoint(new Point(0, 0), this);
            var bottomMargin = ContentFrame.TranslatePoint(new Point(0, 0), this);

            ScrollViewerHeight = ActualHeight - bottomMargin.Y - topMargin.Y;
        }

        private void NavigationView_OnItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
        {
            if (!(args.InvokedItemContainer is NavigationViewItem navigationViewItem))
                return;
           
            // An item tagged "Settings" opens the Getting Started page.
            var pageName = navigationViewItem.Tag.ToString();
            if (pageName == "Settings")
                pageName = "GettingStartedView";
            DrawPage(pageName);
        }

        /// <summary>
        /// A blank name or one with no matching view type is ignored and the current page stays.
        /// Leaving ToolBarView closes the toolbar and clears the field. The optional item is
        /// selected so that pages opened from code are highlighted too.
        /// </summary>
        private void DrawPage(string pageName, NavigationViewItem navigationViewItem = null)
        {
            if (pageName == currentPageName)
                return;

            Type pageType = Assembly.GetExecutingAssembly().GetType($"WindowTop.UI.Settings.Views.{pageName}");
            
            if (string.IsNullOrWhiteSpace(pageName) || pageType == null)
            {
                return;
            }

            NavView.Header = Unclassified.TxLib.Tx.T(pageName == "GettingStartedView" ? "WindowTop - Quick Start Settings" : "WindowTop Settings");
            ContentFrame.Navigate(pageType, null, new EntranceNavigationTransitionInfo());
            if (currentPageName == "ToolBarView" && WTToolBar != null)
            {
                lock (WTToolBar)
                {
                    WTToolBar.Close();
                }
                WTToolBar = null;
            }
            currentPageName = pageName;

            if (navigationViewItem != null)
                navigationViewItem.IsSelected = true;
        }

        /// <summary>
        /// Maps a page name to its navigation item; unknown names are ignored.
        /// </summary>
        public void SelectPageItem(string pageName)
        {
            switch (pageName)
            {
                case "GettingStartedView":
                    if (NavView.SettingsItem is NavigationViewItem settingsItem)
                        DrawPage(pageName, settingsItem);
                    break;
                case "GeneralView":
                    DrawPage(pageName, GeneralItem);
                    break;
                case "ExclusionsView":
                    DrawPage(pageName, ExclusionsItem);
                    break;
                case "ToolBarView":
                    DrawPage(pageName, ToolBarItem);
                    break;
                case "FeaturesView":
                    DrawPage(pageName, FeaturesItem);
                    break;
                case "HotKeysView":
                    DrawPage(pageName, HotKeysItem);
                    break;
                case "LicenseView":
                    DrawPage(pageName, LicenseItem);
                    break;
                case "AboutView":
                    DrawPage(pageName, AboutItem);
                    break;
            }
        }

        /// <summary>
        /// Hides the toolbar at once, then waits on a background thread (800 ms by default) and
        /// shows and repositions it on the UI thread, but only if it still exists. lock(this) makes
        /// this wait and the one in ContentFrame_OnContentRendered run one after the other.
        /// </summary>
        public void ResetToolbarPosition(int delay = 800)
        {
            WTToolBar.Hide();
            new Thread(() =>
            {
                lock (this)
                {
                    Thread.Sleep(delay);
                    WpfHelpers.RunInUiThread(() =>
                    {
                        if (WTToolBar == null)
                            return;
                        WTToolBar.Show();
                        UpdateToolbarPosition();
                    });
                }
            }).Start();
        }

        public void UpdateToolbarPosition()
        {
            if (!Values.ToolBar.Enabled)
                return;

            if (!(ContentFrame.Content is ToolBarView toolBarView))
                return;

            // Centers the toolbar over the preview area; e.g. a preview 400 wide and a toolbar 300
            // wide shift X by 50.
            var point = toolBarView.ToolbarPreviewArea.PointToScreen(new Point(0, 0));

            point.Y += ScrollViewer.VerticalOffset;

            point.X += (toolBarView.ToolbarPreviewArea.Width - WTToolBar.Width) / 2;
            point.Y += (toolBarView.ToolbarPreviewArea.Height - WTToolBar.Height) / 2;

            point.Y -= (int)ScrollViewer.VerticalOffset;

            // Screen points are converted to DPI-independent window coordinates.
            WTToolBar.Left = point.X.DpiXConvertToVirtual();
            WTToolBar.Top = point.Y.DpiYConvertToVirtual();

            var toolBarAreaBottomY = ScrollViewer.TranslatePoint(new Point(0, 0), this).Y;

            
            // The toolbar is shown only while the pane is closed and the window is either
            // maximized or the toolbar's top is at or below the scroll viewer's top; otherwise it
            // is hidden.
            if (!NavView.IsPaneOpen && (WindowState == WindowState.Maximized || WTToolBar.Top >= Top + toolBarAreaBottomY))
            {
                if (!WTToolBar.IsVisible)
                    WTToolBar.Show();
            }
            else if (WTToolBar.IsVisible)
            {
                WTToolBar.Hide();
            }
        }

        private void NavView_OnLoaded(object sender, RoutedEventArgs e)
        {
            if (NavView.SettingsItem is NavigationViewItem settingsItem)
            {
                settingsItem.Content = Unclassified.TxLib.Tx.T("Getting Started");
                settingsItem.Icon = new SymbolIcon(Symbol.Home);
            }

            // Runs after the settings item is relabeled, so the start page is selected with its
            // final label.
            SelectPageItem(startupPage);
        }

        private void ContentFrame_OnContentRendered(object sender, EventArgs e)
        {
            if (currentPageName == "ToolBarView")
            {
                // After the wait, the page is checked again because the user may have left the
                // toolbar page; any old toolbar is closed before a new owned one is made.
                new Thread(() =>
                {
                    lock (this)
                    {
                        Thread.Sleep(800);
                        WpfHelpers.RunInUiThread(() =>
                        {
                            if (currentPageName == "ToolBarView")
                            {
                                WTToolBar?.Close();
                                WTToolBar = new WTToolBar(true)
                                {
                                    Owner = this,
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                                };

                                // Reposition once the toolbar has rendered, when its actual size
                                // is known.
                                WTToolBar.ContentRendered += (o, args) =>
                                {
                                    UpdateToolbarPosition();
                                };

                                if (Values.ToolBar.Enabled)
                                {
                                    WTToolBar.Show();
                                    UpdateToolbarPosition();
                                }
                            }
                        });
                    }
                }).Start();
            }
        }

        private void ScrollViewer_OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (WTToolBar == null)
                return;

            // Layout is refreshed first so positions reflect the new scroll offset.
            ScrollViewer.UpdateLayout();
            UpdateToolbarPosition();
        }

        private void NavView_OnPaneOpening(NavigationView sender, object args)
        {
            WTToolBar?.Hide();
        }

        private void NavView_OnPaneClosed(NavigationView sender, object args)
        {
            // The toolbar comes back only while the toolbar feature is enabled.
            if (Values.ToolBar.Enabled)
                WTToolBar?.Show();
        }

        private void SettingsWindow_OnClosed(object sender, EventArgs e)
        {
            IsClosed = true;
        }

        private void ContentFrame_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateScrollViewerHeight();
        }
    }
}
