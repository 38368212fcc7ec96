/*
 * Ties a WPF window to its anchored target item, exposing the target's original size, three
 * preview behaviour flags, and both a handle and native monitor information for the current
 * monitor.
 */
using System.Windows;

namespace PreviewWindows
{
    public interface IPreviewWindow
    {
        Window     WpfWindow    { get; }
        WindowTargets.AnchorWindowItem WindowItem { get; }

        int        OriginalWindowXSize  { get; }
        int        OriginalWindowYSize  { get; }

        bool PreviewWithBigOffset  { get; }
        bool ShowMousePreview      { get; }
        bool TrackWithMouse        { get; }

        System.IntPtr CurrentMonitorHandle { get; }

        NativeApi.NativeMethods.MonitorInfo CurrentMonitorInfoEx { get; }
    }
}
