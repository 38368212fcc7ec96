/*
 * Ties a WPF window to its window item, exposing the item's original size, the preview offset flag,
 * and the handle of the current monitor.
 */
using System.Windows;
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
    }
}
