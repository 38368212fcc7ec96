/*
 * Runs a tool window that acts as a docked tab for one target window item, and keeps a cached
 * native rect plus a "virtual" position that excludes the control's left-side area, which an
 * attached position target reads and writes. A hook on raw window messages handles presses: the
 * left button restarts a stopwatch, moving with it held runs DragMove, and releasing it either
 * runs the item's LGE action after a short click with no drag or pushes the dragged position to
 * the position target. Right and middle releases run the operation chosen in settings. Hover
 * raises opacity to full and asks the preview coordinator for a preview, and leaving restores the
 * resting opacity. The text side and the scale direction are recomputed by comparing the cached
 * rect with the right bound of the current monitor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using AutoMoveSupport;
using Docking;
using DpiScaling;
using Logging;
using NativeApi;
using PreviewWindows;
using ScreenEdges;
using SdT;
using UiThread;
using uOK;
using VirtualDisplay;
using WindowHelpers;
using WindowTargets;
using WindowTop.Anchor;
using static WindowTop.Settings.AnchorSettings.ClickBehavior;

namespace AnchorItem;

/// <summary>
/// AnchorItem.xaml 的交互逻辑
/// </summary>
public partial class AnchorItemWindow : Window, IAutoMoveTarget, IVirtualCanvas, IPreviewWindow
{
	/// <summary>
	/// Created on the first menu request and set back to null when the menu closes, so the next
	/// request builds a new one.
	/// </summary>
	private ContextMenuWindow contextMenu;

	/// <summary>
	/// Set by LocationChanged while DragMove runs, then read and cleared on button release to tell
	/// a drag from a click.
	/// </summary>
	private bool wasDragged;

	/// <summary>
	/// True only while DragMove is blocking inside the message hook.
	/// </summary>
	private bool isDragging;
	private bool isMouseOver;

	/// <summary>
	/// Filled only by RefreshWindowRect; the virtual bounds and the monitor lookup derive from it,
	/// so it is stale until the next refresh.
	/// </summary>
	private NativeMethods.NativeRect windowRect;

	private bool autoMoveInitialized;

	/// <summary>
	/// Guards the preview pair so each hover animation starts once and ends once.
	/// </summary>
	private bool isPreviewShown;
	private bool isTextOnLeft;
	/// <summary>
	/// Measures the time from press to release; a release within 500 ms with no drag counts as a
	/// click.
	/// </summary>
	private readonly Stopwatch clickStopwatch = new();
	private readonly IntPtr windowHandle;
	private bool isShown;
	/// <summary>
	/// Opacity restored whenever the pointer is not over the tab; hover forces 1.0.
	/// </summary>
	private double restingOpacity = 1.0;
	private IPositionTarget positionTarget;
	/// <summary>
	/// Virtual coordinates exclude the left-side area: VirtualX is the window left plus the
	/// left-side offset.
	/// </summary>
	private int virtualX;
	private int virtualY;
	private int virtualXSize;
	private int virtualYSize;
	private List<ScreenEdge> directionPriorities;
	private bool minMoveMode;
	private readonly AnchorWindowItem windowItem;
	private readonly NativeMethods.MonitorInfo currentMonitorInfo = new();
	private IntPtr currentMonitorHandle;

	/// <summary>
	/// EnsureHandle creates the native window before Show, so the hook, the tool-window style and
	/// the monitor lookup can use the handle at once.
	/// </summary>
	public AnchorItemWindow()
	{
		InitializeComponent();
		windowHandle = new WindowInteropHelper(this).EnsureHandle();
		HwndSource.FromHwnd(GetWindowHandle())?.AddHook(WndProc);
		WindowUtilities.SetToolWindow(GetWindowHandle());
		UpdateCurrentMonitor();
	}

	/// <summary>
	/// Chains to the parameterless constructor first, so the handle and the monitor exist before
	/// the item and icon are applied.
	/// </summary>
	public AnchorItemWindow(AnchorWindowItem item)
		: this()
	{
		windowItem = item;
		MainControl.SetWindowIcon(item.WindowIcon);
		MainControl.SetClickHandler(OnMainControlClicked);
		RefreshMainControl();
	}

	public IntPtr GetWindowHandle()
	{
		return windowHandle;
	}

	public int VirtualX
	{
		get
		{
			return virtualX;
		}
		private set
		{
			virtualX = value;
		}
	}

	public int VirtualY
	{
		get
		{
			return virtualY;
		}
		private set
		{
			virtualY = value;
		}
	}

	public int VirtualXSize
	{
		get
		{
			return virtualXSize;
		}
		private set
		{
			virtualXSize = value;
		}
	}

	public int VirtualYSize
	{
		get
		{
			return virtualYSize;
		}
		private set
		{
			virtualYSize = value;
		}
	}

	/// <summary>
	/// Converts virtual x back to window x by subtracting the left-side width (x=500, width 40 →
	/// window at 460); unchanged coordinates skip the move, and the stored virtual values are set
	/// without re-reading the rect.
	/// </summary>
	public void VirtualEnsurePositionThreadSafe(int x, int y)
	{
		if (VirtualX != x || VirtualY != y)
		{
			WindowUtilities.MoveWindowTo(GetWindowHandle(), (int)(x - MainControl.GetLeftSideWidth()), y);
			VirtualX = x;
			VirtualY = y;
		}
	}

	public void ResolveVirtualPositionThreadSafe()
	{
		RefreshWindowRect();
	}

	public NativeMethods.NativeRect GetWindowRect()
	{
		return windowRect;
	}

	public IntPtr TargetMonitorHandle
	{
		get
		{
			return WindowItem.KiG();
		}
	}

	public NativeMethods.MonitorInfo TargetMonitorInfoEx
	{
		get
		{
			return WindowItem.Hii();
		}
	}

	public DockSide PreferredLocation
	{
		get
		{
			return WindowTop.Settings.hff().Features.Anchor.PreferredLocation;
		}
	}

	public List<ScreenEdge> DirectionPriorities
	{
		get
		{
			return directionPriorities;
		}
		set
		{
			directionPriorities = value;
		}
	}

	public bool MinMoveMode
	{
		get
		{
			return minMoveMode;
		}
		private set
		{
			minMoveMode = value;
		}
	}

	public int Priority => 0;

    /// <summary>
    /// Runs once until UnInitAutoMove; the edge order follows the preferred side (Left gives left,
    /// bottom, top, right; None gives right, left, bottom, top) and always enables MinMoveMode.
    /// </summary>
    public void EnsureInitMoveMode()
	{
		if (autoMoveInitialized)
		{
			return;
		}
		switch (WindowTop.Settings.hff().Features.Anchor.PreferredLocation)
		{
		case DockSide.Right:
			DirectionPriorities = [ScreenEdge.Right, ScreenEdge.Bottom, ScreenEdge.Top, ScreenEdge.Left];
			break;
		case DockSide.Left:
			DirectionPriorities = [ScreenEdge.Left, ScreenEdge.Bottom, ScreenEdge.Top, ScreenEdge.Right];
			break;
		case DockSide.None:
		default:
			DirectionPriorities = [ScreenEdge.Right, ScreenEdge.Left, ScreenEdge.Bottom, ScreenEdge.Top];
			break;
		}
		MinMoveMode = true;
		autoMoveInitialized = true;
	}

	/// <summary>
	/// Clearing the flag makes the next EnsureInitMoveMode read PreferredLocation again.
	/// </summary>
	public void UnInitAutoMove()
	{
		autoMoveInitialized = false;
	}

	public AnchorWindowItem WindowItem
	{
		get
		{
			return windowItem;
		}
	}

	public Window WpfWindow => this;

    public int OriginalWindowXSize
	{
		get
		{
			return WindowItem.g8i();
		}
	}

	public int OriginalWindowYSize
	{
		get
		{
			return WindowItem.o8p();
		}
	}

	public bool PreviewWithBigOffset => MainControl.IsIconOnlyMode();

	public bool ShowMousePreview => false;

	public bool TrackWithMouse => true;

	public IntPtr CurrentMonitorHandle
	{
		get
		{
			return currentMonitorHandle;
		}
		private set
		{
			currentMonitorHandle = value;
		}
	}

	public NativeMethods.MonitorInfo CurrentMonitorInfoEx => currentMonitorInfo;

	/// <summary>
	/// Always returns IntPtr.Zero; handled is set only on left release and after a DragMove that
	/// did not throw.
	/// </summary>
	private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lparam, ref bool handled)
	{
		switch (msg)
		{
		case 513:
		{
			// sOR(false) here pairs with sOR(true) on release, which is skipped while the pointer
			// is still over the tab.
			if (GetPositionTarget() != null)
			{
				GetPositionTarget().sOR(false);
			}
			if (Ud3.PreviewCoordinator.pdS().IsVisible)
			{
				Ud3.PreviewCoordinator.pdS().Yd2();
			}
			UpdateCurrentMonitor();
			clickStopwatch.Restart();
			break;
		}
		case 514:
		{
			handled = true;
			// A drag is never treated as a click, whatever its duration.
			if (!wasDragged)
			{
				if (clickStopwatch.Elapsed.TotalMilliseconds <= 500.0)
				{
					InvokeItemAction(WindowItem.LGE);
				}
			}
			else
			{
				// After a drag the monitor is re-resolved before the virtual position goes to all
				// four position-target setters.
				UpdateCurrentMonitor();
				if (GetPositionTarget() != null)
				{
					GetPositionTarget().UmKN(VirtualX);
					GetPositionTarget().jmKp(VirtualY);
					GetPositionTarget().WOA(VirtualX);
					GetPositionTarget().fOS(VirtualY);
				}
			}
			if (GetPositionTarget() != null && !isMouseOver)
			{
				GetPositionTarget().sOR(true);
			}
			clickStopwatch.Stop();
			wasDragged = false;
			break;
		}
		case 512:
		{
			// Runs only when wParam equals 1; DragMove blocks until the button is released, and an
			// InvalidOperationException is ignored so isDragging is always reset.
			if ((long)wParam == 1)
			{
				try
				{
					// Must be set before DragMove so LocationChanged events raised during the drag
					// set wasDragged.
					isDragging = true;
					DragMove();
					handled = true;
				}
				catch (InvalidOperationException)
				{
				}
				isDragging = false;
			}
			break;
		}
		case 517:
			Logger.j5x("WM_RBUTTONUP");
			// Operations not listed here do nothing.
			switch (WindowTop.Settings.hff().Features.Anchor.RightClickOperation)
			{
			case ClickOperationType.OpenMenu:
				ShowContextMenu();
				break;
			case ClickOperationType.MinimizeWindow:
				MinimizeWindow();
				break;
			case ClickOperationType.CloseWindow:
				CloseWindow();
				break;
			}
			break;
		case 520:
			Logger.j5x("WM_MBUTTONUP");
			// OpenMenu is not handled for the middle button, so it does nothing.
			switch (WindowTop.Settings.hff().Features.Anchor.MiddleClickOperation)
			{
			case ClickOperationType.MinimizeWindow:
				MinimizeWindow();
				break;
			case ClickOperationType.CloseWindow:
				CloseWindow();
				break;
			}
			break;
		}
		return IntPtr.Zero;
	}

	/// <summary>
	/// UpdateTextSide runs after Show because it reads the native rect of the visible window.
	/// </summary>
	public void ShowAnchor()
	{
		SetIsShown(true);
		Show();
		UpdateTextSide();
	}

	/// <summary>
	/// Collapsing the text in icon-only mode also resets isPreviewShown, so the next hover starts
	/// the animation again.
	/// </summary>
	public void HideAnchor()
	{
		SetIsShown(false);
		if (MainControl.IsIconOnlyMode() && MainControl.IsTextShown())
		{
			MainControl.SetTextVisibility(Visibility.Collapsed);
			isPreviewShown = false;
		}
		Hide();
	}

	/// <summary>
	/// Closes the owned menu first; because this hides Window.Close instead of overriding it, calls
	/// through a Window-typed reference skip it.
	/// </summary>
	public void Close()
	{
		contextMenu?.Close();
		base.Close();
	}

	private void ShowContextMenu()
	{
		if (contextMenu == null)
		{
			contextMenu = new ContextMenuWindow(this)
			{
				Owner = this
			};
			contextMenu.Closed += OnContextMenuClosed;
		}
		// Mdr is queued at ApplicationIdle, so it runs after the current message has finished.
		Dispatcher.InvokeAsync(contextMenu.Mdr, DispatcherPriority.ApplicationIdle);
	}

	public void MinimizeWindow()
	{
		InvokeItemAction(MinimizeTarget);
	}

	public void CloseWindow()
	{
		InvokeItemAction(CloseTarget);
	}

	private void UpdateScaleDirection()
	{
		// Scales from the left when the expanded right edge fits the monitor: left 1800 + side 10
		// + (icon 32 + text 100) × 1.5 = 2008, which is greater than 1920, so the tab grows
		// leftward.
		MainControl.SetScaledFromLeft(windowRect.Left + MainControl.GetLeftSideWidth() + (MainControl.IconContainer.ActualWidth + MainControl.GetTextWidth()) * DpiScaler.GetScaleFactor() <= CurrentMonitorInfoEx.hma2.Right);
	}

	public void ShowPreview()
	{
		if (!isPreviewShown)
		{
			UpdateScaleDirection();
			MainControl.BeginHoverAnimation();
			isPreviewShown = true;
		}
	}

	public void HidePreview(bool force = false)
	{
		if (isPreviewShown)
		{
			// The rect is re-read first because the tab may have moved while it was hovered.
			RefreshWindowRect();
			UpdateScaleDirection();
			MainControl.EndHoverAnimation(false);
			isPreviewShown = false;
		}
	}

	public void RefreshMainControl()
	{
		MainControl.UpdateAnchorLayout();
	}

	/// <summary>
	/// With left 100, offset 20 and right 300, VirtualX is 120 and VirtualXSize is 180.
	/// </summary>
	private void UpdateVirtualBounds()
	{
		VirtualX = windowRect.Left + MainControl.GetLeftSideOffset();
		VirtualY = windowRect.Top;
		VirtualXSize = windowRect.Right - VirtualX;
		VirtualYSize = windowRect.Bottom - windowRect.Top;
	}

	public void RefreshWindowRect()
	{
		NativeMethods.mmn0(GetWindowHandle(), ref windowRect);
		UpdateVirtualBounds();
	}

	public void UpdateCurrentMonitor()
	{
		RefreshWindowRect();
		NativeMethods.NativeRect rectDevice = new NativeMethods.NativeRect(VirtualX, VirtualY, VirtualX + VirtualXSize, VirtualY + VirtualYSize);
		// DEFAULTTONEAREST still returns a monitor when the rect lies partly or wholly off screen.
		CurrentMonitorHandle = NativeMethods.Tmnq(ref rectDevice, NativeMethods.MonitorDefault.DEFAULTTONEAREST);
		NativeMethods.rmn1(CurrentMonitorHandle, CurrentMonitorInfoEx);
	}

	public void ApplyItemIcon()
	{
		MainControl.SetAnchorText(WindowItem.wC8());
	}

	private void InvokeItemAction(Action action)
	{
		// Resting opacity is restored before the action, because the action may hide or cover the
		// tab while the pointer is still over it.
		Opacity = GetRestingOpacity();
		UiDispatcher.RunOnUiThread(delegate
		{
			WindowItem.vGq(action);
		}, true, false);
	}

	public void MoveWindowTo(int nX, int nY)
	{
		// Compares against the cached rect, so a stale rect can cause an extra move or skip one.
		if (nX != windowRect.Left || nY != windowRect.Top)
		{
			WindowUtilities.MoveWindowTo(GetWindowHandle(), nX, nY);
			UpdateCurrentMonitor();
		}
	}

	private static readonly Logger2 Logger = new("970CT");

	public void SetRestingOpacityAsync(double opacity)
	{
		// Changes smaller than 0.1 are ignored: a resting value of 0.5 skips 0.55 but applies 0.7;
		// the stored value updates at once, while the visible Opacity changes at idle priority.
		if (Math.Abs(opacity - GetRestingOpacity()) < 0.1)
		{
			return;
		}
		AppHost.AppContext.cm4().Dispatcher.BeginInvoke(new Action(() => Opacity = opacity), DispatcherPriority.ApplicationIdle);
		SetRestingOpacity(opacity);
	}

	public double GetRestingOpacity() => restingOpacity;

	private void SetRestingOpacity(double opacity)
	{
		restingOpacity = opacity;
	}

	public void SetMainControlOffset(int offset)
	{
		MainControl.UpdateIconSize(offset, false);
	}

	public void KeepOnTop()
	{
		NativeMethods.tmn2(GetWindowHandle(), NativeMethods.kmmL, 0, 0, 0, 0, 19);
	}

	private void OnMainControlClicked(AnchorItemControl _)
	{
		UpdateScaleDirection();
	}

	private void OnContextMenuClosed(object? sender, EventArgs e)
	{
		contextMenu = null;
	}

	private void AnchorItem_OnMouseEnter(object sender, MouseEventArgs e)
	{
		isMouseOver = true;
		if (GetPositionTarget() != null)
		{
			GetPositionTarget().sOR(false);
		}
		NativeMethods.zmnh(GetWindowHandle());
		Opacity = 1.0;
		// The preview is requested only when hover preview is enabled in settings;
		// PostFakeThumbnailMessage is sent first only when miE() is true.
		if (WindowTop.Settings.hff().Features.Anchor.ShowPreviewOnMouseHover)
		{
			if (WindowItem.miE())
			{
				WindowManagement.WindowManager.PostFakeThumbnailMessage();
			}
			Ud3.PreviewCoordinator.pdS().VdW(this, 520);
		}
	}

	private void AnchorItem_OnMouseLeave(object sender, MouseEventArgs e)
	{
		isMouseOver = false;
		if (GetPositionTarget() != null)
		{
			GetPositionTarget().sOR(true);
		}
		Opacity = GetRestingOpacity();
		Ud3.PreviewCoordinator.pdS().dd0();
	}

	private void AnchorItem_OnDragEnter(object sender, DragEventArgs e)
	{
		Logger.Info("AnchorItem_OnDragEnter - Drag event detected");
		ActivateTargetWindow();
	}

	public void ActivateTargetWindow()
	{
		// Does nothing when Rmm1() already equals the target handle; otherwise it hides the tab
		// before calling zmnh on the target.
		if (NativeMethods.Rmm1() != WindowItem.s8t())
		{
			HideAnchor();
			NativeMethods.zmnh(WindowItem.s8t());
		}
	}

	private void MinimizeTarget()
	{
		WindowItem.P8f(true);
	}

	private void CloseTarget()
	{
		WindowItem.S8E(true);
	}

	private void AnchorItem_OnSizeChanged(object sender, SizeChangedEventArgs e)
	{
		MainControl.OnGridLeftSizeChanged(sender, e);
	}

	/// <summary>
	/// Puts the text on the side that has room and records it; LocationChanged reads that record.
	/// </summary>
	private void UpdateTextSide()
	{
		RefreshWindowRect();
		UpdateScaleDirection();
		if (MainControl.IsScaledFromLeft())
		{
			MainControl.MoveTextToRight();
			isTextOnLeft = false;
			return;
		}
		MainControl.MoveTextToLeft();
		isTextOnLeft = true;
	}

	private void AnchorItem_OnLocationChanged(object sender, EventArgs e)
	{
		if (isDragging)
		{
			wasDragged = true;
		}
		// When not dragging and the text is already on the right, moves are ignored; only the x
		// and y setters are updated here, and release sends the other pair.
		if (!isDragging && !isTextOnLeft)
		{
			return;
		}
		UpdateTextSide();
		if (GetPositionTarget() != null)
		{
			GetPositionTarget().UmKN(VirtualX);
			GetPositionTarget().jmKp(VirtualY);
		}
	}

	public IPositionTarget GetPositionTarget()
	{
		return positionTarget;
	}

	public void SetPositionTarget(IPositionTarget target)
	{
		positionTarget = target;
	}

	public bool IsShown()
	{
		return isShown;
	}

	private void SetIsShown(bool value)
	{
		isShown = value;
	}
}
