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

        static Dictionary<uint, HookInfo> threadIds = new Dictionary<uint, HookInfo>();

        private static uint _WM_SEND_TARGET_HWND;
        public static uint WM_SEND_TARGET_HWND
        {
            get
            {
                if (_WM_SEND_TARGET_HWND == 0)
                {
                    _WM_SEND_TARGET_HWND = Win32Native.RegisterWindowMessage("WINDOWTOP_WM_SEND_TARGET_HWND");
                }
                return _WM_SEND_TARGET_HWND;
            }
        }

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

    public class ShrinkPIPElementsMapper
    {
        static readonly AppLogger log = new AppLogger();
        static readonly List<Cursor> cursorsPrioritise = new List<Cursor> { Cursors.Hand, Cursors.IBeam };

        // MSAA roles reported through the legacy accessibility role property
        private const int ROLE_SYSTEM_MENUITEM = 12;
        private const int ROLE_SYSTEM_LINK = 30;
        private const int ROLE_SYSTEM_LISTITEM = 34;
        private const int ROLE_SYSTEM_PUSHBUTTON = 43;

        private readonly Interop.UIAutomationClient.CUIAutomation uia;
        private readonly Interop.UIAutomationClient.IUIAutomationTreeWalker domTreeWalker;
        private readonly Interop.UIAutomationClient.IUIAutomationElement root;
        private IEnumerable<ShrinkPIPElement> currentPipElements = null;
        private System.Threading.Thread loadElementsTask = null;
        private readonly WindowItem windowItem;

        public ShrinkPIPElementsMapper(WindowItem windowItem)
        {
            uia = new Interop.UIAutomationClient.CUIAutomationClass();
            domTreeWalker = uia.CreateTreeWalker(uia.CreateTrueCondition());
            root = uia.ElementFromHandle(windowItem.Hwnd);
            this.windowItem = windowItem;
        }

        public void ReloadElements(Action onLoaded, bool abortCurrent = false)
        {
            if (loadElementsTask != null && loadElementsTask.IsAlive)
            {
                if (abortCurrent)
                {
                    try
                    {
                        loadElementsTask.Abort();
                        loadElementsTask = null;
                    }
                    catch (Exception ex)
                    {
                        log.Warn("Exception in aborting thread for ReloadElements. Error: " + ex.Message);
                    }
                }
                else
                {
                    return;
                }
            }

            loadElementsTask = new System.Threading.Thread(() =>
            {
                try
                {
                    var _currentPipElements = GetShrinkPipElements(root);
                    lock (this)
                    {
                        currentPipElements = _currentPipElements;
                    }
                    onLoaded.Invoke();
                }
                catch (Exception) { }
            });
            loadElementsTask.Start();
        }

        public ShrinkPIPElement GetPIPElementFromPoint(int x, int y)
        {
            lock (this)
            {
                if (currentPipElements == null || !currentPipElements.Any())
                {
                    return null;
                }

                ShrinkPIPElement foundPipElement = null;
                int? priority = null;

                foreach (var element in currentPipElements)
                {
                    if (x >= element.Left && x <= element.Right && y >= element.Top && y <= element.Bottom)
                    {
                        var thisPriority = cursorsPrioritise.IndexOf(element.CursorType);
                        if (!priority.HasValue || thisPriority < priority)
                        {
                            priority = thisPriority;
                            foundPipElement = element;
                        }
                    }
                }

                return foundPipElement;
            }
        }

        private IEnumerable<ShrinkPIPElement> GetShrinkPipElements(Interop.UIAutomationClient.IUIAutomationElement element, string windowTitle = null)
        {
            var shrinkPipElements = new List<ShrinkPIPElement>();
            if (element == null) { return shrinkPipElements; }

            try
            {
                element = domTreeWalker.GetFirstChildElement(element);
            }
            catch (COMException ex)
            {
                log.Error("Failed to get the first child element from domTreeWalker, from the current element. Exception: " + ex.Message, false);
                return shrinkPipElements;
            }

            while (element != null)
            {
                if (element.CurrentIsOffscreen == 0)
                {
                    Cursor cursorType = null;
                    switch (element.CurrentControlType)
                    {
                        case (int)Interop.UIAutomationClient.UIA_ControlTypeIds.UIA_DocumentControlTypeId:      /* 50030 */
                            {
                                if (windowTitle == null)
                                {
                                    windowTitle = windowItem.GetTitle();
                                }
                                if (element.CurrentNativeWindowHandle == IntPtr.Zero && !windowTitle.Contains(element.CurrentName))
                                {
                                    var documentKind = element.GetCurrentPropertyValue((int)Interop.UIAutomationClient.UIA_PropertyIds.UIA_IsTextPatternAvailablePropertyId) as bool?;
                                    if (documentKind == true || (element.GetCurrentPropertyValue((int)Interop.UIAutomationClient.UIA_PropertyIds.UIA_IsTextPattern2AvailablePropertyId) as bool?) == true)
                                    {
                                        cursorType = Cursors.IBeam;
                                    }
                                }
                                break;
                            }
                        case (int)Interop.UIAutomationClient.UIA_ControlTypeIds.UIA_ButtonControlTypeId:         /* 50000 */
                        case (int)Interop.UIAutomationClient.UIA_ControlTypeIds.UIA_HyperlinkControlTypeId:      /* 50005 */
                            {
                                cursorType = Cursors.Hand;
                                break;
                            }
                        case (int)Interop.UIAutomationClient.UIA_ControlTypeIds.UIA_ComboBoxControlTypeId:      /* 50003 */
                        case (int)Interop.UIAutomationClient.UIA_ControlTypeIds.UIA_EditControlTypeId:          /* 50004 */
                        case (int)Interop.UIAutomationClient.UIA_ControlTypeIds.UIA_TextControlTypeId:          /* 50020 */
                            {
                                cursorType = Cursors.IBeam;
                                break;
                            }
                        default: { break; }
                    }

                    if (cursorType == null)     // Try to resolve by the legacy accessibility role
                    {
                        if (element.GetCurrentPropertyValue((int)Interop.UIAutomationClient.UIA_PropertyIds.UIA_LegacyIAccessibleRolePropertyId) is int role)
                        {
                            switch (role)
                            {
                                case ROLE_SYSTEM_LISTITEM:
                                    if (element.GetCurrentPropertyValue((int)Interop.UIAutomationClient.UIA_PropertyIds.UIA_IsInvokePatternAvailablePropertyId) as bool? == true)
                                    {
                                        cursorType = Cursors.Hand;
                                    }
                                    break;
                                case ROLE_SYSTEM_MENUITEM:
                                case ROLE_SYSTEM_LINK:
                                case ROLE_SYSTEM_PUSHBUTTON:
                                    {
                                        cursorType = Cursors.Hand;
                                        break;
                                    }
                            }
                        }
                    }

                    if (cursorType == null)     // Try to resolve by the legacy default action
                    {
                        if (element.GetCurrentPropertyValue((int)Interop.UIAutomationClient.UIA_PropertyIds.UIA_LegacyIAccessibleDefaultActionPropertyId) is string defaultAction && defaultAction == "click" && (double)(element.CurrentBoundingRectangle.right - element.CurrentBoundingRectangle.left) / windowItem.XSize < 0.4 && (double)(element.CurrentBoundingRectangle.bottom - element.CurrentBoundingRectangle.top) / windowItem.YSize < 0.4)
                        {
                            cursorType = Cursors.Hand;
                        }
                    }

                    if (cursorType != null && element.CurrentName != string.Empty)
                    {
                        shrinkPipElements.Add(new ShrinkPIPElement(element, cursorType));
                    }

                    // Construct mapping data recursively using Depth-first search algorithm
                    shrinkPipElements.AddRange(GetShrinkPipElements(element, windowTitle));
                }
                try
                {
                    element = domTreeWalker.GetNextSiblingElement(element);
                }
                catch (COMException ex)
                {
                    log.Warn("Failed to get the next element from domTreeWalker, Exception: " + ex.Message + ". Breaking the loop");
                    break;
                }
            }

            return shrinkPipElements;
        }
    }
}
