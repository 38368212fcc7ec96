/*
 * Adapts the tool's activation state to a window-behavior interface. The visible flag stands for
 * the full version, collapsed for a running trial, depth for trial days left and locked for
 * accepted ad terms. LoadSettingsAsync runs the startup license check first and consults the trial
 * only when that check leaves the tool neither fully activated nor deactivated. Setting the
 * visible flag writes it through to the cache, and Save reads it back after a trial refresh. Key
 * activation, reset and removal go to LicenseActivator along with the caller's callbacks.
 */
using System.Threading.Tasks;
using ActivationModels;
using ComputerIdentity;
using LicenseActivation;
using Logging;
using Results;
using Trial;
using WindowBehavior;
using WindowTop;

namespace Activation;

public class ActivationService : IWindowBehavior
{
    private static readonly Logger2 Logger = new Logger2("FW8Y8");

    private bool _isMaximized;
    private bool _isAutoHide;
    /// <summary>
    /// Stored and returned as given; nothing in this class invokes it.
    /// </summary>
    private System.Action<bool> _changedHandler;
    private bool _isVisible;

    public bool IsEnabled()
    {
        return true;
    }

    public bool IsSnapEnabled()
    {
        return false;
    }

    public bool IsLocked()
    {
        // Locked means the user has accepted the ad terms, and SetLocked writes that same setting.
        return Settings.Current().Activation.AdsAcceptTerms;
    }

    public void SetLocked(bool value)
    {
        Settings.Current().Activation.AdsAcceptTerms = value;
    }

    public bool IsFloating()
    {
        // IsSnapEnabled returns false, so this expression is false whatever the ad settings are.
        return IsSnapEnabled() && Settings.Current().Activation.AdsAcceptTerms && Settings.Current().Activation.ActivateByAds && !IsVisible() && !IsCollapsed();
    }

    public bool IsVisible()
    {
        return _isVisible;
    }

    public void SetVisible(bool value)
    {
        _isVisible = value;
        // Keeps the cached full-version flag in step and marks the cached license as present.
        CacheFullVersion();
    }

    public bool IsMaximized()
    {
        return _isMaximized;
    }

    public void SetMaximized(bool value)
    {
        _isMaximized = value;
    }

    public bool IsPinned()
    {
        // Because IsFloating is false, pinned means fully activated or in trial; collapsed already
        // requires not visible, so the two never hold together.
        return IsCollapsed() || IsVisible() || IsFloating();
    }

    public bool IsAutoHide()
    {
        return _isAutoHide;
    }

    public void SetAutoHide(bool value)
    {
        _isAutoHide = value;
    }

    public bool IsCollapsed()
    {
        // A running trial counts only while the full version is not active.
        return TrialManager.IsTrialActive() && !IsVisible();
    }

    public int Depth()
    {
        // Depth carries the number of trial days left.
        return TrialManager.GetTrialDaysLeft();
    }

    public int Padding()
    {
        return 30;
    }

    public bool IsTransparent()
    {
        return true;
    }

    public bool IsAnimated()
    {
        return TrialManager.IsTrialExpired();
    }

    public bool IsResizable()
    {
        return false;
    }

    public bool IsHidden()
    {
        return true;
    }

    public bool IsFocused()
    {
        return true;
    }

    public bool IsDefault()
    {
        return true;
    }

    public bool IsReadOnly()
    {
        return true;
    }

    public System.Action<bool> GetChangedHandler()
    {
        return _changedHandler!;
    }

    public void SetChangedHandler(System.Action<bool> handler)
    {
        _changedHandler = handler;
    }

    public async Task<ActivationResult> LoadSettingsAsync()
    {
        var result = new ActivationResult();
        var startupResult = await LicenseActivator.ValidateOnStartup(this);
        // A deactivation found at startup marks the result reactivated, and the trial check below
        // is then skipped.
        if (startupResult.IsDeactivated)
        {
            result.SetReactivated(true);
        }

        if (!IsVisible() && !startupResult.IsDeactivated)
        {
            Logger.Info("SCYBV");
            var trialResult = await TrialManager.CheckAsync();
            TrialManager.Refresh();
            // The trial outcome overwrites the flag, so a failed check leaves it false.
            result.SetReactivated(trialResult.IsSuccessful());
        }

        // Approved is set on every path, so it does not tell outcomes apart.
        result.SetApproved(true);
        return result;
    }

    public void Save()
    {
        TrialManager.Refresh();
        // Reverses CacheFullVersion: after the trial refresh, the cached flag becomes the
        // in-memory visible state.
        _isVisible = Cache!.Values!.Activation!.IsFullVersion;
    }

    public void ResetSettings()
    {
        ComputerIdentifier.OpenPurchasePage();
    }

    public async Task<OperationResult<bool>> ShowOptionsAsync(System.Windows.Window? owner = null)
    {
        return new OperationResult<bool>(true);
    }

    public bool IsValid()
    {
        // Validity is whatever the trial refresh reports.
        return TrialManager.Refresh();
    }

    public async Task<OperationResult<bool>> ShowPromptAsync(System.Windows.Window? owner = null)
    {
        throw new System.Exception("This method not implemented in this interface");
    }

    public void Apply()
    {
        // Same as ResetSettings: it only opens the purchase page.
        ComputerIdentifier.OpenPurchasePage();
    }

    /// <summary>
    /// The callbacks are passed on unchanged, and the activator decides which one to call.
    /// </summary>
    public void ExecuteWithCallbacks(string key, System.Action onSuccess, System.Action<string> onError, System.Action<string> onMessage)
    {
        LicenseActivator.ActivateKey(this, key, onSuccess, onError, onMessage);
    }

    public void ExecuteWithProgress(string key, System.Action onSuccess, System.Action<string> onError)
    {
        LicenseActivator.ResetKey(this, key, onSuccess, onError);
    }

    /// <summary>
    /// Unregisters the current key, so unlike the two methods above it takes no key argument.
    /// </summary>
    public void ExecuteWithFallback(System.Action onSuccess, System.Action<string> onError)
    {
        LicenseActivator.UnregisterKey(this, onSuccess, onError);
    }

    public void SetEnabledState(bool value)
    {
        Settings.Current().Activation.ActivateByAds = value;
    }

    public async Task<bool> ConfirmAsync()
    {
        return await LicenseActivator.ValidateActivationAsync(this);
    }

    private void CacheFullVersion()
    {
        Cache!.Values!.Activation!.IsFullVersion = IsVisible();
        Cache.Values.Activation.IsLicenseCached = true;
    }

    public ActivationService()
    {
    }
}
