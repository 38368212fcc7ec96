/*
 * A click-through, borderless, transparent window whose only content is a border drawn in the
 * highlight colour and width from the shared settings. Callers call UpdateBorderSettings after
 * those settings change and switch the corners between rounded and square.
 */
using WindowTop.Helpers;
using static WindowTop.Settings;
using static WindowTop.Helpers.Win32Wrapper;

namespace WindowTop.UI.Features.HighlighterBox
{
    /// <summary>
    /// Interaction logic for HighlighterBox.xaml
    /// </summary>
    public partial class HighlighterBox
    {
        public System.IntPtr Hwnd { get; private set; }
        public bool IsRoundedBorder { get; private set; }

        public HighlighterBox()
        {
            InitializeComponent();
            UpdateBorderSettings();
            // EnsureHandle creates the native window before it is ever shown, so the extended
            // styles below are in place from the first frame.
            this.Hwnd = new System.Windows.Interop.WindowInteropHelper(this).EnsureHandle();
            uint exStyle = GetWindowExStyle(Hwnd);
            // WS_EX_TRANSPARENT on this layered window sends mouse input to the windows
            // underneath, and WS_EX_TOOLWINDOW keeps it out of the Alt+Tab list.
            SetWindowExStyle(Hwnd, exStyle | (uint)WindowsStyles.WS_EX_TRANSPARENT | (uint)WindowsStyles.WS_EX_TOOLWINDOW);
        }

        /// <summary>
        /// Builds a new brush and thickness from the stored colour and width each time it is
        /// called.
        /// </summary>
        public void UpdateBorderSettings()
        {
            this.Border.BorderBrush = new System.Windows.Media.SolidColorBrush(Values.Features.SetTop.HighLightColor.AsWindowsMediaColor());
            this.Border.BorderThickness = new System.Windows.Thickness(Values.Features.SetTop.BorderThickness);
        }

        /// <summary>
        /// Uses a fixed 8-unit corner radius, and records the state in IsRoundedBorder so callers
        /// can tell which shape is in use.
        /// </summary>
        public void SetRoundedBorder()
        {
            this.Border.CornerRadius = new System.Windows.CornerRadius(8);
            this.IsRoundedBorder = true;
        }

        public void SetSquareBorder()
        {
            this.Border.CornerRadius = new System.Windows.CornerRadius(0);
            this.IsRoundedBorder = false;
        }
    }
}
