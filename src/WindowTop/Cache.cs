using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using WindowTop.Helpers;

namespace WindowTop
{
    public class Cache
    {
        private const string CACHE_FILENAME = "cache.json";
        private static readonly AppLogger log = new AppLogger();

        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
        };

        private static bool disableAutoSave = false;

        public OtherType Other { get; set; } = new OtherType();
        public TrialActivationType TrialActivation { get; set; } = new TrialActivationType();
        public UwpActivationType UwpActivation { get; set; } = new UwpActivationType();
        public ShrinkFeatureType ShrinkFeature { get; set; } = new ShrinkFeatureType();

        private static string CacheFilePath { get; set; }
        public static Cache Values { get; private set; }

        public static void Save()
        {
            if (disableAutoSave)
                return;

            if (Values == null)
            {
                Values = new Cache();
            }

            File.WriteAllText(CacheFilePath, JsonSerializer.Serialize(Values, jsonSerializerOptions), Encoding.UTF8);
        }

        public static void Load()
        {
            if (App.AppManager.IsInstalled)
            {
                string userFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), App.AppName);
                if (!Directory.Exists(userFolder))
                    Directory.CreateDirectory(userFolder);

                CacheFilePath = Path.Combine(userFolder, CACHE_FILENAME);
            }
            else
            {
                CacheFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CACHE_FILENAME);
            }

            if (!File.Exists(CacheFilePath))
            {
                Save();
            }

            disableAutoSave = true;
            try
            {
                Values = JsonSerializer.Deserialize<Cache>(File.ReadAllText(CacheFilePath, Encoding.UTF8), jsonSerializerOptions);
            }
            catch (Exception ex)
            {
                log.Error(ex);
                log.Info("Recreating the file cache.json");
                Values = new Cache();
                disableAutoSave = false;
                Save();
            }
            finally
            {
                disableAutoSave = false;
            }
        }

        public class CacheSection : SettingsSection
        {
            protected override void SaveValues()
            {
                Save();
            }
        }

        public class OtherType : CacheSection
        {
            bool askedToRate;
            bool dontAskRateAgain;
            DateTime? lastAskRateTime;

            public bool AskedToRate { get => askedToRate; set => SetValue(value, ref askedToRate); }
            public bool DontAskRateAgain { get => dontAskRateAgain; set => SetValue(value, ref dontAskRateAgain); }
            public DateTime? LastAskRateTime { get => lastAskRateTime; set => SetValue(value, ref lastAskRateTime); }
        }

        public class TrialActivationType : CacheSection
        {
            DateTime? cachedTrialStartDate;
            DateTime? trialLastCheckTime;

            public DateTime? CachedTrialStartDate { get => cachedTrialStartDate; set => SetValue(value, ref cachedTrialStartDate); }
            public DateTime? TrialLastCheckTime { get => trialLastCheckTime; set => SetValue(value, ref trialLastCheckTime); }
        }

        public class UwpActivationType : CacheSection
        {
            bool isFullVersion;
            bool isLicenseCached;

            public bool IsFullVersion { get => isFullVersion; set => SetValue(value, ref isFullVersion); }
            public bool IsLicenseCached { get => isLicenseCached; set => SetValue(value, ref isLicenseCached); }
        }

        public class ShrinkFeatureType : CacheSection
        {
            List<string> processes = new List<string>();

            public List<string> Processes { get => processes; set => SetValue(value, ref processes); }

            public void AddProcessIfNotExists(string processName)
            {
                if (processes.Contains(processName))
                    return;

                processes.Add(processName);
                Save();
            }

            public void RemoveProcessIfExists(string processName)
            {
                if (processes.Remove(processName))
                    Save();
            }
        }
    }
}
