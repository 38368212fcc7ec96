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
        bool IsFreeModeAllowed { get; }
        bool IsTrialModeAvailable { get; }
        bool IsProductKeyMethod { get; }
        bool SupportUnActivation { get; }
        bool SupportResetActivation { get; }
        Action<bool> OnActivationStateChanged { get; set; }

        Task<LoadActivationStateResult> LoadActivationStateAsync();
        void OpenPurchasePage();
        Task<Result<bool>> RequestSetTrialModeAsync(Window ownerWindow = null);
        bool UpdateTrailMode();
        Task<Result<bool>> RequestPurchaseAppAsync(Window ownerWindow = null);
        void RequestActivateProductKey(string productKey, Action onActivated, Action<string> onFailActivate, Action<string> onIllegalActivation);
        void RequestDeActivate(Action onUnActivated, Action<string> onUnActivateFailed);
        void NotifyAdsEnabled(bool enabled);
        void RequestCleanActivateProductKey(string productKey, Action onSuccess, Action<string> onFailure);
    }
}
