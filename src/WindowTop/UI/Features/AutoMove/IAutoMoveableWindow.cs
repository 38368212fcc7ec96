/*
 * Exposes an auto-placed window's target monitor and work area, preferred side, and blocking
 * priority.
 */
using System;
using WindowTop.Helpers;

namespace WindowTop.UI.Features.AutoMove
{
    public interface IAutoMoveableWindow
    {
        IntPtr TargetMonitorHandle { get; }

        Win32Native.MONITORINFOEX TargetMonitorInfoEx { get; }

        PreferredLocation PreferredLocation { get; }
        int Priority { get; }

    }
}
