/*
 * Installs a native input hook on a window's thread from ShrinkInteractHook.dll and keeps a count
 * of users for each thread, so that several shrunk windows on one thread share one hook. Each
 * successful InstallHookIfNeeded must be matched by one UnInstallHookIfNeeded; the hook is removed
 * only when the count for its thread falls to zero. A registered window message id is also exposed
 * for communication with the hook.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using WindowTop.Helpers;
using static WindowTop.Helpers.Win32Native;
using static WindowTop.Helpers.Win32Wrapper;

namespace WindowTop.UI.Features.ShrinkBox
{
    public class ShrinkInteractHook : ShrinkInteractHookNative
    {
        private class HookInfo
        {
            public IntPtr hHook { get; set; }
            public int registerCount { get; set; }
        }

        private static AppLogger log = new AppLogger();
        private static uint _WM_SEND_TARGET_HWND;
        /// <summary>
        /// Registered on first use and cached; registering the same string always yields the same
        /// id in every process, so the hook can use it too.
        /// </summary>
        public static uint WM_SEND_TARGET_HWND
        {
            get
            {
                if (_WM_SEND_TARGET_HWND == 0)
                {
                    _WM_SEND_TARGET_HWND = RegisterWindowMessage("WINDOWTOP_WM_SEND_TARGET_HWND");
                }
                return _WM_SEND_TARGET_HWND;
            }
        }

        /// <summary>
        /// Returns false only when the native install fails; a thread that already has a hook just
        /// gains one more user.
        /// </summary>
        public static bool InstallHookIfNeeded(uint threadId)
        {
            if (!threadIds.ContainsKey(threadId))
            {
                IntPtr hHook = InstallHook(threadId);
                // A failed install records nothing, so the caller must not call
                // UnInstallHookIfNeeded for it.
                if (hHook == IntPtr.Zero)
                {
                    return false;
                }
                log.Info($"Installing hook for window thread {threadId}");
                threadIds.Add(threadId, new HookInfo()
                {
                    hHook = hHook,
                    registerCount = 1
                });
                return true;
            }
            else
            {
                log.Info($"Skipping installing hook for window thread {threadId} (already installed)");
                threadIds[threadId].registerCount++;
                return true;
            }
        }

        /// <summary>
        /// Unknown threads are ignored, so an extra call does not throw.
        /// </summary>
        public static void UnInstallHookIfNeeded(uint threadId)
        {
            if (!threadIds.ContainsKey(threadId))
            {
                log.Info($"Skipping uninstalling hook for window thread {threadId} (not found)");
                return;
            }
            HookInfo hookInfo = threadIds[threadId];
            hookInfo.registerCount--;
            log.Info($"Register count for window thread id {threadId} is {hookInfo.registerCount}");
            // Other users on this thread still need the hook; it is unhooked only when the count
            // reaches zero, e.g. two installs followed by one uninstall leave a count of 1.
            if (hookInfo.registerCount > 0)
            {
                return;
            }
            log.Info($"Uninstalling hook for window thread {threadId}");
            UnhookWindowsHookEx(hookInfo.hHook);
            threadIds.Remove(threadId);
        }

        /// <summary>
        /// Maps thread id to hook handle and user count.
        /// </summary>
        private static Dictionary<uint, HookInfo> threadIds = new Dictionary<uint, HookInfo>();
    }
}
