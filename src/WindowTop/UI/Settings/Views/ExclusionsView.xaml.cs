/*
 * Shows the stored exclusion list as removable rows, lets the user add programs through a picker
 * window, and writes the mode and game-mode choices back to the shared settings from
 * WindowTop.Settings.hff(). Page_Loaded fills the controls from settings, then sets isLoaded so
 * the Checked and Toggled handlers ignore the values it assigned. A pick from the picker flows
 * into AddExclusion, which updates the list view, the settings, the window manager and the saved
 * file in that order. At most one picker is open at a time, and it is closed when the settings
 * window is activated again.
 */
using Logging;
using NativeHandles;
using ProcessItems;
using ProcessPicker;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WindowManagement;
using static AppHost.AppContext;

namespace WindowTop.UI.Settings.Views
{
    public partial class ExclusionsView : Page
    {
        private static readonly Logger2 Logger = new Logger2("3V5GE");

        /// <summary>
        /// True from the picker's Closing event until its Closed event, so SettingsWindow_Activated
        /// leaves a picker alone while it is shutting down.
        /// </summary>
        bool isBusy;
        bool isLoaded;
        /// <summary>
        /// Non-null only while a picker is open; the Add handler uses this to refuse a second
        /// picker.
        /// </summary>
        SelectProcessWindow addProcessWindow;
        SettingsWindow settingsWindow;

        public Visibility ProVersionMarkerVisibility
        {
            // Hidden rather than Collapsed, so the marker keeps its space in the button row.
            get => dmQ().emWn() ? Visibility.Hidden : Visibility.Visible;
        }

        public ExclusionsView()
        {
            InitializeComponent();

            // The Add button is enabled only when dmQ().emWn() is true, the opposite of when the
            // PRO marker shows.
            if (!dmQ().emWn())
                AddProcessButton.IsEnabled = false;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            settingsWindow = SettingsWindow.nUq(this);
            // Removed again in Page_Unloaded, so the page stops handling activations once it is
            // gone.
            settingsWindow.Activated += SettingsWindow_Activated;
            
            foreach (var item in WindowTop.Settings.hff().Exclusions.Items)
                AddListViewItem(item);

            if (WindowTop.Settings.hff().Exclusions.ExclusionMode == WindowTop.Settings.nHU.ExclusionModeType.BlackList)
                BlackListCheckbox.IsChecked = true;
            else
                WhiteListCheckbox.IsChecked = true;

            DisableInGameModeToggleSwitch.IsOn = WindowTop.Settings.hff().Exclusions.DisableOnGameMode;

            UpdateDisplay();

            // Set last because the IsChecked and IsOn assignments above raise Checked and Toggled;
            // those handlers return early until this is true, so loading never rewrites settings
            // or calls the window manager.
            isLoaded = true;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            if (settingsWindow == null)
                return;

            settingsWindow.Activated -= SettingsWindow_Activated;
        }

        private void SettingsWindow_Activated(object sender, EventArgs e)
        {
            // Activation means the user came back to the settings window; a picker that is closing
            // or still browsing is kept open.
            if (isBusy || (addProcessWindow?.GetIsBrowsing() ?? false))
                return;

            addProcessWindow?.Close();
            addProcessWindow = null;
        }

        private void AddProcessButton_Click(object sender, RoutedEventArgs e)
        {
            if (addProcessWindow != null)
                return;

            addProcessWindow = new SelectProcessWindow(this)
            {
                Owner = Window.GetWindow(this)
            };

            addProcessWindow.Closing += ExclusionsWindow_Closing;
            addProcessWindow.Closed += ExclusionsWindow_Closed;
            addProcessWindow.AddClosedHandler(ExclusionsWindow_ProgramSelected);
            addProcessWindow.Show();
        }

        private void UpdateDisplay()
        {
            // The mode choice only matters with at least one program, so the radio buttons are
            // disabled and the prompt shown while the list is empty.
            if (WindowTop.Settings.hff().Exclusions.Items.Any())
            {
                RequestAddProcessesNote.Visibility = Visibility.Collapsed;
                ExclusionModes.IsEnabled = true;
            }
            else
            {
                RequestAddProcessesNote.Visibility = Visibility.Visible;
                ExclusionModes.IsEnabled = false;
            }
        }

        public bool ContainsExclusion(string processName)
        {
            // Plain string equality is ordinal and case-sensitive, so "Notepad.exe" and
            // "notepad.exe" count as two different entries.
            return WindowTop.Settings.hff().Exclusions.Items.Any(exclusionsItem => processName == exclusionsItem);
        }

        private void AddListViewItem(string processName)
        {
            var ExclusionsItemControl = new ProcessItemControl(processName)
            {
                MinWidth = 460
            };

            ExclusionsItemControl.AddDeleteRequested(ExclusionsItemControl_Removed);

            ProgramsListView.Items.Add(new ListViewItem
            {
                Content = ExclusionsItemControl
            });
        }

        private void AddExclusion(string processName)
        {
            // Duplicates are ignored, keeping each name once in both the list view and the
            // settings list.
            if (ContainsExclusion(processName))
                return;

            AddListViewItem(processName);

            WindowTop.Settings.hff().Exclusions.Items.Add(processName);

            UpdateDisplay();

            // Runs after the name is in the settings list, and Save comes last so the stored file
            // holds the new entry.
            WindowManager.ApplyExclusionMode();

            WindowTop.Settings.Save();
        }

        private void ExclusionsItemControl_Removed(object sender, EventArgs e)
        {
            if (sender is not ProcessItemControl exclusionsItemControl)
                return;

            // The control was wrapped in a ListViewItem by AddListViewItem, so its Parent is the
            // row to remove.
            ProgramsListView.Items.Remove(((FrameworkElement)exclusionsItemControl).Parent);

            WindowTop.Settings.hff().Exclusions.Items.Remove(exclusionsItemControl.GetProcessName());
            
            UpdateDisplay();

            WindowTop.Settings.Save();

            ems()?.Sm3q(new NativeHandleInfo(22));
        }

        private void ExclusionsWindow_ProgramSelected(object sender, EventArgs e)
        {
            if (sender is not SelectProcessWindow exclusionsWindow)
                return;

            AddExclusion(exclusionsWindow.GetSelectedProcessName());
        }

        private void BlackListCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            // Skips the Checked event raised while Page_Loaded sets the initial mode; otherwise
            // the mode is stored and applied at once.
            if (!isLoaded)
                return;

            WindowTop.Settings.hff().Exclusions.ExclusionMode = WindowTop.Settings.nHU.ExclusionModeType.BlackList;

            WindowManager.ApplyExclusionMode();
        }

        private void WhiteListCheckbox_Checked(object sender, RoutedEventArgs e)
        {
            if (!isLoaded)
                return;

            WindowTop.Settings.hff().Exclusions.ExclusionMode = WindowTop.Settings.nHU.ExclusionModeType.WhiteList;

            WindowManager.ApplyExclusionMode();
        }

        private void DisableInGameModeToggleSwitch_Toggled(object sender, RoutedEventArgs e)
        {
            if (!isLoaded)
                return;

            WindowTop.Settings.hff().Exclusions.DisableOnGameMode = DisableInGameModeToggleSwitch.IsOn;

            // The stored flag decides whether the window manager's game-mode check is started or
            // stopped immediately.
            if (WindowTop.Settings.hff().Exclusions.DisableOnGameMode)
                WindowManager.EnableGameModeCheck();
            else
                WindowManager.DisableGameModeCheck();
        }

        private void ProVersionMarkerArea_Clicked(object sender, MouseButtonEventArgs e) => settingsWindow.iUt(global::Views.ViewKind.Store);

        private void ExclusionsWindow_Closing(object sender, CancelEventArgs e) => isBusy = true;

        private void ExclusionsWindow_Closed(object sender, EventArgs e)
        {
            // Clearing the reference lets the Add button open a new picker.
            addProcessWindow = null;
            isBusy = false;
        }
    }
}
