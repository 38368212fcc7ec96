/*
 * Wraps one OS process with its ID and "name.exe", captured once in the constructor, plus per-item
 * caches for elevation and icon that are filled on first read. Later reads of IsElevated and Icon
 * return the cached values and do not query the process again. Windows is a list that callers fill
 * with the process's windows.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using Logging;
using WindowHelpers;
using WindowTargets;

namespace ProcessItems2
{
	/// <summary>
	/// <para>Represents a process item. Note: This is a class because the icon is refreshed when a new instance is created.</para>
	/// <para>Note: This should not be cloned because the process may change during runtime.</para>
	/// </summary>
	public class ProcessItem
	{
		#region Private members

		private readonly Logger2 Logger = new Logger2("1OK7S");

		private Process _Process;

		/// <summary>
		/// Gets the process ID.
		/// </summary>
		private int _ProcessId;

		/// <summary>
		/// Gets the process file name, that is: filename.ext
		/// </summary>
		private string _ProcessName;

		/// <summary>
		/// Gets whether the process is elevated. Note: This value is cached.
		/// </summary>
		private bool? _IsElevated;

		/// <summary>
		/// Gets the process file icon. Note: This value is cached.
		/// </summary>
		private Icon _Icon;

		/// <summary>
		/// Gets whether <see cref="_Icon" /> was updated.
		/// </summary>
		private bool _IsIconUpdated;

		#endregion


		#region Public properties

		/// <summary>
		/// Starts empty and is never filled inside this class.
		/// </summary>
		public List<AnchorWindowItem> Windows { get; set; } = new List<AnchorWindowItem>();

		/// <summary>
		/// Gets the process.
		/// </summary>
		public Process Process => _Process;

		/// <summary>
		/// Gets the process ID.
		/// </summary>
		public int ProcessId => _ProcessId;

		/// <summary>
		/// Gets the process file name.
		/// </summary>
		public string ProcessName => _ProcessName;

		/// <summary>
		/// Gets whether the process is elevated.
		/// </summary>
		public bool IsElevated => QueryIsElevated();

		/// <summary>
		/// Gets the process file icon.
		/// </summary>
		public Icon Icon => LoadIcon();

		#endregion

		#region Constructor

		/// <summary>
		/// Creates a new instance.
		/// </summary>
		public ProcessItem(Process process)
		{
			_Process = process;
			_ProcessId = process.Id;
			// The ID and name are read once here, so later reads of ProcessId and ProcessName
			// never touch the Process object again.
			_ProcessName = process.ProcessName + ".exe";
		}

		#endregion

		#region Private methods

		/// <summary>
		/// Gets whether the process is elevated. Note: This value is cached.
		/// </summary>
		private bool QueryIsElevated()
		{
			// The query runs at most once per item; after that the cached value is returned even
			// if the process changes.
			if (false == _IsElevated.HasValue)
			{
				_IsElevated = WindowUtilities.IsProcessElevated(ProcessId);
			}

			return _IsElevated.Value;
		}

		/// <summary>
		/// Gets the process file icon. Note: This value is cached.
		/// </summary>
		private Icon LoadIcon()
		{
			// The flag, not a null check, guards the load, so a null icon or a failed load is also
			// cached and never retried.
			if (false == _IsIconUpdated)
			{
				try
				{
					_Icon = WindowUtilities.GetProcessIcon(Process.Id);
				}
				catch (Exception ex)
				{
					Logger.Error($"Failed to get process icon for ${ProcessName}. {ex}");
				}

				// The flag is set even after an exception, so Icon then returns null (or the icon
				// from a prior load) without retrying.
				_IsIconUpdated = true;
			}

			return _Icon;
		}

		#endregion
	}
}
