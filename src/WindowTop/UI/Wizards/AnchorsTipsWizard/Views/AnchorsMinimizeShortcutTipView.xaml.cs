/*
 * Lets the user choose whether right or middle click minimizes a window from an anchor, and writes
 * the choice straight into the anchor settings. On load the combo box shows the current setting,
 * and a loaded flag keeps that initial selection from being written back.
 */
using System.Windows;
using System.Windows.Controls;
using static WindowTop.Settings;
using Unclassified.TxLib;

namespace WindowTop.UI.Wizards.AnchorsTipsWizard.Views
{
    /// <summary>
    /// AnchorsMinimizeShortcutTipView.xaml 的交互逻辑
    /// </summary>
    public partial class AnchorsMinimizeShortcutTipView : Page
    {
        /// <summary>
        /// False while the page is not loaded, including during the preselection in the Loaded
        /// handler, because setting IsSelected raises SelectionChanged there.
        /// </summary>
        private bool loaded;

        public AnchorsMinimizeShortcutTipView()
        {
            InitializeComponent();
        }

        private void AnchorsMinimizeShortcutTipView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Right click wins if both buttons minimize; if neither does, nothing is selected.
            if (Values.Features.Anchor.RightClickOperation == FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow)
            {
                RightClickOption.IsSelected = true;
            }
            else if (Values.Features.Anchor.MiddleClickOperation == FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow)
            {
                MiddleClickOption.IsSelected = true;
            }

            loaded = true;
        }

        private void AnchorsMinimizeShortcutTipView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Reset so that a later load, such as navigating back to this page, does not write the
            // preselection out.
            loaded = false;
        }

        private void ClickOption_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!loaded) return;

            // The chosen button gets MinimizeWindow, and if the other button also had it, that one
            // becomes CloseWindow so only one button minimizes. Example: right is Minimize, middle
            // is Close, and the user picks middle, so middle becomes Minimize and right becomes
            // Close.
            if (RightClickOption.IsSelected)
            {
                Values.Features.Anchor.RightClickOperation = FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow;
                if (Values.Features.Anchor.MiddleClickOperation == FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow)
                {
                    Values.Features.Anchor.MiddleClickOperation = FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow;
                }
            }
            else if (MiddleClickOption.IsSelected)
            {
                Values.Features.Anchor.MiddleClickOperation = FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow;
                if (Values.Features.Anchor.RightClickOperation == FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow)
                {
                    Values.Features.Anchor.RightClickOperation = FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow;
                }
            }
        }
    }
}
