/*
 * Keeps registered overlay elements away from visible window content on each monitor. Callers
 * queue changes to the moving elements, captures and monitor mappers as actions in a shared list,
 * and one background thread drains that list about once per second; the exception is a moving
 * element added while no thread runs, which is added directly. ManageCaptures, reached through
 * PreProcess, walks the window list in z-order and starts or stops a capture per window. Each
 * pass of the positioning thread draws captures into per-monitor mappers, builds a screenshot, and
 * moves each auto-moving element to a free spot found along its direction priorities, clamped to
 * the monitor work area. When no moving element remains, the loop ends and queues the teardown of
 * mappers and captures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.Foundation.Metadata;
using WindowTop.Managers.AutoMoveManager.Common;
using WindowTop.Managers.AutoMoveManager.Common.Types;
using WindowTop.Managers.AutoMoveManager.GraphicsCaptureImpl.Common;
using WindowTop.Helpers;

namespace WindowTop.Managers.AutoMoveManager.GraphicsCaptureImpl
{
	public class AutoMoveManagerGCImpl : IAutoMoveManager, IDisposable
	{
		private readonly AppLogger log = new AppLogger();

		/// <summary>
		/// Elements that get repositioned. They are changed by queued actions on the positioning
		/// thread, except when no thread runs and an add runs inline.
		/// </summary>
		private readonly List<MovingElement> movingElements = new List<MovingElement>();
		/// <summary>
		/// Obstacles only. They are never moved, their rects are reloaded on every pass, and
		/// GetElementFromPoint treats them as blocking. They are added and removed directly, not
		/// through the queue.
		/// </summary>
		private readonly List<HwndScreenElement> nonMovingElements = new List<HwndScreenElement>();
		/// <summary>
		/// Pending work for the positioning thread. Writers lock the list itself, and the thread
		/// runs and clears every entry in one drain.
		/// </summary>
		private readonly List<Action> threadTaskActions = new List<Action>();
		/// <summary>
		/// One mapper per monitor handle. Queued actions from ManageCaptures add them, a pass
		/// removes any whose BeginBuildScreenshot fails, and RemoveAllMonitorMappers disposes and
		/// clears them.
		/// </summary>
		private readonly Dictionary<IntPtr, AutoMoveGCImplMonitorMapper> monitorMappers = new Dictionary<IntPtr, AutoMoveGCImplMonitorMapper>();

		private Thread positioningThread;
		private readonly ManualResetEvent resumeEvent = new ManualResetEvent(true);

		/// <summary>
		/// Capture items of windows being captured, matched by window handle. The list is re-sorted
		/// by z-order before each drawing pass.
		/// </summary>
		private readonly List<AutoMoveGCImplWindowCaptureItem> captures = new List<AutoMoveGCImplWindowCaptureItem>();

		public AutoMoveManagerGCImpl()
		{
			ReInit();
		}

		public void ReInit() { }

		public bool IsRunning
		{
			// True only while at least one element is registered and the thread is alive, because
			// the loop exits as soon as the element list is empty.
			get => movingElements.Count > 0 && positioningThread?.IsAlive == true;
		}

		public void Dispose()
		{
			// While the thread runs, the list is emptied by a queued action, so its loop never sees
			// it change mid-iteration; the loop condition then fails, and the thread ends and
			// queues the teardown.
			if (positioningThread?.IsAlive == true)
			{
				lock (this.threadTaskActions)
				{
					this.threadTaskActions.Add(() => movingElements.Clear());
				}
			}
			else
			{
				movingElements.Clear();
			}
		}

		public MovingElement AddMovingElement(
			IAutoMoveWindow element,
			IAutoMovePositionResolver virtualElement,
			IntPtr nativeHwnd,
			int xStart,
			int yStart)
		{
			// A window already registered returns its existing wrapper; a call made while its add
			// is still queued builds one that replaces it, so the list never holds two.
			var autoMoveableWindow = FindMovingElement(element);
			if (autoMoveableWindow != null)
			{
				return autoMoveableWindow;
			}

			autoMoveableWindow = new MovingElement(element, virtualElement, nativeHwnd, xStart, yStart, false);

			var action = new Action(() =>
			{
				movingElements.RemoveAll(other => other.Element == element);
				movingElements.Add(autoMoveableWindow);
				autoMoveableWindow.MoveToDefinedPositionThreadSafe();
			});

			// The positioning loop only runs while the list is non-empty and its thread is alive,
			// so a queued action would never be drained then. Instead, the element is added inline
			// and a fresh thread is started; otherwise the add waits in the queue and the running
			// thread never sees its list change mid-iteration.
			bool startThread;
			lock (this.threadTaskActions)
			{
				startThread = movingElements.Count == 0 || !IsRunning;
				if (startThread) action();
				else this.threadTaskActions.Add(action);
			}
			if (startThread) StartOrResumePositioningThread();

			return autoMoveableWindow;
		}

		/// <summary>
		/// Cached probe result. It is null until the first read of IsSupportedOnSystem and then
		/// holds for the process lifetime.
		/// </summary>
		private static bool? isSupportedOnSystem;

		public static bool IsSupportedOnSystem
		{
			get => GetIsSupportedOnSystem();
		}

		private static bool GetIsSupportedOnSystem()
		{
			if (!isSupportedOnSystem.HasValue)
			{
				var type = "Windows.Graphics.Capture.GraphicsCaptureSession";
				// Both properties must be present on GraphicsCaptureSession for the capture
				// approach to count as supported.
				isSupportedOnSystem =
					ApiInformation.IsPropertyPresent(type, "IsBorderRequired") &&
					ApiInformation.IsPropertyPresent(type, "IsCursorCaptureEnabled");
			}
			return (bool)isSupportedOnSystem;
		}

		public void AddMovingElement(MovingElement movingElement)
		{
			// Duplicates, matched by the wrapped window, are ignored silently.
			if (FindMovingElement(movingElement.Element) != null)
			{
				return;
			}

			var action = new Action(() =>
			{
				movingElements.RemoveAll(other => other.Element == movingElement.Element);
				movingElements.Add(movingElement);
				movingElement.MoveToDefinedPositionThreadSafe();
			});

			bool startThread;
			lock (this.threadTaskActions)
			{
				startThread = movingElements.Count == 0 || !IsRunning;
				if (startThread) action();
				else this.threadTaskActions.Add(action);
			}
			if (startThread) StartOrResumePositioningThread();
		}

		public void StartOrResumePositioningThread()
		{
			// A new thread starts unpaused.
			resumeEvent.Set();
			positioningThread = new Thread(PositioningThreadMethod);
			positioningThread.Start();
		}

		public void Restart()
		{
			// Captures are stopped but kept in the list. The next ManageCaptures sees Capturing as
			// false and starts them again; the add it queues finds the entry already there.
			lock (WindowManager.Windows)
			{
				lock (this.captures)
				{
					if (captures?.Count > 0)
					{
						foreach (var capture in this.captures)
						{
							capture.StopCapture();
						}
					}
				}
			}
		}

		private void ManageCaptures()
		{
			lock (WindowManager.Windows)
			{
				// Indices are realigned with the sorted order below, and a changed index marks a
				// window whose stacking position moved.
				WindowManager.SortWindowItemsByZOrderIfNeeded();

				for (var i = 0; i < WindowManager.Windows.Count; i++)
				{
					var windowItem = WindowManager.Windows[i];
					
					if (windowItem.Index != i)
					{
						windowItem.Index = i;
						// Windows with a shrink parent skip the covered-state refresh, and they
						// are never captured anyway.
						if (windowItem.ShrinkParentWindow == null)
						{
							windowItem.UpdateIsCoveredProperty();
						}
					}

					// Only windows that are uncovered, not minimized, not in shrink mode and
					// without a shrink parent are captured. Every other window that is still
					// capturing is stopped in the else branch.
					if (!windowItem.IsCovered &&
					    !windowItem.IsMinimized &&
					    !windowItem.IsShrinkMode && 
					    windowItem.ShrinkParentWindow == null)
					{
						if (windowItem.AutoMoveGcImplWindowCaptureItem == null)
						{
							// The capture item is created once and stays on the window item, so
							// later stops and starts reuse it.
							windowItem.AutoMoveGcImplWindowCaptureItem = new AutoMoveGCImplWindowCaptureItem(windowItem);
						}

						if (!windowItem.AutoMoveGcImplWindowCaptureItem.Capturing)
						{
							windowItem.AutoMoveGcImplWindowCaptureItem.StartCapture();
							// StartCapture can leave Capturing false. In that case nothing is
							// queued, and the next ManageCaptures call tries again. The add is
							// queued even while the list still holds the window, so it runs after
							// a removal queued by an earlier stop and puts the capture back.
							if (windowItem.AutoMoveGcImplWindowCaptureItem.Capturing)
							{
								lock (threadTaskActions)
								{
									threadTaskActions.Add(new Action(() =>
									{
										// Checked again when the action runs, because an earlier
										// queued action for the same window handle may already
										// have added it.
										if (!IncludedInCaptures(windowItem))
										{
											log.Debug($"Adding capture item (window {windowItem.Hwnd}) to capture list");
											lock (captures)
											{
												captures.Add(windowItem.AutoMoveGcImplWindowCaptureItem);
											}
										}

										// The first captured window on a monitor creates that
										// monitor's mapper. Windows on monitors without a mapper
										// are skipped when drawing.
										if (!monitorMappers.ContainsKey(windowItem.Monitor))
										{
											log.Debug($"Loading monitor mapper for monitor {windowItem.Monitor}");
											monitorMappers.Add(windowItem.Monitor,
												new AutoMoveGCImplMonitorMapper(windowItem.Monitor));
										}
									}));
								}
							}
						}
					}
					else if (windowItem.AutoMoveGcImplWindowCaptureItem?.Capturing == true)
                    {
						// The capture stops immediately, but the list entry is removed on the
						// positioning thread so the drawing loop never sees the list change under
						// it.
						windowItem.AutoMoveGcImplWindowCaptureItem.StopCapture();

						lock (threadTaskActions)
						{
							threadTaskActions.Add(new Action(() =>
							{
								if (IncludedInCaptures(windowItem))
								{
									log.Debug($"Removing capture item (window {windowItem.Hwnd}) to capture list");
									lock (captures)
									{
										captures.Remove(windowItem.AutoMoveGcImplWindowCaptureItem);
									}
								}
							}));
						}
					}
				}
			}
		}
		
		private bool IncludedInCaptures(WindowItem windowItem)
		{
			// Matches by window handle, not by capture instance.
			lock (this.captures)
			{
				return this.captures.FirstOrDefault(c => c.WindowItem.Hwnd == windowItem.Hwnd) != null;
			}
		}

		public void PreProcess()
		{
			ManageCaptures();
		}

		public void SuspendAll()
		{
			// The thread pauses at the start of its next pass, while it holds no lock.
			resumeEvent.Reset();
		}

		public void ResumeAll()
		{
			resumeEvent.Set();
		}

		public void AbortPositioningThread()
		{
			// Any exception from aborting is logged, and the field is cleared either way so the
			// next StartOrResumePositioningThread creates a new thread.
			if (positioningThread != null && positioningThread.IsAlive)
			{
				try
				{
					positioningThread?.Abort();
				}
				catch (Exception e)
				{
					log.Warn(e);
				}
			}

			OnPositioningThreadStopped();
			// A paused thread is released so that it can end.
			resumeEvent.Set();
		}

		public void DeleteMovingElement(IAutoMoveWindow windowElement)
		{
			lock (this.threadTaskActions)
			{
				// An element whose add is still queued is looked up again when the removal runs.
				var foundedElement = FindMovingElement(windowElement);

				if (foundedElement == null && this.threadTaskActions.Count == 0)
				{
					return;
				}

				// Removal is queued. If it empties the list, the loop exits after that pass and
				// tears down mappers and captures.
				this.threadTaskActions.Add(() => { movingElements.Remove(foundedElement ?? FindMovingElement(windowElement)); });
			}
		}

		public void AddNonMovingElement(IntPtr hwnd)
		{
			lock (nonMovingElements)
			{
				if (FindNonMovingElement(hwnd) != null)
				{
					return;
				}

				// Obstacles are keyed by window handle, so a second add for the same handle is
				// ignored.
				nonMovingElements.Add(new HwndScreenElement(hwnd));
			}
		}

		public void DeleteNonMovingElement(IntPtr hwnd)
		{
			lock (nonMovingElements)
			{
				var foundedElement = FindNonMovingElement(hwnd);

				if (foundedElement == null)
				{
					return;
				}

				nonMovingElements.Remove(foundedElement);
			}
		}

		public void OnWindowItemRemoved(WindowItem windowItem)
		{
			// The capture stops at once, and the list removal is queued like the other list
			// changes.
			if (windowItem.AutoMoveGcImplWindowCaptureItem?.Capturing == true)
			{
				windowItem.AutoMoveGcImplWindowCaptureItem.StopCapture();
			}

			lock (this.threadTaskActions)
			{
				this.threadTaskActions.Add(new Action(() =>
				{
					if (IncludedInCaptures(windowItem))
					{
						lock (captures)
						{
							captures.Remove(windowItem.AutoMoveGcImplWindowCaptureItem);
						}
					}
				}));
			}
		}

		private void OnPositioningThreadStopped()
		{
			positioningThread = null;
		}

		private MovingElement FindMovingElement(IAutoMoveWindow moveWindow)
		{
			// The list changes only under this lock.
			lock (this.threadTaskActions)
			{
				return movingElements.FirstOrDefault(wpfScreenElement => wpfScreenElement.Element == moveWindow);
			}
		}

		private HwndScreenElement FindNonMovingElement(IntPtr hwnd)
		{
			return nonMovingElements.FirstOrDefault(hwndElement => hwndElement.Hwnd == hwnd);
		}

		private void RemoveAllMonitorMappers()
		{
			log.Debug("RemoveAllMonitorMappers()");

			lock (threadTaskActions)
			{
				// Runs only when a positioning thread next drains the queue. When called after the
				// loop exits, that means the first pass of a later thread.
				this.threadTaskActions.Add(() =>
				{
					foreach (var monitorMapperKP in monitorMappers)
					{
						monitorMapperKP.Value.Dispose();
					}

					monitorMappers.Clear();
				});
			}
		}

		private void StopAllCaptures()
		{
			log.Debug("StopAllCaptures()");

			lock (WindowManager.Windows)
			{
				// Captures are stopped here under the window lock, while the list itself is
				// cleared by a queued action.
				foreach (var windowItem in WindowManager.Windows)
				{
					if (windowItem.AutoMoveGcImplWindowCaptureItem?.Capturing == true)
					{
						windowItem.AutoMoveGcImplWindowCaptureItem.StopCapture();
					}
				}
			}

			lock (threadTaskActions)
			{
				threadTaskActions.Add(() => { lock (captures) { captures.Clear(); } });
			}
		}

		private void PositioningThreadMethod()
		{
			// Re-checked each pass, so removing the last element ends the thread after its current
			// pass.
			while (movingElements.Count > 0 && positioningThread == Thread.CurrentThread)
			{
				try
				{
					// Paces the loop: one drain-and-map pass roughly every second.
					Thread.Sleep(1000);
					resumeEvent.WaitOne();

					lock (threadTaskActions)
					{
						if (threadTaskActions.Count > 0)
						{
							lock (this.threadTaskActions)
							{
								// Actions run in the order they were queued while the lock is
								// held, so a caller queueing meanwhile waits until the drain and
								// clear finish.
								foreach (var action in this.threadTaskActions)
								{
									action();
								}

								this.threadTaskActions.Clear();
							}
						}
					}

					// Without at least one capture and one mapper there is no free-space map to
					// search, so the pass is skipped.
					if (!captures.Any() || !monitorMappers.Any())
					{
						continue;
					}

					lock (this.nonMovingElements)
					{
						foreach (var element in this.nonMovingElements)
						{
							element.ReloadRectThreadSafe();
						}
					}

					// Failing mappers are collected first and removed afterwards, because the
					// dictionary cannot be changed while it is being enumerated.
					List<AutoMoveGCImplMonitorMapper> toDelete = null;

					foreach (var monitorKP in monitorMappers)
					{
						if (!monitorKP.Value.BeginBuildScreenshot())
						{
							log.Warn($"BeginBuildScreenshot() failed for monitor {monitorKP.Value.HMonitor}");
							monitorKP.Value.Dispose();
							
							if (toDelete == null)
							{
								toDelete = new List<AutoMoveGCImplMonitorMapper>();
							}
							
							toDelete.Add(monitorKP.Value);
						}
					}

					if (toDelete != null)
					{
						log.Debug($"Removing {toDelete.Count} monitor mappers");
						foreach (var item in toDelete)
						{
							monitorMappers.Remove(item.HMonitor);
						}
					}
					
					// Orders captures by descending ZOrder, so items with higher values are drawn
					// first.
					lock (captures)
					{
						captures.Sort((item1, item2) => item2.WindowItem.ZOrder.CompareTo(item1.WindowItem.ZOrder));
					}
					
					if (!monitorMappers.Any())
					{
						continue;
					}
					
					var buildScreenFailed = false;
					
					foreach (var capture in captures)
					{
						if (monitorMappers.TryGetValue(capture.WindowItem.Monitor, out var mapper))
						{
							mapper.DrawCapture(capture);
						}
					}
					
					// Each mapper builds its screenshot and then begins mapping. An exception
					// abandons the whole pass, leaving later monitors unbuilt.
					foreach (var monitor in monitorMappers)
					{
						try
						{
							monitor.Value.BuildScreenshotFromCaptures();
						}
						catch (Exception e)
						{
							log.Error(e);
							buildScreenFailed = true;
							break;
						}

						monitor.Value.BeginMapping();
					}

					if (buildScreenFailed)
					{
						continue;
					}

					// Moving one element can block another, so rounds repeat while something
					// moved. tryCount is checked after being incremented, which allows at most 21
					// rounds.
					var tryCount = 0;
					bool atLeastOneElementMoved;

					do
					{
						atLeastOneElementMoved = false;
						tryCount++;

						foreach (var element in movingElements)
						{
							if (element.AutoMove && FindElementAvailablePosition(element, out var newX, out var newY))
							{
								if (newX != element.X || newY != element.Y)
								{
									atLeastOneElementMoved = true;

									if (element.AutoMove)
									{
										// Clamped into the work area. For example, with a work
										// area running from 0 to 1920 and an element width of 100,
										// newX 0 becomes 1 and newX 1830 becomes 1820. The top
										// edge, unlike the left edge, is allowed exactly.
										if (newX <= element.Element.TargetMonitorInfoEx.rcWork.Left)
										{
											newX = element.Element.TargetMonitorInfoEx.rcWork.Left + 1;
										}
										else if (newX + element.XSize + 1 > element.Element.TargetMonitorInfoEx.rcWork.Right)
										{
											newX = element.Element.TargetMonitorInfoEx.rcWork.Right - element.XSize;
										}

										if (newY < element.Element.TargetMonitorInfoEx.rcWork.Top)
										{
											newY = element.Element.TargetMonitorInfoEx.rcWork.Top;
										}
										else if (newY + element.YSize > element.Element.TargetMonitorInfoEx.rcWork.Bottom)
										{
											newY = element.Element.TargetMonitorInfoEx.rcWork.Bottom - element.YSize;
										}

										element.X = newX;
										element.Y = newY;

										// With KeepStartXY set, the start position survives
										// automatic moves.
										if (!element.KeepStartXY)
										{
											element.StartX = newX;
											element.StartY = newY;
										}

										// The rect is reloaded right after the move, so elements
										// handled later in the same round see this element's new
										// bounds as an obstacle.
										element.MoveToDefinedPositionThreadSafe();
                                        element.ReloadRectThreadSafe();
									}
								}
							}
						}
					}
					while (atLeastOneElementMoved && tryCount <= 20);
				}
				catch (Exception e)
				{
					log.Error("Unexpected error:", false);
					log.Error(e);
					log.Info("Waiting 10 seconds before continue the thread");
					Thread.Sleep(10000);
				}
			}

			RemoveAllMonitorMappers();
			StopAllCaptures();
		}

		/// <summary>
		/// Returns true with a new X or Y, or false to keep the current spot. Directions are tried
		/// in priority order. Without MinMoveMode the first direction that finds a shifted spot
		/// wins, and finding the current spot already free stops the search. With MinMoveMode,
		/// candidates are gathered and the nearest one is chosen below.
		/// </summary>
		private bool FindElementAvailablePosition(MovingElement movableElement, out int xPos, out int yPos)
		{
			xPos = movableElement.X;
			yPos = movableElement.Y;
			movableElement.ReloadRectThreadSafe();

			// With no mapper for the element's monitor there is no free-space data, so the element
			// stays where it is.
			if (!monitorMappers.TryGetValue(movableElement.Element.TargetMonitorHandle, out var monitor))
			{
				return false;
			}

			movableElement.Element.EnsureInitMoveMode();

			var newDirectionItems = new List<NewDirectionItem>();

			foreach (var direction in movableElement.Element.DirectionPriorities)
			{
				switch (direction)
				{
					case Direction.Right:
					{
						// Scans columns rightward from the current X. A column inside another
						// element resets the run and jumps past that element. Any other column
						// must have, in every row the element spans, a free run at least XSize
						// wide in the mapper, whose coordinates are relative to the work area.
						var testX = xPos;
						var successCount = 0;
						var success = false;
						while (!success && testX < movableElement.Element.TargetMonitorInfoEx.rcWork.Right)
						{
							var cellSuccess = true;
							var screenElement = GetElementFromPoint(testX, yPos);
							if (screenElement != null && screenElement.X <= testX)
							{
								cellSuccess = false;

								if (screenElement.X + screenElement.XSize + 1 > testX)
								{
									testX = screenElement.X + screenElement.XSize + 1;
								}
								else
								{
									testX++;
								}
							}
							else
							{
								// Rows are inclusive at both ends, so YSize + 1 rows are tested.
								for (var j = movableElement.Y; j <= movableElement.Y + movableElement.YSize; j++)
								{
									var line = monitor.GetRowX1X2FromPoint(
										testX - movableElement.Element.TargetMonitorInfoEx.rcWork.Left,
										j - movableElement.Element.TargetMonitorInfoEx.rcWork.Top);
									if (line == null || line.P2 - line.P1 < movableElement.XSize)
									{
										cellSuccess = false;
										break;
									}
								}
							}

							if (cellSuccess)
							{
								successCount += 1;
								// For example, with XSize 50 and xPos 100 on free ground, the
								// fiftieth good column is 149, and the trailing increment leaves
								// testX at 150. Then testX - XSize equals xPos, so the current
								// spot is already free.
								if (successCount >= movableElement.XSize)
								{
									success = true;
								}
							}
							else
							{
								successCount = 0;
							}

							testX++;
						}

						if (success)
						{
							if (testX - movableElement.XSize != xPos)
							{
								if (movableElement.Element.MinMoveMode)
								{
									// Min-move candidates sit one pixel left of the spot that the
									// direct return below would use.
									var newX = testX - movableElement.XSize - 1;
									newDirectionItems.Add(new NewDirectionItem
									{
										Direction = direction,
										Offset = newX - xPos,
										X = newX,
										Y = null
									});
									break;
								}

								xPos = testX - movableElement.XSize;
								return true;
							}

							// The free spot is the current one, so without MinMoveMode the search
							// ends and the element stays.
							if (movableElement.Element.MinMoveMode == false)
							{
								return false;
							}

							break;
						}

						break;
					}
					case Direction.Left:
					{
						// Starts from the element's right edge and walks left, applying the same
						// column test shifted by XSize.
						var testX = xPos + movableElement.XSize;
						var successCount = 0;
						var success = false;
						while (!success && testX > movableElement.Element.TargetMonitorInfoEx.rcWork.Left)
						{
							var cellSuccess = true;
							var screenElement = GetElementFromPoint(testX, yPos);
							if (screenElement != null && testX <= screenElement.X + screenElement.XSize)
							{
								cellSuccess = false;

								if (screenElement.X - movableElement.XSize - 1 < testX)
								{
									testX = screenElement.X - movableElement.XSize - 1;
								}
								else
								{
									testX--;
								}
							}
							else
							{
								for (var j = movableElement.Y; j <= movableElement.Y + movableElement.YSize; j++)
								{
									var line = monitor.GetRowX1X2FromPoint(
										testX + movableElement.XSize - movableElement.Element.TargetMonitorInfoEx.rcWork.Left,
										j - movableElement.Element.TargetMonitorInfoEx.rcWork.Top);
									if (line == null || line.P2 - line.P1 < movableElement.XSize)
									{
										cellSuccess = false;
										break;
									}
								}
							}

							if (cellSuccess)
							{
								successCount += 1;
								if (successCount >= movableElement.XSize)
								{
									success = true;
								}
							}
							else
							{
								successCount = 0;
							}

							testX--;
						}

						if (success)
						{
							var newX = testX + movableElement.XSize;
							// Only spots strictly left of the current X count. Otherwise, for
							// example when xPos 100 is free and newX comes out as 150, the next
							// direction is tried.
							if (newX < xPos)
							{
								if (testX != xPos)
								{
									if (movableElement.Element.MinMoveMode)
									{
										newDirectionItems.Add(new NewDirectionItem
										{
											Direction = direction,
											Offset = xPos - newX,
											X = newX,
											Y = null
										});
										break;
									}

									xPos = newX;
									return true;
								}

								if (movableElement.Element.MinMoveMode)
								{
									break;
								}
								else
								{
									return false;
								}
							}

							break;
						}

						break;
					}
					case Direction.Bottom:
					{
						var elementHeight = 0;
						// Scans rows downward at column xPos only, counting consecutive rows whose
						// free run is at least XSize wide. A row inside another element resets the
						// count.
						var testY = yPos;
						int? lastElementYFinish = null;

						while (elementHeight < movableElement.YSize &&
						       testY < movableElement.Element.TargetMonitorInfoEx.rcWork.Bottom)
						{
							var screenElement = GetElementFromPoint(xPos, testY);
							if (screenElement != null)
							{
								if (screenElement.Y + screenElement.YSize + 1 > testY)
								{
									testY = screenElement.Y + screenElement.YSize + 1;
								}
								else
								{
									testY++;
								}

								elementHeight = 0;
								lastElementYFinish = null;
							}
							else
							{
								var line = monitor.GetRowX1X2FromPoint(xPos - movableElement.Element.TargetMonitorInfoEx.rcWork.Left,
									testY - movableElement.Element.TargetMonitorInfoEx.rcWork.Top);
								if (line != null)
								{
									if (!lastElementYFinish.HasValue || line.P2 < lastElementYFinish)
										lastElementYFinish = line.P2;
								}

								if (line == null || line.P2 - line.P1 < movableElement.XSize)
								{
									elementHeight = 0;
									lastElementYFinish = null;
								}
								else
								{
									elementHeight++;
								}

								testY++;
							}
						}
						
						if (elementHeight >= movableElement.YSize)
						{
							// For example, with yPos 200, YSize 40 and free rows, the count
							// reaches 40 with testY at 240. Then testY - YSize equals yPos, so the
							// current spot is kept.
							if (testY - movableElement.YSize != yPos)
							{
								var newY = testY - movableElement.YSize - 1;
								// A shift that comes out equal to the current Y is no move, so the
								// next direction is tried.
								if (newY == yPos)
								{
									break;
								}

								if (movableElement.Element.MinMoveMode)
								{
									newDirectionItems.Add(new NewDirectionItem
									{
										Direction = direction,
										Offset = newY - yPos,
										X = null,
										Y = newY
									});
									break;
								}

								yPos = newY;
								return true;
							}
							else
							{
								if (movableElement.Element.MinMoveMode)
								{
									break;
								}

								return false;
							}
						}

						break;
					}
					case Direction.Top:
					{
						var elementHeight = 0;
						// Starts at the element's bottom edge and walks upward with the same row
						// test as the downward scan.
						var testY = yPos + movableElement.YSize;

						int? lastElementYFinish = null;

						while (elementHeight < movableElement.YSize && testY > movableElement.Element.TargetMonitorInfoEx.rcWork.Top)
						{
							var screenElement = GetElementFromPoint(xPos, testY);
							if (screenElement != null)
							{
								if (screenElement.Y - movableElement.YSize - 1 > testY)
								{
									testY = screenElement.Y - movableElement.YSize - 1;
								}
								else
								{
									testY--;
								}

								elementHeight = 0;
								lastElementYFinish = null;
							}
							else
							{
								var line = monitor.GetRowX1X2FromPoint(xPos - movableElement.Element.TargetMonitorInfoEx.rcWork.Left,
									testY - movableElement.Element.TargetMonitorInfoEx.rcWork.Top);
                                if (line != null)
                                {
									if (!lastElementYFinish.HasValue || line.P2 < lastElementYFinish)
										lastElementYFinish = line.P2;
								}

								if (line == null || line.P2 - line.P1 < movableElement.XSize)
								{
									elementHeight = 0;
									lastElementYFinish = null;
								}
								else
								{
									elementHeight++;
								}

								testY--;
							}
						}

						// When the scan ends exactly at the current Y, no new spot was found, and
						// the next direction is tried.
						if (elementHeight >= movableElement.YSize && testY != yPos)
						{
							if (testY + movableElement.YSize != yPos)
							{
								if (movableElement.Element.MinMoveMode)
								{
									newDirectionItems.Add(new NewDirectionItem
									{
										Direction = direction,
										Offset = yPos - testY,
										X = null,
										Y = testY
									});
									break;
								}

								yPos = testY;
								return true;
							}
							else
							{
								if (movableElement.Element.MinMoveMode)
								{
									break;
								}

								return false;
							}
						}

						break;
					}
				}
			}

			// No candidates were gathered, which happens when MinMoveMode found nothing or every
			// direction was exhausted, so the element stays.
			if (newDirectionItems.Count == 0)
			{
				return false;
			}

			NewDirectionItem bestItem = null;
			NewDirectionItem minRetractionItem = null;

			// Horizontal candidates always win over vertical ones, and within each group the
			// smallest Offset wins. For example, a rightward offset of 30 beats an upward offset
			// of 5.
			foreach (var item in newDirectionItems)
			{
				switch (item.Direction)
				{
					case Direction.Left:
					case Direction.Right:
					{
						if (bestItem == null || item.Offset < bestItem.Offset)
						{
							bestItem = item;
						}

						break;
					}
					case Direction.Bottom:
					case Direction.Top:
					{
						if (minRetractionItem == null || item.Offset < minRetractionItem.Offset)
						{
							minRetractionItem = item;
						}

						break;
					}
				}
			}

			if (bestItem != null)
			{
				if (bestItem.X.HasValue)
					xPos = bestItem.X.Value;
				if (bestItem.Y.HasValue)
					yPos = bestItem.Y.Value;
			}
			else
			{
				// Reaching here means every candidate is vertical, since items are added only for
				// the four handled directions, so this item is set.
				if (minRetractionItem.X.HasValue)
					xPos = minRetractionItem.X.Value;
				if (minRetractionItem.Y.HasValue)
					yPos = minRetractionItem.Y.Value;
			}

			return true;

			// Other moving elements are checked first, excluded by reference, and then obstacles
			// with a different window handle. The first element containing the point is returned.
			IScreenElement GetElementFromPoint(int targetX, int targetY)
			{
				var element1 = this.movingElements.FirstOrDefault(element => element != movableElement &&
				                                                       IsElementOverElement(targetX, targetY, element.X, element.Y,
					                                                       element.X + element.XSize, element.Y + element.YSize));
				if (element1 != null)
				{
					return element1;
				}

				lock (nonMovingElements)
				{
					return nonMovingElements.FirstOrDefault(element => element.Hwnd != movableElement.Hwnd &&
					                                                   IsElementOverElement(targetX, targetY, element.X, element.Y,
						                                                   element.X + element.XSize, element.Y + element.YSize));
				}
			}

			bool IsValueInRange(int value, int min, int max) => (value >= min) && (value <= max);

			// Bounds are inclusive, so a point at X + XSize still counts as inside.
			bool IsElementOverElement(int aLeft, int aTop, int bLeft, int bTop, int bRight, int bBottom)
			{
				var xOverlap = IsValueInRange(aLeft, bLeft, bRight);
				var yOverlap = IsValueInRange(aTop, bTop, bBottom);
				return xOverlap && yOverlap;
			}
		}

	}
}
