/*
 * Holds the application's settings as one tree of sections rooted in the static Values instance,
 * and reads and writes that tree as indented JSON in settings.json. Load must run first: it picks
 * the file path, writes a default file when none exists, then deserializes the file into Values
 * with saving switched off, and rebuilds the file once if reading fails. Save serializes all of
 * Values back to that path, and the methods that change per-process window entries or toolbar
 * buttons call it right after each change. Each nested type groups one feature's values, most held
 * in fields with defaults and exposed through properties that pass new values to SetValue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Input;
using WindowTop.DataUnits;
using WindowTop.Helpers;
using WindowTop.Managers;
using WindowTop.UI.Features.AutoMove;
using static WindowTop.Settings;

namespace WindowTop
{
    /// <summary>
    /// Root of the settings tree. Only the instance properties below go into the JSON, because
    /// JsonSerializer skips static members such as Values and SettingsFilePath.
    /// </summary>
    public class Settings : SettingsSection
    {
        private const string CONFIG_FILENAME = "settings.json";
        private static readonly AppLogger log = new AppLogger();

        /// <summary>
        /// Shared by Save and both deserialize calls in Load, so the file is written and read with
        /// the same rules. Enums are written as camelCase names, and the true argument also lets
        /// numeric enum values be read back.
        /// </summary>
        private static readonly JsonSerializerOptions jsonSerializerOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
        };

        /// <summary>
        /// While true, Save returns without touching the disk. Load sets it around deserialization,
        /// so any Save call made while the deserializer fills in the object writes nothing.
        /// </summary>
        private static bool disableAutoSave = false;

        public GeneralType General { get; set; } = new GeneralType();
        public ToolBarType ToolBar { get; set; } = new ToolBarType();
        public FeaturesType Features { get; set; } = new FeaturesType();
        public HotKeysType HotKeys { get; set; } = new HotKeysType();
        public ExclusionsType Exclusions { get; set; } = new ExclusionsType();
        public ActivationType Activation { get; set; } = new ActivationType();
        /// <summary>
        /// Per-process overrides, matched by ProcessName. Nothing stops two entries from having the
        /// same name: lookup returns the first one and delete removes only the first one.
        /// </summary>
        public List<WindowSettingsType> WindowsSettings { get; set; } = new List<WindowSettingsType>();
        public AdsUiType AdsUi { get; set; } = new AdsUiType();

        /// <summary>
        /// Set only by Load. Save passes it straight to File.WriteAllText, so a Save that actually
        /// writes before Load has run gets a null path and throws.
        /// </summary>
        private static string SettingsFilePath { get; set; }
        /// <summary>
        /// The single shared settings object the rest of the program reads. Load replaces it with
        /// the deserialized tree, and Save creates a default one here if it is still null.
        /// </summary>
        public static Settings Values { get; private set; }

        public static void DisableAutoSave()
        {
            disableAutoSave = true;
        }

        public static void EnableAutoSave()
        {
            disableAutoSave = false;
        }

        /// <summary>
        /// Linear search through WindowsSettings that returns the first entry whose ProcessName
        /// equals the argument by exact, case-sensitive string comparison. A null argument, or no
        /// match, returns null.
        /// </summary>
        public WindowSettingsType GetWindowSettings(string processName)
        {
            if (processName == null)
                return null;

            foreach (var item in WindowsSettings)
            {
                if (processName == item.ProcessName)
                {
                    return item;
                }
            }
            return null;
        }

        /// <summary>
        /// Appends without checking for an existing entry of the same process, so callers should
        /// look up with GetWindowSettings first to avoid duplicates. A null list, for example one
        /// read as null from the JSON, is replaced with an empty list first.
        /// </summary>
        public void AddWindowSettings(WindowSettingsType windowSettings)
        {
            if (WindowsSettings == null)
                WindowsSettings = new List<WindowSettingsType>();

            WindowsSettings.Add(windowSettings);
            // Save is static and writes Values rather than this instance, so the change only
            // reaches the file when this instance is Values.
            Save();
        }

        /// <summary>
        /// Removes at most one entry, the first match. The loop stops right after RemoveAt, so it
        /// never goes on with shifted indexes.
        /// </summary>
        public void DeleteWindowSettings(string processName)
        {
            if (processName == null)
                return;

            for (int i = 0; i < WindowsSettings.Count; i++)
            {
                if (processName == WindowsSettings[i].ProcessName)
                {
                    WindowsSettings.RemoveAt(i);
                    break;
                }
            }

            // Runs even when nothing matched or the name was null-free but absent, so every call
            // with a non-null name rewrites the file.
            Save();
        }

        /// <summary>
        /// Writes the whole tree in one call, replacing the file's contents in UTF-8. It returns
        /// early while auto-save is disabled.
        /// </summary>
        public static void Save()
        {
            if (disableAutoSave)
                return;

            // Lets Load create a first file before any settings exist: with Values null, a fresh
            // default tree is created, kept in Values and written.
            if (Values == null)
            {
                Values = new Settings();
            }

            File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(Values, jsonSerializerOptions), Encoding.UTF8);
        }

        /// <summary>
        /// Resolves the file path, makes sure a file exists, then replaces Values with its
        /// contents. If the file cannot be read or parsed, it is deleted and rebuilt from Save
        /// once; a second failure propagates to the caller.
        /// </summary>
        public static void Load()
        {
            // When App.AppManager.IsInstalled is true, each Windows user gets their own file in a
            // folder named App.AppName under the roaming application data folder, and that folder
            // is created if it is missing.
            if (App.AppManager.IsInstalled)
            {
                //support multi user
                string userFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), App.AppName);
                if (!Directory.Exists(userFolder))
                    Directory.CreateDirectory(userFolder);

                SettingsFilePath = Path.Combine(userFolder, CONFIG_FILENAME);
            }
            else
            {
                // Otherwise the file sits in the application's base directory, shared by everyone
                // who runs that copy.
                SettingsFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CONFIG_FILENAME);
            }

            // A missing file is created from defaults here. Auto-save is still enabled at this
            // point, so this Save really writes.
            if (!File.Exists(SettingsFilePath))
            {
                Settings.Save();
            }

            // From here on, Save calls are no-ops until the finally block re-enables saving.
            DisableAutoSave();
            try
            {
                // Deserialization builds a new object tree, so Values is only replaced if parsing
                // succeeds. On failure, Values keeps whatever it held before.
                var text = File.ReadAllText(SettingsFilePath, Encoding.UTF8);
                Values = JsonSerializer.Deserialize<Settings>(text, jsonSerializerOptions);
            }
            catch(Exception ex)
            {
                // The error is logged as fatal, but the method goes on to recover instead of
                // failing.
                log.Fatal(ex);
                log.Info("Trying to recovery by recreating the file settings.json");
                // Saving has to be switched back on here, because otherwise the Save below would
                // return without recreating the file.
                Settings.EnableAutoSave(); // just in case
                // Deleting first ensures the file is rewritten from Values. That is a default tree
                // on the first Load, since Values is still null then, or the previously loaded
                // tree on a reload.
                File.Delete(SettingsFilePath);
                Settings.Save();
                Settings.DisableAutoSave(); // just in case
                // The rebuilt file is parsed the same way as the first attempt. Any exception here
                // leaves the method, after the finally block runs.
                var text = File.ReadAllText(SettingsFilePath, Encoding.UTF8);
                Values = JsonSerializer.Deserialize<Settings>(text, jsonSerializerOptions);
            }
            finally
            {
                // Runs on success, on recovery and on an escaping exception, so auto-save is never
                // left disabled after Load.
                Settings.EnableAutoSave(); // just in case 
            }
        }


        /// <summary>
        /// General application behaviour: start-up prompts, the language and the update-check
        /// section.
        /// </summary>
        public class GeneralType : SettingsSection
        {
            public class UpdatesType : SettingsSection
            {
                bool includeBetaVersions;
                string lastUpdateCheckTime;
                string feedUrl = "http://updates.example/category/stable_versions_win10_2004/feed/";

                /// <summary>
                /// LastUpdateCheckTime is kept as a string, not a date, so whatever format the
                /// writer uses is stored as is in the JSON.
                /// </summary>
                public bool IncludeBetaVersions { get => includeBetaVersions; set => SetValue(value, ref includeBetaVersions); }
                public string LastUpdateCheckTime { get => lastUpdateCheckTime; set => SetValue(value, ref lastUpdateCheckTime); }
                public string FeedUrl { get => feedUrl; set => SetValue(value, ref feedUrl); }

            }

            /// <summary>
            /// Unknown and system both have the value 0, so either name in the file reads back as
            /// the same default language.
            /// </summary>
            public enum LanguageType
            {
                Unknown,
                system = Unknown,
                English,
                Chinese,
                German,
                Portuguese,
                French
            }

            bool startWithWindows;
            bool askForStartWithWindows = true;
            bool askForRunAsAdmin = true;
            bool showSettingsWizard = true;
            bool isRunAsAdmin;
            LanguageType language;
            bool allowMultiInstances;

            public bool StartWithWindows { get => startWithWindows; set => SetValue(value, ref startWithWindows); }
            public bool AskForStartWithWindows { get => askForStartWithWindows; set => SetValue(value, ref askForStartWithWindows); }
            public bool AskForRunAsAdmin { get => askForRunAsAdmin; set => SetValue(value, ref askForRunAsAdmin); }
            public bool ShowSettingsWizard { get => showSettingsWizard; set => SetValue(value, ref showSettingsWizard); }
            public bool IsRunAsAdmin { get => isRunAsAdmin; set => SetValue(value, ref isRunAsAdmin); }
            public LanguageType Language { get => language; set => SetValue(value, ref language); }
            public bool AllowMultiInstances { get => allowMultiInstances; set => SetValue(value, ref allowMultiInstances); }
            public UpdatesType Updates { get; set; } = new UpdatesType();
        }
        /// <summary>
        /// Global toolbar look and content. A window's own toolbar position values live in
        /// WindowSettingsType.ToolBarType.
        /// </summary>
        public class ToolBarType : SettingsSection
        {
            public class ArrowType : SettingsSection
            {
                public enum PlacementOptionType
                {
                    Center,
                    Left,
                    Right
                }

                /// <summary>
                /// Placement chooses the anchor side, and SideOffset defaults to 0, meaning no
                /// shift from that placement.
                /// </summary>
                Color color = new Color(40, 160, 20, 255); //same as #28a014
                PlacementOptionType placement = PlacementOptionType.Center;
                int sideOffset = 0;

                public Color Color { get => color; set => SetValue(value, ref color); }
                public PlacementOptionType Placement { get => placement; set => SetValue(value, ref placement); }
                public int SideOffset { get => sideOffset; set => SetValue(value, ref sideOffset); }
            }

            public enum ToolbarThemeType
            {
                DefaultTheme,
                FluentBlue,
                FluentWhiteGray,
                FluentGrayFull,
                FluentBluePink,
                FluentDarkBorder
            }

            public enum ToolbarMenuButtons
            {
                SetTop,
                Shrink,
                Opacity,
                Glass,
                SetDark,
            }

            bool showOnMinimizeHover;
            ToolbarThemeType _theme;
            int maxItems = 5;
            /// <summary>
            /// Default buttons, in this order, for a new settings file. The stored list order is
            /// kept exactly as it is added.
            /// </summary>
            List<ToolbarMenuButtons> menuButtons = new List<ToolbarMenuButtons>()
            {
                ToolbarMenuButtons.Shrink,
                ToolbarMenuButtons.SetTop,
                ToolbarMenuButtons.Opacity
            };
            bool enabled = true;

            public bool ShowOnMinimizeHover { get => showOnMinimizeHover; set => SetValue(value, ref showOnMinimizeHover); }
            public int MaxItems { get => maxItems; set => SetValue(value, ref maxItems); }
            public ToolbarThemeType Theme { get => _theme; set => SetValue(value, ref _theme); }
            public List<ToolbarMenuButtons> MenuButtons
            {
                get => menuButtons;
                set => SetValue(value, ref menuButtons);
            }
            
            /// <summary>
            /// Adds a button only if it is not already listed, so the list holds no duplicates
            /// through this method. It changes the backing list directly instead of going through
            /// SetValue, then asks the toolbar menu, if one exists, to reload and saves the file.
            /// MaxItems is not checked here.
            /// </summary>
            public void AddMenuButton(ToolbarMenuButtons button)
            {
                if (menuButtons == null)
                    menuButtons = new List<ToolbarMenuButtons>();

                // A repeated add returns before the reload and the save, so no disk write happens.
                if (menuButtons.Contains(button))
                    return;

                menuButtons.Add(button);
                WindowManager.ToolBarMenu?.LoadSettings();
                Settings.Save();
            }

            /// <summary>
            /// Mirror of AddMenuButton. A button that is not present leads to an early return
            /// without a reload or a save, and a null list is first replaced by an empty one.
            /// </summary>
            public void RemoveMenuButton(ToolbarMenuButtons button)
            {
                if (menuButtons == null)
                    menuButtons = new List<ToolbarMenuButtons>();

                if (!menuButtons.Contains(button))
                    return;

                // Removes the single occurrence, which is enough because AddMenuButton never
                // inserts duplicates.
                menuButtons.Remove(button);
                WindowManager.ToolBarMenu?.LoadSettings();
                Settings.Save();
            }

            public bool Enabled { get => enabled; set => SetValue(value, ref enabled); }

            public ArrowType Arrow { get; set; } = new ArrowType();
        }

        public class FeaturesType : SettingsSection
        {
            public class SetTopType : SettingsSection
            {
                /// <summary>
                /// This constant is not used by the field initializer below, which repeats the
                /// literal 2. Changing the default means changing both.
                /// </summary>
                public const double DEFAULT_BORDER_THICKNESS = 2;
                bool highlight = true;
                Color highLightColor = new Color(255, 0, 0, 255);
                double borderThickness = 2;
                bool showToggledHotKeyNotification = true;

                public bool HighLight { get => highlight; set => SetValue(value, ref highlight); }
                public Color HighLightColor { get => highLightColor; set => SetValue(value, ref highLightColor); }
                public double BorderThickness { get => borderThickness; set => SetValue(value, ref borderThickness); }
                public bool ShowToggledHotKeyNotification { get => showToggledHotKeyNotification; set => SetValue(value, ref showToggledHotKeyNotification); }
            }

            public class ShrinkType : SettingsSection
            {
                /// <summary>
                /// These constants seed the fields below, so changing a constant changes the
                /// default for new settings files. Values already stored in a file are not
                /// affected.
                /// </summary>
                public const int DEFAULT_SIZE = 105;
                bool enableLivePreview = true;
                bool showPreviewOnMouseHover = true;
                int shrinkDefaultSize = DEFAULT_SIZE;
                bool autoPosition = false;
                public const int HOVER_DEFAULT_PREVIEW_SIZE = 520;
                int shrinkHoverPreviewSize = HOVER_DEFAULT_PREVIEW_SIZE;
                public const int MAXIMUM_SIZE_FOR_HOVER_PREVIEW = 120;
                int maximumSizeForHoverPreview = MAXIMUM_SIZE_FOR_HOVER_PREVIEW;
                bool keepResizeRatio = true;
                bool enableMouseInteract = false;
                bool showTitlebar = true;
                bool showMouseInteractTipDialog = true;
                bool alwaysShowTitleBar = false;
                bool enableSmartDrag = true;

                public bool EnableLivePreview { get => enableLivePreview; set => SetValue(value, ref enableLivePreview); }
                public bool ShowPreviewOnMouseHover { get => showPreviewOnMouseHover; set => SetValue(value, ref showPreviewOnMouseHover); }
                public int ShrinkDefaultSize { get => shrinkDefaultSize; set => SetValue(value, ref shrinkDefaultSize); }
                public bool AutoPosition { get => autoPosition; set => SetValue(value, ref autoPosition); }
                public int ShrinkHoverPreviewSize { get => shrinkHoverPreviewSize; set => SetValue(value, ref shrinkHoverPreviewSize); }
                public int MaximumSizeForHoverPreview { get => maximumSizeForHoverPreview; set => SetValue(value, ref maximumSizeForHoverPreview); }
                public bool KeepResizeRatio { get => keepResizeRatio; set => SetValue(value, ref keepResizeRatio); }
                public bool EnableMouseInteract { get => enableMouseInteract; set => SetValue(value, ref enableMouseInteract); }
                public bool ShowTitlebar { get => showTitlebar; set => SetValue(value, ref showTitlebar); }
                public bool ShowMouseInteractTipDialog { get => showMouseInteractTipDialog; set => SetValue(value, ref showMouseInteractTipDialog); }
                public bool AlwaysShowTitleBar { get => alwaysShowTitleBar; set => SetValue(value, ref alwaysShowTitleBar); }
                public bool EnableSmartDrag { get => enableSmartDrag; set => SetValue(value, ref enableSmartDrag); }
            }

            public class DarkModeType : SettingsSection
            {
                bool filterImages;
                bool autoDisable = true;
                bool enableGpuAcceleration;

                public bool FilterImages { get => filterImages; set => SetValue(value, ref filterImages); }
                public bool AutoDisable { get => autoDisable; set => SetValue(value, ref autoDisable); }
                public bool EnableGpuAcceleration { get => enableGpuAcceleration; set => SetValue(value, ref enableGpuAcceleration); }
            }

            /// <summary>
            /// Defaults for the glass effect: blur level 2, with background and text levels at 0.5
            /// and images at 1. BrightnessLevel starts at 0.
            /// </summary>
            public class GlassModeType : SettingsSection
            {
                bool filterImages = true;
                bool enableGpuAcceleration;
                int blurLevel = 2;
                double brightnessLevel;
                double backgroundLevel = 0.5;
                double imagesLevel = 1;
                double textsLevel = 0.5;
                bool darkBackground;

                public bool FilterImages { get => filterImages; set => SetValue(value, ref filterImages); }
                public bool EnableGpuAcceleration { get => enableGpuAcceleration; set => SetValue(value, ref enableGpuAcceleration); }
                public int BlurLevel { get => blurLevel; set => SetValue(value, ref blurLevel); }
                public double BrightnessLevel { get => brightnessLevel; set => SetValue(value, ref brightnessLevel); }
                public double BackgroundLevel { get => backgroundLevel; set => SetValue(value, ref backgroundLevel); }
                public bool DarkBackground { get => darkBackground; set => SetValue(value, ref darkBackground); }
                public double ImagesLevel { get => imagesLevel; set => SetValue(value, ref imagesLevel); }
                public double TextsLevel { get => textsLevel; set => SetValue(value, ref textsLevel); }
            }

            public class AnchorFeatureType : SettingsSection
            {
                /// <summary>
                /// Emphasis that recolours anchors. SetDefaultHighlightColor repeats the
                /// initializer's colour values, so both must change together.
                /// </summary>
                public class ColorEmphasisType : SettingsSection
                {
                    int anchorsCount = 1;
                    Color highlightColor = new Color(248, 180, 10, 255);

                    public int AnchorsCount { get => anchorsCount; set => SetValue(value, ref anchorsCount); }
                    public Color HighlightColor { get => highlightColor; set => SetValue(value, ref highlightColor); }

                    public void SetDefaultHighlightColor()
                    {
                        HighlightColor = new Color(248, 180, 10, 255);
                    }
                }

                /// <summary>
                /// Emphasis that enlarges anchor icons. The default scale of 2 appears both in the
                /// field and in SetDefaultIconExtraScale.
                /// </summary>
                public class SizeEmphasisType : SettingsSection
                {
                    int anchorsCount = 3;
                    double iconExtraScale = 2;

                    public int AnchorsCount { get => anchorsCount; set => SetValue(value, ref anchorsCount); }
                    public double IconExtraScale { get => iconExtraScale; set => SetValue(value, ref iconExtraScale); }

                    public void SetDefaultIconExtraScale()
                    {
                        IconExtraScale = 2;
                    }
                }

                public enum EmphasisMethodType
                {
                    None,
                    ByColor,
                    BySize
                }

                public enum ClickOperationType
                {
                    None,
                    OpenMenu,
                    MinimizeWindow,
                    CloseWindow
                }

                /// <summary>
                /// Auto and Default share the value 0, so either name reads back as the same
                /// algorithm.
                /// </summary>
                public enum AutoMoveAlgorithmType
                {
                    Default,
                    Auto = Default,
                    CaptureBased,
                    IUIABased
                }

                bool enabled;
                bool showWindowIcon = true;
                bool showOnlyWindowIcon = true;
                bool showTitleForDuplicateIcons = true;
                bool enableAutoMove = true;
                /// <summary>
                /// Backs AnchorMaxCount and starts at 0 unless the file sets it.
                /// </summary>
                int anchorMaxMaxCount;
                bool keepLocation = true;
                /// <summary>
                /// Starts as the default value of PreferredLocation, since no initializer is given.
                /// </summary>
                PreferredLocation preferredLocation;
                bool dynamicOpacity = true;
                double minimumOpacity = 0.05;
                bool showPreviewOnMouseHover = true;
                ClickOperationType rightClickOperation = ClickOperationType.OpenMenu;
                ClickOperationType middleClickOperation;
                AutoMoveAlgorithmType autoMoveAlgorithm;
                bool showAnchorsTips = true;

                public const int DEFAULT_FONT_SIZE = 17;
                public const int DEFAULT_ICON_SIZE = 30;
                /// <summary>
                /// Worked out at compile time as 30 * 7 - 53 = 157.
                /// </summary>
                public const int DEFAULT_MAX_WIDTH = DEFAULT_ICON_SIZE * 7 - 53;
                public const int DEFAULT_MAX_HIGHEST = 58;
                /// <summary>
                /// A public field, but JsonSerializer ignores fields by default, so only the
                /// MaxHighest property below is written and read.
                /// </summary>
                public int maxHighest = 58;

                int textFontSize = DEFAULT_FONT_SIZE;
                int iconSize = DEFAULT_ICON_SIZE;
                int maxWidth = DEFAULT_MAX_WIDTH;

                Color regularColor = new Color(250, 250, 210, 255);//same as #FAFAD2;

                EmphasisMethodType emphasisMethod = EmphasisMethodType.BySize;

                public bool Enabled { get => enabled; set => SetValue(value, ref enabled); }
                public bool ShowWindowIcon { get => showWindowIcon; set => SetValue(value, ref showWindowIcon); }
                public bool ShowOnlyWindowIcon { get => showOnlyWindowIcon; set => SetValue(value, ref showOnlyWindowIcon); }
                public bool ShowTitleForDuplicateIcons { get => showTitleForDuplicateIcons; set => SetValue(value, ref showTitleForDuplicateIcons); }
                public bool EnableAutoMove { get => enableAutoMove; set => SetValue(value, ref enableAutoMove); }
                public int AnchorMaxCount { get => anchorMaxMaxCount; set => SetValue(value, ref anchorMaxMaxCount); }
                public bool KeepLocation { get => keepLocation; set => SetValue(value, ref keepLocation); }
                public PreferredLocation PreferredLocation { get => preferredLocation; set => SetValue(value, ref preferredLocation); }
                public bool DynamicOpacity { get => dynamicOpacity; set => SetValue(value, ref dynamicOpacity); }
                public double MinimumOpacity { get => minimumOpacity; set => SetValue(value, ref minimumOpacity); }
                public bool ShowPreviewOnMouseHover { get => showPreviewOnMouseHover; set => SetValue(value, ref showPreviewOnMouseHover); }
                public ClickOperationType RightClickOperation { get => rightClickOperation; set => SetValue(value, ref rightClickOperation); }
                public ClickOperationType MiddleClickOperation { get => middleClickOperation; set => SetValue(value, ref middleClickOperation); }
                public AutoMoveAlgorithmType AutoMoveAlgorithm { get => autoMoveAlgorithm; set => SetValue(value, ref autoMoveAlgorithm); }
                public bool ShowAnchorsTips { get => showAnchorsTips; set => SetValue(value, ref showAnchorsTips); }
                public int TextFontSize { get => textFontSize; set => SetValue(value, ref textFontSize); }
                public int IconSize { get => iconSize; set => SetValue(value, ref iconSize); }
                public int MaxWidth { get => maxWidth; set => SetValue(value, ref maxWidth); }
                public int MaxHighest { get => maxHighest; set => SetValue(value, ref maxHighest); }
                public Color RegularColor { get => regularColor; set => SetValue(value, ref regularColor); }
                /// <summary>
                /// Repeats the colour used by the regularColor initializer, so a new default must
                /// be set in both places.
                /// </summary>
                public void SetDefaultRegularColor()
                {
                    RegularColor = new Color(250, 250, 210, 255);
                }
                public EmphasisMethodType EmphasisMethod { get => emphasisMethod; set => SetValue(value, ref emphasisMethod); }
                public ColorEmphasisType ColorEmphasis { get; set; } = new ColorEmphasisType();
                public SizeEmphasisType SizeEmphasis { get; set; } = new SizeEmphasisType();
            }

            public class OpacityModeType : SettingsSection
            {
                /// <summary>
                /// A byte, so the level is limited to 0 to 255.
                /// </summary>
                byte opacityLevel = 192;// 255 * 0.75
                bool disableWhenMouseAbove;
                bool showClickThroughToggledHotKeyNotification = true;

                public byte OpacityLevel { get => opacityLevel; set => SetValue(value, ref opacityLevel); }
                public bool DisableWhenMouseAbove { get => disableWhenMouseAbove; set => SetValue(value, ref disableWhenMouseAbove); }
                public bool ShowClickThroughToggledHotKeyNotification { get => showClickThroughToggledHotKeyNotification; set => SetValue(value, ref showClickThroughToggledHotKeyNotification); }
            }

            public SetTopType SetTop { get; set; } = new SetTopType();
            public ShrinkType Shrink { get; set; } = new ShrinkType();
            public DarkModeType DarkMode { get; set; } = new DarkModeType();
            public GlassModeType GlassMode { get; set; } = new GlassModeType();
            public AnchorFeatureType Anchor { get; set; } = new AnchorFeatureType();
            public OpacityModeType OpacityMode { get; set; } = new OpacityModeType();
        }

        /// <summary>
        /// Per-action hotkeys. Only four actions have defaults, Alt with Z, A, Q and the 1 key; the
        /// other fields start as null until the user assigns them.
        /// </summary>
        public class HotKeysType : SettingsSection
        {
            HotKey activeWinSetTop = new HotKey(Key.Z, ModifierKeys.Alt);
            HotKey activeWinSetOpacity = new HotKey(Key.A, ModifierKeys.Alt);
            HotKey activeWinSetClickThrough;
            HotKey allTransWinsSetClickThrough;
            HotKey activeWinShrink = new HotKey(Key.Q, ModifierKeys.Alt);
            HotKey activeShrinkMouseInteract = new HotKey(Key.D1, ModifierKeys.Alt);
            HotKey allWinsShrink;
            HotKey activeWinSetGlass;
            HotKey activeWinSetDark;
            HotKey allWinsDisableClickThrough;
            HotKey allWinsDisableSetTop;
            HotKey allWinsDisableShrink;
            HotKey allWinsMinimizeShrinkWins;
            HotKey allWinsMinimize;
            HotKey enableDisableToolbar;
            HotKey _toggleAnchorsHide;

            public HotKey ActiveWinSetTop { get => activeWinSetTop; set => SetValue(value, ref activeWinSetTop); }
            public HotKey ActiveWinSetOpacity { get => activeWinSetOpacity; set => SetValue(value, ref activeWinSetOpacity); }
            public HotKey ActiveWinSetClickThrough { get => activeWinSetClickThrough; set => SetValue(value, ref activeWinSetClickThrough); }
            public HotKey AllTransWinsSetClickThrough { get => allTransWinsSetClickThrough; set => SetValue(value, ref allTransWinsSetClickThrough); }
            public HotKey ActiveWinShrink { get => activeWinShrink; set => SetValue(value, ref activeWinShrink); }
            public HotKey ActiveShrinkMouseInteract { get => activeShrinkMouseInteract; set => SetValue(value, ref activeShrinkMouseInteract); }
            public HotKey AllWinsShrink { get => allWinsShrink; set => SetValue(value, ref allWinsShrink); }
            public HotKey ActiveWinSetGlass { get => activeWinSetGlass; set => SetValue(value, ref activeWinSetGlass); }
            public HotKey ActiveWinSetDark { get => activeWinSetDark; set => SetValue(value, ref activeWinSetDark); }
            public HotKey AllWinsDisableClickThrough { get => allWinsDisableClickThrough; set => SetValue(value, ref allWinsDisableClickThrough); }
            public HotKey AllWinsDisableSetTop { get => allWinsDisableSetTop; set => SetValue(value, ref allWinsDisableSetTop); }
            public HotKey AllWinsDisableShrink { get => allWinsDisableShrink; set => SetValue(value, ref allWinsDisableShrink); }
            public HotKey AllWinsMinimizeShrinkWins { get => allWinsMinimizeShrinkWins; set => SetValue(value, ref allWinsMinimizeShrinkWins); }
            public HotKey AllWinsMinimize { get => allWinsMinimize; set => SetValue(value, ref allWinsMinimize); }
            public HotKey EnableDisableToolbar { get => enableDisableToolbar; set => SetValue(value, ref enableDisableToolbar); }
            public HotKey ToggleAnchorsHide { get => _toggleAnchorsHide; set => SetValue(value, ref _toggleAnchorsHide); }
        }

        public class ExclusionsType : SettingsSection
        {
            public enum ExclusionModeType
            {
                WhiteList,
                BlackList
            }

            ExclusionModeType exclusionMode = ExclusionModeType.BlackList;
            List<string> items = new List<string>();
            bool disableOnGameMode = true;

            public ExclusionModeType ExclusionMode { get => exclusionMode; set => SetValue(value, ref exclusionMode); }
            public List<string> Items { get => items; set => SetValue(value, ref items); }
            /// <summary>
            /// Decides by exact, case-sensitive match of the process name against Items. With
            /// BlackList, a listed name is ignored; with WhiteList, an unlisted one is. For
            /// example, Items {"notepad"} in WhiteList mode gives true for "calc" and false for
            /// "notepad".
            /// </summary>
            public bool ShouldBeIgnored(string processName)
            {
                // Until activation succeeds, no process is ignored, whatever the list or mode
                // holds.
                if (!App.ActivationManager.IsActivated)
                    return false;

                // A null name is never ignored, in either mode.
                if (processName == null)
                    return false;

                bool found = items.Any(item => item == processName);
                
                if (exclusionMode == ExclusionModeType.BlackList)
                    return found;
                else
                    return !found;
            }

            public bool DisableOnGameMode { get => disableOnGameMode; set => SetValue(value, ref disableOnGameMode); }
        }

        /// <summary>
        /// Licence and activation state. The string fields start null until they are filled in and
        /// saved.
        /// </summary>
        public class ActivationType : SettingsSection
        {
            string computerId;
            string activationLastCheckTime;
            string licenseKey;
            bool showTrialExpiredDialog = true;
            bool showSuggestProVerDialog = true;
            bool adsAcceptTermsTerms;
            bool activateByAds;
            string licenseServerUrl = "https://vendor.example/wp-admin";

            public string ComputerId { get => computerId; set => SetValue(value, ref computerId); }
            public string ActivationLastCheckTime { get => activationLastCheckTime; set => SetValue(value, ref activationLastCheckTime); }
            public string LicenseKey { get => licenseKey; set => SetValue(value, ref licenseKey); }
            public bool ShowTrialExpiredDialog { get => showTrialExpiredDialog; set => SetValue(value, ref showTrialExpiredDialog); }
            public bool ShowSuggestProVerDialog { get => showSuggestProVerDialog; set => SetValue(value, ref showSuggestProVerDialog); }
            /// <summary>
            /// Backed by the field adsAcceptTermsTerms, whose name differs from the property's.
            /// Only the property name appears in the JSON.
            /// </summary>
            public bool AdsAcceptTerms { get => adsAcceptTermsTerms; set => SetValue(value, ref adsAcceptTermsTerms); }
            public bool ActivateByAds { get => activateByAds; set => SetValue(value, ref activateByAds); }
            public string LicenseServerUrl { get => licenseServerUrl; set => SetValue(value, ref licenseServerUrl); }
        }

        /// <summary>
        /// One entry per process name with that window's own feature and toolbar values. Unlike the
        /// other sections it does not derive from SettingsSection, so its own properties are plain.
        /// </summary>
        public class WindowSettingsType
        {
            public class ToolBarType : SettingsSection
            {
                /// <summary>
                /// Each value has a separate flag beside it. Since both the number and the flag
                /// default to 0 or false, a stored 0 can only be told apart from an unset value by
                /// the flag.
                /// </summary>
                double arrowCenterRatio;
                bool haveArrowCenterRatio;
                int sideOffset;
                bool haveOffset;

                public double ArrowCenterRatio { get => arrowCenterRatio; set => SetValue(value, ref arrowCenterRatio); }
                public bool HaveArrowCenterRatio { get => haveArrowCenterRatio; set => SetValue(value, ref haveArrowCenterRatio); }
                public int SideOffset { get => sideOffset; set => SetValue(value, ref sideOffset); }
                public bool HaveOffset { get => haveOffset; set => SetValue(value, ref haveOffset); }
            }

            /// <summary>
            /// Per-window copies of the feature sections. Each derives from the global section
            /// type, so it starts with the same defaults, and most add an Enable flag.
            /// </summary>
            public class WindowItemSettingsType
            {
                public class SetTopTypeWinItem : FeaturesType.SetTopType
                {
                    bool enable;

                    public bool Enable { get => enable; set => SetValue(value, ref enable); }
                }

                public class DarkModeTypeWinItem : FeaturesType.DarkModeType
                {
                    bool enable;

                    public bool Enable { get => enable; set => SetValue(value, ref enable); }
                }

                /// <summary>
                /// Adds nothing to ShrinkType, so a window's shrink entry holds only the inherited
                /// values.
                /// </summary>
                public class ShrinkTypeWinItem : FeaturesType.ShrinkType { }

                /// <summary>
                /// Adds a per-window click-through flag beside Enable, on top of the inherited
                /// opacity values.
                /// </summary>
                public class OpacityTypeWinItem : FeaturesType.OpacityModeType
                {
                    bool enable;
                    bool enableClickThrough;

                    public bool Enable { get => enable; set => SetValue(value, ref enable); }
                    public bool EnableClickThrough { get => enableClickThrough; set => SetValue(value, ref enableClickThrough); }
                }

                public class GlassModeTypeWinItem : FeaturesType.GlassModeType
                {
                    bool enable;

                    public bool Enable { get => enable; set => SetValue(value, ref enable); }
                }

                public SetTopTypeWinItem SetTop { get; set; } = new SetTopTypeWinItem();
                public DarkModeTypeWinItem DarkMode { get; set; } = new DarkModeTypeWinItem();
                public ShrinkTypeWinItem ShrinkMode { get; set; } = new ShrinkTypeWinItem();
                public OpacityTypeWinItem Opacity { get; set; } = new OpacityTypeWinItem();
                public GlassModeTypeWinItem GlassMode { get; set; } = new GlassModeTypeWinItem();
            }

            public string ProcessName { get; set; }
            public ToolBarType ToolBar { get; set; } = new ToolBarType();
            public WindowItemSettingsType FeaturesSettings { get; set; } = new WindowItemSettingsType();

            /// <summary>
            /// Used by JsonSerializer, which needs a public parameterless constructor to rebuild
            /// entries from the file.
            /// </summary>
            public WindowSettingsType()
            {
            }

            /// <summary>
            /// Sets only the name. The toolbar and feature sections get their defaults from the
            /// property initializers.
            /// </summary>
            public WindowSettingsType(string processName)
            {
                ProcessName = processName;
            }
        }

        /// <summary>
        /// Layout state for the ad widget. PosDefined marks whether XPos and YPos hold a stored
        /// position, since both start at 0.
        /// </summary>
        public class AdsUiType : SettingsSection
        {
            public class WidgetAdType : SettingsSection
            {
                bool posDefined;
                int xPos;
                int yPos;

                public bool PosDefined { get => posDefined; set => SetValue(value, ref posDefined); }
                public int XPos { get => xPos; set => SetValue(value, ref xPos); }
                public int YPos { get => yPos; set => SetValue(value, ref yPos); }
            }

            public WidgetAdType WidgetAd { get; set; } = new WidgetAdType();
        }
    }
}
