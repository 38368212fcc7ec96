/*
 * One row of a process list: it shows a process name and an X button that raises DeleteEvent,
 * leaving removal of the row to the listener.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace WindowTop.UI.Settings.Controls
{
    /// <summary>
    ///     Interaction logic for ProcessItemControl.xaml
    /// </summary>
    public partial class ProcessItemControl : UserControl
    {
        /// <summary>
        /// Defaults to true, so the X button shows unless a host sets it false; the XAML binds it
        /// through BoolToVisibility.
        /// </summary>
        public static readonly DependencyProperty ShowDeleteButtonProperty = DependencyProperty.Register(
            "ShowDeleteButton", typeof(bool), typeof(ProcessItemControl), new PropertyMetadata(true));

        public ProcessItemControl(string processName)
            : this()
        {
            ProcessName = processName;
            // ProcessName keeps the full string while the row shows only the file name part, so
            // C:\Tools\app.exe shows as app.exe.
            ProcessNameTextBlock.Text = Path.GetFileName(processName);
        }

        public ProcessItemControl()
        {
            InitializeComponent();
        }

        public string ProcessName { get; private set; }

        public bool ShowDeleteButton
        {
            get => (bool) GetValue(ShowDeleteButtonProperty);
            set => SetValue(ShowDeleteButtonProperty, value);
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // The sender is this control, so one handler can serve many rows and read ProcessName
            // from the sender.
            DeleteEvent?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler DeleteEvent;
    }
}
