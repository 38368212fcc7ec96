/*
 * Keeps registered helper windows clear of other on-screen content by moving them again and again.
 * The first window registered runs its add-and-move action inline and starts a worker thread. Each
 * second that thread runs queued add/remove actions and then builds a list of obstacle rectangles:
 * visible UI Automation controls of other top-level windows, the registered helper windows, and
 * registered native windows that are never moved. For each auto-moving helper window it searches
 * for a free spot near its start position inside its monitor's work area. It then writes that spot
 * to the wrapper and moves the native window. The thread's loop ends once the helper list becomes
 * empty.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using WindowTop.Helpers;
using WindowTop.UI;
using WindowTop.UI.Features.AutoMove;

namespace WindowTop.Managers
{
    // Avoid overlapped and outside WindowElement screen windows
    public class AutoMovableWinsManager
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        // UI Automation's accessor for windows
        static Interop.UIAutomationClient.CUIAutomation uia;
        /// <summary>
        /// Built on a condition that matches every element, so GetFirstChildElement and
        /// GetNextSiblingElement visit all children; it is created together with uia, once, by
        /// InitIUIAutomationIfNeeded.
        /// </summary>
        static Interop.UIAutomationClient.IUIAutomationTreeWalker domTreeWalker;

        // unblocks the UI thread
        private static Thread threadToProcessItemsPositions = null;

        public static bool IsRunning { get; private set; } = false;
        
        /// <summary>
        /// The worker holds this for a whole gather-and-move pass, so other code that locks it
        /// waits until no pass is in progress.
        /// </summary>
        public static object LockObject { get; private set; } = new object();

        /// <summary>
        /// Besides being the placement list, its Count doubles as the running test: Add methods
        /// start the worker when it is 0, and the worker loop exits when it reaches 0.
        /// </summary>
        private static readonly List<WpfWindowScreenElement> wpfScreenElements = new List<WpfWindowScreenElement>();

        // Used to add a new UI element without disturbing the Auto move Thread
        private static readonly List<Action> threadTaskActions = new List<Action>();

        // Static Win32 Rects that the Auto move tool can use as Anchor/Lock windows
        private static readonly List<HwndScreenElement> hwndScreenElements = new List<HwndScreenElement>();

        #region IAutoMove
        /// <summary>
        /// Depth-first walk over the children of element, returning on-screen controls of the
        /// listed control types; any other on-screen child is replaced by whatever this method
        /// finds beneath it, so containers end up represented by their inner controls.
        /// </summary>
        private static IEnumerable<Interop.UIAutomationClient.IUIAutomationElement> GetVisibleAutomationElements(Interop.UIAutomationClient.IUIAutomationElement element)
        {
            List<Interop.UIAutomationClient.IUIAutomationElement> elements = new List<Interop.UIAutomationClient.IUIAutomationElement>();
            
            // A null root, for example a failed lookup, yields an empty list.
            if (element == null) return elements;

            try
            {
                // element is reused from here on as the cursor over the children of the original
                // element.
                element = domTreeWalker.GetFirstChildElement(element);
            } catch (COMException e)
            {
                log.Error("Failed to get the first child element from domTreeWalker, from the current element. Exception: " + e.Message);
                return elements;
            }
            
            while (element != null)
            {
                // The interop exposes the flag as an int; 0 means on screen, and an off-screen
                // element is skipped together with its whole subtree.
                if (element.CurrentIsOffscreen == 0)
                {
                    bool addElement = false;

                    switch (element.CurrentControlType)
                    {
                        // Buttons ? Maybe we dont need those
                        case 50026:
                            // Elements of this type count only when they carry a name; unnamed
                            // ones fall to the else branch and are searched for children instead.
                            if (element.CurrentName != String.Empty) addElement = true;
                            break;
                        // relevant control elements
                        case 50000:
                        case 50002:
                        case 50003:
                        case 50004:
                        case 50005:
                        case 50006:
                        case 50007:
                        case 50019:
                        case 50020:
                        case 50023:
                        case 50024:
                        case 50031:
                        case 50037:
                            addElement = true;
                            break;
                            
                    }

                    if (addElement)
                    {
                        // A matched element is kept as one rectangle and its own children are not
                        // visited.
                        elements.Add(element);
                    }
                    else
                    {
                        // Not an element with a useful Rect? check the children of this element
                        elements.AddRange(GetVisibleAutomationElements(element));
                    }
                }

                try
                {
                    element = domTreeWalker.GetNextSiblingElement(element);
                }
                catch (COMException e)
                {
                    // this error happens seldom, MMC editor was the only case we saw it. 
                    // Yet because of DomTreeWalker implementation I couldn't properly call Marshal.FinalReleaseComObject,
                    // and, Windows at this point had a reference count of 0, and window was released.
                    // still happened probably because of the debugger + virtual Desktops at computer.
                    log.Warn("Failed to get the next element from domTreeWalker, Exception: " + e.Message + ". Breaking the loop");
                    // Whatever was collected before the failure is still returned.
                    break;
                }
            }

            return elements;
        }

        /// <summary>
        /// Gets Windows UI Automation from Windows.
        /// </summary>
        /// <param name="aborted"> Is true when the thread is aborted </param>
        /// <returns> Ordered array of automation elements from Front to Back</returns>
        private static IEnumerable<IUIAutomationScreenElement> GetRequestedUiaScreenElements(out bool aborted)
        {
            // When aborted is set, the list returned holds only the elements gathered before the
            // window list changed.
            aborted = false;

            List<IUIAutomationScreenElement> automationRects = null;

            // After this sort, index 0 is the front-most window, so any index j below i is a
            // window in front of window i; the coverage test further down relies on this.
            lock (WindowManager.Windows)
                WindowManager.SortWindowItemsByZOrder();

            automationRects = new List<IUIAutomationScreenElement>();
            
            // Count is read without the lock on each step, so the bounds are checked again inside
            // the lock before indexing.
            for (int i = 0; i < WindowManager.Windows.Count; i++)
            {
                WindowItem window;
                lock (WindowManager.Windows)
                {
                    // The list shrank since the sort, so index i may now name another window; the
                    // scan stops rather than read the wrong entry.
                    if (i > (WindowManager.Windows.Count - 1))
                    {
                        // I had this trigger once for a particular 100% CPU issue between 2 monitors during
                        // the application load, and lost window position on a virtual desktop being loaded.
                        // can't replicate the bug to debug properly. Leaving here a warn log for now
                        // to follow this if it happens again.
                        log.Warn("Windows list resized changed while iterating from another thread");
                        aborted = true;
                        return automationRects;
                    }
                    window = WindowManager.Windows[i];
                }

                // Efficiency: skip UI automation tree check when minimized or covered
                if (!window.IsOnCurrentVirtualDesktop || window.IsMinimized() || window.IsWindowFullyCoveredByOtherWindows(i))
                    continue;
                
                Interop.UIAutomationClient.IUIAutomationElement windowElement;
                try
                {
                    // The element for the top-level handle is the root from which
                    // GetVisibleAutomationElements walks.
                    windowElement = uia.ElementFromHandle(window.Hwnd);
                } catch(COMException e)
                {
                    // I had another exception today during an explorer close, had to add this try.
                    // Error let's a broken state on the application, where a single monitor goal keep the mouse not working,
                    // entire app locks on virtual desktops, and virtual windows act wrongly.
                    log.Error("Failed to get the element from domTreeWalker, from the current root window. Exception: " + e.Message + ". Skipping window " + window.GetTitle());
                    continue;
                }
                

                IEnumerable<Interop.UIAutomationClient.IUIAutomationElement> elements = GetVisibleAutomationElements(windowElement);

                foreach (Interop.UIAutomationClient.IUIAutomationElement element in elements)
                {
                    int x, xSize, y, ySize;
                    try
                    {
                        // Empty buttons (Window mininmize, maximize etc) have 0/0,0/0 but a Rect,
                        // but we keep out of this rect as usual as it's likely a error from GetVisibleAutomationElements.
                        // we get incorrect items probably because windows return different rects on different processes/tasks/whatever.
                        // GetVisibleAutomationElements kinda sucks and I didn't have root cause analysis.
                        if (element.CurrentControlType == 50026 && element.CurrentName == string.Empty)
                            continue;

                        // Horizontal location and size
                        x = element.CurrentBoundingRectangle.left;
                        // Width and height come from the edges, for example left 100 and right 340
                        // give xSize 240.
                        xSize = element.CurrentBoundingRectangle.right - x;
                        // Vertical location and size
                        y = element.CurrentBoundingRectangle.top;
                        ySize = element.CurrentBoundingRectangle.bottom - y;
                    }
                    catch(Exception e)
                    {
                        log.Warn("Error - failed to get size of element/current element name property. Exception: " + e.Message);
                        continue;
                    }

                    // Controls with zero width or height cannot block anything and are dropped.
                    if (xSize == 0 || ySize == 0)
                        continue;

                    bool coveredByOtherWindows = false;

                    lock (WindowManager.Windows)
                    {
                        // The slot is checked again because the automation calls above run without
                        // the lock; a shorter list or a different handle at index i means the
                        // z-order used so far no longer holds.
                        if (
                            i > (WindowManager.Windows.Count - 1) ||
                            window.Hwnd != WindowManager.Windows[i].Hwnd
                        )
                        {
                            log.Warn("Windows list changed/resizing while iterating from another thread");
                            aborted = true;
                            return automationRects;
                        }
                        

                        // Walks only the windows in front of this one; an element lying wholly
                        // inside a non-minimized front window's rectangle is taken as hidden,
                        // while one that only partly overlaps is kept. Example: front window X 0,
                        // XSize 800 and element x 100, xSize 200 give 100 >= 0 and 300 <= 800, so
                        // it is covered if it also fits vertically.
                        for (int j = i-1; j >= 0; j--)
                        {
                            if (WindowManager.Windows[j].IsMinimized())
                                continue;

                            // is element inside Another window Rect?
                            if (
                                x >= WindowManager.Windows[j].X && 
                                x + xSize <= WindowManager.Windows[j].X + WindowManager.Windows[j].XSize &&
                                y >= WindowManager.Windows[j].Y &&
                                y + ySize <= WindowManager.Windows[j].Y + WindowManager.Windows[j].YSize
                            )
                            {
                                coveredByOtherWindows = true;
                                break;
                            }

                        }
                    }
                    
                    if (coveredByOtherWindows == false)
                        automationRects.Add(new IUIAutomationScreenElement(element, x, y, xSize, ySize));
                }

            }

            return automationRects;
        }

        #endregion

        /// <summary>
        /// Returns the existing wrapper if this window is already listed; otherwise it builds one
        /// and either adds it at once, when no helper windows are listed, or queues the add for the
        /// worker's next pass.
        /// </summary>
        public static WpfWindowScreenElement AddAutoMoveableWindow(IAutoMoveableWindow windowElement, IntPtr nativeHwnd, int xStart, int yStart, bool keepStartXY)
        {
            WpfWindowScreenElement staticScreenElement = FindWindowScreenElement(windowElement);
            if (staticScreenElement != null) 
                return staticScreenElement;

            // The constructor reads the window's current rectangle, so X, Y and sizes start as
            // where the window is now, while xStart and yStart only become the search origin.
            staticScreenElement = new WpfWindowScreenElement(windowElement, nativeHwnd, xStart, yStart, keepStartXY);

            Action actionsForAutoMoveThread = () =>
            {
                // run UI Automation basic functions while the thread is yet not running
                wpfScreenElements.Add(staticScreenElement);
                // X and Y still hold the current rectangle here, so this move keeps the window in
                // place.
                staticScreenElement.NativeMoveToDefinedPosition();
            };

            // first run - thread is not yet running start the Elements Manager
            lock (threadTaskActions)
            {
                // An empty list means the worker loop has ended or never started, so the action
                // runs inline and a new thread is started; otherwise the worker runs it, which
                // keeps list changes off the caller's thread while a pass is in progress.
                if (wpfScreenElements.Count == 0)
                {
                    actionsForAutoMoveThread();
                    StartOrResumeElementsManager();
                } else
                {
                    // Elements Manager is running, wait it to move the window and release the resource
                    threadTaskActions.Add(actionsForAutoMoveThread);
                }
            }

            return staticScreenElement;
            
        }

        /// <summary>
        /// Matches by reference on the wrapped window and returns null when absent; entries still
        /// waiting in the action queue are not yet in the list, so they are not found.
        /// </summary>
        private static WpfWindowScreenElement FindWindowScreenElement(IAutoMoveableWindow moveableWindow)
        {
            WpfWindowScreenElement foundElement;
            lock (threadTaskActions)
                foundElement = wpfScreenElements.FirstOrDefault((WpfWindowScreenElement wpfScreenElement) =>
                    wpfScreenElement.Element == moveableWindow);

            return foundElement;
        }

        // For avoid screens being moved while resizing or dragging
        public static void AddWpfScreenElement(WpfWindowScreenElement wpfScreenElement)
        {
            // Same flow as AddAutoMoveableWindow, but for a wrapper built by the caller, which is
            // added as is.
            if (FindWindowScreenElement(wpfScreenElement.Element) != null)
                return;

            Action actionsForAutoMoveThread = () =>
            {
                // run UI Automation basic functions while the thread is yet not running
                wpfScreenElements.Add(wpfScreenElement);
                wpfScreenElement.NativeMoveToDefinedPosition();
            };

            // first run - thread is not yet running start the Elements Manager
            lock (threadTaskActions)
            {
                if (wpfScreenElements.Count == 0)
                {
                    actionsForAutoMoveThread();
                    StartOrResumeElementsManager();
                }
                else
                {
                    // Elements Manager is running, wait it to move the window and release the resource
                    threadTaskActions.Add(actionsForAutoMoveThread);
                }
            }
        }

        /// <summary>
        /// Runs on each start, but builds the automation objects only the first time; later starts
        /// reuse them.
        /// </summary>
        private static void InitIUIAutomationIfNeeded()
        {
            if (uia != null) return;
            
            uia = new Interop.UIAutomationClient.CUIAutomation();
            domTreeWalker = uia.CreateTreeWalker(uia.CreateTrueCondition());
        }

        /// <summary>
        /// A live worker is aborted before a new one is created, so at most one thread started here
        /// is alive at a time.
        /// </summary>
        static void StartOrResumeElementsManager()
        {
            InitIUIAutomationIfNeeded();

            // restart thread
            if (threadToProcessItemsPositions != null)
                if (threadToProcessItemsPositions.IsAlive)
                    threadToProcessItemsPositions.Abort();

            // A Thread is foreground by default, so this one keeps the process alive until its
            // loop ends or it is aborted.
            threadToProcessItemsPositions = new Thread(UpdateDomElementPositionsThread);
            threadToProcessItemsPositions.Start();
            
        }

        // Use this to complete stop (Will need to call InitIU.. again)
        public static void StopElementsManager()
        {
            // Only the thread is stopped; the helper, static and queued-action lists keep their
            // contents.
            if (threadToProcessItemsPositions != null)
            {
                if (threadToProcessItemsPositions.IsAlive)
                {
                    try
                    {
                        threadToProcessItemsPositions?.Abort();
                    }
                    catch (Exception e)
                    {
                        log.Warn(e);
                    }

                }
            }

            // Clears the thread reference so a later StartOrResumeElementsManager does not abort a
            // thread that is already gone.
            OnElementManagerStopped();
        }

        private static void OnElementManagerStopped()
        {
            threadToProcessItemsPositions = null;
            IsRunning = false;
        }

        // Looking for available place in screen for a window element
        // out xPos/yPos shows resulted position.
        private static bool FindElementAvailablePosition(WpfWindowScreenElement wpfWindowElement,
            IList<WpfWindowScreenElement> otherWindowElements,
            int xPosStart, int yPosStart, 
            IReadOnlyCollection<IScreenElement> screenElements,
            out bool foundPosition, out int xPos, out int yPos, int recursiveCount)
        {
            // Outputs start at the requested origin; a caller reads foundPosition, not the return
            // value, to learn whether xPos and yPos hold a free spot.
            foundPosition = false;
            xPos = xPosStart;
            yPos = yPosStart;

            // limit the recursion depth
            if (recursiveCount >= 100)
                return false;

            // if screens are empty
            if (screenElements.Count == 0)
                return false;

            // The size is refreshed because the search below uses XSize and YSize of the window
            // being placed.
            wpfWindowElement.NativeReloadRect();        // reload rect;

            int bestPositionToTry, secondBestPositionToTry, thirdBestPositionToTry;
            int bad1, bad2, bad3, bad4, bad5;
            // Each strategy number 1 to 8 is bound to one move: Left tries left, left-above,
            // left-below, right, right-below, right-above, below, above; Right tries right,
            // right-below, right-above, left, left-above, left-below, below, above; any other
            // location tries right, left, below, above, right-below, right-above, left-above,
            // left-below.
            switch (wpfWindowElement.Element.PreferredLocation)
            {
                case PreferredLocation.Left:
                    bestPositionToTry = 1; 
                    secondBestPositionToTry = 2;
                    thirdBestPositionToTry = 3;
                    bad1 = 4;
                    bad2 = 5;
                    bad3 = 6;
                    bad4 = 7;
                    bad5 = 8;
                    break;
                case PreferredLocation.Right:
                    bad1 = 1;
                    bad2 = 2;
                    bad3 = 3;
                    bestPositionToTry = 4;
                    secondBestPositionToTry = 5;
                    thirdBestPositionToTry = 6;
                    bad4 = 7;
                    bad5 = 8;
                    break;
                default:
                    bad1 = 1;
                    bestPositionToTry = 2;
                    bad4 = 3;
                    bad5 = 4;
                    bad2 = 5;
                    bad3 = 6;
                    secondBestPositionToTry = 7;
                    thirdBestPositionToTry = 8;
                    break;
            }

            // Remembers the smallest Middle distance found so far; it stays -1 for other
            // locations, so for them any success is accepted.
            int bestPositionInScreen = -1;
            // Because foundPosition is never reset in this loop, the first strategy number that
            // succeeds fixes the result; later numbers skip their search and leave xPos and yPos
            // unchanged.
            for (int tryPosition = 1; tryPosition <= 8; tryPosition++)
            {
                bool bestFoundPosition = false;
                int bestScreenDistance = 0;
                bool bestScreenDistanceIsMin = true;
                // Each strategy restarts from the origin, since xPos and yPos change only once a
                // strategy has succeeded.
                int screenXPosition = xPos, screenYPosition = yPos;

                // Keeps sliding the candidate past whichever obstacle it overlaps until one full
                // scan finds no overlap (success) or a move crosses the work area (this strategy
                // gives up).
                while (!foundPosition && !bestFoundPosition)
                {
                    bool foundInAnyScreenPosition = false;

                    foreach (var screenElement in screenElements)
                    {
                        // Dont check with itself, don't check with windows with less priority
                        if (screenElement == wpfWindowElement)
                            continue;

                        var staticScreenElementHwnd = screenElement as HwndScreenElement;
                        if (staticScreenElementHwnd != null)
                        {
                            // Skips a static native entry for the same window, so a window
                            // registered both ways does not block itself.
                            if (wpfWindowElement.Hwnd == staticScreenElementHwnd?.Hwnd)
                                continue;
                        }
                        var wpfScreenElement = screenElement as WpfWindowScreenElement;
                        // A helper window ignores helper windows with a lower Priority value than
                        // its own; those with an equal or higher value still block it.
                        if (wpfScreenElement != null && wpfWindowElement.Element.Priority > wpfScreenElement.Element.Priority)
                            continue;

                        // The test is inclusive, so rectangles that only touch count as
                        // overlapping; this is why each move below adds or subtracts 1.
                        if (
                            screenXPosition <= (screenElement.X + screenElement.XSize) &&
                            (screenXPosition + wpfWindowElement.XSize) >= screenElement.X &&
                            screenYPosition <= (screenElement.Y + screenElement.YSize) &&
                            (screenYPosition + wpfWindowElement.YSize) >= screenElement.Y
                        )
                        {
                            int screenDistance = 0;
                            if (tryPosition == bestPositionToTry)
                            {
                                // Places the candidate just left of the obstacle; for example an
                                // obstacle at X 500 and a window 200 wide give 500 - 200 - 1 =
                                // 299, so the window's right edge sits one pixel short of the
                                // obstacle.
                                screenXPosition = screenElement.X - wpfWindowElement.XSize - 1;
                                // bad design to optimize PreferredLocation.Middle
                                if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Middle)
                                    screenDistance = xPos - screenXPosition;
                            }
                            else if (tryPosition == secondBestPositionToTry)
                            {
                                screenXPosition = screenElement.X - wpfWindowElement.XSize - 1;
                                screenYPosition = screenElement.Y - wpfWindowElement.YSize - 1;
                                if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Middle)
                                {
                                    var x = xPos - screenXPosition;
                                    var y = yPos - screenYPosition;
                                    // For Middle the distance from the origin is the straight-line
                                    // length, rounded down by the int cast.
                                    screenDistance = (int)Math.Sqrt(x * x + y * y);
                                }
                            }
                            else if (tryPosition == thirdBestPositionToTry)
                            {
                                screenXPosition = screenElement.X - wpfWindowElement.XSize - 1;
                                screenYPosition = screenElement.Y + screenElement.YSize + 1;
                                if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Middle)
                                {
                                    var x = xPos - screenXPosition;
                                    var y = screenYPosition - yPos;
                                    screenDistance = (int)Math.Sqrt(x * x + y * y);
                                }
                            }
                            else if (tryPosition == bad1)
                            {
                                screenXPosition = screenElement.X + screenElement.XSize + 1;
                                // bad design to optimize PreferredLocation.Middle
                                if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Middle)
                                    screenDistance = screenXPosition - xPos;
                            }
                            else if (tryPosition == bad3)
                            {
                                screenXPosition = screenElement.X + screenElement.XSize + 1;
                                // This move also tests the right edge before changing Y; the
                                // general edge checks below repeat it.
                                if (
                                    (screenXPosition + wpfWindowElement.XSize) >= wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Right
                                )
                                    bestFoundPosition = true;
                                screenYPosition = screenElement.Y - wpfWindowElement.YSize - 1;

                                if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Middle)
                                {
                                    var x = screenXPosition - xPos;
                                    var y = yPos - screenYPosition;
                                    screenDistance = (int)Math.Sqrt(x * x + y * y);
                                }

                            }
                            else if (tryPosition == bad2)
                            {
                                screenXPosition = screenElement.X + screenElement.XSize + 1;
                                screenYPosition = screenElement.Y + screenElement.YSize + 1;
                                if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Middle)
                                {
                                    var x = screenXPosition - xPos;
                                    var y = screenYPosition - yPos;
                                    screenDistance = (int)Math.Sqrt(x * x + y * y);
                                }

                            }
                            else if (tryPosition == bad5)
                            {
                                screenYPosition = screenElement.Y - wpfWindowElement.YSize - 1;
                                // bad design to optimize PreferredLocation.Middle
                                if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Middle)
                                    screenDistance = yPos - screenYPosition;
                            }
                            else if (tryPosition == bad4)
                            {
                                screenYPosition = screenElement.Y + screenElement.YSize + 1;
                                // bad design to optimize PreferredLocation.Middle
                                if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Middle)
                                    screenDistance = screenYPosition - yPos;
                            }

                            // Reaching or crossing the work area's right, left or top edge, or
                            // crossing its bottom edge, ends this strategy as a failure for this
                            // origin.
                            if (
                                (screenXPosition + wpfWindowElement.XSize) >= wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Right
                            ) bestFoundPosition = true;

                            if (
                                screenXPosition <= wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Left
                            ) bestFoundPosition = true;

                            if (
                                (screenYPosition + wpfWindowElement.YSize) > wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Bottom
                            )
                                bestFoundPosition = true;


                            if (
                                screenYPosition <= wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Top
                            )
                                bestFoundPosition = true;

                            // Any overlap means the scan must run again from the moved candidate,
                            // even if no edge was hit.
                            foundInAnyScreenPosition = true;

                            // && binds tighter than ||, so this reads: (Middle, still inside the
                            // work area, and no distance recorded yet) or the new distance is no
                            // larger than the recorded one.
                            if ( ( (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Middle) && !bestFoundPosition) && bestScreenDistanceIsMin
                                || screenDistance <= bestScreenDistance)
                            {
                                bestScreenDistance = screenDistance;
                                bestScreenDistanceIsMin = false;
                            }
                        }
                    }

                    // Success needs a full scan with no overlap and no edge hit; a scan with
                    // overlaps but no edge hit loops again.
                    foundPosition = !foundInAnyScreenPosition && !bestFoundPosition;
                }

                if (foundPosition)
                {
                    // With Middle, a later strategy replaces the spot only if its distance is
                    // smaller, and a distance of 0 ends the search at once with true.
                    if (bestPositionInScreen == -1 || bestScreenDistance < bestPositionInScreen)
                    {
                        if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Middle)
                        {
                            bestPositionInScreen = bestScreenDistance;
                        }
                        xPos = screenXPosition;
                        yPos = screenYPosition;

                        if (bestPositionInScreen == 0)
                            return true;
                    }
                }
                

            }

            // Any strategy succeeded, so the spot in xPos and yPos stands; false is returned but
            // foundPosition tells the caller it worked.
            if (foundPosition) return false;

            // not able to find a place in third to child screens. Implying that this element
            // should keep the position it is or find a place in one of the screens.
            if (otherWindowElements.Count == 0) return false;

            // this way this particular WindowElement should be ignored while searching
            otherWindowElements.Remove(wpfWindowElement);

            int i = 0;
            while (i < otherWindowElements.Count)
            {
                var screenElement = otherWindowElements[i];
                // Retries the whole search from another helper window's current top-left corner,
                // one level deeper; the depth check at the top stops this after 100 levels.
                var foundPositionForScreenElement = FindElementAvailablePosition(wpfWindowElement, otherWindowElements, screenElement.X, screenElement.Y, screenElements,
                    out bool undefinedPositionFound, out int otherScreenXPos, out int otherScreenYPos, recursiveCount + 1);

                if (!foundPositionForScreenElement && !undefinedPositionFound)
                {
                    // For some reason, other window elements were not able to find another position.
                    // My initial idea is that this is because of a shitty recusive implementation.
                    // Still we try remove the error to avoid other problems.
                    otherWindowElements.Remove(screenElement);
                    // A start point that gives nothing is dropped, and the scan restarts from
                    // index 0 because the list has shifted.
                    i = 0;
                    continue;
                }

                if (undefinedPositionFound)
                {
                    // found a good position for this WindowElemennt
                    xPos = otherScreenXPos;
                    yPos = otherScreenYPos;
                    foundPosition = true;
                    // Takes the spot found from the other window's origin; as above, foundPosition
                    // carries the result, not the return value.
                    return false;
                }

                i++;
            }

            // not found
            foundPosition = false;
            return false;
        }

        /// <summary>
        /// Runs while any helper window is listed; exceptions in a pass are logged and the loop
        /// goes on to its next tick.
        /// </summary>
        private static void UpdateDomElementPositionsThread()
        {
            while (wpfScreenElements.Count > 0)
            {
                // defining to this time to 1 second avoid delaying close the application for seconds
                Thread.Sleep(1000);

                try
                {
                    // Count is first read without the lock as a quick test; the actions then run
                    // with the lock held, so Add and Delete callers wait until the queue is
                    // drained and cleared.
                    if (threadTaskActions.Count > 0)
                    {
                        lock (threadTaskActions)
                        {
                            foreach (Action taskAction in threadTaskActions)
                                taskAction();

                            threadTaskActions.Clear();
                        }
                    }

                    lock (LockObject)
                    {
                        bool aborted;

                        // UI Automation rectangles come first in front-to-back order and are
                        // gathered again on every pass.
                        List<IScreenElement> screenElements = new List<IScreenElement>(GetRequestedUiaScreenElements(out aborted));

                        // Helper windows count as obstacles for each other; the search skips the
                        // window being placed.
                        screenElements.AddRange(wpfScreenElements);

                        lock (hwndScreenElements)
                        {
                            foreach (var hwndScreenElement in hwndScreenElements)
                            {
                                // Static windows can move, so their rectangles are read again
                                // before each pass.
                                hwndScreenElement.NativeReloadRect();
                                screenElements.Add(hwndScreenElement);
                            }
                        }
                        
                        // One copy per pass is shared by all searches in it, so start points
                        // dropped while placing one window stay dropped for the next.
                        List<WpfWindowScreenElement> otherScreenElements = new List<WpfWindowScreenElement>(wpfScreenElements);

                        foreach (WpfWindowScreenElement screenElement in wpfScreenElements)
                        {
                            if (!screenElement.AutoMove)
                                continue;

                            // The search starts from StartX and StartY, not the current X and Y,
                            // so a window that keeps its start is moved back toward it once that
                            // area is free.
                            FindElementAvailablePosition(screenElement, otherScreenElements,
                                screenElement.StartX, screenElement.StartY,
                                screenElements, 
                                out bool foundPosition, out int newX, out int newY, 0);
                            
                            if (foundPosition) {
                                // The spot is clamped into the work area; for example Left 0,
                                // Right 1920, XSize 300 and newX 1700 give 1700 + 300 = 2000 >
                                // 1920, so newX becomes 1620.
                                if (newX < screenElement.Element.TargetMonitorInfoEx.rcWork.Left)
                                {
                                    newX = screenElement.Element.TargetMonitorInfoEx.rcWork.Left;
                                } else if ((newX + screenElement.XSize) > screenElement.Element.TargetMonitorInfoEx.rcWork.Right)
                                {
                                    newX = screenElement.Element.TargetMonitorInfoEx.rcWork.Right - screenElement.XSize;
                                }

                                if (newY < screenElement.Element.TargetMonitorInfoEx.rcWork.Top)
                                {
                                    newY = screenElement.Element.TargetMonitorInfoEx.rcWork.Top;
                                } else if ((newY + screenElement.YSize) > screenElement.Element.TargetMonitorInfoEx.rcWork.Bottom)
                                {
                                    newY = screenElement.Element.TargetMonitorInfoEx.rcWork.Bottom - screenElement.YSize;
                                }

                                // X and Y must be set first because NativeMoveToDefinedPosition
                                // moves the window to them.
                                screenElement.X = newX;
                                screenElement.Y = newY;
                                // With KeepStartXY false the next pass searches from this new spot
                                // instead of the original one.
                                if (screenElement.KeepStartXY == false)
                                {
                                    screenElement.StartX = newX;
                                    screenElement.StartY = newY;
                                }

                                screenElement.NativeMoveToDefinedPosition();
                                // The same wrapper object is in screenElements, so re-reading the
                                // real rectangle lets later windows in this pass avoid the new
                                // spot.
                                screenElement.NativeReloadRect();
                            }
                        }

                    }
                } catch (Exception e)
                {
                    // this is one of main loops of this application, and WindowElement crashing is not allowed
                    log.Warn("Exception occurred in UpdateDomElementPositionsThread. Exception message: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Removal is queued and takes effect on the worker's next pass; removing the last window
        /// makes the worker loop end.
        /// </summary>
        public static void DeleteWindowElement(IAutoMoveableWindow windowElement)
        {
            WpfWindowScreenElement foundedElement = FindWindowScreenElement(windowElement);
            if (foundedElement == null) return;

            lock(threadTaskActions)
                threadTaskActions.Add(() =>
                {
                    wpfScreenElements.Remove(foundedElement);
                });
        }

        /// <summary>
        /// Screen elements consist on a screen location were other elements should avoid to get as a
        /// moved position
        /// </summary>
        private interface IScreenElement
        {
            /// <summary>
            /// X and Y are the top-left corner in screen coordinates and XSize and YSize the width
            /// and height; all overlap and placement math uses these four.
            /// </summary>
            int X { get; set; }
            int Y { get; set; }
            int XSize { get; set; }
            int YSize { get; set; }
            /// <summary>
            /// Refreshes the four values from the native source the element wraps.
            /// </summary>
            void NativeReloadRect();
        }

        /// <summary>
        /// Wraps one helper window by handle: X and Y hold the position the worker will move it to,
        /// and StartX and StartY are where each search begins; with AutoMove false it is not placed
        /// but still blocks others.
        /// </summary>
        public class WpfWindowScreenElement : IScreenElement
        {
            public int StartX { get; set; }
            public int StartY { get; set; }
            /// <summary>
            /// True keeps the original start point for every search; false lets the start point
            /// follow each placement.
            /// </summary>
            public bool KeepStartXY { get; set; } = true;

            public bool AutoMove { get; set; } = true;
            public int X { get; set; }
            public int Y { get; set; }
            public int XSize { get; set; }
            public int YSize { get; set; }
            public IntPtr Hwnd { get; private set; }

            public IAutoMoveableWindow Element { get; private set; }

            /// <summary>
            /// While false, NativeMoveToDefinedPosition does nothing, but the window is still
            /// placed and still counts as an obstacle.
            /// </summary>
            private bool IsVisible { get; set; } = true;

            public WpfWindowScreenElement(IAutoMoveableWindow element, IntPtr hwnd, int xStart, int yStart, bool keepStartXY)
            {
                Element = element;
                StartX = xStart;
                StartY = yStart;
                KeepStartXY = keepStartXY;
                Hwnd = hwnd;
                NativeReloadRect();
            }

            public void NativeReloadRect()
            {
                Win32Native.RECT rc = new Win32Native.RECT();
                Win32Native.GetWindowRect(Hwnd, ref rc);
                X = rc.Left;
                Y = rc.Top;
                // Width and height come from the edges, for example left 50 and right 450 give
                // XSize 400.
                XSize = rc.Right - rc.Left;
                YSize = rc.Bottom - rc.Top;
            }

            public void NativeMoveToDefinedPosition()
            {
                if (IsVisible == false) return;

                Win32Wrapper.WinMove(Hwnd, X, Y);
            }

            public void NativeHide()
            {
                Win32Native.ShowWindow(Hwnd, 0);
                // Marks the wrapper hidden so later worker moves are skipped until NativeShow.
                IsVisible = false;
            }

            public void NativeShow()
            {
                Win32Native.ShowWindow(Hwnd, 5);
                // Lets worker moves reach the window again.
                IsVisible = true;
            }

        }

        /// <summary>
        /// Screen area of a visible UI Automation element that other elements should avoid
        /// </summary>
        private class IUIAutomationScreenElement : IScreenElement
        {
            public int X { get; set; }
            public int Y { get; set; }
            public int XSize { get; set; }
            public int YSize { get; set; }

            /// <summary>
            /// Kept so NativeReloadRect can query the bounding rectangle again.
            /// </summary>
            Interop.UIAutomationClient.IUIAutomationElement Element { get; set; }
            public IUIAutomationScreenElement(Interop.UIAutomationClient.IUIAutomationElement nativeElement,  
                int x, int y, int xSize, int ySize)
            {
                X = x;
                Y = y;
                XSize = xSize;
                YSize = ySize;

                Element = nativeElement;
            }

            /// <summary>
            /// Each edge is read with a new property access, so a control that moves between reads
            /// can give mixed values.
            /// </summary>
            public void NativeReloadRect()
            {
                X = Element.CurrentBoundingRectangle.left;
                Y = Element.CurrentBoundingRectangle.top;
                XSize = Element.CurrentBoundingRectangle.right - X;
                YSize = Element.CurrentBoundingRectangle.bottom - Y;
            }
        }

        /// <summary>
        /// Handles a native window hwnd to process to avoid overlapping the screen position
        /// </summary>
        private class HwndScreenElement : IScreenElement
        {
            public int X { get; set; }
            public int Y { get; set; }
            public int XSize { get; set; }
            public int YSize { get; set; }
            public IntPtr Hwnd { get; private set; }
            /// <summary>
            /// The rectangle stays zero until NativeReloadRect runs; the worker refreshes it before
            /// each use.
            /// </summary>
            public HwndScreenElement(IntPtr hwnd)
            {
                Hwnd = hwnd;
            }

            public void NativeReloadRect()
            {

                Win32Native.RECT rc = new Win32Native.RECT();
                Win32Native.GetWindowRect(Hwnd, ref rc);
                X = rc.Left;
                Y = rc.Top;
                XSize = rc.Right - rc.Left;
                YSize = rc.Bottom - rc.Top;
            }

        }

        /// <summary>
        /// Linear search by handle; both callers hold the hwndScreenElements lock around it.
        /// </summary>
        private static HwndScreenElement FindNativeHwndScreenElement(IntPtr hwnd)
        {
            HwndScreenElement foundElement
                = hwndScreenElements.FirstOrDefault((HwndScreenElement staticScreenElementsHwnd) =>
                hwnd == staticScreenElementsHwnd.Hwnd);

            return foundElement;
        }

        /// <summary>
        /// For avoid whatever is not a WPF Window being moved
        /// </summary>
        /// <param name="hwnd"></param>
        public static void AddScreenStaticElementHwnd(IntPtr hwnd)
        {
            // The lock is the same one the worker holds while refreshing these entries, and the
            // duplicate check keeps each handle listed once.
            lock (hwndScreenElements)
            {
                if (FindNativeHwndScreenElement(hwnd) != null)
                    return;

                hwndScreenElements.Add(new HwndScreenElement(hwnd));
            }
        }

        /// <summary>
        /// Unknown handles are ignored; removal shares the worker's lock, so it cannot happen in
        /// the middle of a refresh.
        /// </summary>
        public static void DeleteStaticScreenElementHwnd(IntPtr hwnd)
        {
            lock (hwndScreenElements)
            {
                HwndScreenElement staticScreenElement = FindNativeHwndScreenElement(hwnd);

                if (staticScreenElement == null)
                    return;

                hwndScreenElements.Remove(staticScreenElement);
            }
        }
    }
}
