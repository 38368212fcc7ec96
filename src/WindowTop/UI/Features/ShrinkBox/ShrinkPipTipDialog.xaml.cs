/*
 * A tip window kept to one open copy: ShowTip stores the open window in a static field and returns
 * while it is set, and closing clears the field. Closing with the don't-show-again box checked
 * turns off ShowMouseInteractTipDialog. Pressing the mouse on the bound element drags the window.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using static WindowTop.Settings;

namespace WindowTop.UI.Features.ShrinkBox
{
    /// <summary>
    /// Interaction logic for ShrinkPipTipDialog.xaml
    /// </summary>
    public partial class ShrinkPipTipDialog : SourceChord.FluentWPF.AcrylicWindow
    {
        public ShrinkPipTipDialog()
        {
            App.Instance.SetDefinedLanguage(false);
            InitializeComponent();
        }

        private static ShrinkPipTipDialog currentInstance;

        public static void ShowTip()
        {
            if (currentInstance != null)
            {
                return;
            }

            currentInstance = new ShrinkPipTipDialog();
            currentInstance.Show();
        }

        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void ShrinkPipTipDialog_OnClosing(object sender, CancelEventArgs e)
        {
            currentInstance = null;
            // An unchecked box leaves the setting as it was.
            if (DontShowAgainCheckBox.IsChecked == true)
            {
                Values.Features.Shrink.ShowMouseInteractTipDialog = false;
            }
        }

        private void GotItButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
