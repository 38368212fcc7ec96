/*
 * Ties a WPF window to its window item, exposing the item's original size, the preview offset flag,
 * and both a handle and native monitor information for the current monitor.
 */
using System.Windows;
using WindowTop.Helpers;
using WindowTop.Managers;

namespace WindowTop.UI.Features.HoverPreview
{
    public interface IHoverPreviewItem
    {
        Window     WpfWindow    { get; }
        WindowItem WindowItem { get; }

        int        OriginalWindowXSize  { get; }
        int        OriginalWindowYSize  { get; }

        bool PreviewWithBigOffset  { get; }

        System.IntPtr CurrentMonitorHandle { get; }

        Win32Native.MONITORINFO CurrentMonitorInfoEx { get; }
    }
}
