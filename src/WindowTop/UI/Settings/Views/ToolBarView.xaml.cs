/*
 * Runs the toolbar settings page. The constructor copies the stored toolbar settings into the
 * controls, and each handler writes a change back into Values.ToolBar and pushes it to the live
 * objects that WindowManager holds. On load the page hooks the host window's messages, the frame's
 * render event, the scroll viewer and the navigation pane, and it removes the same hooks on
 * unload. After the frame renders this page, a background thread waits and then creates a
 * WTToolBar that UpdateToolbarPosition keeps centered over the ToolbarPreviewArea border, so
 * moves, resizes, scrolling and pane changes all lead back to that method.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ModernWpf.Controls;
using WindowTop.Helpers;
using WindowTop.Managers;
using static WindowTop.Settings;
using Frame = ModernWpf.Controls.Frame;
using Page = System.Windows.Controls.Page;

namespace WindowTop.UI.Settings.Views
{
    public partial class ToolBarView : Page
    {
        /// <summary>
        /// The XAML PRO marker binds to this through a RelativeSource to the page. It raises no
        /// change notification, so the marker reflects activation at the time the binding is
        /// evaluated.
        /// </summary>
        public Visibility ProVersionMarkerVisibility
        {
            get
            {
                if (App.ActivationManager.IsActivated)
                    return Visibility.Hidden;

                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Assigned in ToolBarView_OnLoaded before the handle checks, so it can be set even when no
        /// hooks were added.
        /// </summary>
        private Window parentWindow;
        /// <summary>
        /// Only the three-argument constructor assigns these; navigationView may be null, and the
        /// pane hooks check for that.
        /// </summary>
        private readonly Frame parentFrame;
        private readonly ScrollViewer scrollViewer;
        private readonly NavigationView navigationView;

        /// <summary>
        /// Kept so OnUnloaded removes the same hook; it stays null if OnLoaded returned early,
        /// which tells OnUnloaded that there is nothing to unhook.
        /// </summary>
        private HwndSource parentWindowSource;
        /// <summary>
        /// The preview toolbar window. It is created in ParentFrameOnContentRendered and set back
        /// to null by its own Closing handler.
        /// </summary>
        private WTToolBar wtToolBar;

        /// <summary>
        /// True while the navigation pane is open. It makes UpdateToolbarPosition apply its hide
        /// test even when the window is maximized.
        /// </summary>
        private bool shouldHideToolbar;
        private readonly WpfEventExecutor eventExecutor = new WpfEventExecutor();
        private static readonly AppLogger log = new AppLogger();

        /// <summary>
        /// Sets every control from Values.ToolBar. Setting IsOn or IsSelected here can raise the
        /// page's handlers; those handlers run their work through eventExecutor.Execute, and
        /// SetLoaded is deliberately the last step.
        /// </summary>
        public ToolBarView()
        {
            InitializeComponent();

            EnableToolbarCheckbox.IsOn = Values.ToolBar.Enabled;
            SetTopCheckbox.IsOn = Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.SetTop);
            ShrinkCheckbox.IsOn = Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.Shrink);
            SetDarkCheckbox.IsOn = Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.SetDark);

            // The "(unstable)" note next to Dark mode is shown only before Windows 11.
            if (!Utils.IsWindows11OrLater())
                DarkModeUnstableLabel.Visibility = Visibility.Visible;

            OpacityCheckbox.IsOn = Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.Opacity);
            GlassCheckbox.IsOn = Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.Glass);

            // When not activated, the Glass switch keeps its stored state but is disabled;
            // IsAllButtonsOff treats a disabled Glass switch as off.
            if (!App.ActivationManager.IsActivated)
                GlassCheckbox.IsEnabled = false;

            // With the toolbar off, the whole configuration section is disabled;
            // EnableToolbarCheckbox_OnToggled turns it back on.
            if (!Values.ToolBar.Enabled)
            {
                ToolBarConfigSection.IsEnabled = false;
            }

            if (Values.ToolBar.ShowOnMinimizeHover)
                ShowToolbarByHoverMinButton.IsOn = true;

            // Any theme value without its own case, DefaultTheme included, selects the Default
            // item.
            switch (Values.ToolBar.Theme)
            {
                case ToolBarType.ToolbarThemeType.FluentBlue:
                    ToolbarFluentBlueThemeItem.IsSelected = true;
                    break;

                case ToolBarType.ToolbarThemeType.FluentWhiteGray:
                    ToolbarFluentWhiteGrayThemeItem.IsSelected = true;
                    break;

                case ToolBarType.ToolbarThemeType.FluentGrayFull:
                    ToolbarFluentGrayFullThemeItem.IsSelected = true;
                    break;

                case ToolBarType.ToolbarThemeType.FluentBluePink:
                    ToolbarFluentBluePinkThemeItem.IsSelected = true;
                    break;

                case ToolBarType.ToolbarThemeType.FluentDarkBorder:
                    ToolbarFluentDarkBorderThemeItem.IsSelected = true;
                    break;

                default:
                    ToolbarDefaultThemeItem.IsSelected = true;
                    break;
            }

            // A stored non-default theme stays selected when the product is not activated; only
            // the error label signals that it is locked.
            if (!App.ActivationManager.IsActivated && !ToolbarDefaultThemeItem.IsSelected)
            {
                ToolbarThemeNotChangedErrorLabel.Visibility = Visibility.Visible;
            }

            ArrowColorPicker.SelectedColor = Values.ToolBar.Arrow.Color.AsWindowsMediaColor();
            // The slider is limited to 0–200 and snaps to whole numbers, so a stored value outside
            // that range is coerced to the nearest end.
            DefaultArrowOffsetLevelSlider.Value = Values.ToolBar.Arrow.SideOffset;
            // The text is set directly because assigning a value equal to the slider's current one
            // raises no ValueChanged; for example, a stored offset of 0 would otherwise leave the
            // label empty.
            DefaultArrowOffsetLevelSlider_UpdateText();

            switch (Values.ToolBar.Arrow.Placement)
            {
                case ToolBarType.ArrowType.PlacementOptionType.Left:
                    ArrowLeftItem.IsSelected = true;
                    break;

                case ToolBarType.ArrowType.PlacementOptionType.Right:
                    ArrowRightItem.IsSelected = true;
                    break;

                // Center, or any unknown placement, hides the side-offset row; the row is shown
                // only for Left and Right.
                default:
                    ArrowCenterItem.IsSelected = true;
                    ArrowOffsetDockPanel.Visibility = Visibility.Hidden;
                    break;
            }

            eventExecutor.SetLoaded();
        }


        /// <summary>
        /// this() runs first, so these fields are still null while the controls are being
        /// initialised.
        /// </summary>
        public ToolBarView(ScrollViewer scrollViewer, Frame parentFrame, NavigationView navigationView = null)
            : this()
        {
            this.parentFrame = parentFrame;
            this.scrollViewer = scrollViewer;
            this.navigationView = navigationView;
        }

        /// <summary>
        /// Returns zero and never sets handled, so the host window still processes every message. A
        /// move repositions the toolbar at once. A size change with wparam 2 goes through the
        /// delayed hide-and-reshow in ResetToolbarPosition; any other size change repositions at
        /// once.
        /// </summary>
        private IntPtr WndProcHook(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            if (wtToolBar == null || !Values.ToolBar.Enabled)
                return IntPtr.Zero;

            const int WM_MOVE = 0x0003;
            const int WM_SIZE = 5;

            switch (msg)
            {
                case WM_MOVE:
                    UpdateToolbarPosition();
                    break;

                case WM_SIZE:
                    if (wparam.ToInt64() == 2)
                        ResetToolbarPosition();
                    else
                        UpdateToolbarPosition();
                    break;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Raised on every frame render; only the first render that shows this page in a loaded
        /// window, with no toolbar yet, continues.
        /// </summary>
        private void ParentFrameOnContentRendered(object sender, EventArgs e)
        {
            if (wtToolBar != null)
                return;

            if (parentWindow == null)
                return;

            if (!Equals(parentFrame.Content, this))
                return;

            // The 800 ms wait runs on a background thread. The frame content is checked again on
            // the UI thread because the user may have navigated away during the wait.
            var th = new Thread(() =>
            {
                lock (this)
                {
                    Thread.Sleep(800);

                    WpfHelpers.RunInUiThread(() =>
                    {
                        if (Equals(parentFrame.Content, this))
                        {
                            // Owned by the settings window, so WPF keeps it above that window and
                            // closes it together with the owner.
                            wtToolBar = new WTToolBar(true)
                            {
                                Owner = Window.GetWindow(this),
                                WindowStartupLocation = WindowStartupLocation.CenterOwner
                            };

                            // Clearing the field on Closing lets a later render create a fresh
                            // toolbar and makes the null checks skip a closed one.
                            wtToolBar.Closing += (o, args) => wtToolBar = null;
                            wtToolBar.ContentRendered += (o, args) => UpdateToolbarPosition();

                            // The toolbar is created even when the feature is off, but it is shown
                            // only when enabled; EnableToolbarCheckbox_OnToggled shows or hides it
                            // later.
                            if (Values.ToolBar.Enabled)
                            {
                                wtToolBar.Show();
                                UpdateToolbarPosition();
                            }
                        }
                    }, false, 1000);
                }
            });

            th.Start();
        }

        /// <summary>
        /// Centers the toolbar over the preview border in screen units, then decides whether to
        /// show it. Example: preview corner at (500,300), toolbar 200×40 and the 300×60 border give
        /// X = 500 + 50 = 550 and Y = 300 + 10 = 310, before the DPI conversion.
        /// </summary>
        public void UpdateToolbarPosition()
        {
            if (!Values.ToolBar.Enabled || wtToolBar == null)
                return;

            // sometimes parentFrame content would be
            // switched but parentWindow wasn't
            var toolBarView = parentFrame.Content as ToolBarView;
            // The preview area is read from the frame's current content, which may be a different
            // ToolBarView instance from this one.
            if (toolBarView == null)
                return;

            var toolbarCenterPos = toolBarView.ToolbarPreviewArea.PointToScreen(new Point(0, 0));
            // Adding VerticalOffset here and subtracting its integer part below leaves only the
            // fractional part; for example, an offset of 12.5 adds 0.5.
            toolbarCenterPos.Y += scrollViewer.VerticalOffset;
            toolbarCenterPos.X += (toolBarView.ToolbarPreviewArea.Width - wtToolBar.Width) / 2;
            toolbarCenterPos.Y += (toolBarView.ToolbarPreviewArea.Height - wtToolBar.Height) / 2;
            toolbarCenterPos.Y -= (int)scrollViewer.VerticalOffset;

            wtToolBar.Left = toolbarCenterPos.X.DpiXConvertToVirtual();
            wtToolBar.Top = toolbarCenterPos.Y.DpiYConvertToVirtual();

            // WPF uses two distinct classes to represent a 2D coordinate/extent: Point and Size, respectively.
            var visibility = scrollViewer.TranslatePoint(new Point(0, 0), this);

            // The toolbar is hidden when its top is above the window top plus the scroll viewer's
            // offset within the page, for example Top < 140 with the window at 100 and the offset
            // at 40. This test applies only while the pane is open or the window is not maximized;
            // otherwise the toolbar is always shown.
            if ((shouldHideToolbar || parentWindow.WindowState != WindowState.Maximized) &&
                wtToolBar.Top < parentWindow.Top + visibility.Y)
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

        /// <summary>
        /// Hides the toolbar at once and shows it again after the delay: 800 ms after a resize, 50
        /// ms after a theme change.
        /// </summary>
        public void ResetToolbarPosition(int delay = 800)
        {
            wtToolBar?.Hide();

            var th = new Thread(() =>
            {
                // Locking the page serialises this wait with the one in
                // ParentFrameOnContentRendered, so the pending callbacks run one after another.
                lock (this)
                {
                    Thread.Sleep(delay);

                    WpfHelpers.RunInUiThread(() =>
                    {
                        wtToolBar?.Show();
                        UpdateToolbarPosition();
                    }, false, 1000);
                }
            });

            th.Start();
        }

        /// <summary>
        /// Each failure logs and returns before AddHook. parentWindowSource stays null in that
        /// case, so OnUnloaded removes nothing.
        /// </summary>
        private void ToolBarView_OnLoaded(object sender, RoutedEventArgs e)
        {
            parentWindow = Window.GetWindow(this);
            if (parentWindow == null)
            {
                log.Error("parentWindow is null for some reason");
                return;
            }

            // EnsureHandle creates the Win32 handle if the window has none yet, so the hook can be
            // added before the window is shown.
            var parentWindowHwnd = new WindowInteropHelper(parentWindow).EnsureHandle();

            if (parentWindowHwnd == IntPtr.Zero)
            {
                log.Error("parentWindowHwnd is null for some reason");
                return;
            }

            parentWindowSource = HwndSource.FromHwnd(parentWindowHwnd);
            if (parentWindowSource == null)
            {
                log.Error("parentWindowSource is null for some reason");
                return;
            }


            parentWindowSource.AddHook(WndProcHook);

            // Subscribed only after the hook succeeds; OnUnloaded removes these same handlers
            // under the same condition.
            parentFrame.ContentRendered += ParentFrameOnContentRendered;
            scrollViewer.ScrollChanged += ScrollViewerOnScrollChanged;

            if (navigationView != null)
            {
                navigationView.PaneOpening += NavigationViewOnPaneOpening;
                navigationView.PaneClosing += NavigationViewOnPaneClosing;
            }
        }

        private void ToolBarView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Close raises Closing, which also resets wtToolBar to null.
            if (!App.Exited)
                wtToolBar?.Close();

            if (parentWindowSource == null)
                return;

            parentWindowSource.RemoveHook(WndProcHook);
            parentFrame.ContentRendered -= ParentFrameOnContentRendered;
            scrollViewer.ScrollChanged -= ScrollViewerOnScrollChanged;

            if (navigationView != null)
            {
                navigationView.PaneOpening -= NavigationViewOnPaneOpening;
                navigationView.PaneClosing -= NavigationViewOnPaneClosing;
            }
        }

        /// <summary>
        /// Clears the pane flag and recomputes the position, which shows the toolbar again unless
        /// the hide test still applies.
        /// </summary>
        private void NavigationViewOnPaneClosing(NavigationView sender, NavigationViewPaneClosingEventArgs args)
        {
            shouldHideToolbar = false;
            UpdateToolbarPosition();
        }

        private void NavigationViewOnPaneOpening(NavigationView sender, object args)
        {
            // Hidden at once, because the opening pane covers the page; the flag keeps
            // UpdateToolbarPosition applying its hide test until the pane closes.
            wtToolBar?.Hide();
            shouldHideToolbar = true;
        }

        private void ScrollViewerOnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (wtToolBar == null) return;

            // Forces a layout pass so that PointToScreen in UpdateToolbarPosition sees the
            // post-scroll position.
            scrollViewer.UpdateLayout();
            UpdateToolbarPosition();
        }

        /// <summary>
        /// Evaluated after a switch has already changed, so true means the user has just turned off
        /// the last active button.
        /// </summary>
        private bool IsAllButtonsOff()
        {
            return !SetTopCheckbox.IsOn && !ShrinkCheckbox.IsOn && !SetDarkCheckbox.IsOn && !OpacityCheckbox.IsOn && (!GlassCheckbox.IsOn || !GlassCheckbox.IsEnabled);
        }

        private void EnableToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            // Shows or hides both the preview toolbar and the live toolbar menu; saveSettings:
            // true is passed in both directions.
            eventExecutor.Execute(() =>
            {
                ToolBarConfigSection.IsEnabled = EnableToolbarCheckbox.IsOn;

                if (EnableToolbarCheckbox.IsOn)
                {
                    wtToolBar?.Show();

                    // The 250 ms wait runs off the UI thread, and only the positioning step is
                    // sent back to it; EnableToolbarMenu is then called outside that UI callback.
                    WpfHelpers.EnsureRunNotInUiThread(() =>
                    {
                        Thread.Sleep(250);

                        WpfHelpers.RunInUiThread(() =>
                        {
                            UpdateToolbarPosition();
                        }, true, 1000);

                        WindowManager.EnableToolbarMenu(saveSettings: true);
                    });
                }
                else
                {
                    wtToolBar?.Hide();
                    WindowManager.DisableToolbarMenu(saveSettings: true);
                }
            });
        }

        /// <summary>
        /// Keeps at least one button. For example, with only Shrink on, turning Shrink off makes
        /// IsAllButtonsOff true, so the switch is put back on and Values is left unchanged.
        /// </summary>
        private void OnToolbarButtonChange(ToggleSwitch toolbarSwitch, ToolBarType.ToolbarMenuButtons toolbarButton)
        {
            if (IsAllButtonsOff())
            {
                toolbarSwitch.IsOn = true;
                return;
            }

            if (toolbarSwitch.IsOn)
                Values.ToolBar.AddMenuButton(toolbarButton);
            else
                Values.ToolBar.RemoveMenuButton(toolbarButton);

            // The preview reloads its buttons first, then positioning waits 250 ms off the UI
            // thread before centering again.
            wtToolBar?.LoadSettings();

            WpfHelpers.EnsureRunNotInUiThread(() =>
            {
                Thread.Sleep(250);

                WpfHelpers.RunInUiThread(() =>
                {
                    UpdateToolbarPosition();
                }, true, 1000);
            });
        }

        private void DefaultArrowOffsetLevelSlider_UpdateText()
        {
            // The cast drops any fraction, although the slider snaps to whole ticks anyway; for
            // example, 37 shows "37dp".
            DefaultArrowOffsetLevelSliderText.Text = $"{(int)DefaultArrowOffsetLevelSlider.Value}dp";
        }

        private void DefaultArrowOffsetLevelSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            eventExecutor.Execute(() =>
            {
                DefaultArrowOffsetLevelSlider_UpdateText();

                // Only the stored value changes; this handler pushes no live object.
                Values.ToolBar.Arrow.SideOffset = (int)DefaultArrowOffsetLevelSlider.Value;
            });
        }

        private void SetTopCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            eventExecutor.Execute(() =>
            {
                OnToolbarButtonChange(SetTopCheckbox, ToolBarType.ToolbarMenuButtons.SetTop);
            });
        }

        private void ShrinkCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            eventExecutor.Execute(() =>
            {
                OnToolbarButtonChange(ShrinkCheckbox, ToolBarType.ToolbarMenuButtons.Shrink);
            });
        }

        private void SetDarkCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            eventExecutor.Execute(() =>
            {
                OnToolbarButtonChange(SetDarkCheckbox, ToolBarType.ToolbarMenuButtons.SetDark);
            });
        }

        private void OpacityCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            eventExecutor.Execute(() =>
            {
                OnToolbarButtonChange(OpacityCheckbox, ToolBarType.ToolbarMenuButtons.Opacity);
            });
        }

        private void GlassCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            eventExecutor.Execute(() =>
            {
                OnToolbarButtonChange(GlassCheckbox, ToolBarType.ToolbarMenuButtons.Glass);
            });
        }

        private void ProVersionLabel_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow("LicenseView");
        }

        /// <summary>
        /// Maps the selected item to a theme, with Default as the fallback. The preview always gets
        /// the theme and the setting is always stored, but the live toolbar menu gets it only when
        /// the product is activated.
        /// </summary>
        private void ToolbarThemeCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            eventExecutor.Execute(() =>
            {
                ToolBarType.ToolbarThemeType theme;

                if (ToolbarFluentBlueThemeItem.IsSelected)
                {
                    theme = ToolBarType.ToolbarThemeType.FluentBlue;
                }
                else if (ToolbarFluentWhiteGrayThemeItem.IsSelected)
                {
                    theme = ToolBarType.ToolbarThemeType.FluentWhiteGray;
                }
                else if (ToolbarFluentGrayFullThemeItem.IsSelected)
                {
                    theme = ToolBarType.ToolbarThemeType.FluentGrayFull;
                }
                else if (ToolbarFluentBluePinkThemeItem.IsSelected)
                {
                    theme = ToolBarType.ToolbarThemeType.FluentBluePink;
                }
                else if (ToolbarFluentDarkBorderThemeItem.IsSelected)
                {
                    theme = ToolBarType.ToolbarThemeType.FluentDarkBorder;
                }
                else
                {
                    theme = ToolBarType.ToolbarThemeType.DefaultTheme;
                }

                wtToolBar?.LoadTheme(theme);
                // The 50 ms delay reshows and re-centers the toolbar shortly after the theme
                // reload.
                ResetToolbarPosition(50);

                if (!App.ActivationManager.IsActivated)
                {
                    ToolbarThemeNotChangedErrorLabel.Visibility = theme == ToolBarType.ToolbarThemeType.DefaultTheme ? Visibility.Hidden : Visibility.Visible;
                }
                else
                {
                    ToolbarThemeNotChangedErrorLabel.Visibility = Visibility.Hidden;
                    WindowManager.ToolBarMenu?.LoadTheme(theme);
                }

                Values.ToolBar.Theme = theme;
            });
        }

        private void ArrowColorPicker_OnColorChanged(object sender, RoutedEventArgs e)
        {
            eventExecutor.Execute(() =>
            {
                // When not activated, nothing is stored and the live arrow keeps its color,
                // although the picker still shows the chosen one.
                if (!App.ActivationManager.IsActivated)
                {
                    ArrowColorNotChangedErrorLabel.Visibility = Visibility.Visible;
                    return;
                }

                Values.ToolBar.Arrow.Color = new DataUnits.Color(ArrowColorPicker.SelectedColor);
                WindowManager.TopArrow?.LoadColor(Values.ToolBar.Arrow.Color);
            });
        }

        private void ResetArrowColor_OnClick(object sender, RoutedEventArgs e)
        {
            // Reset works with or without activation. The label is hidden after SelectedColor is
            // set, so if ColorChanged runs during that assignment and shows the label, it still
            // ends hidden.
            Values.ToolBar.Arrow.Color = new DataUnits.Color(40, 160, 20, 255);
            ArrowColorPicker.SelectedColor = Values.ToolBar.Arrow.Color.AsWindowsMediaColor();
            ArrowColorNotChangedErrorLabel.Visibility = Visibility.Hidden;
            WindowManager.TopArrow?.LoadColor(Values.ToolBar.Arrow.Color);
        }

        /// <summary>
        /// Stores the placement; the side-offset row is visible only for Left and Right.
        /// </summary>
        private void ToolbarPreferredLocationCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            eventExecutor.Execute(() =>
            {
                if (ArrowLeftItem.IsSelected)
                {
                    Values.ToolBar.Arrow.Placement = ToolBarType.ArrowType.PlacementOptionType.Left;
                    ArrowOffsetDockPanel.Visibility = Visibility.Visible;
                }
                else if (ArrowRightItem.IsSelected)
                {
                    Values.ToolBar.Arrow.Placement = ToolBarType.ArrowType.PlacementOptionType.Right;
                    ArrowOffsetDockPanel.Visibility = Visibility.Visible;
                }
                else
                {
                    Values.ToolBar.Arrow.Placement = ToolBarType.ArrowType.PlacementOptionType.Center;
                    ArrowOffsetDockPanel.Visibility = Visibility.Hidden;
                }
            });
        }

        private void ShowToolbarByHoverMinButton_OnToggled(object sender, RoutedEventArgs e)
        {
            eventExecutor.Execute(() =>
            {
                Values.ToolBar.ShowOnMinimizeHover = ShowToolbarByHoverMinButton.IsOn;

                // Only turning the option on notifies WindowManager; turning it off just stores
                // the flag.
                if (Values.ToolBar.ShowOnMinimizeHover)
                    WindowManager.OnShowOnMinimizeHoverEnabled();
            });
        }
    }
}
