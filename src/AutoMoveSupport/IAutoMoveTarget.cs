/*
 * Describes a window that can be moved aside automatically: its target monitor, preferred dock
 * side, ordered edge priorities, move mode and priority, plus calls that set up and tear down
 * moving.
 */
using System;
using System.Collections.Generic;
using NativeApi;
using Docking;
using ScreenEdges;

namespace AutoMoveSupport
{
    public interface IAutoMoveTarget
    {
        IntPtr TargetMonitorHandle { get; }
        NativeMethods.MonitorInfo TargetMonitorInfoEx { get; }
        DockSide PreferredLocation { get; }
        List<ScreenEdge> DirectionPriorities { get; }
        bool MinMoveMode { get; }
        int Priority { get; }
        void EnsureInitMoveMode();
        void UnInitAutoMove();
    }
}
