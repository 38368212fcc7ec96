/*
 * Settings page for the list of excluded processes and for how that list is applied. On load it
 * fills the list view from the saved exclusions, sets the mode check boxes and the game-mode
 * switch, and then sets loaded, so later control changes are written to settings and reported to
 * WindowManager. Processes are added through one SelectProcessWindow at a time, which raises
 * AddProcessEvent. Each row wraps a ProcessItemControl whose DeleteEvent removes both the row and
 * the saved entry. While the page is loaded, the settings window's Activated event closes that
 * picker.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WindowTop.UI.Settings.Controls;
using WindowTop.UI.Settings.Views.Windows.ExclusionsView;
using WindowManager = WindowTop.Managers.WindowManager;

namespace WindowTop.UI.Settings.Views
{
    public partial class ExclusionsView : Page
    {
        #region Properties

        /// <summary>
        /// Hidden once the app is activated, and visible otherwise.
        /// </summary>
        public Visibility ProVersionMarkerVisibility => App.ActivationManager.IsActivated ? Visibility.Hidden : Visibility.Visible;

        #endregion
        
        #region Fields

        /// <summary>
        /// The one open picker window, or null; AddProcessButton_OnClick does nothing while this is
        /// set.
        /// </summary>
        private SelectProcessWindow selectProcessWindow;

        /// <summary>
        /// True between the picker's Closing and Closed events, so the Activated handler does not
        /// try to close a window that is already closing.
        /// </summary>
        private bool selectProcessWindowClosing;

        /// <summary>
        /// Stays false while OnLoaded sets the controls, which keeps the Checked and Toggled
        /// handlers from writing settings back during that setup.
        /// </summary>
        private bool loaded;

        private SettingsWindow settingsWindow;

        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        #endregion
        
        #region Constructors

        public ExclusionsView()
        {
            InitializeComponent();

            // Without activation the add button is disabled, while existing entries are still
            // listed and can still be deleted.
            if (!App.ActivationManager.IsActivated)
            {
                AddProcessButton.IsEnabled = false;
            }
        }

        #endregion

        #region Events

        private void ExclusionsView_OnLoaded(object sender, RoutedEventArgs e)
        {
            settingsWindow = SettingsWindow.GetFromDependencyObject(this);
            // Hooked here and unhooked on unload, so the settings window keeps no handler for a
            // page that is gone.
            settingsWindow.Activated += CurrentInstanceOnActivated;

            foreach (string item in WindowTop.Settings.Values.Exclusions.Items)
            {
                AddProcessToListView(item);
            }

            // Any mode other than BlackList checks the white-list box.
            if (WindowTop.Settings.Values.Exclusions.ExclusionMode == WindowTop.Settings.ExclusionsType.ExclusionModeType.BlackList)
            {
                BlackListCheckbox.IsChecked = true;
            }
            else
            {
                WhiteListCheckbox.IsChecked = true;
            }

            DisableInGameModeToggleSwitch.IsOn = WindowTop.Settings.Values.Exclusions.DisableOnGameMode;

            UpdateDisplay();

            loaded = true;
        }

        private void ExclusionsView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (settingsWindow == null)
            {
                return;
            }

            settingsWindow.Activated -= CurrentInstanceOnActivated;
        }

        private void CurrentInstanceOnActivated(object sender, EventArgs e)
        {
            // Skips closing while the picker is already closing or has a file dialog open;
            // otherwise, activating the settings window closes the picker and clears the field.
            if (selectProcessWindowClosing || (selectProcessWindow?.IsFileDialogOpen ?? false))
            {
                return;
            }
            selectProcessWindow?.Close();
            selectProcessWindow = null;
        }

        private void AddProcessButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (selectProcessWindow != null)
            {
                return;
            }

            selectProcessWindow = new SelectProcessWindow(this) { Owner = Window.GetWindow(this) };

            selectProcessWindow.Closing += (o, args) => { selectProcessWindowClosing = true;};

            // Once the picker is gone, both the field and the flag are cleared, which allows a new
            // picker to open.
            selectProcessWindow.Closed += (o, args) =>
            {
                selectProcessWindow = null;
                selectProcessWindowClosing = false;
            };

            selectProcessWindow.AddProcessEvent += OnAddProcessEvent;

            selectProcessWindow.Show();
        }

        private void BlackListCheckbox_OnChecked(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }

            WindowTop.Settings.Values.Exclusions.ExclusionMode = WindowTop.Settings.ExclusionsType.ExclusionModeType.BlackList;

            // WindowManager is notified after the value changes; mode changes are not saved to
            // disk here.
            WindowManager.OnExclusionModeUpdated();
        }

        private void WhiteListCheckbox_OnChecked(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }

            WindowTop.Settings.Values.Exclusions.ExclusionMode = WindowTop.Settings.ExclusionsType.ExclusionModeType.WhiteList;

            WindowManager.OnExclusionModeUpdated();
        }

        private void DisableInGameMode_OnToggled(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                return;
            }

            WindowTop.Settings.Values.Exclusions.DisableOnGameMode = DisableInGameModeToggleSwitch.IsOn;

            // The switch value decides whether WindowManager starts or stops its game-mode check.
            if (WindowTop.Settings.Values.Exclusions.DisableOnGameMode)
            {
                WindowManager.OnGameModeCheckEnabled();
            }
            else
            {
                WindowManager.OnGameModeCheckDisabled();
            }
        }

        private void ProOnlyLabel_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            settingsWindow.SelectPageItem(nameof(LicenseView));
        }
        #endregion

        #region Public methods

        public bool IsProcessAlreadyListed(string processName)
        {
            // An exact, case-sensitive match, so notepad.exe and NOTEPAD.EXE count as different
            // entries.
            return WindowTop.Settings.Values.Exclusions.Items.Any(exclusionsItem => processName == exclusionsItem);
        }

        #endregion

        #region Private methods

        private void UpdateDisplay()
        {
            // With no entries the mode choice is disabled and a note asks the user to add
            // processes; the first entry added enables it.
            if (WindowTop.Settings.Values.Exclusions.Items.Any())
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

        private void AddProcessToListView(string processName)
        {
            // The row shows only the file name, while the full string is kept on the control and
            // used when the entry is removed.
            ProcessItemControl control = new ProcessItemControl(processName)
            {
                MinWidth = 460
            };

            control.DeleteEvent += ProcessItemControlOnDeleteEvent;

            ProgramsListView.Items.Add(new ListViewItem
            {
                Content = control
            });
        }

        private void HandleAddProcessEvent(string processName)
        {
            // A duplicate is dropped without notice, leaving both the list and the settings
            // unchanged.
            if (IsProcessAlreadyListed(processName))
            {
                return;
            }

            AddProcessToListView(processName);
            // The row and the saved entry are added together, so each row has a matching saved
            // entry.
            WindowTop.Settings.Values.Exclusions.Items.Add(processName);

            UpdateDisplay();

            WindowManager.OnExclusionModeUpdated();
            // Settings are saved after WindowManager has been notified.
            WindowTop.Settings.Save();
        }

        #endregion

        #region Event handler

        private void ProcessItemControlOnDeleteEvent(object sender, EventArgs e)
        {
            if (!(sender is ProcessItemControl item))
            {
                return;
            }

            // The control's parent is the ListViewItem created in AddProcessToListView, so
            // removing that item removes the whole row.
            ProgramsListView.Items.Remove(((ListViewItem)item.Parent));
            // The saved entry is removed using the full process string kept on the control.
            WindowTop.Settings.Values.Exclusions.Items.Remove(item.ProcessName);

            UpdateDisplay();

            WindowTop.Settings.Save();
        }

        private void OnAddProcessEvent(object sender, EventArgs e)
        {
            if (!(sender is SelectProcessWindow window))
            {
                return;
            }

            // The picker's SelectedWindowItem is the process string that gets added to the list.
            HandleAddProcessEvent(window.SelectedWindowItem);
        }

        #endregion            
    }
}
