/*
 * Builds a tips wizard whose pages depend on the current anchor click settings: a minimize page if
 * right or middle click minimizes, a close page if either closes, and a finish page always.
 * ShowIfNeeded is the entry point. It keeps at most one instance open through a static field, and
 * it opens nothing when tips are off or no click is bound to minimize or close. Closing the wizard
 * before the end turns the tips off.
 */
using System.ComponentModel;
using System.Windows;
using static WindowTop.Settings;
using WindowTop.UI.Dialogs;
using WindowTop.UI.Wizards.AnchorsTipsWizard.Views;
using Unclassified.TxLib;

namespace WindowTop.UI.Wizards.AnchorsTipsWizard
{
    /// <summary>
    /// A wizard that shows tips about the anchor click shortcuts
    /// </summary>
    public class AnchorsTipsWizard : WizardWindow
    {
        #region Constructor

        public AnchorsTipsWizard() : base(Tx.T("WindowTop Tips"), null)
        {
            Width = MinWidth = 830; // Pixel
            Height = 770;  // Pixel

            // Add a page for showing minimize window shortcut introduction
            if (CanShowMinimizeShortcutPage())
            {
                Pages.Add(new AnchorsMinimizeShortcutTipView());
            }

            // Add a page for showing close window shortcut introduction
            if (CanShowCloseShortcutPage())
            {
                Pages.Add(new AnchorsCloseShortcutTipView());
            }

            // Add a page for showing helps info
            Pages.Add(new AnchorsTipsFinishView());

            // Run page load event.
            UpdateNextBackButtons();

            // Registered here, before ShowIfNeeded adds its own Closing handler, so this settings
            // update runs before the static reference is cleared.
            Closing += OnClosing;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Closing early counts as dismissing the tips, so they are not offered again.
            if (!IsFinished)
            {
                Values.Features.Anchor.ShowAnchorsTips = false;
            }
        }

        private static bool CanShowMinimizeShortcutPage()
        {
            return Values.Features.Anchor.RightClickOperation == FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow ||
                   Values.Features.Anchor.MiddleClickOperation == FeaturesType.AnchorFeatureType.ClickOperationType.MinimizeWindow;
        }

        private static bool CanShowCloseShortcutPage()
        {
            return Values.Features.Anchor.RightClickOperation == FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow ||
                   Values.Features.Anchor.MiddleClickOperation == FeaturesType.AnchorFeatureType.ClickOperationType.CloseWindow;
        }

        #endregion

        #region Public static methods

        // Stop showing a duplicate window
        private static AnchorsTipsWizard tipsWizard;
        /// <summary>
        /// Returns without effect unless no instance is open, tips are enabled and some click is
        /// bound to minimize or close. So a wizard shown this way always has at least one tip page.
        /// </summary>
        public static void ShowIfNeeded()
        {
            // If this wizard already opened, don't let duplicate report show
            if (tipsWizard != null) return;

            // If this wizard is disabled by user, just return
            if (!Values.Features.Anchor.ShowAnchorsTips) return;

            // If shortcuts already configured, just return
            if (!CanShowMinimizeShortcutPage() && !CanShowCloseShortcutPage()) return;

            // Show wizard.
            tipsWizard = new AnchorsTipsWizard();
            tipsWizard.Closing += (sender, args) =>
                {
                    // Clearing the reference on Closing lets a later call open a new wizard.
                    tipsWizard = null;
                };
            tipsWizard.Show();
        }
        #endregion
    }
}
