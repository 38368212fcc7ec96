using Notifications.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Unclassified.TxLib;
using WindowTop.Helpers;
using WindowTop.Managers.AutoMoveManager.Common.Types;
using WindowTop.Managers.AutoMoveManager.GraphicsCaptureImpl.Common;
using WindowTop.UI.Dialogs.Helpers;
using WindowTop.UI.Features.Anchor;
using WindowTop.UI.Features.AutoMove;
using WindowTop.UI.Features.HighlighterBox;
using WindowTop.UI.Features.ShrinkBox;
using static WindowTop.Helpers.UwpHelpers;
using static WindowTop.Helpers.Win32Native;
using static WindowTop.Helpers.Win32Wrapper;
using static WindowTop.Helpers.WpfHelpers;

namespace WindowTop.Managers;

public class WindowItem
{
  private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

  /// <summary>
  /// Used as ProcessName for shrink-box items, so all of them share one settings entry and one
  /// per-process defaults object under this name instead of a real executable name.
  /// </summary>
  public const string SHRINK_BOX_WINTITLE = "WT_SHRINKBOX";
  /// <summary>
  /// HandleFailuresEvents compares the crash count against this limit after incrementing it. With
  /// 5, crashes one to four each trigger a restart and the fifth detected crash turns glass mode
  /// off.
  /// </summary>
  private const int RENDERER_MANAGER_CRASH_LIMIT = 5;

  /// <summary>
  /// Refilled by GetWindowRect on every UpdateWinPosAndStyle call; oldRect holds the last rect that
  /// was handled, so a move or resize is reported only once. oldRect starts at all zeros, so the
  /// first measurement of any real window counts as a change.
  /// </summary>
  private RECT rect;
  private RECT oldRect;
  private bool originalSetTop;
  /// <summary>
  /// Captured in the constructor right after the first UpdateWinPosAndStyle call.
  /// OpacitySetClickThrough tests its WS_EX_LAYERED bit to decide whether opacity must be enabled
  /// before click-through.
  /// </summary>
  private readonly uint originalWindowExStyle;
  /// <summary>
  /// Zero means no extended style is stored. EnableClickThrough saves the style only while this is
  /// zero, so a second enable call does not overwrite it with a style that already has
  /// WS_EX_TRANSPARENT. DisableClickThrough writes it back and zeroes it again.
  /// </summary>
  private uint clickThroughOldExStyle;
  /// <summary>
  /// These flags mark effects that shrinking switched off. UnShrinkWindow, NotifyShrinkEnabled and
  /// the shrink failure path use them to switch the effects back on and then clear them.
  /// </summary>
  private bool darkModeTempDisabled;
  private bool glassModeTempDisabled;
  /// <summary>
  /// Set by TempDisableOpacity; while true, EnsureState does not push OpacityLevel back onto the
  /// window.
  /// </summary>
  private bool opacityTempDisabled;
  /// <summary>
  /// Accessed only through RendererCrashCount, which locks App.Instance, because the enable,
  /// disable and failure paths can run on different threads.
  /// </summary>
  private int _rendererCrashCount;
  /// <summary>
  /// Created lazily by the first dark or glass enable and then reused for both effects. Stopping
  /// its process does not null it, so DisableDarkMode and IsGlassEffectRunning still find it
  /// afterwards.
  /// </summary>
  private RendererManager _rendererManager;
  private HighlighterBox highlighterBox;
  /// <summary>
  /// Set only by SetOpacityLevel. EnsureState re-applies opacity, and OnWindowUnlisted reverts it,
  /// only when this is true, so a window that was already transparent when it was found is left as
  /// it is.
  /// </summary>
  private bool isOpacityByUser;
  /// <summary>
  /// Counts UnHideOriginalWindow retries in ProcessShrinkFeature, which allows two; it is reset
  /// when shrinking ends.
  /// </summary>
  private int shrinkVisibilityRecoverAttempts;
  /// <summary>
  /// Marks that the icon lookup has already run, so a null result is cached too and the lookup is
  /// not repeated.
  /// </summary>
  private bool windowIconLoaded;
  private System.Drawing.Icon windowIcon;
  /// <summary>
  /// Same once-only guard for the package lookup in GetUwpPackage, which also covers lookups that
  /// throw or find nothing.
  /// </summary>
  private bool getUwpPackageCalled;
  private Helpers.PackageHelper.AppxPackage uwpPackage;
  private System.Diagnostics.Process process;
  private string programId;
  /// <summary>
  /// These nullable caches are filled on first access by their Get methods and are never
  /// recomputed.
  /// </summary>
  private bool? isRoundedCorners;
  /// <summary>
  /// Holds the callback for the delayed snapped check. SetFutureUpdateIsSnappedProperty stores it
  /// only when the timer is idle.
  /// </summary>
  private Action snappedPropertySnappedAction;
  private bool? isCustomTitlebar;
  private bool? opacitySupported;
  /// <summary>
  /// Shared object taken from WindowManager.WindowSettingsPerProcess, so every item with the same
  /// ProcessName holds the same instance. An opacity level set on one window therefore becomes the
  /// starting level for the other windows of that process.
  /// </summary>
  private readonly DefaultSettingsOfWindowProcess defaultSettingsOfProcess;
  private byte originalOpacityLevel = 255;
  /// <summary>
  /// Debounce timer for the snapped check. As a DispatcherTimer, its Tick runs on the dispatcher of
  /// the thread that created this item.
  /// </summary>
  private readonly System.Windows.Threading.DispatcherTimer snappedPropertyTimer = new();
  /// <summary>
  /// Child window handles that have already gone through the slow geometric minimize-button probe.
  /// Nothing in this class removes entries, so each handle is probed at most once per item.
  /// </summary>
  private readonly HashSet<IntPtr> updateHasVisibleMinBtn_checkedHwnds = new();

  public IntPtr Hwnd { get; }

  public Helpers.PackageHelper.AppxPackage UwPackage { get { return GetUwpPackage(); } }
  public string ProcessName { get; private set; }
  public string ClassName { get; private set; }
  public int ProcessId { get; private set; }
  public System.Drawing.Icon WindowIcon { get { return GetWindowIcon(); } }
  public Settings.WindowSettingsType WindowSettings { get; private set; }

  public int X { get; private set; }
  public int Y { get; private set; }
  public int XSize { get; private set; }
  public int YSize { get; private set; }
  public bool IsFullscreen { get; private set; }
  /// <summary>
  /// Set from GetDpiForWindow only when UpdateWinPosAndStyle sees a size change.
  /// </summary>
  public int Dpi { get; set; }
  public int ZOrder { get; set; }
  public bool IsMinimized { get; private set; }
  public bool IsCovered { get; private set; }
  public string ProgramId { get { return GetProgramId(); } }
  public bool IsRoundedCorners { get { return GetIsRoundedCorners(); } }
  public bool HaveVisibleMinimizeButton { get; private set; }
  public int TitleBarMinimizeButtonHeight { get; private set; }
  /// <summary>
  /// Filled by UpdateCaptionButtonsSysMetrics; it stays 0 until the show-on-minimize-hover toolbar
  /// setting, or a DPI change while that setting is on, triggers a calculation.
  /// </summary>
  public double CaptionButtonDefaultWidth { get; private set; }

  public bool IsCustomTitlebar { get { return GetIsCustomTitlebar(); } }
  public bool IsSnapped { get; private set; }
  public bool IsOnCurrentVirtualDesktop { get; private set; }
  public bool HaveSpecificSettings { get; private set; }

  public bool IsShrinkMode { get; private set; }
  public bool ShrinkStateChanging { get; private set; }

  public bool IsDarkMode { get; private set; }
  public bool DarkModeFilterImages { get; private set; }
  public bool DarkModeAutoDisable { get; private set; }

  public bool IsOpacityMode { get; private set; }
  public bool IsClickThrough { get; private set; }
  public bool IsOpacityWhenMouseAway { get; set; }
  public byte OpacityLevel { get; private set; } = Settings.Values.Features.OpacityMode.OpacityLevel;
  public bool IsTopByUser { get; private set; }
  public bool IsSetTopMode { get; private set; }
  public bool HighlightMode { get; private set; }
  public bool IsChromiumBrowserWindow { get; private set; }
  /// <summary>
  /// Non-null marks this item as a shrink box. Such items skip process loading, the highlighter,
  /// the anchor icon, and the close and minimize actions.
  /// </summary>
  public WindowItem ShrinkParentWindow { get; }
  public ShrinkManagerItem ShrinkManagerItem { get; private set; } = null;
  public AnchorItem AnchorItem { get; private set; } = null;

  public bool IsGlassMode { get; private set; }
  public bool GlassModeFilterImages { get; set; }
  public double GlassBackgroundLevel { get; private set; }
  public double GlassBrightnessLevel { get; private set; } = 0.75;
  public int GlassBlurLevel { get; private set; } = 1;
  public bool GlassIsDarkBackground { get; private set; } = true;
  public double GlassImagesLevel { get; private set; } = 1;
  public double GlassTextsLevel { get; private set; } = 1;
  public bool WindowShouldHaveTaskbar { get; set; } = true;
  public uint WindowStyle { get; private set; }
  public uint WindowExStyle { get; private set; }
  public bool OpacitySupported { get { return GetOpacitySupported(); } }
  public IntPtr Monitor { get; private set; }
  public MONITORINFO MonitorInfo { get; } = new();
  /// <summary>
  /// Position of this item in WindowManager.Windows. UpdateIsCoveredProperty treats entries with a
  /// lower index as possible covering windows, and the default -1 makes that loop run zero times.
  /// </summary>
  public int Index { get; set; } = -1;
  public AutoMoveGCImplWindowCaptureItem AutoMoveGcImplWindowCaptureItem { get; set; }

  private int RendererCrashCount
  {
    get{lock(App.Instance){return _rendererCrashCount;} }
    set{lock(App.Instance){_rendererCrashCount = value;} }
  }
  public class DefaultSettingsOfWindowProcess
  {
    public byte OpacityLevel { get; set; } = Settings.Values.Features.OpacityMode.OpacityLevel;
  }

  /// <summary>
  /// windowOpacity of -1 means read the current opacity from the window itself; any other value is
  /// taken as the window's existing alpha.
  /// </summary>
  public WindowItem(IntPtr hwnd, string className, WindowItem shrinkParentWindow = null, int windowOpacity = -1, bool lostWindow = false)
  {
    Hwnd = hwnd;
    ClassName = className;

    // Shrink boxes have no process of their own to inspect, so they receive the fixed shrink-box
    // name instead.
    if (shrinkParentWindow == null)
    {
      LoadFixedWindowProperties();
    }
    else
    {
      ProcessName = SHRINK_BOX_WINTITLE;
      ShrinkParentWindow = shrinkParentWindow;
    }

    // A saved entry for this process name sets HaveSpecificSettings. Otherwise a fresh, unsaved
    // settings object is used so that SaveWindowConfig always has an object to fill.
    WindowSettings = Settings.Values.GetWindowSettings(ProcessName);
    if (WindowSettings != null)
    {
      HaveSpecificSettings = true;
    }
    else
    {
      WindowSettings = new Settings.WindowSettingsType(ProcessName);
    }

    // The first item of a process creates and registers the shared defaults; later items of the
    // same process reuse that instance.
    if (WindowManager.WindowSettingsPerProcess.ContainsKey(ProcessName))
    {
      defaultSettingsOfProcess = WindowManager.WindowSettingsPerProcess[ProcessName];
    }
    else
    {
      defaultSettingsOfProcess = new DefaultSettingsOfWindowProcess();
      WindowManager.WindowSettingsPerProcess[ProcessName] = defaultSettingsOfProcess;
    }

    snappedPropertyTimer.Interval = TimeSpan.FromMilliseconds(500);
    snappedPropertyTimer.Tick += HandleFutureUpdateIsSnappedProperty;

    IsSetTopMode = Win32Wrapper.IsWindowTopMost(Hwnd);

    if (windowOpacity == -1)
    {
      windowOpacity = Win32Wrapper.GetWindowOpacity(Hwnd);
    }
    // An alpha of 255 means the window is opaque. For example, a window found at 200 gets
    // OpacityLevel 200 with IsOpacityMode on; one found at 255 keeps the global default level for
    // a later enable and stays out of opacity mode.
    if (windowOpacity == 255)
    {
      OpacityLevel = Settings.Values.Features.OpacityMode.OpacityLevel;
      IsOpacityMode = false;
    }
    else
    {
      OpacityLevel = (byte)windowOpacity;
      IsOpacityMode = true;
    }
    
    originalSetTop = IsSetTopMode;
    originalOpacityLevel = OpacityLevel;

    // Must run before originalWindowExStyle is read, because WindowExStyle is only filled here,
    // and before ReloadSettings, so geometry and monitor data exist when saved features are
    // re-applied.
    UpdateWinPosAndStyle();
    originalWindowExStyle = WindowExStyle;
    ReloadSettings();
  }

  /// <summary>
  /// Skipped once the app has exited; otherwise it runs the full removal cleanup, which
  /// RunInUiThread moves onto the UI thread.
  /// </summary>
  ~WindowItem()
  {
    if (App.Exited)
      return;
    OnWindowUnlisted(true);
  }

  /// <summary>
  /// With isRemovedCase false, only the highlighter is closed and the anchor hidden. With true,
  /// shrinking is stopped and dark, glass, user opacity and user topmost are reverted as well. The
  /// UI work runs at ApplicationIdle, while auto-move is told about the removal at once on the
  /// calling thread.
  /// </summary>
  public void OnWindowUnlisted(bool isRemovedCase)
  {
    Helpers.WpfHelpers.RunInUiThread(() =>
    {
      if (highlighterBox != null)
      {
        highlighterBox.Close();
        highlighterBox = null;
      }

      if (AnchorItem != null)
      {
        if (isRemovedCase)
        {
          DisableAnchorItem();
        }
        else
        {
          HideAnchorItem();
        }
      }

      if (!isRemovedCase)
      {
        return;
      }

      // Drops the process from the shrink cache only when none of its shrink boxes remain;
      // OnWindowAdded reads that cache to re-centre windows of the process.
      if (IsShrinkMode)
      {
        ShrinkManagerItem?.Stop(false, false);
        if (!ShrinkManagerItem.IsProcessHaveShrinkBoxes(ProcessName))
        {
          Cache.Values.ShrinkFeature.RemoveProcessIfExists(ProcessName);
        }
      }

      // Each Disable call does its work on a worker thread, and the reset event holds this UI
      // callback for up to 5 seconds until the completion callback fires, so the effects are torn
      // down one after another. When the Disable method returns without calling back, for example
      // because no renderer exists, the wait runs the full 5 seconds.
      if (IsDarkMode)
      {
        var resetEvent = new AutoResetEvent(false);
        DisableDarkMode(() =>
        {
          resetEvent.Set();
        }, false);
        resetEvent.WaitOne(5000);
      }

      if (IsGlassMode)
      {
        var resetEvent = new AutoResetEvent(false);
        DisableGlassMode(() =>
        {
          resetEvent.Set();
        }, false);
        resetEvent.WaitOne(5000);
      }

      // Only opacity applied through SetOpacityLevel is reverted; a window that was already
      // transparent when found keeps its alpha.
      if (IsOpacityMode && isOpacityByUser)
      {
        var resetEvent = new AutoResetEvent(false);
        DisableOpacity(() =>
        {
          resetEvent.Set();
        }, false);
        resetEvent.WaitOne(5000);
      }

      // Only topmost set through SetTop is removed; windows that were topmost on their own stay
      // that way.
      if (IsSetTopMode && IsTopByUser)
      {
        SetTop(false, false);
      }
    }, false, 1000, System.Windows.Threading.DispatcherPriority.ApplicationIdle);

    WindowManager.AutoMoveManager?.OnWindowItemRemoved(this);
  }

  /// <summary>
  /// Process.ProcessName carries no extension, so ".exe" is appended to match the names used for
  /// settings keys and for the list below. A name on that fixed list sets IsChromiumBrowserWindow.
  /// </summary>
  private void LoadFixedWindowProperties()
  {
    // Load Process
    process = GetProcessByHwnd(Hwnd);

    // Load process name
    ProcessName = process.ProcessName + ".exe";
    ProcessId = process.Id;

    WindowShouldHaveTaskbar = IsWindowHaveTaskbarButton(Hwnd);

    switch (ProcessName)
    {
      case "chrome.exe":
      case "msedge.exe":
      case "brave.exe":
      case "slimbrowser.exe":
      case "vivaldi.exe":
      case "AvastBrowser.exe":
      case "dragon.exe":
      case "epic.exe":
        IsChromiumBrowserWindow = true;
        break;
      default:
        IsChromiumBrowserWindow = false;
        break;
    }
  }

  /// <summary>
  /// Returns early while shrunk or while shrinking is changing, so X, Y, the sizes and the style
  /// keep their values from before the shrink.
  /// </summary>
  public void UpdateWinPosAndStyle()
  {
    if (IsShrinkMode || ShrinkStateChanging)
      return;

    GetWindowRect(Hwnd, ref rect);

    // A pure move sets only posChanged; only a change of width or height sets sizeChanged, which
    // is what triggers the DPI query below.
    var posChanged = rect.Left != oldRect.Left || rect.Top != oldRect.Top;
    var sizeChanged = (
      rect.Right - rect.Left != oldRect.Right - oldRect.Left ||
      rect.Bottom - rect.Top != oldRect.Bottom - oldRect.Top
    );
    var dpiChanged = false;

    // Update the window position and style
    var styleChanged = false;
    var exStyleChanged = false;

    var x = 0;
    var y = 0;
    var sx = 0;
    var sy = 0;

    // If the window is not minimized, get its current style.
    var newWindowStyle = Win32Wrapper.GetWindowStyle(Hwnd);
    // A style value of 0 is treated as a failed read, and the previous style is kept. IsMinimized
    // is refreshed only when the style value itself changes.
    if (newWindowStyle != 0)
    {
      styleChanged = WindowStyle != newWindowStyle;
      if (styleChanged)
      {
        WindowStyle = newWindowStyle;
        if ((WindowStyle & WS_MINIMIZE) == 0)
        {
          IsMinimized = false;
          x = rect.Left;
          y = rect.Top;
          sx = rect.Right - rect.Left;
          sy = rect.Bottom - rect.Top;
        }
        else
        {
          IsMinimized = true;
        }
      }
    }

    // Get the current extended style
    var newWindowExStyle = Win32Wrapper.GetWindowExStyle(Hwnd);
    // The same zero-means-failure rule applies to the extended style.
    if (newWindowExStyle != 0)
    {
      exStyleChanged = WindowExStyle != newWindowExStyle;
      if (exStyleChanged)
      {
        WindowExStyle = newWindowExStyle;
      }
    }

    bool isCurrentlyOnCurrentVirtualDesktop;
    // X, Y, the sizes, the monitor and the fullscreen flag are recomputed only when the rect moved
    // or was resized.
    if (posChanged || sizeChanged)
    {
      // Get the current DPI
      if (sizeChanged)
      {
        var newDpi = GetDpiForWindow(Hwnd);
        dpiChanged = newDpi != Dpi;
        if (dpiChanged)
        {
          Dpi = newDpi;
        }
      }

      // Get the window rect
      if ((WindowStyle & WS_MINIMIZE) == 0)
      {
        x = rect.Left;
        y = rect.Top;
        sx = rect.Right - rect.Left;
        sy = rect.Bottom - rect.Top;

        // The window's centre picks its monitor. For example, Left 100, Top 100 and size 800x600
        // give the point (500, 400), and the nearest monitor is used when the point lies on none.
        var monitorCenterX = x + sx / 2;
        var monitorCenterY = y + sy / 2;

        Monitor = MonitorFromPoint(
          new POINT(monitorCenterX, monitorCenterY),
          MonitorOptions.MONITOR_DEFAULTTONEAREST
        );

        var monitorInfoIsGet = GetMonitorInfo(Monitor, MonitorInfo);

        if (monitorInfoIsGet)
        {
          // Fulscreen mode update
          IsFullscreen =
            rect.Left == MonitorInfo.rcMonitor.Left &&
            rect.Top == MonitorInfo.rcMonitor.Top &&
            rect.Right == MonitorInfo.rcMonitor.Right &&
            rect.Bottom == MonitorInfo.rcMonitor.Bottom;

          // Ensure the position and size fit in the screen
          if (!IsFullscreen)
          {
            // The origin is pulled into the work area, and an overflowing size is trimmed at the
            // work area's edge. For example, with a work area from 0 to 1040, y = -10 and sy = 1100
            // become y = 0 and sy = 1040, and y = 500 with sy = 600 keeps y and gives sy = 540.
            if (y < MonitorInfo.rcWork.Top)
              y = MonitorInfo.rcWork.Top;
            if (y + sy > MonitorInfo.rcWork.Bottom)
              sy = MonitorInfo.rcWork.Bottom - y;

            if (x < MonitorInfo.rcWork.Left)
              x = MonitorInfo.rcWork.Left;
            if (x + sx > MonitorInfo.rcWork.Right)
              sx = MonitorInfo.rcWork.Right - x;
          }
          else
          {
            // Fullscreen windows are clamped to the whole monitor rect instead, since they cover
            // the area outside the work area too.
            if (y < MonitorInfo.rcMonitor.Top)
              y = MonitorInfo.rcMonitor.Top;
            if (y + sy > MonitorInfo.rcMonitor.Bottom)
              sy = MonitorInfo.rcMonitor.Bottom - MonitorInfo.rcMonitor.Top;

            if (x < MonitorInfo.rcMonitor.Left)
              x = MonitorInfo.rcMonitor.Left;
            if (x + sx > MonitorInfo.rcMonitor.Right)
              sx = MonitorInfo.rcMonitor.Right - MonitorInfo.rcMonitor.Left;
          }
        }
      }
      else
      {
        // A minimized window gets an empty geometry, so the cover and anchor calculations see zero
        // area.
        x = y = sx = sy = 0;
        IsFullscreen = false;
      }

      X = x;
      Y = y;
      XSize = sx;
      YSize = sy;

      // Handlers run after X, Y and the sizes are updated but before oldRect is, so they see the
      // new geometry.
      OnWindowPosChanged();

      // Stores the raw rect, not the clamped values, so the next call compares like with like.
      oldRect.Left = rect.Left;
      oldRect.Top = rect.Top;
      oldRect.Right = rect.Right;
      oldRect.Bottom = rect.Bottom;
    }

    if (dpiChanged)
    {
      OnWindowDpiChanged();
    }

    if (styleChanged || exStyleChanged)
    {
      OnWindowStylesChanged(styleChanged, exStyleChanged);
    }

    // The virtual-desktop check runs on every call, whether or not the geometry changed.
    isCurrentlyOnCurrentVirtualDesktop = WindowManager.VirtualDesktopManager.IsWindowOnCurrentVirtualDesktop(Hwnd);
    if (isCurrentlyOnCurrentVirtualDesktop != IsOnCurrentVirtualDesktop)
    {
      IsOnCurrentVirtualDesktop = isCurrentlyOnCurrentVirtualDesktop;
      OnCurrentVirtualDesktopPropertyChanged();
    }
  }

  private void OnCurrentVirtualDesktopPropertyChanged()
  {
    if (HighlightMode)
    {
      ProcessHighlighter();
    }
  }

  /// <summary>
  /// On Windows 11 the immediate snapped check never calls its action; it passes the action to the
  /// delayed check, which re-runs the highlighter if the window turns out snapped after 500 ms
  /// without further moves.
  /// </summary>
  private void OnWindowPosChanged()
  {
    if (HighlightMode)
    {
      if (WindowManager.IsWindows11OrLater)
      {
        UpdateIsSnappedProperty(() => ProcessHighlighter(), true);
      }
      ProcessHighlighter();
    }
    WindowManager.OnWindowPosChanged(this);
  }

  /// <summary>
  /// A DPI change makes both the button height and the button width stale, so both are recomputed.
  /// </summary>
  private void OnWindowDpiChanged()
  {
    if (Settings.Values.ToolBar.ShowOnMinimizeHover)
    {
      UpdateCaptionButtonsInfo();
      UpdateCaptionButtonsSysMetrics();
    }
  }

  /// <summary>
  /// A style change can add or remove caption buttons, so the button height is measured again; the
  /// width depends only on DPI and is left alone.
  /// </summary>
  private void OnWindowStylesChanged(bool styleChanged, bool exStyleChanged)
  {
    if (Settings.Values.ToolBar.ShowOnMinimizeHover)
    {
      UpdateCaptionButtonsInfo();
    }
  }

  /// <summary>
  /// Global values are applied first and, when activated and saved, are overridden by this window's
  /// saved values. Without activation, the dark and glass fields keep whatever they held before.
  /// Saved features are only ever switched on here; nothing is switched off.
  /// </summary>
  public void ReloadSettings()
  {
    if (!IsOpacityMode)
    {
      // While the window is opaque, the level for the next enable comes from the per-process
      // shared default.
      OpacityLevel = defaultSettingsOfProcess.OpacityLevel;
    }

    IsOpacityWhenMouseAway = Settings.Values.Features.OpacityMode.DisableWhenMouseAbove;
    HighlightMode = Settings.Values.Features.SetTop.HighLight;

    if (App.ActivationManager.IsActivated)
    {
      DarkModeFilterImages = Settings.Values.Features.DarkMode.FilterImages;
      DarkModeAutoDisable = Settings.Values.Features.DarkMode.AutoDisable;
      GlassModeFilterImages = Settings.Values.Features.GlassMode.FilterImages;
      HighlightMode = Settings.Values.Features.SetTop.HighLight;

      if (HaveSpecificSettings)
      {
        DarkModeAutoDisable = WindowSettings.FeaturesSettings.DarkMode.AutoDisable;
        DarkModeFilterImages = WindowSettings.FeaturesSettings.DarkMode.FilterImages;
        GlassBackgroundLevel = WindowSettings.FeaturesSettings.GlassMode.BackgroundLevel;
        GlassBlurLevel = WindowSettings.FeaturesSettings.GlassMode.BlurLevel;
        GlassBrightnessLevel = WindowSettings.FeaturesSettings.GlassMode.BrightnessLevel;
        GlassIsDarkBackground = WindowSettings.FeaturesSettings.GlassMode.DarkBackground;
        GlassImagesLevel = WindowSettings.FeaturesSettings.GlassMode.ImagesLevel;
        GlassTextsLevel = WindowSettings.FeaturesSettings.GlassMode.TextsLevel;
        GlassModeFilterImages = WindowSettings.FeaturesSettings.GlassMode.FilterImages;

        OpacityLevel = WindowSettings.FeaturesSettings.Opacity.OpacityLevel;
        IsClickThrough = WindowSettings.FeaturesSettings.Opacity.EnableClickThrough;
        IsOpacityWhenMouseAway = WindowSettings.FeaturesSettings.Opacity.DisableWhenMouseAbove;

        // Runs off the UI thread because each enable call blocks on native or renderer work. Saved
        // click-through is applied only together with saved opacity.
        EnsureRunNotInUiThread(() =>
        {
          if (WindowSettings.FeaturesSettings.SetTop.Enable)
          {
            SetTop(true);
          }

          if (WindowSettings.FeaturesSettings.DarkMode.Enable)
          {
            EnableDarkMode();
          }

          if (WindowSettings.FeaturesSettings.GlassMode.Enable)
          {
            EnableGlassMode();
          }

          if (WindowSettings.FeaturesSettings.Opacity.Enable)
          {
            EnableOpacity();
            if (WindowSettings.FeaturesSettings.Opacity.EnableClickThrough)
            {
              EnableClickThrough();
            }
          }
        }, true);
      }
    }
  }

  /// <summary>
  /// Called repeatedly. When user opacity is active it only re-applies the level; because of the
  /// else-if, topmost is then not enforced on the same pass. Shrunk windows are left alone
  /// entirely.
  /// </summary>
  public void EnsureState()
  {
    if (IsShrinkMode)
    {
      return;
    }

    if (IsOpacityMode && isOpacityByUser && !opacityTempDisabled)
    {
      if (GetWindowOpacity(Hwnd) != OpacityLevel)
      {
        SetWindowOpacity(Hwnd, OpacityLevel);
      }
    }
    else if (IsSetTopMode && IsTopByUser)
    {
      // I couldn't find a better way yet to keep a window on top other than checking it every few times
      if (!IsWindowTopMost(Hwnd))
      {
        // The window is brought to the foreground first and then marked topmost again.
        SetForegroundWindow(Hwnd);
        SetWindowOnTop(Hwnd, true);
      }
    }
  }

  /// <summary>
  /// Windows with a custom title bar are asked through a hit-test message at the cursor. All others
  /// are measured: three caption buttons of CaptionButtonDefaultWidth are assumed at the right
  /// edge, with minimize the leftmost. For example, X 100, XSize 800 and width 58 give a minimize
  /// range of 726 to 784.
  /// </summary>
  public bool IsMouseAboveMinimizeButton()
  {
    var mousePos = WindowManager.MousePos;

    if (!PointIsHoveredWnd(Hwnd, mousePos))
      return false;

    if (IsCustomTitlebar)
    {
      var childHwndAtPoint = WindowFromPoint(mousePos);
      // WM_NCHITTEST takes screen coordinates packed into lParam, and the message goes to the
      // child window under the cursor, which is the one that draws the custom title bar.
      var lParam = MAKELPARAM(mousePos.X, mousePos.Y);
      var hitTest = SendMessage(childHwndAtPoint, WM_NCHITTEST, IntPtr.Zero, lParam);

      if (hitTest == HTMINBUTTON) // This value is the same for all windows
        return true;
    }
    else
    {
      if ((WindowStyle & (WS_MINIMIZEBOX | WS_SYSMENU)) == (WS_MINIMIZEBOX | WS_SYSMENU)) // If minimize button is visible
      {
        if (mousePos.Y <= Y + TitleBarMinimizeButtonHeight)
        {
          var buttonCount = 3;
          var buttonWidth = CaptionButtonDefaultWidth;
          var buttonMinRight = X + XSize - buttonWidth * buttonCount;
          var buttonMaxRight = buttonMinRight + buttonWidth;

          if (mousePos.X >= buttonMinRight && mousePos.X <= buttonMaxRight)
          {
            return true;
          }
        }
      }
    }

    return false;
  }

  /// <summary>
  /// ShrinkManagerItem is created on first use and kept. The highlighter is closed and dark and
  /// glass are switched off and flagged before Start. ShrinkStateChanging holds off
  /// UpdateWinPosAndStyle and ProcessShrinkFeature until Start reports back.
  /// </summary>
  public void ShrinkWindow(Action onSuccess = null, Action<string> onFailure = null)
  {
    ShrinkManagerItem ??= new ShrinkManagerItem(this, false);

    if (highlighterBox != null)
    {
      highlighterBox.Close();
      highlighterBox = null;
    }

    if (IsDarkMode)
    {
      DisableDarkMode(null, true);
      darkModeTempDisabled = true;
    }

    if (IsGlassMode)
    {
      DisableGlassMode(null, true);
      glassModeTempDisabled = true;
    }

    ShrinkStateChanging = true;
    ShrinkManagerItem.Start(() =>
    {
      IsShrinkMode = true;
      Cache.Values.ShrinkFeature.AddProcessIfNotExists(ProcessName);
      onSuccess?.Invoke();
        
      // The flag is cleared only when the UI dispatcher reaches idle priority, so
      // UpdateWinPosAndStyle stays paused until UI work queued before that point has run.
      RunInUiThread(() =>
      {
        ShrinkStateChanging = false;
      }, false, 1000, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }, (errorMessage) =>
    {
      // On failure, the effects that were switched off for the shrink are switched back on, and
      // the window stays unshrunk.
      if (darkModeTempDisabled)
      {
        EnableDarkMode(null, null, true);
        darkModeTempDisabled = false;
      }

      if (glassModeTempDisabled)
      {
        EnableGlassMode(null, null, false, true);
        glassModeTempDisabled = false;
      }

      App.ToastManager.ShowError(Tx.T("Failed to shrink window due to error") + ": " + errorMessage);
      onFailure?.Invoke(errorMessage);
      ShrinkStateChanging = false;
    }, true);
  }

  /// <summary>
  /// Requires ShrinkManagerItem to exist, which holds once ShrinkWindow or OnWindowAdded has set
  /// it. IsShrinkMode must be false before ProcessHighlighter runs, because that method refuses to
  /// draw a border for shrunk windows.
  /// </summary>
  public void UnShrinkWindow(Action onDisabled = null)
  {
    ShrinkStateChanging = true;
    ShrinkManagerItem.Stop(false, false);
    IsShrinkMode = false;

    if (darkModeTempDisabled)
    {
      EnableDarkMode(null, null, true);
      darkModeTempDisabled = false;
    }

    if (glassModeTempDisabled)
    {
      EnableGlassMode(null, null, false, true);
      glassModeTempDisabled = false;
    }

    if (HighlightMode)
    {
      ProcessHighlighter();
    }

    shrinkVisibilityRecoverAttempts = 0;
    ShrinkStateChanging = false;

    if (!ShrinkManagerItem.IsProcessHaveShrinkBoxes(ProcessName))
    {
      Cache.Values.ShrinkFeature.RemoveProcessIfExists(ProcessName);
    }

    onDisabled?.Invoke();
  }

  /// <summary>
  /// Lets the shrink side report a state change. updatePropertyOnly flips just the flag. A full
  /// "disabled" report restores the effects like UnShrinkWindow does, but leaves the manager, the
  /// highlighter and the cache alone.
  /// </summary>
  public void NotifyShrinkEnabled(bool enabled, bool updatePropertyOnly = false)
  {
    IsShrinkMode = enabled;
    if (updatePropertyOnly)
      return;

    if (!IsShrinkMode)
    {
      if (darkModeTempDisabled)
      {
        EnableDarkMode(null, null, true);
        darkModeTempDisabled = false;
      }

      if (glassModeTempDisabled)
      {
        EnableGlassMode(null, null, false, true);
        glassModeTempDisabled = false;
      }

      shrinkVisibilityRecoverAttempts = 0;
    }
  }

  /// <summary>
  /// Runs on a worker thread under the WindowManager.Windows lock. An item that is already dark
  /// returns without calling either callback. Opacity and glass are switched off first, and the
  /// window is forced to full alpha when opacity is supported.
  /// </summary>
  public void EnableDarkMode(Action onSuccess = null, Action onFailure = null, bool resetCrashCount = true)
  {
    EnsureRunNotInUiThread(() =>
    {
      lock (WindowManager.Windows)
      {
        if (resetCrashCount)
        {
          RendererCrashCount = 0;
        }

        if (IsDarkMode)
          return;

        if (IsOpacityMode)
        {
          DisableOpacity(null, true);
        }
        
        _rendererManager ??= new RendererManager(Hwnd);
        
        if (IsGlassMode)
        {
          DisableGlassMode(null, true);
        }

        if (OpacitySupported)
        {
          SetWindowOpacity(Hwnd, 255);
        }

        // The GPU flag comes from the global settings, while the image filter and auto-disable
        // flags come from this item, which ReloadSettings may have set from saved values.
        if (_rendererManager.StartDarkMode(
          Settings.Values.Features.DarkMode.EnableGpuAcceleration, 
          DarkModeFilterImages,
          DarkModeAutoDisable))
        {
          IsDarkMode = true;
          onSuccess?.Invoke();
        }
        else
        {
          var errorMessage = Tx.T("Failed to start the _rendererManager process");
          App.ToastManager.ShowError(errorMessage);
          onFailure?.Invoke();
        }
      }
    }, true);
  }

  /// <summary>
  /// Returns without calling onDisabled when no renderer was ever created. It does not check
  /// IsDarkMode, so it stops the shared renderer process whichever effect is running in it.
  /// </summary>
  public void DisableDarkMode(Action onDisabled = null, bool showNotification = true)
  {
    EnsureRunNotInUiThread(() =>
    {
      lock (WindowManager.Windows)
      {
        if (_rendererManager == null)
          return;

        _rendererManager.StopProcess();
        RendererCrashCount = 0;
        IsDarkMode = false;

        onDisabled?.Invoke();
      }
    }, true);
  }

  /// <summary>
  /// Restarts the effect with the new filter flag. If the restart fails, the flag goes back to its
  /// previous value so the stored setting matches what was last running.
  /// </summary>
  public void DarkModeSetFilterImages(bool enable)
  {
    EnsureRunNotInUiThread(() =>
    {
      if (IsDarkMode)
      {
        DisableDarkMode(null, true);
      }

      DarkModeFilterImages = enable;
      EnableDarkMode(null, () =>
      {
        DarkModeFilterImages = !enable;
      });
    }, true);
  }

  /// <summary>
  /// On failure, IsSetTopMode is left unchanged. On success, IsTopByUser follows enable in both
  /// directions, so turning topmost off also removes the item's ownership of it. The border is
  /// drawn or closed only in highlight mode.
  /// </summary>
  public bool SetTop(bool enable, bool showNotification = true)
  {
    if (!SetWindowOnTop(Hwnd, enable))
    {
      var errorMessage = Tx.T("Failed to set window on top_ Please try to run WindowTop as admin and try again");
      if (showNotification)
      {
        App.ToastManager.ShowError(errorMessage);
      }
      return false;
    }
        
    IsSetTopMode = enable;
    IsTopByUser = enable;
    if (HighlightMode)
    {
      if (enable)
      {
        if (HighlightMode)
        {
          ProcessHighlighter();
        }
      }
      else
      {
        highlighterBox?.Close();
        highlighterBox = null;
      }
    }
    return true;
  }

  /// <summary>
  /// Requires highlighterBox to be non-null; it places the border window directly above the target
  /// in the z-order.
  /// </summary>
  private void UpdateHigherZPos()
  {
    ZOrderWindowAboveWindow(highlighterBox.Hwnd, Hwnd);
  }

  /// <summary>
  /// The border appears at once only for windows this item made topmost; otherwise it waits for the
  /// next SetTop(true).
  /// </summary>
  public void EnableHighlighter()
  {
    HighlightMode = true;
    if (IsSetTopMode && IsTopByUser)
    {
      ProcessHighlighter();
    }
  }

  public void DisableHighlighter()
  {
    if (highlighterBox != null)
    {
      highlighterBox.Close();
      highlighterBox = null;
    }
    HighlightMode = false;
  }

  public void OnHighlighterSettingsChanged()
  {
    highlighterBox?.UpdateBorderSettings();
  }

  /// <summary>
  /// Requires highlighterBox. Rounded when the window is not maximized, has the rounded-corner
  /// style and is not snapped; square otherwise. The border style is switched only when it differs,
  /// to avoid needless redraws.
  /// </summary>
  private void ProcessHighlighterCorners()
  {
    if ((WindowStyle & WS_MAXIMIZE) == 0 && IsRoundedCorners && !IsSnapped)
    {
      if (!highlighterBox.IsRoundedBorder)
      {
        highlighterBox.SetRoundedBorder();
      }
    }
    else if (highlighterBox.IsRoundedBorder)
    {
      highlighterBox.SetSquareBorder();
    }
  }

  /// <summary>
  /// Runs on the UI thread at Render priority. The border exists only for a visible, non-minimized,
  /// user-topmost window on the current desktop that is neither shrunk nor a shrink box; in every
  /// other case any existing border is closed.
  /// </summary>
  private void ProcessHighlighter()
  {
    RunInUiThread(() =>
    {
      if (IsOnCurrentVirtualDesktop && IsSetTopMode && IsTopByUser && !IsShrinkMode && ShrinkParentWindow == null && (WindowStyle & WS_MINIMIZE) == 0 && IsWindowVisible(Hwnd))
      {
        if (highlighterBox == null)
        {
          highlighterBox = new HighlighterBox();
          if (WindowManager.IsWindows11OrLater)
          {
            UpdateIsSnappedProperty(null, true);
            ProcessHighlighterCorners();
            // On Windows 11 the corner style is set before the new border is shown, and Show
            // itself is queued at ApplicationIdle rather than called directly.
            highlighterBox.Dispatcher.InvokeAsync(highlighterBox.Show, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
          }
          else
          {
            highlighterBox.Show();
          }
        }
        else if (WindowManager.IsWindows11OrLater) // Windows 10 does not have rounded corners
        {
          ProcessHighlighterCorners();
        }
            
        var rect = default(RECT);
        // The rect excludes the drop shadow. For a maximized, non-fullscreen window it is clamped
        // to the monitor's work area so the border stays inside it.
        GetWindowRectWithoutShadow(Hwnd, ref rect);
        if ((WindowStyle & WS_MAXIMIZE) != 0 && !IsFullscreen)
        {
          if (rect.Left < MonitorInfo.rcWork.Left)
            rect.Left = MonitorInfo.rcWork.Left;
          if (rect.Right > MonitorInfo.rcWork.Right)
            rect.Right = MonitorInfo.rcWork.Right;
          if (rect.Top < MonitorInfo.rcWork.Top)
            rect.Top = MonitorInfo.rcWork.Top;
          if (rect.Bottom > MonitorInfo.rcWork.Bottom)
            rect.Bottom = MonitorInfo.rcWork.Bottom;
        }

        highlighterBox.Left = WpfHelpers.DpiXConvertToVirtual(rect.Left);
        highlighterBox.Top = WpfHelpers.DpiYConvertToVirtual(rect.Top);
        // Width and height are the rect span plus one pixel, converted to WPF units by the Dpi
        // helpers; for example, Left 100 and Right 900 pass 801.
        highlighterBox.Width = WpfHelpers.DpiXConvertToVirtual(rect.Right - rect.Left + 1);
        highlighterBox.Height = WpfHelpers.DpiYConvertToVirtual(rect.Bottom - rect.Top + 1);
        // The border window is put back above the target every time its position is updated.
        UpdateHigherZPos();
      }
      else
      {
        if (highlighterBox != null)
        {
          highlighterBox?.Close();
          highlighterBox = null;
        }
      }
    }, false, 1000, System.Windows.Threading.DispatcherPriority.Render);
  }

  /// <summary>
  /// A level of 255 would make the window look unchanged, so it is replaced with the global
  /// default. For example, after SetOpacityLevel(255) set OpacityLevel to 255, this enables the
  /// configured default level.
  /// </summary>
  public void EnableOpacity(Action onSuccess = null, Action onFailure = null)
  {
    EnsureRunNotInUiThread(() =>
    {
      var opacity = OpacityLevel;
      if (opacity == 255)
      {
        opacity = Settings.Values.Features.OpacityMode.OpacityLevel;
      }

      SetOpacityLevel(opacity, onSuccess, () =>
      {
        var errorMessage = Tx.T("Failed to enable opacity for the window_ Please try to run WindowTop as admin and try again");
        App.ToastManager.ShowError(errorMessage);
        onFailure?.Invoke();
      });
    }, true);
  }

  /// <summary>
  /// Makes the window fully opaque for a while without touching IsOpacityMode or OpacityLevel.
  /// Repeated calls in the same direction return at once, and clearing the flag restores the stored
  /// level.
  /// </summary>
  public void TempDisableOpacity(bool setTempDisabled)
  {
    if (!IsOpacityMode)
    {
      return;
    }
        

    var hwnd = Hwnd;

    if (setTempDisabled)
    {
      if (opacityTempDisabled)
        return;
      SetWindowOpacity(hwnd, 255);
      opacityTempDisabled = true;
    }
    else
    {
      if (!opacityTempDisabled)
        return;
      SetWindowOpacity(hwnd, OpacityLevel);
      opacityTempDisabled = false;
    }
  }

  /// <summary>
  /// Sets full alpha but keeps OpacityLevel, so a later EnableOpacity returns to the same level. On
  /// failure, IsOpacityMode stays on and onDisabled is not called.
  /// </summary>
  public void DisableOpacity(Action onDisabled = null, bool showNotification = true)
  {
    EnsureRunNotInUiThread(() =>
    {
      if (!SetWindowOpacity(Hwnd, 255))
      {
        var errorMessage = Tx.T("Failed to disable opacity for the window");
        if (showNotification)
        {
          App.ToastManager.ShowError(errorMessage);
        }
        return;
      }

      IsOpacityMode = false;
      onDisabled?.Invoke();
    }, true);
  }

  /// <summary>
  /// Window classes without opacity support fail at once on the calling thread. isOpacityByUser is
  /// set before the attempt, so EnsureState and unlisting manage opacity from here on even if the
  /// attempt fails.
  /// </summary>
  public void SetOpacityLevel(byte level, Action onSuccess = null, Action onFailure = null)
  {
    if (!OpacitySupported)
    {
      log.Error("Opacity for window with class " + ClassName + " is not supported");
      onFailure?.Invoke();
      return;
    }
        
    isOpacityByUser = true;

    EnsureRunNotInUiThread(() =>
    {
      if (IsGlassMode)
      {
        DisableGlassMode(null, true);
      }

      if (IsDarkMode)
      {
        DisableDarkMode(null, true);
      }

      if (!SetWindowOpacity(Hwnd, level))
      {
        onFailure?.Invoke();
        return;
      }

      // For example, a level of 180 turns opacity mode on and makes 180 the shared default for the
      // process; a level of 255 turns the mode off and leaves the shared default unchanged.
      OpacityLevel = level;
      IsOpacityMode = level < 255;
      if (IsOpacityMode)
      {
        defaultSettingsOfProcess.OpacityLevel = OpacityLevel;
      }

      onSuccess?.Invoke();
    }, true);
  }

  /// <summary>
  /// Enabling needs opacity; if opacity is still off after the attempt, the flag is left as it was.
  /// Disabling only clears the flag and leaves opacity itself on.
  /// </summary>
  public void SetOpacityWhenMouseAway(bool enabled)
  {
    EnsureRunNotInUiThread(() =>
    {
      if (enabled)
      {
        if (!IsOpacityMode)
        {
          EnableOpacity();
        }

        if (!IsOpacityMode)
        {
          log.Error("Can't continue with SetOpacityWhenMouseAway because opacity failed to enabled");
          return;
        }
      }

      IsOpacityWhenMouseAway = enabled;
    }, true);
  }

  /// <summary>
  /// Adds WS_EX_TRANSPARENT to the saved extended style. A read of 0 counts as failure, and so does
  /// a 0 result from SetWindowExStyle; both show a toast and return false with IsClickThrough
  /// unchanged.
  /// </summary>
  private bool EnableClickThrough()
  {
    var hwnd = this.Hwnd;
    log.Info("Enabling click through mode");

    if (clickThroughOldExStyle == 0)
    {
      clickThroughOldExStyle = GetWindowExStyle(hwnd);
      if (clickThroughOldExStyle == 0)
      {
        clickThroughOldExStyle = 0;
        App.ToastManager.ShowError(Tx.T("Failed to enable click-through") + " Error: Win32Wrapper.GetWindowExStyle(Hwnd) failed");
        return false;
      }
    }

    if (SetWindowExStyle(hwnd, clickThroughOldExStyle | WS_EX_TRANSPARENT) == 0)
    {
      App.ToastManager.ShowError(Tx.T("Failed to enable click-through") + " Error: Win32Wrapper.SetWindowExStyle(...) failed");
      return false;
    }

    IsClickThrough = true;
    return true;
  }

  /// <summary>
  /// Writes the stored pre-click-through style back, then clears it so the next enable captures a
  /// fresh style.
  /// </summary>
  private bool DisableClickThrough()
  {
    var hwnd = this.Hwnd;
    log.Info("Disabling click through mode");

    if (SetWindowExStyle(hwnd, clickThroughOldExStyle) == 0)
    {
      App.ToastManager.ShowError(Tx.T("Failed to enable click-through") + " Error: Win32Wrapper.SetWindowExStyle(...) failed");
      return false;
    }
        
    clickThroughOldExStyle = 0;
    IsClickThrough = false;
    return true;
  }
    
  /// <summary>
  /// Enabling runs three steps in order: opacity, when the original style lacked WS_EX_LAYERED;
  /// topmost; then click-through. A click-through failure turns opacity and topmost back off.
  /// Disabling runs on the calling thread and restores only the extended style; opacity and topmost
  /// stay.
  /// </summary>
  public void OpacitySetClickThrough(bool enable, Action onSuccess = null, Action onFailure = null)
  {
    log.Info("Setting click through for opacity effect");
    if (enable)
    {
      EnsureRunNotInUiThread(() =>
      {
        if ((originalWindowExStyle & WS_EX_LAYERED) == 0)
        {
          EnableOpacity();
          if (!IsOpacityMode)
          {
            onFailure?.Invoke();
            return;
          }
        }

        if (!SetTop(true))
        {
          onFailure?.Invoke();
          return;
        }

        if (!EnableClickThrough())
        {
          DisableOpacity();
          SetTop(false);
          onFailure?.Invoke();
          return;
        }

        onSuccess?.Invoke();
      }, true);
    }
    else
    {
      if (!DisableClickThrough())
      {
        onFailure?.Invoke();
        return;
      }
      onSuccess?.Invoke();
    }
  }

  /// <summary>
  /// force restarts the renderer even when glass is already on; without force, an active glass mode
  /// just reports success. Dark mode and opacity are switched off first, and the renderer starts
  /// with the item's current glass values.
  /// </summary>
  public void EnableGlassMode(Action onSuccess = null, Action onFailure = null, bool force = false, bool resetCrashCount = true)
  {
    EnsureRunNotInUiThread(() =>
    {
      lock (WindowManager.Windows)
      {
        if (resetCrashCount)
        {
          RendererCrashCount = 0;
        }

        if (!force && IsGlassMode)
        {
          onSuccess?.Invoke();
          return;
        }

        if (IsDarkMode)
        {
          DisableDarkMode(null, true);
        }

        if (IsOpacityMode)
        {
          DisableOpacity(null, true);
        }

        _rendererManager ??= new RendererManager(Hwnd);

        if (_rendererManager.StartGlassMode(
          Settings.Values.Features.GlassMode.EnableGpuAcceleration,
          GlassModeFilterImages,
          GlassBackgroundLevel,
          GlassBrightnessLevel,
          GlassImagesLevel,
          GlassTextsLevel,
          GlassBlurLevel,
          GlassIsDarkBackground))
        {
          IsGlassMode = true;
          onSuccess?.Invoke();
        }
        else
        {
          var errorMessage = Tx.T("Failed to enable glass mode") + " Error: Failed to start the _rendererManager process";
          App.ToastManager.ShowError(errorMessage);

          // After a failed start, the window's alpha is compared with OpacityLevel and written
          // back when the two differ.
          if (GetWindowOpacity(Hwnd) != OpacityLevel)
          {
            log.Warn("Opacity level was changed by the _rendererManager process. Restoring now");
            SetWindowOpacity(Hwnd, OpacityLevel);
          }

          onFailure?.Invoke();
        }
      }
    }, true);
  }
    
  /// <summary>
  /// Returns without calling onDisabled when glass is off or no renderer exists. After the renderer
  /// stops, an alpha that differs from OpacityLevel is handled by DisableOpacity, which sets full
  /// alpha and clears IsOpacityMode.
  /// </summary>
  public void DisableGlassMode(Action onDisabled = null, bool showNotification = true)
  {
    EnsureRunNotInUiThread(() =>
    {
      lock (WindowManager.Windows)
      {
        if (!IsGlassMode)
          return;
            
        if (_rendererManager == null)
          return;

        _rendererManager.StopProcess();
        RendererCrashCount = 0;

        if (GetWindowOpacity(Hwnd) != OpacityLevel)
        {
          DisableOpacity(null, true);
        }

        IsGlassMode = false;

        onDisabled?.Invoke();
      }
    }, true);
  }

  /// <summary>
  /// Stops a running effect and starts it again with the new flag; a failed start puts the previous
  /// flag back.
  /// </summary>
  public void GlassModeSetFilterImages(bool enable)
  {
    EnsureRunNotInUiThread(() =>
    {
      if (IsGlassEffectRunning())
      {
        DisableGlassMode(null, true);
      }

      GlassModeFilterImages = enable;
      EnableGlassMode(null, () =>
      {
        GlassModeFilterImages = !enable;
      }, false, true);
    }, true);
  }

  /// <summary>
  /// True only when glass is flagged on and the renderer process is still alive, so a renderer that
  /// has exited counts as not running.
  /// </summary>
  private bool IsGlassEffectRunning()
  {
    return IsGlassMode && _rendererManager != null && _rendererManager.IsStillRunning();
  }

  /// <summary>
  /// Refreshes the toolbar's glass button only when the toolbar is open for this very window, then
  /// shows the error, both at ApplicationIdle on the UI thread.
  /// </summary>
  private void OnGlassRequestFailure(string errorMessage)
  {
    RunInUiThread(() =>
    {
      if (WindowManager.ToolBarMenu.IsShown && WindowManager.ToolBarMenu.Hwnd == Hwnd)
      {
        WindowManager.ToolBarMenu.UpdateGlassButtonUI();
      }
      App.ToastManager.ShowError(Tx.T("Operation failed_ Error") + " " + errorMessage);
    }, false, 1000, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
  }

  /// <summary>
  /// Shared pattern of the glass setters: when the effect is not running, the value is stored and
  /// EnableGlassMode uses it at start. Otherwise the value is sent to the live renderer and stored
  /// only if the renderer accepts it.
  /// </summary>
  public void GlassSetBlur(int level)
  {
    EnsureRunNotInUiThread(() =>
    {
      if (!IsGlassEffectRunning())
      {
        GlassBlurLevel = level;
        EnableGlassMode(null, null, false, true);
      }
      else
      {
        if (_rendererManager.SetBlurLevel(level))
        {
          GlassBlurLevel = level;
        }
        else
        {
          OnGlassRequestFailure(Tx.T("Failed to set blur level"));
        }
      }
    }, false);
  }

  public void GlassSetBrightness(double level)
  {
    EnsureRunNotInUiThread(() =>
    {
      if (!IsGlassEffectRunning())
      {
        GlassBrightnessLevel = level;
        EnableGlassMode(null, null, false, true);
      }
      else
      {
        if (_rendererManager.SetBrightnessLevel(level))
        {
          GlassBrightnessLevel = level;
        }
        else
        {
          OnGlassRequestFailure(Tx.T("Failed to set brightness level"));
        }
      }
    }, false);
  }
    
  /// <summary>
  /// The background level reaches the renderer through its SetOpacityLevel call, not through the
  /// window's own alpha.
  /// </summary>
  public void GlassSetBackground(double level)
  {
    EnsureRunNotInUiThread(() =>
    {
      if (!IsGlassEffectRunning())
      {
        GlassBackgroundLevel = level;
        EnableGlassMode(null, null, false, true);
      }
      else
      {
        if (_rendererManager.SetOpacityLevel(level))
        {
          GlassBackgroundLevel = level;
        }
        else
        {
          OnGlassRequestFailure(Tx.T("Failed to set opacity level"));
        }
      }
    }, false);
  }

  public void GlassSetDarkBackground(bool enable)
  {
    EnsureRunNotInUiThread(() =>
    {
      if (!IsGlassEffectRunning())
      {
        GlassIsDarkBackground = enable;
        EnableGlassMode(null, null, false, true);
      }
      else
      {
        if (_rendererManager.SetDarkBackground(enable))
        {
          GlassIsDarkBackground = enable;
        }
        else
        {
          OnGlassRequestFailure(Tx.T("Failed to enable dark background mode"));
        }
      }
    }, false);
  }
    
  public void GlassSetImageLevel(double level)
  {
    EnsureRunNotInUiThread(() =>
    {
      if (!IsGlassEffectRunning())
      {
        GlassImagesLevel = level;
        EnableGlassMode(null, null, false, true);
      }
      else
      {
        if (_rendererManager.SetImagesLevel(level))
        {
          GlassImagesLevel = level;
        }
        else
        {
          OnGlassRequestFailure(Tx.T("Failed to configure opacity level for images"));
        }
      }
    }, false);
  }

  /// <summary>
  /// The text level is sent as the renderer's extra text brightness.
  /// </summary>
  public void GlassSetTextLevel(double level)
  {
    EnsureRunNotInUiThread(() =>
    {
      if (!IsGlassEffectRunning())
      {
        GlassTextsLevel = level;
        EnableGlassMode(null, null, false, true);
      }
      else
      {
        if (_rendererManager.SetExtraTextBrightness(level))
        {
          GlassTextsLevel = level;
        }
        else
        {
          OnGlassRequestFailure(Tx.T("Failed to configure opacity level for texts"));
        }
      }
    }, false);
  }

  /// <summary>
  /// Shrink boxes ignore the request. A shrunk window is closed through its manager. Otherwise
  /// WM_CLOSE is sent, which asks the window to close the same way its close button would.
  /// </summary>
  public void CloseWindow()
  {
    if (ShrinkParentWindow != null) // shrink shadow window
    {
      return;
    }
        
    if (IsShrinkMode)
    {
      ShrinkManagerItem?.CloseWindow();
    }
    else
    {
      SendMessage(Hwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
    }
  }

  /// <summary>
  /// A shrunk window's original is hidden, so the request goes to the manager's Stop instead of
  /// ShowWindow.
  /// </summary>
  public void MinimizeWindow()
  {
    if (ShrinkParentWindow != null) // shrink shadow window
    {
      return;
    }
        
    if (IsShrinkMode)
    {
      ShrinkManagerItem?.Stop(true, true);
    }
    else
    {
      ShowWindow(Hwnd, SW_MINIMIZE);
    }
  }
    
  public void OnToolbarShownEvent()
  {
    if (ShrinkParentWindow != null)
    {
      // Make the toolbar the foreground window to prevent taskbar buttons
      // from showing while the toolbar is shown
      SetForegroundWindow(WindowManager.ToolBarMenu.Hwnd);
    }
  }

  /// <summary>
  /// Requires activation. Autosave is switched off while the fields are written and switched back
  /// on before a single explicit add or save. IsSetTopMode is stored even when the window was
  /// topmost on its own, and the shrink options only when a manager exists.
  /// </summary>
  public void SaveWindowConfig()
  {
    if (!App.ActivationManager.IsActivated)
    {
      YesNoDialog.ShowNotActivatedYesNoDialog();
      return;
    }
        
    Settings.DisableAutoSave();

    // Save current status to configuration
    WindowSettings.FeaturesSettings.SetTop.Enable = IsSetTopMode;

    WindowSettings.FeaturesSettings.DarkMode.Enable = IsDarkMode;
    WindowSettings.FeaturesSettings.DarkMode.AutoDisable = DarkModeAutoDisable;
    WindowSettings.FeaturesSettings.DarkMode.FilterImages = DarkModeFilterImages;

    WindowSettings.FeaturesSettings.GlassMode.Enable = IsGlassMode;
    WindowSettings.FeaturesSettings.GlassMode.BackgroundLevel = GlassBackgroundLevel;
    WindowSettings.FeaturesSettings.GlassMode.BlurLevel = GlassBlurLevel;
    WindowSettings.FeaturesSettings.GlassMode.BrightnessLevel = GlassBrightnessLevel;
    WindowSettings.FeaturesSettings.GlassMode.DarkBackground = GlassIsDarkBackground;
    WindowSettings.FeaturesSettings.GlassMode.ImagesLevel = GlassImagesLevel;
    WindowSettings.FeaturesSettings.GlassMode.TextsLevel = GlassTextsLevel;
    WindowSettings.FeaturesSettings.GlassMode.FilterImages = GlassModeFilterImages;

    if (ShrinkManagerItem != null)
    {
      WindowSettings.FeaturesSettings.ShrinkMode.KeepResizeRatio = ShrinkManagerItem.KeepResizeRatio;
      WindowSettings.FeaturesSettings.ShrinkMode.EnableLivePreview = ShrinkManagerItem.IsLivePreviewMode;
    }

    WindowSettings.FeaturesSettings.Opacity.Enable = IsOpacityMode;
    WindowSettings.FeaturesSettings.Opacity.OpacityLevel = OpacityLevel;
    WindowSettings.FeaturesSettings.Opacity.EnableClickThrough = IsClickThrough;

    Settings.EnableAutoSave();

    // A new entry is added to the settings; an existing one is already the same object as
    // WindowSettings, so saving is enough.
    if (Settings.Values.GetWindowSettings(ProcessName) == null)
    {
      Settings.Values.AddWindowSettings(WindowSettings);
    }
    else
    {
      Settings.Save();
    }

    HaveSpecificSettings = true;
    App.ToastManager.Show(NotificationType.Information, Tx.T("Configuration saved"),
      string.Format(Tx.T("Configuration saved for window X"), GetTitleWithProcessName()));
  }

  /// <summary>
  /// Removes the saved entry and reloads the global values. Features that are already running stay
  /// on, because ReloadSettings only ever enables them.
  /// </summary>
  public void DeleteWindowConfig()
  {
    if (!HaveSpecificSettings)
      return;

    Settings.Values.DeleteWindowSettings(ProcessName);
    HaveSpecificSettings = false;
    ReloadSettings();

    App.ToastManager.Show(NotificationType.Information, Tx.T("Configuration deleted"),
      string.Format(Tx.T("Configuration deleted for window X"), GetTitleWithProcessName()));
  }

  /// <summary>
  /// Registers the settings object only when it is missing, without copying the window's current
  /// state into it.
  /// </summary>
  public void SaveSettings()
  {
    if (Settings.Values.GetWindowSettings(ProcessName) == null) // if no settings, add the settings
    {
      Settings.Values.AddWindowSettings(WindowSettings);
    }
  }

  public string GetTitleWithProcessName()
  {
    var title = GetWindowText(Hwnd);

    return $"\"{title}\" ({ProcessName})";
  }

  public string GetTitle()
  {
    return GetWindowText(Hwnd);
  }

  /// <summary>
  /// Returns the package full name for packaged apps and the process name otherwise; anchors are
  /// grouped by this value.
  /// </summary>
  private string GetProgramId()
  {
    if (programId != null)
      return programId;

    if (UwPackage == null)
      return ProcessName;

    return UwPackage.FullName;
  }

  /// <summary>
  /// Shrink boxes have no process and get null. The packaged-app icon is tried first and the
  /// process icon is the fallback; the result, even null, is cached.
  /// </summary>
  private System.Drawing.Icon GetWindowIcon()
  {
    if (windowIconLoaded)
      return windowIcon;

    windowIconLoaded = true;
    if (process == null)
      return null;

    windowIcon = GetIconFromUwpApp(UwPackage);
    if (windowIcon != null)
      return windowIcon;

    windowIcon = GetProcessIcon(process);
    return windowIcon;
  }

  /// <summary>
  /// One-shot: runs the check without scheduling another, then stops the timer.
  /// </summary>
  void HandleFutureUpdateIsSnappedProperty(object sender, EventArgs e)
  {
    UpdateIsSnappedProperty(snappedPropertySnappedAction, false);
    snappedPropertyTimer.Stop();
  }

  /// <summary>
  /// When the timer is idle, the callback is stored and the countdown starts; a further call during
  /// the countdown only restarts it and keeps the first callback. For example, moves at 0, 200 and
  /// 400 ms lead to a single check at about 900 ms.
  /// </summary>
  private void SetFutureUpdateIsSnappedProperty(Action onSnapped = null)
  {
    if (!snappedPropertyTimer.IsEnabled)
    {
      snappedPropertySnappedAction = onSnapped;
      snappedPropertyTimer.Start();
    }
    else
    {
      snappedPropertyTimer.Stop();
      snappedPropertyTimer.Start();
    }
  }

  /// <summary>
  /// The checks run from fastest to slowest. Maximized means not snapped. A rect strictly inside
  /// the work area means not snapped, measured on the window rect at 96 DPI and on the DWM rect
  /// otherwise. If reading the rect or the placement fails, IsSnapped keeps its old value.
  /// </summary>
  private void UpdateIsSnappedProperty(Action onSnapped = null, bool setFutureUpdate = true)
  {
    if ((WindowStyle & WS_MAXIMIZE) != 0)
    {
      IsSnapped = false;
      if (setFutureUpdate)
      {
        SetFutureUpdateIsSnappedProperty(onSnapped);
      }
      return;
    }

    // Very fast check. It works for all cases in Windows 10 (100% DPI); Some cases in Windows 11 (100% DPI); No case at all for >100% DPI
    if (Helpers.WpfHelpers.Dpi == 96)
    {
      if (
        X > MonitorInfo.rcWork.Left &&
        Y > MonitorInfo.rcWork.Top &&
        X + XSize < MonitorInfo.rcWork.Right &&
        Y + YSize < MonitorInfo.rcWork.Bottom)
      {
        IsSnapped = false;
        if (setFutureUpdate)
        {
          SetFutureUpdateIsSnappedProperty(onSnapped);
        }
        return;
      }
    }
    else // >100% DPI
    {
      // This part works for all cases without or with any DPI change at all. But it is slower that previous check because it needs a call to
      // system methods. So, use it if previous check does not cover the case.
      var rectWithBorders = default(RECT);
      if (
        DwmGetWindowRect(Hwnd, ref rectWithBorders) &&
        rectWithBorders.Left > MonitorInfo.rcWork.Left &&
        rectWithBorders.Top > MonitorInfo.rcWork.Top &&
        rectWithBorders.Right < MonitorInfo.rcWork.Right &&
        rectWithBorders.Bottom < MonitorInfo.rcWork.Bottom)
      {
        IsSnapped = false;
        if (setFutureUpdate)
        {
          SetFutureUpdateIsSnappedProperty(onSnapped);
        }
        return;
      }
    }

    // Below part works for all cases in any DPI and OS version. But slower because it needs multiple calls to system methods.
    // Fortunately it needs to be called in limited cases
    var rectWithoutBorders = default(RECT);
    if (!GetWindowRect(Hwnd, ref rectWithoutBorders))
    {
      return;
    }

    var winPla = default(WINDOWPLACEMENT);
    if (!GetWindowPlacement(Hwnd, ref winPla))
    {
      return;
    }

    // Snapped means the current rect differs from the restore position. For example, a normal
    // position of 100,100 at 800x600 against a current 0,0 at 960x1040 reports snapped.
    IsSnapped =
      winPla.NormalPosition.Left != rectWithoutBorders.Left ||
      winPla.NormalPosition.Top != rectWithoutBorders.Top ||
      winPla.NormalPosition.Right - winPla.NormalPosition.Left != rectWithoutBorders.Right - rectWithoutBorders.Left ||
      winPla.NormalPosition.Bottom - winPla.NormalPosition.Top != rectWithoutBorders.Bottom - rectWithoutBorders.Top;
    if (!IsSnapped)
    {
      if (setFutureUpdate)
      {
        SetFutureUpdateIsSnappedProperty(onSnapped);
      }
    }
    else if (!setFutureUpdate && onSnapped != null)
    {
      onSnapped();
    }
  }

  private void UpdateCaptionButtonsInfo()
  {
    UpdateTitlebarMinimizeButtonHeightProperty();
  }

  private void UpdateCaptionButtonsSysMetrics()
  {
    // Based on SM_CXSIZE at the window's DPI, scaled by a fixed factor; for example, a metric of
    // 36 gives 45.36.
    CaptionButtonDefaultWidth = GetSystemMetricsForDpi(SM_CXSIZE, (uint)GetDpiForWindow(Hwnd)) * 1.26;
  }

  /// <summary>
  /// Four sources are tried in order, and the first positive height wins: the DWM caption-button
  /// bounds, the rect at index 2 of the extended title-bar info, the title-bar height, and finally
  /// the system caption height for the window's DPI.
  /// </summary>
  private void UpdateTitlebarMinimizeButtonHeightProperty()
  {
    var rect = default(RECT);
    int r;
    if (DwmGetWindowTitlebarCaptionButtonBounds(Hwnd, ref rect))
    {
      r = rect.Bottom - rect.Top;
      if (r > 0)
      {
        TitleBarMinimizeButtonHeight = r;
        return;
      }
    }

    var rectTmp = GetTitleBarInfoEx(Hwnd).rgrect[2];
    r = rectTmp.Bottom - rectTmp.Top;
    if (r > 0)
    {
      TitleBarMinimizeButtonHeight = r;
      return;
    }

    var titleInfo = default(TITLEBARINFO);
    if (GetTitleBarInfo(Hwnd, ref titleInfo))
    {
      r = titleInfo.rcTitleBar.Bottom - titleInfo.rcTitleBar.Top;
      if (r > 0)
      {
        TitleBarMinimizeButtonHeight = r;
        return;
      }
    }

    // From here, fallback
    var dpi = GetDpiForWindow(Hwnd);
    TitleBarMinimizeButtonHeight = GetSystemMetricsForDpi(SM_CYCAPTION, (uint)dpi);
  }

  /// <summary>
  /// Once set to true, the flag is never cleared here. A style hint settles it at once for standard
  /// title bars, and for custom title bars when the cursor is over the button. Otherwise each child
  /// handle gets a single geometric probe.
  /// </summary>
  public void UpdateHaveVisibleMinimizeButtonProperty(IntPtr childWinAtPoint)
  {
    if (childWinAtPoint == IntPtr.Zero)
      return;

    if (HaveVisibleMinimizeButton)
    {
      return;
    }
    
    bool hintFromWindowStyle = MayHaveVisibleMinimizeButton(childWinAtPoint);
    if (hintFromWindowStyle)
    {
      if (!IsCustomTitlebar)
      {
        HaveVisibleMinimizeButton = true;
        return;
      }
      if (IsMouseAboveMinimizeButton())
      {
        HaveVisibleMinimizeButton = true;
        return;
      }
    }

    // This cases should be checked only once per window because depends on window coordinates and size (unless it changes)
    if (updateHasVisibleMinBtn_checkedHwnds.Contains(childWinAtPoint))
      return;

    // Window title bar case
    var rectTmp = default(RECT);
    var rectGotten = DwmGetWindowRect(childWinAtPoint, ref rectTmp);
    if (!rectGotten)
    {
      rectGotten = GetWindowRect(childWinAtPoint, ref rectTmp);
    }
    if (rectGotten)
    {
      var dpi = GetDpiForWindow(Hwnd);
      // For example, a metric of 36 gives a width of 122.4; with a right edge of 1000, a top of 50
      // and a button height of 30, the first probe point is (877, 80).
      var buttonWidth = GetSystemMetricsForDpi(SM_CXSIZE, (uint)dpi) * 3.4;
      var topSpace = TitleBarMinimizeButtonHeight;
      var xMinimizeButtonPointOnCaptionButtons = new POINT((int)(rectTmp.Right - buttonWidth), (int)(rectTmp.Top + topSpace));

      var probableWindow = childWinAtPoint;
      var probableWindowTest = WindowFromPoint(xMinimizeButtonPointOnCaptionButtons);
      // If the probe point lands on a different window inside the same top-level window, that
      // window is tested instead, since it may be the one drawing the caption buttons.
      if (probableWindowTest != IntPtr.Zero && probableWindowTest != childWinAtPoint)
      {
        if (GetAncestor(probableWindowTest, GA_ROOT) == Hwnd)
        {
          probableWindow = probableWindowTest;
        }
      }

      // Because && binds tighter than ||, the hit-test runs when the probe stayed on the original
      // child and that child had the style hint, or when the probed window has the hint itself.
      if (probableWindow == childWinAtPoint && hintFromWindowStyle || MayHaveVisibleMinimizeButton(probableWindow))
      {
        if (SendMessage(probableWindow, WM_NCHITTEST, IntPtr.Zero, MAKELPARAM((int)(rectTmp.Right - buttonWidth), (int)(rectTmp.Top + topSpace))) == HTMINBUTTON)
        {
          HaveVisibleMinimizeButton = true;
          return;
        }
      }

      // The same probe is repeated mirrored from the left edge, for title bars that put their
      // buttons on the left.
      probableWindow = childWinAtPoint;
      xMinimizeButtonPointOnCaptionButtons.X = (int)(rectTmp.Left + buttonWidth);
      xMinimizeButtonPointOnCaptionButtons.Y = (int)(rectTmp.Top + topSpace);
      probableWindowTest = WindowFromPoint(xMinimizeButtonPointOnCaptionButtons);
      if (probableWindowTest != IntPtr.Zero && probableWindowTest != childWinAtPoint)
      {
        if (GetAncestor(probableWindowTest, GA_ROOT) == Hwnd)
        {
          probableWindow = probableWindowTest;
        }
      }

      if (probableWindow == childWinAtPoint && hintFromWindowStyle || MayHaveVisibleMinimizeButton(probableWindow))
      {
        if (SendMessage(probableWindow, WM_NCHITTEST, IntPtr.Zero, MAKELPARAM(xMinimizeButtonPointOnCaptionButtons.X, xMinimizeButtonPointOnCaptionButtons.Y)) == HTMINBUTTON)
        {
          HaveVisibleMinimizeButton = true;
          return;
        }
      }

      // The scan region is cut to one button height at the right end of the rect. For example,
      // with height 30 and x from 877 to 1000, up to 31 by 124 hit-tests run on a worker thread.
      if (rectTmp.Bottom - rectTmp.Top > TitleBarMinimizeButtonHeight)
      {
        rectTmp.Bottom = rectTmp.Top + (int)TitleBarMinimizeButtonHeight;
      }

      var xStart = (int)(rectTmp.Right - buttonWidth);
      if (xStart < rectTmp.Left)
        xStart = rectTmp.Left;
          
      if (hintFromWindowStyle)
      {
        RunInNonUiThread(() =>
        {
          for (var y = rectTmp.Top; y <= rectTmp.Bottom; y++)
          {
            for (var x = xStart; x <= rectTmp.Right; x++)
            {
              if (SendMessage(childWinAtPoint, WM_NCHITTEST, IntPtr.Zero, MAKELPARAM(x, y)) == HTMINBUTTON)
              {
                HaveVisibleMinimizeButton = true;
                return;
              }
            }
          }
        }, true);
      }
    }

    // The handle is marked as checked right after the scan is queued, whatever its result, so the
    // scan is never repeated for this handle.
    updateHasVisibleMinBtn_checkedHwnds.Add(childWinAtPoint);
  }

  private bool GetIsRoundedCorners()
  {
    if (isRoundedCorners == null)
    {
      // Always false before Windows 11; otherwise the window's corner style decides.
      isRoundedCorners = WindowManager.IsWindows11OrLater && IsWindowHaveRoundedCornersStyle(Hwnd);
    }
    return isRoundedCorners.Value;
  }

  private bool GetIsCustomTitlebar()
  {
    isCustomTitlebar ??= Win32Wrapper.IsCustomTitlebar(Hwnd);
    return isCustomTitlebar == true;
  }

  private bool GetOpacitySupported()
  {
    if (opacitySupported == null)
    {
      if (ClassName == "iTunes")
      {
        opacitySupported = false; // WS_EX_LAYERED is conflicting with direct3d graphics for windows inside iTunes window
      }
      else
      {
        opacitySupported = true;
      }
    }
    return opacitySupported.Value;
  }

  /// <summary>
  /// The lookup runs once. Exceptions are swallowed and a process id of zero or less also leaves
  /// null, and the guard is set after the attempt, so failures are not retried.
  /// </summary>
  private Helpers.PackageHelper.AppxPackage GetUwpPackage()
  {
    if (getUwpPackageCalled)
      return uwpPackage;

    try
    {
      var processId = GetActualUwpProcessFromWindow(Hwnd);
      if (processId > 0)
      {
        uwpPackage = Helpers.PackageHelper.AppxPackage.FromProcess(processId);
      }
    }
    catch (Exception)
    {
    }

    getUwpPackageCalled = true;
    return uwpPackage;
  }

  /// <summary>
  /// Only the glass renderer is watched. The retry is forced, because glass is still flagged on,
  /// and keeps the crash count instead of resetting it. Once the limit is reached, the window's
  /// alpha is restored, glass is flagged off and the count goes back to zero.
  /// </summary>
  public void HandleFailuresEvents()
  {
    if (IsGlassMode && _rendererManager != null && !_rendererManager.IsStillRunning())
    {
      RendererCrashCount++;
      if (RendererCrashCount < RENDERER_MANAGER_CRASH_LIMIT)
      {
        // Retry
        EnableGlassMode(null, null, true, false);
      }
      else
      {
        log.Error("RendererManager crashed {0} times. Disabling glass mode feature", RENDERER_MANAGER_CRASH_LIMIT);

        if (GetWindowOpacity(Hwnd) != OpacityLevel)
        {
          log.Warn("The opacity level was not restored. Restoring");
          SetWindowOpacity(Hwnd, OpacityLevel);
        }

        IsGlassMode = false;
        RendererCrashCount = 0;
        App.ToastManager.ShowError($"Failed to restart dark mode effect more than {RENDERER_MANAGER_CRASH_LIMIT} times.");
      }
    }
  }

  /// <summary>
  /// Called repeatedly to keep a visible border above its window after z-order changes.
  /// </summary>
  public void ProcessHighlighterFeature()
  {
    var hlBox = highlighterBox;
    if (hlBox != null && hlBox.IsVisible)
    {
      UpdateHigherZPos();
    }
  }

  /// <summary>
  /// Used only when anchors show just the icon and duplicate titles are enabled.
  /// VisibleAnchorsPerProcess lists, per program id, the windows whose anchors are shown. As soon
  /// as a second anchor of the same program appears, every listed anchor shows its title.
  /// </summary>
  public void ProcessAnchorTextVisibilityForDuplicateIcons()
  {
    if (AnchorItem == null)
      return;

    if (!Settings.Values.Features.Anchor.ShowOnlyWindowIcon || !Settings.Values.Features.Anchor.ShowTitleForDuplicateIcons)
      return;

    if (AnchorItem.IsShown)
    {
      if (!WindowManager.VisibleAnchorsPerProcess.ContainsKey(ProgramId))
      {
        // The first visible anchor of a program gets a one-entry list and shows no title.
        WindowManager.VisibleAnchorsPerProcess[ProgramId] = [this];
      }
      else
      {
        var otherVisibleAnchorsPerSameProcess = WindowManager.VisibleAnchorsPerProcess[ProgramId];

        if (otherVisibleAnchorsPerSameProcess.Contains(this))
          return;

        otherVisibleAnchorsPerSameProcess.Add(this);

        foreach (var w in otherVisibleAnchorsPerSameProcess)
        {
          if (w.AnchorItem != null)
          {
            w.AnchorItem.MainControl.ShowTextAnywayAfterMouseLeave = true;
            w.AnchorItem.AnimateShowText();
          }
        }
      }
    }
    else
    {
      // On hide, this anchor stops forcing its title. When a single anchor of the program remains,
      // its title is hidden; an empty list is removed from the registry.
      AnchorItem.MainControl.ShowTextAnywayAfterMouseLeave = false;

      if (!WindowManager.VisibleAnchorsPerProcess.ContainsKey(ProgramId))
        return;

      var otherVisibleAnchorsPerSameProcess = WindowManager.VisibleAnchorsPerProcess[ProgramId];

      if (otherVisibleAnchorsPerSameProcess.Contains(this))
      {
        otherVisibleAnchorsPerSameProcess.Remove(AnchorItem.WindowItem);
      }

      if (otherVisibleAnchorsPerSameProcess.Count == 1) // True is mostly
      {
        otherVisibleAnchorsPerSameProcess.FirstOrDefault()?.AnchorItem.AnimateHideText(false);
      }
      else if (otherVisibleAnchorsPerSameProcess.Count <= 0)
      {
        WindowManager.VisibleAnchorsPerProcess.Remove(ProgramId);
      }
    }
  }

  /// <summary>
  /// anchorCount counts the anchors shown so far during the current pass over all windows, and it
  /// grows only when this window's anchor is shown. An AnchorMaxCount of 0 means no limit; for
  /// example, a limit of 3 with anchorCount 3 hides the anchor because 3 + 1 &gt; 3.
  /// </summary>
  public void ProcessAnchorVisibility(ref int anchorCount)
  {
    if (ShrinkParentWindow != null)
    {
      return;
    }
    
    if (!IsOnCurrentVirtualDesktop ||
        Settings.Values.Features.Anchor.AnchorMaxCount != 0 && anchorCount + 1 > Settings.Values.Features.Anchor.AnchorMaxCount ||
        !(IsCovered && !IsShrinkMode) ||
        IsWindowMinimized(Hwnd) ||
        WindowManager.IsAnchorsHiddenMode)
    {
      // Do not show this window icon

      // If the anchor icon was shown then hide it
      if (AnchorItem != null && AnchorItem.IsShown)
      {
        // The anchor leaves auto-move at once, on the calling thread, before the hide runs on the
        // UI thread.
        if (WindowManager.AutoMoveManager != null)
        {
          WindowManager.AutoMoveManager.DeleteMovingElement(AnchorItem);
          WindowManager.AutoMoveManager.DeleteNonMovingElement(AnchorItem.NativeHwnd);
        }

        RunInUiThread(() =>
        {
          if (AnchorItem != null && AnchorItem.IsShown)
          {
            if (!WindowManager.IsAnchorsHiddenMode) // Keep last known coordinates
            {
              AnchorItem.ScreenElement = null;
            }

            AnchorItem.Hide();
            ProcessAnchorTextVisibilityForDuplicateIcons();
          }
        }, false, 1000, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
      }
    }
    else // Show the window
    {
      // A ref parameter cannot be captured in a lambda, so the count is copied first.
      int anchorCountCached = anchorCount;
      RunInUiThread(() =>
      {
        var showProcessed = false;
        var firstCreated = false;
        if (AnchorItem == null)
        {
          // The anchor window starts at -9999,-9999, away from the visible screen area, until the
          // placement below moves it.
          AnchorItem = new AnchorItem(this)
          {
            Left = -9999,
            Top = -9999
          };
          // When the anchor window closes, for example through DisableAnchorItem's WM_CLOSE, the
          // property is nulled so a later pass creates a new anchor.
          AnchorItem.Closed += (object sender, EventArgs args) =>
          {
            AnchorItem = null;
          };
          firstCreated = true;
        }

        AnchorItem.MainControl.ProcessEmphasis(anchorCountCached, false);

        if (AnchorItem.Visibility != Visibility.Visible)
        {
          showProcessed = true;

          AnchorItem.Show();
          ProcessAnchorTextVisibilityForDuplicateIcons();

        }

        AnchorItem.UpdateText();

        // Placement and auto-move registration run only for an anchor that was just shown; an
        // anchor that was already visible keeps its spot.
        if (!showProcessed)
          return;

        App.Instance.Dispatcher.BeginInvoke(() =>
        {
          // It should be processed after show event to be able to get the AnchorItem actual width and height correctly
          RunInNonUiThread(() =>
          {
            if (AnchorItem == null)
              return;
            
            AnchorItem.UpdateCurrentRect();
            var anchorWidth = AnchorItem.VirtualXSize;
            var anchorHeight = AnchorItem.VirtualYSize;
            int anchorX;
            int anchorY;
            // A new anchor is placed at the preferred side and centred vertically on the window; a
            // reused anchor keeps its last virtual position. For example, the default placement
            // with X 100, XSize 800 and width 64 gives an anchorX of 468.
            if (firstCreated)
            {
              switch (Settings.Values.Features.Anchor.PreferredLocation)
              {
                case PreferredLocation.Left:
                  anchorX = MonitorInfo.rcWork.Left;
                  break;
                case PreferredLocation.Right:
                  anchorX = MonitorInfo.rcWork.Right - anchorWidth;
                  break;
                default:
                  anchorX = X + ((XSize / 2) - (anchorWidth / 2));
                  break;
              }

              anchorY = Y + ((YSize / 2) - (anchorHeight / 2));
            }
            else
            {
              anchorY = AnchorItem.VirtualY;
              anchorX = AnchorItem.VirtualX;
            }

            // Pushes the anchor just below any overlapping visible anchor and starts the scan
            // over, until a full pass finds no overlap. Edges count as inclusive; for example, an
            // anchor at Y 200 with height 50 moves this one to Y 251.
            lock (WindowManager.Windows)
            {
              bool positionChanged;
              do
              {
                positionChanged = false;
                foreach (var w in WindowManager.Windows)
                {
                  if (w == this)
                  {
                    continue;
                  }

                  var anchor = w.AnchorItem;
                  if (anchor == null || !anchor.IsShown)
                  {
                    continue;
                  }

                  anchor.UpdateCurrentRect();

                  if (anchorX <= anchor.VirtualX + anchor.VirtualXSize && anchorX + anchorWidth >= anchor.VirtualX &&
                      anchorY <= anchor.VirtualY + anchor.VirtualYSize && anchorY + anchorHeight >= anchor.VirtualY)
                  {
                    anchorY = anchor.VirtualY + anchor.VirtualYSize + 1; // The coordinates should be virtual
                    positionChanged = true;
                    break;
                  }
                }
              } while (positionChanged);
            }

            // An anchor pushed past the bottom of the work area is pinned so that its lower edge
            // sits at the bottom.
            if (anchorY + anchorHeight > MonitorInfo.rcWork.Bottom)
            {
              anchorY = MonitorInfo.rcWork.Bottom - anchorHeight;
            }

            AnchorItem.VirtualEnsurePositionThreadSafe(anchorX, anchorY);

            // With auto-move on, the moving element is created once and kept in ScreenElement for
            // later re-adds; with auto-move off, the anchor is registered as a fixed element
            // instead.
            WindowManager.LoadAutoMoveManagerIfNeeded();
            if (Settings.Values.Features.Anchor.EnableAutoMove)
            {
              if (AnchorItem.ScreenElement == null)
              {
                // For already created AutoMoveScreenSpaceElement, the non-virtual coordinates will be found and converted to virtual coordinates
                // automatically when the checker thread is started or when ResetMovingElementsRects function is called.
                AnchorItem.ScreenElement = WindowManager.AutoMoveManager.AddMovingElement(AnchorItem, AnchorItem, AnchorItem.NativeHwnd, anchorX, anchorY);
              }
              else
                WindowManager.AutoMoveManager.AddMovingElement(AnchorItem.ScreenElement);
            }
            else
            {
              WindowManager.AutoMoveManager.AddNonMovingElement(AnchorItem.NativeHwnd);
            }
          }, true);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
      }, false, 1000, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
      // The count grows as soon as the show is queued, so later windows in the same pass already
      // see this anchor counted.
      anchorCount++;
    }
  }

  /// <summary>
  /// Not shrunk: a hidden original window is unhidden at most twice while the mouse buttons are up
  /// and the window is not minimized. Shrunk: a live preview the user is interacting with hides the
  /// original again if it became visible, and then the manager processes its pass.
  /// </summary>
  public void ProcessShrinkFeature()
  {
    if (ShrinkStateChanging || ShrinkManagerItem == null)
      return;
        
    if (!IsShrinkMode)
    {
      if (!IsGlassMode && !IsDarkMode &&
          System.Windows.Forms.Control.MouseButtons == System.Windows.Forms.MouseButtons.None && // To avoid toggling item's visibility when window is resizing
          !IsMinimized && // To avoid problems with games and pen games that minimize the window after ALt+Tab and runs directly needing window to be visible without changes
          !ShrinkManagerItem.IsVisibilityRestored()) // To check if original window is hidden for some unknown reason
      {
        // The pre-increment lets attempts 1 and 2 through and skips attempt 3 onward, until
        // UnShrinkWindow or NotifyShrinkEnabled resets the counter.
        if (++shrinkVisibilityRecoverAttempts <= 2) // Allow 2 retries
        {
          ShrinkManagerItem.UnHideOriginalWindow();
        }
      }
    }
    else
    {
      if (ShrinkManagerItem.IsLivePreviewMode &&
          ShrinkManagerItem.IsMouseInteract &&
          ShrinkManagerItem.IsVisibilityRestored())
      {
        ShrinkManagerItem.ReHideOriginalWindow();
      }

      ShrinkManagerItem.Process();
    }
  }

  public void Process()
  {
  }

  public void OnActivationStateChanged()
  {
    ShrinkManagerItem?.OnActivationStateChanged();
        
    // Compared against the global values before ReloadSettings changes anything, to decide whether
    // a running dark effect needs a restart.
    var darkEffectSettingsChanged =
      DarkModeFilterImages != Settings.Values.Features.DarkMode.FilterImages ||
      DarkModeAutoDisable != Settings.Values.Features.DarkMode.AutoDisable;
        
    if (App.ActivationManager.IsActivated)
    {
      ReloadSettings();
      if (IsDarkMode && darkEffectSettingsChanged)
      {
        DisableDarkMode(() => EnableDarkMode(null, null, true));
      }
    }
    else
    {
      // Without activation, the premium dark flags are forced off, a running dark effect restarts
      // without them, glass is switched off and the anchor is closed.
      DarkModeFilterImages = DarkModeAutoDisable = false;
      if (IsDarkMode && darkEffectSettingsChanged)
      {
        DisableDarkMode(() => EnableDarkMode(null, null, true));
      }

      if (IsGlassMode)
      {
        DisableGlassMode(null, true);
      }

      if (AnchorItem != null)
      {
        DisableAnchorItem();
      }
    }
  }

  /// <summary>
  /// While unshrunk, the manager drops its loaded defaults; while shrunk, updated global settings
  /// are applied only when asked to do so now.
  /// </summary>
  public void OnShrinkSettingsChanged(bool reloadSomeSettingsNow)
  {
    if (ShrinkManagerItem == null)
    {
      return;
    }
        
    if (!IsShrinkMode)
    {
      ShrinkManagerItem.UnloadDefaultSettings();
    }
    else if (reloadSomeSettingsNow)
    {
      ShrinkManagerItem.ApplyUpdatedGlobalSettings();
    }
  }

  /// <summary>
  /// Real windows only. A lost shrink box found for this window is restarted, and IsShrinkMode is
  /// set without waiting for the start to finish. ShrinkManagerItem is replaced by the load result,
  /// which may be null.
  /// </summary>
  public void OnWindowAdded()
  {
    if (ShrinkParentWindow == null)
    {
      EnsureRunInUiThread(() =>
      {
        ShrinkManagerItem = ShrinkManagerItem.LoadLostShrinkBox(this);
        if (ShrinkManagerItem != null)
        {
          // A recovered window's opacity state is reset to the global default before the shrink
          // restarts.
          OpacityLevel = Settings.Values.Features.OpacityMode.OpacityLevel;
          IsOpacityMode = false;
          ShrinkManagerItem.Start(null, error =>
          {
            App.ToastManager.ShowError("Failed to recover window " + GetTitleWithProcessName() + ". Error: " + error);
          }, true);
          IsShrinkMode = true;
        }
        // Windows of a process that still has shrink boxes, or that appears in the shrink cache,
        // are centred when they lie too far off-screen; the cache entry is used once and then
        // removed.
        if (!IsShrinkMode && (WindowStyle & WS_MINIMIZE) == 0)
        {
          if (ShrinkManagerItem.IsProcessHaveShrinkBoxes(ProcessName))
          {
            if (ShrinkManagerItem.IsWindowIsTooOffscreen(this))
            {
              CenterWindow(Hwnd, GetDesktopWindow());
            }
          }
          else if (Cache.Values.ShrinkFeature.Processes.Contains(ProcessName))
          {
            if (ShrinkManagerItem.IsWindowIsTooOffscreen(this))
            {
              CenterWindow(Hwnd, GetDesktopWindow());
            }

            Cache.Values.ShrinkFeature.RemoveProcessIfExists(ProcessName);
          }
        }
      });
    }
  }

  /// <summary>
  /// Restores a minimized window or brings a visible one to the foreground. Turning topmost on and
  /// then off lifts it to the top of the z-order without leaving it topmost unless it already was.
  /// Finally an activation message is sent.
  /// </summary>
  public void PickWindow()
  {
    lock (WindowManager.Windows)
    {
      if (IsWindowMinimized(Hwnd))
      {
        ShowWindow(Hwnd, SW_RESTORE);
      }
      else
      {
        SetForegroundWindow(Hwnd);
      }

      // Bring to top
      SetWindowOnTop(Hwnd, true);

      if (!IsSetTopMode)
      {
        SetWindowOnTop(Hwnd, false);
      }

      SendMessage(Hwnd, WM_ACTIVATE, new IntPtr(1), IntPtr.Zero);
    }
  }

  /// <summary>
  /// Starts from this window's area and subtracts an overlap estimate for each earlier window that
  /// holds at least one of its corners. For example, a 100x100 window at 0,0 loses 5000 to a window
  /// at 0,50 and another 5000 to one at 0,-50, which reaches 0 and marks it covered.
  /// </summary>
  public void UpdateIsCoveredProperty()
  {
    var area = XSize * YSize;
    for (var i = Index - 1; i >= 0; i--)
    {
      var secondWindow = WindowManager.Windows[i];
      bool IsPointInSecondWindow(int x, int y)
      {
        return x >= secondWindow.X && x <= secondWindow.X + secondWindow.XSize && y >= secondWindow.Y && y <= secondWindow.Y + secondWindow.YSize;
      }
      // Minimized, shrunk, or off-desktop windows cannot cover anything, and windows containing
      // none of this window's corners are skipped.
      if (secondWindow.IsOnCurrentVirtualDesktop && !secondWindow.IsMinimized && !secondWindow.IsShrinkMode)
      {
        var cornerLeftTop = IsPointInSecondWindow(X, Y);
        var cornerRightTop = IsPointInSecondWindow(X + XSize, Y);
        var cornerLeftBottom = IsPointInSecondWindow(X, Y + YSize);
        var cornerRightBottom = IsPointInSecondWindow(X + XSize, Y + YSize);

        int areaToMinus;
        if (cornerLeftTop && cornerRightTop && cornerLeftBottom && cornerRightBottom) // All windows borders are in-side/over the second window, for sure a part on the other-side cover is over
        {
          areaToMinus = secondWindow.XSize * secondWindow.YSize; // The second window will cover this window totally
        }
        else if (cornerLeftTop && cornerRightTop)
        {
          areaToMinus = secondWindow.XSize * (secondWindow.Y + secondWindow.YSize - Y);
        }
        else if (cornerLeftBottom && cornerRightBottom)
        {
          areaToMinus = secondWindow.XSize * (Y + YSize - secondWindow.Y);
        }
        else if (cornerLeftTop && cornerLeftBottom)
        {
          areaToMinus = secondWindow.YSize * (secondWindow.X + secondWindow.XSize - X);
        }
        else if (cornerRightTop && cornerRightBottom)
        {
          areaToMinus = secondWindow.YSize * (X + XSize - secondWindow.X);
        }
        else if (cornerLeftTop)
        {
          areaToMinus = (secondWindow.X + secondWindow.XSize - X) * (secondWindow.Y + secondWindow.YSize - Y);
        }
        else if (cornerRightTop)
        {
          areaToMinus = (X + XSize - secondWindow.X) * (secondWindow.Y + secondWindow.YSize - Y);
        }
        else if (cornerLeftBottom)
        {
          areaToMinus = (secondWindow.X + secondWindow.XSize - X) * (Y + YSize - secondWindow.Y);
        }
        else if (cornerRightBottom)
        {
          areaToMinus = (X + XSize - secondWindow.X) * (Y + YSize - secondWindow.Y);
        }
        else continue;

        area -= areaToMinus;
        if (area <= 0)
        {
          IsCovered = true;
          return;
        }
      }
    }
    IsCovered = false;
  }

  /// <summary>
  /// The moving element is dropped before the pick action, so auto-move does not drag the anchor
  /// meanwhile. After the z-order refresh, the anchor is hidden on the UI thread and its
  /// ScreenElement cleared, so the next show registers it fresh.
  /// </summary>
  public void OnWindowClickedFromAnchor(Action pickAction)
  {
    if (WindowManager.AutoMoveManager != null)
    {
      WindowManager.AutoMoveManager.DeleteMovingElement(AnchorItem); // Keep using the same hwnd to reduce windows creation effects
    }

    pickAction();

    WindowManager.OnWindowsZOrderChanged();
    WindowManager.EnsureAllTopElementsOnTop();

    EnsureRunInUiThread(() =>
    {
      if (AnchorItem != null)
      {
        if (WindowManager.AutoMoveManager != null)
        {
          WindowManager.AutoMoveManager.DeleteMovingElement(AnchorItem);
          WindowManager.AutoMoveManager.DeleteNonMovingElement(AnchorItem.NativeHwnd);
        }
        AnchorItem.ScreenElement = null;
        AnchorItem?.Hide();
        ProcessAnchorTextVisibilityForDuplicateIcons();
      }
    });
  }

  public bool IsShowingAnchor()
  {
    return AnchorItem != null && AnchorItem.Visibility == Visibility.Visible;
  }

  /// <summary>
  /// Removes this window from the duplicate-title registry, dropping a program entry left empty,
  /// and from auto-move, then closes the anchor window; its Closed handler nulls AnchorItem.
  /// </summary>
  public void DisableAnchorItem()
  {
    if (AnchorItem == null)
      return;
    
    if (WindowManager.VisibleAnchorsPerProcess.ContainsKey(ProgramId))
    {
      var otherVisibleAnchorsPerSameProcess = WindowManager.VisibleAnchorsPerProcess[ProgramId];

      if (otherVisibleAnchorsPerSameProcess.Contains(this))
      {
        otherVisibleAnchorsPerSameProcess.Remove(this);
      }
      if (!otherVisibleAnchorsPerSameProcess.Any())
      {
        WindowManager.VisibleAnchorsPerProcess.Remove(ProgramId);
      }
    }
    if (WindowManager.AutoMoveManager != null)
    {
      WindowManager.AutoMoveManager.DeleteMovingElement(AnchorItem);
    }
    SendMessage(AnchorItem.NativeHwnd, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
  }

  /// <summary>
  /// Hides the anchor but keeps its window and ScreenElement, so a later show can reuse them.
  /// </summary>
  public void HideAnchorItem()
  {
    if (AnchorItem == null)
      return;

    if (WindowManager.AutoMoveManager != null)
    {
      WindowManager.AutoMoveManager.DeleteMovingElement(AnchorItem);
    }
    if (AnchorItem.IsShown)
    {
      EnsureRunInUiThread(AnchorItem.Hide);
    }
  }

  /// <summary>
  /// Assumes AutoMoveManager already exists; the anchor moves from the moving to the fixed element
  /// list.
  /// </summary>
  public void OnAnchorAutoMoveDisabled()
  {
    if (AnchorItem == null)
      return;

    WindowManager.AutoMoveManager.DeleteMovingElement(AnchorItem);
    WindowManager.AutoMoveManager.AddNonMovingElement(AnchorItem.NativeHwnd);
  }

  /// <summary>
  /// The centred position is computed on the calling thread, for example X 100, XSize 800 and an
  /// actual width of 64 give anchorX 468. The element is added on the UI thread only if auto-move
  /// is still enabled by then.
  /// </summary>
  public void OnAnchorAutoMoveEnabled()
  {
    if (AnchorItem == null)
      return;

    WindowManager.LoadAutoMoveManagerIfNeeded();
    
    WindowManager.AutoMoveManager.DeleteNonMovingElement(AnchorItem.NativeHwnd);
    var anchorX = (int)(X + XSize / 2 - AnchorItem.ActualWidth / 2);
    var anchorY = (int)(Y + YSize / 2 - AnchorItem.ActualHeight / 2);

    EnsureRunInUiThread(() =>
    {
      if (AnchorItem == null)
        return;
      
      if (Settings.Values.Features.Anchor.EnableAutoMove)
      {
        AnchorItem.ScreenElement = WindowManager.AutoMoveManager.AddMovingElement(AnchorItem, AnchorItem, AnchorItem.NativeHwnd, anchorX, anchorY);
      }
    });
  }

  /// <summary>
  /// Skipped for minimized windows; the metrics are computed on a later restore or style change.
  /// </summary>
  public void OnShowOnMinimizeButtonEnabled()
  {
    if (IsMinimized)
      return;

    UpdateCaptionButtonsInfo();
    UpdateCaptionButtonsSysMetrics();
  }

  /// <summary>
  /// Uses the centre of the stored geometry. If no monitor is found, MonitorInfo keeps its previous
  /// contents, and a failed GetMonitorInfo is ignored the same way.
  /// </summary>
  public void RefreshMonitorInfo()
  {
    Monitor = MonitorFromPoint(new POINT(X + (XSize / 2), Y + (YSize / 2)), MonitorOptions.MONITOR_DEFAULTTONEAREST);
    if (Monitor == IntPtr.Zero)
    {
      return;
    }

    _ = GetMonitorInfo(Monitor, MonitorInfo);
  }
}
