/*
 * Runs a background worker that, about once a second, collects the on-screen UI Automation
 * controls of visible, uncovered, non-minimized windows on the current virtual desktop. It then
 * moves each auto-moving element so it no longer overlaps those controls, the fixed handle-based
 * rectangles, or moving elements of equal or higher priority. Callers queue additions and removals
 * of moving elements in threadTaskActions, and the worker applies them at the start of its next
 * cycle. An element is added directly when no worker is running, just before a new one starts.
 * The worker exits once no moving elements remain, and the next addition starts a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using WindowTop.Helpers;
using WindowTop.Managers.AutoMoveManager.Common;
using WindowTop.Managers.AutoMoveManager.Common.Types;
using WindowTop.Managers.AutoMoveManager.UIAutomationImpl.Common;
using WindowTop.UI.Features.AutoMove;
using Interop.UIAutomationClient;

namespace WindowTop.Managers.AutoMoveManager.UIAutomationImpl
{
    /// <summary>
    /// Implements IAutoMoveManager with UI Automation control rectangles as obstacles. Its lists
    /// are shared between caller threads and the single positioning thread.
    /// </summary>
    public class AutoMoveManagerUIAutImpl : IAutoMoveManager
    {
        private readonly AppLogger log = new AppLogger();

        /// <summary>
        /// True only when at least one moving element exists and the worker thread is alive. A null
        /// thread counts as not running through the ?? false.
        /// </summary>
        public bool IsRunning => movingElements.Count > 0 && (threadToProcessItemsPositions?.IsAlive ?? false);

        /// <summary>
        /// Created lazily by InitIUIAutomationIfNeeded before any worker thread starts, so the
        /// worker can assume both objects exist.
        /// </summary>
        private CUIAutomation uia;
        /// <summary>
        /// Built with a true condition so it walks every element of the raw tree. The filtering
        /// happens in GetVisibleAutomationElements.
        /// </summary>
        private IUIAutomationTreeWalker domTreeWalker;

        /// <summary>
        /// Read by the worker's loop condition. It is changed only under the threadTaskActions lock:
        /// directly while no worker runs, otherwise by queued actions on the worker thread.
        /// </summary>
        private readonly List<MovingElement> movingElements = new List<MovingElement>();
        /// <summary>
        /// Queue of deferred list changes, guarded by locking the list itself. The worker runs and
        /// clears it once per cycle.
        /// </summary>
        private readonly List<Action> threadTaskActions = new List<Action>();
        /// <summary>
        /// Window-handle rectangles that are always obstacles and are never moved. Their rectangles
        /// are reloaded every cycle.
        /// </summary>
        private readonly List<HwndScreenElement> nonMovingElements = new List<HwndScreenElement>();
        private Thread threadToProcessItemsPositions;
        private readonly ManualResetEvent resumeEvent = new ManualResetEvent(true);

        private void InitIUIAutomationIfNeeded()
        {
            // Early return makes repeated calls harmless. A non-null uia means the walker was
            // created in the same call.
            if (uia != null) return;
            uia = new CUIAutomationClass();
            domTreeWalker = uia.CreateTreeWalker(uia.CreateTrueCondition());
        }

        public void ReInit()
        {
            // we will not reinit
        }

        public void Dispose()
        {
            // Stops the worker only when IsRunning is true. With no moving elements, the loop has
            // ended or ends on its next check.
            if (IsRunning) AbortPositioningThread();
        }

        public MovingElement AddMovingElement(IAutoMoveWindow element, IAutoMovePositionResolver virtualElement, IntPtr nativeHwnd, int xStart, int yStart)
        {
            // Matches on reference identity of the window object. On a match, the existing
            // MovingElement is returned and the new handle, resolver and start coordinates are
            // ignored.
            var alreadyAdded = FindWindowScreenElement(element);

            if (alreadyAdded != null) return alreadyAdded;

            var moveElement = new MovingElement(element, virtualElement, nativeHwnd, xStart, yStart);

            // Local function capturing moveElement, so the same step can run now or later on the
            // worker thread.
            void AddMovingElementAction()
            {
                // A wrapper built while an earlier add for the same window was still queued
                // replaces that one, because callers keep the wrapper returned last.
                movingElements.RemoveAll(other => ReferenceEquals(other.Element, element));
                movingElements.Add(moveElement);
                moveElement.MoveToDefinedPositionThreadSafe();
            }
            
            // The worker loop stops once the list is empty or the worker is gone; then the element
            // is added here and a fresh thread is started. Otherwise the step is queued and takes
            // effect on the worker's next cycle, up to about a second later.
            bool startThread;
            lock (threadTaskActions)
            {
                startThread = movingElements.Count == 0 || !IsRunning;
                if (startThread) AddMovingElementAction();
                else threadTaskActions.Add(AddMovingElementAction);
            }
            if (startThread) StartOrResumePositioningThread();

            return moveElement;
        }
        
        /// <summary>
        /// Same flow as the other overload but for an already built MovingElement. A duplicate is
        /// silently ignored.
        /// </summary>
        public void AddMovingElement(MovingElement movingElement)
        {
            var alreadyAdded = FindWindowScreenElement(movingElement.Element);

            if (alreadyAdded != null) return;

            void AddMovingElementAction()
            {
                movingElements.RemoveAll(other => ReferenceEquals(other.Element, movingElement.Element));
                movingElements.Add(movingElement);
                movingElement.MoveToDefinedPositionThreadSafe();
            }
            
            bool startThread;
            lock (threadTaskActions)
            {
                startThread = movingElements.Count == 0 || !IsRunning;
                if (startThread) AddMovingElementAction();
                else threadTaskActions.Add(AddMovingElementAction);
            }
            if (startThread) StartOrResumePositioningThread();
        }

        public void StartOrResumePositioningThread()
        {
            // Ensures uia and domTreeWalker exist before the worker thread first uses them.
            InitIUIAutomationIfNeeded();

            void StartThread()
            {
                // Returns when movingElements is empty, which ends the thread.
                UpdateDomElementPositionsThread();
            }

            // A new worker starts unpaused.
            resumeEvent.Set();
            threadToProcessItemsPositions = new Thread(StartThread);
            threadToProcessItemsPositions.Start();
        }

        public void Restart()
        {
            // not required
        }

        /// <summary>
        /// After the z-order sort, sets each window's Index to its list position. IsCovered is
        /// recomputed only for windows whose index changed. Holding the Windows lock keeps the list
        /// from being reshaped during the pass.
        /// </summary>
        public void PreProcess()
        {
            lock (WindowManager.Windows)
            {
                WindowManager.SortWindowItemsByZOrderIfNeeded();
                
                for(int i = 0; i < WindowManager.Windows.Count; i++)
                {
                    var item = WindowManager.Windows[i];
                    if(item.Index != i)
                    {
                        item.Index = i;
                        item.UpdateIsCoveredProperty();
                    }
                }
            }
        }

        public void SuspendAll()
        {
            // The worker pauses at the start of its next cycle, while it holds no lock.
            resumeEvent.Reset();
        }

        public void ResumeAll()
        {
            resumeEvent.Set();
        }

        public void AbortPositioningThread()
        {
            // Only a live thread is aborted, and any exception from the abort is logged as a
            // warning.
            if (threadToProcessItemsPositions != null && threadToProcessItemsPositions.IsAlive)
            {
                try
                {
                    threadToProcessItemsPositions?.Abort();
                }
                catch (Exception exception)
                {
                    log.Warn(exception);
                }
            }

            // Always clears the thread reference, so IsRunning reports false afterwards, and
            // releases a paused worker so that it can end.
            OnElementManagerStopped();
            resumeEvent.Set();
        }
        
        private void OnElementManagerStopped()
        {
            threadToProcessItemsPositions = null;
        }
        

        /// <summary>
        /// Removal is queued like an addition and takes effect on the worker's next cycle. If the
        /// window has no moving element and no change is pending, nothing is queued.
        /// </summary>
        public void DeleteMovingElement(IAutoMoveWindow windowElement)
        {
            lock (threadTaskActions)
            {
                var foundedElement = FindWindowScreenElement(windowElement);
                if (foundedElement == null && threadTaskActions.Count == 0) return;

                void DeleteMovingElementAction() { movingElements.Remove(foundedElement ?? FindWindowScreenElement(windowElement)); }

                threadTaskActions.Add(DeleteMovingElementAction);
            }
        }

        /// <summary>
        /// Lookup by raw handle value. It keeps the non-moving list free of duplicate handles.
        /// </summary>
        private HwndScreenElement FindNativeHwndScreenElement(IntPtr hwnd)
        {
            return nonMovingElements.FirstOrDefault(staticScreenElementsHwnd => hwnd == staticScreenElementsHwnd.Hwnd);
        }
        
        /// <summary>
        /// Non-moving elements are changed directly on the calling thread, not through the action
        /// queue.
        /// </summary>
        public void AddNonMovingElement(IntPtr hwnd)
        {
            lock (nonMovingElements)
            {
                if(FindNativeHwndScreenElement(hwnd) != null) return;
                nonMovingElements.Add(new HwndScreenElement(hwnd));
            }
        }

        public void DeleteNonMovingElement(IntPtr hwnd)
        {
            lock (nonMovingElements)
            {
                var element = FindNativeHwndScreenElement(hwnd);
                if (element == null) return;
                nonMovingElements.Remove(element);
            }
        }

        public void OnWindowItemRemoved(WindowItem windowItem)
        {
            // UI Automation implementation doesn't need explicit cleanup
        }

        /// <summary>
        /// Compares by reference, not by Equals, so only the same window object matches.
        /// </summary>
        private MovingElement FindWindowScreenElement(IAutoMoveWindow moveableWindow)
        {
            lock (threadTaskActions)
            {
                return movingElements.FirstOrDefault(wpfScreenElement => ReferenceEquals(wpfScreenElement.Element, moveableWindow));
            }
        }

        private void UpdateDomElementPositionsThread()
        {
            while (movingElements.Count > 0 && threadToProcessItemsPositions == Thread.CurrentThread)
            {
                // The sleep comes first, so the loop repositions an element no sooner than a
                // second after it was added. The initial placement happens when the element is
                // added.
                Thread.Sleep(1000);
                resumeEvent.WaitOne();

                try
                {
                    // Runs queued actions under the queue lock so callers cannot add while it
                    // runs. Clear comes after the foreach, because changing a list during
                    // enumeration throws.
                    lock (threadTaskActions)
                    {
                        if (threadTaskActions.Count > 0)
                        {
                            foreach (var action in threadTaskActions) action();
                            threadTaskActions.Clear();
                        }
                    }
                    
                    lock (this)
                    {
                        // Builds the obstacle list in order: UI Automation controls, then every
                        // moving element including the one being placed, then non-moving elements
                        // with fresh rectangles.
                        var screenElements = new List<IScreenElement>(GetRequestedUiaScreenElements(out var aborted));
                        // A partial scan is not used, and the next cycle scans again.
                        if (aborted) continue;
                        screenElements.AddRange(movingElements);
                        
                        lock (nonMovingElements)
                        {
                            foreach (var staticElement in nonMovingElements)
                            {
                                staticElement.ReloadRectThreadSafe();
                                screenElements.Add(staticElement);
                            }
                        }

                        // Copy handed to the search as fallback starting points. When nothing is
                        // found from an element's own position, each other moving element's
                        // position is tried.
                        var otherWindowElements = new List<MovingElement>(movingElements);

                        foreach (var element in movingElements)
                        {
                            // Elements with AutoMove off are still in screenElements as obstacles,
                            // but they are never moved.
                            if(!element.AutoMove) continue;
                            if (FindElementAvailablePosition(element, otherWindowElements, screenElements, out var outputX, out var outputY))
                            {
                                // Clamps the result into the monitor work area. Example: Left 0,
                                // Right 1920, XSize 300 and outputX 1700 gives 2000 > 1920, so
                                // outputX becomes 1620.
                                if(outputX < element.Element.TargetMonitorInfoEx.rcWork.Left)
                                    outputX = element.Element.TargetMonitorInfoEx.rcWork.Left;
                                else if(outputX + element.XSize > element.Element.TargetMonitorInfoEx.rcWork.Right)
                                    outputX = element.Element.TargetMonitorInfoEx.rcWork.Right - element.XSize;
                                    
                                if(outputY < element.Element.TargetMonitorInfoEx.rcWork.Top)
                                    outputY = element.Element.TargetMonitorInfoEx.rcWork.Top;
                                else if(outputY + element.YSize > element.Element.TargetMonitorInfoEx.rcWork.Bottom)
                                    outputY = element.Element.TargetMonitorInfoEx.rcWork.Bottom - element.YSize;

                                element.X = outputX;
                                element.Y = outputY;
                                
                                // With KeepStartXY off, the start position follows the new spot.
                                // With it on, StartX and StartY keep their earlier values.
                                if (!element.KeepStartXY)
                                {
                                    element.StartX = outputX;
                                    element.StartY = outputY;
                                }
                                
                                // Reloading after the move lets later elements in this same pass
                                // see the new rectangle as an obstacle.
                                element.MoveToDefinedPositionThreadSafe();
                                element.ReloadRectThreadSafe();
                            }
                        }
                    }

                }
                catch (Exception exception)
                {
                    // Any exception in a cycle is logged and the loop goes on with the next cycle,
                    // so one failing window does not stop the worker.
                    log.Warn("Exception occurred in UpdateDomElementPositionsThread. Exception message: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Depth-first walk over the children of element. An on-screen child whose control type is
        /// listed is taken as a whole obstacle and its descendants are not visited. Any other
        /// on-screen child is searched recursively. Off-screen children and their subtrees are
        /// skipped. A null element gives an empty list.
        /// </summary>
        private IEnumerable<IUIAutomationElement> GetVisibleAutomationElements(IUIAutomationElement element)
        {
            var elementsToReturn = new List<IUIAutomationElement>();

            if (element == null) return elementsToReturn;
            
            try
            {
                // A COM failure here ends the search under this element with nothing found.
                element = domTreeWalker.GetFirstChildElement(element);
            }
            catch (COMException exception)
            {
                log.Error($"Failed to get the first child element from domTreeWalker, from the current element. Exception: {exception.Message}", false);
                return elementsToReturn;
            }

            while (element != null)
            {
                try
                {
                    // The COM interop exposes IsOffscreen as an int, where 0 means false.
                    if (element.CurrentIsOffscreen == 0)
                    {
                        var add = false;

                        switch (element.CurrentControlType)
                        {
                            case 50026:
                                // This type is added only when it has a non-empty name. Otherwise its
                                // children are searched instead.
                                if (element.CurrentName != string.Empty) add = true;
                                break;
                            case 50000: //Button
                            case 50002: //CheckBox
                            case 50003: //ComboBox
                            case 50004: //Edit
                            case 50005: //Hyperlink
                            case 50006: //Image
                            case 50007: //ListItem
                            case 50019:
                            case 50020: //Text
                            case 50023:
                            case 50024:
                            case 50031:
                            case 50037:
                                add = true;
                                break;
                        }

                        if (add)
                        {
                            elementsToReturn.Add(element);
                        }
                        else
                        {
                            elementsToReturn.AddRange(GetVisibleAutomationElements(element));
                        }
                    }
                }
                catch (COMException exception)
                {
                    // An element that vanished during the walk is skipped, and the walk goes on
                    // with its next sibling.
                    log.Warn($"Failed to read properties of the current element, Exception: {exception.Message}. Skipping element");
                }

                try
                {
                    // A COM failure while stepping to the next sibling ends this level, but keeps
                    // the elements collected so far.
                    element = domTreeWalker.GetNextSiblingElement(element);
                }
                catch (COMException exception)
                {
                    log.Warn($"Failed to get the next element from domTreeWalker, Exception: {exception.Message}. Breaking the loop");
                    break;
                }
            }

            return elementsToReturn;
        }

        /// <summary>
        /// Returns true with xPos and yPos set to a spot that overlaps no obstacle and lies inside
        /// the target monitor's work area. On false, the caller leaves the element where it is.
        /// </summary>
        private static bool FindElementAvailablePosition(MovingElement wpfWindowElement, IEnumerable<MovingElement> otherWindowElements, IReadOnlyCollection<IScreenElement> screenElements, out int xPos, out int yPos)
        {
            var locationFound = false;
            xPos = wpfWindowElement.X;
            yPos = wpfWindowElement.Y;

            if (screenElements.Count == 0)
            {
                return false;
            }

            // Each variable holds the step, 1 to 8, at which that direction is tried, and the
            // switch orders the steps by PreferredLocation. For Left, posLeft is tried first. For
            // Right and Any, posEast is first.
            int posLeft, posNet, posNorth, posEast, posSouth, posNorthEast, posNorthWest, posSouthEast;
            
            switch (wpfWindowElement.Element.PreferredLocation)
            {
                case PreferredLocation.Left:
                    posLeft = 1;
                    posNorthWest = 2;
                    posNorth = 3;
                    posEast = 4;
                    posSouthEast = 5;
                    posSouth = 6;
                    posNet = 7;
                    posNorthEast = 8;
                    break;
                case PreferredLocation.Right:
                    posEast = 1;
                    posSouthEast = 2;
                    posSouth = 3;
                    posLeft = 4;
                    posNorthWest = 5;
                    posNorth = 6;
                    posNet = 7;
                    posNorthEast = 8;
                    break;
                default:
                    posEast = 1;
                    posLeft = 2;
                    posNet = 3;
                    posNorthEast = 4;
                    posSouthEast = 5;
                    posSouth = 6;
                    posNorthWest = 7;
                    posNorth = 8;
                    break;
            }


            // Refreshes the element's own rectangle so XSize and YSize are current for the overlap
            // tests.
            wpfWindowElement.ReloadRectThreadSafe();

            var bestX = xPos;
            var bestY = yPos;

            // Start points: first the element's own X and Y, then each other moving element's
            // position, until a spot is found.
            foreach (var otherWindowElement in new[] { wpfWindowElement }.Concat(otherWindowElements.Where(other => !ReferenceEquals(other, wpfWindowElement))))
            {
                // The element's own position is already held in xPos and yPos, so only other
                // elements' positions are loaded here.
                if (!ReferenceEquals(wpfWindowElement, otherWindowElement))
                {
                    xPos = otherWindowElement.X;
                    yPos = otherWindowElement.Y;
                }
                var shortestDistance = -1;
                // Each direction restarts from the current start point held in xPos and yPos.
                for (var position = 1; position <= 8; position++)
                {
                    var outsideOfTargetMonitor = false;
                    var currentShortestDistance = 0;
                    var first = true;

                    var tmpTestPosFound = false;

                    var curPosX = xPos;
                    var curPosY = yPos;

                    // Slides the candidate: every overlap pushes it past that obstacle in the
                    // current direction. The pass repeats until one finds no overlap or the
                    // candidate leaves the work area.
                    while (!tmpTestPosFound && !outsideOfTargetMonitor)
                    {
                        var elementsIntersect = false;

                        foreach (var element in screenElements)
                        {
                            // Got the current element
                            if (ReferenceEquals(element, wpfWindowElement)) continue;

                            // A handle element with the same hwnd as this element is skipped. A
                            // moving element is skipped when this element's priority is greater,
                            // so only equal or higher priority moving elements block it. UI
                            // Automation controls always count.
                            if (element is HwndScreenElement)
                            {
                                if (wpfWindowElement.Hwnd == (element as HwndScreenElement)?.Hwnd) continue;
                            }
                            else if (element is MovingElement movingElement)
                            {
                                if (wpfWindowElement.Element.Priority > movingElement.Element.Priority) continue;
                            }


                            // Inclusive test, so touching edges count as overlap. Example: X 100
                            // and XSize 50 against an obstacle at X 150 gives 150 >= 150, which is
                            // why each move adds 1 pixel.
                            if (curPosX <= element.X + element.XSize &&
                                curPosX + wpfWindowElement.XSize >= element.X &&
                                curPosY <= element.Y + element.YSize &&
                                curPosY + wpfWindowElement.YSize >= element.Y)
                            {
                                var distance = 0;
                                // Each branch puts the candidate just past an obstacle edge.
                                // Distance from the start point is computed only for
                                // PreferredLocation.Any and otherwise stays 0. Example for
                                // posLeft: obstacle X 500 and own XSize 200 give curPosX 299, and
                                // with xPos 400 the distance is 101.
                                if (position == posLeft)
                                {
                                    curPosX = element.X - wpfWindowElement.XSize - 1;
                                    if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Any)
                                        distance = xPos - curPosX;
                                }
                                else if (position == posNorthWest)
                                {
                                    curPosX = element.X - wpfWindowElement.XSize - 1;
                                    curPosY = element.Y - wpfWindowElement.YSize - 1;
                                    if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Any)
                                    {
                                        var deltaX = xPos - curPosX;
                                        var deltaY = yPos - curPosY;

                                        distance = (int)Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                                    }
                                }
                                else if (position == posNorth)
                                {
                                    curPosX = element.X - wpfWindowElement.XSize - 1;
                                    curPosY = element.Y + element.YSize + 1;
                                    if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Any)
                                    {
                                        var deltaX = xPos - curPosX;
                                        var deltaY = curPosY - yPos;

                                        distance = (int)Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                                    }
                                }
                                else if (position == posEast)
                                {
                                    curPosX = element.X + element.XSize + 1;
                                    if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Any)
                                        distance = curPosX - xPos;
                                }
                                else if (position == posSouth)
                                {
                                    curPosX = element.X + element.XSize + 1;
                                    if (curPosX + wpfWindowElement.XSize >=
                                        wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Right)
                                        outsideOfTargetMonitor = true;

                                    curPosY = element.Y - wpfWindowElement.YSize - 1;

                                    if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Any)
                                    {
                                        var deltaX = curPosX - xPos;
                                        var deltaY = yPos - curPosY;

                                        distance = (int)Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                                    }
                                }
                                else if (position == posSouthEast)
                                {
                                    curPosX = element.X + element.XSize + 1;
                                    curPosY = element.Y + element.YSize + 1;
                                    if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Any)
                                    {
                                        var deltaX = curPosX - xPos;
                                        var deltaY = curPosY - yPos;

                                        distance = (int)Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
                                    }
                                }
                                else if (position == posNorthEast)
                                {
                                    curPosY = element.Y - wpfWindowElement.YSize - 1;
                                    if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Any)
                                        distance = yPos - curPosY;
                                }
                                else if (position == posNet)
                                {
                                    curPosY = element.Y + element.YSize + 1;
                                    if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Any)
                                        distance = curPosY - yPos;
                                }

                                // Reaching the Right, Left or Top edge counts as outside, but
                                // Bottom only when exceeded. Example: rcWork.Left 0 with curPosX 0
                                // is outside.
                                if (curPosX + wpfWindowElement.XSize >=
                                    wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Right) outsideOfTargetMonitor = true;

                                if (curPosX <= wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Left) outsideOfTargetMonitor = true;

                                if (curPosY + wpfWindowElement.YSize >
                                    wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Bottom) outsideOfTargetMonitor = true;

                                if (curPosY <= wpfWindowElement.Element.TargetMonitorInfoEx.rcWork.Top) outsideOfTargetMonitor = true;

                                // Forces another pass from the moved candidate, since the new spot
                                // may overlap a different obstacle.
                                elementsIntersect = true;
                                // For Any, the first in-bounds hit records its distance. After
                                // that, any distance not larger than the recorded one replaces it.
                                if ((wpfWindowElement.Element.PreferredLocation == PreferredLocation.Any && !outsideOfTargetMonitor && first) || distance <= currentShortestDistance)
                                {
                                    currentShortestDistance = distance;
                                    first = false;
                                }
                            }
                        }

                        // A candidate is accepted only after a full pass over all obstacles finds
                        // no overlap and the candidate is within bounds.
                        tmpTestPosFound = !elementsIntersect && !outsideOfTargetMonitor;
                    }

                    if (tmpTestPosFound)
                    {
                        locationFound = true;

                        // The spot is kept in bestX and bestY, and the next direction again starts
                        // from xPos and yPos. Under Any, a spot replaces the kept one only when it
                        // is nearer.
                        if (shortestDistance != -1 && !(currentShortestDistance < shortestDistance)) continue;
                        if (wpfWindowElement.Element.PreferredLocation == PreferredLocation.Any)
                            shortestDistance = currentShortestDistance;

                        bestX = curPosX;
                        bestY = curPosY;

                        // Other than under Any, the first direction that succeeds decides the
                        // result. A zero distance under Any cannot be beaten, so the search stops
                        // at once.
                        if (wpfWindowElement.Element.PreferredLocation != PreferredLocation.Any || shortestDistance == 0)
                        {
                            xPos = bestX;
                            yPos = bestY;
                            return true;
                        }
                    }
                }
                
                // All eight directions have been tried from this start point. On success the
                // result is returned, otherwise the next start point is taken.
                if (locationFound)
                {
                    xPos = bestX;
                    yPos = bestY;
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Sorts Windows by z-order, then visits each window under a short lock per access, so
        /// other threads may change the list in between. Index checks detect this, and the method
        /// returns what was collected so far with aborted set to true.
        /// </summary>
        private IEnumerable<IUIAutomationScreenElement> GetRequestedUiaScreenElements(out bool aborted)
        {
            aborted = false;
            lock (WindowManager.Windows)
            {
                WindowManager.SortWindowItemsByZOrder();
            }

            var screenElements = new List<IUIAutomationScreenElement>();

            for (var index = 0; index < WindowManager.Windows.Count; index++)
            {
                WindowItem window;

                lock (WindowManager.Windows)
                {
                    if (index > WindowManager.Windows.Count - 1)
                    {
                        log.Warn("Windows list resized changed while iterating from another thread");
                        aborted = true;
                        return screenElements;
                    }

                    window = WindowManager.Windows[index];
                }

                // Only non-minimized, uncovered windows on the current virtual desktop contribute
                // obstacles.
                if (!window.IsOnCurrentVirtualDesktop) continue;
                if (window.IsMinimized) continue;
                if (window.IsCovered) continue;

                IUIAutomationElement element;

                try
                {
                    // A COM failure skips just this window.
                    element = uia.ElementFromHandle(window.Hwnd);
                }
                catch (COMException exception)
                {
                    log.Error($"Failed to get the element from domTreeWalker, from the current root window. Exception: {exception.Message}. Skipping window {window.GetTitle()}", false);
                    continue;
                }

                foreach (var child in GetVisibleAutomationElements(element))
                {
                    int x, y, xs, ys;
                    try
                    {
                        if (child.CurrentControlType == 50026 && child.CurrentName == string.Empty) continue;

                        // Sizes come from the edges. Example: left 100 and right 180 give xs 80.
                        x = child.CurrentBoundingRectangle.left;
                        xs = child.CurrentBoundingRectangle.right - x;
                        y = child.CurrentBoundingRectangle.top;
                        ys = child.CurrentBoundingRectangle.bottom - y;
                    }
                    catch (Exception exception)
                    {
                        log.Warn(
                            $"Error - failed to get size of element/current element name property. Exception: {exception.Message}");
                        continue;
                    }


                    // A zero width or height leaves nothing to avoid.
                    if (xs == 0 || ys == 0) continue;

                    var windowOnTop = false;

                    lock (WindowManager.Windows)
                    {
                        // Rechecks that the index still points at the same window handle. If not,
                        // the list was reordered or shrank, so the scan stops.
                        if (index > WindowManager.Windows.Count - 1 || window.Hwnd != WindowManager.Windows[index].Hwnd)
                        {
                            log.Warn("Windows list changed/resizing while iterating from another thread");
                            aborted = true;
                            return screenElements;
                        }

                        // Checks the windows earlier in the sorted list. The control is dropped
                        // when its X and Y are not smaller than a window's X and Y and its right
                        // and bottom edges are not beyond that window's. Example: window 0,0 sized
                        // 800x600 and control 100,100 sized 50x20 gives windowOnTop true.
                        for (var up = index - 1; up >= 0; up--)
                        {
                            if (WindowManager.Windows[up].IsMinimized) continue;

                            if (x < WindowManager.Windows[up].X || x + xs > WindowManager.Windows[up].X + WindowManager.Windows[up].XSize ||
                                y < WindowManager.Windows[up].Y || y + ys > WindowManager.Windows[up].Y + WindowManager.Windows[up].YSize) continue;

                            windowOnTop = true;
                            break;
                        }
                    }

                    // Only controls that pass the check above become obstacles.
                    if (!windowOnTop)
                        screenElements.Add(new IUIAutomationScreenElement(child, x, y, xs, ys));
                }
            }
            

            return screenElements;
        }
    }
}
