/*
 * Runs an action only while the guard is enabled and no earlier action passed to it is still
 * running. Calls made before Enable, or from inside a running action, are dropped, not queued.
 */
using System;

namespace Reentrancy {
	/// <summary>
	/// Provides a way of reducing the amount of calls sent to an executor in a short time span.
	/// Normally, this is used to ignore quickly repeated events.
	/// </summary>
	public class ReentrancyGuard {
		/// <summary>
		/// When true, the guard lets events through.
		/// </summary>
		private bool active;

		/// <summary>
		/// When true, an action is currently being executed and further events are rejected.
		/// </summary>
		private bool rejecting;

		/// <summary>
		/// Enables the guard.
		/// </summary>
		public void Enable() {
			active = true;
		}

		/// <summary>
		/// Sends a new event to be processed by the guard.
		/// If no event is currently being executed, the action will be executed.
		/// </summary>
		/// <param name="action"></param>
		public void RunGuarded(Action action) {
			if (!active) {
				return;
			}

			if (rejecting) {
				return;
			}

			rejecting = true;
			try {
				action.Invoke();
			} finally {
				// Cleared in finally so that an exception from the action does not leave the guard
				// rejecting forever.
				rejecting = false;
			}
		}
	}
}
