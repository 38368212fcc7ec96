/*
 * Tracks a 30-day trial whose start date is stored in Cache. UpdateAndGetTrialRegisterTimeAsync
 * refreshes that date from the server at most every three days and falls back to the cached date,
 * or to the current time, when the request fails. UpdateTrialMode then derives DaysLeft and
 * IsTrialMode from the cached date, so it only has effect after a start date has been stored.
 */
using System;
using System.Threading.Tasks;
using NLog;
using WindowTop.Helpers;
using WindowTop.Managers.ActivationManagers.Common.TrialManager.Entities;
using WindowTop.Managers.WindowTopClient;

namespace WindowTop.Managers.ActivationManagers.Common.TrialManager
{
    public static class TrialManager
    {
        private static readonly AppLogger log = new AppLogger();
        
        public const int MaxDaysLeft = 30;
        public static int DaysLeft { get; private set; }
        public static bool IsTrialMode { get; set; }
        public static DateTime? TrialRegisterTime => Cache.Values.TrialActivation.CachedTrialStartDate; 

        /// <summary>
        /// True only while no trial start date has been cached.
        /// </summary>
        public static bool IsTrialModeAvailable => !TrialRegisterTime.HasValue;

        public static async Task<RequestTrialResponse> UpdateAndGetTrialRegisterTimeAsync()
        {
            log.Info("Requested to get trial register time");
            // A successful server check within the last three days is reused as is. That response
            // leaves JustStarted false.
            if (ShouldUseCachedTrialStartValue())
            {
                log.Info("Using local cached register time");
                return new RequestTrialResponse
                {
                    StartDate = Cache.Values.TrialActivation.CachedTrialStartDate.Value
                };
            }

            var oldStartTrialDate = Cache.Values.TrialActivation.CachedTrialStartDate;
            DateTime startTrialTime;
            var computerId = ActivationCommon.GetComputerGuid();
            // The settings value is overwritten only when the freshly computed id differs.
            if (Settings.Values.Activation.ComputerId != computerId)
                Settings.Values.Activation.ComputerId = computerId;
            try
            {
                startTrialTime = await WindowTopClient.WindowTopClient.RequestTrialRegisterTimeAsync(
                    Settings.Values.Activation.ComputerId);
                // We managed to retrieved the trial start date from the server.
                // Updating when we checked AND the trial start date for future use
                Cache.Values.TrialActivation.TrialLastCheckTime = DateTime.Now;
                Cache.Values.TrialActivation.CachedTrialStartDate = startTrialTime;
            }
            catch (Exception exception)
            {
                // We couldn't retrieve the trial start date from the server (because of network, etc.)
                log.Error(exception);
                if (Cache.Values.TrialActivation.CachedTrialStartDate.HasValue)
                {
                    startTrialTime = Cache.Values.TrialActivation.CachedTrialStartDate.Value;
                    log.Info("Used local CachedTrialStartDate");
                }
                else
                {
                    startTrialTime = DateTime.Now;
                    // On the first run without a server, the trial starts now and is saved
                    // locally. TrialLastCheckTime stays unset, so the next call asks the server
                    // again.
                    Cache.Values.TrialActivation.CachedTrialStartDate = startTrialTime; // DateTime.Now
                    log.Info("Used the current time for CachedTrialStartDate and saved it");
                }
            }

            return new RequestTrialResponse
            {
                StartDate = startTrialTime,
                JustStarted = !oldStartTrialDate.HasValue
            };
        }

        /// <returns><see langword="true"/> if the trial mode value changed, <see langword="false"/> otherwise.</returns>
        public static bool UpdateTrialMode()
        {
            if (!TrialRegisterTime.HasValue)
            {
                log.Error("No Cache.Values.TrialActivation.CachedTrialStartDate available");
                return false;
            }
            
            // Whole days, truncated. Example: a start date 10.7 days ago gives 10, so DaysLeft is
            // 20 and trial mode stays on. From day 30 onward, DaysLeft is 0 or less and trial mode
            // turns off.
            var days = (int) (DateTime.Now - TrialRegisterTime.Value).TotalDays;
            DaysLeft = MaxDaysLeft - days;

            var oldIsTrialMode = IsTrialMode;
            IsTrialMode = DaysLeft > 0;
            
            log.Info($"UpdateTrailMode result: {nameof(DaysLeft)}={DaysLeft}");

            return oldIsTrialMode != IsTrialMode;
        }

        /// <summary>
        /// Both the start date and the last check time must be present. A check exactly 3.0 days
        /// old still counts as recent.
        /// </summary>
        private static bool ShouldUseCachedTrialStartValue()
        {
            if (Cache.Values.TrialActivation.CachedTrialStartDate is null)
                return false;
            if (Cache.Values.TrialActivation.TrialLastCheckTime is null)
                return false;

            return (DateTime.Now - Cache.Values.TrialActivation.TrialLastCheckTime.Value).TotalDays <= 3;
        }
    }
}
