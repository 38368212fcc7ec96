/*
 * Shows a dialog for choosing a process name to add to the exclusions list, either from processes
 * that currently own windows or by browsing for an .exe file. When the window loads, it fills the
 * list with one row per process name, skipping this program's own process, windows with a
 * ShrinkParentWindow, and names the exclusions view already lists. Selecting a row stores the name
 * in SelectedWindowItem and enables the add button. The add button, a double-click, or a confirmed
 * file dialog then raises AddProcessEvent with SelectedWindowItem already set, and closes the
 * window.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using NLog;
using WindowTop.Managers;
using WindowTop.UI.Settings.Controls;
using WindowTop.UI.Settings.Views;

namespace WindowTop.UI.Settings.Views.Windows.ExclusionsView
{
	public partial class SelectProcessWindow
	{
		private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

		private readonly WindowTop.UI.Settings.Views.ExclusionsView exclusionsView;
		public event EventHandler AddProcessEvent;
		public SelectProcessWindow(WindowTop.UI.Settings.Views.ExclusionsView exclusionsView)
		{
			InitializeComponent();

			this.exclusionsView = exclusionsView;
		}

		public string SelectedWindowItem { get; private set; }

		/// <summary>
		/// True only while the file dialog is shown; reset after it returns, whether or not a file
		/// was chosen.
		/// </summary>
		public bool IsFileDialogOpen { get; private set; }

		private void Close_OnClick(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void AddSelectedButton_OnClick(object sender, RoutedEventArgs e)
		{
			AddProcessEvent?.Invoke(this, EventArgs.Empty);

			Close();
		}

		private void SelectAnotherProcessButton_OnClick(object sender, RoutedEventArgs e)
		{
			var dlg = new OpenFileDialog();
			dlg.Filter = "EXE files (*.exe)|*.exe";

			IsFileDialogOpen = true;

			if (dlg.ShowDialog() == true) 
			{
				// Keeps only the file name, so "C:\Apps\tool.exe" gives "tool.exe", matching the
				// .exe-suffixed names in the list.
				SelectedWindowItem = Path.GetFileName(dlg.FileName);
				AddProcessEvent?.Invoke(this, EventArgs.Empty);
				Close();
			}

			IsFileDialogOpen = false;
		}

		private void LoadProcesses()
		{
			//get all processnames to add to new windows
			var processNames = new System.Collections.Generic.HashSet<string>();

			var validWindows = new System.Collections.Generic.List<WindowItem>();
			WindowManager.GetNewWindowsAndRefreshZOrders(ref validWindows, false, true, false);

			//ignore the current wintop process
			var wintopProcess = System.Diagnostics.Process.GetCurrentProcess();

			lock (validWindows)
			{
				foreach (var validWindow in validWindows)
				{
					if (validWindow.ShrinkParentWindow != null)
						continue;

					// Appends .exe to the current process name so it compares in the same form as
					// window process names.
					if (validWindow.ProcessName == $"{wintopProcess.ProcessName}.exe")
						continue;

					if (exclusionsView.IsProcessAlreadyListed(validWindow.ProcessName))
						continue;

					// The set keeps a single row for a process that owns several windows.
					if (!processNames.Contains(validWindow.ProcessName))
					{
						processNames.Add(validWindow.ProcessName);

						var processItem = new ProcessItemControl(validWindow.ProcessName) { ShowDeleteButton = false };
						ProgramsListView.Items.Add(new ListViewItem { Content = processItem });
					}
				}//foreach
			}//lock
		}

		private void ExclusionsView_SelectProcessWindow_OnLoaded(object sender, RoutedEventArgs e)
		{
			LoadProcesses();
		}

		private void ProgramsListView_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// A cleared selection or any other item type returns early, leaving the previous name
			// and button state unchanged.
			if (!((sender as ListView)?.SelectedItem is ListViewItem { Content: ProcessItemControl processItem }))
				return;

			SelectedWindowItem = processItem.ProcessName;
			AddSelectedButton.IsEnabled = true;
		}

		private void ProgramsListView_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Does nothing until a row has been selected; after that it adds the last selected
			// name.
			if (SelectedWindowItem == null)
				return;

			AddProcessEvent?.Invoke(this, EventArgs.Empty);
			Close();
		}
	}
}
