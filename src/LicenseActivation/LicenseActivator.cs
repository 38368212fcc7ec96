/*
 * Checks, activates, unregisters and resets a product key against a remote license endpoint. The
 * result is kept in the Activation settings and shown through IWindowBehavior calls. Keys are
 * first screened locally by IsValidProductKey, then sent to the server with the id from
 * ComputerIdentifier.CreateComputerId. The server's reply counts as success only when its body is
 * exactly "Success". ValidateOnStartup, ValidateActivationAsync and ActivateKey all go through
 * CheckActivationIsValid, whose flag decides whether a network failure becomes a restricted pass
 * or a failure. The public methods other than IsValidProductKey read or rewrite the shared
 * LicenseKey, ComputerId and Validated settings.
 */
using Logging;
using WindowBehavior;
using Notifications.Wpf;
using Dialogs2;
using ComputerIdentity;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Unclassified.TxLib;

namespace LicenseActivation
{
    public class LicenseActivator
    {
		private static readonly Logger2 sLog = new Logger2("ETJ8F");

		/// <summary>
		/// Outcome of ValidateOnStartup. IsDeactivated is set only when a server check rejects the
		/// stored key, and FailureMessage then holds the server's reply.
		/// </summary>
		public class StartupResult
		{
			bool isDeactivated;
			string failureMessage;

			public bool IsDeactivated { get => isDeactivated; set => isDeactivated = value; }
			public string FailureMessage { get => failureMessage; set => failureMessage = value; }
		}

		/// <summary>
		/// Filled by CheckActivationIsValid. IsValid together with IsRestricted means a network
		/// failure was accepted offline. HasError marks any exception. StatusMessage holds the
		/// server body or the error text when the check did not pass.
		/// </summary>
		public class KeyCheckResult
		{
			bool isValid;
			bool isRestricted;
			bool hasError;
			string statusMessage;

			public bool IsValid { get => isValid; set => isValid = value; }
			public bool IsRestricted { get => isRestricted; set => isRestricted = value; }
			public bool HasError { get => hasError; set => hasError = value; }
			public string StatusMessage { get => statusMessage; set => statusMessage = value; }
		}

		/// <summary>
		/// Returns with the window hidden when the stored key fails the local check. A matching
		/// computer id rechecks the key with the server at most every 3 days. A different id asks
		/// the user through a dialog before adopting the new id. The final SetAutoHide and
		/// SetVisible calls use the activated flag from whichever branch ran.
		/// </summary>
		public static async Task<StartupResult> ValidateOnStartup(IWindowBehavior activationManager)
        {
			var result = new StartupResult();
			if (!IsValidProductKey(WindowTop.Settings.hff().Activation.LicenseKey))
			{
				activationManager.SetAutoHide(false);
				activationManager.SetVisible(false);
				return result;
			}

			var activated = false;
			var currenrComputerId = ComputerIdentifier.CreateComputerId();
			sLog.n5B("P1QS2");
			if (WindowTop.Settings.hff().Activation.ComputerId == currenrComputerId)
			{
				sLog.n5B("WBCBJ");
				var needCheck = false;
				if (WindowTop.Settings.hff().Activation.ActivationLastCheckTime == null)
                {
					sLog.n5B("13O3S");
					needCheck = true;
					// A missing timestamp forces a check and records now in invariant culture, so
					// the TryParse below reads it back the same way.
					WindowTop.Settings.hff().Activation.ActivationLastCheckTime = DateTime.Now.ToString(CultureInfo.InvariantCulture);
				}
				else
                {
					sLog.O5u("CNWFN", WindowTop.Settings.hff().Activation.ActivationLastCheckTime ?? "");
					if(DateTime.TryParse(WindowTop.Settings.hff().Activation.ActivationLastCheckTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                    {
						// Whole elapsed days are truncated: 2.9 days gives 2, so no check happens
						// until 3 full days have passed.
						var ts = DateTime.Now - dt;
						int totalDays = (int)ts.TotalDays;
						sLog.K57("AGD2O", totalDays);
						if (totalDays >= 3)
						{
							sLog.K57("ENL4R", totalDays);
							WindowTop.Settings.hff().Activation.ActivationLastCheckTime = DateTime.Now.ToString(CultureInfo.InvariantCulture);
							needCheck = true;
						}
					}
					else
                    {
						// An unparsable timestamp is replaced and treated like a missing one.
						sLog.h5c("NY21O");
						WindowTop.Settings.hff().Activation.ActivationLastCheckTime = DateTime.Now.ToString(CultureInfo.InvariantCulture);
						needCheck = true;
					}
				}
				activated = true;
				sLog.v5R("PX4QK", needCheck);
				if (needCheck)
				{
					// Offline fallback is on here, so a network failure still reports valid but
					// restricted and leaves the key in place. Only an explicit non-Success reply
					// deactivates.
					var checkResult = await CheckActivationIsValid(
					WindowTop.Settings.hff().Activation.LicenseKey,
					currenrComputerId,
					true,
					showActivationInvalidNotification: true);
					sLog.v5R("BKT94", checkResult.IsValid);
					if (checkResult.IsValid)
					{
						var activation = WindowTop.Settings.hff().Activation;
						// An offline pass turns Validated off until a later check succeeds.
						var validated = !checkResult.IsRestricted;
						activationManager.SetMaximized(validated);
						activation.Validated = validated;
					}
					else
					{
						sLog.O5u("1N85R", checkResult.StatusMessage);
						activated = false;
						kVi.HVT.bVr();
						// With the key cleared, the next startup fails IsValidProductKey and takes
						// the early hidden-window return.
						WindowTop.Settings.hff().Activation.LicenseKey = null;
						WindowTop.Settings.hff().Activation.ComputerId = null;

						AppHost.AppContext.KmA().JAd(Tx.T("WindowTop is deactivated_ The key may be used in other computers"),
							timeout: TimeSpan.FromSeconds(20));

						result.IsDeactivated = true;
						result.FailureMessage = checkResult.StatusMessage;
					}
				}
				else
				{
					// Between checks the last stored Validated flag is reused.
					activationManager.SetMaximized(WindowTop.Settings.hff().Activation.Validated);
				}
			}
			else
			{
				//different computerId, ask to purchase again
				var window = new YesNoDialog { Message = { Text = Tx.T("_THIS_COMPUTER_DIFFERENT__ASK_PURCHASE_TEXT_") } };

				// Yes adopts this machine's id without contacting the server and keeps the stored
				// key.
				window.AddYesClicked((object sender, EventArgs args) =>
				{
					sLog.n5B("ZEPWC");
					WindowTop.Settings.hff().Activation.ComputerId = currenrComputerId;
					activated = true;
				});
				// No clears the key and id, so activation stays off now and on later startups.
				window.AddNoClicked((object sender, EventArgs args) =>
				{
					sLog.n5B("CXFME");
					AppHost.AppContext.KmA().yA6(NotificationType.Warning,
						Tx.T("WindowTop is not activated"),
						Tx.T("_CHOOSED_NOT_TO_REGISTER__AS_RESULT_NOT_ACTIVATED_"),
						timeout: TimeSpan.FromSeconds(10));
					WindowTop.Settings.hff().Activation.ComputerId = null;
					WindowTop.Settings.hff().Activation.LicenseKey = null;
					activated = false;
					AppHost.AppContext.cm4().uZ(triggerLicenseCheck: false, firstTime: false);
				});

				// The dialog is shown without blocking, so the method awaits its Closing event
				// through a TaskCompletionSource. It reads activated only after the dialog has
				// closed.
				var tsc = new System.Threading.Tasks.TaskCompletionSource<object>();
				window.Closing += (s, e) => tsc.SetResult(null);
				window.Show();
				await tsc.Task;
			}

			activationManager.SetAutoHide(activated);
			activationManager.SetVisible(activated);
			return result;
        }

		//allowOfflineActivation - true - any retrieved exception from attempt to connect to remote server results to successful activation
		private static async Task<KeyCheckResult> CheckActivationIsValid(string productKey, string computerId,
			bool allowOfflineActivation, bool showActivationInvalidNotification = true)
        {
            KeyCheckResult activationResult = new KeyCheckResult();
			HttpWebRequest requestHttp = (HttpWebRequest)WebRequest.Create("https://license.example/wp-admin/admin-ajax.php?action=lskey_check_key&key=" + productKey + "&computer_id=" + computerId);
			requestHttp.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			// For HttpWebRequest, an HTTP error status makes GetResponseAsync throw, so it reaches
			// the catch like a connection failure rather than being read as a body.
			try
			{
				using (WebResponse webResponse = await requestHttp.GetResponseAsync())
				using (Stream stream = webResponse.GetResponseStream())
				using (StreamReader streamReader = new StreamReader(stream))
				{
					string errorMsg = await streamReader.ReadToEndAsync();
					// Any other text, including an empty body, is kept as StatusMessage with
					// HasError false. ActivateKey reports that case as already registered.
					if (errorMsg == "Success")
					{
						activationResult.IsValid = true;
					}
					else
					{
						activationResult.StatusMessage = errorMsg;
					}

				}
			}
			catch (Exception ex)
			{
				activationResult.HasError = true;
				// Valid but restricted, so callers switch Validated and SetMaximized off.
				if (allowOfflineActivation)
				{
					AppHost.AppContext.KmA().yA6(NotificationType.Warning,
						  "Issue",
						  ex.Message);
					activationResult.IsRestricted = true;
					activationResult.IsValid = true;
				}
				else
				{
					activationResult.IsValid = false;
					activationResult.StatusMessage = "Can't verify activation key. Error: " + ex.Message;
					if (showActivationInvalidNotification)
						AppHost.AppContext.KmA().JAd(activationResult.StatusMessage);
				}
			}

			return activationResult;
		}
		/// <summary>
		/// Offline fallback is off here, so any network failure stores Validated as false. The
		/// assignment inside the call both stores and passes the same value.
		/// </summary>
		public static async Task<bool> ValidateActivationAsync(IWindowBehavior activationManager)
		{
			KeyCheckResult checkResult = await CheckActivationIsValid(
				WindowTop.Settings.hff().Activation.LicenseKey,
				ComputerIdentifier.CreateComputerId(),
				false,
				true);
			activationManager.SetMaximized(WindowTop.Settings.hff().Activation.Validated = checkResult.IsValid);
			return checkResult.IsValid;
		}
		/// <summary>
		/// A key that fails the local check is rejected at once through invalidKey. Otherwise the
		/// server result is handled in a continuation registered with OnCompleted, so this method
		/// returns before any callback runs.
		/// </summary>
		public static void ActivateKey(IWindowBehavior activationManager,
			string productKey, Action completin_action, 
			Action<string> alreadyRegisteredAction, Action<string> invalidKey)
		{
			if (!IsValidProductKey(productKey))
			{
				invalidKey?.Invoke(Tx.T("Invalid product key provided"));
				return;
			}
			string computerId = ComputerIdentifier.CreateComputerId();
			Task<KeyCheckResult> actTask = CheckActivationIsValid(productKey, computerId,
				activationManager.IsReadOnly(), false);
			actTask.GetAwaiter().OnCompleted(()=>
			{
				// Result does not block here, because the continuation runs only after the task
				// has completed.
				KeyCheckResult activationResult = actTask.Result;
				if (activationResult.IsValid)
				{
					WindowTop.Settings.hff().Activation.ComputerId = computerId;
					WindowTop.Settings.hff().Activation.LicenseKey = productKey;
					// The key and id are stored only on success, and an offline pass stores
					// Validated as false.
					WindowTop.Settings.hff().Activation.Validated = !activationResult.IsRestricted;
					activationManager.SetMaximized(!activationResult.IsRestricted);
					activationManager.SetAutoHide(true);
					activationManager.SetVisible(true);
					kVi.HVT.DVb(false);
					AppHost.AppContext.cm4().uZ(triggerLicenseCheck: true, false);
					completin_action?.Invoke();

				}
				else
				{
					// HasError without IsValid arises only from a failed request with offline
					// fallback off. A plain server refusal goes to alreadyRegisteredAction with
					// the server's text.
					if (activationResult.HasError)
					{
						invalidKey?.Invoke(activationResult.StatusMessage);
					}
					else
					{
						alreadyRegisteredAction?.Invoke(activationResult.StatusMessage);
					}
				}
			});
		}
		/// <summary>
		/// Asks the server to release the stored key for the stored computer id, then clears the
		/// local activation in a continuation.
		/// </summary>
		public static void UnregisterKey(IWindowBehavior activationManager,
			Action onComplete, Action<string> notRegisteredKey)
		{
			var request =
				(HttpWebRequest)WebRequest.Create(
					"https://license.example/wp-admin/admin-ajax.php?action=lskey_unregister_key" +
					"&key=" + WindowTop.Settings.hff().Activation.LicenseKey +
					"&computer_id=" + WindowTop.Settings.hff().Activation.ComputerId);
			request.Method = "POST";
			request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

			try
			{
				// The outer catch sees only exceptions raised while starting the request. Failures
				// of the request itself surface at GetResult inside the continuation.
				var awaiter = request.GetResponseAsync().GetAwaiter();
				awaiter.OnCompleted(() =>
				{
					try
                    {
						using (HttpWebResponse httpWebResponse = (HttpWebResponse)awaiter.GetResult())
						using (Stream stream = httpWebResponse.GetResponseStream())
						using (StreamReader streamReader = new StreamReader(stream))
                        {
							var response = streamReader.ReadToEnd();
							// A non-Success reply returns early and leaves the local key and id
							// untouched.
							if (response != "Success")
							{
								notRegisteredKey?.Invoke(response);
								return;
							}
						}
                    }
					catch (Exception ex)
                    {
						// A failed request or read only shows a warning. Execution then falls
						// through, and the local activation is still cleared.
						AppHost.AppContext.KmA().yA6(NotificationType.Warning,
						  "Issue",
						  ex.Message);
					}
					WindowTop.Settings.hff().Activation.LicenseKey = null;
					WindowTop.Settings.hff().Activation.ComputerId = null;
					WindowTop.Settings.hff().Activation.ActivateByAds = false;
					kVi.HVT.DVb(false);
					activationManager.SetAutoHide(false);
					activationManager.SetVisible(false);
					// The extra kVi.HVT.bVr() call happens only when a trial start date is cached.
					if (WindowTop.Cache.Values.TrialActivation.CachedTrialStartDate.HasValue)
					{
						kVi.HVT.bVr();
					}
					AppHost.AppContext.cm4().uZ(true, true);
					onComplete?.Invoke();
				});
			}
			catch (Exception ex)
			{
				notRegisteredKey?.Invoke(ex.Message);
			}
		}
		/// <summary>
		/// A null key is logged and returns without invoking either callback. A malformed key is
		/// reported through notRegisteredKey.
		/// </summary>
		public static void ResetKey(IWindowBehavior activationManager,
			string productKey, Action onComplete, Action<string> notRegisteredKey)
		{
			
			if (productKey == null)
			{
				sLog.h5c("OLJVA");
				return;
			}
			if (!IsValidProductKey(productKey))
			{
				notRegisteredKey?.Invoke(Tx.T("Invalid product key provided"));
				return;
			}

			// This uses this machine's id, not the stored one, so a success binds the key to this
			// computer.
			var computerId = ComputerIdentifier.CreateComputerId();
			var request =
				(HttpWebRequest)WebRequest.Create(
					"https://license.example/wp-admin/admin-ajax.php?action=lskey_reset_key" +
					"&key=" + productKey + "&computer_id=" + computerId);
			request.Method = "POST";
			request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

			try
			{
				var awaiter = request.GetResponseAsync().GetAwaiter();
				awaiter.OnCompleted(() =>
				{
					try
                    {
						using (HttpWebResponse httpWebResponse = (HttpWebResponse)awaiter.GetResult())
						using (Stream stream = httpWebResponse.GetResponseStream())
						using (StreamReader streamReader = new StreamReader(stream))
                        {
							var response = streamReader.ReadToEnd();
							if (response != "Success")
							{
								notRegisteredKey?.Invoke(response);
								return;
							}
						}
                    }
					catch (Exception ex)
                    {
						AppHost.AppContext.KmA().yA6(NotificationType.Warning,
						  "Issue",
						  ex.Message);
					}
					// As in UnregisterKey, a thrown request only warns and still stores the key
					// and id. Validated is not changed here.
					WindowTop.Settings.hff().Activation.ComputerId = computerId;
					WindowTop.Settings.hff().Activation.LicenseKey = productKey;

					// The uZ call runs only when the window was hidden beforehand.
					if (!activationManager.IsVisible())
					{
						activationManager.SetVisible(true);
						AppHost.AppContext.cm4().uZ(true, false);
					}
					onComplete?.Invoke();
				});
			}
			catch (Exception ex)
			{
				notRegisteredKey?.Invoke(ex.Message);
			}
		}

		/// <summary>
		/// Accepts exactly 12 dash-separated, digit-only groups evaluated as a chain. Each group's
		/// last digit picks the operation applied with the next group, and the final total must be
		/// 8, 9 or 3198.
		/// </summary>
		public static bool IsValidProductKey(string productKey)
		{
			if (string.IsNullOrEmpty(productKey)) return false;

			var tokens = productKey.Split('-');
			if (tokens.Length != 12) return false;

			int sum = 0;
			int prewOp = -1;
			for (int i = 0; i < tokens.Length; i++)
			{
				// Non-digit characters fail here. An empty group passes this check but fails
				// TryParse below, as does a value too large for Int32.
				if (tokens[i].ToCharArray().Any(charValue => !Char.IsDigit(charValue))) return false;
				int parsed;
				if (!Int32.TryParse(tokens[i], out parsed)) return false;
				int t = parsed;
				// Every group except the last drops its final digit, which serves as the operator
				// instead. The last group is used whole, so its own operator digit goes unused.
				if (i < tokens.Length - 1) t /= 10;
				if (prewOp != -1)
				{
					// 0 adds, 1 subtracts, 2 multiplies, and 3 divides with integer truncation,
					// where a zero divisor rejects the key. Digits 4 to 9 reset sum to 0. For
					// example, groups 52 then 31 give sum 5 with operator 2, then 5 * 3 = 15 with
					// operator 1 for the next group.
					switch (prewOp)
					{
						case 0: sum += t; break;
						case 1: sum -= t; break;
						case 2: sum *= t; break;
						case 3:
							if (t == 0) return false;
							sum /= t;
							break;
						default: sum = 0; break;
					}
				}
				else sum = t;
				prewOp = parsed % 10;
			}
			return (sum == 8 || sum == 9 || sum == 3198);
		}
	}
}
