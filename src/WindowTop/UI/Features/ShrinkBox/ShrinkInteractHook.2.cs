/*
 * Keeps at most one Windows hook per window thread, counting how many callers have registered that
 * thread and removing the hook when the last of them unregisters. Install and uninstall calls for
 * the same thread id are meant to come in pairs, and all of them share one static dictionary. It
 * also exposes a window message id that is registered on first use, and a class that captures a UI
 * Automation element's bounding rectangle together with a cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using WindowTop.Helpers;
using WindowTop.Managers;

namespace WindowTop.UI.Features.ShrinkBox
{
    public class ShrinkInteractHook : ShrinkInteractHookNative
    {
        static AppLogger log = new AppLogger();

        private class HookInfo
        {
            public IntPtr hHook { get; set; }
            public int registerCount { get; set; }
        }

        /// <summary>
        /// Maps each thread id to its hook handle and outstanding registration count. An entry
        /// exists only while that count is above zero.
        /// </summary>
        static Dictionary<uint, HookInfo> threadIds = new Dictionary<uint, HookInfo>();

        private static uint _WM_SEND_TARGET_HWND;
        public static uint WM_SEND_TARGET_HWND
        {
            get
            {
                // Zero means the message is not yet registered. A failed registration also yields
                // zero, so the call is repeated on the next access.
                if (_WM_SEND_TARGET_HWND == 0)
                {
                    _WM_SEND_TARGET_HWND = Win32Native.RegisterWindowMessage("WINDOWTOP_WM_SEND_TARGET_HWND");
                }
                return _WM_SEND_TARGET_HWND;
            }
        }

        /// <summary>
        /// Returns false only when a new hook could not be installed, and nothing is recorded then.
        /// An already hooked thread just gets its count raised, so two calls leave a count of 2.
        /// </summary>
        public static bool InstallHookIfNeeded(uint threadId)
        {
            if (!threadIds.ContainsKey(threadId))
            {
                var hHook = InstallHook(threadId);
                if (hHook == IntPtr.Zero) { return false; }
                log.Info($"Installing hook for window thread {threadId}");
                threadIds.Add(threadId, new HookInfo { hHook = hHook, registerCount = 1 });
                return true;
            }

            log.Info($"Skipping installing hook for window thread {threadId} (already installed)");
            threadIds[threadId].registerCount++;
            return true;
        }

        /// <summary>
        /// Each call undoes one install. With a count of 2, the first call leaves 1 and keeps the
        /// hook, while the second reaches 0, unhooks and removes the entry.
        /// </summary>
        public static void UnInstallHookIfNeeded(uint threadId)
        {
            if (!threadIds.ContainsKey(threadId))
            {
                log.Info($"Skipping uninstalling hook for window thread {threadId} (not found)");
                return;
            }

            var hookInfo = threadIds[threadId];
            hookInfo.registerCount--;
            log.Info($"Register count for window thread id {threadId} is {hookInfo.registerCount}");

            if (hookInfo.registerCount > 0) { return; }

            log.Info($"Uninstalling hook for window thread {threadId}");
            Win32Native.UnhookWindowsHookEx(hookInfo.hHook);
            threadIds.Remove(threadId);
        }
    }

    public class ShrinkPIPElement
    {
        /// <summary>
        /// Reads the element's bounds once, so later moves are not reflected. Width and Height are
        /// derived, e.g. left 10 and right 110 give Width 100.
        /// </summary>
        public ShrinkPIPElement(Interop.UIAutomationClient.IUIAutomationElement uiaElement, Cursor cursorType)
        {
            CursorType = cursorType;
            Left = uiaElement.CurrentBoundingRectangle.left;
            Right = uiaElement.CurrentBoundingRectangle.right;
            Top = uiaElement.CurrentBoundingRectangle.top;
            Bottom = uiaElement.CurrentBoundingRectangle.bottom;
            Width = Right - Left;
            Height = Bottom - Top;
        }

        public Cursor CursorType { get; set; }
        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
