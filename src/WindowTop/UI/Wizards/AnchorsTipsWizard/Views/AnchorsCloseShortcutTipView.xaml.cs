/*
 * Lets the user choose whether right or middle click closes a window from an anchor, and writes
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
    /// AnchorsCloseShortcutTipView.xaml 的交互逻辑
    /// </summary>
    public partial class AnchorsCloseShortcutTipView : Page
    {
        /// <summary>
        /// False while the page is not loaded, including during the preselection in the Loaded
        /// handler, whose IsSelected assignment raises SelectionChanged.
        /// </summary>
        private bool loaded;

        public AnchorsCloseShortcutTipView()
        {
            InitializeComponent();
        }

        private void AnchorsCloseShortcutTipView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // Right click wins if both buttons close; if neither does, nothing is selected.
            if (Values.Features.Anchor.RightClickOperation == FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow)
            {
                RightClickOption.IsSelected = true;
            }
            else if (Values.Features.Anchor.MiddleClickOperation == FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow)
            {
                MiddleClickOption.IsSelected = true;
            }

            loaded = true;
        }

        private void AnchorsCloseShortcutTipView_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Reset so that when the page loads again, for example on navigating back, the
            // preselection is not written out.
            loaded = false;
        }

        private void ClickOption_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!loaded) return;

            // The chosen button gets CloseWindow, and if the other button also had it, that one
            // becomes MinimizeWindow so only one button closes. Example: right is Close, middle is
            // Minimize, and the user picks middle, so middle becomes Close and right becomes
            // Minimize, a swap.
            if (RightClickOption.IsSelected)
            {
                Values.Features.Anchor.RightClickOperation = FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow;
                if (Values.Features.Anchor.MiddleClickOperation == FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow)
                {
                    Values.Features.Anchor.MiddleClickOperation = FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow;
                }
            }
            else if (MiddleClickOption.IsSelected)
            {
                Values.Features.Anchor.MiddleClickOperation = FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow;
                if (Values.Features.Anchor.RightClickOperation == FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow)
                {
                    Values.Features.Anchor.RightClickOperation = FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow;
                }
            }
        }
    }
}
