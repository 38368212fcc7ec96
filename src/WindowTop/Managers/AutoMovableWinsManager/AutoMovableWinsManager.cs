/*
 * Keeps a set of registered WPF windows clear of other on-screen content by moving each one to a
 * free spot on its target monitor. Callers register windows with AddAutoMoveableWindow or
 * AddWpfScreenElement and remove them with DeleteWindowElement. Apart from a registration into an
 * empty set, these changes are queued in threadTaskActions and run by a background thread just
 * before its next pass. Each pass starts after a one-second sleep and collects obstacles from
 * three sources: UI Automation controls of unminimized windows on the current virtual desktop, the
 * registered windows themselves, and native windows added by handle. FindElementAvailablePosition
 * then picks a non-overlapping spot for each auto-moving window, and the thread clamps it to the
 * monitor work area and moves the window there. The thread ends once no registered windows remain,
 * and the next registration starts a new one.
 */
#nullable enable

using Interop.UIAutomationClient;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using WindowTop.Helpers;
using WindowTop.UI.Features.AutoMove;
using static WindowTop.Managers.AutoMovableWinsManager.AutoMovableWinsManager;

namespace WindowTop.Managers.AutoMovableWinsManager;

#region AutoMovableWinsManager
public class AutoMovableWinsManager
{
    private static readonly Logger log = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The worker holds this lock for its whole gather-and-move step, so other code that takes it
    /// will not run during a pass.
    /// </summary>
    public static object LockObject { get; private set; } = new object();

    #region Private Static Fields
    /// <summary>
    /// Created once by InitIUIAutomationIfNeeded, which StartOrResumeElementsManager calls before
    /// starting the worker; the UIA scan methods below assume both this and domTreeWalker are set.
    /// </summary>
    private static CUIAutomation uia;
    /// <summary>
    /// Built from a true condition, so the walker visits every element of the raw UI Automation
    /// tree rather than a filtered view.
    /// </summary>
    private static IUIAutomationTreeWalker domTreeWalker;

    /// <summary>
    /// Registered windows. It is changed directly only when it is empty; otherwise the changes go
    /// through queued actions that the worker runs before enumerating it, so the list does not
    /// change during the worker's own loops.
    /// </summary>
    private static readonly List<WpfWindowScreenElement> wpfScreenElements = [];
    /// <summary>
    /// Pending changes to wpfScreenElements. The list is also the lock that FindWindowScreenElement
    /// shares with the worker while the worker runs and clears the queue.
    /// </summary>
    private static readonly List<Action> threadTaskActions = [];
    
    // non moveable windows/elements
    private static readonly List<HwndScreenElement> hwndScreenElements = [];
    #endregion

    #region Private Static Methods

    #region UIAutomationElements
    
    /// <summary>
    /// Walks the children of element depth first and returns the visible controls of interest as
    /// leaves. Containers that do not qualify are not returned; their children are examined
    /// instead. For example, a pane holding two buttons contributes the two buttons and not the
    /// pane.
    /// </summary>
    private static IEnumerable<IUIAutomationElement> GetVisibleAutomationElements(IUIAutomationElement element)
    {
        List<IUIAutomationElement> elements = [];
        // A null element yields an empty list, so callers can pass a failed lookup straight in.
        if (element == null)
        {
            return elements;
        }
        try
        {
            // The parameter is reused as the cursor that steps across this level's siblings.
            element = domTreeWalker.GetFirstChildElement(element);
        }
        catch (COMException e)
        {
            log.Error($"Failed to get the first child element from {nameof(domTreeWalker)}, from the current element. Exception: {e.Message}");
            return elements; // no children
        }
        while (element != null)
        {
            // if visible
            try
            {
                // CurrentIsOffscreen is an integer flag where 0 means on screen; an offscreen
                // element is skipped together with its whole subtree.
                if (element.CurrentIsOffscreen == 0)
                {
                    bool acceptableTargetToBranch = false;
                    switch (element.CurrentControlType)
                    {
                        // A group counts as a target only when it has a name. Unnamed groups are
                        // treated as plain containers and searched further down.
                        case UIA_ControlTypeIds.UIA_GroupControlTypeId:
                            if (element.CurrentName != string.Empty)
                            {
                                acceptableTargetToBranch = true;
                            }
                            break;

                        case UIA_ControlTypeIds.UIA_ButtonControlTypeId:
                        case UIA_ControlTypeIds.UIA_CheckBoxControlTypeId:
                        case UIA_ControlTypeIds.UIA_ComboBoxControlTypeId:
                        case UIA_ControlTypeIds.UIA_EditControlTypeId:
                        case UIA_ControlTypeIds.UIA_HyperlinkControlTypeId:
                        case UIA_ControlTypeIds.UIA_ImageControlTypeId:
                        case UIA_ControlTypeIds.UIA_ListItemControlTypeId:
                        case UIA_ControlTypeIds.UIA_TabItemControlTypeId:
                        case UIA_ControlTypeIds.UIA_TextControlTypeId:
                        case UIA_ControlTypeIds.UIA_TreeControlTypeId:
                        case UIA_ControlTypeIds.UIA_TreeItemControlTypeId:
                        case UIA_ControlTypeIds.UIA_SplitButtonControlTypeId:
                        case UIA_ControlTypeIds.UIA_TitleBarControlTypeId:
                            acceptableTargetToBranch = true;
                            break;
                    }
                    // Qualifying elements end the descent here, so their own children are never
                    // added separately.
                    if (acceptableTargetToBranch)
                    {
                        elements.Add(element);
                    }
                    else
                    {
                        elements.AddRange(GetVisibleAutomationElements(element));
                    }
                }
            }
            catch (COMException e)
            {
                // A failed property read drops this element and its subtree, but the walk still
                // moves on to the next sibling below.
                log.Warn($"Failed to read properties of the current element, Exception: {e.Message}. Skipping element");
            }

            try
            {
                element = domTreeWalker.GetNextSiblingElement(element);
            }
            catch (COMException e)
            {
                // Without a next sibling the level cannot continue, so the loop stops and the
                // elements found so far are kept.
                log.Warn($"Failed to get the next element from {nameof(domTreeWalker)}, Exception: {e.Message}. Breaking the loop");
                break;
            }
        }
        return elements;
    }
    #endregion
    
    #region ScreenElements

    /// <summary>
    /// Builds the UI Automation obstacles for the current layout, window by window in the
    /// z-order-sorted WindowManager list. It keeps only controls that are not fully inside an
    /// earlier unminimized window. When another thread shrinks or reorders the list mid-scan, it
    /// sets aborted and returns what it has so far.
    /// </summary>
    private static IEnumerable<IUIAutomationScreenElement> GetRequestedUiaScreenElements(out bool aborted)
    {
        aborted = false;

        // get sorted list
        lock (WindowManager.Windows)
        {
            // Sorting under the shared lock keeps other users of that lock from seeing a
            // half-sorted list.
            WindowManager.SortWindowItemsByZOrder();
        }

        var result = new List<IUIAutomationScreenElement>();
        // Count is read without the lock here, so each index is checked again under the lock
        // before it is used.
        for (int i = 0; i < WindowManager.Windows.Count; i++)
        {
            WindowItem windowItem;
            lock (WindowManager.Windows)
            {
                if (i > WindowManager.Windows.Count - 1)
                {
                    log.Warn($"Windows list resized changed while iterating from another thread");
                    aborted = true;
                    return result;
                }
                windowItem = WindowManager.Windows[i];
            }
            // Windows that are minimized, on another virtual desktop or fully covered are skipped
            // before the costly automation tree walk.
            if (windowItem.IsOnCurrentVirtualDesktop && !windowItem.IsMinimized())
            {
                if (windowItem.IsWindowFullyCoveredByOtherWindows(i))
                {
                    continue;
                }

                IUIAutomationElement? rootElement;
                try
                {
                    rootElement = uia.ElementFromHandle(windowItem.Hwnd);
                }
                catch (COMException e)
                {
                    // A window whose root element cannot be fetched is skipped, and the scan goes
                    // on with the next window.
                    log.Error($"Failed to get the element from {nameof(domTreeWalker)}, from the current root window. Exception: {e.Message}. Skipping window {windowItem.GetTitle()}");
                    continue;
                }

                var domElements = GetVisibleAutomationElements(rootElement);

                foreach (var element in domElements)
                {
                    int x, y, xSize, ySize;

                    try
                    {
                        // These property reads are fresh COM calls and may throw; any exception
                        // skips just this element.
                        if (element.CurrentControlType == UIA_ControlTypeIds.UIA_GroupControlTypeId &&
                            element.CurrentName == string.Empty)
                        {
                            continue;
                        }
                        // throws COMExc
                        x = element.CurrentBoundingRectangle.left;
                        // From here y holds the width and xSize holds the top edge. For example, a
                        // rectangle with left 100, top 50, right 300 and bottom 90 gives x=100,
                        // y=200, xSize=50, ySize=40.
                        y = element.CurrentBoundingRectangle.right - x;

                        xSize = element.CurrentBoundingRectangle.top;
                        ySize = element.CurrentBoundingRectangle.bottom - xSize;
                    }
                    catch (Exception e)
                    {
                        log.Warn($"Error - failed to get size of element/current element name property. Exception: {e.Message}");
                        continue;
                    }
                    // Elements with zero width (y) or zero height (ySize) cannot block anything
                    // and are dropped.
                    if (y == 0 || ySize == 0)
                    {
                        continue;
                    }

                    bool hasOverlayingWindow = false;

                    lock (WindowManager.Windows)
                    {
                        // Both the length and the handle at index i are checked, because another
                        // thread may have resized or reordered the list since the earlier lock.
                        if (i > WindowManager.Windows.Count - 1 || windowItem.Hwnd != WindowManager.Windows[i].Hwnd)
                        {
                            log.Warn($"Windows list changed/resizing while iterating from another thread");
                            aborted = true;
                            return result;
                        }
                        // The element is dropped only when its whole rectangle lies inside an
                        // unminimized window earlier in the sorted list. With the example above, a
                        // window at X=0, Y=0 of size 400x100 covers it, while one of size 250x100
                        // does not, since 100+200 exceeds 250.
                        for (int j = i - 1; j >= 0; j--)
                        {
                            if (!WindowManager.Windows[j].IsMinimized() && x >= WindowManager.Windows[j].X &&
                                x + y <= WindowManager.Windows[j].X + WindowManager.Windows[j].XSize && xSize >= WindowManager.Windows[j].Y &&
                                xSize + ySize <= WindowManager.Windows[j].Y + WindowManager.Windows[j].YSize)
                            {
                                hasOverlayingWindow = true;
                                break;
                            }
                        }
                    }
                    if (!hasOverlayingWindow)
                    {
                        // The constructor takes (x, y, xSize, ySize), so passing xSize before y
                        // gives X=100, Y=50, XSize=200, YSize=40 for the example above.
                        result.Add(new IUIAutomationScreenElement(element, x, xSize, y, ySize));
                    }
                }
            }
        }
        return result;
    }


    #endregion

    #endregion

    #region Public Static Methods

    #region WpfScreenElements & HwndScreenElements

    /// <summary>
    /// Looks a window up by its IAutoMoveableWindow reference. It holds the queue lock so the
    /// lookup does not run while the worker is applying queued additions or removals.
    /// </summary>
    private static WpfWindowScreenElement? FindWindowScreenElement(IAutoMoveableWindow moveableWindow)
    {
        lock (threadTaskActions)
        {
            return wpfScreenElements.FirstOrDefault(wpfScreenElement => wpfScreenElement.Element == moveableWindow);
        }
    }
    /// <summary>
    /// Registers a window for auto-moving and returns its screen element, or the existing element
    /// when the same window is already registered. xStart and yStart become StartX and StartY.
    /// </summary>
    public static WpfWindowScreenElement? AddAutoMoveableWindow(IAutoMoveableWindow element,
        IAutoMovePositionResolver? virtualElement, nint nativeHwnd, int xStart, int yStart, bool keepStartXY)
    {
        var foundedElement = FindWindowScreenElement(element);
        if (foundedElement != null)
        {
            return foundedElement;
        }

        // With no resolver given, the element falls back to DefaultPositionResolver on nativeHwnd.
        // The constructor reads the current rectangle, so X and Y hold the window's present
        // position.
        WpfWindowScreenElement wpfScreenElement = new(element, virtualElement, nativeHwnd, xStart, yStart, keepStartXY);

        // Adding the element and moving it to its stored X and Y always happen together, whether
        // run now or later on the worker.
        Action threadTaskAction = () =>
        {
            wpfScreenElements.Add(wpfScreenElement);
            wpfScreenElement.MoveToDefinedPositionThreadSafe();
        };

        // The worker loop only runs while the list is non-empty, so a queued action would never be
        // drained. The first window is therefore added on the calling thread, and then the worker
        // is started.
        if (wpfScreenElements.Count == 0)
        {
            threadTaskAction.Invoke();
            StartOrResumeElementsManager(); 
            return wpfScreenElement;
        }
        // Otherwise the worker applies the addition before its next pass, after up to about a
        // second's sleep.
        lock (threadTaskActions)
        {
            threadTaskActions.Add(threadTaskAction);
        }
        return wpfScreenElement;
    }
    /// <summary>
    /// Same path as AddAutoMoveableWindow for an element built by the caller; an element whose
    /// window is already registered is ignored.
    /// </summary>
    public static void AddWpfScreenElement(WpfWindowScreenElement wpfScreenElement)
    {
        var foundedElement = FindWindowScreenElement(wpfScreenElement.Element);
        if (foundedElement != null)
        {
            return;
        }
        Action threadTaskAction = () =>
        {
            wpfScreenElements.Add(wpfScreenElement);
            wpfScreenElement.MoveToDefinedPositionThreadSafe();
        };

        if (wpfScreenElements.Count == 0)
        {
            threadTaskAction.Invoke();
            StartOrResumeElementsManager();
            return;
        }
        lock (threadTaskActions)
        {
            threadTaskActions.Add(threadTaskAction);
        }
   
    }

    #endregion
    
    #region ManagingAllElements
    /// <summary>
    /// Set when a worker is started and cleared by StopElementsManager or when the current worker
    /// leaves its loop.
    /// </summary>
    public static bool IsRunning { get; private set; } = false;

    /// <summary>
    /// Creates the automation object and tree walker only once; later calls reuse them.
    /// </summary>
    private static void InitIUIAutomationIfNeeded()
    {
        if (uia != null)
        {
            // already init
            return;
        }
        uia = new CUIAutomationClass();
        domTreeWalker = uia.CreateTreeWalker(uia.CreateTrueCondition());
    }

    private static Thread? threadToProcessItemsPositions;
    /// <summary>
    /// Any live worker is aborted before a fresh one is created, so this also serves to restart
    /// processing with the current state.
    /// </summary>
    public static void StartOrResumeElementsManager()
    {
        InitIUIAutomationIfNeeded();

        if (threadToProcessItemsPositions != null && threadToProcessItemsPositions.IsAlive)
        {
            // trying to kill thread if still running
            threadToProcessItemsPositions.Abort();
        }
        threadToProcessItemsPositions = new Thread(UpdateDomElementPositionsThread);
        threadToProcessItemsPositions.Start();
        IsRunning = true;
    }
    /// <summary>
    /// Does nothing when no worker has been started or it has been stopped.
    /// </summary>
    public static void SuspendAll()
    {
        threadToProcessItemsPositions?.Suspend();
    }

    public static void ResumeAll()
    {
        threadToProcessItemsPositions?.Resume();
    }
    /// <summary>
    /// Aborts the worker if it is alive, logs any exception from the abort, and then always clears
    /// the worker state.
    /// </summary>
    public static void StopElementsManager()
    {
        if (threadToProcessItemsPositions != null && threadToProcessItemsPositions.IsAlive)
        {
            try
            {
                threadToProcessItemsPositions?.Abort();
            }
            catch (Exception exc)
            {
                log.Warn(exc);
            }
        }
        // The field is cleared even when the abort threw, so the next registration into an empty
        // list starts a new worker.
        OnElementManagerStopped();
    }

    private static void OnElementManagerStopped()
    {
        threadToProcessItemsPositions = null;
        IsRunning = false;
    }
    #endregion

    /// <summary>
    /// Searches for a spot where wpfWindowElement overlaps no relevant screen element and stays
    /// inside its monitor's work area. It returns true with that spot in xPos and yPos, or false to
    /// leave the window where it is. It tries up to eight directions from the current spot, in an
    /// order set by PreferredLocation. When none works, it restarts from the position of each other
    /// registered window in turn.
    /// </summary>
    private static bool FindElementAvailablePosition(WpfWindowScreenElement wpfWindowElement,
        IEnumerable<WpfWindowScreenElement> otherWindowElements, IReadOnlyCollection<IScreenElement> screenElements, out int xPos, out int yPos)
    {
        bool hasAnyMatchingCoordinates = false;
        // The search starts from the window's current position, read before the rectangle is
        // reloaded below.
        xPos = wpfWindowElement.X; // desired position
        yPos = wpfWindowElement.Y; // desired position

        if (screenElements.Count == 0)
        {
            // no elements
            return false;
        }
        
        // Each direction gets a step number from 1 to 8; the step loop below tries them in that
        // order.
        int direction_left, direction_right, direction_up, direction_down;
        int direction_left_up, direction_right_up, direction_right_down, direction_left_down;
        
        var prefferedLocation = wpfWindowElement.Element.PreferredLocation;

        switch (prefferedLocation)
        {
            case PreferredLocation.Left:
                direction_left = 1;
                direction_left_up = 2;
                direction_left_down = 3;
                direction_right = 4;
                direction_right_down = 5;
                direction_right_up = 6;
                direction_down = 7;
                direction_up = 8;
                break;
            case PreferredLocation.Right: // right
                direction_right = 1;
                direction_right_down = 2;
                direction_right_up = 3;
                direction_left = 4;
                direction_left_down = 5;
                direction_left_up = 6;
                direction_down = 7;
                direction_up = 8;
                break;
            // DontCare falls into this branch as well, giving the order right, left, down, up and
            // then the diagonals.
            default: // not specified or top pos
                direction_right = 1;
                direction_left = 2;
                direction_down = 3;
                direction_up = 4;
                direction_right_down = 5;
                direction_right_up = 6;
                direction_left_down = 7;
                direction_left_up = 8;
                break;
        }

        // Refreshes the window's own size, which every overlap and bounds test below uses.
        wpfWindowElement.ReloadRectThreadSafe();

        // otherWindowElements contains every registered window, this one included; the outcome of
        // each round is decided after the step loop.
        foreach (var otherWindowElement in otherWindowElements)
        {
            int foundLocationPixelsDistance = -1;

            for (int currentStep = 1; currentStep <= 8; currentStep++)
            {
                bool hasCoveredAnyWindow = false;
                // in x axis starting from left of any row
                int foundedLocationPixelsDistance = 0;
                bool foundPreferredPosition = true;
                bool foundAnyPosition = false;
                var tmpXPos = xPos;
                var tmpYPos = yPos;
                // A pass that shifts the candidate past an overlap is followed by another full
                // pass from the new spot. The loop ends when a pass finds no overlap (a free spot)
                // or when a shift leaves the work area. Shifts in one direction only move further
                // that way, so a pass cannot undo earlier progress.
                while (!foundAnyPosition && !hasCoveredAnyWindow)
                {
                    bool dynamicRowElementHasCoveredAnyWindow = false;
                    // Skipped as obstacles: the window itself, the native entry for its own
                    // handle, and registered windows with a lower Priority value. With priorities
                    // 2 and 1, the window with 2 ignores the one with 1, while the one with 1
                    // still avoids the one with 2.
                    foreach (var curScrElement in screenElements)
                    {
                        // we are targeting other elements
                        if (curScrElement == wpfWindowElement)
                        {
                            continue;
                        }
                        if (curScrElement is HwndScreenElement hwndScreenElement &&
                            wpfWindowElement.Hwnd == hwndScreenElement.Hwnd)
                        {
                            continue;
                        }
                        if (curScrElement is WpfWindowScreenElement otherScreenWindowElement &&
                            wpfWindowElement.Element.Priority > otherScreenWindowElement.Element.Priority)
                        {
                            continue;
                        }
                        // Edges that touch count as overlap, which is why every shift below places
                        // the window one pixel clear of the obstacle.
                        if (tmpXPos <= curScrElement.X + curScrElement.XSize &&
                            tmpXPos + wpfWindowElement.XSize >= curScrElement.X &&
                            tmpYPos <= curScrElement.Y + curScrElement.YSize &&
                            tmpYPos + wpfWindowElement.YSize >= curScrElement.Y)
                        {

                            // we dont have any valid position on this element
                            // current window intersect with curScrElement
                            int additionalDistance = 0;
                            if (currentStep == direction_left)
                            {
                                // Example: an obstacle at X=500 and a window 300 wide give
                                // tmpXPos=199, so the window's right edge at 499 stays clear.
                                tmpXPos = curScrElement.X - wpfWindowElement.XSize - 1;

                                // left
                                if (prefferedLocation == PreferredLocation.DontCare)
                                {
                                    // Only DontCare measures how far a shift strays from the
                                    // start. Otherwise additionalDistance stays 0.
                                    additionalDistance = xPos - tmpXPos;
                                }
                            }
                            else if (currentStep == direction_left_up)
                            {
                                tmpXPos = curScrElement.X - wpfWindowElement.XSize - 1;
                                tmpYPos = curScrElement.Y - wpfWindowElement.YSize - 1;
                                if (prefferedLocation == PreferredLocation.DontCare)
                                {
                                    int distanceX = xPos - tmpXPos;
                                    int distanceY = yPos - tmpYPos;
                                    // Diagonal offsets use the straight-line distance, truncated:
                                    // offsets of 30 and 40 give 50.
                                    additionalDistance = (int)Math.Sqrt(distanceX * distanceX + distanceY * distanceY);
                                }
                            }
                            else if (currentStep == direction_left_down)
                            {
                                tmpXPos = curScrElement.X - wpfWindowElement.XSize - 1;
                                tmpYPos = curScrElement.Y + curScrElement.YSize + 1;
                                if (prefferedLocation == PreferredLocation.DontCare)
                                {
                                    int distanceX = xPos - tmpXPos;
                                    int distanceY = tmpYPos - yPos;
                                    additionalDistance = (int)Math.Sqrt(distanceX * distanceX + distanceY * distanceY);
                                }
                            }
                            else if (currentStep == direction_right)
                            {
                                tmpXPos = curScrElement.X + curScrElement.XSize + 1;
                                // right
                                if (prefferedLocation == PreferredLocation.DontCare)
                                {
                                    additionalDistance = tmpXPos - xPos;
                                }
                            }
                            else if (currentStep == direction_right_up)
                            {
                                tmpXPos = curScrElement.X + curScrElement.XSize + 1;
                                // This check of the right edge comes before the vertical shift,
                                // and the general bounds checks below repeat it.
                                if (tmpXPos + wpfWindowElement.XSize >=
                                    wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Right)
                                {
                                    hasCoveredAnyWindow = true;
                                }
                                tmpYPos = curScrElement.Y - wpfWindowElement.YSize - 1;
                                if (prefferedLocation == PreferredLocation.DontCare)
                                {
                                    int distanceX = tmpXPos - xPos;
                                    int distanceY = yPos - tmpYPos;
                                    additionalDistance = (int)Math.Sqrt(distanceX * distanceX + distanceY * distanceY);
                                }
                            }
                            else if (currentStep == direction_right_down)
                            {
                                tmpXPos = curScrElement.X + curScrElement.XSize + 1;
                                tmpYPos = curScrElement.Y + curScrElement.YSize + 1;
                                if (prefferedLocation == PreferredLocation.DontCare)
                                {
                                    int distanceX = tmpXPos - xPos;
                                    int distanceY = tmpYPos - yPos;
                                    additionalDistance = (int)Math.Sqrt(distanceX * distanceX + distanceY * distanceY);
                                }
                            }
                            else if (currentStep == direction_up)
                            {
                                tmpYPos = curScrElement.Y - wpfWindowElement.YSize - 1;
                                // up
                                if (prefferedLocation == PreferredLocation.DontCare)
                                {
                                    additionalDistance = yPos - tmpYPos;
                                }
                            }
                            else if (currentStep == direction_down)
                            {
                                tmpYPos = curScrElement.Y + curScrElement.YSize + 1;
                                //down
                                if (prefferedLocation == PreferredLocation.DontCare)
                                {
                                    additionalDistance = tmpYPos - yPos;
                                }
                            }

                            // Reaching or passing the left, top or right edge of the work area
                            // ends this direction; the bottom edge only counts once passed.
                            if (tmpXPos + wpfWindowElement.XSize >=
                                wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Right)
                            {
                                // if valid target position is out of left/right our target monitor
                                hasCoveredAnyWindow = true;
                            }
                            if (tmpXPos <= wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Left)
                            {
                                // if valid target position is out of left/right our target monitor
                                hasCoveredAnyWindow = true;
                            }
                            if (tmpYPos + wpfWindowElement.YSize >
                                wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Bottom)
                            {
                                // if valid target position is out of bot/top our target monitor
                                hasCoveredAnyWindow = true;
                            }
                            if (tmpYPos <= wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Top)
                            {
                                // if valid target position is out of bot/top our target monitor
                                hasCoveredAnyWindow = true;
                            }

                            // Any overlap in this pass means the spot was not free, so another
                            // pass is needed unless the direction already left the work area.
                            dynamicRowElementHasCoveredAnyWindow = true;

                            // Under DontCare, the first in-bounds overlap records its offset from
                            // the start and clears foundPreferredPosition; later offsets replace
                            // it only when they are not larger. Under other modes
                            // additionalDistance is 0, so the record simply stays 0.
                            if ((prefferedLocation == PreferredLocation.DontCare && !hasCoveredAnyWindow &&
                                 foundPreferredPosition) || additionalDistance <= foundedLocationPixelsDistance)
                            {
                                // try find closer position
                                foundedLocationPixelsDistance = additionalDistance;
                                foundPreferredPosition = false;
                            }
                        }
                    }
                    foundAnyPosition = !dynamicRowElementHasCoveredAnyWindow && !hasCoveredAnyWindow;
                }
                if (foundAnyPosition)
                {
                    hasAnyMatchingCoordinates = true;
                    // The value -1 means nothing has been recorded yet. Only DontCare ever
                    // records, so under other modes this holds on every successful step.
                    if (foundLocationPixelsDistance == -1 || foundedLocationPixelsDistance < foundLocationPixelsDistance)
                    {
                        if (prefferedLocation == PreferredLocation.DontCare)
                        {
                            // keeping record for the best smallest among all
                            foundLocationPixelsDistance = foundedLocationPixelsDistance;
                        }
                        // Later steps start from this already free spot, find it free without
                        // moving, and keep it. In effect the first direction in the order that
                        // succeeds decides the result, and under DontCare the next step records
                        // distance 0 and returns at once.
                        xPos = tmpXPos;
                        yPos = tmpYPos;

                        // A distance of 0 means the candidate was free where it started, so
                        // nothing closer can exist.
                        if (foundLocationPixelsDistance == 0)
                        {
                            // no better possible solution available
                            return true;
                        }
                    }

                }
            }

            // Any success in this round ends the search, so later registered windows are only used
            // as starting points after total failure.
            if (hasAnyMatchingCoordinates)
            {
                return true; // hasAnyMatchingCoordinates
            }

            // After a failed round the search restarts from another registered window's position;
            // when the round was for this window itself, the current start is kept.
            if (wpfWindowElement != otherWindowElement)
            {
                // just replace window to follow other ones preffered chain location
                xPos = otherWindowElement.X;
                yPos = otherWindowElement.Y;
            }
        }
        return false;
    }

    #region ElementsManagerProcess
    /// <summary>
    /// Worker loop: about once a second it applies queued registrations and removals, rebuilds the
    /// obstacle list and repositions every auto-moving window. It exits when the registered list is
    /// empty.
    /// </summary>
    private static void UpdateDomElementPositionsThread()
    {
        // Once a queued removal empties the list, the loop ends after that pass, and a later
        // registration restarts the worker through the empty-list path.
        while (wpfScreenElements.Count > 0)
        {
            Thread.Sleep(1000);
            try
            {
                // Count is checked without the lock as a cheap skip; the actions run and the queue
                // is cleared under the lock, so nothing queued in between is lost.
                if (threadTaskActions.Count > 0)
                {
                    lock (threadTaskActions)
                    {
                        foreach (var threadTaskAction in threadTaskActions)
                        {
                            threadTaskAction();
                        }
                        threadTaskActions.Clear();
                    }
                }

                // Obstacles are rebuilt from scratch each pass: automation controls first, then
                // the registered windows, then the native windows.
                lock (LockObject)
                {
                    // reload positions for uiaElements
                    List<IScreenElement> screenElements = new(GetRequestedUiaScreenElements(out bool aborted));

                    // feed from our windows elements 
                    screenElements.AddRange(wpfScreenElements);


                    // and then hwndList
                    foreach (var handle in hwndScreenElements)
                    {
                        // Native entries have a zero rectangle until reloaded, so each one is
                        // refreshed before use.
                        handle.ReloadRectThreadSafe();
                        screenElements.Add(handle);
                    }

                    // A snapshot of all registered windows, used by the search as alternative
                    // starting points.
                    List<WpfWindowScreenElement> otherWindowElements = new(wpfScreenElements);
                    foreach (var wpfWindowElement in wpfScreenElements)
                    {
                        // Windows with AutoMove turned off keep their place, though they still act
                        // as obstacles for the others.
                        if (wpfWindowElement.AutoMove &&
                            FindElementAvailablePosition(wpfWindowElement, otherWindowElements, screenElements,
                                out int x, out int y))
                        {
                            // The found spot is clamped into the work area. With Left 0, Right
                            // 1920, width 300 and x=1700, the right edge 2000 exceeds 1920, so x
                            // becomes 1620.
                            if (x < wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Left)
                            {
                                x = wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Left;
                            }
                            else if (x + wpfWindowElement.XSize >
                                     wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Right)
                            {
                                x = wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Right - wpfWindowElement.XSize;
                            }


                            if (y < wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Top)
                            {
                                y = wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Top;
                            }
                            else if (y + wpfWindowElement.YSize >
                                     wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Bottom)
                            {
                                y = wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Bottom - wpfWindowElement.YSize;
                            }
                            wpfWindowElement.X = x;
                            wpfWindowElement.Y = y;
                            // Unless KeepStartXY is set, the start position follows every
                            // automatic move.
                            if (!wpfWindowElement.KeepStartXY)
                            {
                                wpfWindowElement.StartX = x;
                                wpfWindowElement.StartY = y;
                            }
                            wpfWindowElement.MoveToDefinedPositionThreadSafe();
                            // Reloading right after the move lets later windows in this same pass
                            // see this window at its new place.
                            wpfWindowElement.ReloadRectThreadSafe();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Exceptions are logged and the loop continues with the next cycle, so one failed
                // pass does not stop the worker.
                log.Warn($"Exception occurred in {nameof(UpdateDomElementPositionsThread)}. Exception message: " +
                              exc.Message);
            }
        }
        // Only the current worker clears IsRunning, so a replaced worker that ends late does not
        // reset the flag for its successor.
        if (threadToProcessItemsPositions == Thread.CurrentThread) IsRunning = false;
    }
    #endregion
    #region ElementDestroyHandling

    /// <summary>
    /// Removal is queued for the worker rather than done here, so it never changes the list during
    /// a pass; an unregistered window is ignored.
    /// </summary>
    public static void DeleteWindowElement(IAutoMoveableWindow windowElement)
    {
        var foundedElement = FindWindowScreenElement(windowElement);
        if (foundedElement == null)
        {
            return;
        }
        lock (threadTaskActions)
        {
            threadTaskActions.Add(
                () =>
                {
                    wpfScreenElements.Remove(foundedElement);
                }
            );
        }
    }
    #endregion

    #region StaticElements
    /// <summary>
    /// Native obstacles are matched by handle value.
    /// </summary>
    private static HwndScreenElement? FindNativeHwndScreenElement(IntPtr hwnd)
    {
        return hwndScreenElements.FirstOrDefault(staticScreenElementsHwnd => hwnd == staticScreenElementsHwnd.Hwnd);
    }
    /// <summary>
    /// Registers a native window as a fixed obstacle that is never moved; a handle already present
    /// is ignored.
    /// </summary>
    public static void AddScreenStaticElementHwnd(IntPtr hwnd)
    {
        var foundedHwnd = FindNativeHwndScreenElement(hwnd);
        if (foundedHwnd != null)
        {
            return;
        }
        hwndScreenElements.Add(new HwndScreenElement(hwnd));
    }
    /// <summary>
    /// Removes a native obstacle by handle; an unknown handle is ignored.
    /// </summary>
    public static void DeleteStaticScreenElementHwnd(IntPtr hwnd)
    {
        var screenElement = FindNativeHwndScreenElement(hwnd);
        if (screenElement == null)
        {
            return;
        }
        hwndScreenElements.Remove(screenElement);
    }
    #endregion
    #endregion
    #region PrivateClasses
    /// <summary>
    /// Obstacle for one UI Automation control, with its rectangle captured when the scan built it.
    /// </summary>
    private class IUIAutomationScreenElement(IUIAutomationElement nativeElement, int x, int y, int xSize, int ySize) : IScreenElement
    {
        public int X { get; set; } = x;
        public int Y { get; set; } = y;

        public int XSize { get; set; } = xSize;
        
        public int YSize { get; set; } = ySize;

        // private members
        private IUIAutomationElement Element { get; set; } = nativeElement;
        /// <summary>
        /// Each property access is a separate COM call, so the four values are read in four
        /// separate calls.
        /// </summary>
        public void ReloadRectThreadSafe()
        {
            X = Element.CurrentBoundingRectangle.left;
            Y = Element.CurrentBoundingRectangle.top;
            XSize = Element.CurrentBoundingRectangle.right - X;
            YSize = Element.CurrentBoundingRectangle.bottom - Y;
        }
    }

    /// <summary>
    /// Obstacle for a native window given by handle; its rectangle is zero until
    /// ReloadRectThreadSafe runs.
    /// </summary>
    private class HwndScreenElement(IntPtr hwnd) : IScreenElement
    {
        public IntPtr Hwnd { get; private set; } = hwnd;

        public int X { get; set; }

        public int Y { get; set; }

        public int XSize { get; set; }

        public int YSize { get; set; }

        /// <summary>
        /// GetWindowRect returns the window's rectangle in screen coordinates, which this converts
        /// into position plus width and height.
        /// </summary>
        public void ReloadRectThreadSafe()
        {
            Win32Native.RECT rect = new Win32Native.RECT();
            Win32Native.GetWindowRect(Hwnd, ref rect);
            X = rect.Left;
            Y = rect.Top;
            XSize = rect.Right - rect.Left;
            YSize = rect.Bottom - rect.Top;
        }
    }

    /// <summary>
    /// Resolver used when no custom resolver is supplied: it reads positions from the native window
    /// and moves that same window.
    /// </summary>
    private class DefaultPositionResolver : IAutoMovePositionResolver
    {
        private readonly IntPtr hwnd;
        public int VirtualX { get; private set; }
        public int VirtualY { get; private set; }
        public int VirtualXSize { get; private set; }
        public int VirtualYSize { get; private set; }

        public DefaultPositionResolver(IntPtr hwnd)
        {
            this.hwnd = hwnd;
        }
        /// <summary>
        /// Hands the requested coordinates unchanged to Win32Wrapper.WinMove for this window.
        /// </summary>
        public void VirtualEnsurePositionThreadSafe(int virtualX, int virtualY)
        {
            Win32Wrapper.WinMove(hwnd, virtualX, virtualY);
        }

        public void ResolveVirtualPositionThreadSafe()
        {
            Win32Native.RECT rect = new Win32Native.RECT();
            Win32Native.GetWindowRect(hwnd, ref rect);
            VirtualX = rect.Left;
            VirtualY = rect.Top;
            VirtualXSize = rect.Right - rect.Left;
            VirtualYSize = rect.Bottom - rect.Top;
        }
    }
    /// <summary>
    /// A registered auto-moving window. Its position and size come from PositionResolver, and the
    /// worker writes new X and Y values before asking the resolver to apply them.
    /// </summary>
    public class WpfWindowScreenElement : IScreenElement
    {
        /// <summary>
        /// Start position given at registration; the worker overwrites it after each automatic move
        /// unless KeepStartXY is true.
        /// </summary>
        public int StartX { get; set; }
        public int StartY { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int XSize { get; set; }
        public int YSize { get; set; }
        public bool KeepStartXY { get; set; }
        /// <summary>
        /// When false, the worker leaves this window where it is but still counts it as an
        /// obstacle.
        /// </summary>
        public bool AutoMove { get; set; } = true;
        public IntPtr Hwnd { get; }
        public IAutoMoveableWindow Element { get; }

        public IAutoMovePositionResolver PositionResolver { get; }

        /// <summary>
        /// Cleared by HideThreadSafe and set by ShowThreadSafe; while false,
        /// MoveToDefinedPositionThreadSafe does nothing.
        /// </summary>
        private bool IsVisible { get; set; } = true;

        public WpfWindowScreenElement(IAutoMoveableWindow element, IAutoMovePositionResolver? positionResolver,
            nint hwnd, int xStart, int yStart, bool keepStartXY)
        {
            Element = element;
            PositionResolver = positionResolver ?? new DefaultPositionResolver(hwnd);
            StartX = xStart;
            StartY = yStart;
            KeepStartXY = keepStartXY;
            Hwnd = hwnd;
            // Reading the rectangle right away gives a new element a real position and size before
            // its first move.
            ReloadRectThreadSafe();
        }
        public void ReloadRectThreadSafe()
        {
            PositionResolver.ResolveVirtualPositionThreadSafe();
            X = PositionResolver.VirtualX;
            Y = PositionResolver.VirtualY;
            XSize = PositionResolver.VirtualXSize;
            YSize = PositionResolver.VirtualYSize;
        }

        /// <summary>
        /// Applies the stored X and Y through the resolver, unless the window is hidden.
        /// </summary>
        public void MoveToDefinedPositionThreadSafe()
        {
            if (!IsVisible)
            {
                return;
            }
            PositionResolver.VirtualEnsurePositionThreadSafe(X, Y);
        }

        /// <summary>
        /// Hides the native window with SW_HIDE and stops later moves until ShowThreadSafe.
        /// </summary>
        public void HideThreadSafe()
        {
            Win32Native.ShowWindow(Hwnd, (int)Win32Native.WindowShowStyle.SW_HIDE);
            IsVisible = false;
        }

        /// <summary>
        /// Shows the native window again with SW_SHOW and lets moves resume.
        /// </summary>
        public void ShowThreadSafe()
        {
            Win32Native.ShowWindow(Hwnd, (int)Win32Native.WindowShowStyle.SW_SHOW);
            IsVisible = true;
        }

    }

    /// <summary>
    /// Common shape of every obstacle: X and Y are the top-left corner and XSize and YSize the
    /// width and height, in the same screen pixels for all kinds.
    /// </summary>
    private interface IScreenElement
    {
        int X { get; set; }
        int Y { get; set; }
        // defining by default element
        int XSize { get; set; }
        int YSize { get; set; }

        void ReloadRectThreadSafe();
    }
    #endregion
}
#endregion
