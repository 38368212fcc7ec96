/*
 * Shows a live DWM thumbnail of another window inside a small WPF box, and lets the user move,
 * resize and, in live preview mode, operate the source window through it. The first Show creates
 * the native handle and hooks WndProcHook into it. That hook reacts to move, size, activation,
 * cursor and mouse messages: it keeps the box's aspect ratio while resizing, starts drags, drives
 * a delayed title bar popup, and in interactive mode maps mouse positions from the box onto the
 * source window and posts the messages there. Fields such as lastXSize/lastYSize, sizingEdge and
 * mouseLastHitTest are written by some messages and read by later ones. Close unregisters the
 * thumbnail and removes the hook.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WindowTop.Helpers;
using WindowTop.Managers;
using WindowTop.UI.Features.AutoMove;
using WindowTop.UI.Features.HoverPreview;

namespace WindowTop.UI.Features.ShrinkBox
{
	public partial class ShrinkBoxItem : Window, AutoMovableWinsManager.IAutoMoveableWindow, IHoverPreviewItem
	{
		private static readonly AppLogger log = new AppLogger();

		/// <summary>
		/// Win32 message ids and the tool-window extended style, used by the hook and by Show.
		/// </summary>
		private const int WM_MOVE = 0x0003;
		private const int WM_ACTIVATEAPP = 0x001C;
		private const int WM_SETCURSOR = 0x0020;
		private const int WM_NCXBUTTONUP = 0x00AC;
		private const int WM_NCXBUTTONDBLCLK = 0x00AD;
		private const int WM_MOUSEHOVER = 0x02A1;
		private const uint WS_EX_TOOLWINDOW = 0x00000080;

		/// <summary>
		/// DWM thumbnail handle; IntPtr.Zero means none is registered. ReRegisterDwmPreview and
		/// Close unregister it before replacing or dropping it.
		/// </summary>
		private IntPtr phThumbnailId = IntPtr.Zero;
		/// <summary>
		/// Restarted at each left press that begins a drag; on release at an unchanged position, a
		/// release within 500 ms unshrinks the window.
		/// </summary>
		private readonly Stopwatch lastClickTime = new Stopwatch();
		/// <summary>
		/// Width/height and height/width from UpdateRatio, used by WM_WINDOWPOSCHANGING to keep the
		/// shape; a 300x200 box gives xRatio 1.5 and yRatio about 0.667.
		/// </summary>
		private double xRatio = 0;
		private double yRatio = 0;
		/// <summary>
		/// Box position in real pixels taken at the left press; comparing it at release tells a
		/// click from a drag.
		/// </summary>
		private int lastXPos = 0;
		private int lastYPos = 0;
		/// <summary>
		/// Box size in real pixels; it is the divisor when the cursor position is turned into a
		/// fraction of the box.
		/// </summary>
		private int lastXSize = 0;
		private int lastYSize = 0;
		/// <summary>
		/// Written on each forwarded mouse message and read later inside dispatcher callbacks, so a
		/// deferred cursor update uses the latest mapped point rather than the one captured when
		/// the reload started.
		/// </summary>
		private volatile int cursorScreenPosForClonedWin_x;
		private volatile int cursorScreenPosForClonedWin_y;
		/// <summary>
		/// Last WINDOWPOS written back during a ratio-keeping resize; a request with the same cx
		/// and cy passes through unchanged.
		/// </summary>
		private Win32Native.WINDOWPOS lastPosition;
		/// <summary>
		/// WMSZ_* edge from WM_SIZING; zero means no ratio-keeping resize is in progress. It is
		/// cleared at every WM_SETCURSOR.
		/// </summary>
		private long sizingEdge = 0;
		/// <summary>
		/// Hit-test code from the last WM_SETCURSOR; messages are forwarded only while it is
		/// HTCLIENT.
		/// </summary>
		private int mouseLastHitTest;
		private int minBoxXySize;
		private ShrinkBoxContextMenu contextMenu = null;
		/// <summary>
		/// Non-null only while the dynamic cursor is configured; it limits element reloads to one
		/// every 500 ms.
		/// </summary>
		private Stopwatch reloadElementsTimer = null;
		/// <summary>
		/// Native handle of the title bar popup's content; Zero until ShowTitleBarPopup finds it.
		/// </summary>
		private IntPtr titleBarHwnd = IntPtr.Zero;
		/// <summary>
		/// Real-pixel width of the title bar while its Width is auto (NaN);
		/// EnsureTitleBarFixedWidth uses it to test whether the bar would run past a monitor edge.
		/// </summary>
		private int titleBarInitialXsize = 0;
		/// <summary>
		/// Box rect in screen pixels, refreshed by UpdateCurrentRectAndMonitor and by
		/// EnsureTitleBarFixedWidth.
		/// </summary>
		private Win32Native.RECT currentShrinkBoxRect;
		/// <summary>
		/// Set when a resize or drag begins; the next WM_SETCURSOR reports OnPosChangeFinished once
		/// and clears it.
		/// </summary>
		private bool posChanging = false;
		/// <summary>
		/// Set by WM_MOVE and WM_SIZING, cleared by WM_WINDOWPOSCHANGED and WM_LBUTTONUP; while
		/// set, the timer tick does not show or hide the title bar.
		/// </summary>
		private bool isUserDraggingOrResizing = false;
		/// <summary>
		/// One instance that GetMonitorInfo fills in place on each refresh.
		/// </summary>
		private readonly Win32Native.MONITORINFO currentMonitorInfoEx = new Win32Native.MONITORINFO();
		/// <summary>
		/// HRESULT of the last DwmUpdateThumbnailProperties call, kept so ReRegisterDwmPreview can
		/// report it.
		/// </summary>
		private int lastThumbnailUpdateHresult = 0;
		/// <summary>
		/// Built lazily by ConfigureDynamicMouseCursor and then reused; maps screen points to
		/// elements of the source window and their cursor shapes.
		/// </summary>
		private ShrinkPIPElementsMapper elementsMapper;
		/// <summary>
		/// Set on a left press that falls on a non-draggable point in interactive smart-drag mode,
		/// which makes DraggingEnabled false until the release.
		/// </summary>
		private bool temporarilyDisableDragging = false;
		/// <summary>
		/// One-shot 500 ms delay: each tick runs ShowHideTitleBarPopupEvent and then stops the
		/// timer.
		/// </summary>
		private readonly DispatcherTimer timerShowToolbarPopup = new();
		private bool isMouseInsideTitlebar = false;

		/// <summary>
		/// Outside live interactive mode the box is always draggable. Inside it, dragging needs the
		/// cursor on the title bar, or smart drag with a cursor other than the text caret. Points
		/// mapped to text input therefore get the click instead of starting a drag.
		/// </summary>
		private bool DraggingEnabled => 
			!temporarilyDisableDragging && 
			(!ShrinkManager.IsLivePreviewMode || !ShrinkManager.IsMouseInteract || isMouseInsideTitlebar || 
			 (ShrinkManager.IsEnableSmartDrag && Cursor != Cursors.IBeam));

		public ShrinkManagerItem ShrinkManager { get; }
		public IntPtr Hwnd { get; private set; } = IntPtr.Zero;
		public Win32Native.RECT CurrentCurrentShrinkBoxRect => currentShrinkBoxRect;
		public Window WpfWindow => this;
		public WindowItem WindowItem => ShrinkManager.WindowItem;
		public int OriginalWindowXSize => ShrinkManager.OriginalWindowXSize;
		public int OriginalWindowYSize => ShrinkManager.OriginalWindowYSize;
		public bool PreviewWithBigOffset => ShrinkManager.IsMouseInteract;
		public IntPtr CurrentMonitorHandle { get; private set; }
		public Win32Native.MONITORINFO CurrentMonitorInfoEx => currentMonitorInfoEx;
		public IntPtr TargetMonitorHandle => ShrinkManager.WindowItem.Monitor;
		public Win32Native.MONITORINFO TargetMonitorInfoEx => ShrinkManager.WindowItem.MonitorInfo;
		public PreferredLocation PreferredLocation => PreferredLocation.None;
		public int Priority => 1;
		/// <summary>
		/// Set by WM_MOUSEMOVE and cleared by WM_MOUSELEAVE in the hook.
		/// </summary>
		public bool IsMouseInShrinkBox { get; private set; } = false;

		/// <summary>
		/// Never sets handled and always returns Zero, so every message still reaches WPF.
		/// Behaviour changes come only from rewriting the WINDOWPOS in place, from changing local
		/// flags, or from posting copies of messages to the source window.
		/// </summary>
		private IntPtr WndProcHook(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			switch (msg)
			{
				case WM_MOVE:
					// Marks a move in progress so the title bar timer leaves the popup alone until
					// WM_WINDOWPOSCHANGED.
					isUserDraggingOrResizing = true;
					
					// Avoid hiding the title bar while moving/resizing
					if (!ShrinkManager.AlwaysShowTitlebar)
					{
						timerShowToolbarPopup.Stop();
					}
					
					// Ensure the title bar stays on top
					if (TitleBarPopup.IsOpen && titleBarHwnd != IntPtr.Zero)
					{
						Win32Wrapper.SetWindowOnTop(titleBarHwnd, true);
					}
					break;
				case WM_ACTIVATEAPP:
					if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract)
					{
						// Called when the window loses focus
						ShrinkManager.EnsureOriginalWinFullyTransparent();
					}
					// Properties are saved whenever the application gains or loses activation.
					ShrinkManager.SaveWindowProperties();
					break;
				case Win32Native.WM_ACTIVATE:
					// A nonzero wParam means the box was activated; the rect and real size are
					// refreshed so mouse mapping uses current pixels.
					if (wParam.ToInt64() != 0)
					{
						UpdateCurrentRectAndMonitor();
						lastXSize = currentShrinkBoxRect.Right - currentShrinkBoxRect.Left;
						lastYSize = currentShrinkBoxRect.Bottom - currentShrinkBoxRect.Top;
					}
					else
					{
						// Deactivation ends any pending position change.
						ShrinkManager.OnPosChangeFinished();

						// After deactivating the shrink box, hide the title bar if the mouse cursor is not hovering over it or the shrink box
						if (!ShrinkManager.AlwaysShowTitlebar && 
						    TitleBarPopup.IsOpen && 
						    !Win32Wrapper.PointIsHoveredWnd(Hwnd, WindowManager.MousePos) && 
						    !Win32Wrapper.PointIsHoveredWnd(titleBarHwnd, WindowManager.MousePos))
						{
							HideTitleBarPopup();
						}
					}
					break;
				case Win32Native.WM_SIZING:
					// Marks a resize that may have no matching WINDOWPOSCHANGED yet;
					// OnPosChangeFinished comes later from WM_SETCURSOR.
					isUserDraggingOrResizing = true;
					posChanging = true;

					ShrinkManager.OnPosChanging();

					if (!ShrinkManager.KeepResizeRatio)
					{
						// Without ratio keeping, sizingEdge stays zero, so WM_WINDOWPOSCHANGING
						// leaves the size alone.
						return IntPtr.Zero;
					}

					sizingEdge = wParam.ToInt64();
					break;
				case Win32Native.WM_WINDOWPOSCHANGING:
					if (!ShrinkManager.KeepResizeRatio)
					{
						return IntPtr.Zero;
					}

					// Zero means a plain move rather than an edge resize, so the requested
					// position is not altered.
					if (sizingEdge == 0)
					{
						return IntPtr.Zero;
					}

					// The system's WINDOWPOS is copied out, adjusted, and written back at the
					// StructureToPtr below, so the window takes the adjusted size.
					var position = (Win32Native.WINDOWPOS)Marshal.PtrToStructure(lParam, typeof(Win32Native.WINDOWPOS));

					if (position.cx == lastPosition.cx && position.cy == lastPosition.cy)
					{
						return IntPtr.Zero;
					}

					// Top, top-right and bottom drags derive width from height; side and
					// bottom-corner drags derive height from width. With xRatio 1.5, a top drag to
					// cy 200 gives cx 300; with yRatio 0.667, a right drag to cx 300 gives cy 200.
					switch (sizingEdge)
					{
						case Win32Native.WMSZ_TOP: //Top
						case Win32Native.WMSZ_TOPRIGHT: //Top right
						case Win32Native.WMSZ_BOTTOM: //Bottom
							position.cx = (int)(position.cy * xRatio);
							break;
						case Win32Native.WMSZ_LEFT: //Left
						case Win32Native.WMSZ_RIGHT: //Right
						case Win32Native.WMSZ_BOTTOMLEFT: //Bottom left
						case Win32Native.WMSZ_BOTTOMRIGHT: //Bottom right
							position.cy = (int)(position.cx * yRatio);
							break;
						// The top-left corner derives width from height, falls back to
						// MinWidth/MinHeight when too narrow, and moves x so the right edge stays
						// put. For example, a right edge at 400 real pixels and a new cx of 240
						// gives x 160.
						case Win32Native.WMSZ_TOPLEFT: //Top left
							position.cx = (int)(position.cy * xRatio);
							if (position.cx < MinWidth)
							{
								position.cx = (int)MinWidth;
								position.cy = (int)MinHeight;
							}
							position.x = (int)(WpfHelpers.DpiXConvertToReal(Left) + WpfHelpers.DpiXConvertToReal(Width) - position.cx);
							break;
					}

					// Kept so an identical follow-up request is skipped, and so mouse mapping uses
					// the new size.
					lastPosition = position;
					lastXSize = position.cx;
					lastYSize = position.cy;

					UpdateCurrentRectAndMonitor();
					Marshal.StructureToPtr(position, lParam, true);

					break;
				case Win32Native.WM_WINDOWPOSCHANGED:
					// The move or resize has finished; if the cursor is over the box or the title
					// bar, the delayed title bar display starts again.
					isUserDraggingOrResizing = false;
					
					// Handle the displaying of the title bar depending if the mouse cursor is hovering over it or the shrink box
					if (ShrinkManager.IsEnableTitlebar && !ShrinkManager.AlwaysShowTitlebar && !TitleBarPopup.IsOpen)
					{
						if (isMouseInsideTitlebar || IsMouseInShrinkBox)
						{
							timerShowToolbarPopup.Start();
						}
					}
					break;
				case WM_SETCURSOR:
					// The first WM_SETCURSOR after a resize or drag reports the finished change
					// once.
					if (posChanging)
					{
						ShrinkManager.OnPosChangeFinished();

						posChanging = false;
					}
					// Cleared so a later plain move is not treated as an edge resize.
					sizingEdge = 0;
					// The low word of WM_SETCURSOR's lParam is the hit-test code, read by the
					// forwarding check below.
					mouseLastHitTest = Win32Native.LOWORD(lParam);
					break;
				default:
					// Cleared when the message is used to drag the box itself, so it is not also
					// posted to the source window.
					bool checkForForwardingMsg = true;
					switch (msg)
					{
						case Win32Native.WM_LBUTTONDOWN:

							if (HoverPreviewItem.Instance.IsVisible)
							{
								HoverPreviewItem.Instance.MoveToTop();
							}

							if (DraggingEnabled)
							{
								// Starts drag bookkeeping; the press is not forwarded.
								HandleDraggingEnabled();
								checkForForwardingMsg = false;
							}
							
							else if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract && ShrinkManager.IsEnableSmartDrag)
							{
								//Prevent dragging cloned window when mouse is down, disable smart drag to normalize the behavior of the cloned window.
								temporarilyDisableDragging = true;
							}
							break;
						case Win32Native.WM_LBUTTONUP:
							
							isUserDraggingOrResizing = false;

							if (DraggingEnabled)
							{
								// Restores resizing that HandleDraggingEnabled switched off at the
								// press.
								ResizeMode = ResizeMode.CanResize;
								// An unchanged position means a click, not a drag. In interactive
								// mode msg is rewritten to a press, so the forwarding switch posts
								// a press and then a release to the source. Otherwise a click
								// released within 500 ms of the press unshrinks the window.
								if (lastXPos == (int)WpfHelpers.DpiXConvertToReal(Left) && 
								    lastYPos == (int)WpfHelpers.DpiYConvertToReal(Top))
								{
									// _lastClickTime variable prevent unshrink when draggingEnabled = true and mouse up
									if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract)
									{
										msg = Win32Native.WM_LBUTTONDOWN;
									}
									else if (lastClickTime.Elapsed.TotalMilliseconds <= 500)
									{
										ShrinkManager.WindowItem.UnShrinkWindow();
									}
								}
								else
								{
									// After a real drag, the new position becomes the baseline for
									// the next click test.
									lastXPos = (int)WpfHelpers.DpiXConvertToReal(Left);
									lastYPos = (int)WpfHelpers.DpiYConvertToReal(Top);
								}
							}
							else if (temporarilyDisableDragging)
							{
								// The release ends the temporary block set at the press.
								temporarilyDisableDragging = false;
							}

							if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract)
							{
								Win32Native.SetForegroundWindow(WindowItem.Hwnd);
							}

							break;
						case Win32Native.WM_MOUSEMOVE:
							if (ShrinkManager.InteractHookInstalled)
							{
								ShrinkManager.SetCurrentWindowForCurrentHook();
							}

							IsMouseInShrinkBox = true;

							if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract)
							{
								ShrinkManager.EnsureOriginalWinFullyTransparent();
							}
							// wParam 1 is MK_LBUTTON alone, so only a move with just the left
							// button held continues a drag. DragMove throws if the button is
							// already up, and that case is ignored.
							if (DraggingEnabled && wParam.ToInt64() == 1)
							{
								checkForForwardingMsg = false;
								try
								{
									DragMove();
								}
								catch (InvalidOperationException)
								{
									// probably mouse is not pressed
								}

								// Once DragMove returns, the box rect and monitor are re-read and
								// the manager is told the position is changing.
								posChanging = true;
								UpdateCurrentRectAndMonitor();
								ShrinkManager.OnPosChanging();
							}
							break;
						case Win32Native.WM_MOUSELEAVE:
							if (ShrinkManager.InteractHookInstalled)
							{
								ShrinkManager.UnSetCurrentWindowForCurrentHook();
							}

							IsMouseInShrinkBox = false;

							// When the cursor leaves in live preview mode, the source window is
							// made fully transparent again (interactive mode only) and put back
							// near its offscreen position.
							if (ShrinkManager.IsLivePreviewMode)
							{
								if (ShrinkManager.IsMouseInteract)
								{
									ShrinkManager.EnsureOriginalWinFullyTransparent(true);
								}

								ShrinkManager.EnsureNearOffscreenPosition();
							}
							break;
					}

					// Forwarding applies only in live interactive mode, for messages not used as
					// drags, when the last hit test was the client area, and while the toolbar
					// menu is hidden.
					if (ShrinkManager.IsLivePreviewMode && 
					    ShrinkManager.IsMouseInteract && 
					    checkForForwardingMsg && 
					    mouseLastHitTest == Win32Native.HTCLIENT &&
					    !WindowManager.ToolBarMenu.IsShown)
					{
						switch (msg)
						{
							case Win32Native.WM_NCHITTEST:
							case Win32Native.WM_MOUSEMOVE:
							case Win32Native.WM_NCMOUSEMOVE:
							case Win32Native.WM_NCLBUTTONDOWN:
							case Win32Native.WM_NCLBUTTONUP:
							case Win32Native.WM_NCLBUTTONDBLCLK:
							case Win32Native.WM_NCRBUTTONDOWN:
							case Win32Native.WM_NCRBUTTONUP:
							case Win32Native.WM_NCRBUTTONDBLCLK:
							case Win32Native.WM_NCMBUTTONDOWN:
							case Win32Native.WM_NCMBUTTONUP:
							case Win32Native.WM_NCMBUTTONDBLCLK:
							case WM_NCXBUTTONUP:
							case WM_NCXBUTTONDBLCLK:
							case Win32Native.WM_LBUTTONDOWN:
							case Win32Native.WM_LBUTTONUP:
							case Win32Native.WM_LBUTTONDBLCLK:
							case Win32Native.WM_RBUTTONDOWN:
							case Win32Native.WM_RBUTTONUP:
							case Win32Native.WM_RBUTTONDBLCLK:
							case Win32Native.WM_MBUTTONDOWN:
							case Win32Native.WM_MBUTTONUP:
							case Win32Native.WM_MBUTTONDBLCLK:
							case Win32Native.WM_XBUTTONDOWN:
							case Win32Native.WM_XBUTTONUP:
							case Win32Native.WM_XBUTTONDBLCLK:
							case Win32Native.WM_MOUSEWHEEL:
							case Win32Native.WM_MOUSEHWHEEL:
							case WM_MOUSEHOVER:
								// The cursor is turned into a fraction of the box and scaled onto
								// the source window's rect. A 300x200 box with the cursor at (150,
								// 50) gives 0.5 and 0.25; a 1200x800 source then gives (600, 200)
								// before conversion to screen coordinates.
								Win32Native.GetCursorPos(out var cursorPos);
								Win32Native.ScreenToClient(Hwnd, ref cursorPos);
								double mouseXPerc = cursorPos.X / (double)lastXSize;
								double mouseYPerc = cursorPos.Y / (double)lastYSize;

								var r = new Win32Native.RECT();
								Win32Native.GetWindowRect(ShrinkManager.WindowItem.Hwnd, ref r);
								// Frame offsets subtracted from the final client point; they stay
								// zero unless a child window is targeted.
								int xSize2 = 0;
								int ySize2 = 0;

								var origRectXSize = r.Right - r.Left;
								var origRectYSize = r.Bottom - r.Top;

								cursorPos.X = (int)(origRectXSize * mouseXPerc);
								cursorPos.Y = (int)(origRectYSize * mouseYPerc);

								var cursorScreenPos = new Win32Native.POINT(cursorPos.X, cursorPos.Y);
								Win32Native.ClientToScreen(ShrinkManager.WindowItem.Hwnd, ref cursorScreenPos);

								cursorScreenPosForClonedWin_x = cursorScreenPos.X;
								cursorScreenPosForClonedWin_y = cursorScreenPos.Y;

								if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract)
								{
									// A wheel message first reloads the elements map (the true
									// flag), then updates the cursor on the UI thread from the
									// stored point, because the map must be current before the
									// wheel is handled.
									if (msg == Win32Native.WM_MOUSEWHEEL)
									{
										//Mouse whell event is a special case, it will triggers before synching the coordinates, so we have to update it before the window message handler call. 
										elementsMapper.ReloadElements(() =>
										{
											Dispatcher.BeginInvoke((Action)(() =>
											{
												if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract)
												{
													UpdateClonedCursorIcon(cursorScreenPosForClonedWin_x, cursorScreenPosForClonedWin_y);
												}
											}));
										}, true);
									}
									else
									{
										//Normal flow: update the cursor icon before calling the window message handler. We prefer to avoid updating it before the event because it will causes a delay sensation to the use since the GetElementsMap call is not cheap in time.
										UpdateClonedCursorIcon(cursorScreenPos.X, cursorScreenPos.Y);

										//We have some time between the messages, so we can use it to reload the elements.
										if (reloadElementsTimer != null && (!reloadElementsTimer.IsRunning || reloadElementsTimer.Elapsed.TotalMilliseconds >= 500))
										{
											elementsMapper.ReloadElements(() =>
											{
												Dispatcher.BeginInvoke((Action)(() =>
												{
													if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract)
													{
														UpdateClonedCursorIcon(cursorScreenPosForClonedWin_x, cursorScreenPosForClonedWin_y);
													}
												}));
											}, false);

											reloadElementsTimer.Restart();
										}
									}
								}

								// The source's top-level window is the default target.
								IntPtr targetHwnd = ShrinkManager.WindowItem.Hwnd;
								var childWindowUnderCursor = Win32Native.WindowFromPoint(cursorScreenPos);
								// A different window under the mapped point whose root is the
								// source is one of its children; if its rect does not cover the
								// whole source rect, it becomes the target and frame offsets are
								// computed.
								if (childWindowUnderCursor != IntPtr.Zero &&
								    childWindowUnderCursor != targetHwnd &&
								    Win32Native.GetAncestor(childWindowUnderCursor, Win32Native.GA_ROOT) == targetHwnd)
								{
									var childrRect = new Win32Native.RECT();
									Win32Native.GetWindowRect(childWindowUnderCursor, ref childrRect);

									//Title bar case
									if (r.Left < childrRect.Left ||
									    r.Right > childrRect.Right ||
									    r.Top < childrRect.Top ||
									    r.Bottom > childrRect.Bottom)
									{

										//Window frame case (resizing)
										var clientRect = new Win32Native.RECT();
										if (Win32Native.GetClientRect(ShrinkManager.WindowItem.Hwnd, ref clientRect))
										{
											var clientRectXSize = clientRect.Right - clientRect.Left;
											var clientRectYSize = clientRect.Bottom - clientRect.Top;
											var parentRectXSize = r.Right - r.Left;
											var parentRectYSize = r.Bottom - r.Top;

											// The horizontal offset is half the width difference
											// (one side border): a 1216-pixel window with a
											// 1200-pixel client gives 16, less 8, which is 8. The
											// vertical offset is the full height difference, for
											// example 840 - 800 = 40.
											xSize2 = parentRectXSize - clientRectXSize;
											xSize2 -= xSize2 / 2;

											ySize2 = parentRectYSize - clientRectYSize;
										}

										targetHwnd = childWindowUnderCursor;
									}
								}

								// Mouse messages carry client coordinates of the target, adjusted
								// by the frame offsets and packed with MAKELPARAM. Wheel messages
								// carry screen coordinates, so they keep the screen point.
								if (msg != Win32Native.WM_MOUSEWHEEL)
								{
									cursorPos.X = cursorScreenPos.X;
									cursorPos.Y = cursorScreenPos.Y;
									Win32Native.ScreenToClient(targetHwnd, ref cursorPos);
									cursorPos.X -= xSize2;
									cursorPos.Y -= ySize2;
									lParam = Win32Native.MAKELPARAM(cursorPos.X, cursorPos.Y);
								}
								else
								{
									//Let lParam be relative to the top left corner of the screen
									lParam = Win32Native.MAKELPARAM(cursorScreenPos.X, cursorScreenPos.Y);
								}
								if (targetHwnd != Win32Native.GetFocus())
								{
									Win32Native.SetFocus(targetHwnd);
								}
								// Posted asynchronously with the original wParam, so button and
								// modifier flags pass through unchanged.
								Win32Native.PostMessage(targetHwnd, msg, wParam, lParam);

								//We should also forward the button up in the target window in order to achieve SMOOTH drag behavior
								if (DraggingEnabled && msg == Win32Native.WM_LBUTTONDOWN)
								{
									Win32Native.PostMessage(targetHwnd, Win32Native.WM_LBUTTONUP, wParam, lParam);
								}
								break;

							//Fix text key not triggered on clone window
							case Win32Native.WM_KEYDOWN:
							case Win32Native.WM_KEYUP:
								// Key messages go to the source's top-level window, unchanged.
								Win32Native.PostMessage(ShrinkManager.WindowItem.Hwnd, msg, wParam, lParam);
								break;
						}
					}
					break;
			}

			return IntPtr.Zero;
		}

		/// <summary>
		/// Switches resizing off for the length of the press (WM_LBUTTONUP turns it back on),
		/// records the real-pixel position for the click test and restarts the click timer. Shared
		/// by the box's press and the title bar's press.
		/// </summary>
		private void HandleDraggingEnabled()
		{
			ResizeMode = ResizeMode.NoResize;

			lastXPos = (int)WpfHelpers.DpiXConvertToReal(Left);
			lastYPos = (int)WpfHelpers.DpiYConvertToReal(Top);
			
			lastClickTime.Restart();
		}

		public ShrinkBoxItem(ShrinkManagerItem shrinkManager)
		{
			App.Instance.SetDefinedLanguage();

			InitializeComponent();

			// This should be done in XAML but the designer does not apply these
			if (Settings.Values.Features.Shrink.ShrinkDefaultSize < Width || Settings.Values.Features.Shrink.ShrinkDefaultSize < Height)
			{
				// Both sides take the default size when either exceeds it, so a 200x150 layout
				// with a default of 150 becomes 150x150.
				Width = Height = Settings.Values.Features.Shrink.ShrinkDefaultSize;
			}

			this.ShrinkManager = shrinkManager;
			// The icon image is set and shown only when the source window has an icon.
			System.Drawing.Icon icon = ShrinkManager.WindowItem.WindowIcon;
			if (icon != null)
			{
				WindowIcon.Visibility = Visibility.Visible;
				WindowIcon.Source = Imaging.CreateBitmapSourceFromHIcon(
					icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
			}

			// Stopping inside the tick makes each Start fire only once, 500 ms later.
			timerShowToolbarPopup.Tick += (sender, args) =>
			{
				ShowHideTitleBarPopupEvent();
				timerShowToolbarPopup.Stop();
			};

			timerShowToolbarPopup.Interval = TimeSpan.FromMilliseconds(500);
		}

		/// <summary>
		/// With the title bar enabled, the popup is shown at once only when it is always shown;
		/// otherwise mouse hover brings it up.
		/// </summary>
		public void OnTitlebarEnabled()
		{
			if (ShrinkManager.AlwaysShowTitlebar)
			{
				ShowTitleBarPopup();
			}
		}

		public void OnTitlebarDisabled()
		{
			HideTitleBarPopup();
		}

		public void OnAlwaysShowTitlebarEnabled()
		{
			// Always-show has no effect while the title bar itself is disabled.
			if (!ShrinkManager.IsEnableTitlebar) return;
			ShowTitleBarPopup();
		}

		public void OnAlwaysShowTitlebarDisabled()
		{
			HideTitleBarPopup();
		}

		/// <summary>
		/// Measures only while the popup width is auto (NaN), so a width clipped by
		/// EnsureTitleBarFixedWidth is never taken as the natural width. Reads the real-pixel width
		/// on the UI thread, and does nothing if the popup handle is unknown.
		/// </summary>
		private void UpdateTitlebarInitialXsize()
		{
			if (!double.IsNaN(TitleBarPopup.Width))
				return;

			WpfHelpers.EnsureRunInUiThread(() =>
			{
				if (titleBarHwnd == IntPtr.Zero)
				{
					return;
				}

				var newcurrentShrinkBoxRect = new Win32Native.RECT();
				Win32Native.GetWindowRect(titleBarHwnd, ref newcurrentShrinkBoxRect);
				titleBarInitialXsize = newcurrentShrinkBoxRect.Right - newcurrentShrinkBoxRect.Left;
			});
		}

		private void ShowTitleBarPopup()
		{
			WpfHelperHacks.SetAlignment(false);
			string title = ShrinkManager.WindowItem.GetTitle();
			TitleBarPopup.IsOpen = true;
			// This is a workaround for that XAML does not support custom controls in Popup.Child
			WindowName.Text = title;
			WindowName.ToolTip = title;
			timerShowToolbarPopup.Stop();
			// The popup content has an HwndSource only after IsOpen is set, so the handle is read
			// here; without it, the bar is neither made topmost nor measured.
			titleBarHwnd = ((HwndSource)PresentationSource.FromVisual(TitleBarPopup.Child))?.Handle ?? IntPtr.Zero;
			if (titleBarHwnd == IntPtr.Zero)
			{
				return;
			}

			Win32Wrapper.SetWindowOnTop(titleBarHwnd, true);
			UpdateTitlebarInitialXsize();
		}

		private void HideTitleBarPopup()
		{
			TitleBarPopup.IsOpen = false;
			timerShowToolbarPopup.Stop();
		}

		/// <summary>
		/// Runs on the timer tick: it shows the bar when the cursor is over the box and hides it
		/// otherwise.
		/// </summary>
		private void ShowHideTitleBarPopupEvent()
		{
			// Abort while user is dragging or resizing
			if (isUserDraggingOrResizing || posChanging) return;
			
			if (Win32Wrapper.PointIsHoveredWnd(Hwnd, WindowManager.MousePos))
			{
				if (!TitleBarPopup.IsOpen)
					ShowTitleBarPopup();
			}
			else
			{
				HideTitleBarPopup();
			}
		}

		/// <summary>
		/// Sets the box cursor to the shape of the source element under the mapped screen point, or
		/// Arrow if there is none. On an exception the failure is logged and the cursor stays as it
		/// was.
		/// </summary>
		private void UpdateClonedCursorIcon(int x, int y)
		{
			try
			{
				var mouseUnderPipElement = elementsMapper.GetPIPElementFromPoint(x, y);
				Cursor = mouseUnderPipElement?.CursorType ?? Cursors.Arrow;
			}
			catch (Exception ex)
			{
				log.Warn($"Failure in elementsMapper.GetPIPElementFromPoint(point.X, point.Y). Error: {ex.Message}");
			}
		}

		//List with mouse cursor types: https://learn.microsoft.com/en-us/windows/win32/menurc/about-cursors#cursor-types
		//Cursor types to WPF mapping: https://stackoverflow.com/a/31262391

		private void ConfigureStaticMouseCursor()
		{
			// Dropping the stopwatch makes the throttle check in the hook skip all element
			// reloads.
			Cursor = Cursors.Arrow;

			//Release all the stuff from dynamic cursor
			reloadElementsTimer?.Stop();
			reloadElementsTimer = null;
		}

		/// <summary>
		/// The elements mapper is loaded once and reused when the mode is toggled again. The new
		/// stopwatch is not started, so the first forwarded mouse message triggers a reload.
		/// </summary>
		private void ConfigureDynamicMouseCursor()
		{
			if (elementsMapper == null)
			{
				elementsMapper = ShrinkManager.LoadElementsMapper();
			}

			reloadElementsTimer = new Stopwatch();
			Cursor = Cursors.Arrow;
		}

		public void HandleMouseInteractEnabled()
		{
			// Any exception while the dynamic cursor is configured is reported as a toast, and the
			// static cursor is used instead.
			if (ShrinkManager.IsMouseInteract)
			{
				//Handle dynamic cursor as an optional feature, we want the user to feel free to play with it without being able to bring the app down, and if something goes wrong, we want to revert to the static cursor.
				try
				{
					ConfigureDynamicMouseCursor();
				}
				catch (Exception ex)
				{
					log.Error($"Failed to enable dynamic mouse cursor. Using static cursor instead. Error: {ex.Message}");
					App.ToastManager.ShowError(log.LastLog);
					ConfigureStaticMouseCursor();
				}
			}
			else
			{
				ConfigureStaticMouseCursor();
			}
		}

		public void HandleMouseInteractDisabled()
		{
			Cursor = Cursors.Hand;
		}

		public void OnOriginalWindowSizeChangedEvent(Win32Native.RECT newWinRect)
		{
			// When the original window size changes
			// We need to update the thumbnail size to make sure 
			// the aspect ratio of the preview stays as same as shrink box size 
			DwmResizeThumbnail();
		}

		/// <summary>
		/// Uses WPF sizes. Both sides scale by the same DPI factor, so the ratios hold in real
		/// pixels as well.
		/// </summary>
		public void UpdateRatio()
		{
			xRatio = Width / Height;
			yRatio = Height / Width;
		}

		/// <summary>
		/// The first call creates the handle, installs the hook and adds the tool-window and
		/// no-activate styles. Each call then places and sizes the box, records the baselines and
		/// ratio, shows it, and registers the thumbnail. On any failure the box is hidden and false
		/// is returned with a message.
		/// </summary>
		public bool Show(int xPos, int yPos, int xSize, int ySize, out string errorMessage)
		{
			log.Info("Showing shrink box");

			if (Hwnd == IntPtr.Zero)
			{
				Hwnd = new WindowInteropHelper(this).EnsureHandle();

				// Subclass our shrink window to get notified of WM_WINDOWPOSCHANGING and WM_WINDOWPOSCHANGED events
				HwndSource.FromHwnd(Hwnd)?.AddHook(WndProcHook);

				uint winStyle = Win32Wrapper.GetWindowExStyle(Hwnd);
				Win32Wrapper.SetWindowExStyle(Hwnd, winStyle | WS_EX_TOOLWINDOW | Win32Native.WS_EX_NOACTIVATE);

				var rect = new Win32Native.RECT();
				Win32Native.GetWindowRect(Hwnd, ref rect);
				minBoxXySize = rect.Right - rect.Left;
			}

			Width = xSize;
			Height = ySize;
			Left = xPos;
			Top = yPos;

			lastXPos = xPos;
			lastYPos = yPos;
			lastXSize = xSize;
			lastYSize = ySize;
			UpdateRatio();

			// Move our shrink box before registering preview so
			// it will not preview our shrink box
			Win32Wrapper.WinMove(Hwnd, xPos, yPos);
			Show();

			if (!UpdateCurrentRectAndMonitor())
			{
				Stop();
				errorMessage = "UpdateCurrentRectAndMonitor() failed";
				return false;
			}

			// Replaces the requested sizes with the real pixel size read from the window, which
			// differs from xSize and ySize under DPI scaling.
			lastXSize = currentShrinkBoxRect.Right - currentShrinkBoxRect.Left;
			lastYSize = currentShrinkBoxRect.Bottom - currentShrinkBoxRect.Top;

			// If window already has a preview aka thumbnail
			// We unregister it first then re-preview it
			if (!ReRegisterDwmPreview(out errorMessage))
			{
				Stop();
				return false;
			}

			return true;
		}

		/// <summary>
		/// Hides without destroying the window, so a later Show reuses the handle, hook and
		/// thumbnail slot.
		/// </summary>
		public void Stop()
		{
			if (IsVisible)
			{
				HoverPreviewItem.Instance.Hide();
			}

			Hide();
		}

		/// <summary>
		/// Releases the thumbnail and removes the hook before the base window is closed, then hides
		/// the hover preview and the context menu.
		/// </summary>
		public void Close()
		{
			if (phThumbnailId != IntPtr.Zero)
			{
				// Unregister the thumbnail aka preview
				Win32Native.DwmUnregisterThumbnail(phThumbnailId);
				phThumbnailId = IntPtr.Zero;
			}

			if (Hwnd != IntPtr.Zero)
			{
				HwndSource.FromHwnd(Hwnd)?.RemoveHook(WndProcHook);
			}

			HoverPreviewItem.Instance.Hide();
			contextMenu?.Close();
			base.Close();
		}

		/// <summary>
		/// Any previous thumbnail is unregistered first, so one box holds at most one. The box is
		/// the destination and the source window is the source; a nonzero HRESULT is a failure, and
		/// the thumbnail shows only after its properties are set.
		/// </summary>
		private bool ReRegisterDwmPreview(out string errorMessage)
		{
			errorMessage = null;
			if (phThumbnailId != IntPtr.Zero)
			{
				Win32Native.DwmUnregisterThumbnail(phThumbnailId);
				phThumbnailId = IntPtr.Zero;
			}
			int hresult = Win32Native.DwmRegisterThumbnail(Hwnd, ShrinkManager.WindowItem.Hwnd, out phThumbnailId);
			if (hresult != 0)
			{
				// Report HRESULT as error code
				errorMessage = $"DwmRegisterThumbnail failed with error {hresult}";
				return false;
			}

			// Set visible to true if register thumbnail success
			// because visible default value is false
			// read https://msdn.microsoft.com/en-us/library/windows/desktop/hh310879(v=vs.85).aspx
			if (!DwmResizeThumbnail())
			{
				// Report HRESULT as error code
				errorMessage = $"DwmUpdateThumbnailProperties failed with error {lastThumbnailUpdateHresult}";
				return false;
			}

			return true;
		}

		private bool DwmResizeThumbnail()
		{
			// The destination runs from (1, 1) to the real-pixel width and height less one,
			// leaving a one-pixel inset. The whole source window, frame included, is drawn at full
			// opacity.
			var props = new Win32Native.DWM_THUMBNAIL_PROPERTIES
			{
				dwFlags = Win32Native.DWM_TNP_RECTDESTINATION | Win32Native.DWM_TNP_VISIBLE | Win32Native.DWM_TNP_SOURCECLIENTAREAONLY | Win32Native.DWM_TNP_OPACITY,

				rcDestination = new Win32Native.RECT(
					1, // margin left
					1, // margin top
					(int)Math.Round(WpfHelpers.DpiXConvertToReal(Width - 1)),  // margin right
					(int)Math.Round(WpfHelpers.DpiYConvertToReal(Height - 1))), // margin bottom

				opacity = 255,
				fVisible = true,
				fSourceClientAreaOnly = false
			};

			// Register preview again to resize our preview/thumbnail size
			int hresult = Win32Native.DwmUpdateThumbnailProperties(phThumbnailId, ref props);
			lastThumbnailUpdateHresult = hresult;
			if (hresult != 0)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Refreshes the box rect, the nearest monitor and its info in order; returns false if any
		/// step fails, which makes Show abort.
		/// </summary>
		private bool UpdateCurrentRectAndMonitor()
		{
			if (!Win32Native.GetWindowRect(Hwnd, ref currentShrinkBoxRect))
			{
				return false;
			}

			CurrentMonitorHandle = Win32Native.MonitorFromRect(ref currentShrinkBoxRect, Win32Native.MonitorOptions.MONITOR_DEFAULTTONEAREST);

			if (CurrentMonitorHandle == IntPtr.Zero || !Win32Native.GetMonitorInfo(CurrentMonitorHandle, currentMonitorInfoEx))
			{
				return false;
			}

			return true;
		}

		private void ShrinkBoxRender_OnSizeChanged(object sender, SizeChangedEventArgs e)
		{
			// We need to update thumbnail size in order to make it not stretch
			DwmResizeThumbnail();
		}

		/// <summary>
		/// The hover preview appears only if the box is at or below the size limit on at least one
		/// side; with a limit of 200, a 300x150 box qualifies. A closed title bar is scheduled to
		/// appear, and a pending hide of an open one is cancelled.
		/// </summary>
		private void ShrinkBoxRender_OnMouseEnter(object sender, MouseEventArgs e)
		{
			ShrinkManager.OnPosChanging();

			if (Settings.Values.Features.Shrink.ShowPreviewOnMouseHover && 
			    (Width <= Settings.Values.Features.Shrink.MaximumSizeForHoverPreview ||
			     Height <= Settings.Values.Features.Shrink.MaximumSizeForHoverPreview))
			{
				HoverPreviewItem.Instance.Show(this, Settings.Values.Features.Shrink.ShrinkHoverPreviewSize);
			}
			
			if(ShrinkManager.IsEnableTitlebar && !ShrinkManager.AlwaysShowTitlebar)
			{
				if (TitleBarPopup.IsOpen)
				{
					timerShowToolbarPopup.Stop();
				}
				else
				{
					timerShowToolbarPopup.Start();
				}
			}
		}

		/// <summary>
		/// The timer is started so the tick hides the title bar unless the cursor has come back
		/// over the box.
		/// </summary>
		private void ShrinkBoxRender_OnMouseLeave(object sender, MouseEventArgs e)
		{
			ShrinkManager.OnPosChangeFinished();
			
			// Hide hover preview
			if (Settings.Values.Features.Shrink.ShowPreviewOnMouseHover)
			{
				HoverPreviewItem.Instance.Hide();
			}
			
			if(ShrinkManager.IsEnableTitlebar && !ShrinkManager.AlwaysShowTitlebar)
			{
				timerShowToolbarPopup.Start();
			}
		}

		/// <summary>
		/// The menu is built on first use and kept; Close closes it.
		/// </summary>
		private void ShrinkBoxItem_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			//Abort displaying the context menu when over a cloned window
			if (ShrinkManager.IsLivePreviewMode && ShrinkManager.IsMouseInteract) return;

			if (contextMenu == null)
			{
				contextMenu = new ShrinkBoxContextMenu(ShrinkManager);
			}

			// Show context menu
			contextMenu.Show();
		}

		private void ShrinkBoxItem_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			ShrinkManager.OnPosChangeFinished();
		}

		private void ShrinkBoxItem_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			ShrinkManager.OnPosChanging();
		}

		/// <summary>
		/// Entering the title bar cancels a pending hide.
		/// </summary>
		private void TitleBarPopup_OnMouseEnter(object sender, MouseEventArgs e)
		{
			isMouseInsideTitlebar = true;
			timerShowToolbarPopup.Stop();
		}

		/// <summary>
		/// Leaving the title bar starts the timer, so the tick hides the bar unless the cursor is
		/// over the box.
		/// </summary>
		private void TitleBarPopup_OnMouseLeave(object sender, MouseEventArgs e)
		{
			isMouseInsideTitlebar = false;
			if (ShrinkManager.IsEnableTitlebar && !ShrinkManager.AlwaysShowTitlebar)
			{
				// Auto hide title bar popup after a short delay

				timerShowToolbarPopup.Start();
			}
		}

		/// <summary>
		/// A press on the title bar drags the whole box, with the same bookkeeping as a press on
		/// the box.
		/// </summary>
		private void TitleBarPopup_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			HandleDraggingEnabled();
			Activate();
			DragMove();
		}

		/// <summary>
		/// Clears the flag so DraggingEnabled no longer treats the cursor as being on a closed
		/// title bar.
		/// </summary>
		private void TitleBarPopup_OnClosed(object sender, EventArgs e)
		{
			isMouseInsideTitlebar = false;
		}

		private void UpdateTitleBarLocation()
		{
			// Changing the offset and setting it back makes WPF place the popup again next to the
			// moved window.
			TitleBarPopup.VerticalOffset = 0.0001;
			TitleBarPopup.VerticalOffset = 0;
		}

		/// <summary>
		/// When the bar would run past the right edge of the work area, its width is cut to
		/// rcWork.Right minus the box's left edge. When it would start left of every monitor, the
		/// width becomes the box's right edge minus rcWork.Left. Otherwise the width returns to
		/// auto. Widths are converted to WPF units with 96/dpi.
		/// </summary>
		private void EnsureTitleBarFixedWidth()
		{
			if (titleBarHwnd == IntPtr.Zero) return;
			
			var titleBarRect = new Win32Native.RECT();
			Win32Native.GetWindowRect(titleBarHwnd, ref titleBarRect);

			Win32Native.GetWindowRect(Hwnd, ref currentShrinkBoxRect);

			int dpi = Win32Native.GetDpiForWindow(Hwnd);

			if (currentShrinkBoxRect.Left >= CurrentMonitorInfoEx.rcWork.Left &&
			    currentShrinkBoxRect.Right >= CurrentMonitorInfoEx.rcWork.Right &&
			    Win32Native.MonitorFromPoint(new Win32Native.POINT(titleBarRect.Left, titleBarRect.Top), Win32Native.MonitorOptions.MONITOR_DEFAULTTONULL) == CurrentMonitorHandle &&
			    Win32Native.MonitorFromPoint(new Win32Native.POINT(currentShrinkBoxRect.Left + titleBarInitialXsize, currentShrinkBoxRect.Top), Win32Native.MonitorOptions.MONITOR_DEFAULTTONULL) != CurrentMonitorHandle)
			{
				// titleBar - left side not off screen
				// titleBar - right side off screen
				double newTitleBarWidth = (titleBarInitialXsize - (currentShrinkBoxRect.Left + titleBarInitialXsize - CurrentMonitorInfoEx.rcWork.Right)) * (96.0 / dpi);
				if (newTitleBarWidth > 0)
				{
					TitleBarPopup.Width = newTitleBarWidth;
				}
			} else if (currentShrinkBoxRect.Right <= CurrentMonitorInfoEx.rcWork.Right &&
					   Win32Native.MonitorFromPoint(new Win32Native.POINT(currentShrinkBoxRect.Right - titleBarInitialXsize, currentShrinkBoxRect.Top), Win32Native.MonitorOptions.MONITOR_DEFAULTTONULL) == IntPtr.Zero)
			{
				// titleBar - left side off screen
				double newTitleBarWidth = (currentShrinkBoxRect.Right - CurrentMonitorInfoEx.rcWork.Left) * (96.0 / dpi);
				if (newTitleBarWidth > 0)
				{
					TitleBarPopup.Width = newTitleBarWidth;
				}
			}
			else
			{
				TitleBarPopup.Width = Double.NaN;
			}
		}

		/// <summary>
		/// The title bar is moved and clipped only while it is open.
		/// </summary>
		private void ShrinkBoxItem_OnLocationChanged(object sender, EventArgs e)
		{
			if (!TitleBarPopup.IsOpen) return;
			UpdateTitleBarLocation();
			EnsureTitleBarFixedWidth();
		}

		/// <summary>
		/// While the title bar is open, the source's current title is shown, and the natural bar
		/// width is measured again whenever the title changes.
		/// </summary>
		public void Process()
		{
			if (TitleBarPopup.IsOpen)
			{
				string title = WindowItem.GetTitle();
				if (title != WindowName.Text)
				{
					// This is a workaround for that XAML does not support custom controls in Popup.Child
					WindowName.Text = title;
					UpdateTitlebarInitialXsize();
				}
			}
		}
	}
}
