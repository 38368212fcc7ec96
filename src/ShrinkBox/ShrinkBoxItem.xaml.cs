/*
 * Shows a borderless WPF window that draws a thumbnail of the window returned by the controller's
 * Uub().s8t(). A Win32 message hook turns this window's own mouse and keyboard messages into drag
 * moves, aspect-locked resizes, or input relayed to that target window. ShowShrinkBox must run
 * first: it creates the handle, installs WndProc, sizes and positions the window and registers the
 * thumbnail; Close later unregisters the thumbnail and removes the hook. Mouse points are mapped
 * proportionally from this window's pixel size (sourceWidth/sourceHeight) onto the target's
 * rectangle, and the last mapped point is kept for deferred cursor-shape updates through the
 * ElementMapper. A 500 ms DispatcherTimer delays showing or hiding the title-bar popup, whose
 * width is trimmed when the window runs past its monitor's edge.
 */
using AutoMoveSupport;
using Docking;
using DpiScaling;
using ElementMapping;
using Gm1d;
using Logging;
using NativeApi;
using PreviewWindows;
using Previewing;
using ScreenEdges;
using ShrinkItems;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ud3;
using UiThread;
using WindowHelpers;
using WindowManagement;
using WindowTargets;

namespace ShrinkBox
{
	public partial class ShrinkBoxWindow : Window, IAutoMoveTarget, IPreviewWindow
	{
		/// <summary>
		/// Left position in pixels, saved when the box is shown or a press begins
		/// (PrepareDragMove); the 514 branch compares it with the current position to tell a drag
		/// from a click.
		/// </summary>
		public int GetSavedLeft()
		{
			return this.savedLeft;
		}

		private void SetSavedLeft(int value)
		{
			this.savedLeft = value;
		}

		public int GetSavedTop()
		{
			return this.savedTop;
		}

		private void SetSavedTop(int value)
		{
			this.savedTop = value;
		}

		/// <summary>
		/// Pixel width of this window as last measured, refreshed on show, on a non-zero case 6 and
		/// on every corrected sizing step; WndProc divides the client-relative cursor X by it to
		/// get the fraction mapped onto the target.
		/// </summary>
		public int GetSourceWidth()
		{
			return this.sourceWidth;
		}

		private void SetSourceWidth(int value)
		{
			this.sourceWidth = value;
		}

		public int GetSourceHeight()
		{
			return this.sourceHeight;
		}

		private void SetSourceHeight(int value)
		{
			this.sourceHeight = value;
		}

		/// <summary>
		/// True when a left press should move this window instead of reaching the target. It is
		/// never true during a click already marked for forwarding; otherwise it holds whenever
		/// kcf() or tcS() is false, the pointer is over the title bar, or RcJ() holds and the
		/// cursor is not the I-beam. Example: with kcf(), tcS() and RcJ() true, an Arrow cursor
		/// drags, while an IBeam cursor (text under the point) lets the click through.
		/// </summary>
		private bool IsDragModeActive()
		{
			return !this.isForwardedClick && (!this.GetShrinkItem().kcf() || !this.GetShrinkItem().tcS() || this.isMouseOverTitleBar || (this.GetShrinkItem().RcJ() && !(base.Cursor == Cursors.IBeam)));
		}

		public ShrinkController GetShrinkItem()
		{
			return this.shrinkItem;
		}

		public NativeMethods.NativeRect GetWindowRect()
		{
			return this.windowRect;
		}

		public IntPtr GetWindowHandle()
		{
			return this.windowHandle;
		}

		private void SetWindowHandle(IntPtr value)
		{
			this.windowHandle = value;
		}

		public Window WpfWindow
		{
			get
			{
				return this;
			}
		}

		public AnchorWindowItem WindowItem
		{
			get
			{
				return this.GetShrinkItem().Uub();
			}
		}

		public int OriginalWindowXSize
		{
			get
			{
				return this.GetShrinkItem().Sc4();
			}
		}

		public int OriginalWindowYSize
		{
			get
			{
				return this.GetShrinkItem().gcA();
			}
		}

		public bool PreviewWithBigOffset
		{
			get
			{
				return this.GetShrinkItem().tcS();
			}
		}

		/// <summary>
		/// Requires both tcS() and icQ(); TrackWithMouse is its negation, so exactly one of the two
		/// is true at any time.
		/// </summary>
		public bool ShowMousePreview
		{
			get
			{
				return this.GetShrinkItem().tcS() && this.GetShrinkItem().icQ();
			}
		}

		public bool TrackWithMouse
		{
			get
			{
				return !this.ShowMousePreview;
			}
		}

		public IntPtr CurrentMonitorHandle
		{
			get
			{
				return this.currentMonitorHandle;
			}
			private set
			{
				this.currentMonitorHandle = value;
			}
		}

		public NativeMethods.MonitorInfo CurrentMonitorInfoEx
		{
			get
			{
				return this.currentMonitorInfo;
			}
		}

		public IntPtr TargetMonitorHandle
		{
			get
			{
				return this.GetShrinkItem().Uub().KiG();
			}
		}

		public NativeMethods.MonitorInfo TargetMonitorInfoEx
		{
			get
			{
				return this.GetShrinkItem().Uub().Hii();
			}
		}

		/// <summary>
		/// Fixed answers for IAutoMoveTarget: no preferred dock side, MinMoveMode off and Priority
		/// 1.
		/// </summary>
		public DockSide PreferredLocation
		{
			get
			{
				return DockSide.None;
			}
		}

		/// <summary>
		/// Stays null until EnsureInitMoveMode fills it.
		/// </summary>
		public List<ScreenEdge> DirectionPriorities
		{
			get
			{
				return this.directionPriorities;
			}
			private set
			{
				this.directionPriorities = value;
			}
		}

		public bool MinMoveMode
		{
			get
			{
				return false;
			}
		}

		public int Priority
		{
			get
			{
				return 1;
			}
		}

		public bool IsDragMoving()
		{
			return this.isDragMoving;
		}

		private void SetDragMoving(bool value)
		{
			this.isDragMoving = value;
		}

		/// <summary>
		/// Hook that ShowShrinkBox adds to this window's HwndSource. It never sets handled, so
		/// every message still reaches WPF's default processing after these side effects, and it
		/// always returns IntPtr.Zero. Window-management messages have their own cases; every other
		/// message falls to the default branch, which can start a drag, classify clicks and relay
		/// input to the target.
		/// </summary>
		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			switch (msg)
			{
			case 3:
				// Marks a position change so UpdateTitleBarVisibility leaves the popup alone.
				// Unless cco() holds, the pending timer is cancelled, and an open popup is raised
				// to topmost again so it stays above the moved window.
				this.isPositionChanging = true;
				if (!this.GetShrinkItem().cco())
				{
					this.titleBarTimer.Stop();
				}
				if (this.TitleBarPopup.IsOpen && this.titleBarHandle != IntPtr.Zero)
				{
					WindowUtilities.SetTopmost(this.titleBarHandle, true);
				}
				break;
			case 6:
				// A non-zero wParam re-reads the rectangle and monitor and refreshes the source
				// size. A zero wParam hides an open popup unless cco() holds or the tracker's
				// ij8() is this window or the popup itself.
				if (wParam.ToInt64() != 0L)
				{
					this.UpdateCurrentRectAndMonitor();
					this.SetSourceWidth(this.windowRect.Right - this.windowRect.Left);
					this.SetSourceHeight(this.windowRect.Bottom - this.windowRect.Top);
				}
				else if (!this.GetShrinkItem().cco() && this.TitleBarPopup.IsOpen && WindowManager.CursorTracker.ij8() != this.GetWindowHandle() && WindowManager.CursorTracker.ij8() != this.titleBarHandle)
				{
					this.HideTitleBar();
				}
				break;
			case 28:
				// Nue(false) here mirrors the mouse-move branch; Nue(true) is only ever called
				// from the 675 branch.
				if (this.GetShrinkItem().kcf() && this.GetShrinkItem().tcS())
				{
					this.GetShrinkItem().Nue(false);
				}
				if (this.GetShrinkItem().Qcc() && this.GetShrinkItem().ucL != null)
				{
					this.GetShrinkItem().ucL.sOR(true);
				}
				this.GetShrinkItem().i7O();
				break;
			case 32:
				// Ends the moving state that 532 or a drag set and re-enables ucL like the other
				// exits. Clearing sizingEdge stops case 70 from adjusting sizes until 532 arrives
				// again. The hit-test code read from lParam by dzV gates relaying: input is only
				// forwarded while it equals 1, which is also its constructor default.
				if (this.isMoving)
				{
					this.isMoving = false;
					if (this.GetShrinkItem().Qcc() && this.GetShrinkItem().ucL != null)
					{
						this.GetShrinkItem().ucL.sOR(true);
					}
				}
				this.sizingEdge = 0L;
				this.cursorHitTest = NativeMethods.dzV(lParam);
				break;
			case 70:
			{
				// Acts only while qcm() is true and case 532 has recorded a sizing edge.
				if (!this.GetShrinkItem().qcm())
				{
					return IntPtr.Zero;
				}
				if (this.sizingEdge == 0L)
				{
					return IntPtr.Zero;
				}
				NativeMethods.ResizeRect resizeRect = (NativeMethods.ResizeRect)Marshal.PtrToStructure(lParam, typeof(NativeMethods.ResizeRect));
				// A proposal equal to the last size this hook produced is already
				// aspect-corrected, so it is left untouched instead of being corrected again.
				if (resizeRect.smaa == this.lastResizeRect.smaa && resizeRect.ImaE == this.lastResizeRect.ImaE)
				{
					return IntPtr.Zero;
				}
				// Edges 1, 2, 7 and 8 derive ImaE from smaa, and 3, 5 and 6 derive smaa from ImaE.
				// Edge 4 also derives smaa from ImaE, clamps both to the minimum size, and moves
				// Lman so Lman + smaa equals the current right edge in pixels. Example: ratios
				// 1.333 and 0.75 (a 400x300 box) turn smaa 200 on edge 1 into ImaE 150; on edge 4
				// with Left 100 and Width 400, smaa 300 gives Lman 200.
				switch (this.sizingEdge)
				{
				case 1:
				case 2:
				case 7:
				case 8:
					resizeRect.ImaE = (int)((double)resizeRect.smaa * this.heightToWidthRatio);
					break;
				case 3:
				case 5:
				case 6:
					resizeRect.smaa = (int)((double)resizeRect.ImaE * this.widthToHeightRatio);
					break;
				case 4:
					resizeRect.smaa = (int)((double)resizeRect.ImaE * this.widthToHeightRatio);
					if ((double)resizeRect.smaa < base.MinWidth)
					{
						resizeRect.smaa = (int)base.MinWidth;
						resizeRect.ImaE = (int)base.MinHeight;
					}
					resizeRect.Lman = (int)(DpiScaler.ConvertToPixels(base.Left) + DpiScaler.ConvertToPixels(base.Width) - (double)resizeRect.smaa);
					break;
				}
				// The corrected struct is remembered for the early-out above, becomes the new
				// source size so input mapping follows the resize, and is written back into lParam
				// for the rest of the message handling.
				this.lastResizeRect = resizeRect;
				this.SetSourceWidth(resizeRect.smaa);
				this.SetSourceHeight(resizeRect.ImaE);
				this.UpdateCurrentRectAndMonitor();
				Marshal.StructureToPtr<NativeMethods.ResizeRect>(resizeRect, lParam, true);
				break;
			}
			case 71:
				// Clears the position-change flag. If Ic6() holds, cco() does not, the popup is
				// closed and the pointer is on the title bar or a drag is in progress, the timer
				// starts so the popup can reappear after 500 ms.
				this.isPositionChanging = false;
				if (this.GetShrinkItem().Ic6() && !this.GetShrinkItem().cco() && !this.TitleBarPopup.IsOpen && (this.isMouseOverTitleBar || this.IsDragMoving()))
				{
					this.titleBarTimer.Start();
				}
				break;
			case 532:
				// The first sizing step enters the moving state and disables ucL via sOR(false);
				// QuK() runs on every step. The edge code in wParam is only kept when qcm() allows
				// resizing, and otherwise stays at the zero that case 32 left.
				this.isPositionChanging = true;
				if (!this.isMoving)
				{
					this.isMoving = true;
					if (this.GetShrinkItem().Qcc() && this.GetShrinkItem().ucL != null)
					{
						this.GetShrinkItem().ucL.sOR(false);
					}
				}
				this.GetShrinkItem().QuK();
				if (!this.GetShrinkItem().qcm())
				{
					return IntPtr.Zero;
				}
				this.sizingEdge = wParam.ToInt64();
				break;
			default:
			{
				// Cleared when this window consumes the message itself, which stops it from being
				// relayed to the target below.
				bool forwardInput = true;
				switch (msg)
				{
				case 512:
					// IsDragMoving stays true from the first move until 675 arrives, whether or
					// not a real drag happens.
					if (this.GetShrinkItem().zcC())
					{
						this.GetShrinkItem().Ouj();
					}
					this.SetDragMoving(true);
					if (this.GetShrinkItem().kcf() && this.GetShrinkItem().tcS())
					{
						this.GetShrinkItem().Nue(false);
					}
					// With drag mode active and wParam exactly 1, DragMove moves the window and
					// returns when the move ends. ucL is disabled around the move, and the
					// rectangle, monitor and QuK() are refreshed afterwards.
					if (this.IsDragModeActive() && wParam.ToInt64() == 1L)
					{
						if (this.GetShrinkItem().Qcc() && this.GetShrinkItem().ucL != null)
						{
							this.GetShrinkItem().ucL.sOR(false);
						}
						forwardInput = false;
						try
						{
							// DragMove throws InvalidOperationException when the left button is
							// not down; swallowing it just skips the move.
							base.DragMove();
						}
						catch (InvalidOperationException)
						{
						}
						// Stays set until case 32 clears it, which keeps UpdateTitleBarVisibility
						// from acting in the meantime.
						this.isMoving = true;
						this.UpdateCurrentRectAndMonitor();
						this.GetShrinkItem().QuK();
						if (this.GetShrinkItem().Qcc() && this.GetShrinkItem().ucL != null)
						{
							this.GetShrinkItem().ucL.sOR(true);
						}
					}
					break;
				case 513:
					// Any visible hover preview is dismissed on a press. In drag mode the press is
					// only recorded for the release test. Otherwise, when kcf(), tcS() and RcJ()
					// all hold, isForwardedClick forces IsDragModeActive false until the matching
					// release, so the whole click reaches the target.
					if (PreviewCoordinator.pdS().IsVisible)
					{
						PreviewCoordinator.pdS().Yd2();
					}
					if (this.IsDragModeActive())
					{
						this.PrepareDragMove();
						forwardInput = false;
					}
					else if (this.GetShrinkItem().kcf() && this.GetShrinkItem().tcS() && this.GetShrinkItem().RcJ())
					{
						this.isForwardedClick = true;
					}
					break;
				case 514:
					this.isPositionChanging = false;
					if (this.IsDragModeActive())
					{
						// Turns resizing back on after PrepareDragMove switched it off. A changed
						// position counts as a move and saves the new spot; an unchanged one is a
						// click. Example: pressed at Left 100 and released at 100 is a click,
						// released at 160 is a move.
						base.ResizeMode = ResizeMode.CanResize;
						if (this.GetSavedLeft() != (int)DpiScaler.ScaleToPixels(base.Left) || this.GetSavedTop() != (int)DpiScaler.ScaleToPixels(base.Top))
						{
							this.SetSavedLeft((int)DpiScaler.ConvertToPixels(base.Left));
							this.SetSavedTop((int)DpiScaler.ScaleToPixels(base.Top));
						}
						else if (this.GetShrinkItem().kcf() && this.GetShrinkItem().tcS())
						{
							// Rewriting the release as 513 makes the relay code below send a press
							// and then a synthetic 514, so the target gets a complete click.
							msg = 513;
						}
						else if (this.clickStopwatch.Elapsed.TotalMilliseconds <= 500.0)
						{
							// Without relaying, a release within 500 ms of the press calls qGc or
							// LGE on the window item, chosen by auI().
							if (this.GetShrinkItem().auI())
							{
								this.WindowItem.qGc(null, true);
							}
							else
							{
								this.WindowItem.LGE();
							}
						}
					}
					else if (this.isForwardedClick)
					{
						this.isForwardedClick = false;
					}
					if (this.GetShrinkItem().kcf() && this.GetShrinkItem().auI() && this.GetShrinkItem().tcS())
					{
						NativeMethods.zmnh(this.WindowItem.s8t());
					}
					break;
				case 675:
					// Re-enables ucL and pairs zcC()/wuD() with the zcC()/Ouj() call made on
					// movement. It clears the drag-moving flag and, when kcf() holds, restores
					// Nue(true) if tcS() and calls muT().
					if (this.GetShrinkItem().Qcc() && this.GetShrinkItem().ucL != null)
					{
						this.GetShrinkItem().ucL.sOR(true);
					}
					if (this.GetShrinkItem().zcC())
					{
						this.GetShrinkItem().wuD();
					}
					this.SetDragMoving(false);
					if (this.GetShrinkItem().kcf())
					{
						if (this.GetShrinkItem().tcS())
						{
							this.GetShrinkItem().Nue(true);
						}
						this.GetShrinkItem().muT();
					}
					break;
				}
				// Input is relayed only when kcf() and tcS() hold, the message was not consumed,
				// the last hit-test code from case 32 was 1, and the toolbar's D4u() is false. Key
				// messages go to the target unchanged; mouse messages get their coordinates
				// remapped.
				if (this.GetShrinkItem().kcf() && this.GetShrinkItem().tcS() && forwardInput && this.cursorHitTest == 1 && !WindowManager.GetToolbarWindow().D4u())
				{
					switch (msg)
					{
					case 256:
					case 257:
						NativeMethods.Emmn(this.GetShrinkItem().Uub().s8t(), msg, wParam, lParam);
						break;
					case 132:
					case 160:
					case 161:
					case 162:
					case 163:
					case 164:
					case 165:
					case 166:
					case 167:
					case 168:
					case 169:
					case 172:
					case 173:
					case 512:
					case 513:
					case 514:
					case 515:
					case 516:
					case 517:
					case 518:
					case 519:
					case 520:
					case 521:
					case 522:
					case 523:
					case 524:
					case 525:
					case 526:
					case 673:
					{
						NativeMethods.CursorPosition cursorPosition;
						// After DmnY and Wmns, fmau and wmac are relative to this window and are
						// divided by the source size to get fractions. Example: (100, 50) in a
						// 200x150 box gives 0.5 and 0.333.
						NativeMethods.DmnY(out cursorPosition);
						NativeMethods.Wmns(this.GetWindowHandle(), ref cursorPosition);
						double relativeX = (double)cursorPosition.fmau / (double)this.GetSourceWidth();
						double relativeY = (double)cursorPosition.wmac / (double)this.GetSourceHeight();
						// An active preview gets the same fractions of its own Width and Height,
						// so its point tracks the cursor.
						if (PreviewCoordinator.pdS().ddt())
						{
							PreviewCoordinator.pdS().hdY().c6y(PreviewCoordinator.pdS().Width * relativeX);
							PreviewCoordinator.pdS().hdY().H6L(PreviewCoordinator.pdS().Height * relativeY);
						}
						NativeMethods.NativeRect targetRect = default(NativeMethods.NativeRect);
						NativeMethods.mmn0(this.GetShrinkItem().Uub().s8t(), ref targetRect);
						int offsetX = 0;
						int offsetY = 0;
						int targetWidth = targetRect.Right - targetRect.Left;
						int targetHeight = targetRect.Bottom - targetRect.Top;
						// The fractions are scaled to the target's rectangle from mmn0. Example:
						// 0.5 and 0.333 of an 800x600 target give (400, 199), which rmnl then
						// turns into screenPoint.
						cursorPosition.fmau = (int)((double)targetWidth * relativeX);
						cursorPosition.wmac = (int)((double)targetHeight * relativeY);
						NativeMethods.CursorPosition screenPoint = new NativeMethods.CursorPosition(cursorPosition.fmau, cursorPosition.wmac);
						NativeMethods.rmnl(this.GetShrinkItem().Uub().s8t(), ref screenPoint);
						// Stored in volatile fields so callbacks queued through the ElementMapper
						// read the most recent point when they run on the dispatcher.
						this.lastPointX = screenPoint.fmau;
						this.lastPointY = screenPoint.wmac;
						if (this.GetShrinkItem().kcf() && this.GetShrinkItem().tcS())
						{
							// For 522 the cursor update is only queued through j7D. Other messages
							// update the cursor at once and queue a further update at most once
							// per 500 ms, measured by cursorUpdateStopwatch. Once
							// DisableDynamicCursor has nulled that stopwatch, the null test lets
							// every message queue one.
							if (msg == 522)
							{
								ElementMapper mapper = this.elementMapper;
								if (mapper != null)
								{
									mapper.j7D(new Action(this.QueueCursorUpdate), true);
								}
							}
							else
							{
								this.UpdateCursorFromPoint(screenPoint.fmau, screenPoint.wmac);
								Stopwatch stopwatch = this.cursorUpdateStopwatch;
								if (stopwatch == null || !stopwatch.IsRunning || stopwatch.Elapsed.TotalMilliseconds >= 500.0)
								{
									ElementMapper mapper = this.elementMapper;
									if (mapper != null)
									{
										mapper.j7D(new Action(this.QueueThrottledCursorUpdate), false);
									}
									if (stopwatch != null)
									{
										stopwatch.Restart();
									}
								}
							}
						}
						IntPtr targetHandle = this.GetShrinkItem().Uub().s8t();
						bool makeOverlaysTransparent = false;
						// Only when auI() is false and the message is 513, 514 or 522 are windows
						// stacked at the mapped point altered before the receiver is picked.
						if (!this.GetShrinkItem().auI() && (msg == 513 || msg == 514 || msg == 522))
						{
							makeOverlaysTransparent = true;
						}
						// Maps each altered root window to its previous extended style; the
						// finally block writes every one back even if sending throws, so the
						// change lasts for this one message only.
						Dictionary<IntPtr, uint> originalStyles = new Dictionary<IntPtr, uint>();
						try
						{
							IntPtr hitWindow;
							if (makeOverlaysTransparent)
							{
								// Each pass asks Gmnu for the window at the point and ORs two bits
								// into the extended style of its Wmnc root. The loop stops on no
								// window, the target's own root, or a root already altered, so a
								// window that keeps being returned cannot loop forever.
								for (;;)
								{
									IntPtr windowAtPoint = NativeMethods.Gmnu(screenPoint);
									if (windowAtPoint == IntPtr.Zero)
									{
										break;
									}
									IntPtr rootWindow = NativeMethods.Wmnc(windowAtPoint, 2u);
									if (rootWindow == this.WindowItem.s8t() || originalStyles.ContainsKey(rootWindow))
									{
										break;
									}
									uint exStyle = NativeMethods.Imnd(rootWindow, -20);
									originalStyles.Add(rootWindow, exStyle);
									NativeMethods.Wmn9(rootWindow, -20, (IntPtr)(long)((ulong)(exStyle | 32u | 524288u)));
								}
								// Gmnu picks the receiver after the loop or when auI() holds;
								// otherwise Pmmy searches inside the target using the
								// target-relative point.
								hitWindow = NativeMethods.Gmnu(screenPoint);
							}
							else if (this.GetShrinkItem().auI())
							{
								hitWindow = NativeMethods.Gmnu(screenPoint);
							}
							else
							{
								hitWindow = NativeMethods.Pmmy(targetHandle, cursorPosition, 7u);
							}
							// A different hit window whose Wmnc root is the target becomes the
							// receiver only if its rectangle does not fully cover the target's.
							// Then offsetX is half the width difference between the target's
							// window and client rectangles and offsetY the full height difference;
							// both stay 0 if LmnA fails. Example: window 820x640 and client
							// 800x600 give offsetX 10 and offsetY 40.
							if (hitWindow != IntPtr.Zero && hitWindow != targetHandle && NativeMethods.Wmnc(hitWindow, 2u) == targetHandle)
							{
								NativeMethods.NativeRect hitRect = default(NativeMethods.NativeRect);
								NativeMethods.mmn0(hitWindow, ref hitRect);
								if (targetRect.Left < hitRect.Left || targetRect.Right > hitRect.Right || targetRect.Top < hitRect.Top || targetRect.Bottom > hitRect.Bottom)
								{
									NativeMethods.NativeRect clientRect = default(NativeMethods.NativeRect);
									if (NativeMethods.LmnA(this.GetShrinkItem().Uub().s8t(), ref clientRect))
									{
										int clientWidth = clientRect.Right - clientRect.Left;
										int clientHeight = clientRect.Bottom - clientRect.Top;
										int windowWidth = targetRect.Right - targetRect.Left;
										int windowHeight = targetRect.Bottom - targetRect.Top;
										offsetX = windowWidth - clientWidth;
										offsetX -= offsetX / 2;
										offsetY = windowHeight - clientHeight;
									}
									targetHandle = hitWindow;
								}
							}
							// 522 carries the screen point in lParam. Every other mouse message
							// gets coordinates made relative to the chosen receiver by Wmns,
							// reduced by the offsets and packed by MzL.
							if (msg == 522)
							{
								lParam = NativeMethods.MzL(screenPoint.fmau, screenPoint.wmac);
							}
							else
							{
								cursorPosition.fmau = screenPoint.fmau;
								cursorPosition.wmac = screenPoint.wmac;
								NativeMethods.Wmns(targetHandle, ref cursorPosition);
								cursorPosition.fmau -= offsetX;
								cursorPosition.wmac -= offsetY;
								lParam = NativeMethods.MzL(cursorPosition.fmau, cursorPosition.wmac);
							}
							if (targetHandle != NativeMethods.Omm4())
							{
								NativeMethods.smmW(targetHandle);
							}
							// With altered overlays, GmnV delivers the message. For 513, the
							// window that emn3 reports for the target beforehand is passed with
							// the target to EnsureWindowZOrder afterwards; without altered
							// overlays Emmn delivers the message.
							if (makeOverlaysTransparent)
							{
								IntPtr previousWindow = IntPtr.Zero;
								if (msg == 513)
								{
									previousWindow = NativeMethods.emn3(this.WindowItem.s8t(), 2u);
								}
								NativeMethods.GmnV(targetHandle, msg, wParam, lParam);
								if (previousWindow != IntPtr.Zero)
								{
									WindowUtilities.EnsureWindowZOrder(this.WindowItem.s8t(), previousWindow);
								}
							}
							else
							{
								NativeMethods.Emmn(targetHandle, msg, wParam, lParam);
							}
						}
						finally
						{
							if (makeOverlaysTransparent)
							{
								foreach (KeyValuePair<IntPtr, uint> keyValuePair in originalStyles)
								{
									NativeMethods.Wmn9(keyValuePair.Key, -20, (IntPtr)(long)((ulong)keyValuePair.Value));
								}
							}
						}
						// In drag mode a relayed 513, including one rewritten from a release, is
						// followed at once by 514 with the same receiver and lParam.
						if (this.IsDragModeActive() && msg == 513)
						{
							NativeMethods.Emmn(targetHandle, 514, wParam, lParam);
						}
						break;
					}
					}
				}
				break;
			}
			}
			return IntPtr.Zero;
		}

		private static readonly Logger2 logger = new Logger2("G8C84");

		/// <summary>
		/// Records a press. Resizing is switched off so the drag only moves the window, the
		/// position is saved in pixels and clickStopwatch restarts; the 514 branch uses all three.
		/// </summary>
		private void PrepareDragMove()
		{
			base.ResizeMode = ResizeMode.NoResize;
			this.SetSavedLeft((int)DpiScaler.ConvertToPixels(base.Left));
			this.SetSavedTop((int)DpiScaler.ScaleToPixels(base.Top));
			this.clickStopwatch.Restart();
		}

		public ShrinkBoxWindow(ShrinkController shrinkItem)
		{
			this.thumbnailHandle = IntPtr.Zero;
			this.clickStopwatch = new Stopwatch();
			// Ratios start at 1.0 until UpdateAspectRatios runs, and cursorHitTest starts at 1 so
			// relaying works before case 32 is ever seen.
			this.widthToHeightRatio = 1.0;
			this.heightToWidthRatio = 1.0;
			this.cursorHitTest = 1;
			this.cursorUpdateStopwatch = new Stopwatch();
			this.titleBarHandle = IntPtr.Zero;
			this.currentMonitorInfo = new NativeMethods.MonitorInfo();
			this.titleBarTimer = new DispatcherTimer();
			this.windowHandle = IntPtr.Zero;
			AppHost.AppContext.cm4().Pp(false);
			this.InitializeComponent();
			// If either XAML side exceeds ShrinkDefaultSize, both sides become that value.
			// Example: 600x400 with a default of 300 gives 300x300.
			if (WindowTop.Settings.hff().Features.Shrink.ShrinkDefaultSize < base.Width || WindowTop.Settings.hff().Features.Shrink.ShrinkDefaultSize < base.Height)
			{
				base.Width = (base.Height = (double)WindowTop.Settings.hff().Features.Shrink.ShrinkDefaultSize);
			}
			this.shrinkItem = shrinkItem;
			// The image stays collapsed when the source window has no icon.
			System.Drawing.Icon windowIcon = this.GetShrinkItem().Uub().WindowIcon;
			if (windowIcon != null)
			{
				this.WindowIcon.Visibility = Visibility.Visible;
				this.WindowIcon.Source = Imaging.CreateBitmapSourceFromHIcon(windowIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
			}
			// Wired once here; the timer acts as a 500 ms one-shot because its tick stops it.
			this.titleBarTimer.Tick += new EventHandler(this.TitleBarTimer_Tick);
			this.titleBarTimer.Interval = TimeSpan.FromMilliseconds(500.0);
		}

		/// <summary>
		/// Shows the popup only when cco() holds; ShowTitleBarIfEnabled requires Ic6() instead, and
		/// both hide wrappers close the popup without conditions.
		/// </summary>
		public void ShowTitleBarIfNeeded()
		{
			if (this.GetShrinkItem().cco())
			{
				this.ShowTitleBar();
			}
		}

		public void HideTitleBarOnLeave()
		{
			this.HideTitleBar();
		}

		public void ShowTitleBarIfEnabled()
		{
			if (!this.GetShrinkItem().Ic6())
			{
				return;
			}
			this.ShowTitleBar();
		}

		public void HideTitleBarOnExit()
		{
			this.HideTitleBar();
		}

		/// <summary>
		/// Only measures while the popup width is automatic (NaN), so a width fixed by
		/// UpdateTitleBarWidth is never recorded as titleBarWidth. The measure is deferred at
		/// ApplicationIdle priority so new text has been laid out first.
		/// </summary>
		private void ScheduleTitleBarWidthMeasure()
		{
			if (!double.IsNaN(this.TitleBarPopup.Width))
			{
				return;
			}
			UiDispatcher.RunInUiThread2(new Action(this.MeasureTitleBarWidth), false, 1000, DispatcherPriority.ApplicationIdle, null);
		}

		/// <summary>
		/// The popup is opened before its child's HwndSource is read, because the popup's window
		/// exists only once it is open. With no source, titleBarHandle stays zero, which also makes
		/// the width helpers return early.
		/// </summary>
		private void ShowTitleBar()
		{
			Mm16.Nm1P(false);
			string text = this.GetShrinkItem().Uub().wC8();
			this.TitleBarPopup.IsOpen = true;
			this.WindowName.Text = text;
			this.WindowName.ToolTip = text;
			this.titleBarTimer.Stop();
			HwndSource hwndSource = PresentationSource.FromVisual(this.TitleBarPopup.Child) as HwndSource;
			this.titleBarHandle = ((hwndSource != null) ? hwndSource.Handle : IntPtr.Zero);
			if (this.titleBarHandle == IntPtr.Zero)
			{
				return;
			}
			WindowUtilities.SetTopmost(this.titleBarHandle, true);
			this.ScheduleTitleBarWidthMeasure();
		}

		private void HideTitleBar()
		{
			this.TitleBarPopup.IsOpen = false;
			this.titleBarTimer.Stop();
		}

		/// <summary>
		/// Timer check: does nothing while moving or changing position, shows the popup when the
		/// tracker's ij8() equals this window's handle, and hides it otherwise.
		/// </summary>
		private void UpdateTitleBarVisibility()
		{
			if (this.isPositionChanging || this.isMoving)
			{
				return;
			}
			if (WindowManager.CursorTracker.ij8() == this.GetWindowHandle())
			{
				if (!this.TitleBarPopup.IsOpen)
				{
					this.ShowTitleBar();
					return;
				}
			}
			else
			{
				this.HideTitleBar();
			}
		}

		/// <summary>
		/// Asks the ElementMapper for the element under the mapped screen point and takes its Q72()
		/// cursor, or Arrow when none is found. A failure is logged and returns before any preview
		/// is updated. Without a mapper, the current cursor is simply passed to an active preview.
		/// </summary>
		private void UpdateCursorFromPoint(int x, int y)
		{
			if (this.elementMapper != null)
			{
				try
				{
					a74.ElementHit elementHit = this.elementMapper.u7C(x, y);
					base.Cursor = ((elementHit != null) ? elementHit.Q72() : Cursors.Arrow);
				}
				catch (Exception ex)
				{
					ShrinkBoxWindow.logger.Y5t("Failure in elementsMapper.GetPIPElementFromPoint(point.X, point.Y). Error: " + ex.Message);
					return;
				}
			}
			if (PreviewCoordinator.pdS().ddt())
			{
				PreviewCoordinator.pdS().hdY().z6N(base.Cursor);
			}
		}

		/// <summary>
		/// Stops and drops the throttle stopwatch; from then on the null check in WndProc lets
		/// every mouse message queue an update.
		/// </summary>
		private void DisableDynamicCursor()
		{
			base.Cursor = Cursors.Arrow;
			Stopwatch stopwatch = this.cursorUpdateStopwatch;
			if (stopwatch != null)
			{
				stopwatch.Stop();
			}
			this.cursorUpdateStopwatch = null;
		}

		/// <summary>
		/// The mapper comes from P7I() once and is kept; exceptions propagate to RefreshCursor.
		/// </summary>
		private void EnableDynamicCursor()
		{
			if (this.elementMapper == null)
			{
				this.elementMapper = this.GetShrinkItem().P7I();
			}
			base.Cursor = Cursors.Arrow;
		}

		/// <summary>
		/// When tcS() holds, the dynamic cursor is tried. A failure is logged, reported through
		/// KmA().JAd with the logger's b56() value, and falls back to the static Arrow.
		/// </summary>
		public void RefreshCursor()
		{
			if (this.GetShrinkItem().tcS())
			{
				try
				{
					this.EnableDynamicCursor();
					return;
				}
				catch (Exception ex)
				{
					ShrinkBoxWindow.logger.S50("Failed to enable dynamic mouse cursor. Using static cursor instead. Error: " + ex.Message, false);
					AppHost.AppContext.KmA().JAd(ShrinkBoxWindow.logger.b56(), null, null, null);
					this.DisableDynamicCursor();
					return;
				}
			}
			this.DisableDynamicCursor();
		}

		public void SetHandCursor()
		{
			base.Cursor = Cursors.Hand;
		}

		public void OnPreviewRectChanged(NativeMethods.NativeRect rect)
		{
			this.UpdateThumbnail();
		}

		/// <summary>
		/// Captures the current shape for case 70. Example: 400x300 gives 1.333 and 0.75.
		/// </summary>
		public void UpdateAspectRatios()
		{
			this.widthToHeightRatio = base.Width / base.Height;
			this.heightToWidthRatio = base.Height / base.Width;
		}

		/// <summary>
		/// The first call creates the handle, installs WndProc, adds two extended-style bits and
		/// records the initial width; later calls reuse the handle. Reading the rectangle or
		/// monitor, or registering the thumbnail, can fail; any failure hides the window and
		/// returns false with error set.
		/// </summary>
		public bool ShowShrinkBox(int left, int top, int width, int height, out string error)
		{
			ShrinkBoxWindow.logger.Info("Showing shrink box");
			if (this.GetWindowHandle() == IntPtr.Zero)
			{
				this.SetWindowHandle(new WindowInteropHelper(this).EnsureHandle());
				HwndSource hwndSource = HwndSource.FromHwnd(this.GetWindowHandle());
				if (hwndSource != null)
				{
					hwndSource.AddHook(new HwndSourceHook(this.WndProc));
				}
				uint exStyle = WindowUtilities.GetExtendedStyle(this.GetWindowHandle());
				WindowUtilities.SetExtendedStyle(this.GetWindowHandle(), exStyle | 128U | 134217728U);
				NativeMethods.NativeRect rect = default(NativeMethods.NativeRect);
				NativeMethods.mmn0(this.GetWindowHandle(), ref rect);
				this.initialWindowWidth = rect.Right - rect.Left;
			}
			base.Width = (double)width;
			base.Height = (double)height;
			base.Left = (double)left;
			base.Top = (double)top;
			this.SetSavedLeft(left);
			this.SetSavedTop(top);
			this.SetSourceWidth(width);
			this.SetSourceHeight(height);
			this.UpdateAspectRatios();
			WindowUtilities.MoveWindowTo(this.GetWindowHandle(), left, top);
			base.Show();
			if (!this.UpdateCurrentRectAndMonitor())
			{
				this.HideShrinkBox();
				error = "UpdateCurrentRectAndMonitor() failed";
				return false;
			}
			// The measured rectangle replaces the argument values so input mapping uses the
			// window's actual pixel size.
			this.SetSourceWidth(this.windowRect.Right - this.windowRect.Left);
			this.SetSourceHeight(this.windowRect.Bottom - this.windowRect.Top);
			if (!this.RegisterThumbnail(out error))
			{
				this.HideShrinkBox();
				return false;
			}
			return true;
		}

		/// <summary>
		/// dd0() on the preview coordinator only runs while the window is visible.
		/// </summary>
		public void HideShrinkBox()
		{
			if (base.IsVisible)
			{
				PreviewCoordinator.pdS().dd0();
			}
			base.Hide();
		}

		/// <summary>
		/// Declared with new, so this cleanup only runs when called through a ShrinkBoxWindow
		/// reference. A fresh HwndSourceHook for the same method equals the one added, so
		/// RemoveHook finds it.
		/// </summary>
		public new void Close()
		{
			if (this.thumbnailHandle != IntPtr.Zero)
			{
				NativeMethods.VmnO(this.thumbnailHandle);
				this.thumbnailHandle = IntPtr.Zero;
			}
			if (this.GetWindowHandle() != IntPtr.Zero)
			{
				HwndSource hwndSource = HwndSource.FromHwnd(this.GetWindowHandle());
				if (hwndSource != null)
				{
					hwndSource.RemoveHook(new HwndSourceHook(this.WndProc));
				}
			}
			PreviewCoordinator.pdS().dd0();
			ContextMenuHandler handler = this.contextMenuHandler;
			if (handler != null)
			{
				handler.Close();
			}
			base.Close();
		}

		/// <summary>
		/// A non-zero result from Pmnv means failure, as the error text shows; on success
		/// thumbnailHandle holds the handle that UpdateThumbnail and Close use.
		/// </summary>
		private bool RegisterThumbnail(out string error)
		{
			error = null;
			if (this.thumbnailHandle != IntPtr.Zero)
			{
				NativeMethods.VmnO(this.thumbnailHandle);
				this.thumbnailHandle = IntPtr.Zero;
			}
			int result = NativeMethods.Pmnv(this.GetWindowHandle(), this.GetShrinkItem().Uub().s8t(), out this.thumbnailHandle);
			if (result != 0)
			{
				error = "DwmRegisterThumbnail failed with error " + result.ToString();
				return false;
			}
			if (!this.UpdateThumbnail())
			{
				error = "DwmUpdateThumbnailProperties failed with error " + result.ToString();
				return false;
			}
			return true;
		}

		/// <summary>
		/// The destination rectangle starts at (1,1) and ends at the window size less one,
		/// converted to pixels; opacity is byte.MaxValue. Returns true only when lmnL returns 0.
		/// </summary>
		private bool UpdateThumbnail()
		{
			NativeMethods.ThumbnailProperties properties = new NativeMethods.ThumbnailProperties
			{
				Vmaj = 29,
				rmaD = new NativeMethods.NativeRect(1, 1, (int)Math.Round(DpiScaler.ConvertToPixels(base.Width - 1.0)), (int)Math.Round(DpiScaler.ScaleToPixels(base.Height - 1.0))),
				OmaG = byte.MaxValue,
				Qma8 = true,
				umaT = false
			};
			return NativeMethods.lmnL(this.thumbnailHandle, ref properties) == 0;
		}

		/// <summary>
		/// Refreshes windowRect, then the nearest monitor's handle and info; it returns false if
		/// any step fails, which ShowShrinkBox treats as fatal.
		/// </summary>
		private bool UpdateCurrentRectAndMonitor()
		{
			if (!NativeMethods.mmn0(this.GetWindowHandle(), ref this.windowRect))
			{
				return false;
			}
			this.CurrentMonitorHandle = NativeMethods.Tmnq(ref this.windowRect, NativeMethods.MonitorDefault.DefaultToNearest);
			return this.CurrentMonitorHandle != IntPtr.Zero && NativeMethods.rmn1(this.CurrentMonitorHandle, this.currentMonitorInfo);
		}

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			this.UpdateThumbnail();
		}

		private void Window_MouseEnter(object sender, MouseEventArgs e)
		{
			// When tcS() and icQ() hold, the preview size is at least 1024 and the size threshold
			// at least 340. A preview appears if either side is at most the threshold. Example:
			// settings 800 and 300 become 1024 and 340, so a 350x330 box still previews. Otherwise
			// the raw settings are used.
			this.GetShrinkItem().QuK();
			if (WindowTop.Settings.hff().Features.Shrink.ShowPreviewOnMouseHover)
			{
				if (this.GetShrinkItem().tcS() && this.GetShrinkItem().icQ())
				{
					int previewSize = WindowTop.Settings.hff().Features.Shrink.ShrinkHoverPreviewSize;
					if (previewSize < 1024)
					{
						previewSize = 1024;
					}
					int maximumSize = (WindowTop.Settings.hff().Features.Shrink.MaximumSizeForHoverPreview > 340) ? WindowTop.Settings.hff().Features.Shrink.MaximumSizeForHoverPreview : 340;
					if (base.Width <= (double)maximumSize || base.Height <= (double)maximumSize)
					{
						PreviewCoordinator.pdS().VdW(this, previewSize);
					}
				}
				else if (base.Width <= (double)WindowTop.Settings.hff().Features.Shrink.MaximumSizeForHoverPreview || base.Height <= (double)WindowTop.Settings.hff().Features.Shrink.MaximumSizeForHoverPreview)
				{
					PreviewCoordinator.pdS().VdW(this, WindowTop.Settings.hff().Features.Shrink.ShrinkHoverPreviewSize);
				}
			}
			// With Ic6() set and cco() clear, an open popup cancels the pending timer; otherwise
			// the timer starts, so the popup appears after 500 ms if the pointer is still over the
			// window.
			if (this.GetShrinkItem().Ic6() && !this.GetShrinkItem().cco())
			{
				if (this.TitleBarPopup.IsOpen)
				{
					this.titleBarTimer.Stop();
					return;
				}
				this.titleBarTimer.Start();
			}
		}

		private void Window_MouseLeave(object sender, MouseEventArgs e)
		{
			// The hover preview is only dismissed when hover previews are on.
			if (WindowTop.Settings.hff().Features.Shrink.ShowPreviewOnMouseHover)
			{
				PreviewCoordinator.pdS().dd0();
			}
			if (this.GetShrinkItem().Ic6() && !this.GetShrinkItem().cco())
			{
				this.titleBarTimer.Start();
			}
		}

		private void Window_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			// Suppressed while kcf() and tcS() hold; the handler is created once, reused, and
			// closed by Close.
			if (this.GetShrinkItem().kcf() && this.GetShrinkItem().tcS())
			{
				return;
			}
			if (this.contextMenuHandler == null)
			{
				this.contextMenuHandler = new ContextMenuHandler(this.GetShrinkItem());
			}
			this.contextMenuHandler.q6U();
		}

		private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.GetShrinkItem().QuK();
		}

		private void TitleBarPopup_MouseEnter(object sender, MouseEventArgs e)
		{
			this.isMouseOverTitleBar = true;
			this.titleBarTimer.Stop();
		}

		private void TitleBarPopup_MouseLeave(object sender, MouseEventArgs e)
		{
			this.isMouseOverTitleBar = false;
			if (this.GetShrinkItem().Ic6() && !this.GetShrinkItem().cco())
			{
				this.titleBarTimer.Start();
			}
		}

		private void TitleBarPopup_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Records the press like a press on the box, then activates and drags the main window.
			this.PrepareDragMove();
			base.Activate();
			base.DragMove();
		}

		private void TitleBarPopup_Closed(object sender, EventArgs e)
		{
			this.isMouseOverTitleBar = false;
		}

		/// <summary>
		/// Setting VerticalOffset to a tiny value and back makes the Popup recompute its placement,
		/// so it follows the moved window.
		/// </summary>
		private void RefreshPopupPosition()
		{
			this.TitleBarPopup.VerticalOffset = 0.0001;
			this.TitleBarPopup.VerticalOffset = 0.0;
		}

		/// <summary>
		/// Trims the popup so it stays on the window's monitor, using titleBarWidth from
		/// MeasureTitleBarWidth and the monitor's hma2 rectangle; widths are converted to DIPs by
		/// 96/dpi.
		/// </summary>
		private void UpdateTitleBarWidth()
		{
			if (this.titleBarHandle == IntPtr.Zero)
			{
				return;
			}
			NativeMethods.NativeRect titleBarRect = default(NativeMethods.NativeRect);
			NativeMethods.mmn0(this.titleBarHandle, ref titleBarRect);
			NativeMethods.mmn0(this.GetWindowHandle(), ref this.windowRect);
			int dpi = NativeMethods.dmnx(this.GetWindowHandle());
			if (this.windowRect.Left >= this.CurrentMonitorInfoEx.hma2.Left && this.windowRect.Right >= this.CurrentMonitorInfoEx.hma2.Right && NativeMethods.VmnH(new NativeMethods.CursorPosition(titleBarRect.Left, titleBarRect.Top), NativeMethods.MonitorDefault.DefaultToNull) == this.CurrentMonitorHandle && NativeMethods.VmnH(new NativeMethods.CursorPosition(this.windowRect.Left + this.titleBarWidth, this.windowRect.Top), NativeMethods.MonitorDefault.DefaultToNull) != this.CurrentMonitorHandle)
			{
				// Reached when the window's left edge is inside the monitor, its right edge at or
				// past the monitor's right, the popup's top-left on this monitor, and the point
				// titleBarWidth pixels right of the window's left not on it. The width becomes
				// titleBarWidth minus the overhang. Example: right edge 1920, left 1800,
				// titleBarWidth 300 gives 300 − 180 = 120 px, or 80 DIPs at 144 DPI. A
				// non-positive width changes nothing.
				double width = ((double)this.titleBarWidth - ((double)(this.windowRect.Left + this.titleBarWidth) - this.CurrentMonitorInfoEx.hma2.Right)) * (96.0 / (double)dpi);
				if (width > 0.0)
				{
					this.TitleBarPopup.Width = width;
					return;
				}
			}
			else if (this.windowRect.Right <= this.CurrentMonitorInfoEx.hma2.Right && NativeMethods.VmnH(new NativeMethods.CursorPosition(this.windowRect.Right - this.titleBarWidth, this.windowRect.Top), NativeMethods.MonitorDefault.DefaultToNull) == IntPtr.Zero)
			{
				// Reached when the window's right edge is within the monitor and the point
				// titleBarWidth pixels left of it is on no monitor; the width becomes the distance
				// from the monitor's left edge to the window's right.
				double width = ((double)this.windowRect.Right - this.CurrentMonitorInfoEx.hma2.Left) * (96.0 / (double)dpi);
				if (width > 0.0)
				{
					this.TitleBarPopup.Width = width;
					return;
				}
			}
			else
			{
				// Any other layout restores automatic width, which lets
				// ScheduleTitleBarWidthMeasure measure again.
				this.TitleBarPopup.Width = double.NaN;
			}
		}

		private void Window_LocationChanged(object sender, EventArgs e)
		{
			if (!this.TitleBarPopup.IsOpen)
			{
				return;
			}
			this.RefreshPopupPosition();
			this.UpdateTitleBarWidth();
		}

		/// <summary>
		/// Sets the edge order once; later calls do nothing.
		/// </summary>
		public void EnsureInitMoveMode()
		{
			if (this.moveModeInitialized)
			{
				return;
			}
			this.DirectionPriorities = new List<ScreenEdge>
			{
				ScreenEdge.Right,
				ScreenEdge.Left,
				ScreenEdge.Bottom,
				ScreenEdge.Top
			};
			this.moveModeInitialized = true;
		}

		public void UnInitAutoMove()
		{
		}

		/// <summary>
		/// Only an open popup is updated, and only when the wC8() text changed; it then re-measures
		/// if the width is automatic.
		/// </summary>
		public void RefreshWindowName()
		{
			if (this.TitleBarPopup.IsOpen)
			{
				string text = this.WindowItem.wC8();
				if (text != this.WindowName.Text)
				{
					this.WindowName.Text = text;
					this.ScheduleTitleBarWidthMeasure();
				}
			}
		}

		/// <summary>
		/// Passed to the ElementMapper through j7D; BeginInvoke runs the update on this window's
		/// dispatcher whichever thread invokes the callback.
		/// </summary>
		private void QueueCursorUpdate()
		{
			base.Dispatcher.BeginInvoke(new Action(this.UpdateCursorFromLastPoint), Array.Empty<object>());
		}

		private void UpdateCursorFromLastPoint()
		{
			// Rechecks kcf() and tcS() because the mode can change between queuing and running.
			if (this.GetShrinkItem().kcf() && this.GetShrinkItem().tcS())
			{
				this.UpdateCursorFromPoint(this.lastPointX, this.lastPointY);
			}
		}

		private void QueueThrottledCursorUpdate()
		{
			base.Dispatcher.BeginInvoke(new Action(this.UpdateCursorFromLastPointThrottled), Array.Empty<object>());
		}

		private void UpdateCursorFromLastPointThrottled()
		{
			if (this.GetShrinkItem().kcf() && this.GetShrinkItem().tcS())
			{
				this.UpdateCursorFromPoint(this.lastPointX, this.lastPointY);
			}
		}

		/// <summary>
		/// Stopping after one check makes the timer a one-shot that callers restart.
		/// </summary>
		private void TitleBarTimer_Tick(object sender, EventArgs e)
		{
			this.UpdateTitleBarVisibility();
			this.titleBarTimer.Stop();
		}

		private void MeasureTitleBarWidth()
		{
			if (this.titleBarHandle == IntPtr.Zero)
			{
				return;
			}
			NativeMethods.NativeRect rect = default(NativeMethods.NativeRect);
			NativeMethods.mmn0(this.titleBarHandle, ref rect);
			// Natural popup width in pixels, read by UpdateTitleBarWidth.
			this.titleBarWidth = rect.Right - rect.Left;
		}

		private IntPtr thumbnailHandle;
		private readonly Stopwatch clickStopwatch;
		private double widthToHeightRatio;
		private double heightToWidthRatio;
		private int savedLeft;
		private int savedTop;
		private int sourceWidth;
		private int sourceHeight;
		private volatile int lastPointX;
		private volatile int lastPointY;
		/// <summary>
		/// Last size produced by case 70, compared with the next proposal to skip one already
		/// corrected.
		/// </summary>
		private NativeMethods.ResizeRect lastResizeRect;
		/// <summary>
		/// Edge code taken from 532's wParam; zero when not sizing, reset by case 32.
		/// </summary>
		private long sizingEdge;
		private int cursorHitTest;
		private int initialWindowWidth;
		private ContextMenuHandler contextMenuHandler;
		private Stopwatch cursorUpdateStopwatch;
		private IntPtr titleBarHandle;
		private int titleBarWidth;
		private NativeMethods.NativeRect windowRect;
		/// <summary>
		/// Both flags suppress UpdateTitleBarVisibility. isMoving is set by 532 or a drag and
		/// cleared by 32; isPositionChanging is set by 3 and 532 and cleared by 71 and 514.
		/// </summary>
		private bool isMoving;
		private bool isPositionChanging;
		private readonly NativeMethods.MonitorInfo currentMonitorInfo;
		private ElementMapper elementMapper;
		private bool moveModeInitialized;
		/// <summary>
		/// Set by a forwarded press and cleared on its release; while set, IsDragModeActive is
		/// false.
		/// </summary>
		private bool isForwardedClick;
		private readonly DispatcherTimer titleBarTimer;
		private bool isMouseOverTitleBar;
		private readonly ShrinkController shrinkItem;
		private IntPtr windowHandle;
		private IntPtr currentMonitorHandle;
		private List<ScreenEdge> directionPriorities;
		private bool isDragMoving;
	}
}
