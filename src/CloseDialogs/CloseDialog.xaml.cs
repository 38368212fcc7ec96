/*
 * Asks the user to confirm closing and records a "don't show again" choice. The checkbox handlers
 * keep dontShowAgain in step with the box, and the save button only closes the window. The choice
 * is exposed only through GetDontShowAgain.
 */
using SourceChord.FluentWPF;
using System.Windows;
using System.Windows.Input;

namespace CloseDialogs
{
    /// <summary>
    /// Interaction logic for CloseDialog.xaml
    /// </summary>
    public partial class CloseDialogWindow : AcrylicWindow
    {
        private bool dontShowAgain;

        public bool GetDontShowAgain() => dontShowAgain;

        public CloseDialogWindow() => InitializeComponent();

        private void window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

        private void DontShowCheckBox_Checked(object sender, RoutedEventArgs e) => dontShowAgain = true;

        private void DontShowCheckBox_Unchecked(object sender, RoutedEventArgs e) => dontShowAgain = false;

        private void SaveButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
