/*
 * Implements the activation interface for a copy installed from the Microsoft Store. Ownership is
 * first seeded from a cached flag at construction. LoadActivationStateAsync then checks for a
 * purchase of the full app made no later than a cutoff date, and after that for a durable pro
 * add-on. Trial state is delegated to the shared TrialManager, and ads mode is always off. A
 * purchase made through the store dialog that ends as succeeded or already owned sets IsPurchased,
 * writes it to the cache and raises OnActivationStateChanged. Product-key, deactivation and reset
 * requests throw.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Unclassified.TxLib;
using Windows.ApplicationModel.Store;
using Windows.Services.Store;
using Windows.UI.Notifications;
using WindowTop.DataUnits;
using WindowTop.Helpers;
using WindowTop.Managers.ActivationManagers.Common;
using WindowTop.Managers.ActivationManagers.UwpActivationManager.Models.SkuExtendedJsonData;
using WindowTop.Managers.ActivationManagers.StoreActivationManager;
using WindowTop.Managers.ActivationManagers.UwpActivationManager;
using TrialManager = WindowTop.Managers.ActivationManagers.Common.TrialManager;
using Timer = System.Timers.Timer;

namespace WindowTop.Managers.ActivationManagers.UwpActivationManager
{
	/// <summary>
	/// This class should contain the UWP specific implementation of IActivationManager
	/// </summary>
	public class UwpActivationManager : IActivationManager
	{
		private static readonly AppLogger log = new AppLogger();

		private const string STORE_PRODUCT_ID = "9PG6GHB4CT57";
		private const string STORE_SHORTCUT_LINK = "ms-windows-store://pdp/?ProductId=" + STORE_PRODUCT_ID;
		private const string STORE_PRO_ADDON_ID = "9NQHMVMF4VDD";

		/// <summary>
		/// Set to true by the constructor when the cache holds an entry, and by SaveLicenseToCache.
		/// It is never reset to false here.
		/// </summary>
		public bool IsLicenseCached { get; private set; }
		public bool IsAdsModeSupported => false;
		public bool AdsTermsAccept { get; set; }
		public bool IsAdsMode => IsAdsModeSupported;
		public bool IsPurchased { get; private set; }
		
		/// <summary>
		/// IsAdsMode is always false here, so this reduces to being in trial or having purchased.
		/// </summary>
		public bool IsActivated => IsTrialMode || IsPurchased || IsAdsMode;
		public bool IsTrialMode => TrialManager.TrialManager.IsTrialMode;
		public int DaysLeft => TrialManager.TrialManager.DaysLeft;
		public int MaxDaysLeft => 30;
		public bool IsFreeModeAllowed => true;
		/// <summary>
		/// Trial is offered only to users who have not purchased.
		/// </summary>
		public bool IsTrialModeAvailable => TrialManager.TrialManager.IsTrialModeAvailable && !IsPurchased;
		public bool IsProductKeyMethod => false;
		public bool SupportUnActivation => false;
		public bool SupportResetActivation => false;
		public Action<bool> OnActivationStateChanged { get; set; }

		/// <summary>
		/// Makes sure the OfflineLicensesChanged handler is attached only once, however many times
		/// LoadActivationStateAsync runs.
		/// </summary>
		private bool firstCall = true;

		/// <summary>
		/// Restores only the cached purchase flag. A cached false still counts as a cached license.
		/// With no cache entry, IsPurchased stays false until LoadActivationStateAsync runs.
		/// </summary>
		public UwpActivationManager()
		{
			if (Cache.Values.UwpActivation.IsLicenseCached)
			{
				IsPurchased = Cache.Values.UwpActivation.IsFullVersion;
				IsLicenseCached = true;
			}
		}

		private async Task StoreContextOnOfflineLicensesChangedAsync()
		{
			var result = await LoadActivationStateAsync();
			if (!result.IsActivationLoaded)
				log.Error("Failed to refresh activation state on StoreContextOnOfflineLicensesChangedAsync event. Error " + result.LoadingFailureMessage);
		}

		/// <summary>
		/// Runs the async reload synchronously on the store event's thread.
		/// GetAwaiter().GetResult() rethrows any exception unwrapped rather than as an
		/// AggregateException.
		/// </summary>
		private void StoreContextOnOfflineLicensesChanged_EventHandler(StoreContext sender, object args)
		{
			StoreContextOnOfflineLicensesChangedAsync().GetAwaiter().GetResult();
		}

		/// <summary>
		/// Logs and returns null when no store context is available, the query reports an error, or
		/// no product map comes back. Callers must treat null as having no add-ons.
		/// </summary>
		private static async Task<List<StoreProduct>> GetAllDurableAddonsAsync(StoreContext storeContext = null)
		{
			storeContext ??= UwpStoreContextManager.GetStoreContextForApp();
			if (storeContext == null)
			{
				log.Error("Failure in GetAllDurableAddonsAsync. Failed to get storeContext instance");
				return null;
			}
			// Only durable add-on kinds are requested, and the pro add-on is looked up among them
			// by StoreId.
			var addOnKeyTypes = new string[] { "Durable" };
			StoreProductQueryResult queryResult = await storeContext.GetAssociatedStoreProductsAsync(addOnKeyTypes);
			if (queryResult.ExtendedError != null)
			{
				log.Error($"Failure in GetAllDurableAddonsAsync. Failed to get list of addons. Error: " + queryResult.ExtendedError.Message);
				return null;
			}
			if (queryResult.Products == null)
			{
				log.Error($"Failure in GetAllDurableAddonsAsync. No products returned");
				return null;
			}
			return queryResult.Products.Values.ToList();
		}

		/// <summary>
		/// Decides whether the app itself, not the add-on, was bought no later than the cutoff.
		/// Every store or parse failure yields false rather than throwing, so the caller falls
		/// through to the add-on check.
		/// </summary>
		private static async Task<bool> GetIsAppLegacyPurchasedAsync(StoreContext storeContext)
		{
			// ParseExact gives midnight with an unspecified kind, which ToUniversalTime treats as
			// local time and converts to UTC.
			var dtAddonReleaseDate = DateTime.ParseExact("2021-09-21", "yyyy-MM-dd", null).ToUniversalTime();

			StoreProductResult queryResult = await storeContext.GetStoreProductForCurrentAppAsync();

			if (queryResult.ExtendedError != null)
			{
				log.Error($"Failure in GetIsAppLegacyPurchasedAsync() method. Error: " + queryResult.ExtendedError.Message);
				return false;
			}

			var storeProduct = queryResult.Product;
			if (storeProduct == null)
			{
				log.Error($"Failure in GetIsAppLegacyPurchasedAsync(). storeProduct returned null");
				return false;
			}
			if(storeProduct.Skus == null)
			{
				log.Error($"Failure in GetIsAppLegacyPurchasedAsync(). Skus is null");
				return false;
			}
			// Each SKU carries its own JSON. A SKU whose JSON fails to parse, or that has no
			// CollectionData, is skipped without ending the loop.
			foreach (var sku in storeProduct.Skus)
			{
				SkuExtendedJsonData skuData;
				try
				{
					skuData = SkuExtendedJsonData.GetFromJson(sku.ExtendedJsonData);
				}
				catch(Exception ex)
				{
					log.Error($"Failure in GetIsAppLegacyPurchasedAsync(). Failed to parse skuData. Error: " + ex.Message);
					continue;
				}
				if (skuData.Sku == null || skuData.Sku.CollectionData == null) continue;
				var coll = skuData.Sku.CollectionData;

				// All four conditions must hold. For example, an active Full SKU of this product
				// acquired one day after the cutoff gives false, so ownership must then come from
				// the add-on.
				if (coll.productId == STORE_PRODUCT_ID &&
					coll.skuType == "Full" &&
					coll.status == "Active" &&
					coll.acquiredDate <= dtAddonReleaseDate)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Outside a store install, the app counts as purchased outright. Otherwise order matters:
		/// the legacy and add-on checks run only while IsPurchased is still false, so a cached true
		/// skips both store queries. The trial register time is refreshed before UpdateTrialMode
		/// recomputes the trial. A missing store context is the only failing result.
		/// </summary>
		public async Task<LoadActivationStateResult> LoadActivationStateAsync()
		{
			if (!StoreReader.IsInstalledFromStore())
			{
				IsPurchased = true;
				return new LoadActivationStateResult(true, null, true);
			}

			// Init store context
			var storeContext = UwpStoreContextManager.GetStoreContextForApp();
			if (storeContext == null)
			{
				var logMsg = "Author forgot to initialize store context. store->null";
				log.Error(logMsg);
				return new LoadActivationStateResult(false, logMsg);
			}

			if (firstCall)
			{
				firstCall = false;
				// From then on, store license changes rerun this same method through the handler.
				storeContext.OfflineLicensesChanged += StoreContextOnOfflineLicensesChanged_EventHandler;
			}
			
			if (!IsPurchased)
				IsPurchased = await GetIsAppLegacyPurchasedAsync(storeContext);

			await TrialManager.TrialManager.UpdateAndGetTrialRegisterTimeAsync();

			if (!IsPurchased)
			{
				var durableAddons = await GetAllDurableAddonsAsync(storeContext);
				var proAddon = durableAddons?.FirstOrDefault(p => p.StoreId == STORE_PRO_ADDON_ID);
				// IsPurchased becomes true only when the add-on is found and is in the user's
				// collection. A null list or a missing add-on leaves it false.
				IsPurchased = proAddon != null && proAddon.IsInUserCollection;
			}

			TrialManager.TrialManager.UpdateTrialMode();

			return new LoadActivationStateResult(true, null, true);
		}


		public void OpenPurchasePage()
		{
			// UseShellExecute lets the shell open the ms-windows-store URI with its registered
			// handler instead of treating it as an executable.
			Process.Start(new ProcessStartInfo(STORE_SHORTCUT_LINK) { UseShellExecute = true });
		}

		/// <summary>
		/// The activation outcome goes to the app, but the returned value is only the trial state.
		/// </summary>
		public async Task<Result<bool>> RequestSetTrialModeAsync(Window ownerWindow = null)
		{
			await TrialManager.TrialManager.UpdateAndGetTrialRegisterTimeAsync();
			var activated = TrialManager.TrialManager.UpdateTrialMode();
			App.Instance.HandleActivationState(activated);
			return new Result<bool>(TrialManager.TrialManager.IsTrialMode);
		}



		/// <summary>
		/// Pass-through that returns whatever TrialManager.UpdateTrialMode reports.
		/// </summary>
		public bool UpdateTrailMode()
		{
			return TrialManager.TrialManager.UpdateTrialMode();
		}
		/// <summary>
		/// A zero handle is used when no owner window is given. With a window, EnsureHandle creates
		/// its HWND if needed so the store dialog has a parent. Failing to get a store context
		/// gives a failed Result carrying the last log message.
		/// </summary>
		private static async Task<Result<StorePurchaseResult>> RequestGetProductAsync(string productId, Window ownerWindow = null)
		{
			var windowHandle = new IntPtr(0);
			if(ownerWindow != null)
				windowHandle = new WindowInteropHelper(ownerWindow).EnsureHandle();
			var storeContext = UwpStoreContextManager.GetStoreContextForApp(windowHandle);
			if (storeContext == null)
			{
				log.Error("Failed to get storeContext object in UwpActivationManager");
				return new Result<StorePurchaseResult>(log.LastLog, null);
			}
			return new Result<StorePurchaseResult>(await storeContext.RequestPurchaseAsync(productId));
		}

		/// <summary>
		/// Buys the pro add-on, not the app's own product ID. Only Succeeded and AlreadyPurchased
		/// change state. Every other status returns false and leaves IsPurchased and the cache
		/// untouched.
		/// </summary>
		public async Task<Result<bool>> RequestPurchaseAppAsync(Window ownerWindow = null)
		{
			Result<StorePurchaseResult> purchaseRsl = await RequestGetProductAsync(STORE_PRO_ADDON_ID, ownerWindow);
			if (purchaseRsl.IsFailed)
			{
				log.Error("Failed in RequestPurchaseAppAsync. Reason: " + purchaseRsl.ErrorMessage);
				return new Result<bool>(log.LastLog, false);
			}

			var purchaseResult = purchaseRsl.Value;
			if (purchaseResult.ExtendedError != null)
			{
				log.Error(string.Format("Failed in RequestPurchaseAsync. Error: {0}", purchaseResult.ExtendedError));
				return new Result<bool>(log.LastLog, false);
			}

			// Captured before the switch so listeners learn whether anything changed. For example,
			// a trial user who buys goes from false to true in IsPurchased, so true is passed.
			bool prevIsPurchased = IsPurchased;
			bool prevIsTrialMode = IsTrialMode;
			log.Info($"StorePurchaseStatus={purchaseResult.Status}");
			switch (purchaseResult.Status)
			{
				case StorePurchaseStatus.AlreadyPurchased:
					App.ToastManager.ShowError(Tx.T("TEXT_You already bought this app"));
					IsPurchased = true;
					// The cache is written before listeners are notified, so they see the full
					// version already persisted.
					SaveLicenseToCache();
					OnActivationStateChanged?.Invoke(prevIsPurchased != IsPurchased || prevIsTrialMode != IsTrialMode);
					return new Result<bool>(true);

				// The in-app purchase was successful.
				case StorePurchaseStatus.Succeeded:
					App.ToastManager.ShowSuccess(Tx.T("TEXT_Your purchase was successful"), "WindowTop");
						IsPurchased = true;
					SaveLicenseToCache();
					OnActivationStateChanged?.Invoke(prevIsPurchased != IsPurchased || prevIsTrialMode != IsTrialMode);
					return new Result<bool>(true);

				// The user cancelled the purchase process.
				case StorePurchaseStatus.NotPurchased:
					App.ToastManager.ShowNotification(Tx.T("Product was not purchased_ it may have been canceled"), "WindowTop");
					// Returns false with no error text, unlike the error statuses below.
					return new Result<bool>(false);

				// The purchase process was not successful due to a Network Error.
				case StorePurchaseStatus.NetworkError:
					string networkErrorMessage = Tx.T("Product was not purchased due to a Network Error");
					App.ToastManager.ShowError(networkErrorMessage);
					return new Result<bool>(networkErrorMessage, false);

				// The in-app purchase was not successful due to a Server Error.
				case StorePurchaseStatus.ServerError:
					string serverErrMessage = Tx.T("Product was not purchased due to a Server Error");
					App.ToastManager.ShowError(serverErrMessage);
					return new Result<bool>(serverErrMessage, false);

				// The in-app purchase was not successful due to an Unknown or Other Error.
				// i.e: You have to install/login windows update to complete buying, which will performed by system completely
				// So when we called the buying process with this error received. it means, user didn't pressed any buy button and ignored buying
				default:
					string errMessage = Tx.T("Product was not purchased due to an Unknown Error");
					App.ToastManager.ShowError(errMessage);
					return new Result<bool>(errMessage, false);
			}
		}

		public void RequestActivateProductKey(string productKey, Action onActivated, Action<string> onFailActivate, Action<string> onIllegalActivation)
		{
			throw new NotImplementedException("This method (RequestActivateProductKey) should not be called in the current IActivationManager implementation" +
				"because IsProductKeyMethod property is false. This is the UWP implementation of IActivationManager." +
				"If you got this error, it is bug. contact the developer for support");
		}

		public void RequestDeActivate(Action onUnActivated, Action<string> onUnActivateFailed)
		{
			throw new NotImplementedException("This method (RequestDeActivate) should not be called in the current IActivationManager implementation" +
				"because SupportUnActivation property is false.");
		}
        
		/// <summary>
		/// Ads mode is not supported here, so there is nothing to record.
		/// </summary>
		public void NotifyAdsEnabled(bool enabled)
		{
		}

		public void RequestCleanActivateProductKey(string productKey, Action onSuccess, Action<string> onFailure)
		{
			throw new NotImplementedException("This method (RequestCleanActivateProductKey) should not be called in the current IActivationManager implementation" +
				"because SupportResetActivation property is false.");
		}


		/// <summary>
		/// Stores the current IsPurchased even when it is false, and marks the cache as filled so
		/// the next construction restores it.
		/// </summary>
		private void SaveLicenseToCache()
		{
			Cache.Values.UwpActivation.IsFullVersion = IsPurchased;
			Cache.Values.UwpActivation.IsLicenseCached = true;
			IsLicenseCached = true;
		}
	}
}
