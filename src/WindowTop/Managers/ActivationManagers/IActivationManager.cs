/*
 * Declares the contract for an activation manager: licence, ads and trial state read through
 * properties, the ads terms setter, a state-changed handler slot, and calls to load the activation
 * state, open the purchase page, start a trial, purchase, and activate, reset or deactivate a key.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using WindowTop.DataUnits;

namespace WindowTop.Managers.ActivationManagers
{
    public interface IActivationManager
    {
        bool IsLicenseCached { get; }
        bool IsAdsModeSupported { get; }
        bool AdsTermsAccept { get; set; }
        bool IsAdsMode { get; }
        bool IsPurchased { get; }
        bool IsActivated { get; }
        bool IsTrialMode { get; }
        int DaysLeft { get; }
        int MaxDaysLeft { get; }
        bool IsFreeModeAllowed { get; }
        bool IsTrialModeAvailable { get; }
        bool IsProductKeyMethod { get; }
        bool SupportUnActivation { get; }
        bool SupportResetActivation { get; }
        /// <summary>
        /// The getter and setter share one Action&lt;bool&gt; slot, so setting a handler replaces
        /// the previous one.
        /// </summary>
        Action<bool> OnActivationStateChanged { get; set; }
        /// <summary>
        /// Loading returns a LoadActivationStateResult, not the Result that the trial and purchase
        /// calls use.
        /// </summary>
        Task<LoadActivationStateResult> LoadActivationStateAsync();
        void OpenPurchasePage();
        /// <summary>
        /// Owner defaults to null; callers check the returned Result with IsFailed, which is true
        /// when either an exception or a message is set.
        /// </summary>
        Task<Result<bool>> RequestSetTrialModeAsync(Window ownerWindow = null);
        bool UpdateTrailMode();
        Task<Result<bool>> RequestPurchaseAppAsync(Window ownerWindow = null);
        /// <summary>
        /// Success takes no arguments, while the failure and illegal-key callbacks each take a string.
        /// </summary>
        void RequestActivateProductKey(string productKey, Action onActivated, Action<string> onFailActivate, Action<string> onIllegalActivation);
        /// <summary>
        /// Same pattern without an illegal-key callback.
        /// </summary>
        void RequestCleanActivateProductKey(string productKey, Action onSuccess, Action<string> onFailure);
        /// <summary>
        /// Neither takes a key argument, unlike the two calls above.
        /// </summary>
        void RequestDeActivate(Action onUnActivated, Action<string> onUnActivateFailed);
        void NotifyAdsEnabled(bool enabled);
    }
}
