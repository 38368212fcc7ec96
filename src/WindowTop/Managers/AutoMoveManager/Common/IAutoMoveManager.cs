/*
 * Declares the disposable contract of an auto-move engine: whether its positioning thread runs,
 * starting, restarting, suspending, resuming and aborting that thread, a pre-pass over the window
 * list, adding and deleting fixed handles, and building a moving element from an auto-move window,
 * a position resolver, a handle and start coordinates, which the second AddMovingElement then takes.
 */
using WindowTop.Managers.AutoMoveManager.Common.Types;
using System;

namespace WindowTop.Managers.AutoMoveManager.Common
{
    public interface IAutoMoveManager : IDisposable
    {
        bool IsRunning { get; }
        void ReInit();
        MovingElement AddMovingElement(IAutoMoveWindow element, IAutoMovePositionResolver positionResolver, IntPtr hwnd, int x, int y);
        void AddMovingElement(MovingElement movingElement);
        void StartOrResumePositioningThread();
        void Restart();
        void PreProcess();
        void SuspendAll();
        void ResumeAll();
        void AbortPositioningThread();
        void DeleteMovingElement(IAutoMoveWindow element);
        void AddNonMovingElement(IntPtr hwnd);
        void DeleteNonMovingElement(IntPtr hwnd);
        void OnWindowItemRemoved(WindowItem item);
    }
}
