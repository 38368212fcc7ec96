/*
 * Maps the on-screen UI Automation elements of a shrunk window to the cursor to show over each, so
 * the box can show the source window's cursor shape at the mapped point. The map is rebuilt on a
 * background thread and read under a lock.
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
    /// <summary>
    /// Build an instance for one window: the constructor creates the UI Automation object, a tree
    /// walker whose true condition visits every element, and the element for the window's handle.
    /// Each later walk starts from that root element, which is not itself mapped.
    /// </summary>
    public class ShrinkPIPElementsMapper
    {
        static readonly AppLogger log = new AppLogger();
        /// <summary>
        /// List order is priority. GetPIPElementFromPoint keeps the element with the lowest index,
        /// so where a Hand element and an IBeam element overlap, the Hand one (index 0) wins over
        /// the IBeam one (index 1).
        /// </summary>
        static readonly List<Cursor> cursorsPrioritise = new List<Cursor> { Cursors.Hand, Cursors.IBeam };

        // MSAA roles reported through the legacy accessibility role property
        private const int ROLE_SYSTEM_MENUITEM = 12;
        private const int ROLE_SYSTEM_LINK = 30;
        private const int ROLE_SYSTEM_LISTITEM = 34;
        private const int ROLE_SYSTEM_PUSHBUTTON = 43;

        private readonly Interop.UIAutomationClient.CUIAutomation uia;
        private readonly Interop.UIAutomationClient.IUIAutomationTreeWalker domTreeWalker;
        private readonly Interop.UIAutomationClient.IUIAutomationElement root;
        /// <summary>
        /// Null until the first walk publishes. After that it is replaced as a whole, inside
        /// lock(this), and never changed in place.
        /// </summary>
        private IEnumerable<ShrinkPIPElement> currentPipElements = null;
        /// <summary>
        /// The most recently started walk; only this thread may publish its result.
        /// </summary>
        private System.Threading.Thread loadElementsTask = null;
        private readonly WindowItem windowItem;

        public ShrinkPIPElementsMapper(WindowItem windowItem)
        {
            uia = new Interop.UIAutomationClient.CUIAutomationClass();
            domTreeWalker = uia.CreateTreeWalker(uia.CreateTrueCondition());
            root = uia.ElementFromHandle(windowItem.Hwnd);
            this.windowItem = windowItem;
        }

        /// <summary>
        /// Returns at once; the walk runs on a new thread, and onLoaded runs on that thread, not on
        /// the caller's. Without abortCurrent, a call made while a walk is alive is dropped, so its
        /// onLoaded never runs.
        /// </summary>
        public void ReloadElements(Action onLoaded, bool abortCurrent = false)
        {
            // With abortCurrent, a running walk is replaced: it ends on its own and publishes nothing.
            if (loadElementsTask != null && loadElementsTask.IsAlive && !abortCurrent)
            {
                return;
            }

            loadElementsTask = new System.Threading.Thread(() =>
            {
                try
                {
                    // The slow walk runs outside the lock, so GetPIPElementFromPoint keeps
                    // answering from the previous map meanwhile.
                    var _currentPipElements = GetShrinkPipElements(root);
                    lock (this)
                    {
                        // A newer call has replaced this walk, so its result is dropped. For
                        // example, walk A is running and a call with abortCurrent starts B; when A
                        // finishes first, the field holds B, so A returns without publishing.
                        if (loadElementsTask != System.Threading.Thread.CurrentThread)
                        {
                            return;
                        }
                        currentPipElements = _currentPipElements;
                    }
                    onLoaded.Invoke();
                }
                catch (Exception) { }
            });
            loadElementsTask.Start();
        }

        /// <summary>
        /// Bounds are inclusive on all four edges. Returns null before the first publish, for an
        /// empty map, or when no element contains the point. Because the priority test uses a
        /// strict less-than, ties keep the element found first in walk order, which is parent
        /// before child. A Hand button inside an IBeam document is returned over the document.
        /// </summary>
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

        /// <summary>
        /// Depth-first walk over the descendants of element, not element itself. Returns an empty
        /// list for a null element or when the first child cannot be read. windowTitle is read from
        /// the window once, on first need, and passed down to every nested call.
        /// </summary>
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
                // Off-screen elements are skipped together with their whole subtree, since the
                // recursive call is inside this check.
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
                                // A document gets IBeam only when it has no native window of its
                                // own, its name is not part of the window title, and it reports a
                                // text pattern. A document with an empty name never passes,
                                // because every string contains the empty string.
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
                        // If the role property is not an int, the pattern does not match and this
                        // step is skipped.
                        if (element.GetCurrentPropertyValue((int)Interop.UIAutomationClient.UIA_PropertyIds.UIA_LegacyIAccessibleRolePropertyId) is int role)
                        {
                            switch (role)
                            {
                                case ROLE_SYSTEM_LISTITEM:
                                    // List items count as clickable only when they support Invoke.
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
                        // Only elements whose default action is "click" and that are under 40% of
                        // the window in both width and height get Hand. For a 1000 x 800 window, a
                        // 300 x 200 element gives 0.3 and 0.25 and passes, while a 500-wide one
                        // gives 0.5 and fails. The double cast avoids integer division. A window
                        // size of zero yields infinity or NaN, and either fails the comparison.
                        if (element.GetCurrentPropertyValue((int)Interop.UIAutomationClient.UIA_PropertyIds.UIA_LegacyIAccessibleDefaultActionPropertyId) is string defaultAction && defaultAction == "click" && (double)(element.CurrentBoundingRectangle.right - element.CurrentBoundingRectangle.left) / windowItem.XSize < 0.4 && (double)(element.CurrentBoundingRectangle.bottom - element.CurrentBoundingRectangle.top) / windowItem.YSize < 0.4)
                        {
                            cursorType = Cursors.Hand;
                        }
                    }

                    // Unnamed elements are left out, but their children are still walked just
                    // below.
                    if (cursorType != null && element.CurrentName != string.Empty)
                    {
                        shrinkPipElements.Add(new ShrinkPIPElement(element, cursorType));
                    }

                    // Construct mapping data recursively using Depth-first search algorithm
                    shrinkPipElements.AddRange(GetShrinkPipElements(element, windowTitle));
                }
                // A failed sibling step ends this level only; the elements gathered so far are
                // still returned to the caller.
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
