/*
 * Handles mouse input for a borderless acrylic dialog: a left press anywhere on the window drags
 * it, and a left press on the close icon closes it.
 */
using System.Windows;
using System.Windows.Input;
using SourceChord.FluentWPF;

namespace WindowTop.UI.Dialogs
{
    /// <summary>
    /// RemoveAdsDialog.xaml 的交互逻辑
    /// </summary>
    public partial class RemoveAdsDialog : AcrylicWindow
    {
        public RemoveAdsDialog()
        {
            InitializeComponent();
        }
        private void AcrylicWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be held, which this event guarantees.
            DragMove();
        }

        private void ExitButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
    }
}
