/*
 * Tracks the app's Windows Store license and drives store purchases for an IActivationManager that
 * supports only purchase through the store. The constructor restores flags from
 * Cache.Values.UwpActivationCache so they can be read before the store answers.
 * LoadActivationState asks a StoreContext for the app license, recomputes IsFullVersion,
 * IsTrialMode and DaysLeft, saves them through SaveLicenseToCache and reports whether they
 * changed. Its first successful context lookup also subscribes to OfflineLicensesChanged, which
 * reruns the load and sends the result to OnActivationStateChanged. RequestPurchaseApp starts the
 * store purchase and, on success, marks the app fully licensed the same way.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Interop;
using Unclassified.TxLib;
using WindowTop.Helpers;
using Windows.Foundation;
using Windows.Services.Store;
using AsyncStatus = Windows.Foundation.AsyncStatus;

namespace WindowTop.Managers.ActivationManagers
{
	public class UwpActivationManager : IActivationManager
	{
		private static readonly AppLogger log = new AppLogger();

		private const string STORE_PRODUCT_ID = "STORE_PRODUCT_ID_PLACEHOLDER";
		/// <summary>
		/// Store deep link built from STORE_PRODUCT_ID; OpenPurchasePage launches it, while
		/// RequestPurchaseApp passes the ID to the store API directly.
		/// </summary>
		private const string STORE_SHORTCUT_LINK = @"ms-windows-store://pdp/?ProductId=" + STORE_PRODUCT_ID;

		public bool IsLicenseCached { get; private set; } = false;

		public bool IsFullVersion { get; private set; } = false;

		public bool IsTrialMode { get; private set; } = false;

		public int DaysLeft { get; private set; } = 0;
		/// <summary>
		/// Fixed at 30 and not read from the license; DaysLeft is computed from the license's
		/// expiration date instead.
		/// </summary>
		public int MaxDaysLeft => 30;

		/// <summary>
		/// These capability flags are all false, so callers should not offer these features; the
		/// product key, un-activation and reset methods below throw NotImplementedException.
		/// </summary>
		public bool IsFreeModeAllowed => false;

		public bool IsTrialModeAvailable => false;

		public bool IsProductKeyMethod => false;

		public bool SupportUnActivation => false;

		public bool SupportResetActivation => false;

		/// <summary>
		/// Invoked with true when an offline license change or a purchase alters IsFullVersion or
		/// IsTrialMode, and with false when a refresh left them unchanged.
		/// </summary>
		public Action<bool> OnActivationStateChanged { get; set; } = null;

		/// <summary>
		/// Keeps LoadActivationState from attaching the OfflineLicensesChanged handler more than
		/// once; it is cleared only after a store context was obtained, so a failed lookup leaves
		/// the next call to subscribe.
		/// </summary>
		private bool firstCall = true;

		/// <summary>
		/// Restores saved flags only when SaveLicenseToCache marked the cache as filled; otherwise
		/// the flags stay false and DaysLeft 0 until a load completes.
		/// </summary>
		public UwpActivationManager()
		{
			// Called first time during app start. Load cached stated
			if (Cache.Values.UwpActivationCache.IsLicenseCached)
			{
				IsTrialMode = Cache.Values.UwpActivationCache.IsTrialMode;
				IsFullVersion = Cache.Values.UwpActivationCache.IsFullVersion;
				DaysLeft = Cache.Values.UwpActivationCache.DaysLeft;
				IsLicenseCached = true;
			}
		}

		/// <summary>
		/// The reload's change flag goes to OnActivationStateChanged as it is set when the event
		/// fires; failures here are only logged.
		/// </summary>
		private void StoreContextOnOfflineLicensesChanged(StoreContext sender, object args)
		{
			LoadActivationState(OnActivationStateChanged, error =>
			{
				log.Error("Failed to refresh activation state on StoreContextOnOfflineLicensesChanged event. Error " + error);
			});
		}

		/// <summary>
		/// Sets activation state. If call of this method results in change of activation state, calls OnActivationStateChanged action.
		/// </summary>
		public void LoadActivationState(Action<bool> onActivationLoaded = null, Action<string> onActivationLoadFailed = null)
		{
			// No owner window handle is passed here, unlike RequestPurchaseApp, which passes its
			// window's handle.
			StoreContext storeContext = UwpStoreContextManager.GetStoreContextForApp(IntPtr.Zero);

			if (storeContext == null)
			{
				log.Error("Failed to get storeContext object in UwpActivationManager");
				onActivationLoadFailed?.Invoke(log.LastLog);
				return;
			}

			if (firstCall)
			{
				firstCall = false;
				storeContext.OfflineLicensesChanged += StoreContextOnOfflineLicensesChanged;
			}

			// The call returns at once and state changes later in the completion callback, so
			// callers should use the callbacks rather than read the properties right after this
			// method returns.
			var getLicenseTask = storeContext.GetAppLicenseAsync();

			getLicenseTask.GetAwaiter().OnCompleted(() =>
			{
				// Only Completed and Error are handled; any other status, such as Canceled,
				// invokes neither callback.
				switch (getLicenseTask.Status)
				{
					// The asynchronous operation completed successfully
					case AsyncStatus.Completed:
						StoreAppLicense appLicense = getLicenseTask.GetResults();
						if (appLicense == null)
						{
							log.Error("Failed to get the UWP license information");
							onActivationLoadFailed?.Invoke(Tx.T("Failed to get the UWP license information"));
							return;
						}

						// Parse app license information.
						bool currentFullVersionStatus = IsFullVersion;
						// The previous flags are kept so the callback can report whether this
						// refresh changed anything.
						bool currentTrialStatus = IsTrialMode;

						IsFullVersion = appLicense.IsActive;
						// A trial counts only while the license is active: IsActive false with
						// IsTrial true gives no trial and no full version.
						IsTrialMode = appLicense.IsActive && appLicense.IsTrial;

						if (IsTrialMode)
						{
							// Days are rounded with Math.Round's default round-to-even rule: 2.6
							// days gives 3, 1.5 gives 2, 0.5 gives 0. DaysLeft changes only here,
							// so outside a trial it keeps its earlier or cached value.
							DaysLeft = (int)Math.Round((appLicense.ExpirationDate - DateTime.Now).TotalDays);
							// Zero or negative days, including the 0.5-day case, count as an
							// expired trial and turn both flags off.
							if (DaysLeft <= 0)
							{
								IsTrialMode = IsFullVersion = false;
							}
							// A fix for for the following cases.
							// If sideload and purchase name are different, it will cause trial to return to false.
							// This change did not occur for who had a trial or full version already. (new user)
							else if (!IsFullVersion)
							{
								IsFullVersion = true;
							}
						}

						// The state is cached even when unchanged, so the constructor on the next
						// start sees the latest values.
						SaveLicenseToCache();
						// True if either flag differs from before; for example, moving from trial
						// to full version gives true.
						onActivationLoaded?.Invoke(currentFullVersionStatus != IsFullVersion || currentTrialStatus != IsTrialMode);
						break;

					// The asynchronous operation completed with errors
					case AsyncStatus.Error:
						log.Error($"An asynchronous operation to get the UWP app license failed due to an unknown error (Error code: {getLicenseTask.ErrorCode}");
						onActivationLoadFailed?.Invoke(log.LastLog);
						break;
				}

			});

		}

		public void OpenPurchasePage()
		{
			Process.Start(STORE_SHORTCUT_LINK);
		}

		// In UWP you never should be able to set trial mode from within the software!
		public void SetTrialMode()
			=> throw new NotImplementedException($"In UWP you never should be able to set trial mode from within the software." +
				$"If you got this error, it is bug, contact the developer for support");

		// In UWP you never should be able to set trial mode from within the software!
		public bool UpdateTrailMode()
			=> throw new NotImplementedException($"This method (UpdateTrailMode) should not be called, use HandleActivationState instead." +
				$"If you got this error, it is bug. contact the developer for support");

		/// <summary>
		/// Constructed to mirror the Windows App API sales task call
		/// 
		/// See: https://docs.microsoft.com/en-us/windows/uwp/monetize/trigger-the-purchase-of-an-app
		/// </summary>
		public void RequestPurchaseApp(Window ownerWindow = null, Action onActivated = null, Action<string> onFailActivate = null)
		{
			IntPtr windowHandle = IntPtr.Zero;

			if (ownerWindow != null)
			{
				// EnsureHandle creates the native window handle if it does not exist yet, so a
				// window that has not been shown can still be passed.
				windowHandle = new WindowInteropHelper(ownerWindow).EnsureHandle();
			}

			StoreContext storeContext = UwpStoreContextManager.GetStoreContextForApp(windowHandle);

			if (storeContext == null)
			{
				log.Error("Failed to get storeContext object in UwpActivationManager");
				onFailActivate?.Invoke(log.LastLog);
				return;
			}

			// The purchase result is handled in the completion callback; this method returns
			// before the user finishes the store dialog.
			var requestPurchaseTask = storeContext.RequestPurchaseAsync(STORE_PRODUCT_ID);

			requestPurchaseTask.GetAwaiter().OnCompleted(() =>
			{
				log.Info($"requestPurchaseTask.Status={requestPurchaseTask.Status}");

				// Flags are recorded before any change so OnActivationStateChanged can be told
				// whether the purchase altered them.
				bool currentFullVersionStatus = IsFullVersion;
				bool currentTrialStatus = IsTrialMode;

				switch (requestPurchaseTask.Status)
				{
					// Started leads to no toast and no callback.
					case AsyncStatus.Started:
						break;

					// Canceled and Error show the raw status in a toast and pass the same text to
					// onFailActivate.
					case AsyncStatus.Canceled:
					case AsyncStatus.Error:
						string taskStatus = $"Product was not purchased due to an Unknown Error (requestPurchaseTask.Status={requestPurchaseTask.Status})";
						App.ToastManager.ShowError(taskStatus);
						onFailActivate?.Invoke(taskStatus);
						break;

					case AsyncStatus.Completed:
						var wasAppPurchased = requestPurchaseTask.GetAwaiter().GetResult();
						// An extended error takes priority over the reported status: it is treated
						// as a failure and the status switch is skipped.
						if (wasAppPurchased.ExtendedError != null)
						{
							log.Error("Purchase failed: ExtendedError: " + wasAppPurchased.ExtendedError.Message);
							App.ToastManager.ShowError(log.LastLog);
							onFailActivate?.Invoke(log.LastLog);
							break;
						}

						log.Info($"StorePurchaseStatus={wasAppPurchased.Status}");

						switch (wasAppPurchased.Status)
						{
							// Owning the app already is shown with an error toast, but the state
							// is still set to full version and onActivated runs, the same as a new
							// purchase.
							case StorePurchaseStatus.AlreadyPurchased:
								App.ToastManager.ShowError(Tx.T("TEXT_You already bought this app"));
								IsFullVersion = true;
								IsTrialMode = false;
								SaveLicenseToCache();
								// Unlike LoadActivationState, a successful purchase reports both
								// through OnActivationStateChanged and through onActivated.
								OnActivationStateChanged?.Invoke(currentFullVersionStatus != IsFullVersion || currentTrialStatus != IsTrialMode);
								onActivated?.Invoke();
								break;

							case StorePurchaseStatus.Succeeded:
								App.ToastManager.ShowSuccess(Tx.T("TEXT_Your purchase was successful"), "WindowTop");
								IsFullVersion = true;
								IsTrialMode = false;
								SaveLicenseToCache();
								OnActivationStateChanged?.Invoke(currentFullVersionStatus != IsFullVersion || currentTrialStatus != IsTrialMode);
								onActivated?.Invoke();
								break;

							// A declined or cancelled purchase only shows a notification; neither
							// onActivated nor onFailActivate is called.
							case StorePurchaseStatus.NotPurchased:
								App.ToastManager.ShowNotification(Tx.T("Product was not purchased_ it may have been canceled"), "WindowTop");
								break;

							case StorePurchaseStatus.NetworkError:
								var networkErrorMsg = Tx.T("Product was not purchased due to a Network Error");
								App.ToastManager.ShowError(networkErrorMsg);
								onFailActivate?.Invoke(networkErrorMsg);
								break;

							case StorePurchaseStatus.ServerError:
								var serverErrorMsg = Tx.T("Product was not purchased due to a Server Error");
								App.ToastManager.ShowError(serverErrorMsg);
								onFailActivate?.Invoke(serverErrorMsg);
								break;

							// Any other status is reported as an unknown failure.
							default:
								var otherErrorMsg = Tx.T("Product was not purchased due to an Unknown Error");
								App.ToastManager.ShowError(otherErrorMsg);
								onFailActivate?.Invoke(otherErrorMsg);
								break;
						}
						break;
				}
			});
		}

		/// <summary>
		/// Throws because IsProductKeyMethod is false; callers are expected to check that flag
		/// before calling.
		/// </summary>
		public void RequestActivateProductKey(string productKey, Action onActivated, Action<string> onFailActivate,
			Action<string> onIllegalActivation)
			=> throw new NotImplementedException($"This method (RequestActivateProductKey) should not be called in the current IActivationManager implementation" +
				$"because IsProductKeyMethod property is false. This is the UWP implementation of IActivationManager." +
				$"If you got this error, it is bug. contact the developer for support");

		public void RequestDeActivate(Action onUnActivated, Action<string> onUnActivateFailed)
			=> throw new NotImplementedException($"This method (RequestDeActivate) should not be called in the current IActivationManager implementation" +
				$"because SupportUnActivation property is false.");

		public void RequestCleanActivateProductKey(string productKey, Action onSuccess, Action<string> onFailure)
			=> throw new NotImplementedException($"This method (RequestCleanActivateProductKey) should not be called in the current IActivationManager implementation" +
				$"because SupportResetActivation property is false.");

		/// <summary>
		/// Copies the current flags and DaysLeft into the shared cache and marks both the cache and
		/// this instance as holding a license state.
		/// </summary>
		private void SaveLicenseToCache()
		{
			Cache.Values.UwpActivationCache.IsTrialMode = IsTrialMode;
			Cache.Values.UwpActivationCache.IsFullVersion = IsFullVersion;
			Cache.Values.UwpActivationCache.DaysLeft = DaysLeft;
			Cache.Values.UwpActivationCache.IsLicenseCached = true;
			IsLicenseCached = true;
		}
	}
}
