/*
 * Shows one process entry as a file-name label with a delete button, and reports the button press
 * through DeleteEvent so the owning list can remove the entry. The full string is kept in
 * ProcessName, while only its file name is displayed.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace WindowTop.UI.Settings.Controls
{
    public partial class ProcessItemControl
    { 
        public string ProcessName { get; private set; }


        public bool ShowDeleteButton
        {
            get { return (bool)GetValue(ShowDeleteButtonProperty); }
            set { SetValue(ShowDeleteButtonProperty, value); }
        }

        /// <summary>
        /// Registered as a dependency property so XAML can bind to it; its default is true.
        /// </summary>
        public static readonly DependencyProperty ShowDeleteButtonProperty =
            DependencyProperty.Register("ShowDeleteButton", typeof(bool), typeof(ProcessItemControl), new PropertyMetadata(true));

        public event EventHandler DeleteEvent;

        public ProcessItemControl(string processName)
        {
            InitializeComponent();
            ProcessName = processName;
            // For a path like C:\Apps\tool.exe the label shows tool.exe, and a bare name with no
            // folder is shown unchanged.
            ProcessNameTextBlock.Text = Path.GetFileName(processName);
        }

        /// <summary>
        /// Design class
        /// </summary>
        public ProcessItemControl()
        {
            // The parameterless path leaves ProcessName null and the label at whatever the XAML
            // sets.
            InitializeComponent();
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            DeleteEvent?.Invoke(this, EventArgs.Empty);
        }
    }
}
