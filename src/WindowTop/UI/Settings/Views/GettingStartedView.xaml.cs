/*
 * Shows one tutorial page per feature tab in a frame, and keeps the global hotkeys switched off
 * while the settings window has focus. On load it finds the owning SettingsWindow, subscribes to
 * its activation events and unloads the hotkeys. Deactivation then reloads them and reactivation
 * unloads them again. On unload it unsubscribes and reloads them. Picking a tab builds a new page
 * and navigates the frame to it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using WindowTop.Helpers;
using WindowTop.Managers;
using WindowTop.UI.Settings.Views.GettingStartedViews;

namespace WindowTop.UI.Settings.Views
{
    /// <summary>
    /// Interaction logic for GettingStartedView.xaml
    /// </summary>
    public partial class GettingStartedView
    {
        private static readonly AppLogger log = new();
        private SettingsWindow? settingsWindow;

        public GettingStartedView()
        {
            InitializeComponent();
        }

        private void GettingStartedView_OnLoaded(object sender, RoutedEventArgs e)
        {
            settingsWindow = SettingsWindow.GetFromDependencyObject(this);
            // Without a window nothing is subscribed and the hotkeys stay loaded; the unload
            // handler then also returns early.
            if (settingsWindow is null)
            {
                log.Error("settingsWindow is null");
                return;
            }

            settingsWindow.Activated += SettingsWindowOnActivated;
            settingsWindow.Deactivated += SettingsWindowOnDeactivated;

            HotKeyManager.UnloadHotKeys();
        }

        /// <summary>
        /// Static handlers mean the removals on unload match exactly the delegates added on load.
        /// </summary>
        private static void SettingsWindowOnDeactivated(object? sender, EventArgs e)
        {
            HotKeyManager.LoadHotKeys(true);
        }
        private static void SettingsWindowOnActivated(object? sender, EventArgs e)
        {
            HotKeyManager.UnloadHotKeys();
        }

        private void GettingStartedView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (settingsWindow is null) return;

            settingsWindow.Activated -= SettingsWindowOnActivated;
            settingsWindow.Deactivated -= SettingsWindowOnDeactivated;

            HotKeyManager.LoadHotKeys(true);
        }

        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that only removes items keeps the current page.
            if (e.AddedItems.Count <= 0)
            {
                return;
            }

            if (e.AddedItems[0] is TabItem tabItem)
            {
                // A fresh page is created on every selection, so returning to a tab rebuilds its
                // page instead of reusing the earlier one; an unrecognised tab leaves the frame
                // unchanged.
                Page newPage;
                if (tabItem == SetTopTab)
                {
                    newPage = new SetTopView();
                }
                else if (tabItem == PipTab)
                {
                    newPage = new PipView();
                }
                else if (tabItem == AnchorsTab)
                {
                    newPage = new AnchorsView();
                }
                else if (tabItem == OpacityTab)
                {
                    newPage = new OpacityView();
                }
                else if (tabItem == DarkModeTab)
                {
                    newPage = new DarkModeView();
                }
                else if (tabItem == MoreTab)
                {
                    newPage = new MoreView();
                }
                else
                {
                    return;
                }

                ContentFrame.Navigate(newPage);
            }
        }

        private void ContentFrame_OnContentRendered(object? sender, EventArgs e)
        {

        }
    }
}
