/*
 * Keeps one ProcessItem per process ID in a static dictionary so that an item's cached icon and
 * elevation state are reused across lookups. Lookups by process or by window handle either return
 * the cached item or create and store a new one, and return null instead of throwing on failure.
 * RemoveItem drops an entry so that the next lookup builds a fresh item.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Logging;
using ProcessItems2;
using WindowHelpers;

namespace ProcessCache
{
	/// <summary>
	/// Provides some utility methods for processes.
	/// </summary>
	public static class ProcessItemCache
	{
		#region Private members

		private static readonly Logger2 Logger = new Logger2("29VVX");

		/// <summary>
		/// The ID lookup.
		/// </summary>
		/// <remarks>
		/// Note: This is not thread-safe.
		/// </remarks>
		private static Dictionary<int, ProcessItem> _ProcessIdLookup = new Dictionary<int, ProcessItem>();

		#endregion

		#region Public methods

		/// <summary>
		/// Gets a process item for the process.
		/// </summary>
		/// <param name="process">The process.</param>
		public static ProcessItem GetOrCreateItem(Process process)
		{
			ProcessItem processItem;

			try
			{
				// Lookup is by ID only, so a Process object with a reused ID gets the existing
				// item and its cached data.
				if (_ProcessIdLookup.ContainsKey(process.Id))
				{
					processItem = _ProcessIdLookup[process.Id];
				}
				else
				{
					processItem = new ProcessItem(process);
					_ProcessIdLookup.Add(process.Id, processItem);
				}
			}
			catch (Exception ex)
			{
				Logger.Log($"Failed to get process item. {ex}", false);
				// Any failure, such as a null process or an error reading its ID, is logged and
				// turns into null, so callers must check for null.
				processItem = null;
			}

			return processItem;
		}

		/// <summary>
		/// Gets a <see cref="ProcessItem"/> for the window.
		/// </summary>
		/// <param name="handle">The window handle.</param>
		public static ProcessItem GetItemByHandle(IntPtr handle)
		{
			try
			{
				var process = WindowUtilities.GetProcessByWindow(handle);
				// GetOrCreateItem already returns null on its own errors; this catch covers a
				// failure while resolving the process from the handle.
				return GetOrCreateItem(process);
			}
			catch (Exception ex)
			{
				Logger.Log($"Failed to get process item by hwnd. {ex}", false);
				return null;
			}
		}

		public static void RemoveItem(ProcessItem processItem)
		{
			if (_ProcessIdLookup.ContainsKey(processItem.ProcessId))
			{
				// Only the cache entry is removed; the item itself is not changed.
				_ProcessIdLookup.Remove(processItem.ProcessId);
			}
		}

		#endregion
	}
}
