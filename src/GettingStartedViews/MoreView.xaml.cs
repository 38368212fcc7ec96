/*
 * Each handler passes one ViewKind value to hG on the object returned by AppContext.cm4(). The
 * markup wires several repeated Toolbar, More, Features and Exclusions text blocks to these four
 * handlers, so every copy of a label behaves the same.
 */
using System.Windows.Controls;
using System.Windows.Input;

using AppHost;
using Views;


namespace GettingStartedViews
{
    public partial class MoreView : Page
    {
        public MoreView()
        {
            // Loads the markup and attaches the four click handlers named there.
            InitializeComponent();
        }

        /// <summary> Event handler: Link to "Toolbar" section clicked. </summary>
        private void ToolbarLink_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AppContext.cm4().hG(ViewKind.ToolBarView);
        }

        /// <summary> Event handler: Link to "More" section clicked. </summary>
        private void MoreLink_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Passes MoreView, the same kind as this page itself.
            AppContext.cm4().hG(ViewKind.MoreView);
        }

        /// <summary> Event handler: Link to "Features" section clicked. </summary>
        private void FeaturesLink_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AppContext.cm4().hG(ViewKind.FeaturesView);
        }

        /// <summary> Event handler: Link to "Exclusions" section clicked. </summary>
        private void ExclusionsLink_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            AppContext.cm4().hG(ViewKind.ExclusionsView);
        }
    }
}
