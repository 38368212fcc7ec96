/*
 * Shows one ads window and lazily creates the ad client that goes with it. On the first
 * EnableAdsAsync call, Init injects default cookies and creates the client. The call can then
 * install the WebView2 runtime, creates the window if none exists and shows it. Any failure goes
 * to the onFailure callback. DisableAds closes the window and drops it, so AdsEnabled becomes
 * false and the next enable builds a new window.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using WindowTop.DataUnits;
using WindowTop.Helpers;
using WindowTop.Managers.AdDealsClient;
using WindowTop.UI;

namespace WindowTop.Managers
{
    public static class AdsManager
    {
        static AppLogger log = new AppLogger();
        /// <summary>
        /// Set only after Init finishes, so if cookie injection or client creation throws, the next
        /// EnableAdsAsync call runs Init again.
        /// </summary>
        static bool isInit = false;

        public static AdDealClient AdDealsClient { get; private set; }
        public static WidgetAdsWindow WidgetAdsWin { get; private set; }
        public static bool AdsEnabled
        {
            get
            {
                // True as long as a window object is held, whether or not it is currently visible;
                // only DisableAds clears it.
                return WidgetAdsWin != null;
            }
        }

        static void Init()
        {
            log.Info(nameof(Init) + "()");
            WebView2Helper.InjectDefaultUserCookies();
            AdDealsClient = new AdDealClient();
            isInit = true;
        }

        static void InitIfNeeded()
        {
            var hasInit = isInit;
            if (hasInit) return;

            Init();
        }

        public static async Task ConfigureWebView2(Microsoft.Web.WebView2.Wpf.WebView2 webView2)
        {
            log.Info("Configuring WebView2 default settings");
            // A null browser folder means the installed runtime is used; the app temp folder is
            // passed as the WebView2 user data folder.
            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, App.AppManager.TempFolder);
            await webView2.EnsureCoreWebView2Async(env);
        }

        public static async Task EnableAdsAsync(bool autoInstallRuntime, Action onSuccess = null, Action<Exception> onFailure = null, bool forceInstall = false)
        {
            log.Info("Enabling Ads");
            try
            {
                InitIfNeeded();
                if (autoInstallRuntime)
                    await WebView2Helper.InstallWebView2RuntimeIfNeededAsyncExp(App.AppManager.TempFolder);

                // An existing window is reused, so calling enable twice only shows the same window
                // again.
                WidgetAdsWin ??= new WidgetAdsWindow();
                WidgetAdsWin.Show();
                onSuccess?.Invoke();
            }
            catch (Exception ex)
            {
                log.Error(ex);
                // Catches failures from init, runtime install, window creation and Show alike;
                // onSuccess is not called in that case.
                onFailure?.Invoke(ex);
            }
        }

        public static void DisableAds()
        {
            log.Info("Disabling Ads");

            WidgetAdsWin?.Close();
            // Cleared because a closed WPF window cannot be shown again; the next EnableAdsAsync
            // creates a fresh one.
            WidgetAdsWin = null;
        }
    }
}
