/*
 * Decides whether the desktop app counts as purchased, in trial or unactivated, and talks to a
 * license server over HTTP to check, register, reset or release a product key.
 * LoadActivationStateAsync is the startup path: a key that passes the local format check is tied
 * to the computer id saved in Settings, rechecked against the server when at least three days have
 * passed since the last check, and cleared if the server rejects it. With no usable key, control
 * goes to TrialManager instead. The key, computer id and last check time live in
 * Settings.Values.Activation and are shared by the request methods, which update IsPurchased and
 * TrialManager and then notify App.Instance.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Notifications.Wpf;
using Unclassified.TxLib;
using WindowTop.DataUnits;
using WindowTop.Helpers;
using WindowTop.Managers.ActivationManagers.Common;
using WindowTop.Managers.ActivationManagers.Common.TrialManager;
using WindowTop.Managers.ActivationManagers.Common.TrialManager.Entities;
using WindowTop.UI.Dialogs.Helpers;

namespace WindowTop.Managers.ActivationManagers
{
    public class DesktopActivationManager : IActivationManager
    {
        private static readonly AppLogger log = new AppLogger();
        /// <summary>
        /// Read on each use, so a changed server URL in settings applies to the next request.
        /// </summary>
        private static string API_SERVER => Settings.Values.Activation.LicenseServerUrl;
        private const string PURCHASE_PAGE = "https://vendor.example/purchase/";

        /// <summary>
        /// Fixed at true; the getter reads nothing.
        /// </summary>
        public bool IsLicenseCached
        {
            get
            {
                return true;
            }
        }

        public bool IsAdsModeSupported
        {
            get { return false; }
        }


        public bool AdsTermsAccept
        {
            get { return Settings.Values.Activation.AdsAcceptTerms; }
            set { Settings.Values.Activation.AdsAcceptTerms = value; }
        }

        public bool IsAdsMode
        {
            // False in this class whatever the ads settings hold, because IsAdsModeSupported
            // returns false.
            get { return IsAdsModeSupported && Settings.Values.Activation.AdsAcceptTerms && Settings.Values.Activation.ActivateByAds && !IsPurchased && !IsTrialMode; }
        }

        public bool IsPurchased { get; private set; }

        public bool IsActivated => IsTrialMode || IsPurchased || IsAdsMode;

        /// <summary>
        /// A purchase overrides trial, so a licensed user does not report trial mode even while
        /// TrialManager still has a trial running.
        /// </summary>
        public bool IsTrialMode => TrialManager.IsTrialMode && !IsPurchased;


        public int DaysLeft => TrialManager.DaysLeft;

        public int MaxDaysLeft => 30;

        public bool IsFreeModeAllowed => true;

        public bool IsTrialModeAvailable => TrialManager.IsTrialModeAvailable;

        public bool IsProductKeyMethod => true;

        public bool SupportUnActivation => true;

        public bool SupportResetActivation => true;

        public Action<bool> OnActivationStateChanged { get; set; }

        /// <summary>
        /// Runs the startup check and reports whether activation state changed and, when the server
        /// rejected the key, the server's reply text. Each path that finishes sets
        /// IsActivationLoaded to true.
        /// </summary>
        public async Task<LoadActivationStateResult> LoadActivationStateAsync()
        {
            var loadingResult = new LoadActivationStateResult();

            // A key that fails the local format check is handled like no key, so the trial branch
            // runs.
            if (ValidateKey(Settings.Values.Activation.LicenseKey))
            {
                // This computer has been registered!
                var computerId = ActivationCommon.GetComputerGuid();
                log.Info($"Validating activation key...");
                // The computer id saved at activation must match this machine's id; otherwise the
                // user is asked whether to move the license to this computer.
                if (Settings.Values.Activation.ComputerId == computerId)
                {
                    log.Info($"This is the same computer");
                    var validateActivation = false;
                    // No check recorded yet: record the time now and validate against the server.
                    if (Settings.Values.Activation.ActivationLastCheckTime == null)
                    {
                        log.Info("Activation last check time is not set");
                        validateActivation = true;
                        // Written with the invariant culture so the TryParse below reads it back
                        // regardless of the user's locale.
                        Settings.Values.Activation.ActivationLastCheckTime = DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        log.Info($"Activation last check time is: {Settings.Values.Activation.ActivationLastCheckTime}");
                        if (!DateTime.TryParse(Settings.Values.Activation.ActivationLastCheckTime,
                            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
                            out var lastActivationCheckTime))
                        {
                            // An unreadable stored value is replaced and forces a server check
                            // rather than skipping one.
                            log.Error("Can't parse the ActivationLastCheckTime property. Resetting it current data");
                            Settings.Values.Activation.ActivationLastCheckTime = DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture);
                            validateActivation = true;
                        }
                        else
                        {
                            var timePassed = DateTime.Now - lastActivationCheckTime;
                            // Whole days are truncated: 2.9 days gives 2 and waits, 3.0 gives 3
                            // and checks. The stored time is refreshed only when a check is due,
                            // so the interval counts from the last check, not the last launch.
                            var daysPassed = (int)timePassed.TotalDays;
                            log.Info($"Days passed since last activation check: {daysPassed}");
                            if (daysPassed >= 3)
                            {
                                log.Info($"Going to validate the activation ({daysPassed} days passed)");
                                Settings.Values.Activation.ActivationLastCheckTime = DateTime.Now.ToString(System.Globalization.CultureInfo.InvariantCulture);
                                validateActivation = true;
                            }
                        }
                    }

                    // Set before the server call, so the app counts as purchased unless the check
                    // below explicitly rejects the key.
                    IsPurchased = true;
                    log.Info($"validateActivation={validateActivation}");
                    if (validateActivation)
                    {
                        var waitHandle = new AutoResetEvent(false);
                        var result = await CheckActivationKeyAsync(Settings.Values.Activation.LicenseKey, computerId);
                        log.Info($"Validation check: {result.IsValidKey}");
                        // CheckActivationKeyAsync reports network errors as a valid key, so only
                        // an explicit non-"Success" reply reaches this branch.
                        if (!result.IsValidKey)
                        {
                            log.Info($"The activation is invalid. Reason: {result.InvalidKeyReason}");
                            // TrialManager re-evaluates trial mode before the key is cleared and
                            // the app stops counting as purchased.
                            TrialManager.UpdateTrialMode();
                            Settings.Values.Activation.LicenseKey = null;
                            Settings.Values.Activation.ComputerId = null;
                            IsPurchased = false;
                            App.ToastManager.ShowError(Tx.T("WindowTop is deactivated_ The key may be used in other computers"), expirationTime: TimeSpan.FromSeconds(20));
                            loadingResult.IsActivationStateChanged = true;
                            loadingResult.LoadingFailureMessage = result.InvalidKeyReason;
                        }
                    }
                }
                else
                {
                    // Computer has changed!
                    var askFirstDialog = new YesNoDialog();
                    askFirstDialog.Message.Text = Tx.T("_THIS_COMPUTER_DIFFERENT__ASK_PURCHASE_TEXT_");
                    // Yes keeps the key and rebinds it to this computer locally; no server call is
                    // made on this path.
                    askFirstDialog.OnYesEvent += delegate (object sender, EventArgs args)
                    {
                        log.Info($"User choosed Yes to purchase");
                        Settings.Values.Activation.ComputerId = computerId;
                        IsPurchased = true;
                    };

                    askFirstDialog.OnNoEvent += delegate (object sender, EventArgs args)
                    {
                        log.Info($"User choosed No to purchase");
                        App.ToastManager.Show(NotificationType.Warning, Tx.T("WindowTop is not activated"),
                            Tx.T("_CHOOSED_NOT_TO_REGISTER__AS_RESULT_NOT_ACTIVATED_"),
                            TimeSpan.FromSeconds(10));
                        Settings.Values.Activation.ComputerId = null;
                        Settings.Values.Activation.LicenseKey = null;
                        IsPurchased = false;
                        // Of the two buttons, only No notifies App directly.
                        App.Instance.HandleActivationState(false);
                    };

                    var waitForDialogToClose = new TaskCompletionSource<object>();
                    askFirstDialog.Closing += delegate(object sender, System.ComponentModel.CancelEventArgs args)
                    {
                        // Releases the await below when the dialog starts closing, whichever way
                        // it was closed.
                        waitForDialogToClose.SetResult(null);
                    };
                    
                    askFirstDialog.Show();
                    
                    await waitForDialogToClose.Task;
                }
            }
            else
            {
                // No key found, no need to activate 
                // Check if we can start a trial
                log.Info($"No key found, checking for trial mode");
                // JustStarted tells the caller the trial began on this launch, which counts as a
                // change of activation state.
                var results = await TrialManager.UpdateAndGetTrialRegisterTimeAsync();
                TrialManager.UpdateTrialMode();
                loadingResult.IsActivationStateChanged = results.JustStarted;
            }
            loadingResult.IsActivationLoaded = true;
            return loadingResult;
        }

        /// <summary>
        /// Outcome of a server check; InvalidKeyReason holds the server's raw reply when it is not
        /// "Success".
        /// </summary>
        class CheckActivationKeyResult
        {
            public bool IsValidKey { get; set; }

            public string InvalidKeyReason { get; set; }
        }

        public void OpenPurchasePage()
        {
            Process.Start(new ProcessStartInfo(PURCHASE_PAGE) { UseShellExecute = true });
        }


        /// <summary>
        /// Reports success without changing any state; the owner window is not used.
        /// </summary>
        public async Task<Result<bool>> RequestSetTrialModeAsync(Window ownerWindow = null)
        {
            return new Result<bool>(true);
        }

        public bool UpdateTrailMode()
        {
            return TrialManager.UpdateTrialMode();
        }

        /// <summary>
        /// Opens the purchase page in the default browser and returns false, because opening the
        /// page activates nothing.
        /// </summary>
        public async Task<Result<bool>> RequestPurchaseAppAsync(Window ownerWindow = null)
        {
            Process.Start(new ProcessStartInfo(PURCHASE_PAGE) { UseShellExecute = true });
            return new Result<bool>(false);
        }

        /// <summary>
        /// Sends the key and computer id as query parameters and compares the whole response body
        /// with "Success". Any other body becomes InvalidKeyReason. An exception while fetching or
        /// reading the reply (no network, timeout, HTTP error status) shows a warning toast and
        /// counts as a valid key, so an unreachable server does not deactivate the app.
        /// </summary>
        private static async Task<CheckActivationKeyResult> CheckActivationKeyAsync(string productKey, string computerId)
        {
            var result = new CheckActivationKeyResult();
            var request1 = (HttpWebRequest)WebRequest.Create($"{API_SERVER}/admin-ajax.php?action=lskey_check_key&key={productKey}&computer_id={computerId}");
            // Lets HttpWebRequest unpack a gzip or deflate reply before ReadToEnd sees it.
            request1.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            try
            {
                using (var response = await request1.GetResponseAsync())
                using (var stream = response.GetResponseStream())
                using (var reader = new System.IO.StreamReader(stream))
                {
                    var status = reader.ReadToEnd();
                    // Exact, case-sensitive match: a trailing newline or space in the reply makes
                    // the key invalid.
                    if (status == "Success")
                    {
                        result.IsValidKey = true;
                    }
                    else
                    {
                        result.InvalidKeyReason = status;
                    }
                }
            }
            catch (Exception exception)
            {
                App.ToastManager.Show(NotificationType.Warning, "Issue", exception.Message);
                result.IsValidKey = true; // Because the server may not response, the user should not be affected.
            }
            return result;
        }


        /// <summary>
        /// A format failure reaches onIllegalActivation synchronously; the server's answer arrives
        /// later through onActivated or onFailActivate. On success the key and computer id are
        /// stored, trial mode is ended and App is told.
        /// </summary>
        public void RequestActivateProductKey(string productKey, Action onActivated, Action<string> onFailActivate, Action<string> onIllegalActivation)
        {
            if (!ValidateKey(productKey))
            {
                onIllegalActivation?.Invoke(Tx.T("Invalid product key provided"));
                return;
            }

            var computerId = ActivationCommon.GetComputerGuid();
            var checkActivationKeyTask = CheckActivationKeyAsync(productKey, computerId);
            // The continuation runs after the check completes; this method returns before the
            // result is known.
            checkActivationKeyTask.GetAwaiter().OnCompleted(delegate ()
            {
                var result = checkActivationKeyTask.Result;
                if (result.IsValidKey)
                {
                    Settings.Values.Activation.ComputerId = computerId;
                    Settings.Values.Activation.LicenseKey = productKey;
                    IsPurchased = true;
                    TrialManager.IsTrialMode = false;
                    App.Instance.HandleActivationState(true);
                    onActivated?.Invoke();
                }
                else
                {
                    onFailActivate?.Invoke(result.InvalidKeyReason);
                }
            });
        }

        /// <summary>
        /// Asks the server to unregister the stored key for the stored computer id, then clears
        /// local activation. Only an explicit non-"Success" reply stops the clearing; a request
        /// that throws inside the continuation shows a warning and still clears the key, so an
        /// offline user can still deactivate locally. An exception raised before the continuation
        /// is attached goes to onUnActivateFailed.
        /// </summary>
        public void RequestDeActivate(Action onUnActivated, Action<string> onUnActivateFailed)
        {
            var request1 = (HttpWebRequest)WebRequest.Create($"{API_SERVER}/admin-ajax.php?action=lskey_unregister_key&key={Settings.Values.Activation.LicenseKey}&computer_id={Settings.Values.Activation.ComputerId}");
            request1.Method = "POST";
            request1.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            try
            {
                var awaiter = request1.GetResponseAsync().GetAwaiter();
                awaiter.OnCompleted(delegate ()
                {
                    try
                    {
                        using (var response = (HttpWebResponse) awaiter.GetResult())
                        using (var stream = response.GetResponseStream())
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            var status = reader.ReadToEnd();
                            if (status != "Success")
                            {
                                onUnActivateFailed?.Invoke(status);
                                return;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        App.ToastManager.Show(NotificationType.Warning, "Issue", exception.Message);
                    }

                    Settings.Values.Activation.LicenseKey = null;
                    Settings.Values.Activation.ComputerId = null;
                    Settings.Values.Activation.ActivateByAds = false;
                    // Trial is switched off too, then re-evaluated only when a trial start date is
                    // cached, so a user with a recorded trial can return to it.
                    TrialManager.IsTrialMode = IsPurchased = false;
                    if (Cache.Values.TrialActivation.CachedTrialStartDate != null)
                        UpdateTrailMode();
                    App.Instance.HandleActivationState(true, true);
                    onUnActivated?.Invoke();
                });
            }
            catch (Exception exception)
            {
                onUnActivateFailed?.Invoke(exception.Message);
            }

        }

        /// <summary>
        /// Only stores the choice; IsAdsMode still returns false in this class.
        /// </summary>
        public void NotifyAdsEnabled(bool enabled)
        {
            Settings.Values.Activation.ActivateByAds = enabled;
        }

        /// <summary>
        /// Sends the key with this computer's id to the reset action. Unlike RequestDeActivate, any
        /// failure, whether an exception or a non-"Success" reply, goes to onFailure and leaves
        /// local settings unchanged.
        /// </summary>
        public void RequestCleanActivateProductKey(string productKey, Action onSuccess, Action<string> onFailure)
        {
            // A null key returns without calling either callback; an empty key is caught by
            // ValidateKey below and reported.
            if (productKey == null)
            {
                log.Error($"No product key provided. Can't request to reset activation");
                return;
            }

            if (!ValidateKey(productKey))
            {
                onFailure?.Invoke(Tx.T("Invalid product key provided"));
                return;
            }

            var computerId = ActivationCommon.GetComputerGuid();
            var request1 = (HttpWebRequest)WebRequest.Create($"{API_SERVER}/admin-ajax.php?action=lskey_reset_key&key={productKey}&computer_id={computerId}");
            request1.Method = "POST";
            request1.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            try
            {
                var awaiter = request1.GetResponseAsync().GetAwaiter();
                awaiter.OnCompleted(delegate ()
                {
                    try
                    {
                        using (var response = (HttpWebResponse)awaiter.GetResult())
                        using (var stream = response.GetResponseStream())
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            var status = reader.ReadToEnd();
                            if (status != "Success")
                            {
                                onFailure?.Invoke(status);
                                return;
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        onFailure?.Invoke(exception.Message);
                        return;
                    }

                    Settings.Values.Activation.ComputerId = computerId;
                    Settings.Values.Activation.LicenseKey = productKey;
                    // App is notified only when the state actually changes, so an already
                    // purchased user is not notified again.
                    if (!IsPurchased)
                    {
                        IsPurchased = true;
                        App.Instance.HandleActivationState(true);
                    }

                    onSuccess?.Invoke();
                });
            }
            catch (Exception exception)
            {
                onFailure?.Invoke(exception.Message);
            }
        }

        /// <summary>
        /// Local format check, no server. The key must be 12 dash-separated groups of digits. Each
        /// group except the last is divided by 10 to drop its final digit, and that final digit
        /// (value % 10) picks the operation applied with the next group: 0 adds, 1 subtracts, 2
        /// multiplies, 3 divides (integer division), any other digit resets the running result to
        /// 0. The key passes only when the final result is 8 or 9. Partial trace: "21-30" seeds 2
        /// with subtract, then 2 - 3 = -1 with add next.
        /// </summary>
        static bool ValidateKey(string key)
        {
            if (string.IsNullOrEmpty(key)) 
                return false;
            var values = key.Split('-');
            if (values.Length != 12)
                    return false;
            var lastOperation = -1;
            var result = 0;
            for (var x = 0; x < values.Length; x++)
            {
                // Rejects signs and spaces that int.TryParse alone would accept, such as "+5" or "
                // 5".
                if (values[x].ToCharArray().Any(charValue => !char.IsDigit(charValue)))
                    return false;
                // Still fails for an empty group or one too long for an int.
                if (!int.TryParse(values[x], out var value))
                    return false;
                var value1Test = value;
                // The last group is used whole, because no operation follows it.
                if (x < values.Length - 1) // Yes I don't test the last char
                    value1Test /= 10;
                // The first group only seeds the running result.
                if (lastOperation != -1)
                {
                    switch (lastOperation)
                    {
                        case 0:
                            result += value1Test;
                            break;
                        case 1:
                            result -= value1Test;
                            break;
                        case 2:
                            result *= value1Test;
                            break;
                        case 3:
                            // Guards the integer division below against DivideByZeroException.
                            if (value1Test == 0)
                                return false;
                            result /= value1Test;
                            break;
                        default:
                            // Reached for final digits 4 to 9: the result becomes 0 and the
                            // current group's value is discarded.
                            result = 0;
                            break;
                    }
                }
                else
                    result = value1Test;
                lastOperation = value % 10;
            }
            return result == 8 || result == 9;
        }
    }

}
