/*
 * Hosts the anchors configuration view in an acrylic window that a left press near the top can
 * drag and that closes from the view's close button.
 */
using SourceChord.FluentWPF;
using System.Windows.Input;
using Controls;

namespace Anchors
{
    public partial class AnchorsConfigurationWindow : AcrylicWindow
    {
        public AnchorsConfigurationWindow()
        {
            InitializeComponent();
            // Subscribed after InitializeComponent, because MainControl is only created by that
            // call.
            MainControl.CloseButton.MouseLeftButtonDown += CloseButton_MouseLeftButtonDown;
        }

        // Mouse handling.
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Presses more than 50 pixels below the top are ignored, so clicks inside the panel
            // don't move the window.
            if (e.GetPosition(this).Y > 50)
                return;
            this.DragMove();
        }

        private void CloseButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
