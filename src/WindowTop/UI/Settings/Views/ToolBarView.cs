/*
 * Loads the toolbar options into the page's controls, writes each later change back to the shared
 * settings object, and notifies the running toolbar. It also keeps a separate preview toolbar
 * window floating over a bordered area of the page. Loaded fills the controls first and only then
 * sets _isLoaded, hooks the host window's message loop and subscribes to the frame, scroll viewer
 * and navigation view; Unloaded undoes the same steps. The preview window is created once the
 * frame has rendered this page. Every move, resize, scroll or pane change funnels into
 * UpdateToolBarPosition, which centres the window over the preview area and hides it when it would
 * sit above the visible part of the page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ModernWpf.Controls;
using ColorPicker;
using Windows.Services.Store;
using WindowTop.DataUnits;
using System.Threading;
using System.Windows.Threading;
using System.ComponentModel;
using Color = WindowTop.DataUnits.Color;
using ToolbarMenuButtons = WindowTop.Settings.MenuCatalog.ToolbarMenuButtons;
using ToolbarThemeType = WindowTop.Settings.MenuCatalog.ToolbarThemeType;
using ArrowProperties = WindowTop.Settings.MenuCatalog.ArrowProperties;

namespace WindowTop.UI.Settings.Views {
	public partial class ToolBarView : System.Windows.Controls.Page {
		private static readonly Logging.Logger2 Logger = new Logging.Logger2("71O7A");

		/// <summary>
		/// Recomputed from the license on every read; the PRO markers in the markup bind to it, so
		/// they show only for users without the Pro version.
		/// </summary>
		public System.Windows.Visibility ProVersionMarkerVisibility { get => (!AppHost.AppContext.GetLicenseInfo().IsProVersion()) ? Visibility.Visible : Visibility.Collapsed; }

		/// <summary>
		/// Stays false until Loaded has filled every control, so the change handlers ignore the
		/// events that filling triggers and do not write the loaded values back; it also stays
		/// false if Loaded returns early.
		/// </summary>
		private bool _isLoaded = false;
		private Window _parentWindow;
		private readonly ModernWpf.Controls.Frame _settingsFrame;
		private readonly ScrollViewer _settingsScrollViewer;
		private readonly NavigationView _settingsNavigationView;
		private IntPtr _parentWindowHwnd;
		private HwndSource _parentWindowSource;
		/// <summary>
		/// Preview window over ToolbarPreviewArea; null until the frame renders this page and again
		/// once the window starts closing, so a later render creates a fresh one.
		/// </summary>
		private ToolbarWindow _toolbarWindow;
		/// <summary>
		/// Set while the navigation pane is opening or open; UpdateToolBarPosition keeps the
		/// preview hidden during that time.
		/// </summary>
		private bool _isNavigationPaneOpened;

		public ToolBarView() {
			InitializeComponent();
		}
		/// <summary>
		/// The navigation view is optional; its pane events are only subscribed when one is passed.
		/// </summary>
		public ToolBarView(ScrollViewer scrollViewer, ModernWpf.Controls.Frame frame, NavigationView navigationView = null) : this() {
			_settingsFrame = frame;
			_settingsScrollViewer = scrollViewer;
			_settingsNavigationView = navigationView;
		}

		private void ToolBarView_OnLoaded(object sender, RoutedEventArgs e) {
			EnableToolbarCheckbox.IsOn = WindowTop.Settings.Get().ToolBar.Enabled;

			SetTopCheckbox.IsOn = WindowTop.Settings.Get().ToolBar.MenuButtons.Contains(ToolbarMenuButtons.SetTop);
			ShrinkCheckbox.IsOn = WindowTop.Settings.Get().ToolBar.MenuButtons.Contains(ToolbarMenuButtons.Shrink);
			SetDarkCheckbox.IsOn = WindowTop.Settings.Get().ToolBar.MenuButtons.Contains(ToolbarMenuButtons.SetDark);
			OpacityCheckbox.IsOn = WindowTop.Settings.Get().ToolBar.MenuButtons.Contains(ToolbarMenuButtons.Opacity);
			GlassCheckbox.IsOn = WindowTop.Settings.Get().ToolBar.MenuButtons.Contains(ToolbarMenuButtons.Glass);

			// Without Pro the Glass switch is disabled, and IsAllToggleButtonUnchecked then counts
			// it as off even if the stored buttons contain Glass.
			if (!AppHost.AppContext.GetLicenseInfo().IsProVersion()) {
				GlassCheckbox.IsEnabled = false;
			}

			if (!WindowTop.Settings.Get().ToolBar.Enabled) {
				ToolBarConfigSection.IsEnabled = false;
			}

			if (WindowTop.Settings.Get().ToolBar.ShowOnMinimizeHover) {
				ShowToolbarByHoverMinButton.IsOn = true;
			}

			switch (WindowTop.Settings.Get().ToolBar.Theme) {
				case ToolbarThemeType.FluentBlue:
					ToolbarFluentBlueThemeItem.IsSelected = true;
					break;
				case ToolbarThemeType.FluentWhiteGray:
					ToolbarFluentWhiteGrayThemeItem.IsSelected = true;
					break;
				case ToolbarThemeType.FluentGrayFull:
					ToolbarFluentGrayFullThemeItem.IsSelected = true;
					break;
				case ToolbarThemeType.FluentBluePink:
					ToolbarFluentBluePinkThemeItem.IsSelected = true;
					break;
				case ToolbarThemeType.FluentDarkBorder:
					ToolbarFluentDarkBorderThemeItem.IsSelected = true;
					break;
				default:
					ToolbarDefaultThemeItem.IsSelected = true;
					break;
			}

			// A non-default theme kept in settings by a non-Pro user is flagged at once, matching
			// what the theme handler shows after a change.
			if (!AppHost.AppContext.GetLicenseInfo().IsProVersion() && !ToolbarDefaultThemeItem.IsSelected) {
				ToolbarThemeNotChangedErrorLabel.Visibility = Visibility.Visible;
			}

			ArrowColorPicker.SelectedColor = WindowTop.Settings.Get().ToolBar.Arrow.Color.AsWindowsMediaColor();

			DefaultArrowOffsetLevelSlider.Value = (double)WindowTop.Settings.Get().ToolBar.Arrow.SideOffset;
			DefaultArrowOffsetLevelSlider_UpdateText();

			ToolbarHoverTimeSlider.Value = (double)WindowTop.Settings.Get().ToolBar.HoverTime;
			ToolbarHoverTimeSlider_UpdateText();

			ToolbarHoverTimeResetButton_UpdateVisibility();

			switch (WindowTop.Settings.Get().ToolBar.Arrow.Placement) {
				case ArrowProperties.PlacementOptionType.Left:
					ArrowLeftItem.IsSelected = true;
					break;
				case ArrowProperties.PlacementOptionType.Right:
					ArrowRightItem.IsSelected = true;
					break;
				// Center has no side offset to set, so the offset row is hidden; Left and Right
				// keep it visible.
				default: // center
					ArrowCenterItem.IsSelected = true;
					ArrowOffsetDockPanel.Visibility = Visibility.Collapsed;
					break;
			}

			// Each step below returns early on failure, leaving _isLoaded false and no hooks or
			// subscriptions in place, which Unloaded relies on when it finds _parentWindowSource
			// null.
			_parentWindow = Window.GetWindow(this);
			if (_parentWindow == null) {
				Logger.Error("parentWindow is null for some reason", false);
				return;
			}

			_parentWindowHwnd = new WindowInteropHelper(_parentWindow).EnsureHandle();
			if (_parentWindowHwnd == IntPtr.Zero) {
				Logger.Error("parentWindowHwnd is null for some reason", false);
				return;
			}

			_parentWindowSource = HwndSource.FromHwnd(_parentWindowHwnd);
			if (_parentWindowSource == null) {
				Logger.Error("parentWindowSource is null for some reason", false);
				return;
			}

			// Lets the page follow moves and resizes of the settings window through
			// ParentWindowSource_HwndMessageHook.
			_parentWindowSource.AddHook(ParentWindowSource_HwndMessageHook);

			_settingsFrame.ContentRendered += SettingsFrame_OnContentRendered;
			_settingsScrollViewer.ScrollChanged += SettingsScrollViewer_ScrollChanged;
			if (_settingsNavigationView != null) {
				_settingsNavigationView.PaneOpening += SettingsNavigationView_OnPaneOpening;
				_settingsNavigationView.PaneClosing += SettingsNavigationView_OnPaneClosing;
			}

			_isLoaded = true;
		}

		private void ToolBarView_OnUnloaded(object sender, RoutedEventArgs e) {
			_isLoaded = false;

			// During shutdown the preview window is left alone; otherwise it is closed here, and
			// closing also clears _toolbarWindow through ToolbarWindow_OnClosing.
			if (!AppHost.AppContext.IsShuttingDown()) {
				_toolbarWindow?.Close();
			}

			// A null source means Loaded stopped before attaching anything, so there is nothing to
			// detach.
			if (_parentWindowSource == null) {
				return;
			}

			_parentWindowSource.RemoveHook(ParentWindowSource_HwndMessageHook);

			_settingsFrame.ContentRendered -= SettingsFrame_OnContentRendered;
			_settingsScrollViewer.ScrollChanged -= SettingsScrollViewer_ScrollChanged;
			if (_settingsNavigationView != null) {
				_settingsNavigationView.PaneOpening -= SettingsNavigationView_OnPaneOpening;
				_settingsNavigationView.PaneClosing -= SettingsNavigationView_OnPaneClosing;
			}
		}

		/// <summary>
		/// Always returns zero and never sets handled, so the window still processes every message
		/// normally; it only reacts while a preview exists and the toolbar is enabled.
		/// </summary>
		private IntPtr ParentWindowSource_HwndMessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled) {
			if (_toolbarWindow == null || !WindowTop.Settings.Get().ToolBar.Enabled) {
				return IntPtr.Zero;
			}

			switch (msg) {
				case 0x0003: // MOVE
					UpdateToolBarPosition();
					break;
				case 0x0005: // SIZE
					// Any size type other than 2, including minimizing, takes the restore branch
					// and just repositions. Maximizing hides the preview and shows it again after
					// the default 800 ms delay.
					if (wParam.ToInt64() == 2) { // maximized
						ShowToolBarAfterDelay();
					} else {    // restored
						UpdateToolBarPosition();
					}
					break;
			}

			return IntPtr.Zero;
		}

		/// <summary>
		/// Runs on every render of the frame, so the guards let only the first render that shows
		/// this page, after a successful Loaded, create the preview window.
		/// </summary>
		private void SettingsFrame_OnContentRendered(object sender, System.EventArgs e) {
			if (_toolbarWindow != null) return;
			if (_parentWindow == null) return;
			if (!Equals(_settingsFrame.Content, this)) return;

			// show toolbarWindow when user successfully navigated to this page
			Thread thread = new Thread(() => {
				// Locking on the page makes overlapping delayed-show threads from this method and
				// ShowToolBarAfterDelay run one after another.
				lock (this) {
					// animation duration of page transition
					Thread.Sleep(800);

					UiThread.UiDispatcher.RunInUiThread2(() => {
						// Checked again because the user may have left the page during the wait.
						if (!Equals(_settingsFrame.Content, this)) return;
						_toolbarWindow = new ToolbarWindow(true) {
							Owner = Window.GetWindow(this),
							WindowStartupLocation = WindowStartupLocation.CenterOwner
						};
						// Closing clears the field, and ContentRendered repositions once the
						// window has its real size.
						_toolbarWindow.Closing += ToolbarWindow_OnClosing;
						_toolbarWindow.ContentRendered += ToolbarWindow_OnContentRendered;
						// When the toolbar is disabled the window is still created but stays
						// hidden, so switching the toolbar on later can just show it.
						if (WindowTop.Settings.Get().ToolBar.Enabled) {
							_toolbarWindow.Show();
							UpdateToolBarPosition();
						}
					}, false, 1000, DispatcherPriority.ApplicationIdle, null);
				}
			});
			thread.Start();
		}
		private void ToolbarWindow_OnClosing(object sender, CancelEventArgs e) {
			_toolbarWindow = null;
		}
		private void ToolbarWindow_OnContentRendered(object sender, System.EventArgs e) {
			UpdateToolBarPosition();
		}

		/// <summary>
		/// Nothing happens while _toolbarWindow is null, while the toolbar is disabled or when the
		/// frame shows another page.
		/// </summary>
		public void UpdateToolBarPosition() {
			if (_toolbarWindow == null) {
				return;
			}
			if (!WindowTop.Settings.Get().ToolBar.Enabled) {
				return;
			}

			if (!(_settingsFrame.Content is ToolBarView selfObj)) {
				return;
			}

			// Starts from the screen position of the preview area's top-left corner and centres
			// the window in it: with the 400 by 80 area and a 200 by 40 window, X moves by 100 and
			// Y by 20.
			Point ptToolbarPreview = selfObj.ToolbarPreviewArea.PointToScreen(new Point(0, 0));
			ptToolbarPreview.Y += _settingsScrollViewer.VerticalOffset;
			ptToolbarPreview.X += (selfObj.ToolbarPreviewArea.Width - _toolbarWindow.Width) / 2;
			ptToolbarPreview.Y += (selfObj.ToolbarPreviewArea.Height - _toolbarWindow.Height) / 2;
			ptToolbarPreview.Y -= (int)_settingsScrollViewer.VerticalOffset; // just toolbar's window margin
			_toolbarWindow.Left = DpiScaling.DpiScaler.ConvertToDip(ptToolbarPreview.X);
			_toolbarWindow.Top = DpiScaling.DpiScaler.ScaleToDip(ptToolbarPreview.Y);

			// clientAreaTop is the top of the scroll viewer, built from its offset inside the
			// window plus the window's extended frame top, so it compares directly with
			// _toolbarWindow.Top.
			Point ptSettingsFrameTop = _settingsScrollViewer.TranslatePoint(new Point(0, 0), _parentWindow);
			NativeApi.NativeMethods.NativeRect wi = new NativeApi.NativeMethods.NativeRect();
			WindowHelpers.WindowUtilities.GetExtendedFrameBounds(_parentWindowHwnd, ref wi);
			var clientAreaTop = ptSettingsFrameTop.Y + DpiScaling.DpiScaler.ScaleToDip(wi.Top);

			// Shown only when the pane is closed and the preview has not scrolled above the top of
			// the scroll viewer; otherwise hidden so it does not float over the window's header or
			// the pane. Show and Hide are called only on a real state change.
			if (!_isNavigationPaneOpened && _toolbarWindow.Top >= clientAreaTop) { // navigation pane animation delay
				if (!_toolbarWindow.IsVisible) {
					_toolbarWindow.Show();
				}
			} else {
				if (_toolbarWindow.IsVisible) {
					_toolbarWindow.Hide();
				}
			}
		}
		/// <summary>
		/// The window is hidden at once on the calling thread, and a background thread waits delay
		/// milliseconds before showing and repositioning it on the UI thread; the theme handler
		/// passes 50, the maximize path uses the default.
		/// </summary>
		public void ShowToolBarAfterDelay(int delay = 800) {
			Thread thread = new Thread(() => {
				lock (this) {
					// delay for window to completely maximize or restore
					Thread.Sleep(delay);

					UiThread.UiDispatcher.RunInUiThread2(() => {
						if (_toolbarWindow == null) return;
						_toolbarWindow.Show();
						UpdateToolBarPosition();
					}, false, 1000, DispatcherPriority.ApplicationIdle, null);
				}
			});
			_toolbarWindow?.Hide();
			thread.Start();
		}
		/// <summary>
		/// The flag is cleared before repositioning so UpdateToolBarPosition may show the preview
		/// again.
		/// </summary>
		private void SettingsNavigationView_OnPaneClosing(NavigationView sender, NavigationViewPaneClosingEventArgs args) {
			_isNavigationPaneOpened = false;
			UpdateToolBarPosition();
		}
		/// <summary>
		/// Hides first so the preview does not cover the pane while it animates open.
		/// </summary>
		private void SettingsNavigationView_OnPaneOpening(NavigationView sender, object args) {
			_toolbarWindow?.Hide();
			_isNavigationPaneOpened = true;
		}
		private void SettingsScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e) {
			if (_toolbarWindow == null) {
				return;
			}
			// Forces a layout pass so PointToScreen in UpdateToolBarPosition sees the new scroll
			// position.
			_settingsScrollViewer.UpdateLayout();
			UpdateToolBarPosition();
		}

		/// <summary>
		/// True when no button switch counts as on; a disabled Glass switch counts as off whatever
		/// its state.
		/// </summary>
		private bool IsAllToggleButtonUnchecked() {
			return !SetTopCheckbox.IsOn && !ShrinkCheckbox.IsOn && !SetDarkCheckbox.IsOn && !OpacityCheckbox.IsOn &&
				   (!GlassCheckbox.IsOn || !GlassCheckbox.IsEnabled);
		}
		/// <summary>
		/// Switching on shows the preview and, via ApplyMultipleToolbarChanges, repositions it and
		/// enables the global toolbar; switching off hides it and disables the global toolbar. The
		/// config section follows the switch either way.
		/// </summary>
		private void EnableToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!_isLoaded)
				return;

			ToolBarConfigSection.IsEnabled = EnableToolbarCheckbox.IsOn;
			if (EnableToolbarCheckbox.IsOn) {
				_toolbarWindow?.Show();
				UiThread.UiDispatcher.RunOnUiThread(ApplyMultipleToolbarChanges, true, false);
			} else {
				_toolbarWindow?.Hide();
				WindowManagement.WindowManager.DisableToolbar(true, true);
			}
		}
		/// <summary>
		/// Called after the switch has already flipped; if that leaves every button off, the switch
		/// is turned back on and nothing is saved. Otherwise the button is added to or removed from
		/// the settings, the preview resizes, and a repositioning is scheduled after the new size
		/// settles.
		/// </summary>
		private void UpdateToolbarMenuButtons(ModernWpf.Controls.ToggleSwitch toggleSwitch, ToolbarMenuButtons menuButton) {
			if (IsAllToggleButtonUnchecked()) { // unable to deactivate all toggle button
				toggleSwitch.IsOn = true;
				return;
			}

			if (toggleSwitch.IsOn) {
				WindowTop.Settings.Get().ToolBar.AddMenuButton(menuButton);
			} else {
				WindowTop.Settings.Get().ToolBar.RemoveMenuButton(menuButton);
			}

			_toolbarWindow?.UpdateToolbarSize();
			UiThread.UiDispatcher.RunOnUiThread(ApplyToolbarSizeChanges, false, false);

			AppHost.AppContext.GetMessageBus()?.Send(new NativeHandles.NativeHandleInfo(30), false);
		}

		/// <summary>
		/// Shows the offset as a whole number, for example 35dp; the slider runs from 0 to 200 in
		/// steps of 1.
		/// </summary>
		private void DefaultArrowOffsetLevelSlider_UpdateText() {
			DefaultArrowOffsetLevelSliderText.Text = String.Format("{0}dp", (int)DefaultArrowOffsetLevelSlider.Value);
		}
		private void ToolbarHoverTimeSlider_UpdateText() {
			ToolbarHoverTimeSliderMillisecondsText.Text = String.Format("{0}ms", ToolbarHoverTimeSlider.Value);
		}
		/// <summary>
		/// 500 is the value the reset button restores, so the button is shown only when the slider
		/// differs from it; at 750, for example, it shows and the text reads 750ms. Visibility is
		/// written only when it would change.
		/// </summary>
		private void ToolbarHoverTimeResetButton_UpdateVisibility() {
			if ((int)ToolbarHoverTimeSlider.Value == 500) {
				if (ToolbarHoverTimeResetButton.Visibility != System.Windows.Visibility.Collapsed)
					ToolbarHoverTimeResetButton.Visibility = System.Windows.Visibility.Collapsed;
			} else {
				if (ToolbarHoverTimeResetButton.Visibility != System.Windows.Visibility.Visible)
					ToolbarHoverTimeResetButton.Visibility = System.Windows.Visibility.Visible;
			}
		}
		/// <summary>
		/// Not gated by _isLoaded; setting the slider value raises its ValueChanged, which saves
		/// 500 again and sends the update message once the page is loaded.
		/// </summary>
		private void ToolbarHoverTimeResetButton_OnClick(object sender, RoutedEventArgs e) {
			WindowTop.Settings.Get().ToolBar.HoverTime = 500;
			ToolbarHoverTimeSlider.Value = (double)WindowTop.Settings.Get().ToolBar.HoverTime;
			ToolbarHoverTimeSlider_UpdateText();
			ToolbarHoverTimeResetButton_UpdateVisibility();
		}
		/// <summary>
		/// The slider snaps to whole values, and the cast keeps the stored offset an integer.
		/// </summary>
		private void DefaultArrowOffsetLevelSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e) {
			if (!_isLoaded)
				return;

			DefaultArrowOffsetLevelSlider_UpdateText();
			WindowTop.Settings.Get().ToolBar.Arrow.SideOffset = (int)DefaultArrowOffsetLevelSlider.Value;
			AppHost.AppContext.GetMessageBus()?.Send(new NativeHandles.NativeHandleInfo(22), false);
		}
		/// <summary>
		/// The hover slider spans 0 to 2000 and snaps to steps of 50, so the stored time is always
		/// a multiple of 50.
		/// </summary>
		private void ToolbarHoverTimeSlider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e) {
			if (!_isLoaded)
				return;

			ToolbarHoverTimeSlider_UpdateText();
			ToolbarHoverTimeResetButton_UpdateVisibility();
			WindowTop.Settings.Get().ToolBar.HoverTime = (int)ToolbarHoverTimeSlider.Value;
			AppHost.AppContext.GetMessageBus()?.Send(new NativeHandles.NativeHandleInfo(22), false);
		}
		private void SetTopCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!_isLoaded)
				return;

			UpdateToolbarMenuButtons(SetTopCheckbox, ToolbarMenuButtons.SetTop);
		}
		private void ShrinkCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!_isLoaded)
				return;

			UpdateToolbarMenuButtons(ShrinkCheckbox, ToolbarMenuButtons.Shrink);
		}
		private void SetDarkCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!_isLoaded)
				return;

			UpdateToolbarMenuButtons(SetDarkCheckbox, ToolbarMenuButtons.SetDark);
		}
		private void OpacityCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!_isLoaded)
				return;

			UpdateToolbarMenuButtons(OpacityCheckbox, ToolbarMenuButtons.Opacity);
		}
		private void GlassCheckbox_OnToggled(object sender, RoutedEventArgs e) {
			if (!_isLoaded)
				return;

			UpdateToolbarMenuButtons(GlassCheckbox, ToolbarMenuButtons.Glass);
		}
		private void DarkModeUnstableLabel_OnMouseDown(object sender, MouseButtonEventArgs e) {
			AppHost.AppContext.GetNavigator().Navigate(global::Views.ViewKind.ShowDarkModeDescription);
		}
		/// <summary>
		/// Maps the selected item back to a theme, falling back to the default theme for any other
		/// selection.
		/// </summary>
		private void ToolbarThemeCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) {
			if (!_isLoaded)
				return;

			ToolbarThemeType selectedThemeType;
			if (ToolbarFluentBlueThemeItem.IsSelected) {
				selectedThemeType = ToolbarThemeType.FluentBlue;
			} else if (ToolbarFluentWhiteGrayThemeItem.IsSelected) {
				selectedThemeType = ToolbarThemeType.FluentWhiteGray;
			} else if (ToolbarFluentGrayFullThemeItem.IsSelected) {
				selectedThemeType = ToolbarThemeType.FluentGrayFull;
			} else if (ToolbarFluentBluePinkThemeItem.IsSelected) {
				selectedThemeType = ToolbarThemeType.FluentBluePink;
			} else if (ToolbarFluentDarkBorderThemeItem.IsSelected) {
				selectedThemeType = ToolbarThemeType.FluentDarkBorder;
			} else {
				selectedThemeType = ToolbarThemeType.DefaultTheme;
			}

			// The preview always takes the chosen theme and goes hidden for 50 ms before showing
			// again, even without Pro.
			_toolbarWindow?.ToggleToolbarComponentsDesign(selectedThemeType);
			ShowToolBarAfterDelay(50);

			// Only Pro applies the theme to the running toolbar; otherwise the error label shows
			// for any non-default choice. The choice is still stored in settings either way.
			if (AppHost.AppContext.GetLicenseInfo().IsProVersion()) {
				ToolbarThemeNotChangedErrorLabel.Visibility = System.Windows.Visibility.Collapsed;
				WindowManagement.WindowManager.GetToolbarWindow()?.ToggleToolbarComponentsDesign(selectedThemeType);
			} else {
				ToolbarThemeNotChangedErrorLabel.Visibility = (selectedThemeType != ToolbarThemeType.DefaultTheme) ? Visibility.Visible : Visibility.Collapsed;
			}

			WindowTop.Settings.Get().ToolBar.Theme = selectedThemeType;
			AppHost.AppContext.GetMessageBus()?.Post(new NativeHandles.NativeHandleInfo(30));
		}
		/// <summary>
		/// Without Pro the color is not stored and the error label appears; with Pro it is stored
		/// and pushed to the running toolbar's arrow.
		/// </summary>
		private void ArrowColorPicker_OnColorChanged(object sender, System.Windows.RoutedEventArgs e) {
			if (!_isLoaded)
				return;

			if (!AppHost.AppContext.GetLicenseInfo().IsProVersion()) {
				ArrowColorNotChangedErrorLabel.Visibility = System.Windows.Visibility.Visible;
				return;
			}

			WindowTop.Settings.Get().ToolBar.Arrow.Color = new Color(ArrowColorPicker.SelectedColor, true);
			WindowManagement.WindowManager.GetToolbar()?.SetArrowColor(WindowTop.Settings.Get().ToolBar.Arrow.Color);
		}
		private void ResetColorButton_OnClick(object sender, System.Windows.RoutedEventArgs e) {
			// Works without Pro as well: stores the fixed color below, shows it in the picker,
			// hides the error label and updates the running toolbar.
			WindowTop.Settings.Get().ToolBar.Arrow.Color = new Color(40, 160, 20, 255);
			ArrowColorPicker.SelectedColor = WindowTop.Settings.Get().ToolBar.Arrow.Color.AsWindowsMediaColor();
			ArrowColorNotChangedErrorLabel.Visibility = Visibility.Collapsed;

			WindowManagement.WindowManager.GetToolbar()?.SetArrowColor(WindowTop.Settings.Get().ToolBar.Arrow.Color);
		}
		/// <summary>
		/// Left and Right show the side offset row; Center hides it, since only the side placements
		/// use the offset.
		/// </summary>
		private void ArrowPreferredLocationCombobox_OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
			if (!_isLoaded)
				return;

			if (ArrowLeftItem.IsSelected) {
				WindowTop.Settings.Get().ToolBar.Arrow.Placement = ArrowProperties.PlacementOptionType.Left;
				ArrowOffsetDockPanel.Visibility = Visibility.Visible;
			} else if (ArrowRightItem.IsSelected) {
				WindowTop.Settings.Get().ToolBar.Arrow.Placement = ArrowProperties.PlacementOptionType.Right;
				ArrowOffsetDockPanel.Visibility = Visibility.Visible;
			} else { // center
				WindowTop.Settings.Get().ToolBar.Arrow.Placement = ArrowProperties.PlacementOptionType.Center;
				ArrowOffsetDockPanel.Visibility = Visibility.Collapsed;
			}

			AppHost.AppContext.GetMessageBus()?.Send(new NativeHandles.NativeHandleInfo(22), false);
		}
		/// <summary>
		/// Stores the new state; only turning it on calls RefreshOpacityState.
		/// </summary>
		private void ShowToolbarByHoverMinButton_OnToggled(object sender, RoutedEventArgs e) {
			if (!_isLoaded)
				return;

			WindowTop.Settings.Get().ToolBar.ShowOnMinimizeHover = ShowToolbarByHoverMinButton.IsOn;

			if (WindowTop.Settings.Get().ToolBar.ShowOnMinimizeHover) {
				WindowManagement.WindowManager.RefreshOpacityState();
			}
		}

		/// <summary>
		/// Runs from the enable switch: after the wait below, repositioning is requested at
		/// ApplicationIdle priority and the global toolbar is enabled.
		/// </summary>
		private void ApplyMultipleToolbarChanges() {
			// delay for toolbar to be initialized
			Thread.Sleep(250);

			UiThread.UiDispatcher.RunInUiThread2(UpdateToolBarPosition, true, 1000, DispatcherPriority.ApplicationIdle, null);
			WindowManagement.WindowManager.EnableToolbar(true, true);
		}

		/// <summary>
		/// Same wait as ApplyMultipleToolbarChanges but only repositions; used after a menu button
		/// change resizes the preview.
		/// </summary>
		private void ApplyToolbarSizeChanges() {
			// delay for toolbar to be initialized
			Thread.Sleep(250);

			UiThread.UiDispatcher.RunInUiThread2(UpdateToolBarPosition, true, 1000, DispatcherPriority.ApplicationIdle, null);
		}
	}
}
