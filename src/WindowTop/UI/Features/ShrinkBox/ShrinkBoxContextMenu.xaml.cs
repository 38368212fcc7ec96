using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using WindowTop.Helpers;
using static WindowTop.Settings;
using WindowTop.UI.Features.HoverPreview;
using NLog;
using WindowTop.UI.Dialogs.Helpers;
using static WindowTop.Helpers.Win32Native;

namespace WindowTop.UI.Features.ShrinkBox
{
	/// <summary>
	/// ShrinkBoxContextMenu.xaml 的互動邏輯
	/// </summary>
	public partial class ShrinkBoxContextMenu
	{
		private static readonly Logger log = LogManager.GetCurrentClassLogger();

		private IntPtr hWnd = IntPtr.Zero;

		/// <summary>
		/// We need use this to set the drop alignment of menu to false
		/// Use "right aligned menu" it seem that the title text will scaled indicate the menu alignment
		/// Avoid this behavior
		/// </summary>
		private static FieldInfo _menuDropAlignmentField;

		private ShrinkManagerItem managerItem;

		public ShrinkBoxContextMenu(ShrinkManagerItem managerItem)
		{
			InitializeComponent();

			// Get *private static* field from a static class:
			_menuDropAlignmentField = typeof(SystemParameters).GetField("_menuDropAlignment", BindingFlags.NonPublic | BindingFlags.Static);
			EnsureStandardPopupAlignment();
			SystemParameters.StaticPropertyChanged += SystemParameters_StaticPropertyChanged;

			this.managerItem = managerItem;
		}

		private static void SystemParameters_StaticPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			EnsureStandardPopupAlignment();
		}

		/// <summary>
		/// Sets _menuDropAlignment field to false when it gets set to true.
		/// </summary>
		private static void EnsureStandardPopupAlignment()
		{
			if (SystemParameters.MenuDropAlignment && _menuDropAlignmentField != null)
				_menuDropAlignmentField.SetValue(null, false); // Set private static field.
		}

		/// <summary>
		/// Show context menu next to the mouse cursor
		/// </summary>
		public new void Show()
		{
			POINT mousePosition;
			Win32Native.GetCursorPos(out mousePosition);
			Left = WpfHelpers.DpiXConvertToVirtual(mousePosition.X + 15);
			Top = WpfHelpers.DpiYConvertToVirtual(mousePosition.Y);

			base.Show();

			// Only run once
			if (hWnd == IntPtr.Zero)
			{
				// Get this *window's* handle
				hWnd = new WindowInteropHelper(this).Handle;

				// Not in an program switcher
				Win32Wrapper.RemoveWindowFromProgramSwitcher(hWnd);
			}
			LivePreviewCheckbox.IsChecked = managerItem.IsLivePreviewMode;
			KeepScaleRatioCheckbox.IsChecked = managerItem.KeepResizeRatio;

			ShrinkContextMenu.IsSubmenuOpen = true;
		}

		private static bool ShouldContinue()
		{
			if (!App.ActivationManager.IsActivated)
			{
				YesNoDialog.ShowNotActivatedYesNoDialog();
				return false;
			}

			return true;
		}

		private void OnCloseWindowClick(object sender, RoutedEventArgs e)
		{
			if (!ShouldContinue())
			{
				return;
			}

			HoverPreviewItem.Instance.Hide();
			managerItem.CloseWindow();
		}

		private void OnMinimizeTaskBarClick(object sender, RoutedEventArgs e)
		{
			if (!ShouldContinue())
			{
				return;
			}

			HoverPreviewItem.Instance.Hide();
			log.Info("Minimize window event");
			managerItem.Stop(true, true);
		}

		private void OnMinimizeOtherTaskBarClick(object sender, RoutedEventArgs e)
		{
			if (!ShouldContinue())
			{
				return;
			}

			managerItem.MinimizeOtherWindows();
		}

		private void OnEnableLivePreviewClick(object sender, RoutedEventArgs e)
		{
			if (!ShouldContinue())
			{
				return;
			}

			HoverPreviewItem.Instance.Hide();
			if (managerItem.IsLivePreviewMode)
			{
				managerItem.DisableLivePreview();
				LivePreviewCheckbox.IsChecked = false;
			}
			else
			{
				managerItem.EnableLivePreview();
				LivePreviewCheckbox.IsChecked = true;
			}
		}

		private void OnKeepScaleRatioClick(object sender, RoutedEventArgs e)
		{
			if (!ShouldContinue())
			{
				return;
			}

			HoverPreviewItem.Instance.Hide();
			log.Info("Keep scale ratio event");
			if (managerItem.KeepResizeRatio)
			{
				managerItem.DisableKeepScaleRatio();
				KeepScaleRatioCheckbox.IsChecked = false;
			}
			else
			{
				managerItem.EnableKeepScaleRatio();
				KeepScaleRatioCheckbox.IsChecked = true;
			}
		}

		/// <summary>
		/// The menu window is reused by its box, so it is hidden, not closed, once its submenu closes
		/// (the box may have closed it already).
		/// </summary>
		private void ShrinkContextMenu_OnSubmenuClosed(object sender, RoutedEventArgs e)
		{
			if (IsVisible)
			{
				Hide();
			}
		}

		private void ShrinkMenuContainer_OnMouseMove(object sender, MouseEventArgs e)
		{
			var accentStyle = WindowCompositionAttribute.WCA_ACCENT_POLICY;
			SetWindowCompositionAttribute(hWnd, ref accentStyle);
		}
	}
}
