/*
 * Lets the user pick one program name, either from the programs with open top-level windows or by
 * browsing for an executable. LoadPrograms fills the list when the window loads, skipping this
 * process and any name the ExclusionsView already holds. Selecting a row or browsing stores the
 * name in selectedProcessName. Confirming then runs the closed handlers before closing, so
 * listeners can read GetSelectedProcessName while the window still exists. Cancel closes without
 * notifying anyone.
 */
using FontAwesome.WPF;
using Microsoft.Win32;
using ProcessItems;
using SourceChord.FluentWPF;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WindowTop;
using WindowTop.UI.Settings.Views;
using WindowTargets;

namespace ProcessPicker
{
    /// <summary>
    /// Interaction logic for SelectProcessWindow.xaml
    /// </summary>
    public partial class SelectProcessWindow : AcrylicWindow
    {
        private static readonly Logging.Logger2 Logger = new Logging.Logger2("YGMTP");

        private readonly ExclusionsView exclusionsView;
        /// <summary>
        /// Run only when a program is confirmed (Add, double-click or a successful browse), never
        /// on Cancel or on closing the window directly.
        /// </summary>
        private EventHandler? closedHandlers;
        private string? selectedProcessName;
        /// <summary>
        /// True only while the file dialog is open, so callers can tell a browse is in progress.
        /// </summary>
        private bool isBrowsing;

        public SelectProcessWindow(ExclusionsView view)
        {
            InitializeComponent();
            exclusionsView = view;
        }

        public void AddClosedHandler(EventHandler handler)
        {
            closedHandlers += handler;
        }

        public void RemoveClosedHandler(EventHandler handler)
        {
            closedHandlers -= handler;
        }

        public string? GetSelectedProcessName()
        {
            return selectedProcessName;
        }

        public bool GetIsBrowsing()
        {
            return isBrowsing;
        }

        private void SetSelectedProcessName(string? name)
        {
            selectedProcessName = name;
        }

        private void SetIsBrowsing(bool browsing)
        {
            isBrowsing = browsing;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void AddSelectedButton_Click(object sender, RoutedEventArgs e)
        {
            closedHandlers?.Invoke(this, EventArgs.Empty);
            Close();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = "EXE files (*.exe)|*.exe"
            };
            OpenFileDialog openFileDialog2 = openFileDialog;
            // The flag stays set through Close below and is cleared only after the handlers have
            // run.
            SetIsBrowsing(browsing: true);
            bool? num = openFileDialog2.ShowDialog();
            bool flag = true;
            // ShowDialog returns a nullable bool, and only true counts; false or null leaves the
            // selection unchanged and the window open.
            if (num.GetValueOrDefault() == flag && num.HasValue)
            {
                // Only the file name is kept, so a picked path such as C:\Apps\foo.exe becomes
                // foo.exe, which matches the ".exe"-suffixed names used in the list.
                SetSelectedProcessName(Path.GetFileName(openFileDialog2.FileName));
                closedHandlers?.Invoke(this, EventArgs.Empty);
                Close();
            }
            SetIsBrowsing(browsing: false);
        }

        private void LoadPrograms()
        {
            HashSet<string> hashSet = new HashSet<string>();
            List<AnchorWindowItem> list = new List<AnchorWindowItem>();
            WindowManagement.WindowManager.ScanWindows(ref list, false, true, false, null);
            Process currentProcess = Process.GetCurrentProcess();
            lock (list)
            {
                foreach (AnchorWindowItem item in list)
                {
                    // Keeps only windows with no parent, and drops this process by comparing its
                    // name plus ".exe". It also drops names already excluded and names already
                    // added, so a program with several windows appears once.
                    if (item.GetParentWindow() == null && !(item.GetProcessName() == currentProcess.ProcessName + ".exe") && !exclusionsView.ContainsExclusion(item.GetProcessName()) && !hashSet.Contains(item.GetProcessName()))
                    {
                        hashSet.Add(item.GetProcessName());
                        ProgramsListView.Items.Add(new ListViewItem
                        {
                            Content = new ProcessItemControl(item.GetProcessName())
                            {
                                ShowDeleteButton = false
                            }
                        });
                    }
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            LoadPrograms();
        }

        private void ProgramsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ProcessItemControl? processItemControl = ((sender as ListView)?.SelectedItem as ListViewItem)?.Content as ProcessItemControl;
            // Clicking an empty area leaves the earlier selection and the button state as they
            // were.
            if (processItemControl == null)
            {
                return;
            }
            SetSelectedProcessName(processItemControl.GetProcessName());
            AddSelectedButton.IsEnabled = true;
        }

        private void ProgramsListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Once any row has been chosen, a double-click anywhere in the list confirms that
            // stored name.
            if (GetSelectedProcessName() != null)
            {
                closedHandlers?.Invoke(this, EventArgs.Empty);
                Close();
            }
        }
    }
}
