/*
 * Describes a window that can be moved aside automatically: its target monitor, preferred dock
 * side, ordered edge priorities, move mode and priority, plus calls that set up and tear down
 * moving.
 */
using System;
using System.Collections.Generic;
using WindowTop.Helpers;
using WindowTop.UI.Features.AutoMove;

namespace WindowTop.Managers.AutoMoveManager.Common.Types
{
    public interface IAutoMoveWindow
    {
        IntPtr TargetMonitorHandle { get; }
        Win32Native.MONITORINFO TargetMonitorInfoEx { get; }
        PreferredLocation PreferredLocation { get; }
        List<Direction> DirectionPriorities { get; }
        bool MinMoveMode { get; }
        int Priority { get; }
        void EnsureInitMoveMode();
        void UnInitAutoMove();
    }
}
