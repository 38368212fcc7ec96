/*
 * Runs actions on the main UI thread or on new threads, and routes every exception from an action
 * to the app's fatal-error display instead of letting it reach the caller. Work can go through the
 * WPF dispatcher, with an optional timeout, or onto a LIFO stack that is drained one action at a
 * time by RunNextQueued while QueueEnabled is true. Actions can optionally run while holding the
 * lock on AppContext.Instance.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows.Threading;
using AppHost;
using DpiScaling;
using Logging;
using AppContext = AppHost.AppContext;

namespace UiThread
{
	public class UiDispatcher
	{
		/// <summary>
		/// The managed thread ID of the main UI thread.
		/// </summary>
		public static int UiThreadId { get; set; }

		/// <summary>
		/// Gets or sets whether queued actions are run by <see cref="RunNextQueued"/>.
		/// </summary>
		public static bool QueueEnabled { get; set; }

		#region Private members

		private static readonly Logger2 Logger = new Logger2("IFCHS");
		/// <summary>
		/// A stack, so the most recently pushed action runs first.
		/// </summary>
		private static readonly ConcurrentStack<Action> Stack = new ConcurrentStack<Action>();

		#endregion

		#region Public methods

		public static void RunNextQueued()
		{
			if (!QueueEnabled)
			{
				return;
			}

			// Runs at most one action per call; the loop that drains the stack lies with the
			// callers.
			if (Stack.TryPop(out var action))
			{
				action();
			}
		}

		public static void RunOnBackgroundThread(Action action, bool useLock = true)
		{
			// A new thread is started for every call; useLock defaults to true here, so these
			// actions are serialized on AppContext.Instance.
			var thread = new Thread(() => { RunAction(action, useLock); });
			thread.Start();
		}

		public static void RunOnUiThread(Action action, bool wait = true, bool useLock = false)
		{
			if (!DpiScaler.IsOnUiThread())
			{
				DispatchInvoke(action, wait, useLock);
				return;
			}

			RunAction(action, false);
		}

		/// <summary>
		/// Runs the action on the main UI thread through its dispatcher.
		/// </summary>
		public static void RunInUiThread2(Action action, bool wait = false, int timeout = 1000, DispatcherPriority priority = DispatcherPriority.ApplicationIdle, Action onTimeout = null)
		{
			if (DpiScaler.IsOnUiThread())
			{
				if (action != null) RunAction(action, false);
				return;
			}

			// The timeout passed here is 1000 ms unless given, which overrides the 15000 ms
			// default of RunInUiThread.
			RunInUiThread(action, wait, timeout, priority, onTimeout);
		}

		/// <summary>
		/// Runs the action on the main UI thread, or queues it for the main UI thread.
		/// </summary>
		public static void DispatchInvoke(Action action, bool wait = true, bool useLock = false)
		{
			if (Thread.CurrentThread.ManagedThreadId == UiThreadId)
			{
				RunAction(action, false);
				return;
			}

			if (false == wait)
			{
				// Nothing waits for this action, and it runs only when RunNextQueued is called
				// while QueueEnabled is true.
				Stack.Push(() => RunAction(action, false));
				return;
			}

			var waitHandle = new AutoResetEvent(false);
			var isLocked = Monitor.IsEntered(AppContext.Instance);
			if (isLocked)
			{
				// The waiting caller keeps holding the lock while the action runs on another
				// thread, so taking the lock there would block both threads forever.
				useLock = false;
			}

			Action blockingAction = () =>
			{
				RunAction(action, useLock);
				waitHandle.Set();
			};

			// With the queue off, a pushed action would never be popped and WaitOne would never
			// return, so the action runs on a new thread instead; the same happens when the caller
			// holds the lock.
			if (isLocked || !QueueEnabled)
			{
				new Thread(() => blockingAction()).Start();
			}
			else
			{
				Stack.Push(blockingAction);
			}

			// Returns because RunAction never throws, so Set always runs after the action.
			waitHandle.WaitOne();
			waitHandle.Dispose();
		}

		#endregion

		#region Private methods

		private static void RunInUiThread(Action action, bool wait = false, int timeout = 15000, DispatcherPriority priority = DispatcherPriority.ApplicationIdle, Action onTimeout = null)
		{
			if (AppContext.IsAppLaunched)
			{
				// Once the app has launched, ApplicationIdle is raised to Normal so the work is
				// not held back until the dispatcher is idle.
				priority = DispatcherPriority.Normal;
			}

			var dispatcher = AppContext.Instance.Dispatcher;

			if (false == wait)
			{
				dispatcher.BeginInvoke(new Action(() => RunAction(action, false)), priority);
				return;
			}

			var completionEvent = new AutoResetEvent(false);
			dispatcher.BeginInvoke(new Action(() =>
			{
				RunAction(action, false);
				completionEvent.Set();
			}), priority);

			// On timeout the action stays queued on the dispatcher and may still run later.
			if (completionEvent.WaitOne(timeout))
			{
				completionEvent.Dispose();
				return;
			}

			if (onTimeout != null)
			{
				onTimeout();
				return;
			}

			var ex = new Exception("There was timeout in RunInUiThread()");
			Logger.Log($"There was timeout in RunInUiThread(), {ex}", false);
			throw ex;
		}

		private static void RunAction(Action action, bool useLock = false)
		{
			try
			{
				if (useLock)
				{
					lock (AppContext.Instance)
					{
						action();
					}
				}
				else
				{
					action();
				}
			}
			catch (Exception ex)
			{
				// The error is posted asynchronously, so the failing thread is not blocked while
				// it is shown; if posting fails, it is logged as fatal instead.
				if (AppContext.Instance != null)
				{
					try
					{
						AppContext.Instance.Dispatcher.InvokeAsync(() => AppContext.Instance?.ShowFatalError(ex));
					}
					catch (Exception failure)
					{
						Logger.Log($"Failed to show the fatal error. failure: {failure}", false);
						Logger.Fatal(ex);
					}
				}
				else
				{
					Logger.Fatal(ex);
				}
			}
		}

		#endregion
	}
}
