/*
 * Window that hosts the anchor configuration control. Its embedded close button closes the window,
 * and a left press near the top lets the user drag it.
 */
using System.Windows.Input;

namespace WindowTop.UI.Settings.Views.Windows.FeaturesView
{
    public partial class AnchorsConfigurationsWindow
    {
        public AnchorsConfigurationsWindow()
        {
            InitializeComponent();

            MainControl.CloseButton.MouseLeftButtonDown += CloseButton_OnMouseLeftButtonDown;
        }

        private void AnchorsConfigurationsWindow_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only presses within the top 50 device-independent units start DragMove; presses
            // lower down are left to the hosted control.
            if (e.GetPosition(this).Y > 50)
            {
                return;
            }

            DragMove();
        }

        private void CloseButton_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
