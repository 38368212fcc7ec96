/*
 * Plain window with no logic beyond applying the app's language, when an App instance exists,
 * before building its markup.
 */
using System.Windows;
using SourceChord.FluentWPF;

namespace WindowTop.UI.Dialogs {
    /// <summary>
    /// Interaction logic for LoadingLicenseWindow.xaml
    /// </summary>
    public partial class LoadingLicenseWindow : AcrylicWindow {
        #region constructors

        public LoadingLicenseWindow() {
            App.Instance?.SetDefinedLanguage();
            InitializeComponent();
        }
        #endregion
    }
}
