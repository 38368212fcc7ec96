/*
 * Finds where a Windows Forms NotifyIcon sits on screen. TryGetIconRect identifies the icon to the
 * shell with the window handle and id that NotifyIcon keeps in private fields, which are read
 * through reflection. It asks Shell_NotifyIconGetRect for the icon's edges and converts them into
 * a Rectangle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Drawing = System.Drawing;

namespace TrayIcons {
	/// <summary>
	/// Useful shell methods to deal with the shell notification area.
	/// </summary>
	public class TrayIconLocator {
		[DllImport("shell32.dll", SetLastError = true)]
		private static extern int Shell_NotifyIconGetRect([In] ref NotifyIconData identifier, out IconRect iconLocation);

		/// <summary>
		/// Gets the system tray icon rectangle
		/// </summary>
		/// <param name="notifyIcon"></param>
		/// <param name="rect"></param>
		/// <returns></returns>
		public static bool TryGetIconRect(NotifyIcon notifyIcon, out Drawing.Rectangle rect) {
			NotifyIconData iconIdentifier = default;
			// The shell checks the structure size, so it is set from the marshalled size of this
			// struct. GuidItem stays empty, so the icon is matched by handle and id.
			iconIdentifier.CbSize = Marshal.SizeOf(iconIdentifier);
			iconIdentifier.WindowHandle = GetHandle(notifyIcon);
			iconIdentifier.IconId = GetID(notifyIcon);

			int result = Shell_NotifyIconGetRect(ref iconIdentifier, out IconRect unmanagedRect);

			// Edges become width and height; for example, Left 100 and Right 124 give width 24.
			// rect is set even when the call fails, so only the return value says whether it is
			// valid.
			rect = new Drawing.Rectangle(unmanagedRect.Left, unmanagedRect.Top, unmanagedRect.Right - unmanagedRect.Left, unmanagedRect.Bottom - unmanagedRect.Top);

			// Zero is the success HRESULT.
			return result == 0;
		}

		private static IntPtr GetHandle(NotifyIcon icon) {
			// Throws if NotifyIcon has no private window field, or if that field holds no
			// NativeWindow for this icon.
			if (fieldNativeWindow == null) throw new InvalidOperationException("[Useful error message]");

			var nativeWindow = fieldNativeWindow.GetValue(icon) as NativeWindow;
			if (nativeWindow == null) throw new InvalidOperationException("[Useful error message]");

			return nativeWindow.Handle;
		}

		private static int GetID(NotifyIcon icon) {
			if (fieldID == null) throw new InvalidOperationException("[Useful error message]");

			return (int)fieldID.GetValue(icon);
		}

		/// <summary>
		/// Looked up once. If the field does not exist, the result is null, which GetHandle and
		/// GetID turn into exceptions.
		/// </summary>
		private static System.Reflection.FieldInfo fieldNativeWindow = typeof(NotifyIcon).GetField("window", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
		private static System.Reflection.FieldInfo fieldID = typeof(NotifyIcon).GetField("id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

		private struct IconRect {
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
		}

		/// <summary>
		/// The field order and types form the marshalled layout passed to the shell, so they must
		/// not be reordered.
		/// </summary>
		private struct NotifyIconData {
			public int CbSize;
			public IntPtr WindowHandle;
			public int IconId;
			public Guid GuidItem;
		}
	}
}
