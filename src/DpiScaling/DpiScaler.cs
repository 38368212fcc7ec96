/*
 * Keeps the primary monitor's DPI in static state and converts between device pixels and
 * device-independent units with it. Initialize fills DpiX, Dpi and the scale factor from
 * non-public SystemParameters properties; until then every value assumes 96 DPI. The Convert
 * methods use DpiX and the Scale methods use Dpi. The class also trims a window rectangle by its
 * frame bounds, awaits a popup's closing, and runs actions under a monitor lock with a timeout.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DpiScaling {
	/// <summary>
	/// Easy-of-life utilities to deal with screen stuff
	/// </summary>
	public class DpiScaler {
		/// <summary>
		/// Primary monitor's DPI
		/// </summary>
		public static int DpiX { get; private set; } = 96;
		/// <summary>
		/// Primary monitor's DPI
		/// </summary>
		public static int Dpi { get; private set; } = 96;

		private static double scaleFactor = 1;

		/// <summary>
		/// <inheritdoc cref="Dpi"/>
		/// Provides a handy method of dealing with device density differences
		/// </summary>
		public static double GetScaleFactor() => scaleFactor;

		/// <summary>
		/// Call this everytime settings change or a display rearrangement occours
		/// </summary>
		public static void Initialize() {
			UpdateDpi();
		}

		/// <summary>
		/// Updates the screen's DPI to WindowTop's best estimate, and updates
		/// certain UI scaling internals.
		/// </summary>
		private static void UpdateDpi() {
			try {
				// The values come from non-public static properties read by reflection. A missing
				// property or a failed cast lands in the catch.
				DpiX = (int)typeof(SystemParameters).GetProperty("DpiX", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null, null);
				Dpi = (int)typeof(SystemParameters).GetProperty("Dpi", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null, null);
				scaleFactor = Dpi / 96d;
			} catch (Exception) {
				Logger.S50("Failed to load DPI scaling settings. Assuming DPI is 96", false);
				Dpi = DpiX = 96;
			}
		}

		public static double ConvertToDipForDpi(double relativePixels, double dpiMultiplier) {
			// For example, 144 real pixels at 144 DPI give 96 units, and at 96 DPI the value is
			// unchanged.
			return relativePixels * (96d / dpiMultiplier);
		}

		public static double ConvertToDip(double realPixels) => ConvertToDipForDpi(realPixels, DpiX);

		public static double ConvertToPixels(double appPixels) {
			// Inverse of ConvertToDip; for example, 100 units at DpiX 144 give 150 pixels.
			return appPixels * (DpiX / 96d);
		}

		public static double ScaleToDipForDpi(double relativePixels, double dpiMultiplier) {
			return relativePixels * (96d / dpiMultiplier);
		}


		public static double ScaleToDip(double realPixels) => ScaleToDipForDpi(realPixels, Dpi);

		public static double ScaleToPixels(double appPixels) {
			return appPixels * (Dpi / 96d);
		}

		/// <summary>
		/// Returns true if the calling thread is the UI thread
		/// </summary>
		public static bool IsOnUiThread() => AppHost.AppContext.cm4().Dispatcher.CheckAccess();

		/// <summary>
		/// Fills the rectangle with the window's bounds, trimmed by the DPI-scaled extended frame bounds.
		/// </summary>
		/// <param name="hwnd"></param>
		/// <param name="rect"></param>
		public static void CenterWindowRect(IntPtr hwnd, ref NativeApi.NativeMethods.NativeRect rect) {
			double hwndDpi = NativeApi.NativeMethods.dmnx(hwnd);

			var monitorR = new NativeApi.NativeMethods.NativeRect();
			WindowHelpers.WindowUtilities.GetExtendedFrameBounds(hwnd, ref monitorR);
			// Frame bounds are rescaled from the window's own DPI to the stored DPI, horizontally
			// by DpiX and vertically by Dpi.
			monitorR.Left = (int)(monitorR.Left * (DpiX / hwndDpi));
			monitorR.Right = (int)(monitorR.Right * (DpiX / hwndDpi));
			monitorR.Top = (int)(monitorR.Top * (Dpi / hwndDpi));
			monitorR.Bottom = (int)(monitorR.Bottom * (Dpi / hwndDpi));

			NativeApi.NativeMethods.mmn0(hwnd, ref rect);
			// Half the gap between the window's width and its frame's width; for example, 1000 and
			// 984 give 8. That amount is trimmed from left, right and bottom, and top is left as
			// is.
			int width2focus = (rect.Right - rect.Left - (monitorR.Right - monitorR.Left)) / 2;
			rect.Left += width2focus;
			rect.Right -= width2focus;
			rect.Bottom -= width2focus;
		}

		/// <summary>
		/// Shows the popup, waits for it to close and returns
		/// </summary>
		/// <typeparam name="TPopup"></typeparam>
		/// <param name="popup"></param>
		/// <returns></returns>
		public static Task ShowPopupAsync<TPopup>(TPopup popup) where TPopup : Window {
			var task = new TaskCompletionSource<object>();
			// Subscribes before Show so a close is never missed. The task completes with null once
			// the window closes.
			popup.Closed += (s, a) => task.SetResult(null);
			popup.Show();
			return task.Task;
		}

		/// <summary>
		/// Enters an UI lock. If the lock could not be entered, the action is executed anyway
		/// (if <paramref name="runOnFailure"/>), otherwise an exception is thrown. In such case,
		/// the UI thread likely hung and will not return to a non-locked state.
		/// 
		/// In that case, it is up to the caller to decide an appropriate action.
		/// </summary>
		/// <param name="caller"></param>
		/// <param name="action"></param>
		/// <param name="timeout"></param>
		/// <param name="runOnFailure"></param>
		public static void RunWithLock(object caller, Action action, int timeout = 5000, bool runOnFailure = true) {
			// caller is the lock object, so only calls that share the same object exclude each
			// other. The timeout is in milliseconds.
			if (Monitor.TryEnter(caller, timeout)) {
				try {
					action.Invoke();
				} finally {
					// Released in finally so that an exception from the action still frees the
					// lock before it propagates.
					Monitor.Exit(caller);
				}
			} else {
				Logger.S50("Failed to enter lock", false);
				if (runOnFailure) {
					Logger.Info("Executing the action " + action?.Method?.Name + " anyway");
					// In this case the action runs without holding the lock, so it may overlap
					// with whoever holds it.
					action.Invoke();
					return;
				}
				throw new Exception("Failed to enter lock for " + action?.Method?.Name);
			}
		}

		private static readonly Logging.Logger2 Logger = new Logging.Logger2("BNFLG");
	}
}
