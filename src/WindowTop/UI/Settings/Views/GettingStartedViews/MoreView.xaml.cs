/*
 * Code-behind for a page of shortcuts. Each left click opens the settings window on a named view
 * through App.Instance.OpenSettingsWindow, with no other state or logic. The view names are plain
 * strings passed as they stand.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace WindowTop.UI.Settings.Views.GettingStartedViews
{
    public partial class MoreView
    {
        public MoreView()
        {
            InitializeComponent();
        }

        private void CustomizeToolBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow("ToolBarView");
        }

        private void ConfigureHotKeys_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow("HotKeysView");
        }

        private void FeaturesSettings_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow("FeaturesView");
        }

        private void DisableEnableForCertainWindows_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            App.Instance.OpenSettingsWindow("ExclusionsView");
        }
    }
}
