/*
 * The menu an anchor opens on right click: it shows next to the cursor, its items minimize or close
 * the anchor's window, and it closes itself once its submenu closes.
 */
using System.Windows;
using System.Windows.Interop;
using WindowTop.Helpers;
using static WindowTop.Helpers.Win32Native;

namespace WindowTop.UI.Features.Anchor
{
    public partial class AnchorItemContextMenu
    {
        private readonly AnchorItem anchorItem;

        public AnchorItemContextMenu(AnchorItem anchorItem)
        {
            InitializeComponent();

            this.anchorItem = anchorItem;
        }

        /// <summary>
        /// Show context menu next to the mouse cursor
        /// </summary>
        public new void Show()
        {
            POINT mousePosition;
            Win32Native.GetCursorPos(out mousePosition);
            Left = WpfHelpers.DpiXConvertToVirtual(mousePosition.X + 15);
            Top = WpfHelpers.DpiYConvertToVirtual(mousePosition.Y);

            base.Show();

            // Not in an program switcher
            Win32Wrapper.RemoveWindowFromProgramSwitcher(new WindowInteropHelper(this).Handle);

            AnchorContextMenu.IsSubmenuOpen = true;
        }

        private void OnMinimizeWindowClick(object sender, RoutedEventArgs e)
        {
            anchorItem.HandleMinimizeWindowEvent();
        }

        private void OnCloseWindowClick(object sender, RoutedEventArgs e)
        {
            anchorItem.HandleCloseWindowEvent();
        }

        private void AnchorContextMenu_OnSubmenuClosed(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
