/*
 * A floating acrylic toolbar that sits above a target window and offers toggle buttons for
 * keep-on-top, opacity, shrink, dark mode and glass effects, each with a hover popup of finer
 * controls. Assigning WindowItem binds the toolbar to a window and copies that window's current
 * modes into the buttons, checkboxes and sliders. ShowToolBar then shows the toolbar and centres
 * it under the Arrow bounds once the dispatcher is idle. It also starts a 500 ms timer that hides
 * the toolbar again when the window moves, is minimized, or the mouse leaves the watched area.
 * Each button's selected state is kept in a private boolean flag and shown by switching between
 * two soft button styles. In preview mode the window becomes a child window seeded from global
 * settings, and clicks only toggle how the buttons look.
 */
using ModernWpf.Controls;
using NLog;
using SourceChord.FluentWPF;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using WindowTop.DataUnits;
using WindowTop.Helpers;
using WindowTop.Managers;
using static WindowTop.Settings;
using WindowTop.UI.Dialogs.Helpers;
using WindowTop.UI.Features.ShrinkBox;
using ToolbarThemeType = WindowTop.Settings.ToolBarType.ToolbarThemeType;
using ToolbarMenuButtons = WindowTop.Settings.ToolBarType.ToolbarMenuButtons;

namespace WindowTop.UI
{
	public partial class WTToolBar : AcrylicWindow
	{
		private static readonly Logger log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Null until SetWindowItem runs; ShowToolBar, AutoHideEvent and the click handlers read it
		/// without a null check, so a window must be assigned before the toolbar is shown.
		/// </summary>
		private WindowItem windowItem;
		/// <summary>
		/// Ticks every 500 ms once started; it is wired to AutoHideEvent only outside preview mode,
		/// started by ShowToolBar and by mouse-leave handlers, and stopped while the mouse is over
		/// the toolbar or a shrink popup.
		/// </summary>
		private readonly DispatcherTimer autoHideTimer;
		public WindowItem WindowItem
		{
			get => windowItem;
			set => SetWindowItem(value);
		}
		/// <summary>
		/// Set true only after the deferred repositioning in ShowToolBar has run, and false in
		/// HideToolBar; OpacitySlider_ValueChanged ignores slider changes while this is false.
		/// </summary>
		public bool IsShown { get; set; }

		/// <summary>
		/// Chooses which hit area AutoHideEvent uses to keep the toolbar open: the arrow band when
		/// true, otherwise the area around the minimize button.
		/// </summary>
		public bool ShowedByArrow { get; set; }

		public IntPtr Hwnd { get; }
		/// <summary>
		/// Arrow bounds are in physical pixels: RePositionToolbar centres the toolbar between
		/// ArrowLeft and ArrowRight, places its top at ArrowBottom, and converts the result to WPF
		/// units.
		/// </summary>
		public double ArrowLeft { get; set; }
		public double ArrowRight { get; set; }
		public double ArrowTop { get; set; }
		public double ArrowBottom { get; set; }
		public void MoveToolbarToToop()
		{
			// HWND_TOPMOST with SWP_NOSIZE, SWP_NOMOVE and SWP_NOACTIVATE puts the toolbar back at
			// the top of the z-order without moving, resizing or focusing it; mode changes call
			// this so the toolbar stays above the window they just changed.
			Win32Native.SetWindowPos(Hwnd, /*HWND_TOPMOST*/ new IntPtr(-1), 0, 0, 0, 0,
				Win32Native.SWP_NOSIZE |
				Win32Native.SWP_NOACTIVATE |
				Win32Native.SWP_NOMOVE
			);
		}
		/// <param name="isPreviewMode">If true, it configure it to try settings, so all the functions will be disabled, also the ui will update to user preferences</param>
		public WTToolBar(bool isPreviewMode = false)
		{
			log.Info("Creating WTToolBar UI");
			InitializeComponent();
			windowItem = null;
			// Only a live toolbar is topmost; the preview instance is embedded as a child window
			// further down and must not float above other windows.
			if (!isPreviewMode)
			{
				Topmost = true;
			}

			this.isPreviewMode = isPreviewMode;
			// EnsureHandle creates the native window before it is ever shown, so the read-only
			// Hwnd is valid at once and the window can be removed from the program switcher
			// straight away.
			Hwnd = new WindowInteropHelper(this).EnsureHandle();
			Win32Wrapper.RemoveWindowFromProgramSwitcher(Hwnd);
			autoHideTimer = new DispatcherTimer
			{
				Interval = TimeSpan.FromMilliseconds(500.0)
			};

			// Preview mode has no auto-hide. It gets the child window style, and its sliders and
			// labels are seeded from the global feature settings because no WindowItem is bound.
			if (!isPreviewMode)
			{
				autoHideTimer.Tick += AutoHideEvent;
			}
			else
			{
				Win32Wrapper.AddWindowStyle(Hwnd, (uint)Win32Native.WindowStyle.WS_CHILD);
				SetOpacityValue(WindowTop.Settings.Values.Features.OpacityMode.OpacityLevel, updateSlider: true);
				GlassSlider_Blur_UpdateText(WindowTop.Settings.Values.Features.GlassMode.BlurLevel);
				GlassSlider_Blur_UpdateSlider(WindowTop.Settings.Values.Features.GlassMode.BlurLevel);
				UpdatePercentageText(WindowTop.Settings.Values.Features.GlassMode.BrightnessLevel, BrightnessLevelPercentage);
				UpdatePercentageSlider(WindowTop.Settings.Values.Features.GlassMode.BrightnessLevel, brightnessSlider);
				UpdatePercentageText(WindowTop.Settings.Values.Features.GlassMode.BackgroundLevel, backgroundLevelPercentage);
				UpdatePercentageSlider(WindowTop.Settings.Values.Features.GlassMode.BackgroundLevel, backgroundSlider);
				darkBackgroundCheckbox.IsChecked = WindowTop.Settings.Values.Features.GlassMode.DarkBackground;
				UpdatePercentageText(WindowTop.Settings.Values.Features.GlassMode.ImagesLevel, imagesLevelPercentage);
				UpdatePercentageSlider(WindowTop.Settings.Values.Features.GlassMode.ImagesLevel, imagesLevelSlider);
				UpdatePercentageText(WindowTop.Settings.Values.Features.GlassMode.TextsLevel, textsLevelPercentage);
				UpdatePercentageSlider(WindowTop.Settings.Values.Features.GlassMode.TextsLevel, textsLevelSlider);
			}

			// Each popup has its own 500 ms one-shot timer: the Tick handler toggles the popup and
			// then stops the timer. The same timer opens the popup after a hover and closes it
			// after the mouse leaves, depending on the popup's state when it fires.
			timerShowOpacityPopup = new DispatcherTimer();
			timerShowOpacityPopup.Tick += delegate
			{
				ShowHideOpacityPopup();
				timerShowOpacityPopup.Stop();
			};
			timerShowOpacityPopup.Interval = TimeSpan.FromMilliseconds(500.0);
			timerShowDarkmodePopup = new DispatcherTimer();
			timerShowDarkmodePopup.Tick += delegate
			{
				ShowHideDarkModePopup();
				timerShowDarkmodePopup.Stop();
			};
			timerShowDarkmodePopup.Interval = TimeSpan.FromMilliseconds(500.0);
			timerShowGlassPopup = new DispatcherTimer();
			timerShowGlassPopup.Tick += delegate
			{
				ShowHideGlassPopup();
				timerShowGlassPopup.Stop();
			};
			timerShowGlassPopup.Interval = TimeSpan.FromMilliseconds(500.0);
			timerShrinkPopup = new DispatcherTimer();
			timerShrinkPopup.Tick += delegate
			{
				ShowHideShrinkPopup();
				timerShrinkPopup.Stop();
			};
			timerShrinkPopup.Interval = TimeSpan.FromMilliseconds(500.0);
			timerShrinkInteractPopup = new DispatcherTimer();
			timerShrinkInteractPopup.Tick += delegate
			{
				ShowHideShrinkInteractPopup();
				timerShrinkInteractPopup.Stop();
			};
			timerShrinkInteractPopup.Interval = TimeSpan.FromMilliseconds(500.0);
			// Called last, after all timers exist, because LoadSettings applies the theme and
			// restyles buttons from the selection flags.
			LoadSettings();
		}

		public void LoadSettings()
		{
			// The chosen theme is used only when the app is activated or in preview mode;
			// otherwise the default theme is forced.
			LoadTheme(App.ActivationManager.IsActivated || isPreviewMode ? WindowTop.Settings.Values.ToolBar.Theme : ToolbarThemeType.DefaultTheme);
			var toolbarMenuModels = WindowTop.Settings.Values.ToolBar.MenuButtons;
			// Every button is collapsed and every show flag cleared first, so only buttons listed
			// in settings become visible and a repeated entry just sets the same button twice. The
			// mouse-interact button is not in the list at all; only ShowToolBar makes it visible.
			shrinkButton.Visibility = shrinkMouseInteractButton.Visibility = setDarkButton.Visibility = setTopButton.Visibility = opacityButton.Visibility = glassButton.Visibility = Visibility.Collapsed;
			showSetTopButton = showOpacityButton = showShrinkButton = showSetDarkButton = showGlassButton = false;
			foreach (var toolbarMenuModel in toolbarMenuModels)
			{
				Button optionButton = null;
				switch (toolbarMenuModel)
				{
					case ToolbarMenuButtons.SetTop:
						optionButton = setTopButton;
						showSetTopButton = true;
						break;
					case ToolbarMenuButtons.Opacity:
						optionButton = opacityButton;
						showOpacityButton = true;
						break;
					case ToolbarMenuButtons.Shrink:
						optionButton = shrinkButton;
						showShrinkButton = true;
						break;
					case ToolbarMenuButtons.SetDark:
						optionButton = setDarkButton;
						showSetDarkButton = true;
						break;
					case ToolbarMenuButtons.Glass:
						// Glass is shown only on an activated install, even when settings list it.
						if (App.ActivationManager.IsActivated)
						{
							optionButton = glassButton;
							showGlassButton = true;
						}
						break;
				}

				if (optionButton != null)
				{
					optionButton.Visibility = Visibility.Visible;
				}
			}

			// Marks the cached width as unknown; RePositionToolbar recomputes it before use.
			xSize = -1;
			LoadHotKeys();
		}

		/// <summary>
		/// Read on each call, so LoadHotKeys always sees the current hotkey settings.
		/// </summary>
		private static HotKeysType HotKeys => Values.HotKeys;

		public void LoadHotKeys()
		{
			SetHotKey(ref shrinkButton, HotKeys.ActiveWinShrink);
			SetHotKey(ref shrinkMouseInteractButton, HotKeys.ActiveShrinkMouseInteract);
			SetHotKey(ref setDarkButton, HotKeys.ActiveWinSetDark);
			SetHotKey(ref setTopButton, HotKeys.ActiveWinSetTop);
			SetHotKey(ref opacityButton, HotKeys.ActiveWinSetOpacity);
			SetHotKey(ref glassButton, HotKeys.ActiveWinSetGlass);
		}

		/// <summary>
		/// Puts the hotkey's text in the button tooltip with a 1000 ms initial delay. The tooltip
		/// is written only when the text differs, so an unchanged hotkey leaves it as it is; a null
		/// hotkey removes any tooltip.
		/// </summary>
		internal static void SetHotKey(ref Button button, HotKey hotKey)
		{
			if (hotKey != null)
			{
				if (button.ToolTip == null || ((string)button.ToolTip) != hotKey.ToString())
				{
					button.ToolTip = hotKey.ToString();
					ToolTipService.SetInitialShowDelay(button, 1000);
				}
			}
			else if (button.ToolTip != null)
			{
				button.ToolTip = null;
			}
		}

		/// <summary>
		/// Pulls every mode of the bound window into the toolbar; each Update method touches a
		/// button style only when its flag differs from the window's state.
		/// </summary>
		private void UpdateUiFromCurrentWindow()
		{
			UpdateShrinkButtonUI();
			UpdateShrinkInteractButtonUI();
			UpdateSetTopButtonUI();
			UpdateSetDarkButtonUI();
			UpdateOpacityButtonUI();
			UpdateGlassButtonUI();
		}

		/// <summary>
		/// The WindowItem setter comes through here, so assigning a window also refreshes the UI at
		/// once.
		/// </summary>
		private void SetWindowItem(WindowItem windowItem)
		{
			this.windowItem = windowItem;
			UpdateUiFromCurrentWindow();
		}

		public void ShowToolBar()
		{
			// A window in shrink mode never gets a toolbar, and a previously expanded options
			// panel is folded back before showing.
			if (windowItem.IsShrinkMode) return;
			if (optionsExpanded) UnExpandOptions();
			this.Visibility = Visibility.Visible;

			UpdateUiFromCurrentWindow();
			// A window that has a shrink parent hides dark and glass. It shows the mouse-interact
			// button only when the shrink manager is in live preview mode. The show flags keep
			// buttons that settings left out from being made visible again.
			if (WindowItem.ShrinkParentWindow != null)
			{
				if (showSetDarkButton && setDarkButton.Visibility != Visibility.Collapsed)
				{
					setDarkButton.Visibility = Visibility.Collapsed;
				}

				if (showGlassButton && glassButton.Visibility != Visibility.Collapsed)
				{
					glassButton.Visibility = Visibility.Collapsed;
				}

				if (WindowItem.ShrinkParentWindow.ShrinkManagerItem?.IsLivePreviewMode ?? false)
				{
					if (shrinkMouseInteractButton.Visibility != Visibility.Visible)
					{
						shrinkMouseInteractButton.Visibility = Visibility.Visible;
					}

					UpdateShrinkInteractButtonUI();
				}
				else if (shrinkMouseInteractButton.Visibility != Visibility.Collapsed)
				{
					shrinkMouseInteractButton.Visibility = Visibility.Collapsed;
				}
			}
			else
			{
				if (showSetDarkButton && setDarkButton.Visibility != Visibility.Visible)
				{
					setDarkButton.Visibility = Visibility.Visible;
				}

				if (showGlassButton && glassButton.Visibility != Visibility.Visible)
				{
					glassButton.Visibility = Visibility.Visible;
				}

				if (shrinkMouseInteractButton.Visibility != Visibility.Collapsed)
				{
					shrinkMouseInteractButton.Visibility = Visibility.Collapsed;
				}

			}

			// Snapshots the mouse and window positions; AutoHideEvent compares against the window
			// snapshot on every tick, and a window move since this point hides the toolbar.
			MoveToolbarToToop();
			autoHideTimer.Start();
			lastMouseXPos = WindowManager.MousePos.X;
			lastMouseYPos = WindowManager.MousePos.Y;
			lastWindowXPos = windowItem.X;
			lastWindowYPos = windowItem.Y;
			// Positioning waits for ApplicationIdle so layout has settled the toolbar's Width
			// after the visibility and button changes; only then is IsShown set and the window
			// notified.
			Dispatcher.InvokeAsync(() =>
			{
				RePositionToolbar();

				IsShown = true;
				WindowItem.OnToolbarShownEvent();
			}, DispatcherPriority.ApplicationIdle);
		}

		public void HideToolBar()
		{
			// Moves the toolbar out to the virtual screen width and height before hiding it.
			this.Left = SystemParameters.VirtualScreenWidth;
			this.Top = SystemParameters.VirtualScreenHeight;
			this.Visibility = Visibility.Hidden;
			IsShown = false;
		}

		/// <summary>
		/// Each tick, the toolbar is kept when the window has not moved since ShowToolBar, is not
		/// minimized, and the mouse is inside the active hit area; the timer is then restarted. An
		/// open opacity, glass or dark popup also keeps it, without a restart. Any other case hides
		/// the toolbar and stops the timer.
		/// </summary>
		private void AutoHideEvent(object sender, EventArgs e)
		{
			if (windowItem.X == lastWindowXPos && windowItem.Y == lastWindowYPos)
			{
				if (!WindowItem.IsMinimized)
				{
					// Mouse movement is measured between consecutive ticks, so the last position
					// is updated before any early return.
					bool movedMouse = lastMouseXPos != WindowManager.MousePos.X || lastMouseYPos != WindowManager.MousePos.Y;
					lastMouseXPos = WindowManager.MousePos.X;
					lastMouseYPos = WindowManager.MousePos.Y;
					if (opacityPopupOpen || glassPopupOpen || showDarkmodePopupOpen) { return; }
					// Arrow case: the mouse must be between ArrowTop and ArrowBottom + 4
					// vertically, and either have moved since the last tick or be within the
					// arrow's horizontal span. With ArrowTop 0 and ArrowBottom 30, a still mouse
					// at y 32 inside the span keeps the toolbar.
					if (ShowedByArrow)
					{
						if ((WindowManager.MousePos.Y >= ArrowTop && WindowManager.MousePos.Y <= ArrowBottom + 4 && (movedMouse || (WindowManager.MousePos.X >= ArrowLeft && WindowManager.MousePos.X <= ArrowRight))))
						{
							autoHideTimer.Stop();
							autoHideTimer.Start();
							return;
						}
					}
					else if (WindowItem.IsMouseAboveMinimizeButton() || (WindowManager.MousePos.X >= ArrowLeft - windowItem.CaptionButtonDefaultWidth / 2 && WindowManager.MousePos.X <= ArrowRight + windowItem.CaptionButtonDefaultWidth / 2 &&
						WindowManager.MousePos.Y >= windowItem.Y && WindowManager.MousePos.Y <= Top * (WpfHelpers.Dpi / 96) + Height * 0.1 * (WpfHelpers.Dpi / 96)))
					{
						// Stop then Start restarts the 500 ms interval from now.
						autoHideTimer.Stop();
						autoHideTimer.Start();
						return;
					}
				}
			}

			HideToolBar();
			autoHideTimer.Stop();
		}

		#region MouseLeftToolbar
		/// <summary>
		/// The toolbar never hides while the mouse is over it; leaving restarts the countdown.
		/// </summary>
		private void OnMouseEnter(object sender, MouseEventArgs e)
		{
			if (isPreviewMode)
			{
				return;
			}
			autoHideTimer.Stop();
		}
		private void OnMouseLeave(object sender, MouseEventArgs e)
		{
			if (isPreviewMode)
			{
				return;
			}

			autoHideTimer.Start();
		}
		#endregion
		#region Theme
		/// <summary>
		/// Maps each theme to a style resource, with any other value falling back to DefaultTheme.
		/// The null check catches a resource that is not a Style.
		/// </summary>
		public void LoadTheme(ToolbarThemeType toolbarTheme)
		{
			Style style = null;
			switch (toolbarTheme)
			{
				case ToolbarThemeType.FluentBlue:
					style = FindResource("FluentBlueTheme") as Style;
					break;
				case ToolbarThemeType.FluentWhiteGray:
					style = FindResource("FluentWhiteGray") as Style;
					break;
				case ToolbarThemeType.FluentGrayFull:
					style = FindResource("FluentGrayFull") as Style;
					break;
				case ToolbarThemeType.FluentBluePink:
					style = FindResource("FluentBluePink_English") as Style;
					break;
				case ToolbarThemeType.FluentDarkBorder:
					style = FindResource("FluentDarkBorder_English") as Style;
					break;
				default:
					style = FindResource("DefaultTheme") as Style;
					break;
			}

			if (style == null)
			{
				log.Error("Failed to load the theme. The resource not found.");
				return;
			}

			if (style != this.Style)
			{
				this.Style = style;
			}
			else
			{
				log.Info("The theme is already in use");
			}

			// The soft button styles are looked up again after the window style may have changed.
			// Only when either one differs are all six buttons restyled, each from its current
			// selection flag.
			var softStyle = FindResource("SoftButtonStyle") as Style;
			var softSelectedStyle = FindResource("SoftSelectedButtonStyle") as Style;
			if (this.softButtonStyle != softStyle || this.softSelectedButtonStyle != softSelectedStyle)
			{
				this.softButtonStyle = softStyle;
				this.softSelectedButtonStyle = softSelectedStyle;
				SetButtonSelectedStyle(shrinkButton, setShrinkButtonSelected);
				SetButtonSelectedStyle(shrinkMouseInteractButton, setShrinkMouseInteractButtonSelected);
				SetButtonSelectedStyle(setTopButton, setTopButtonSelected);
				SetButtonSelectedStyle(setDarkButton, setDarkButtonSelected);
				SetButtonSelectedStyle(opacityButton, setOpacityButtonSelected);
				SetButtonSelectedStyle(glassButton, setGlassButtonSelected);
			}
		}
		#endregion
		#region Shrink
		/// <summary>
		/// Delay timers for the shrink and mouse-interact popups, created in the constructor with
		/// the same 500 ms one-shot pattern as the other popups.
		/// </summary>
		private readonly DispatcherTimer timerShrinkPopup;
		private readonly DispatcherTimer timerShrinkInteractPopup;
		private Style softButtonStyle;
		private Style softSelectedButtonStyle;
		/// <summary>
		/// These flags hold each button's selection state. The click handlers read them to decide
		/// the toggle direction, and SetButtonSelectedStyle shows them visually.
		/// </summary>
		private bool setShrinkButtonSelected = false, setShrinkMouseInteractButtonSelected = false, setTopButtonSelected = false, setDarkButtonSelected = false, setOpacityButtonSelected = false, setGlassButtonSelected = false;

		/// <summary>
		/// Mirror the popups' IsOpen after each toggle.
		/// </summary>
		private bool shrinkPopupOpen = false;
		private bool shrinkInteractPopupOpen = false;
		/// <summary>
		/// Only swaps styles, skipping the assignment when the style is already right. It does not
		/// touch the selection flags, so callers must keep the flag and the style in step
		/// themselves.
		/// </summary>
		private void SetButtonSelectedStyle(Button button, bool enable)
		{
			var newStyle = enable ? this.softSelectedButtonStyle : this.softButtonStyle;
			if (button.Style == newStyle) return;
			button.Style = newStyle;
		}
		/// <summary>
		/// Changes the flag and the style together, and does nothing when the state is unchanged;
		/// the mode handlers use it to deselect dark when another mode takes over.
		/// </summary>
		public void EnableSetDarkButton(bool enable)
		{
			if (setDarkButtonSelected == enable) return;
			setDarkButtonSelected = enable;
			SetButtonSelectedStyle(setDarkButton, enable);
		}
		private void UpdateShrinkButtonUI()
		{
			// The shrink button counts as selected whenever the window has a shrink parent; the
			// auto-move checkbox is synced only in that case.
			bool stateEnabled = windowItem.ShrinkParentWindow != null;
			if (setShrinkButtonSelected != stateEnabled)
			{
				setShrinkButtonSelected = stateEnabled;
				SetButtonSelectedStyle(shrinkButton, setShrinkButtonSelected);
			}
			if (WindowItem.ShrinkParentWindow != null)
			{
				shrinkAutoMoveCheckbox.IsChecked = WindowItem.ShrinkParentWindow.ShrinkManagerItem.IsAutoMoveEnabled;
			}
		}
		private void UpdateShrinkInteractButtonUI()
		{
			// With no shrink parent, mouse interact and smart drag both read as off.
			bool stateEnabled = windowItem.ShrinkParentWindow?.ShrinkManagerItem.IsMouseInteract ?? false;
			if (setShrinkMouseInteractButtonSelected != stateEnabled)
			{
				setShrinkMouseInteractButtonSelected = stateEnabled;
				SetButtonSelectedStyle(shrinkMouseInteractButton, setShrinkMouseInteractButtonSelected);
			}

			shrinkSmartDragCheckbox.IsChecked = windowItem.ShrinkParentWindow?.ShrinkManagerItem.IsEnableSmartDrag ?? false;
		}

		private void ShrinkButton_Click(object sender, RoutedEventArgs e)
		{
			// In preview mode the click only flips the look.
			if (isPreviewMode)
			{
				setShrinkButtonSelected = !setShrinkButtonSelected;
				SetButtonSelectedStyle(shrinkButton, setShrinkButtonSelected);
				return;
			}

			// Shrinking is asynchronous: on success the toolbar is hidden on the UI thread after a
			// 500 ms sleep that blocks that thread, and errors are only logged. Un-shrinking hides
			// it at once. The button flag is left alone here and is resynced by
			// UpdateShrinkButtonUI.
			if (windowItem.ShrinkParentWindow == null)
			{
				windowItem.ShrinkWindow(delegate
				{
					WpfHelpers.RunInUiThread(delegate
					{
						Thread.Sleep(500);
						HideToolBar();
					});
				}, delegate (string error)
				{
					log.Error(error);
				});
			}
			else
			{
				windowItem.ShrinkParentWindow.UnShrinkWindow();
				HideToolBar();
			}
		}
		private void ShrinkMouseInteractButton_Click(object sender, RoutedEventArgs e)
		{
			// The flag and style change only inside the manager's callback, so the button tracks
			// the confirmed state; with no shrink parent the click does nothing.
			if (setShrinkMouseInteractButtonSelected)
			{
				windowItem.ShrinkParentWindow?.ShrinkManagerItem?.DisableMouseInteract(delegate
				{
					SetButtonSelectedStyle(shrinkMouseInteractButton, false);
					setShrinkMouseInteractButtonSelected = false;
				});
			}
			else
			{
				windowItem.ShrinkParentWindow?.ShrinkManagerItem?.EnableMouseInteract(delegate
				{
					SetButtonSelectedStyle(shrinkMouseInteractButton, true);
					setShrinkMouseInteractButtonSelected = true;
				});
			}
		}
		private void ShrinkAutoMoveCheckbox_Click(object sender, RoutedEventArgs e)
		{
			if (WindowItem.ShrinkParentWindow == null)
			{
				return;
			}

			// Auto-move needs activation; otherwise the not-activated dialog is shown and the
			// click is marked handled.
			if (!App.ActivationManager.IsActivated)
			{
				YesNoDialog.ShowNotActivatedYesNoDialog();
				e.Handled = true;
			}
			else if (shrinkAutoMoveCheckbox.IsChecked == true)
			{
				WindowItem.ShrinkParentWindow.ShrinkManagerItem.EnableAutoPosition();
			}
			else
			{
				WindowItem.ShrinkParentWindow.ShrinkManagerItem.DisableAutoPosition();
			}
		}

		/// <summary>
		/// While the mouse is over the shrink popup both its close timer and auto-hide are held;
		/// leaving restarts both, so the popup closes and the toolbar hides unless the mouse comes
		/// back.
		/// </summary>
		private void ShrinkPopup_MouseLeave(object sender, MouseEventArgs e)
		{
			timerShrinkPopup.Start();
			autoHideTimer.Start();
		}
		private void ShrinkPopup_MouseEnter(object sender, MouseEventArgs e)
		{
			timerShrinkPopup.Stop();
			autoHideTimer.Stop();
		}

		/// <summary>
		/// Hover popups exist only for shrunk windows. Entering starts the open delay; leaving
		/// before it fires stops the timer, so a 300 ms pass over the button never opens the popup,
		/// while leaving with the popup open starts the close delay.
		/// </summary>
		private void ShrinkButton_OnMouseEnter(object sender, MouseEventArgs e)
		{
			if (WindowItem?.ShrinkParentWindow == null) return;
			if (shrinkPopup.IsOpen) { return; }
			timerShrinkPopup.Start();
		}
		private void ShrinkButton_OnMouseLeave(object sender, MouseEventArgs e)
		{
			if (WindowItem?.ShrinkParentWindow == null) return;
			if (shrinkPopup.IsOpen)
			{
				timerShrinkPopup.Start();
			}
			else timerShrinkPopup.Stop();
		}

		private void ShowHideShrinkPopup()
		{
			// The alignment helper gets the state the popup is about to take, before IsOpen flips.
			WpfHelperHacks.SetAlignment(!shrinkPopup.IsOpen);
			shrinkPopup.IsOpen = !shrinkPopup.IsOpen;
			shrinkPopupOpen = shrinkPopup.IsOpen;
			timerShrinkPopup.Stop();
		}

		private void ShowHideShrinkInteractPopup()
		{
			WpfHelperHacks.SetAlignment(!interactPopup.IsOpen);
			interactPopup.IsOpen = !interactPopup.IsOpen;
			shrinkInteractPopupOpen = interactPopup.IsOpen;
			timerShrinkInteractPopup.Stop();
		}
		#endregion
		#region DarkMode
		private void SetDarkButton_OnMouseEnter(object sender, MouseEventArgs e)
		{
			// Same hover-delay pattern as the shrink button, but with no shrink-parent condition.
			if (darkModePopup.IsOpen) { return; }
			timerShowDarkmodePopup.Start();
		}

		private void SetDarkButton_OnMouseLeave(object sender, MouseEventArgs e)
		{
			if (darkModePopup.IsOpen)
			{
				timerShowDarkmodePopup.Start();
			}
			else timerShowDarkmodePopup.Stop();
		}

		private void ShowHideDarkModePopup()
		{
			WpfHelperHacks.SetAlignment(!darkModePopup.IsOpen);
			darkModePopup.IsOpen = !darkModePopup.IsOpen;
			showDarkmodePopupOpen = darkModePopup.IsOpen;
			timerShowDarkmodePopup.Stop();
		}

		private void DarkModePopup_OnMouseEnter(object sender, MouseEventArgs e)
		{
			timerShowDarkmodePopup.Stop();
		}

		private void DarkModePopup_OnMouseLeave(object sender, MouseEventArgs e)
		{
			timerShowDarkmodePopup.Start();
		}

		private void UpdateSetDarkButtonUI()
		{
			// Dark mode state and image filtering are read from the window each time the toolbar
			// refreshes.
			EnableSetDarkButton(windowItem.IsDarkMode);
			darkModeFilterImagesCheckbox.IsChecked = WindowItem.DarkModeFilterImages;
		}

		/// <summary>
		/// When the "Set dark" button is clicked, this event change the selected button apperarance, and then change the selected window colours.
		/// </summary>
		private void SetDarkButton_Click(object sender, RoutedEventArgs e)
		{
			if (isPreviewMode)
			{
				setDarkButtonSelected = !setDarkButtonSelected;
				SetButtonSelectedStyle(setDarkButton, setDarkButtonSelected);
				return;
			}

			// The button is selected before the asynchronous call. Success deselects opacity and
			// glass, which the toolbar treats as exclusive with dark mode, and raises the toolbar
			// again; failure reverts the selection on the UI thread.
			if (!setDarkButtonSelected)
			{
				EnableSetDarkButton(true);
				windowItem.EnableDarkMode(delegate
				{
					WpfHelpers.RunInUiThread(delegate
					{
						EnableOpacityButton(false);
						EnableGlassButton(false);
						this.MoveToolbarToToop();
					});
				}, delegate
				{
					WpfHelpers.RunInUiThread(delegate
					{
						EnableSetDarkButton(false);
					});
				}, true);
			}
			else
			{
				EnableSetDarkButton(false);
				windowItem.DisableDarkMode(null, true);
			}
		}
		#endregion
		#region Opacity
		/// <summary>
		/// Popup timers for the opacity, dark mode and glass popups.
		/// </summary>
		private readonly DispatcherTimer timerShowOpacityPopup;
		private readonly DispatcherTimer timerShowDarkmodePopup;
		private readonly DispatcherTimer timerShowGlassPopup;

		/// <summary>
		/// AutoHideEvent keeps the toolbar open while any of these three is true, and the glass
		/// handlers ignore control changes unless glassPopupOpen is true.
		/// </summary>
		private bool opacityPopupOpen = false;
		private bool showDarkmodePopupOpen = false;
		private bool glassPopupOpen = false;

		private void SetOpacityValue(byte level, bool updateSlider)
		{
			// Maps the 0-255 level to a percentage label and a 0-1 slider: level 128 gives
			// round(50.2) = 50% and a slider value of about 0.502. The slider's own handler passes
			// false to avoid writing the slider back.
			int percentage = (int)Math.Round(((double)level) / 255.0 * 100.0);
			this.opacitySliderLabel.Text = percentage.ToString() + "%";
			if (!updateSlider) return;
			this.opacitySlider.Value = ((double)level) / 255.0;
		}
		private void EnableOpacityButton(bool enable)
		{
			if (setOpacityButtonSelected == enable) return;
			setOpacityButtonSelected = enable;
			SetButtonSelectedStyle(opacityButton, enable);
		}
		private void OnOpacityCheckboxesChanged()
		{
			// Click-through and opacity-on-mouse-away exclude each other: checking one disables
			// the other, and clicking through wins if both are checked. Both are re-enabled only
			// when neither is checked.
			if (opacityClickThroughCheckbox.IsChecked == true)
			{
				opacityOnMouseAwayCheckbox.IsEnabled = false;
			}
			else if (opacityOnMouseAwayCheckbox.IsChecked == true)
			{
				opacityClickThroughCheckbox.IsEnabled = false;
			}
			else opacityOnMouseAwayCheckbox.IsEnabled = opacityClickThroughCheckbox.IsEnabled = true;
		}
		private void UpdateOpacityButtonUI()
		{
			EnableOpacityButton(windowItem.IsOpacityMode);
			if (opacityClickThroughCheckbox.IsChecked != windowItem.IsClickThrough) opacityClickThroughCheckbox.IsChecked = windowItem.IsClickThrough;
			if (opacityOnMouseAwayCheckbox.IsChecked != windowItem.IsOpacityWhenMouseAway) opacityOnMouseAwayCheckbox.IsChecked = windowItem.IsOpacityWhenMouseAway;
			OnOpacityCheckboxesChanged();
			// A fully opaque window (255) shows the default level from settings instead of 100%.
			if (windowItem.OpacityLevel < 255)
			{
				SetOpacityValue(windowItem.OpacityLevel, true);
			}
			else SetOpacityValue(WindowTop.Settings.Values.Features.OpacityMode.OpacityLevel, updateSlider: true);
		}
		private void OpacityButton_Click(object sender, RoutedEventArgs e)
		{
			if (isPreviewMode)
			{
				setOpacityButtonSelected = !setOpacityButtonSelected;
				SetButtonSelectedStyle(opacityButton, setOpacityButtonSelected);
				return;
			}
			// Same optimistic pattern as dark mode: selected first, with success clearing dark and
			// glass and failure reverting.
			if (!setOpacityButtonSelected)
			{
				EnableOpacityButton(true);
				windowItem.EnableOpacity(delegate
				{
					WpfHelpers.RunInUiThread(delegate
					{
						EnableSetDarkButton(false);
						EnableGlassButton(false);
						this.MoveToolbarToToop();
					});
				}, delegate
				{
					WpfHelpers.RunInUiThread(delegate
					{
						EnableOpacityButton(false);
					});
				});
			}
			else
			{
				EnableOpacityButton(false);
				windowItem.DisableOpacity(null, true);
			}
		}
		private void OpacityButton_MouseEnter(object sender, MouseEventArgs e)
		{
			if (opacityPopup.IsOpen) { return; }
			timerShowOpacityPopup.Start();
		}
		private void OpacityButton_MouseLeave(object sender, MouseEventArgs e)
		{
			if (opacityPopup.IsOpen)
			{
				timerShowOpacityPopup.Start();
			}
			else timerShowOpacityPopup.Stop();
		}

		private void ShowHideOpacityPopup()
		{
			// The Tick handler stops the timer after this toggle, so this method does not stop it
			// itself.
			WpfHelperHacks.SetAlignment(!opacityPopup.IsOpen);
			opacityPopup.IsOpen = !opacityPopup.IsOpen;
			opacityPopupOpen = opacityPopup.IsOpen;
		}
		private void OpacityPopup_MouseLeave(object sender, MouseEventArgs e)
		{
			timerShowOpacityPopup.Start();
		}
		private void OpacityPopup_MouseEnter(object sender, MouseEventArgs e)
		{
			timerShowOpacityPopup.Stop();
		}
		private void OpacitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// Ignored until a window is bound and the toolbar is shown, so values written while
			// refreshing the UI are not sent back to the window.
			if (windowItem == null || !this.IsShown) return;
			// The level is truncated: a slider at 0.5 gives 127. Only 1.0 gives 255, which counts
			// as opaque and deselects the button; any change also deselects glass and dark.
			byte level = (byte)(this.opacitySlider.Value * 255);
			bool stateEnabled = level < 255;
			SetOpacityValue(level, updateSlider: false);
			SetButtonSelectedStyle(opacityButton, stateEnabled);
			setOpacityButtonSelected = stateEnabled;
			if (this.setGlassButtonSelected)
			{
				EnableGlassButton(false);
			}

			if (this.setDarkButtonSelected)
			{
				EnableSetDarkButton(false);
			}

			this.windowItem?.SetOpacityLevel(level);
		}

		private void DisableOpacityWhenAboveCheckbox_Click(object sender, RoutedEventArgs e)
		{
			if (!isPreviewMode && windowItem != null)
			{
				// Checking mouse-away selects the opacity button, but unchecking leaves its style
				// as it is.
				windowItem.SetOpacityWhenMouseAway(opacityOnMouseAwayCheckbox.IsChecked == true);
				if (opacityOnMouseAwayCheckbox.IsChecked == true)
				{
					SetButtonSelectedStyle(opacityButton, true);
				}
			}

			OnOpacityCheckboxesChanged();
		}
		private void ClickThroughCheckbox_Click(object sender, RoutedEventArgs e)
		{
			bool isChecked = opacityClickThroughCheckbox.IsChecked == true;
			// Preview mode only updates the checkbox enabling.
			if (isPreviewMode)
			{
				opacityClickThroughCheckbox.IsChecked = isChecked;
				OnOpacityCheckboxesChanged();
				return;
			}
			if (isChecked)
			{
				// On success the toolbar held by WindowManager.ToolBarMenu is raised before the UI
				// marshal, and then the styles are set: opacity and set-top selected, glass and
				// dark not. Only styles change here, not the selection flags. On failure the
				// checkbox is unchecked.
				windowItem.OpacitySetClickThrough(true, delegate
				{
					WindowManager.ToolBarMenu.MoveToolbarToToop();
					WpfHelpers.RunInUiThread(delegate
					{
						opacityClickThroughCheckbox.IsChecked = true;
						SetButtonSelectedStyle(opacityButton, true);
						SetButtonSelectedStyle(setTopButton, true);
						SetButtonSelectedStyle(glassButton, false);
						SetButtonSelectedStyle(setDarkButton, false);
						this.MoveToolbarToToop();

						//toggling ui popup, so the change reflect in the popup object
						opacityPopup.IsOpen = false;
						opacityPopup.IsOpen = true;
						OnOpacityCheckboxesChanged();
					});
				}, delegate
				{
					opacityClickThroughCheckbox.IsChecked = false;
					WpfHelpers.RunInUiThread(OnOpacityCheckboxesChanged);
				});
			}
			else
			{
				windowItem.OpacitySetClickThrough(false);
				opacityClickThroughCheckbox.IsChecked = false;
				OnOpacityCheckboxesChanged();
			}
		}
		#endregion
		#region setTop
		private void UpdateSetTopButtonUI()
		{
			// The style is touched only when the window's top state differs from the flag.
			if (setTopButtonSelected != windowItem.IsSetTopMode)
			{
				setTopButtonSelected = windowItem.IsSetTopMode;
				SetButtonSelectedStyle(setTopButton, setTopButtonSelected);
			}
		}
		private void SetTopButton_Click(object sender, RoutedEventArgs e)
		{
			if (isPreviewMode)
			{
				setTopButtonSelected = !setTopButtonSelected;
				SetButtonSelectedStyle(setTopButton, setTopButtonSelected);
				return;
			}
			// The flag follows the click only when SetTop reports success; a failure leaves both
			// flag and style unchanged.
			bool stateEnabled = !setTopButtonSelected;
			bool okay = windowItem.SetTop(stateEnabled, true);
			if (!okay) return;
			setTopButtonSelected = stateEnabled;
			SetButtonSelectedStyle(setTopButton, setTopButtonSelected);
			WindowManager.ToolBarMenu.MoveToolbarToToop();
		}
		#endregion
		#region Glass
		public void UpdateGlassButtonUI()
		{
			if (setGlassButtonSelected != windowItem.IsGlassMode)
			{
				setGlassButtonSelected = windowItem.IsGlassMode;
				this.SetButtonSelectedStyle(glassButton, setGlassButtonSelected);
			}
			// These writes raise the sliders' ValueChanged events, but the glass handlers return
			// early while the glass popup is closed, so refreshing does not push values back to
			// the window.
			this.GlassSlider_Blur_UpdateText(windowItem.GlassBlurLevel);
			this.GlassSlider_Blur_UpdateSlider(windowItem.GlassBlurLevel);
			this.UpdatePercentageText(windowItem.GlassBrightnessLevel, BrightnessLevelPercentage);
			this.UpdatePercentageSlider(windowItem.GlassBrightnessLevel, this.brightnessSlider);
			this.UpdatePercentageText(windowItem.GlassBackgroundLevel, backgroundLevelPercentage);
			this.UpdatePercentageSlider(windowItem.GlassBackgroundLevel, this.backgroundSlider);
			this.darkBackgroundCheckbox.IsChecked = windowItem.GlassIsDarkBackground;
			this.UpdatePercentageText(windowItem.GlassImagesLevel, imagesLevelPercentage);
			this.UpdatePercentageSlider(windowItem.GlassImagesLevel, imagesLevelSlider);
			this.UpdatePercentageText(windowItem.GlassTextsLevel, textsLevelPercentage);
			this.UpdatePercentageSlider(windowItem.GlassTextsLevel, textsLevelSlider);
			// The filter-images controls are visible only while filtering is on.
			if (windowItem.GlassModeFilterImages)
			{
				this.filterImagesCheckbox.IsChecked = true;
				this.FilterImagesContainer.Visibility = Visibility.Visible;
			}
			else
			{
				this.filterImagesCheckbox.IsChecked = false;
				this.FilterImagesContainer.Visibility = Visibility.Collapsed;
			}
		}
		public void EnableGlassButton(bool enable)
		{
			if (setGlassButtonSelected == enable) return;
			setGlassButtonSelected = enable;
			SetButtonSelectedStyle(glassButton, enable);
		}

		private void GlassButton_Click(object sender, RoutedEventArgs e)
		{
			if (isPreviewMode)
			{
				setGlassButtonSelected = !setGlassButtonSelected;
				SetButtonSelectedStyle(this.glassButton, setGlassButtonSelected);
				return;
			}
			// Same optimistic pattern: selected first, with success clearing dark and opacity and
			// failure reverting.
			if (!setGlassButtonSelected)
			{
				EnableGlassButton(true);
				windowItem.EnableGlassMode(delegate
				{
					WpfHelpers.RunInUiThread(delegate
					{
						EnableSetDarkButton(false);
						EnableOpacityButton(false);
						this.MoveToolbarToToop();
					});
				}, delegate
				{
					WpfHelpers.RunInUiThread(delegate
					{
						EnableGlassButton(false);
					});
				});
			}
			else
			{
				EnableGlassButton(false);
				windowItem.DisableGlassMode(null, true);
			}
		}
		private void ShowHideGlassPopup()
		{
			WpfHelperHacks.SetAlignment(!glassPopup.IsOpen);
			glassPopup.IsOpen = !glassPopup.IsOpen;
			glassPopupOpen = glassPopup.IsOpen;
			timerShowGlassPopup.Stop();
		}
		private void GlassPopup_MouseEnter(object sender, MouseEventArgs e)
		{
			timerShowGlassPopup.Stop();
		}
		private void GlassPopup_MouseLeave(object sender, MouseEventArgs e)
		{
			timerShowGlassPopup.Start();
		}
		private void GlassButton_MouseEnter(object sender, MouseEventArgs e)
		{
			if (glassPopup.IsOpen) { return; }
			timerShowGlassPopup.Start();
		}
		private void GlassButton_MouseLeave(object sender, MouseEventArgs e)
		{
			if (glassPopup.IsOpen)
			{
				timerShowGlassPopup.Start();
			}
			else { timerShowGlassPopup.Stop(); }
		}
		private void GlassSlider_Blur_UpdateText(int blurLevel)
		{
			// Blur levels 0, 1 and 2 get translated labels; any other value leaves the previous
			// text in place.
			switch (blurLevel)
			{
				case 0:
					this.blurLevelPercentage.Text = Unclassified.TxLib.Tx.T("Disabled");
					break;
				case 1:
					this.blurLevelPercentage.Text = Unclassified.TxLib.Tx.T("Medium");
					break;
				case 2:
					this.blurLevelPercentage.Text = Unclassified.TxLib.Tx.T("High");
					break;
				default:
					break;
			}
		}

		private void GlassSlider_Blur_UpdateSlider(int blurLevel)
		{
			this.glassSlider.Value = blurLevel;
		}
		private void GlassSlider_Blur_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// When the popup is not open it won't call update
			if (!glassPopupOpen) return;
			EnableGlassButton(true);
			// The cast truncates the slider value to a whole blur level.
			int value = (int)glassSlider.Value;
			GlassSlider_Blur_UpdateText(value);
			windowItem?.GlassSetBlur(value);
		}
		/// <summary>
		/// Glass levels are fractions, shown as percentages and stored on sliders in tenths: 0.35
		/// shows "35%" and sets the slider to 3.5, and the handlers divide by 10 to get 0.35 back.
		/// </summary>
		private void UpdatePercentageText(double value, TextBlock textBlock)
		{
			textBlock.Text = Math.Round(value * 100.0).ToString() + "%";
		}
		private void UpdatePercentageSlider(double value, Slider slider)
		{
			slider.Value = value * 10;
		}
		private void BrightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			//When it's not open it won't call update
			if (!glassPopupOpen) return;
			EnableGlassButton(true);
			double value = brightnessSlider.Value / 10;
			UpdatePercentageText(value, BrightnessLevelPercentage);
			if (windowItem == null) return;
			// With glass already on, only the brightness is changed. Otherwise glass mode is
			// turned on first, and its callback rereads the slider so the latest value is applied.
			if (windowItem.IsGlassMode)
			{
				windowItem.GlassSetBrightness(value);
			}
			else
			{
				windowItem.EnableGlassMode(delegate
				{
					WpfHelpers.RunInUiThread(delegate
					{
						windowItem.GlassSetBrightness(brightnessSlider.Value / 10);
					});
				}, null, false, true);
			}
		}
		private void BackgroundSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			//When it's not open it won't call update
			if (!glassPopupOpen) return;
			// Same flow as brightness, applied to the background level.
			this.EnableGlassButton(true);
			double value = this.backgroundSlider.Value / 10;
			UpdatePercentageText(value, backgroundLevelPercentage);
			if (windowItem == null) return;
			if (windowItem.IsGlassMode)
			{
				windowItem.GlassSetBackground(value);
			}
			else
			{
				windowItem.EnableGlassMode(delegate
				{
					WpfHelpers.RunInUiThread(delegate
					{
						windowItem.GlassSetBackground(backgroundSlider.Value / 10);
					});
				}, null, false, true);
			}
		}
		private void DarkBackgroundCheckbox_Click(object sender, RoutedEventArgs e)
		{
			// Ignored unless the glass popup is open; the checkbox state is sent as a plain bool.
			if (!glassPopupOpen) return;
			this.EnableGlassButton(true);
			windowItem?.GlassSetDarkBackground(this.darkBackgroundCheckbox.IsChecked.Value);
		}

		private void ImagesLevelSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			//When it's not open it won't call update
			if (!glassPopupOpen) return;
			// Same flow as brightness, applied to the image level.
			EnableGlassButton(true);
			double value = imagesLevelSlider.Value / 10;
			UpdatePercentageText(value, imagesLevelPercentage);
			if (windowItem == null) return;
			if (windowItem.IsGlassMode)
			{
				windowItem.GlassSetImageLevel(value);
			}
			else
			{
				windowItem.EnableGlassMode(delegate
				{
					WpfHelpers.RunInUiThread(delegate
					{
						windowItem.GlassSetImageLevel(imagesLevelSlider.Value / 10);
					});
				}, null, false, true);
			}
		}
		private void TextsLevelSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			//When it's not open it won't call update
			if (!glassPopupOpen) return;
			// Same flow as brightness, applied to the text level.
			EnableGlassButton(true);
			double value = this.textsLevelSlider.Value / 10;
			UpdatePercentageText(value, textsLevelPercentage);
			if (windowItem == null) return;
			if (windowItem.IsGlassMode)
			{
				windowItem.GlassSetTextLevel(value);
			}
			else
			{
				windowItem.EnableGlassMode(delegate
				{
					WpfHelpers.RunInUiThread(delegate
					{
						windowItem.GlassSetTextLevel(textsLevelSlider.Value / 10);
					});
				}, null, false, true);
			}
		}
		#endregion
		#region ShrinkMouseInteract

		private void ShrinkMouseInteractButton_OnMouseEnter(object sender, MouseEventArgs e)
		{
			// Same hover-delay pattern as the shrink button, for the mouse-interact popup.
			if (WindowItem?.ShrinkParentWindow == null) return;
			if (interactPopup.IsOpen) { return; }
			timerShrinkInteractPopup.Start();
		}

		private void ShrinkMouseInteractButton_OnMouseLeave(object sender, MouseEventArgs e)
		{
			if (WindowItem?.ShrinkParentWindow == null) return;
			if (interactPopup.IsOpen)
			{
				timerShrinkInteractPopup.Start();
			}
			else timerShrinkInteractPopup.Stop();
		}

		private void InteractPopup_MouseLeave(object sender, MouseEventArgs e)
		{
			// Leaving the interact popup restarts both its close delay and auto-hide.
			timerShrinkInteractPopup.Start();
			autoHideTimer.Start();
		}

		private void ShrinkSmartDragCheckbox_Click(object sender, RoutedEventArgs e)
		{
			// Smart drag can be changed only while the window is shrunk.
			var shrinkManagerItem = windowItem.ShrinkParentWindow?.ShrinkManagerItem;
			if (shrinkManagerItem == null) return;
			if (shrinkSmartDragCheckbox.IsChecked == true)
			{
				shrinkManagerItem.EnableMouseInteractSmartDrag();
			}
			else
			{
				shrinkManagerItem.DisableMouseInteractSmartDrag();
			}
		}
		private void InteractPopup_MouseEnter(object sender, MouseEventArgs e)
		{
			timerShrinkInteractPopup.Stop();
			autoHideTimer.Stop();
		}
		#endregion

		private void DarkModeFilterImagesCheckbox_OnClick(object sender, RoutedEventArgs e)
		{
			log.Info("Enable/Disable dark mode filter images event");
			// Ignored unless the dark mode popup is open.
			if (!showDarkmodePopupOpen)
			{
				return;
			}
			if (darkModeFilterImagesCheckbox.IsChecked == true)
			{
				// Turning image filtering on needs activation; otherwise the box is unchecked
				// again and the dialog shown. Checking selects the dark button and unchecking
				// deselects it.
				if (!App.ActivationManager.IsActivated)
				{
					darkModeFilterImagesCheckbox.IsChecked = false;
					YesNoDialog.ShowNotActivatedYesNoDialog();
				}
				else
				{
					EnableSetDarkButton(true);
					windowItem?.DarkModeSetFilterImages(true);
				}
			}
			else
			{
				EnableSetDarkButton(false);
				windowItem?.DarkModeSetFilterImages(false);
			}
		}

		private void FilterImagesCheckbox_OnClick(object sender, RoutedEventArgs e)
		{
			// Ignored unless the glass popup is open and a window is bound; the extra image
			// controls follow the checkbox.
			if (!glassPopupOpen) return;
			if (windowItem == null) return;
			windowItem.GlassModeSetFilterImages(filterImagesCheckbox.IsChecked == true);
			if (filterImagesCheckbox.IsChecked == true)
			{
				this.FilterImagesContainer.Visibility = Visibility.Visible;
			}
			else
			{
				this.FilterImagesContainer.Visibility = Visibility.Collapsed;
			}
		}
		#region Resize and move toolbar
		private void RePositionToolbar()
		{
			// Centres the toolbar under the arrow: with ArrowLeft 1000, ArrowRight 1040 and a
			// width of 300, 1020 - 150 = 870. It is then clamped to the monitor work area: with
			// the arrow at 1880-1920 and Right 1920, 1750 + 300 > 1920, so it moves to 1620.
			xSize = WpfHelpers.DpiXConvertToReal(this.Width);
			int xPosCenter = (int)(ArrowLeft + ((ArrowRight - ArrowLeft) / 2.0) - xSize / 2f);
			if (WindowItem != null && this.WindowItem.Monitor != IntPtr.Zero)
			{
				if (xPosCenter < this.WindowItem.MonitorInfo.rcWork.Left)
				{
					xPosCenter = this.WindowItem.MonitorInfo.rcWork.Left;
				}
				else if (xPosCenter + xSize > this.WindowItem.MonitorInfo.rcWork.Right)
				{
					xPosCenter = (int)((this.WindowItem.MonitorInfo.rcWork.Right) - xSize);
				}
			}
			this.Left = WpfHelpers.DpiXConvertToVirtual(xPosCenter);
			this.Top = WpfHelpers.DpiXConvertToVirtual(ArrowBottom);
		}
		/// <summary>
		/// Toolbar width in physical pixels; -1 means not yet measured.
		/// </summary>
		private double xSize = -1;

		private void WTToolBar_OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			xSize = WpfHelpers.DpiXConvertToReal(Width);
		}

		/// <summary>
		/// When the toolbar stops being visible, this stores the WPF Width without DPI conversion;
		/// RePositionToolbar measures again before using it.
		/// </summary>
		private void WTToolBar_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (this.Visibility == Visibility.Visible) return;
			xSize = Width;
		}
		#endregion

		/// <summary>
		/// Whether settings list each button. ShowToolBar uses these so that un-shrinking restores
		/// only the dark and glass buttons that are configured.
		/// </summary>
		private bool showSetTopButton = true;
		private bool showShrinkButton = true;
		private bool showSetDarkButton = true;
		private bool showOpacityButton = true;
		private bool showGlassButton = true;

		private readonly bool isPreviewMode;
		/// <summary>
		/// Snapshots taken by ShowToolBar and read by AutoHideEvent; the mouse values are refreshed
		/// on every tick, the window values only on show.
		/// </summary>
		private int lastMouseXPos;
		private int lastMouseYPos;
		private int lastWindowXPos;
		private int lastWindowYPos;
		private bool optionsExpanded;
		private void ExpandOptions()
		{
			if (!isPreviewMode)
			{
				// The delete-config button appears only when the window has its own saved
				// settings; ScaleY -1 flips the expand arrow.
				deleteWinConfigButton.Visibility = (WindowItem.HaveSpecificSettings) ? Visibility.Visible : Visibility.Collapsed;
			}

			extraOptions.Visibility = Visibility.Visible;
			expandOptionsButtonScaleY.ScaleY = -1;
			optionsExpanded = true;
		}

		private void UnExpandOptions()
		{
			extraOptions.Visibility = Visibility.Collapsed;
			expandOptionsButtonScaleY.ScaleY = 1;
			optionsExpanded = false;
		}
		private void ExpandButton_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (optionsExpanded)
			{
				UnExpandOptions();
			}
			else
			{
				ExpandOptions();
			}
		}

		private void SaveWinConfig_OnClick(object sender, RoutedEventArgs e)
		{
			log.Info("Save windowItem configuration event");
			// Preview mode skips saving but still shows the delete button so the panel looks as it
			// would after saving.
			if (!isPreviewMode)
			{
				WindowItem.SaveWindowConfig();
			}

			deleteWinConfigButton.Visibility = Visibility.Visible;
		}

		private void DeleteWinConfig_OnClick(object sender, RoutedEventArgs e)
		{
			log.Info("Delete window configuration event");
			if (!isPreviewMode)
			{
				WindowItem.DeleteWindowConfig();
			}

			deleteWinConfigButton.Visibility = Visibility.Collapsed;
		}
	}
}
