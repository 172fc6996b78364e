/*
 * Acts as the BepInEx entry point. Awake chooses where the config lives and binds the entries,
 * registering the anti-cheat switches and allowed-mod list with ServerSync so the server's values
 * reach clients. It then applies this assembly's Harmony patches and strips the Jotunn
 * compatibility patches. Start collects mod metadata from the BepInEx chainloader and from a DLL
 * scan of the plugin folder, then computes the combined plugin hash. InstalledMods, PluginsHash
 * and the config entries are static, so other code reads them without holding the instance.
 * EnsureModsCollected lets that code start collection if Start has not filled the data yet.
 */
using System.Security.Cryptography;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System;

namespace vhvac;

[BepInPlugin(ModGUID, ModName, ModVersion)]
public class VhVacPlugin : BaseUnityPlugin
{
    internal const string ModName = "vhvac";
    internal const string ModVersion = "1.8.5";
    private const string ModGUID = "vhvac.core";

    private static string ConfigFileName = "vhvac.core.cfg";
    /// <summary>
    /// Built once at type initialisation from Paths.ConfigPath; InitializeEffectiveConfig checks
    /// whether this file exists.
    /// </summary>
    private static string ConfigFileFullPath = Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;

    internal static string ConnectionError = "";
    internal static int ErrorCount = 0;

    /// <summary>
    /// Uses the plugin GUID as the Harmony ID, so UnpatchSelf in OnDestroy removes only the patches
    /// applied under this ID.
    /// </summary>
    private readonly Harmony _harmony = new(ModGUID);

    public static readonly ManualLogSource VhLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);
    /// <summary>
    /// The minimum required version equals the current version, so no older plugin version meets
    /// the requirement.
    /// </summary>
    public static readonly ConfigSync ConfigSync = new(ModGUID) {
        DisplayName = ModName,
        CurrentVersion = ModVersion,
        MinimumRequiredVersion = ModVersion
    };

    internal static VhVacPlugin Instance;
    
    /// <summary>
    /// Stays empty until Start runs, and also when the mod is disabled, because Start then returns
    /// early.
    /// </summary>
    public static string PluginsHash = "";
    public static Dictionary<string, ModInfo> InstalledMods = new();
    /// <summary>
    /// Set after every collection run, even one that found no mods or whose DLL scan failed.
    /// </summary>
    private static bool _modsCollected = false;

    // --- Config management ---
    // Server-Modus: verwendet die normale BepInEx Config (vhvac.core.cfg)
    // Client-Modus: verwendet eine temporäre In-Memory Config die nie auf Disk geschrieben wird
    private static ConfigFile _effectiveConfig;
    private static bool _usingTempClientConfig = false;
    
    /// <summary>
    /// Treats a null graphics device as a headless server. This check is separate from the
    /// batch-mode and -server test that InitializeEffectiveConfig uses to choose the config.
    /// </summary>
    public static bool IsServer => UnityEngine.SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

    // Config-Eintrag-Referenzen
    public static ConfigEntry<bool> ModEnabled;
    public static ConfigEntry<bool> ConfigLocked;
    public static ConfigEntry<bool> ForceExactMods;
    public static ConfigEntry<bool> AdminBypass;
    public static ConfigEntry<bool> EnableHashCheck;
    public static ConfigEntry<bool> EnableVersionCheck;
    public static ConfigEntry<bool> EnableAllowedModsCheck;
    public static ConfigEntry<string> AllowedMods;
    public static ConfigEntry<bool> DebugMode;
    public static ConfigEntry<string> KickMessageVersionMismatch;
    public static ConfigEntry<string> KickMessageHashMismatch;
    public static ConfigEntry<string> KickMessageUnallowedMod;
    public static ConfigEntry<string> KickMessageMissingMod;

    private void Awake()
    {
        // Set first so that EnsureModsCollected can reach the instance once Awake has begun.
        Instance = this;
        // Must run before InitConfig, because every Bind call goes through _effectiveConfig.
        InitializeEffectiveConfig();
        InitConfig();
        // When disabled, nothing is patched and no Jotunn patches are removed; Start also returns
        // early, so InstalledMods stays empty.
        if (!ModEnabled.Value) return;
        _harmony.PatchAll(Assembly.GetExecutingAssembly());
        // Runs after this plugin's own PatchAll, so only patches already applied by Jotunn at this
        // point can be found.
        JotunnPatcher.RemoveJotunnCompatibilityPatches();
        VhLogger.LogInfo($"[VHVAC] Valheim Anti-Cheat v{ModVersion} geladen!");
    }

    private void Start()
    {
        if (!ModEnabled.Value) return;
        CollectModInformation();
        // Hashes only GUID and Version of each mod; the per-file hashes gathered during collection
        // do not affect PluginsHash.
        PluginsHash = HashHelper.CreateMd5ForPlugins(InstalledMods.Values.ToList());
        
        VhLogger.LogInfo($"[VHVAC] Plugin Hash: {PluginsHash}");
        VhLogger.LogInfo($"[VHVAC] {InstalledMods.Count} Mods gefunden");
        
        if (DebugMode.Value)
        {
            foreach (var mod in InstalledMods)
                VhLogger.LogDebug($"[VHVAC] Mod: {mod.Key} v{mod.Value.Version} - Hash: {mod.Value.Hash}");
        }
        
        if (IsServer)
            VhLogger.LogInfo($"[VHVAC] Server-Modus aktiv - Warte auf Client-Verbindungen");
        else
            VhLogger.LogInfo($"[VHVAC] Client-Modus aktiv");
    }
    
    /// <summary>
    /// Stellt sicher, dass Mods gesammelt wurden bevor der Hash berechnet wird.
    /// </summary>
    public static void EnsureModsCollected() {
        // Collection runs again when it never happened or found nothing, so an empty result causes
        // a rescan on every call. If Instance is null, nothing happens.
        if (!_modsCollected || InstalledMods.Count == 0) {
            Instance?.CollectModInformation();
        }
    }

    // ====================================================================
    // Config Setup - synced vom Server via ServerSync
    // ====================================================================
    
    private void InitConfig()
    {
        // Allgemein
        ModEnabled = _effectiveConfig.Bind("1. Allgemein", "Aktiviert", true,
            "Aktiviert oder deaktiviert den VHVAC Mod");
        ConfigLocked = _effectiveConfig.Bind("1. Allgemein", "Config gesperrt", true,
            "Wenn aktiviert, können nur Admins die Konfiguration ändern");
        ConfigSync.AddLockingConfigEntry(ConfigLocked);
        // ModEnabled, DebugMode and all four kick messages are bound without AddConfigEntry, so
        // each side keeps its own local value for them.
        DebugMode = _effectiveConfig.Bind("1. Allgemein", "Debug Modus", false,
            "Aktiviert erweiterte Debug-Ausgaben");

        // Anti-Cheat Optionen
        ForceExactMods = _effectiveConfig.Bind("2. Anti-Cheat", "Exakte Mods erzwingen", true,
            "Client muss exakt die gleichen Mods wie der Server haben");
        ConfigSync.AddConfigEntry(ForceExactMods);
        
        AdminBypass = _effectiveConfig.Bind("2. Anti-Cheat", "Admin Bypass", true,
            "Admins umgehen alle Prüfungen");
        ConfigSync.AddConfigEntry(AdminBypass);
        
        EnableHashCheck = _effectiveConfig.Bind("2. Anti-Cheat", "Hash Prüfung", true,
            "Überprüft ob der MD5-Hash der Mods übereinstimmt");
        ConfigSync.AddConfigEntry(EnableHashCheck);
        
        EnableVersionCheck = _effectiveConfig.Bind("2. Anti-Cheat", "Versions Prüfung", true,
            "Überprüft ob die Mod-Versionen übereinstimmen");
        ConfigSync.AddConfigEntry(EnableVersionCheck);
        
        EnableAllowedModsCheck = _effectiveConfig.Bind("2. Anti-Cheat", "Erlaubte Mods Prüfung", true,
            "Nur Mods aus der erlaubten Liste werden akzeptiert");
        ConfigSync.AddConfigEntry(EnableAllowedModsCheck);
        
        // Defaults to an empty string, which the entry's description treats as allowing every
        // server mod.
        AllowedMods = _effectiveConfig.Bind("2. Anti-Cheat", "Erlaubte Mods", "",
            "Komma-getrennte Liste von erlaubten Mod-GUIDs. Leer = alle Server-Mods sind erlaubt. Beispiel: author.modname,otherauthor.othermod");
        ConfigSync.AddConfigEntry(AllowedMods);

        // Nachrichten
        KickMessageVersionMismatch = _effectiveConfig.Bind("3. Nachrichten", "Kick Versions Mismatch",
            "Mod-Version stimmt nicht überein: {0} (Deine: {1}, Server: {2})",
            "Nachricht bei Versions-Mismatch. {0}=ModName, {1}=ClientVersion, {2}=ServerVersion");
        
        KickMessageHashMismatch = _effectiveConfig.Bind("3. Nachrichten", "Kick Hash Mismatch",
            "Mod-Dateien stimmen nicht überein. Bitte installiere die gleichen Mods wie der Server.",
            "Nachricht bei Hash-Mismatch");
        
        KickMessageUnallowedMod = _effectiveConfig.Bind("3. Nachrichten", "Kick Unerlaubter Mod",
            "Unerlaubter Mod gefunden: {0}", "Nachricht bei unerlaubtem Mod. {0}=ModName");
        
        KickMessageMissingMod = _effectiveConfig.Bind("3. Nachrichten", "Kick Fehlender Mod",
            "Fehlender Mod: {0}", "Nachricht bei fehlendem Mod. {0}=ModName");
    }

    // ====================================================================
    // Effektive Config - entscheidet welche Config-Datei verwendet wird
    // ====================================================================
    
    /// <summary>
    /// Erstellt die effektive Config.
    /// Serveranwendung oder bestehende vhvac.core.cfg: nutzt die normale BepInEx Config
    /// Client: nutzt eine temporäre/In-Memory Config die nie geschrieben wird
    /// </summary>
    private void InitializeEffectiveConfig() {
        // Guard so a second call keeps the config already chosen.
        if (_effectiveConfig != null) return; // Bereits initialisiert
        
        // Prüfen ob dies als Server läuft
        bool isServer = UnityEngine.Application.isBatchMode;
        try {
            // An exception while reading the command line is ignored, leaving the batch-mode
            // result as the decision.
            isServer = isServer || Environment.GetCommandLineArgs()
                .Any(a => string.Equals(a, "-server", StringComparison.OrdinalIgnoreCase));
        } catch { }
        
        // An existing vhvac.core.cfg also selects the normal BepInEx config, even on a client.
        if (isServer || File.Exists(ConfigFileFullPath)) {
            // Server oder bestehende Config-Datei: normale BepInEx Config nutzen
            _effectiveConfig = Config;
            _usingTempClientConfig = false;
            return;
        }
        
        // Client-Modus: temporäre Config in separatem Verzeichnis
        string tempDir = Paths.CachePath;
        // The client file sits in the BepInEx cache folder, apart from the config folder.
        string tempFile = Path.Combine(tempDir, "vhvac.core.client.tmp.cfg");
        
        try {
            Directory.CreateDirectory(tempDir);
        } catch { }
        
        // The false argument skips saving when the file is constructed, and SaveOnConfigSet =
        // false stops later value changes from writing it.
        _effectiveConfig = new ConfigFile(tempFile, false);
        try { _effectiveConfig.SaveOnConfigSet = false; } catch { }
        _usingTempClientConfig = true;
        VhLogger.LogInfo("[VHVAC] Client-Modus: Keine Config-Datei erstellt (kein vhvac.core.cfg)");
    }

    // ====================================================================
    // Mod-Scanning
    // ====================================================================
    
    private void CollectModInformation() {
        // Cleared first so a repeated call from EnsureModsCollected replaces the old entries
        // instead of merging with them.
        InstalledMods.Clear();
        
        // 1) BepInEx-geladene Plugins auswerten
        if (Chainloader.PluginInfos != null) {
            foreach (var pair in Chainloader.PluginInfos) {
                var plugin = pair.Value;
                // Entries with no metadata are skipped because the GUID is the dictionary key.
                if (plugin?.Metadata == null) continue;

                var info = new ModInfo {
                    GUID = plugin.Metadata.GUID,
                    Name = plugin.Metadata.Name,
                    Version = plugin.Metadata.Version.ToString(),
                    Hash = HashHelper.ComputeFileHash(plugin.Location)
                };

                // The first entry for a GUID wins. Later duplicates, and DLL-scan results for the
                // same GUID, are ignored.
                if (!InstalledMods.ContainsKey(plugin.Metadata.GUID)) {
                    InstalledMods[plugin.Metadata.GUID] = info;
                }
            }
        }
        
        // 2) Zusätzlicher DLL-Scan: Prüft interne BepInPlugin-Attribute
        try {
            // Failures inside single DLLs are caught in ScanPluginDlls, so this catch mainly
            // covers errors while listing the plugin folder.
            ScanPluginDlls();
        } catch (Exception ex) {
            VhLogger.LogWarning($"[VHVAC] Fehler beim Scannen der Plugin-DLLs: {ex.Message}");
        }
        
        _modsCollected = true;
        
        if (DebugMode.Value)
            VhLogger.LogDebug($"[VHVAC] Insgesamt {InstalledMods.Count} Mods nach vollständigem Scan");
    }
    
    /// <summary>
    /// Scannt PluginPath nach DLLs mit BepInPlugin Attributen.
    /// Fängt ALLE Mods auch die nicht via BepInEx-Modloader geladen werden.
    /// </summary>
    private void ScanPluginDlls() {
        foreach (var dllPath in Directory.GetFiles(BepInEx.Paths.PluginPath, "*.dll", SearchOption.AllDirectories)) {
            try {
                // LoadFrom loads the assembly into the running process. A
                // ReflectionTypeLoadException from GetTypes skips the whole DLL, including any
                // types that did load.
                var assembly = Assembly.LoadFrom(dllPath);
                foreach (var type in assembly.GetTypes()) {
                    var attr = type.GetCustomAttribute<BepInPlugin>();
                    // A GUID already found, whether from the chainloader or from an earlier type
                    // in this scan, keeps its first ModInfo.
                    if (attr == null || InstalledMods.ContainsKey(attr.GUID)) continue;

                    var info = new ModInfo {
                        GUID = attr.GUID,
                        Name = attr.Name,
                        Version = attr.Version.ToString(),
                        Hash = HashHelper.ComputeFileHash(dllPath)
                    };
                    InstalledMods[attr.GUID] = info;

                    if (DebugMode.Value)
                        VhLogger.LogDebug($"[VHVAC] DLL-Scan gefunden: {info.GUID} v{info.Version}");
                }
            } catch (ReflectionTypeLoadException) {
                // Manche DLLs können Typen nicht vollstandig laden - ignorieren
            } catch (BadImageFormatException) {
                // Nicht-.NET Binaries (unlikely in Plugins-Ordner) - ignorieren
            } catch (Exception ex) {
                if (DebugMode.Value)
                    VhLogger.LogDebug($"[VHVAC] Konnte DLL nicht scannen: {Path.GetFileName(dllPath)} - {ex.Message}");
            }
        }
    }

    private void OnDestroy()
    {
        // Removes only patches under this plugin's Harmony ID; Jotunn patches removed earlier are
        // not restored.
        _harmony?.UnpatchSelf();
    }
}

/// <summary>
/// Informationen zu einem installierten Mod.
/// </summary>
public class ModInfo
{
    public string GUID { get; set; }
    public string Name { get; set; }
    public string Version { get; set; }
    public string Hash { get; set; }
    
    /// <summary>
    /// Writes four strings in the fixed order GUID, Name, Version, Hash, with null written as an
    /// empty string.
    /// </summary>
    public ZPackage ToZPackage() {
        var pkg = new ZPackage();
        pkg.Write(GUID ?? "");
        pkg.Write(Name ?? "");
        pkg.Write(Version ?? "");
        pkg.Write(Hash ?? "");
        return pkg;
    }
    
    /// <summary>
    /// Reads the strings in the same order ToZPackage writes them, so a round trip turns null
    /// fields into empty strings.
    /// </summary>
    public static ModInfo FromZPackage(ZPackage pkg) {
        return new ModInfo {
            GUID = pkg.ReadString(),
            Name = pkg.ReadString(),
            Version = pkg.ReadString(),
            Hash = pkg.ReadString()
        };
    }
}
