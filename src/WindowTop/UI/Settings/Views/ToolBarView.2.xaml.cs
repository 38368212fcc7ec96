/*
 * Settings page for the window toolbar: it copies the stored toolbar values into the page's
 * switches, combo boxes, color picker and slider, then writes the user's changes back and pushes
 * them to the live toolbar, menu and arrow. The constructor fills every control before calling
 * SetLoaded on the shared event executor, and each change handler except the color reset runs its
 * work through that executor. The owning settings window is found on Loaded and is used for
 * previews and repositioning. When unactivated, Glass is disabled, and error labels flag a
 * non-default theme or a changed arrow color.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ColorPicker;
using Microsoft.Win32;
using ModernWpf.Controls;
using WindowTop.Helpers;
using WindowTop.Managers;
using WindowTop.Settings;
using WindowTop.UI.Settings.Controls;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace WindowTop.UI.Settings.Views
{
    /// <summary>
    /// Interaction logic for ToolBarView.xaml
    /// </summary>
    public partial class ToolBarView : Page
    {
	    /// <summary>
	    /// Filled in Loaded, so it is null while the constructor runs; the theme handler checks for
	    /// null, and the other handlers use it directly.
	    /// </summary>
	    private SettingsWindow settingsWindow;
	    
        private readonly WpfEventExecutor eventExecutor = new WpfEventExecutor();

        /// <summary>
        /// Recomputed on each read from the activation state; collapsed once the product is
        /// activated.
        /// </summary>
        public Visibility ProVersionMarkerVisibility => App.ActivationManager.IsActivated ? Visibility.Collapsed : Visibility.Visible;

        public ToolBarView()
        {
            InitializeComponent();
            
            EnableToolbarCheckbox.IsOn = Values.ToolBar.Enabled;
            // Each switch is on exactly when its button is in the stored MenuButtons collection.
            SetTopCheckbox.IsOn = Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.SetTop);
            ShrinkCheckbox.IsOn = Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.Shrink);
            SetDarkCheckbox.IsOn = Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.SetDark);
            OpacityCheckbox.IsOn = Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.Opacity);
            GlassCheckbox.IsOn = Values.ToolBar.MenuButtons.Contains(ToolBarType.ToolbarMenuButtons.Glass);

	        if (!App.ActivationManager.IsActivated)
	        {
		        // An unactivated user cannot change Glass, and IsAllButtonsOff treats a disabled
		        // Glass switch as off.
		        GlassCheckbox.IsEnabled = false;

            }
	        
            if (!Values.ToolBar.Enabled)
            {
                ToolBarConfigSection.IsEnabled = false;
            }

            if (Values.ToolBar.ShowOnMinimizeHover)
            {
                ShowToolbarByHoverMinButton.IsOn = true;
            }

            // Any theme value not listed, including DefaultTheme, selects the default item.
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

            // A non-default theme can be stored while unactivated, because the selection handler
            // saves it anyway, so the warning is shown again on each opening.
            if (!App.ActivationManager.IsActivated && !ToolbarDefaultThemeItem.IsSelected)
            {
                ToolbarThemeNotChangedErrorLabel.Visibility = Visibility.Visible;
            }
            
            ArrowColorPicker.SelectedColor = Values.ToolBar.Arrow.Color.AsWindowsMediaColor();
            DefaultArrowOffsetLevelSlider.Value = Values.ToolBar.Arrow.SideOffset;
            DefaultArrowOffsetLevelSlider_UpdateText();
            switch (Values.ToolBar.Arrow.Placement)
            {
                case ToolBarType.ArrowType.PlacementOptionType.Left:
                    ArrowLeftItem.IsSelected = true;
                    break;
                case ToolBarType.ArrowType.PlacementOptionType.Right:
                    ArrowRightItem.IsSelected = true;
                    break;
                // Center placement has no side offset, so the offset slider row is hidden.
                default:
                    ArrowCenterItem.IsSelected = true;
                    ArrowOffsetDockPanel.Visibility = Visibility.Collapsed;
                    break;
            }
            
            // Runs last, after every control above has been set from the stored values.
            eventExecutor.SetLoaded();
        }

        private void ToolBarView_OnLoaded(object sender, RoutedEventArgs e)
        {
            settingsWindow = SettingsWindow.GetFromDependencyObject(this);
        }

        /// <summary>
        /// Glass counts as off when its switch is disabled. For example, if an unactivated user has
        /// SetTop on and Glass on but disabled, turning SetTop off makes this return true.
        /// </summary>
        private bool IsAllButtonsOff()
        {
            return !SetTopCheckbox.IsOn && !ShrinkCheckbox.IsOn && !SetDarkCheckbox.IsOn && !OpacityCheckbox.IsOn && (!GlassCheckbox.IsOn || !GlassCheckbox.IsEnabled);
        }

        private void EnableToolbarCheckbox_OnToggled(object sender, RoutedEventArgs e)
        {
            eventExecutor.Execute(() =>
            {
	            // The whole configuration section follows the master switch, matching the
	            // constructor, which disables it when the toolbar is stored as off.
	            ToolBarConfigSection.IsEnabled = EnableToolbarCheckbox.IsOn;
                if (EnableToolbarCheckbox.IsOn)
                {
                    settingsWindow.WTToolBar?.Show();
                    // The 250 ms sleep runs inside EnsureRunNotInUiThread; only the position
                    // update is passed back through RunInUiThread, and the menu is enabled after
                    // it is queued.
                    WpfHelpers.EnsureRunNotInUiThread(() =>
                                {
                                    Thread.Sleep(250);
                                    WpfHelpers.RunInUiThread(() =>
                                            {
                                                settingsWindow.UpdateToolbarPosition();
                                            },
                                            true,
                                            1000);
                                    WindowManager.EnableToolbarMenu(true, true);
                                }, true);
                }
                else
                {
                    settingsWindow.WTToolBar?.Hide();
                    WindowManager.DisableToolbarMenu(true, true);
                }
            });
        }

        private void OnToolbarButtonChange(ToggleSwitch toolbarSwitch, ToolBarType.ToolbarMenuButtons toolbarButton)
        {
            // The change that was just made would leave no button selected, so the switch is
            // turned back on and this branch saves nothing; this keeps at least one button in the
            // toolbar.
            if (IsAllButtonsOff())
            {
                toolbarSwitch.IsOn = true;
            }
            else
            {
                if (toolbarSwitch.IsOn)
                {
                    Values.ToolBar.AddMenuButton(toolbarButton);
                }
                else
                {
                    Values.ToolBar.RemoveMenuButton(toolbarButton);
                }

                // The stored buttons are changed first so that LoadSettings reads the new set; the
                // toolbar is then repositioned after a 250 ms wait off the UI thread, as when the
                // toolbar is enabled.
                settingsWindow.WTToolBar?.LoadSettings();
                WpfHelpers.EnsureRunNotInUiThread(() =>
                            {
                                Thread.Sleep(250);
                                WpfHelpers.RunInUiThread(() => settingsWindow.UpdateToolbarPosition(),
                                        true,
                                        1000);
                            },
                            true);
            }
        }
        
        private void DefaultArrowOffsetLevelSlider_UpdateText()
        {
            // The cast truncates, so a slider value of 12.7 reads "12dp"; the stored SideOffset
            // uses the same truncated value.
            DefaultArrowOffsetLevelSliderText.Text = $"{(int)DefaultArrowOffsetLevelSlider.Value}dp";
        }
        
        private void DefaultArrowOffsetLevelSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            eventExecutor.Execute(() =>
            {
                DefaultArrowOffsetLevelSlider_UpdateText();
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
            // Jumps to the license page, using the class name as the page key.
            settingsWindow.SelectPageItem(nameof(LicenseView));
        }

        private void ToolbarThemeCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            eventExecutor.Execute(() =>
            {
                // The if chain mirrors the constructor's switch; anything not matched, including
                // the default item, maps to DefaultTheme.
                ToolBarType.ToolbarThemeType themeType;
                if (ToolbarFluentBlueThemeItem.IsSelected)
                {
                    themeType = ToolBarType.ToolbarThemeType.FluentBlue;
                }
                else if (ToolbarFluentWhiteGrayThemeItem.IsSelected)
                {
                    themeType = ToolBarType.ToolbarThemeType.FluentWhiteGray;
                }
                else if (ToolbarFluentGrayFullThemeItem.IsSelected)
                {
                    themeType = ToolBarType.ToolbarThemeType.FluentGrayFull;
                }
                else if (ToolbarFluentBluePinkThemeItem.IsSelected)
                {
                    themeType = ToolBarType.ToolbarThemeType.FluentBluePink;
                }
                else if (ToolbarFluentDarkBorderThemeItem.IsSelected)
                {
                    themeType = ToolBarType.ToolbarThemeType.FluentDarkBorder;
                }
                else
                {
                    themeType = ToolBarType.ToolbarThemeType.DefaultTheme;
                }
                
                if (settingsWindow != null)
                {
                    // The preview toolbar in the settings window takes the theme whatever the
                    // activation state, and is then re-placed with ResetToolbarPosition(50).
                    settingsWindow.WTToolBar?.LoadTheme(themeType);
                    settingsWindow.ResetToolbarPosition(50);
                }
                
                // Only an activated user's live toolbar menu gets the new theme; otherwise the
                // label warns that a non-default choice was not applied.
                if (App.ActivationManager.IsActivated)
                {
                    ToolbarThemeNotChangedErrorLabel.Visibility = Visibility.Collapsed;
                    WindowManager.ToolBarMenu?.LoadTheme(themeType);
                }
                else
                {
                    ToolbarThemeNotChangedErrorLabel.Visibility = themeType == ToolBarType.ToolbarThemeType.DefaultTheme
                            ? Visibility.Collapsed
                            : Visibility.Visible;
                }

                // Saved in both cases, which is why the constructor can later find a non-default
                // theme for an unactivated user.
                Values.ToolBar.Theme = themeType;
            });
        }

        private void ArrowColorPicker_OnColorChanged(object sender, RoutedEventArgs e)
        {
            eventExecutor.Execute(() =>
            {
                // The return skips saving, so the picker shows the new color while the stored and
                // live arrow colors stay unchanged.
                if (!App.ActivationManager.IsActivated)
                {
                    ArrowColorNotChangedErrorLabel.Visibility = Visibility.Visible;
                    return;
                }

                Values.ToolBar.Arrow.Color = new DataUnits.Color(ArrowColorPicker.SelectedColor, true);
                WindowManager.TopArrow?.LoadColor(Values.ToolBar.Arrow.Color);
            });
        }

        private void ResetArrowColor_OnClick(object sender, RoutedEventArgs e)
        {
            // Not routed through the executor and not gated by activation, so any user can return
            // the arrow to this fixed color.
            Values.ToolBar.Arrow.Color = new DataUnits.Color(40, 160, 20, 255);
            ArrowColorPicker.SelectedColor = Values.ToolBar.Arrow.Color.AsWindowsMediaColor();
            // Collapsed after the picker is updated, so the label ends up hidden even if that
            // update reaches the color handler.
            ArrowColorNotChangedErrorLabel.Visibility = Visibility.Collapsed;
            WindowManager.TopArrow?.LoadColor(Values.ToolBar.Arrow.Color);
        }

        private void ToolbarPreferredLocationCombobox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            eventExecutor.Execute(() =>
            {
                // Left and Right use the side offset, so its slider row is shown; Center hides it,
                // as in the constructor.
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
                    ArrowOffsetDockPanel.Visibility = Visibility.Collapsed;
                }
            });
        }

        private void ShowToolbarByHoverMinButton_OnToggled(object sender, RoutedEventArgs e)
        {
            eventExecutor.Execute(() =>
            {
                Values.ToolBar.ShowOnMinimizeHover = ShowToolbarByHoverMinButton.IsOn;

                // Only enabling notifies WindowManager; turning the option off just stores the
                // flag.
                if (Values.ToolBar.ShowOnMinimizeHover)
                {
                    WindowManager.OnShowOnMinimizeHoverEnabled();
                }
            });
        }
    }
}
