/*
 * Snapshots the mouse cursor state through Win32 calls and lazily resolves the top-level window
 * under the cursor. Reset takes a new snapshot and clears the cached window, so Handle always
 * refers to the latest snapshot. The shared "no" cursor is loaded once and kept for the life of
 * the object.
 */
using System;
using System.Runtime.InteropServices;
using NativeApi;

namespace NativeInterop
{
	/// <summary>
	/// Holds the cursor state and the window under the cursor.
	/// </summary>
	public class NativeWindowData
	{
		#region Private members

		private const int IDC_NO = 32648;
		private const uint IMAGE_CURSOR = 2;
		private const uint LR_SHARED = 0x8000;
		private const uint GA_ROOT = 2;

		private NativeMethods.CursorInfo _CursorInfo;

		private IntPtr? _SecondaryHandle;

		private IntPtr? _Handle;

		/// <summary>
		/// Computed once; GetCursorInfo needs the structure's size in its Size field before each
		/// call.
		/// </summary>
		private readonly int _ManagedStructSize = Marshal.SizeOf(typeof(NativeMethods.CursorInfo));

		#endregion

		#region Public members

		/// <summary>
		/// Gets or sets whether the full cursor info is queried on <see cref="Reset"/>.
		/// </summary>
		public bool Owned { get; set; }

		/// <summary>
		/// Gets the cursor position.
		/// </summary>
		public NativeMethods.CursorPosition NativeState => _CursorInfo.Position;

		/// <summary>
		/// Gets the cursor handle.
		/// </summary>
		public IntPtr NativeHandle => _CursorInfo.Handle;

		/// <summary>
		/// Gets the root window under the cursor. Note: This value is cached until <see cref="Reset"/>.
		/// </summary>
		public IntPtr Handle => GetRootWindowHandle();

		/// <summary>
		/// Gets the shared "no" cursor handle. Note: This value is cached.
		/// </summary>
		public IntPtr SecondaryHandle => LoadSharedCursor(ref _SecondaryHandle, IDC_NO);

		#endregion

		#region Public methods

		public void Reset()
		{
			// When Owned is false, only the position is refreshed, and NativeHandle keeps the
			// value from the last full query.
			if (Owned)
			{
				_CursorInfo.Size = _ManagedStructSize;
				NativeMethods.GetCursorInfo(ref _CursorInfo);
			}
			else
			{
				NativeMethods.GetCursorPos(out _CursorInfo.Position);
			}

			_Handle = null;
		}

		#endregion

		#region Private methods

		private IntPtr GetRootWindowHandle()
		{
			if (false == _Handle.HasValue)
			{
				// WindowFromPoint may return a child control; GA_ROOT walks up to its top-level
				// window.
				_Handle = NativeMethods.GetAncestor(NativeMethods.WindowFromPoint(_CursorInfo.Position), GA_ROOT);
			}

			return _Handle.Value;
		}

		private IntPtr LoadSharedCursor(ref IntPtr? cache, int cursorId)
		{
			if (false == cache.HasValue)
			{
				// LR_SHARED loads the system's shared cursor, and whatever comes back, a zero
				// handle included, is cached and never retried.
				cache = NativeMethods.LoadImage(IntPtr.Zero, cursorId, IMAGE_CURSOR, 0, 0, LR_SHARED);
			}

			return cache.Value;
		}

		#endregion
	}
}
