/*
 * A splash window that calls cm4()?.Pp(false) without catching failures before it loads its XAML,
 * and has no other logic.
 */
using SourceChord.FluentWPF;
using System;
using System.Windows;
using System.Windows.Controls;

namespace LicenseLoading
{
    /// <summary>
    /// Interaction logic for LoadingLicenseWindow.xaml
    /// </summary>
    public partial class LoadingLicenseWindow : AcrylicWindow
    {
        public LoadingLicenseWindow()
        {
            AppHost.AppContext.cm4()?.Pp(false);
            InitializeComponent();
        }
    }
}
