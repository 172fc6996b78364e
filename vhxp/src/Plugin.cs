using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace VhXp
{
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("vhtoken.core", BepInDependency.DependencyFlags.HardDependency)] // Hard dependency on vhtoken
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "vhxp.core";
        public const string ModName = "vhxp";
        public const string ModVersion = "1.0.0";

        internal static BepInEx.Logging.ManualLogSource Log = null!;
        internal static Plugin? Instance;

        private Harmony _harmony = null!;
        private GameObject? _updateHandlerObject;
        private ConfigFile? _effectiveConfig;
        private bool _usingTempClientConfig;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            InitializeEffectiveConfig();
            BindConfig();

            // Initialize MonsterDatabase on server side
            if (IsHeadless())
            {
                MonsterDatabase.Init();
                Log.LogInfo("[vhxp] Server: Monster database initialized");
            }

            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            if (IsHeadless())
            {
                Log.LogInfo("[vhxp] Server mode: XP tracking enabled");
            }
            else
            {
                Log.LogInfo("[vhxp] Client mode: XP HUD and API sync enabled");

                // Create update handler for HUD updates
                _updateHandlerObject = new GameObject("VhXpUpdateHandler");
                DontDestroyOnLoad(_updateHandlerObject);
                _updateHandlerObject.AddComponent<XpUpdateHandler>().Initialize();
            }

            Log.LogInfo($"vhxp {ModVersion} loaded");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
            if (_updateHandlerObject != null)
            {
                Destroy(_updateHandlerObject);
                _updateHandlerObject = null;
            }
            XpHud.Destroy();
        }

        private static bool IsHeadless() => Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        private void InitializeEffectiveConfig()
        {
            if (_effectiveConfig != null)
                return;

            var normalConfigPath = Path.Combine(BepInEx.Paths.ConfigPath, ModGuid + ".cfg");
            var isHeadless = IsHeadless();

            // Server/dedicated: always normal config.
            // Client/listen: if a normal config exists, use it; else use temp cfg to avoid creating vhxp.core.cfg.
            if (isHeadless || File.Exists(normalConfigPath))
            {
                _effectiveConfig = Config;
                _usingTempClientConfig = false;
                if (isHeadless)
                {
                    Log.LogInfo("[vhxp] Server mode: Using normal config file");
                }
                else
                {
                    Log.LogInfo("[vhxp] Client mode: Existing config file found, using it");
                }
                return;
            }

            var cacheDir = BepInEx.Paths.CachePath;
            var tempPath = Path.Combine(cacheDir, ModGuid + ".client.tmp.cfg");
            try
            {
                Directory.CreateDirectory(cacheDir);
                // Always delete old temp config to ensure fresh start without old custom values
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                    Log.LogInfo("[vhxp] Deleted old temp config file");
                }
            }
            catch { }

            _effectiveConfig = new ConfigFile(tempPath, false);
            try
            {
                _effectiveConfig.SaveOnConfigSet = false;
            }
            catch { }
            _usingTempClientConfig = true;
            Log.LogInfo("[vhxp] Client mode: Config file disabled (no vhxp.core.cfg will be created)");
        }

        private void BindConfig()
        {
            var cfg = _effectiveConfig ?? Config;

            // === API Settings (Server Only) ===
            // In dedicated server: Editable ConfigEntries
            // In client/singleplayer: Display-only (synced from ConfigSync)
            if (IsHeadless())
            {
                EnableApiSync = cfg.Bind("1. API Settings (Server Only)", "EnableApiSync", true,
                    "Enable synchronization of XP data to the web API (SERVER SETTING - synced to clients)");
            }
            else
            {
                // Client: display only, will be overwritten by ConfigSync from server
                EnableApiSync = cfg.Bind("1. API Settings (Server Only)", "EnableApiSync", true,
                    "Synced from server - do not edit");
            }

            // === HUD Settings (Client Only - not synced) ===
            ShowXpHud = cfg.Bind("2. HUD Settings", "ShowXpHud", true,
                "Show the XP HUD in game");
            ShowXpHud.SettingChanged += (_, _) =>
            {
                if (ShowXpHud.Value)
                    XpHud.Show();
                else
                    XpHud.Hide();
            };

            XpHudAnchor = cfg.Bind("2. HUD Settings", "XpHudAnchor", HudAnchor.TopCenter,
                "Anchor position of the XP HUD (Top, Bottom, TopLeft, TopRight, BottomLeft, BottomRight, TopCenter, BottomCenter, Center, LeftCenter, RightCenter)");
            XpHudAnchor.SettingChanged += (_, _) => XpHud.RecreateHud();

            XpHudPosition = cfg.Bind("2. HUD Settings", "XpHudPosition", new Vector2(0f, -50f),
                "Offset position of the XP HUD from the anchor point");
            XpHudPosition.SettingChanged += (_, _) => XpHud.RecreateHud();

            XpHudScale = cfg.Bind("2. HUD Settings", "XpHudScale", 1.0f,
                new ConfigDescription("Scale of the XP HUD", new AcceptableValueRange<float>(0.5f, 2.0f)));
            XpHudScale.SettingChanged += (_, _) => XpHud.RecreateHud();

            XpHudHeight = cfg.Bind("2. HUD Settings", "XpHudHeight", 30,
                new ConfigDescription("Height of the XP HUD bar in pixels", new AcceptableValueRange<int>(20, 100)));
            XpHudHeight.SettingChanged += (_, _) => XpHud.RecreateHud();

            XpHudFontSize = cfg.Bind("2. HUD Settings", "XpHudFontSize", 16,
                new ConfigDescription("Font size of the XP HUD text", new AcceptableValueRange<int>(10, 32)));
            XpHudFontSize.SettingChanged += (_, _) => XpHud.RecreateHud();

            XpHudFont = cfg.Bind("2. HUD Settings", "XpHudFont", "Valheim",
                "Font family for the XP HUD text (Valheim, Arial, Courier New, Times New Roman, Verdana, Tahoma, Trebuchet MS, Georgia, Comic Sans MS)");
            XpHudFont.SettingChanged += (_, _) => XpHud.RecreateHud();

            XpBarColor = cfg.Bind("2. HUD Settings", "XpBarColor", "#00FF00",
                "Color of the XP bar in Hex format (e.g., #00FF00 for green)");
            XpBarColor.SettingChanged += (_, _) => XpHud.RecreateHud();

            XpBackgroundColor = cfg.Bind("2. HUD Settings", "XpBackgroundColor", "#2F1600",
                "Background color of the XP HUD in Hex format (set to 'none' for transparent)");
            XpBackgroundColor.SettingChanged += (_, _) => XpHud.RecreateHud();

            XpHudToggleKey = cfg.Bind("2. HUD Settings", "XpHudToggleKey", new KeyboardShortcut(KeyCode.F7),
                "Keyboard shortcut to toggle the XP HUD visibility (default: F7)");

            // === XP System Settings (Server Only - synced) ===
            if (IsHeadless())
            {
                MaxLevel = cfg.Bind("3. XP System Settings (Server Only)", "MaxLevel", 100,
                    new ConfigDescription("Maximum level a player can reach (SERVER SETTING - synced to clients)", new AcceptableValueRange<int>(10, 1000)));

                BaseXpForLevel = cfg.Bind("3. XP System Settings (Server Only)", "BaseXpForLevel", 100,
                    new ConfigDescription("Base XP required for level 2 (SERVER SETTING - synced to clients)", new AcceptableValueRange<int>(10, 10000)));

                XpMultiplierPerLevel = cfg.Bind("3. XP System Settings (Server Only)", "XpMultiplierPerLevel", 1.15f,
                    new ConfigDescription("XP multiplier per level (e.g., 1.15 = 15% more XP per level) (SERVER SETTING - synced to clients)", new AcceptableValueRange<float>(1.0f, 2.0f)));

                XpRateMultiplier = cfg.Bind("3. XP System Settings (Server Only)", "XpRateMultiplier", 1.0f,
                    new ConfigDescription("Global XP gain multiplier (SERVER SETTING - synced to clients)", new AcceptableValueRange<float>(0.1f, 10.0f)));

                XpFromMonsterBase = cfg.Bind("3. XP System Settings (Server Only)", "XpFromMonsterBase", 10.0f,
                    new ConfigDescription("Base XP gained from killing monsters (FALLBACK only, monster-specific XP is defined in MonsterDB.json) (SERVER SETTING - synced to clients)", new AcceptableValueRange<float>(1.0f, 1000.0f)));

                XpFromMonsterLevelMultiplier = cfg.Bind("3. XP System Settings (Server Only)", "XpFromMonsterLevelMultiplier", 0.25f,
                    new ConfigDescription("Extra XP multiplier per monster level (0-3 stars). Formula: baseXP + (maxXP * multiplier * (level - 1)) (SERVER SETTING - synced to clients)", new AcceptableValueRange<float>(0.0f, 2.0f)));

                BossXpMultiplier = cfg.Bind("3. XP System Settings (Server Only)", "BossXpMultiplier", 5.0f,
                    new ConfigDescription("XP multiplier for boss kills (SERVER SETTING - synced to clients)", new AcceptableValueRange<float>(1.0f, 20.0f)));

                LoseXpOnDeath = cfg.Bind("3. XP System Settings (Server Only)", "LoseXpOnDeath", true,
                    "Whether players lose XP when they die (SERVER SETTING - synced to clients)");

                XpLossPercentMin = cfg.Bind("3. XP System Settings (Server Only)", "XpLossPercentMin", 5.0f,
                    new ConfigDescription("Minimum percentage of current level XP lost on death (SERVER SETTING - synced to clients)", new AcceptableValueRange<float>(0.0f, 50.0f)));

                XpLossPercentMax = cfg.Bind("3. XP System Settings (Server Only)", "XpLossPercentMax", 10.0f,
                    new ConfigDescription("Maximum percentage of current level XP lost on death (SERVER SETTING - synced to clients)", new AcceptableValueRange<float>(0.0f, 50.0f)));
            }
            else
            {
                // Client: display only, will be overwritten by ConfigSync from server
                MaxLevel = cfg.Bind("3. XP System Settings (Server Only)", "MaxLevel", 100, "Synced from server - do not edit");
                BaseXpForLevel = cfg.Bind("3. XP System Settings (Server Only)", "BaseXpForLevel", 100, "Synced from server - do not edit");
                XpMultiplierPerLevel = cfg.Bind("3. XP System Settings (Server Only)", "XpMultiplierPerLevel", 1.15f, "Synced from server - do not edit");
                XpRateMultiplier = cfg.Bind("3. XP System Settings (Server Only)", "XpRateMultiplier", 1.0f, "Synced from server - do not edit");
                XpFromMonsterBase = cfg.Bind("3. XP System Settings (Server Only)", "XpFromMonsterBase", 10.0f, "Synced from server - do not edit");
                XpFromMonsterLevelMultiplier = cfg.Bind("3. XP System Settings (Server Only)", "XpFromMonsterLevelMultiplier", 0.25f, "Synced from server - do not edit");
                BossXpMultiplier = cfg.Bind("3. XP System Settings (Server Only)", "BossXpMultiplier", 5.0f, "Synced from server - do not edit");
                LoseXpOnDeath = cfg.Bind("3. XP System Settings (Server Only)", "LoseXpOnDeath", true, "Synced from server - do not edit");
                XpLossPercentMin = cfg.Bind("3. XP System Settings (Server Only)", "XpLossPercentMin", 5.0f, "Synced from server - do not edit");
                XpLossPercentMax = cfg.Bind("3. XP System Settings (Server Only)", "XpLossPercentMax", 10.0f, "Synced from server - do not edit");
            }
        }

        // API Settings (Dedicated Server exclusive - synced to clients)
        public static ConfigEntry<bool> EnableApiSync = null!;

        // HUD Settings (Client only - not synced)
        public static ConfigEntry<bool> ShowXpHud = null!;
        public static ConfigEntry<HudAnchor> XpHudAnchor = null!;
        public static ConfigEntry<Vector2> XpHudPosition = null!;
        public static ConfigEntry<float> XpHudScale = null!;
        public static ConfigEntry<int> XpHudHeight = null!;
        public static ConfigEntry<int> XpHudFontSize = null!;
        public static ConfigEntry<string> XpHudFont = null!;
        public static ConfigEntry<string> XpBarColor = null!;
        public static ConfigEntry<string> XpBackgroundColor = null!;
        public static ConfigEntry<KeyboardShortcut> XpHudToggleKey = null!;

        // XP System Settings (Server only - synced to clients)
        public static ConfigEntry<int> MaxLevel = null!;
        public static ConfigEntry<int> BaseXpForLevel = null!;
        public static ConfigEntry<float> XpMultiplierPerLevel = null!;
        public static ConfigEntry<float> XpRateMultiplier = null!;
        public static ConfigEntry<float> XpFromMonsterBase = null!;
        public static ConfigEntry<float> XpFromMonsterLevelMultiplier = null!;
        public static ConfigEntry<float> BossXpMultiplier = null!;
        public static ConfigEntry<bool> LoseXpOnDeath = null!;
        public static ConfigEntry<float> XpLossPercentMin = null!;
        public static ConfigEntry<float> XpLossPercentMax = null!;
    }
}
