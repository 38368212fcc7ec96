/*
 * Fills the page's controls from Settings.Current() when the page loads, then writes each later
 * control change back into those settings and refreshes the preview border and the live window
 * state. The isLoaded flag is set at the end of Page_Loaded and cleared on unload, so the change
 * handlers ignore events raised while the controls are being filled. Colour and thickness changes
 * first switch the highlight on through EnsureHighLightEnabled. Each visual change ends in
 * UpdateBorderSimulator, so the preview matches the stored values.
 */
namespace SetTopViews
{
   using System;
   using System.Windows;
   using System.Windows.Controls;
   using System.Windows.Input;
   using System.Windows.Media;

   using ColorPicker;

   using HotKeys;

   using ModernWpf.Controls;

   using NativeHandles;

   using Views;

   using WindowManagement;

   using WindowTop;

   using Color = WindowTop.DataUnits.Color;
   using MenuCatalog = WindowTop.Settings.MenuCatalog;

   /// <summary>
   /// Interaction logic for SetTopView.xaml
   /// </summary>
   public partial class SetTopView : System.Windows.Controls.Page
   {
      /// <summary>
      /// The marker is Hidden rather than Collapsed for pro licenses, so it keeps its layout space
      /// either way.
      /// </summary>
      public Visibility ProVersionMarkerVisibility
      {
         get
         {
            return AppHost.AppContext.License().IsPro() //
               ? Visibility.Hidden //
               : Visibility.Visible;
         }
      }

      private bool isLoaded = false; // for ignoring change events while loading settings
      private Window parentWindow = null; // the window this page is in
      /// <summary>
      /// Holds the hotkey control's normal brush so it can be restored after the red error colour;
      /// the null check in Page_Loaded means only the first load captures it, so a reload while the
      /// control is red does not store red as the default.
      /// </summary>
      private Brush defaultHotKeyForeground = null;

      public SetTopView()
      {
         InitializeComponent();
      }

      private void Page_Loaded(object sender, RoutedEventArgs e)
      {
         HighLightTopMostWinCheckbox.IsOn = Settings.Current().Features.SetTop.HighLight;
         // The slider fires ValueChanged here while isLoaded is still false, so its handler
         // returns early; the text and the preview are therefore refreshed explicitly on the next
         // two lines.
         SetTopDefaultBorderWidthSlider.Value = Settings.Current().Features.SetTop.BorderThickness;
         UpdateBorderWidthText();
         UpdateBorderSimulator();

         ShowInToolbarCheckbox.IsOn = Settings.Current().ToolBar.MenuButtons.Contains(MenuCatalog.ToolbarMenuButtons.SetTop);

         TopModeBorderColorPicker.SelectedColor = Settings.Current().Features.SetTop.HighLightColor.AsWindowsMediaColor();
         HotKeySetTopEditControl.HotKey = Settings.Current().HotKeys.ActiveWinSetTop;

         parentWindow = Window.GetWindow(this);
         if (defaultHotKeyForeground == null) { defaultHotKeyForeground = HotKeySetTopEditControl.Foreground; }

         // Set last, so the Toggled, ColorChanged and ValueChanged events raised by the
         // assignments above do not write back into settings.
         isLoaded = true;
      }

      private void Page_Unloaded(object sender, RoutedEventArgs e)
      {
         isLoaded = false;
      }

      /// <summary>
      /// Reads only from settings, never from the controls, so callers must store a value before
      /// calling this for the preview to show it.
      /// </summary>
      private void UpdateBorderSimulator()
      {
         BorderSimulator.Visibility = Settings.Current().Features.SetTop.HighLight ? Visibility.Visible : Visibility.Hidden;
         BorderSimulator.BorderBrush = new SolidColorBrush(Settings.Current().Features.SetTop.HighLightColor.AsWindowsMediaColor());
         BorderSimulator.BorderThickness = new Thickness(Settings.Current().Features.SetTop.BorderThickness);
      }

      // Event handlers

      private void HighLightTopMostWinCheckbox_Toggled(object sender, RoutedEventArgs e)
      {
         if (!isLoaded) { return; }

         Settings.Current().Features.SetTop.HighLight = HighLightTopMostWinCheckbox.IsOn;
         // The toggled-hotkey notification is enabled exactly when highlighting is off, so the
         // user gets some feedback either way.
         Settings.Current().Features.SetTop.ShowToggledHotKeyNotification = !HighLightTopMostWinCheckbox.IsOn;
         UpdateBorderSimulator();

         WindowManager.UpdateWindowHighlights();
      }

      private void HotKeySetTopEditControl_OnHotKeyChanged(object sender, EventArgs e)
      {
         var hotKey = HotKeySetTopEditControl.HotKey;
         // Only a unique hotkey is stored; otherwise the setting keeps its previous hotkey, and
         // the control turns red while a notification is shown.
         if (HotKeyManager.IsUniqueHotKey(HotKeyManager.HotKeyAction.ActiveWinSetTop, hotKey))
         {
            HotKeySetTopEditControl.Foreground = defaultHotKeyForeground;
            Settings.Current().HotKeys.ActiveWinSetTop = hotKey;
         }
         else
         {
            HotKeySetTopEditControl.Foreground = Brushes.Red;
            AppHost.AppContext.Notifications().ShowNotification(Unclassified.TxLib.Tx.T("HotKey is not available"));
         }
      }

      private void EnsureHighLightEnabled()
      {
         if (!HighLightTopMostWinCheckbox.IsOn)
         {
            // Setting IsOn raises Toggled, and once the page is loaded that handler also stores
            // HighLight and updates window highlights; the explicit write on the next line covers
            // the case where the handler returns early.
            HighLightTopMostWinCheckbox.IsOn = true;
            Settings.Current().Features.SetTop.HighLight = true;
         }
      }

      private void TopModeBorderColorPicker_ColorChanged(object sender, RoutedEventArgs e)
      {
         if (!isLoaded) { return; }

         EnsureHighLightEnabled();

         Settings.Current().Features.SetTop.HighLightColor = new Color(TopModeBorderColorPicker.SelectedColor, true);
         UpdateBorderSimulator();

         WindowManager.ApplyIconVisibility();
      }

      private void ClearHotKeyButton_Click(object sender, RoutedEventArgs e)
      {
         HotKeySetTopEditControl.HotKey = null;
         HotKeySetTopEditControl.Foreground = defaultHotKeyForeground;
         // Clearing skips the uniqueness check, and null means no shortcut is assigned.
         Settings.Current().HotKeys.ActiveWinSetTop = null;
      }

      private void ShowInToolbarCheckbox_Toggled(object sender, RoutedEventArgs e)
      {
         if (!isLoaded) { return; }

         if (ShowInToolbarCheckbox.IsOn)
         {
            Settings.Current().ToolBar.AddMenuButton(MenuCatalog.ToolbarMenuButtons.SetTop);
         }
         else
         {
            Settings.Current().ToolBar.RemoveMenuButton(MenuCatalog.ToolbarMenuButtons.SetTop);
         }

         // Because of the null-conditional call, nothing is sent when no toolbar host exists.
         AppHost.AppContext.ToolBarHost()?.Send(new NativeHandleInfo(22), false);
      }

      private void ManageToolBarButton_Click(object sender, RoutedEventArgs e)
      {
         AppHost.AppContext
            .Navigator()
            .NavigateTo(ViewKind.ToolBarView);
      }

      private void LinkHighlightColorTitle_MouseDown(object sender, MouseButtonEventArgs e)
      {
         AppHost.AppContext.Navigator().NavigateTo(ViewKind.WindowsView);
      }

      private void SetAsDefaultButton_Click(object sender, RoutedEventArgs e)
      {
         EnsureHighLightEnabled();
         Settings.Current().Features.SetTop.HighLightColor = new Color(0xFF, 0x00, 0x00, 0xFF);
         // Assigning SelectedColor raises ColorChanged, which, once the page is loaded, stores the
         // colour again from the picker and repeats the refresh.
         TopModeBorderColorPicker.SelectedColor = Settings.Current().Features.SetTop.HighLightColor.AsWindowsMediaColor();
         UpdateBorderSimulator();

         WindowManager.ApplyIconVisibility();
      }

      private void SetTopDefaultBorderWidthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
      {
         if (!isLoaded) { return; }

         EnsureHighLightEnabled();
         // The value is rounded to two decimals so the text stays short; for example, 3.14159 is
         // stored and shown as 3.14.
         Settings.Current().Features.SetTop.BorderThickness = Math.Round(SetTopDefaultBorderWidthSlider.Value, 2);
         UpdateBorderWidthText();
         UpdateBorderSimulator();

         WindowManager.ApplyIconVisibility();
      }

      private void UpdateBorderWidthText()
      {
         SetTopDefaultBorderWidthSliderText.Text = string.Format("{0}", Settings.Current().Features.SetTop.BorderThickness);
      }

      private void SetBorderThicknessDefaultButton_Click(object sender, RoutedEventArgs e)
      {
         EnsureHighLightEnabled();
         Settings.Current().Features.SetTop.BorderThickness = 2;
         // This raises ValueChanged, which stores Math.Round(2, 2) = 2 again when loaded; the
         // calls below refresh the preview and text in case that handler returned early.
         SetTopDefaultBorderWidthSlider.Value = Settings.Current().Features.SetTop.BorderThickness;
         UpdateBorderSimulator();
         UpdateBorderWidthText();
      }
   }
}
