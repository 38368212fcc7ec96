/*
 * Hosts the settings pages in a navigation view and frame, choosing the page from a tag string.
 * The constructor keeps the requested start page. Once the navigation view loads, it relabels the
 * built-in settings item as the quick start entry. It then routes the start page through
 * SelectPageItem, which pairs the tag with its menu item and calls DrawPage. User clicks reach
 * DrawPage through NavigationView_OnItemInvoked, and both paths share currentPageName to skip
 * repeat navigation. The scroll viewer height is recomputed on load and whenever the frame
 * resizes.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using SourceChord.FluentWPF;
using ModernWpf.Controls;
using NLog;
using static WindowTop.Settings;
using WindowTop.UI.Settings.Controls;
using WindowTop.UI.Settings.Views;
using static ModernWpf.Controls.NavigationView;

namespace WindowTop.UI.Settings
{
    /// <summary>
    ///     Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : AcrylicWindow
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Backs ScrollViewerHeight, which the XAML binds to the scroll viewer's Height through the
        /// window's name; it stays 0 until the first UpdateScrollViewerHeight call.
        /// </summary>
        public static readonly DependencyProperty scrollViewerHeightProperty =
            DependencyProperty.Register("ScrollViewerHeight", typeof(double), typeof(SettingsWindow),
                                        new PropertyMetadata((double) 0));

        /// <summary>
        /// Page tag given to the constructor, acted on only after the navigation view has loaded.
        /// </summary>
        private readonly string startupPage;
        /// <summary>
        /// Tag of the page last navigated to; it is null until the first navigation, so the first
        /// DrawPage call always goes ahead.
        /// </summary>
        private string currentPageName;

        public double ScrollViewerHeight
        {
            get => (double) GetValue(scrollViewerHeightProperty);
            set => SetValue(scrollViewerHeightProperty, value);
        }

        /// <summary>
        /// Set from the Closed event so code holding a reference can tell this instance has closed,
        /// since a closed WPF window cannot be shown again.
        /// </summary>
        public bool IsClosed { get; private set; }

        //================PageStartup===========================
        private void SettingsWindow_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // ProcessRenderMode is process-wide, so the software-only mode set on load is put back
            // here for every other window in the process.
            RenderOptions.ProcessRenderMode = RenderMode.Default;
        }

        public SettingsWindow(string startupPage)
        {
            // Called before InitializeComponent so it runs before any XAML content is created.
            App.Instance.SetDefinedLanguage(false);

            InitializeComponent();
            this.startupPage = startupPage;
        }

        public static SettingsWindow GetFromDependencyObject(DependencyObject dObject)
        {
            // Window.GetWindow finds the hosting window; the cast gives null when that window is
            // not a SettingsWindow.
            var window = Window.GetWindow(dObject);

            return window as SettingsWindow;
        }

        private void SettingsWindow_OnLoaded(object sender, RoutedEventArgs e)
        {
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;

            UpdateScrollViewerHeight();
        }

        private void UpdateScrollViewerHeight()
        {
            // Height left for the frame is the window height minus the frame's and root grid's top
            // offsets, both measured in window coordinates: ActualHeight 700, frame at Y 90 and
            // grid at Y 0 give 610.
            var rootGridPos = RootGrid.TranslatePoint(new Point(0, 0), this);
            var contentFramePos = ContentFrame.TranslatePoint(new Point(0, 0), this);

            ScrollViewerHeight = ActualHeight - contentFramePos.Y - rootGridPos.Y;
        }

        //================UpdatePage===========================
        private void NavigationView_OnItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
        {
            var navigationViewItem = args.InvokedItemContainer as NavigationViewItem;
            if (navigationViewItem == null)
                return;

            // The tag is taken as the page's class name; the tag Settings is mapped to the quick
            // start page.
            var pageName = navigationViewItem.Tag.ToString();
            if (pageName == "Settings")
                pageName = "GettingStartedView";

            DrawPage(pageName);
        }

        private void LoadPageTitle(string pageName)
        {
            // Sets the header through TxLib translation; a tag not listed here leaves the previous
            // header in place.
            switch (pageName)
            {
                case "GettingStartedView":
                    NavView.Header = Unclassified.TxLib.Tx.T("WindowTop - Quick Start Settings");
                    break;
                case "GeneralView":
                    NavView.Header = Unclassified.TxLib.Tx.T("General Settings");
                    break;
                case "FeaturesView":
                    NavView.Header = Unclassified.TxLib.Tx.T("Advanced Features Settings");
                    break;
                case "HotKeysView":
                    NavView.Header = Unclassified.TxLib.Tx.T("HotKeys Settings");
                    break;
                case "ExclusionsView":
                    NavView.Header = Unclassified.TxLib.Tx.T("Exclusions Settings");
                    break;
                case "ToolBarView":
                    NavView.Header = Unclassified.TxLib.Tx.T("ToolBar Settings");
                    break;
                case "LicenseView":
                    NavView.Header = Unclassified.TxLib.Tx.T("WindowTop License");
                    break;
                case "AboutView":
                    NavView.Header = Unclassified.TxLib.Tx.T("About WindowTop");
                    break;
            }
        }

        private void DrawPage(string pageName, NavigationViewItem navigationViewItem = null)
        {
            // A request for the page already shown does nothing, so reselecting a menu item does
            // not rebuild the page or replay the transition.
            if (pageName == currentPageName) return;
            LoadPageTitle(pageName);

            if (pageName == "ToolBarView")
            {
                // ToolBarView is built here because its constructor needs the scroll viewer, frame
                // and navigation view; it is shown without the entrance transition.
                ContentFrame.Navigate(new ToolBarView(ScrollViewer, ContentFrame, NavView));
            }
            else
            {
                // Other pages are found by reflection: GeneralView resolves to
                // WindowTop.UI.Settings.Views.GeneralView in this assembly, and the frame creates
                // the instance from that type. When no such type exists the method returns before
                // currentPageName changes.
                Type pageType = Assembly.GetExecutingAssembly().GetType(@"WindowTop.UI.Settings.Views." + pageName);

                if (string.IsNullOrWhiteSpace(pageName) || (pageType == null)) return;

                ContentFrame.Navigate(pageType, null,
                                      new ModernWpf.Media.Animation.EntranceNavigationTransitionInfo());
            }

            currentPageName = pageName;

            // Only SelectPageItem passes an item; after a click no item is passed and the
            // selection stays as the navigation view set it.
            if (navigationViewItem != null)
                navigationViewItem.IsSelected = true;
        }

        public void SelectPageItem(string pageName)
        {
            // Pairs each page tag with its menu item so the selection matches the content; a tag
            // not listed here shows nothing.
            switch (pageName)
            {
                case "GettingStartedView":
                    // The quick start page has no menu entry of its own and uses the navigation
                    // view's built-in settings item. If that item is not a NavigationViewItem,
                    // nothing is shown.
                    var navigationViewItem = NavView.SettingsItem as NavigationViewItem;
                    if (navigationViewItem == null)
                        return;
                    DrawPage("GettingStartedView", navigationViewItem);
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

        private void NavView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Relabels the built-in settings item as Getting Started with a home icon, since that
            // item stands for GettingStartedView, then selects the start page.
            if (NavView.SettingsItem is NavigationViewItem navigationViewItem)
            {
                navigationViewItem.Content = Unclassified.TxLib.Tx.T("Getting Started");
                navigationViewItem.Icon = new SymbolIcon(Symbol.Home);
            }

            SelectPageItem(startupPage);
        }

        private void OnToolbarPositionUpdated(WTToolBar wtToolBar)
        {
            // Hides the toolbar while the navigation pane is open and shows it once the pane
            // closes, checking IsVisible so Show and Hide are called only on a change.
            if (NavView.IsPaneOpen)
            {
                if (wtToolBar.IsVisible)
                    wtToolBar.Hide();
            }
            else
            {
                if (!wtToolBar.IsVisible)
                    wtToolBar.Show();
            }
        }

        private void SettingsWindow_OnClosed(object sender, EventArgs e)
        {
            IsClosed = true;
        }

        private void ContentFrame_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A change in the frame's size can move its position, so the available height is
            // recomputed.
            UpdateScrollViewerHeight();
        }
    }
}
