/*
 * Code-behind for a user control whose content comes entirely from its XAML; the constructor only
 * loads that markup.
 */
using System.Windows.Controls;

namespace WindowTop.UI.Settings.Controls
{
    /// <summary>
    /// Interaction logic for ProVsFreeTableControl.xaml
    /// </summary>
    public partial class ProVsFreeTableControl : UserControl
    {
        public ProVsFreeTableControl()
        {
            InitializeComponent();
        }
    }
}
