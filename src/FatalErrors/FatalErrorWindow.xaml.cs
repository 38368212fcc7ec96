/*
 * Shows a fatal error as one copyable block of text that holds the app version, recent log output
 * and the exception. The exception constructor builds that text after the base constructor has
 * called cm4()?.Pp(false) and loaded the XAML. The copy, contact and close buttons leave all state
 * unchanged. restartRequested is set only by the restart button and is read through
 * GetRestartRequested.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace FatalErrors
{
    /// <summary>
    /// Interaction logic for FatalErrorWindow.xaml
    /// </summary>
    public partial class FatalErrorWindow : Window
    {
        private static readonly Logging.Logger2 logger = new Logging.Logger2("1DDLR");
        private bool restartRequested = false;

        public bool GetRestartRequested()
        {
            return restartRequested;
        }

        public FatalErrorWindow()
        {
            // A failure here is logged and swallowed, so the error window still opens.
            try { AppHost.AppContext.cm4()?.Pp(false); } catch (Exception exception) { logger.A5Y(exception); }
            this.InitializeComponent();
        }

        public FatalErrorWindow(Exception exception) : this()
        {
            try
            {
                var version = Assembly.GetEntryAssembly()?.GetName().Version;
                // The version shows as major.minor.build, so 5.2.1 gives v5.2.1. With no entry
                // assembly version, the fixed fallback string is used.
                var ver = version != null ? $"v{version.Major}.{version.Minor}.{version.Build}" : "v5.x.x";
                // If building this text throws, the box shows only that failure's message instead.
                this.FatalErrorText.Text = $"**Version: {ver}" +
                    $"{Environment.NewLine}{Environment.NewLine}**Logs from last hour:" +
                    $"{Environment.NewLine}{Logging.Logger2.i54()}" +
                    $"{Environment.NewLine}**Exception:{Environment.NewLine}{exception}";
            } catch (Exception ex) { this.FatalErrorText.Text = "Failed to get exception string. Error: " + ex.Message; }
        }

        private void Copy_Clicked(object sender, RoutedEventArgs e)
        {
            Clipboard.SetText(this.FatalErrorText.Text);
            AppHost.AppContext.KmA().PAs("Error copied, please report it!", "WindowTop");
        }

        private void RestartButton_Click(object sender, RoutedEventArgs e)
        {
            this.restartRequested = true;
            this.Close();
        }
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void ContactButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start($"https://support.example/contact/");
            } catch (Exception ex) { logger.S50($"Failed to open the contact page. Error: {ex}"); }
        }
    }
}
