/*
 * Declares the disposable contract for managing one window: showing and hiding, docking and
 * undocking, setting owner and parent handles, and building a dock target from an auto-move
 * target, a virtual canvas, a handle and coordinates, which ApplyDockTarget then takes.
 */
using AutoMoveSupport;
using ScreenEdges;
using System;

namespace WindowManagement2
{
    public interface IWindowManager : IDisposable
    {
        [System.Runtime.CompilerServices.SpecialName]
        bool IsDisplayed();
        void Attach();
        uOK.IPositionTarget CreateDockTarget(IAutoMoveTarget target, VirtualDisplay.IVirtualCanvas canvas, IntPtr handle, int x, int y);
        void ApplyDockTarget(uOK.IPositionTarget target);
        void Show();
        void Hide();
        void Dock();
        void Undock();
        void Refresh();
        void ResetLayout();
        void BeginAutoMove(IAutoMoveTarget target);
        void SetOwnerHandle(IntPtr handle);
        void SetParentHandle(IntPtr handle);
        void ApplyLayout(WindowTargets.AnchorWindowItem item);
    }
}
