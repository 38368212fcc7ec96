/*
 * Wraps Win32, DWM and shell calls as static helpers over the native declarations in Win32Native.
 * Style helpers read the style or
 * extended style, change bits and write the whole value back, and the opacity, fade, topmost,
 * enable and tool-window helpers all go through that read-modify-write path. Geometry helpers feed
 * each other: window rectangles go into CalculateCenter, GetAllMonitors feeds
 * CalculateWindowNonOffScreenSpace, and the
 * primary monitor's info drives GetTaskbarEdge. Process helpers open handles or tokens and close
 * them in finally blocks, and the hardware identifier hashes registry and volume data into a
 * GUID-shaped string. Most helpers return false, null, zero or a default on failure instead of
 * throwing.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using static WindowTop.Helpers.Win32Native;

namespace WindowTop.Helpers
{
    public static class Win32Wrapper
    {
        /// <summary>
        /// Shared logger for the class; EnableWindowTaskbarButton writes to it when the taskbar
        /// list fails.
        /// </summary>
        private static readonly AppLogger log = new AppLogger();

        #region Window Information

        public static bool DwmGetWindowRect(IntPtr hWnd, ref RECT rect)
        {
            // Attribute 9 is the DWM extended frame bounds, the visible frame without the
            // invisible resize border. Any non-zero HRESULT, including failures on windows that
            // DWM does not compose, gives false.
            return DwmGetWindowAttribute(hWnd, 9u, ref rect, Marshal.SizeOf(typeof(RECT))) == 0;
        }

        public static bool DwmGetWindowTitlebarCaptionButtonBounds(IntPtr hWnd, ref RECT rect)
        {
            // Attribute 5 asks DWM for the caption button area. IsCustomTitlebar uses its
            // height when GetTitleBarInfo fails.
            return DwmGetWindowAttribute(hWnd, 5u, ref rect, Marshal.SizeOf(typeof(RECT))) == 0;
        }

        public static bool GetScaledExtendedFrameBounds(IntPtr hWnd, ref RECT rect)
        {
            bool res;
            if ((res = DwmGetWindowRect(hWnd, ref rect)) == false)
                return res;

            // Converts physical pixels to 96-DPI units by multiplying each edge by 96/dpi. For
            // example, at 144 DPI a Right of 1500 becomes 1500 × 0.666… = 1000. The cast truncates
            // toward zero.
            int dpi = GetDpiForWindow(hWnd);
            rect.Top = (int)(rect.Top * (96.0d / dpi));
            rect.Bottom = (int)(rect.Bottom * (96.0d / dpi));
            rect.Left = (int)(rect.Left * (96.0d / dpi));
            rect.Right = (int)(rect.Right * (96.0d / dpi));
            return true;
        }

        public static Process GetProcessByHwnd(IntPtr hWnd)
        {
            // A pid of zero means the handle did not resolve to a process, so null is returned
            // without calling GetProcessById.
            GetWindowThreadProcessId(hWnd, out uint pid);
            if (pid == 0)
                return null;

            return Process.GetProcessById((int)pid);
        }

        public static byte GetWindowOpacity(IntPtr hWnd)
        {
            byte o;
            uint flags = LWA_ALPHA;
            bool result = GetLayeredWindowAttributes(hWnd, out _, out o, out flags);
            // When the query fails, for example because the window has no layered attributes, the
            // window is reported as fully opaque (255).
            return result ? o : (byte)255;
        }

        public static uint GetWindowExStyle(IntPtr hWnd)
        {
            // Index -20 selects the extended style. Index -16 in GetWindowStyle and SetStyle selects the
            // normal style.
            return GetWindowLongPtr(hWnd, -20);
        }

        public static int SetWindowExStyle(IntPtr hWnd, uint flags)
        {
            // SetWindowLongPtr returns the previous value, so callers read a non-zero result as
            // success.
            return SetWindowLongPtr(hWnd, -20, flags);
        }

        public static int SetStyle(IntPtr hWnd, uint flags)
        {
            return SetWindowLongPtr(hWnd, -16, flags);
        }

        public static bool AddWindowStyle(IntPtr hWnd, uint flagsToAdd)
        {
            var styles = GetWindowStyle(hWnd);
            // A zero style is treated as a failed read, so nothing is written and false is
            // returned. A window whose style really is zero can therefore never gain flags through
            // this method.
            if (styles == 0)
                return false;
            styles |= flagsToAdd;

            return SetStyle(hWnd, styles) != 0;
        }

        public static bool AddExtendedStyle(IntPtr hWnd, uint flagsToAdd)
        {
            var extendedFlags = GetWindowExStyle(hWnd);
            // Same rule as AddWindowStyle: a zero extended style counts as a failed read and aborts
            // before any write.
            if (extendedFlags == 0)
                return false;
            extendedFlags |= flagsToAdd;

            return SetWindowExStyle(hWnd, extendedFlags) != 0;
        }

        public static bool RemoveExtendedStyle(IntPtr hWnd, uint flagsToRemove)
        {
            var extendedFlags = GetWindowExStyle(hWnd);
            if (extendedFlags == 0)
                return false;

            // Clears only the bits in flagsToRemove and keeps all other extended bits. For
            // example, 0x00080108 with 0x8 removed becomes 0x00080100.
            extendedFlags &= ~flagsToRemove;

            return SetWindowExStyle(hWnd, extendedFlags) != 0;
        }

        public static bool SetWindowOpacity(IntPtr hWnd, byte bAlpha)
        {
            // SetLayeredWindowAttributes only works on windows with the layered extended style, so
            // that bit is OR-ed in first. It stays set after the call.
            SetWindowExStyle(hWnd, GetWindowExStyle(hWnd) | WS_EX_LAYERED);
            return SetLayeredWindowAttributes(hWnd, 0, bAlpha, LWA_ALPHA);
        }

        public static bool ShowWindowNoAnimation(IntPtr hWnd, uint showCommand, bool fallbackToShowWindow = false)
        {
            // Reads the current placement so that only the show command changes and the restore
            // rectangle and min/max positions are written back unchanged.
            WINDOWPLACEMENT placement = default(WINDOWPLACEMENT);
            if (!GetWindowPlacement(hWnd, ref placement))
                return false;

            placement.ShowCmd = (int)showCommand;
            bool result = SetWindowPlacement(hWnd, ref placement);
            // ShowWindow is tried only when SetWindowPlacement fails and the caller asked for the
            // fallback. Its result then becomes the return value.
            if (!result && fallbackToShowWindow)
                return ShowWindow(hWnd, (int)showCommand);

            return result;
        }

        /// <summary>
        /// Smoothly shows this window.
        /// </summary>
        /// <param name="animationMaxSteps">Delay between two opacity steps, in milliseconds</param>
        public static void FadeWindowIn(IntPtr hWnd, int animationMaxSteps, bool overrideHiddenAttribute)
        {
            // The window is made nearly transparent before it is shown, so it does not flash at
            // full opacity. Command 5 shows and activates it, and command 4 shows it without
            // activation.
            SetWindowOpacity(hWnd, 20);
            ShowWindow(hWnd, overrideHiddenAttribute ? 5 : 4);

            // The loop restarts at 1 rather than 20 and calls SetWindowOpacity 255 times, sleeping
            // the given milliseconds after each call. With 2 ms the fade blocks the calling thread
            // for about 510 ms plus call overhead.
            for (int i = 1; i <= 255; i++)
            {
                SetWindowOpacity(hWnd, (byte)i);
                Thread.Sleep(animationMaxSteps);
            }
        }

        /// <summary>
        /// Smoothly hides this window.
        /// </summary>
        /// <param name="animationMaxSteps">Delay between two opacity steps, in milliseconds</param>
        public static void FadeWindowOut(IntPtr hWnd, int animationMaxSteps)
        {
            // Steps opacity down from 254 to 0 with the given sleep between steps, blocking the
            // calling thread for 255 × delay milliseconds.
            for (int i = 254; i >= 0; i--)
            {
                SetWindowOpacity(hWnd, (byte)i);
                Thread.Sleep(animationMaxSteps);
            }
            // Hides the window (command 0) first and only then restores opacity 255, so it becomes
            // opaque while invisible and shows at full opacity next time.
            ShowWindow(hWnd, 0);
            SetWindowOpacity(hWnd, 255);
        }

        public static uint GetWindowStyle(IntPtr hWnd)
        {
            return GetWindowLongPtr(hWnd, -16);
        }

        public static List<MONITORINFO> GetAllMonitors()
        {
            var monitors = new List<MONITORINFO>();
            // EnumDisplayMonitors calls this once per monitor. If GetMonitorInfo left the monitor
            // or work-area rectangle with zero width or height, the enumeration rectangle is used
            // instead. Every monitor is added, and returning true keeps the enumeration going.
            MonitorEnumProc callback = (IntPtr hMonitor, IntPtr hdc, ref RECT rect, IntPtr data) =>
            {
                MONITORINFO info = new MONITORINFO();
                GetMonitorInfo(hMonitor, info);
                if (info.rcMonitor.Right - info.rcMonitor.Left == 0 || info.rcMonitor.Bottom - info.rcMonitor.Top == 0)
                {
                    info.rcMonitor = new RECT(rect.Left, rect.Top, rect.Right, rect.Bottom);
                }
                if (info.rcWork.Right - info.rcWork.Left == 0 || info.rcWork.Bottom - info.rcWork.Top == 0)
                {
                    info.rcWork = new RECT(rect.Left, rect.Top, rect.Right, rect.Bottom);
                }
                monitors.Add(info);
                return true;
            };
            // Null DC and clip rectangle enumerate every monitor on the virtual screen. The
            // callback fills the captured list synchronously before this call returns.
            EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, 0);

            return monitors;
        }

        #endregion Window Information


        #region Window Grouping/Tracing

        public static bool PointIsHoveredWnd(IntPtr hWnd, POINT cMousePos)
        {
            // Flag 2 walks from the window under the cursor up to its root ancestor, so a point
            // over any child control of hWnd still matches.
            return (GetAncestor(WindowFromPoint(cMousePos), 2u) == hWnd);
        }

        public static void WinMove(IntPtr hWnd, int x, int y)
        {
            // The flags keep the current size, z-order and activation, so only the position
            // changes and the zero insert-after handle is ignored.
            SetWindowPos(hWnd, new IntPtr(0), x, y, 0, 0, 0x0001 | 0x0004 | 0x0010 | 0x0014);
        }

        public static string GetWindowText(IntPtr hWnd)
        {
            int length = GetWindowTextLength(hWnd);
            if (length > 0)
            {
                // One extra character leaves room for the terminating null. Without it
                // GetWindowText would drop the last character of the title.
                StringBuilder sb = new StringBuilder(length + 1);
                Win32Native.GetWindowText(hWnd, sb, sb.Capacity);
                return sb.ToString();
            }

            return string.Empty;
        }

        public static string GetWindowClassName(IntPtr hWnd)
        {
            StringBuilder className = new StringBuilder(256);
            // Class names are limited to 256 characters, so a 256-character buffer is enough. A
            // zero return is a failed lookup and gives null, which never equals "WorkerW" in
            // GetDesktopWindow.
            if (GetClassName(hWnd, className, className.Capacity) > 0)
            {
                return className.ToString();
            }
            return null;
        }

        public static bool SetWindowOnTop(IntPtr hWnd, bool onTop)
        {
            IntPtr position;
            int times;

            // Both branches call SetWindowPos twice. The result is false if either call fails.
            if (onTop == true)
            {
                position = new IntPtr(HWND_TOPMOST);
                times = 2;
            }
            else
            {
                position = new IntPtr(HWND_NOTOPMOST);
                times = 2;
            }
            bool result = true;

            for (int i = 0; i < times; i++)
            {
                // The zero position and size are ignored because of no-size and no-move, and the
                // window is also shown by the show-window flag.
                if (!SetWindowPos(hWnd, position, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_SHOWWINDOW))
                    result = false;
            }
            return result;
        }

        public static bool IsWindowTopMost(IntPtr hWnd)
        {
            // Tests the topmost bit 0x8 of the extended style read directly through GetWindowLongPtr.
            return (GetWindowLongPtr(hWnd, -20) & 0x8u) == 0x8u;
        }

        public static void RemoveWindowFromProgramSwitcher(IntPtr hWnd)
        {
            // Adds the tool-window bit without the zero-style check used by AddExtendedStyle, so
            // the write happens even when the read returned 0.
            SetWindowExStyle(hWnd, GetWindowExStyle(hWnd) | WS_EX_TOOLWINDOW);
        }

        #endregion Window Grouping/Tracing

        #region Window Positioning

        public static void MoveWindowBehind(IntPtr hWnd, IntPtr hWndList, int x, int y)
        {
            // Flag 3 returns the window just above hWndList in z-order. Inserting hWnd after it
            // places hWnd directly above hWndList. If nothing is above, the zero handle puts hWnd
            // at the top, which is still above hWndList.
            var hWndAfter = GetWindow(hWndList, 3u);
            // Moves to x,y but keeps the size and does not activate. Unlike ZOrderWindowAboveWindow,
            // the z-order changes too.
            SetWindowPos(hWnd, hWndAfter, x, y, 0, 0, 0x0001 | 0x0010);
        }

        public static void PlaceWindowAbove(IntPtr hWnd, IntPtr hWndList)
        {
            var hWndAfter = GetWindow(hWndList, 3u);
            // If hWnd is already the window just above hWndList, its order is already correct.
            // Returning early avoids a needless SetWindowPos call and the window messages it
            // sends.
            if (hWndAfter == hWnd)
                return;
            // Changes only z-order: size and position are kept and the window is not activated.
            SetWindowPos(hWnd, hWndAfter, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
        }

        public static void ZOrderWindowAboveWindow(IntPtr hWnd, IntPtr hWndList)
        {
            var hWndAfter = GetWindow(hWndList, 3u);
            SetWindowPos(hWnd, hWndAfter, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
        }
        #endregion Window Positioning

        #region Extended Window Information

        public static string ReadRegistryString(string storePath, string guid)
        {
            string result = null;
            try
            {
                // Reads from HKEY_LOCAL_MACHINE. A missing key or value, or any exception such as
                // denied access, leaves the result null.
                using (RegistryKey subkey = Registry.LocalMachine.OpenSubKey(storePath))
                {
                    result = subkey?.GetValue(guid)?.ToString();
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        [Flags]
        public enum GetHardwareIdBy
        {
            BIOS = 1,
            CPU = 2,
            HDD = 4
        }

        public static string GetHardwareID(GetHardwareIdBy os)
        {
            try
            {
                // Joins the non-null values from the system description key in list order with no
                // separator. A fixed "X64" suffix is added and all whitespace is stripped before
                // the optional sources are appended.
                var items = new List<string> { "Identifier", "VideoBiosDate", "VideoBiosVersion" }.Select(item => ReadRegistryString(@"HARDWARE\DESCRIPTION\System", item)).Where(regValue => regValue != null)
                    .Aggregate("", (current, regValue) => current + regValue);
                items += "X64";
                items = Regex.Replace(items, @"\s+", "");

                string oidComponents = "";
                if ((os & GetHardwareIdBy.BIOS) != 0)
                {
                    var moreItems = new List<string>
                    {
                        "BaseBoardManufacturer", "BaseBoardProduct", "BaseBoardVersion", "BIOSVendor", "BIOSReleaseDate"
                    };
                    // Only values that exist are joined, so a machine missing one BIOS value
                    // hashes differently from one that has it empty.
                    oidComponents += moreItems.Select(item => ReadRegistryString(@"HARDWARE\DESCRIPTION\System\BIOS", item)).Where(regValue => regValue != null)
                    .Aggregate("", (current, regValue) => current + regValue);
                    oidComponents = Regex.Replace(oidComponents, @"\s+", "");
                    if (oidComponents != string.Empty)
                    {
                        items += oidComponents;
                    }
                }

                if ((os & GetHardwareIdBy.CPU) != 0)
                {
                    var oidOtherComponents = new List<string> { "ProcessorNameString", "~MHz", "Identifier", "VendorIdentifier" };

                    // Missing values come back null, and string concatenation treats null as
                    // empty, so absent values add nothing. oidComponents is not reset after the
                    // BIOS section, so the text appended to items here still begins with the BIOS
                    // text.
                    oidComponents += oidOtherComponents.Aggregate(""
                    , (current, item) => current + ReadRegistryString(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", item));

                    //if there )is more than 1 core
                    oidComponents = oidOtherComponents.Aggregate(oidComponents, (current, item) => current + ReadRegistryString(@"HARDWARE\DESCRIPTION\System\CentralProcessor\1", item));

                    oidComponents = Regex.Replace(oidComponents, @"\s+", "");
                    if (oidComponents != string.Empty)
                    {
                        items += oidComponents;
                    }
                }

                if ((os & GetHardwareIdBy.HDD) != 0)
                {
                    // Adds the volume serial of each logical drive in the order GetDrives returns
                    // them. oidComponents still carries the BIOS and CPU text from earlier
                    // sections.
                    foreach (DriveInfo drive in DriveInfo.GetDrives())//get all logical drives
                    {
                        // Builds a root path from the drive letter, for example "D:\\" from
                        // "D:\\". GetVolumeInformation needs a trailing backslash on a root path.
                        string volumeName = drive.Name.Substring(0, 1) + ":\\";
                        uint serialNum = 0;
                        uint maxCompLen = 0;
                        StringBuilder sysVolNameBuff = new StringBuilder(256);
                        uint flags = 0;
                        StringBuilder fileSysNameBuff = new StringBuilder(256);

                        // Drives for which the call fails contribute nothing, so the identifier
                        // depends on which volumes answer at the time it is computed.
                        if (GetVolumeInformation(volumeName, sysVolNameBuff, (uint)sysVolNameBuff.Capacity,
                            ref serialNum, ref maxCompLen, ref flags, fileSysNameBuff, (uint)fileSysNameBuff.Capacity) != 0)
                        {
                            oidComponents += serialNum.ToString();
                        }
                    }

                    oidComponents = Regex.Replace(oidComponents, @"\s+", "");
                    if (oidComponents != string.Empty)
                    {
                        items += oidComponents;
                    }
                }

                // The exact concatenation order and whitespace stripping above decide the hash, so
                // any change to sources or order gives a different identifier for the same
                // machine.
                using (MD5 md5 = MD5.Create())
                {
                    byte[] inputBytes = Encoding.ASCII.GetBytes(items);
                    byte[] hash = md5.ComputeHash(inputBytes);

                    // step 2, convert byte array to hex string
                    var sb = new StringBuilder();
                    foreach (byte aByte in hash)
                    {
                        sb.Append(aByte.ToString("X2"));
                    }
                    // MD5 yields 16 bytes, which become 32 uppercase hex characters. These are
                    // split 8-4-4-4-12 and wrapped in braces to look like a GUID, for example
                    // {0123ABCD-4567-89EF-0123-456789ABCDEF}.
                    string oid = sb.ToString();
                    string ws0 = oid.Substring(0, 8);
                    string ws1 = oid.Substring(8, 4);
                    string ws2 = oid.Substring(12, 4);
                    string ws3 = oid.Substring(16, 4);
                    string ws4 = oid.Substring(20, 12);
                    return $"{{{ws0}-{ws1}-{ws2}-{ws3}-{ws4}}}";
                }
            }
            catch (Exception)
            {
                // Any exception from registry, drive or hashing code makes the whole identifier
                // null rather than partial.
                return null;
            }
        }

        public static POINT CalculateCenter(RECT parentSize, RECT windowSize)
        {
            var windowWidth = windowSize.Right - windowSize.Left;
            var windowHeight = windowSize.Bottom - windowSize.Top;

            // Centers by halving the leftover space and offsetting by the parent's origin. For
            // example, a parent 0–1920 × 0–1080 and an 800 × 600 window give X = 560 and Y = 240.
            // An oversized window gets a negative offset.
            int X = (parentSize.Right - parentSize.Left - windowWidth) / 2 + parentSize.Left;
            int Y = (parentSize.Bottom - parentSize.Top - windowHeight) / 2 + parentSize.Top;

            return new POINT(X, Y);
        }

        public static void CenterWindowIn(RECT parentSize, IntPtr handle)
        {
            RECT newSize = default(RECT);
            // The GetWindowRect result is not checked, so on failure the default all-zero
            // rectangle is centred as a zero-size window.
            GetWindowRect(handle, ref newSize);
            var moveTo = CalculateCenter(parentSize, newSize);

            WinMove(handle, moveTo.X, moveTo.Y);
        }

        public static void CenterWindow(IntPtr handle, IntPtr parentHandle)
        {
            RECT parentSize = default(RECT);
            // Uses the parent's screen rectangle, so the result is in screen coordinates for
            // WinMove.
            GetWindowRect(parentHandle, ref parentSize);
            CenterWindowIn(parentSize, handle);
        }

        #endregion Extended Window Information

        #region Moniter

        public static bool IsEnabled(IntPtr hWnd)
        {
            var ws = GetWindowExStyle(hWnd);
            // Enabled here means the no-activate extended bit is clear, not the WS_DISABLED state.
            return (ws & WS_EX_NOACTIVATE) == 0;
        }

        public static bool SetEnabled(IntPtr hWnd, bool enabled)
        {
            uint flags = GetWindowExStyle(hWnd);
            // A zero extended style aborts without writing, as in AddExtendedStyle.
            if (flags == 0)
                return false;

            if (enabled)
                flags &= ~WS_EX_NOACTIVATE;
            else
                flags |= WS_EX_NOACTIVATE;

            return SetWindowExStyle(hWnd, flags) != 0;
        }

        public static IntPtr GetPrimaryMonitor()
        {
            // The primary monitor always has its top-left corner at the screen origin, so the
            // point (0,0) finds it. ToPrimary also covers the case where no monitor contains the
            // point.
            return MonitorFromPoint(new POINT(0, 0), MonitorOptions.MONITOR_DEFAULTTOPRIMARY);
        }

        public static TaskbarEdge GetTaskbarEdge()
        {
            IntPtr monitor = GetPrimaryMonitor();
            if (monitor == IntPtr.Zero)
                return TaskbarEdge.Bottom;

            MONITORINFO info = new MONITORINFO();
            if (!GetMonitorInfo(monitor, info))
                return TaskbarEdge.Bottom;

            // The side where the work area is smaller than the monitor is taken to hold the
            // taskbar, checked in the order bottom, top, left, right. For example, a monitor
            // bottom of 1080 and a work-area bottom of 1040 give Bottom. With no difference, as
            // with a hidden bar, Bottom is the default.
            if (info.rcWork.Bottom < info.rcMonitor.Bottom)
                return TaskbarEdge.Bottom;
            if (info.rcWork.Top > info.rcMonitor.Top)
                return TaskbarEdge.Top;
            if (info.rcWork.Left > info.rcMonitor.Left)
                return TaskbarEdge.Left;
            if (info.rcWork.Right < info.rcMonitor.Right)
                return TaskbarEdge.Right;

            return TaskbarEdge.Bottom;
        }

        public static double CalculateWindowNonOffScreenSpace(IntPtr hWnd)
        {
            List<MONITORINFO> monitors = GetAllMonitors();
            if (monitors == null || monitors.Count == 0)
                return 0d;

            RECT window = default(RECT);
            if (!GetWindowRect(hWnd, ref window))
                return 0d;

            // Window area in pixels. Empty or inverted rectangles return 0 instead of dividing by
            // zero below.
            int windowArea = (window.Right - window.Left) * (window.Bottom - window.Top);
            if (windowArea <= 0)
                return 0d;

            int visibleArea = 0;
            foreach (MONITORINFO monitor in monitors)
            {
                // Only monitors whose work area intersects the window count. Each overlap is the
                // window size clipped against each work-area edge.
                if (window.Right > monitor.rcWork.Left && window.Left < monitor.rcWork.Right
                    && window.Bottom > monitor.rcWork.Top && window.Top < monitor.rcWork.Bottom)
                {
                    int width = window.Right - window.Left;
                    if (window.Right > monitor.rcWork.Right)
                        width -= window.Right - monitor.rcWork.Right;
                    if (window.Left < monitor.rcWork.Left)
                        width -= monitor.rcWork.Left - window.Left;

                    int height = window.Bottom - window.Top;
                    if (window.Bottom > monitor.rcWork.Bottom)
                        height -= window.Bottom - monitor.rcWork.Bottom;
                    if (window.Top < monitor.rcWork.Top)
                        height -= monitor.rcWork.Top - window.Top;

                    // For example, a 200 × 100 window at 0,0 against a work area ending at x = 150
                    // gives 150 × 100 = 15000 of 20000, ratio 0.75. Summing stops once the whole
                    // window area is covered.
                    int area = width * height;
                    visibleArea += area;
                    if (visibleArea >= windowArea)
                        break;
                }
            }
            return (double)visibleArea / (double)windowArea;
        }

        public static bool IsPopup(IntPtr hWnd)
        {
            // Tests the WS_POPUP style bit only.
            return (GetWindowStyle(hWnd) & WS_POPUP) != 0;
        }

        public static bool IsInvisibleWin10BackgroundAppWindow(IntPtr hWnd)
        {
            int isCloaked = 0;
            // Attribute 14 reports the DWM cloaked state as a non-zero int. A failed call is
            // treated as not cloaked.
            if (DwmGetWindowAttribute(hWnd, 14u, ref isCloaked,
                Marshal.SizeOf(isCloaked)) != 0)
            {
                isCloaked = 0;
            }
            return 0 != isCloaked;
        }

        public static string GetProcessUser(Process process)
        {
            IntPtr tokenHandle = IntPtr.Zero;
            try
            {
                // Access flag 8 asks only for query access to the token, which is enough for
                // WindowsIdentity to read the account name.
                OpenProcessToken(process.Handle, 8u, out tokenHandle);
                string userName = new WindowsIdentity(tokenHandle).Name;
                return userName.Contains("\\") ? userName.Substring(userName.IndexOf("\\") + 1) : userName;
            }
            catch
            {
                // Any failure, such as denied access to another user's process, gives null. The
                // finally block still closes a token that was opened.
                return null;
            }
            finally
            {
                if (tokenHandle != IntPtr.Zero)
                    CloseHandle(tokenHandle);
            }
        }

        public static bool IsProcessRunning(int processId)
        {
            try
            {
                // Reading Handle opens the process, so a process that exists but cannot be opened
                // throws Win32Exception and is reported as not running, like one that has exited.
                return Process.GetProcessById(processId).Handle != IntPtr.Zero;
            }
            catch (Win32Exception)
            {
            }
            catch (ArgumentException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            return false;
        }

        public static string GetProcessImagePath(IntPtr processHandle, int capacity = 1024)
        {
            StringBuilder path = new StringBuilder(capacity);
            // Size goes in as the buffer length and comes back as the number of characters
            // written. A zero return means failure and gives null.
            uint size = (uint)(path.Capacity + 1);
            if (QueryFullProcessImageName(processHandle, 0u, path, ref size) == 0)
                return null;

            return path.ToString();
        }

        public static Icon GetProcessIcon(Process process)
        {
            IntPtr processHandle = IntPtr.Zero;
            try
            {
                // Access 0x1000 is limited query information, which QueryFullProcessImageName
                // accepts and many elevated processes still grant.
                processHandle = OpenProcess(0x1000, false, process.Id);
                // A null path from a failed open or query makes ExtractAssociatedIcon throw, and
                // the catch turns that into null.
                return Icon.ExtractAssociatedIcon(GetProcessImagePath(processHandle, 1024));
            }
            catch
            {
                return null;
            }
            finally
            {
                if (processHandle != IntPtr.Zero)
                    CloseHandle(processHandle);
            }
        }
        #endregion Moniter

        #region WorkerW

        public enum DesktopWindow
        {
            Desktop,
            SHELLDLL_DefViewParent,
            SHELLDLL_DefView,
            FolderView
        }

        public static IntPtr GetDesktopWindow(DesktopWindow whichWindow)
        {
            // Starts from the shell window and looks for its SHELLDLL_DefView child and that
            // child's FolderView list. When those live there, the worker window is the shell
            // window itself.
            IntPtr shellWindow = GetShellWindow();
            IntPtr workerWindow = shellWindow;
            IntPtr shellViewWindow = FindWindowEx(shellWindow, IntPtr.Zero, "SHELLDLL_DefView", null);
            IntPtr listViewWindow = FindWindowEx(shellViewWindow, IntPtr.Zero, "SysListView32", "FolderView");
            // If the shell window has no view child, the view sits inside a WorkerW window. The
            // enumeration finds the first WorkerW that owns one, records it, and returns false to
            // stop.
            if (shellViewWindow == IntPtr.Zero)
            {
                EnumWindows((hwnd, lParam) =>
                {
                    if (GetWindowClassName(hwnd) == "WorkerW")
                    {
                        IntPtr hchild = FindWindowEx(hwnd, IntPtr.Zero, "SHELLDLL_DefView", null);
                        if (hchild != IntPtr.Zero)
                        {
                            workerWindow = hwnd;
                            shellViewWindow = hchild;
                            listViewWindow = FindWindowEx(hchild, IntPtr.Zero, "SysListView32", "FolderView");

                            return false;
                        }
                    }
                    return true;
                }, IntPtr.Zero);
            }
            switch (whichWindow)
            {
                case DesktopWindow.Desktop:
                    return shellWindow;

                case DesktopWindow.SHELLDLL_DefViewParent:
                    return workerWindow;

                case DesktopWindow.SHELLDLL_DefView:
                    return shellViewWindow;

                case DesktopWindow.FolderView:
                    return listViewWindow;
            }
            // Reached only for a DesktopWindow value not listed above. If no WorkerW was found,
            // SHELLDLL_DefViewParent still returns the shell window and the other two return zero.
            return IntPtr.Zero;
        }

        public static Bitmap CaptureHwndUsingBitBlt(IntPtr hWnd)
        {
            IntPtr hbm = IntPtr.Zero, hcDC = IntPtr.Zero, wdc = IntPtr.Zero;
            try
            {
                RECT r = default(RECT);
                GetWindowRect(hWnd, ref r);
                // Captures the full window rectangle including the non-client area, because
                // GetWindowDC covers the whole window and not just the client area.
                int w = r.Right - r.Left, h = r.Bottom - r.Top;
                Size wSize = new Size(w, h);
                wdc = GetWindowDC(hWnd);
                hcDC = CreateCompatibleDC(wdc);
                hbm = CreateCompatibleBitmap(wdc, wSize.Width, wSize.Height);
                var oldObj = SelectObject(hcDC, hbm);
                // Copies from the window DC into the memory bitmap with raster code 0x40CC0020 at
                // the window's full size.
                BitBlt(hcDC, 0, 0, wSize.Width, wSize.Height, wdc, 0, 0, 0x40CC0020);
                Bitmap ret = System.Drawing.Image.FromHbitmap(hbm);
                // Selects the previous object back before the finally block frees the DC and
                // bitmap. The Bitmap is already built from the HBITMAP before that block deletes
                // it.
                SelectObject(hcDC, oldObj);
                return ret;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Frees GDI objects in reverse order of creation. Each one is freed only if it was
                // created, so a failure part way through still cleans up.
                if (hbm != IntPtr.Zero) DeleteObject(hbm);
                if (hcDC != IntPtr.Zero) DeleteDC(hcDC);
                if (wdc != IntPtr.Zero) ReleaseDC(hWnd, wdc);
            }
        }
        #endregion WorkerW

        #region UAC
        public static bool IsGameMode()
        {
            // A failed query returns false, so the user is treated as not busy when the state is
            // unknown.
            if (SHQueryUserNotificationState(out var state) != 0)
            {
                return false;
            }

            return state == QueryUserNotificationState.RunningD3DFullScreen;
        }

        #endregion UAC

        #region Hide From Alt Tab and Task Manager

        public static TITLEBARINFOEX GetTitleBarInfoEx(IntPtr hWnd)
        {
            // cbSize must be set to the struct's size before sending so the receiver knows which
            // struct layout to fill.
            TITLEBARINFOEX value = new TITLEBARINFOEX
            {
                cbSize = Marshal.SizeOf(typeof(TITLEBARINFOEX))
            };
            // Waits at most 5000 ms. The result is not checked, so on timeout or failure the
            // struct comes back with only cbSize set.
            SendMessageTimeout(hWnd, 831u, UIntPtr.Zero, ref value, SendMessageTimeoutFlags.Normal, 5000u, out UIntPtr _);
            return value;
        }

        public static bool MayHaveVisibleMinimizeButton(IntPtr hWnd)
        {
            uint style = GetWindowStyle(hWnd);
            // A zero style or a style with neither bit of mask 0xA0000 set is excluded.
            if (style == 0 || (style & 0xA0000u) == 0)
                return false;

            // Also excludes windows whose title-bar reply has bit 0x8000 set in the third rgstate
            // element.
            if ((GetTitleBarInfoEx(hWnd).rgstate[2] & 0x8000u) != 0u)
            {
                return false;
            }

            return true;
        }

        #endregion Hide From Alt Tab and Task Manager

        #region Handling The taskbar being hide

        public static bool IsCustomTitlebar(IntPtr hWnd)
        {
            int heigth;
            TITLEBARINFO titleBar = default(TITLEBARINFO);
            // Takes the height from the title bar info when available, otherwise from the DWM
            // caption button bounds. If both fail, the method returns false.
            bool hasTitleBar = GetTitleBarInfo(hWnd, ref titleBar);
            if (hasTitleBar)
            {
                heigth = titleBar.rcTitleBar.Bottom - titleBar.rcTitleBar.Top;
            }
            else
            {
                RECT window = default(RECT);
                if (!DwmGetWindowTitlebarCaptionButtonBounds(hWnd, ref window))
                    return false;
                heigth = window.Bottom - window.Top;
            }
            // A zero caption height counts as overlapping and returns true before any frame or
            // client measurement.
            if (heigth == 0)
            {
                return true;
            }
            RECT winRect = default(RECT);
            if (!DwmGetWindowRect(hWnd, ref winRect))
                return false;
            RECT cr = default(RECT);
            if (!GetClientRect(hWnd, ref cr))
            {
                return false;
            }

            // Only the title-bar height is scaled to physical pixels by dpi/96. The caption-button
            // height from DWM is used as returned.
            double mListScareFacor = GetDpiForWindow(hWnd) / 96.0;
            int winHeigth = cr.Bottom - cr.Top;
            int displayWindowSize = winRect.Bottom - winRect.Top;
            if (hasTitleBar)
            {
                heigth = (int)(heigth * mListScareFacor);
            }

            // The gap between the frame height and the client height is the non-client height. For
            // example, a frame of 800 and a client of 760 give a gap of 40, so a 45-pixel caption
            // returns true.
            int dif = displayWindowSize - winHeigth;

            return heigth > dif;
        }

        public static void FreeMemory()
        {
            var process = Process.GetCurrentProcess();
            try
            {
                // EmptyWorkingSet asks the system to trim this process's working set. Any
                // exception is ignored because trimming is optional.
                EmptyWorkingSet(process.Handle);
            }
            catch (Exception)
            {

            }
        }
        #endregion

        #region Taskbar Button and Window State

        public enum WindowsStyles : uint
        {
            WS_EX_TRANSPARENT = Win32Native.WS_EX_TRANSPARENT,
            WS_EX_TOOLWINDOW = Win32Native.WS_EX_TOOLWINDOW
        }

        [ComImport]
        [Guid("56FDF342-FD6D-11D0-958A-006097C9A090")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList
        {
            [PreserveSig]
            int HrInit();
            [PreserveSig]
            int AddTab(IntPtr hWnd);
            [PreserveSig]
            int DeleteTab(IntPtr hWnd);
        }

        private static ITaskbarList taskbarList;

        /// <summary>
        /// Adds or removes the window's taskbar button through the shell's taskbar list; the
        /// window styles are left as they are.
        /// </summary>
        public static bool EnableWindowTaskbarButton(IntPtr hWnd, bool enable)
        {
            try
            {
                if (taskbarList == null)
                {
                    var list = (ITaskbarList)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11D0-958A-006097C9A090")));
                    if (list.HrInit() != S_OK)
                        return false;
                    taskbarList = list;
                }

                return (enable ? taskbarList.AddTab(hWnd) : taskbarList.DeleteTab(hWnd)) == S_OK;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return false;
            }
        }

        /// <summary>
        /// A visible window has a taskbar button when it asks for one with WS_EX_APPWINDOW, or when
        /// it is neither a tool window nor owned by another window.
        /// </summary>
        public static bool IsWindowHaveTaskbarButton(IntPtr hWnd)
        {
            if (!IsWindowVisible(hWnd))
                return false;

            var exStyle = GetWindowExStyle(hWnd);
            if ((exStyle & WS_EX_APPWINDOW) != 0)
                return true;

            return (exStyle & WS_EX_TOOLWINDOW) == 0 && GetWindow(hWnd, GW_OWNER) == IntPtr.Zero;
        }

        public static bool IsWindowMinimized(IntPtr hWnd)
        {
            return (GetWindowStyle(hWnd) & WS_MINIMIZE) != 0;
        }

        public static bool WinExists(IntPtr hWnd)
        {
            return IsWindow(hWnd) != 0;
        }

        /// <summary>
        /// Windows 11 rounds the corners of a window with a caption or a sizing border.
        /// </summary>
        public static bool IsWindowHaveRoundedCornersStyle(IntPtr hWnd)
        {
            return (GetWindowStyle(hWnd) & (WS_CAPTION | WS_THICKFRAME)) != 0;
        }

        /// <summary>
        /// Hooks the events from eventMin to eventMax of all processes; the callback runs out of
        /// context, on this thread's message loop.
        /// </summary>
        public static IntPtr RegisterGlobalEventHook(WinEvents eventMin, WinEvents eventMax, WinEventProc callback)
        {
            return SetWinEventHook((uint)eventMin, (uint)eventMax, IntPtr.Zero, callback, 0, 0, WINEVENT_OUTOFCONTEXT);
        }

        #endregion Taskbar Button and Window State

        #region Shell Interop

        /// <summary>
        /// COM interfaces derived from IUnknown map methods by vtable position, so declaration
        /// order must match the native interface exactly.
        /// </summary>
        [Guid("5DA89BF4-3773-46BE-B650-7E744863B7E8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IStringConverter
        {
            [PreserveSig]
            int ConvertString([MarshalAs(UnmanagedType.LPWStr)] string value, [MarshalAs(UnmanagedType.LPWStr)] out string result);
        }

        [Guid("BEB94909-E451-438B-B5A7-D79E767B75D8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellStreamProvider
        {
            /// <summary>
            /// The placeholders only fill vtable slots so that LoadFromStream lands in the third
            /// position. Removing or reordering them would call the wrong native method.
            /// </summary>
            void ReservedSlot1();
            void ReservedSlot2();
            IShellItemProvider LoadFromStream(System.Runtime.InteropServices.ComTypes.IStream stream);
        }

        [Guid("4E1BD148-55A0-4480-A3D1-15544710637C")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItemProvider
        {
            /// <summary>
            /// Placeholders keep GetValueReader in slot two and GetEnumerator in slot eight. Their
            /// signatures are never called.
            /// </summary>
            void ReservedSlot1();
            IValueReader GetValueReader();
            void ReservedSlot2();
            void ReservedSlot3();
            void ReservedSlot4();
            void ReservedSlot5();
            void ReservedSlot6();
            IShellItemEnumerator GetEnumerator();
        }

        /// <summary>
        /// Explicit values start at 0 for Left and go clockwise to Bottom. Code that compares
        /// against native edge numbers depends on these values.
        /// </summary>
        public enum TaskbarEdge : int
        {
            Left = 0,
            Top = 1,
            Right = 2,
            Bottom = 3,
        }

        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("9EB8A55A-F04B-4D0D-808D-686185D4847A")]
        private interface IShellItemEnumerator
        {
            /// <summary>
            /// These methods use default COM marshalling, so a failing HRESULT throws rather than
            /// being returned, unlike the PreserveSig members of IValueReader.
            /// </summary>
            IStringConverter GetConverter();
            bool HasNext();
            bool MoveNext();
        }

        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        [Guid("03FAF64D-F26F-4B2C-AAF7-8FE7789B8BCA")]
        private interface IValueReader
        {
            /// <summary>
            /// PreserveSig returns the raw HRESULT and does not throw, so callers must check for
            /// zero before using the out value.
            /// </summary>
            [PreserveSig]
            int TryGetFlag([MarshalAs(UnmanagedType.LPWStr)] string name, out bool value);

            [PreserveSig]
            int ConvertString([MarshalAs(UnmanagedType.LPWStr)] string value, [MarshalAs(UnmanagedType.LPWStr)] out string result);
        }

        #endregion Shell Interop
    }
}
