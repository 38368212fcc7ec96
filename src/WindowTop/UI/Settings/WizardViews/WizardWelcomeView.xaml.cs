/*
 * Code-behind for the welcome wizard page; the constructor only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace WindowTop.UI.Settings.WizardViews
{
    public partial class WizardWelcomeView
    {
        public WizardWelcomeView()
        {
            InitializeComponent();
        }
    }
}
