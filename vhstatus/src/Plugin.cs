/*
 * Runs as a BepInEx plugin that, on a headless server or on a client, binds the two API base URLs,
 * applies every Harmony patch class in this assembly, and builds a StatusCollector, StatusSender
 * and GameEventSender that it also exposes through static fields on Plugin so the patches and RPC
 * handlers can reach them. Unity's per-frame Update drives the collector first and then the
 * sender. On the server, GameEventSender looks up an auth token from a config file or the loaded
 * vhtoken assembly, gathers world name, port and local IPv4 address, and posts events as JSON with
 * a bearer header. On clients, IncrementStat calls feed the collector's stat tracker; on the
 * server, stats arriving over the VhStatus_ClientStats RPC are kept only when their SteamId
 * matches the sending connection. A Debug.Log prefix drops Unity's save-data file listing while
 * the suppression flag is set, and the server sends that flag to each new peer two seconds after
 * it connects.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using fastJSON;

namespace VhStatus;

// -------------------------
// GameEventSender (für Events wie Boss-Kills, etc.)
// -------------------------
public class GameEventSender
{
    private readonly ManualLogSource _log;
    private readonly bool _isServer;
    /// <summary>
    /// Rebuilt from the config entry on every access, so a changed base URL takes effect on the
    /// next send; the trailing slash is trimmed so a base ending in "/" still yields a single "/"
    /// before api/vhserver/events.
    /// </summary>
    private static string ApiUrl => Plugin.EventsApiBaseUrl.Value.TrimEnd('/') + "/api/vhserver/events";
    /// <summary>
    /// Stays null until one of the three lookups finds a non-whitespace value; the same string is
    /// sent both as the bearer header and inside the payload.
    /// </summary>
    private string? _serverToken;
    /// <summary>
    /// One static client is shared by all instances and all sends.
    /// </summary>
    private static readonly HttpClient Client = new HttpClient();

    // Server-Informationen
    private string _serverName = string.Empty;
    /// <summary>
    /// Kept as the reported port when the m_hostPort field cannot be found or reads as null.
    /// </summary>
    private int _serverPort = 2456;
    private string _serverAddress = string.Empty;

    // Token cache flag
    private bool _tokenRequested;

    /// <summary>
    /// On a client nothing is looked up, so token and server info stay empty; SendEvent refuses to
    /// send there anyway.
    /// </summary>
    public GameEventSender(ManualLogSource log, bool isServer)
    {
        _log = log;
        _isServer = isServer;

        if (_isServer)
        {
            // ZNet.instance may still be null when this runs from Awake, in which case server info
            // stays empty and SendEvent fills it in later.
            TryGetServerToken();
            TryGetServerInfo();
        }
    }

    /// <summary>
    /// Tries the sources in order and stops at the first that sets a non-empty token; the
    /// _tokenRequested flag makes repeated calls no-ops until SendEvent clears it.
    /// </summary>
    private void TryGetServerToken()
    {
        if (_tokenRequested) return;
        _tokenRequested = true;

        // 1) Config file (BepInEx/config/vhtoken.core.cfg)
        TryGetServerTokenFromConfigFile();
        if (!string.IsNullOrEmpty(_serverToken)) return;

        // 2) Reflection via TokenProvider
        TryGetServerTokenViaProvider();
        if (!string.IsNullOrEmpty(_serverToken)) return;

        // 3) Direct reflection (fallback)
        TryGetServerTokenDirect();
    }

    /// <summary>
    /// The file is opened without saving back, and Bind must come before TryGetEntry because
    /// BepInEx only returns entries that have been bound; a whitespace-only value is treated as no
    /// token.
    /// </summary>
    private void TryGetServerTokenFromConfigFile()
    {
        try
        {
            var path = Path.Combine(Paths.ConfigPath, "vhtoken.core.cfg");
            if (File.Exists(path))
            {
                var cfg = new ConfigFile(path, false) { SaveOnConfigSet = false };
                cfg.Bind("Server Token", "ServerAuthToken", string.Empty);
                if (cfg.TryGetEntry<string>("Server Token", "ServerAuthToken", out var entry) &&
                    entry != null &&
                    !string.IsNullOrWhiteSpace(entry.Value))
                {
                    _serverToken = entry.Value;
                    _log.LogInfo($"[vhstatus] ✓ Server token loaded from vhtoken.core.cfg (length: {entry.Value.Length})");
                }
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning($"[vhstatus] Could not read vhtoken.core.cfg: {ex.Message}");
        }
    }

    private void TryGetServerTokenViaProvider()
    {
        try
        {
            // Type.GetType returns null rather than throwing when the vhtoken assembly or type is
            // not loadable, which leads to the warning below.
            var providerType = Type.GetType("VhToken.TokenProvider, vhtoken");
            if (providerType != null)
            {
                var method = providerType.GetMethod("GetServerToken", BindingFlags.Public | BindingFlags.Static);
                if (method != null)
                {
                    // The method is invoked with an empty string and the logger; if its parameters
                    // do not accept these, Invoke throws and the catch logs it, and a non-string
                    // result becomes null through the as cast.
                    var args = new object[] { string.Empty, _log };
                    var result = method.Invoke(null, args) as string;
                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        _serverToken = result;
                        _log.LogInfo($"[vhstatus] ✓ Server token loaded from vhtoken (length: {result.Length})");
                        return;
                    }
                }
            }

            // Reached whenever the type, the method or a non-empty result is missing.
            _log.LogWarning("[vhstatus] Could not get server token from vhtoken TokenProvider");
        }
        catch (Exception ex)
        {
            _log.LogError($"[vhstatus] Error getting server token via TokenProvider: {ex.Message}");
        }
    }

    /// <summary>
    /// Finds the first loaded assembly named vhtoken or vhtoken.core, reads its static
    /// ServerAuthToken field and then that object's Value property by reflection, so any field type
    /// with a string Value works; if that yields nothing it reads vhtoken.core.cfg again.
    /// </summary>
    private void TryGetServerTokenDirect()
    {
        try
        {
            _log.LogInfo("[vhstatus] Attempting to load server token...");

            // First, try to find vhtoken assembly
            Assembly? vhtokenAssembly = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                var name = asm.GetName().Name;
                if (name == "vhtoken" || name == "vhtoken.core")
                {
                    vhtokenAssembly = asm;
                    _log.LogInfo($"[vhstatus] Found vhtoken assembly: {asm.FullName}");
                    break;
                }
            }

            // If we found the assembly, try direct access to VhToken.Plugin.ServerAuthToken
            if (vhtokenAssembly != null)
            {
                var pluginType = vhtokenAssembly.GetType("VhToken.Plugin");
                if (pluginType != null)
                {
                    _log.LogInfo("[vhstatus] Found VhToken.Plugin type");
                    var tokenField = pluginType.GetField("ServerAuthToken", BindingFlags.Public | BindingFlags.Static);
                    if (tokenField != null)
                    {
                        _log.LogInfo("[vhstatus] Found ServerAuthToken field");
                        // Null target because the field is static.
                        var tokenEntry = tokenField.GetValue(null);
                        _log.LogInfo($"[vhstatus] Field value type: {tokenEntry?.GetType().FullName ?? "null"}");

                        if (tokenEntry != null)
                        {
                            var valueProperty = tokenEntry.GetType().GetProperty("Value");
                            if (valueProperty != null)
                            {
                                var value = valueProperty.GetValue(tokenEntry) as string;
                                _log.LogInfo($"[vhstatus] Token value retrieved: {(string.IsNullOrWhiteSpace(value) ? "EMPTY" : $"length {value.Length}")}");
                                
                                if (!string.IsNullOrWhiteSpace(value))
                                {
                                    _serverToken = value;
                                    _log.LogInfo($"[vhstatus] ✓ Retrieved token from vhtoken Plugin (length: {value.Length})");
                                    return; // SUCCESS!
                                }
                                else
                                {
                                    _log.LogWarning($"[vhstatus] vhtoken ServerAuthToken value is empty");
                                }
                            }
                            else
                            {
                                _log.LogWarning("[vhstatus] ConfigEntry.Value property not found");
                            }
                        }
                        else
                        {
                            _log.LogWarning("[vhstatus] ServerAuthToken field value is null");
                        }
                    }
                    else
                    {
                        _log.LogWarning("[vhstatus] ServerAuthToken field not found in vhtoken Plugin");
                    }
                }
                else
                {
                    _log.LogWarning("[vhstatus] VhToken.Plugin type not found in vhtoken assembly");
                }
            }
            else
            {
                _log.LogWarning("[vhstatus] vhtoken assembly not found in loaded assemblies");
            }

            // Fallback: Try loading from vhtoken.core.cfg file
            var configPath = Path.Combine(Paths.ConfigPath, "vhtoken.core.cfg");
            // Only reached when the reflection path above did not return with a token.
            _log.LogInfo($"[vhstatus] Trying config file fallback at: {configPath}");
            
            if (File.Exists(configPath))
            {
                _log.LogInfo("[vhstatus] vhtoken.core.cfg found, reading...");
                var configFile = new ConfigFile(configPath, false) { SaveOnConfigSet = false };
                configFile.Bind("Server Token", "ServerAuthToken", string.Empty);
                
                if (configFile.TryGetEntry<string>("Server Token", "ServerAuthToken", out var tokenEntry))
                {
                    if (tokenEntry != null && !string.IsNullOrWhiteSpace(tokenEntry.Value))
                    {
                        _serverToken = tokenEntry.Value;
                        _log.LogInfo($"[vhstatus] ✓ Server token loaded from vhtoken.core.cfg (length: {tokenEntry.Value.Length})");
                        return; // SUCCESS!
                    }
                    else
                    {
                        _log.LogWarning($"[vhstatus] ServerAuthToken entry found but value is empty");
                    }
                }
                else
                {
                    _log.LogWarning($"[vhstatus] Could not find [Server Token] ServerAuthToken in vhtoken.core.cfg");
                }
            }
            else
            {
                _log.LogWarning($"[vhstatus] vhtoken.core.cfg not found at {configPath}");
            }

            // Logged only when every source in this method failed.
            _log.LogWarning("[vhstatus] Could not get server token. Please ensure vhtoken/vhtoken.core is installed and ServerAuthToken is configured.");
        }
        catch (Exception ex)
        {
            _log.LogError($"[vhstatus] Error getting server token: {ex.Message}");
            _log.LogError($"[vhstatus] Stack trace: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Ermittelt Server-Name, Port und IP-Adresse
    /// </summary>
    private void TryGetServerInfo()
    {
        // Does nothing while ZNet.instance is null, leaving _serverName empty so SendEvent will
        // call this again.
        try
        {
            // Server-Name aus World-Name extrahieren
            if (ZNet.instance != null)
            {
                // The world name is what gets reported as the server name.
                _serverName = ZNet.instance.GetWorldName();
                
                // Port aus ZNet holen (via Reflection)
                var portField = typeof(ZNet).GetField("m_hostPort", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (portField != null)
                {
                    // Read by reflection across public and non-public instance fields; the
                    // unboxing cast to int throws if the field holds another type, which the catch
                    // turns into a warning.
                    var port = portField.GetValue(ZNet.instance);
                    if (port != null)
                        _serverPort = (int)port;
                }
                
                // Lokale IP-Adresse holen
                _serverAddress = GetLocalIPAddress();
                
                _log.LogInfo($"[vhstatus] Server info: {_serverName}:{_serverPort} @ {_serverAddress}");
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning($"[vhstatus] Could not get server info: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the first IPv4 address of this host's DNS entry, skipping IPv6 ones; on any lookup
    /// failure or when no IPv4 address exists it returns the loopback string.
    /// </summary>
    private string GetLocalIPAddress()
    {
        try
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    return ip.ToString();
            }
        }
        catch { }
        return "127.0.0.1";
    }

    /// <summary>
    /// Returns to the caller at the first await and finishes later; every exception is caught and
    /// logged here because an async void method has no task for the caller to observe.
    /// </summary>
    public async void SendEvent(string eventType, string message, EventPlayerInfo? player = null, object? data = null)
    {
        if (!_isServer)
        {
            _log.LogWarning("[vhstatus] Events can only be sent from server");
            return;
        }

        try
        {
            _log.LogWarning($"[vhstatus] ========== SENDING EVENT ==========");
            _log.LogWarning($"[vhstatus] Event Type: {eventType}");
            _log.LogWarning($"[vhstatus] Message: {message}");

            // Versuche Token zu holen, falls es noch nicht vorhanden ist
            if (string.IsNullOrEmpty(_serverToken))
            {
                _log.LogWarning("[vhstatus] No server token, trying to get it...");
                // Clearing the flag lets all three token lookups run again on every send while the
                // token is still missing.
                _tokenRequested = false;
                TryGetServerToken();
            }

            // The send continues even without a token; only the Authorization header is left off.
            if (string.IsNullOrEmpty(_serverToken))
            {
                _log.LogError("[vhstatus] ERROR: Still no server token after attempt!");
            }
            else
            {
                _log.LogWarning($"[vhstatus] Server token: present (length: {_serverToken.Length})");
            }

            // Server-Infos refresh falls noch nicht vorhanden
            if (string.IsNullOrEmpty(_serverName) && ZNet.instance != null)
            {
                // Server info is retried only while the name is empty.
                TryGetServerInfo();
            }

            var payload = new GameEventPayload
            {
                Message = message,
                Type = eventType,
                Player = player,
                Data = data,
                ServerName = _serverName,
                ServerPort = _serverPort,
                ServerAddress = _serverAddress,
                ServerToken = _serverToken,
                CreatedDate = DateTime.UtcNow
            };

            // No $type extensions, null members such as a missing Player, Data or ServerToken are
            // left out, and dates are written without milliseconds.
            var options = new JSONParameters
            {
                UseExtensions = false,
                SerializeNullValues = false,
                DateTimeMilliseconds = false
            };
            
            var json = JSON.ToJSON(payload, options);
            // Replaces every occurrence of the token with *** so the logged preview never shows
            // it.
            var preview = string.IsNullOrEmpty(_serverToken) ? json : json.Replace(_serverToken, "***");
            
            _log.LogWarning($"[vhstatus] JSON Payload Length: {json.Length} bytes");
            // Logs at most the first 500 characters, with "..." appended even when the payload is
            // shorter.
            _log.LogWarning($"[vhstatus] JSON Payload Preview: {preview.Substring(0, Math.Min(500, preview.Length))}...");
            _log.LogWarning($"[vhstatus] Target URL: {ApiUrl}");

            // The using declaration disposes the request and its content when the method ends.
            using var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl)
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };

            if (!string.IsNullOrEmpty(_serverToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _serverToken);
            }
            else
            {
                _log.LogWarning("[vhstatus] No server token available - ensure vhtoken mod is installed and configured");
            }

            _log.LogWarning("[vhstatus] Sending HTTP request...");
            
            var response = await Client.SendAsync(request);
            
            _log.LogWarning($"[vhstatus] API Response Status: {(int)response.StatusCode} ({response.StatusCode})");
            
            var responseContent = await response.Content.ReadAsStringAsync();
            _log.LogWarning($"[vhstatus] API Response Body: {responseContent}");
            
            // A non-success status is only logged; the event is not resent.
            if (!response.IsSuccessStatusCode)
            {
                _log.LogError($"[vhstatus] API ERROR: Status {(int)response.StatusCode}");
                if (!string.IsNullOrEmpty(responseContent))
                {
                    _log.LogError($"[vhstatus] API error details: {responseContent}");
                }
            }
            else
            {
                _log.LogWarning($"[vhstatus] Event sent successfully!");
            }

            _log.LogWarning($"[vhstatus] ========== EVENT SEND COMPLETE ==========");
        }
        catch (Exception ex)
        {
            _log.LogError($"[vhstatus] Failed to send event: {ex.Message}");
            _log.LogError($"[vhstatus] Stack trace: {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Returns null for a null player or if any of the getters throws; the Id is the string form of
    /// the player's ZDOID and CharacterId is left null.
    /// </summary>
    public static EventPlayerInfo? CreatePlayerInfo(Player player)
    {
        if (player == null) return null;
        
        try
        {
            // Hole Player ID über ZDOID
            var zdoid = player.GetZDOID();
            var playerId = zdoid.ToString();
            
            return new EventPlayerInfo
            {
                Id = playerId,
                CharacterId = null, // Wird nicht benötigt für Events
                SteamId = GetPlayerSteamId(player),
                Name = player.GetPlayerName(),
                Health = player.GetHealth(),
                MaxHealth = player.GetMaxHealth(),
                Stamina = player.GetStamina()
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Walks the private m_playerInfo field and then its public m_host field by reflection,
    /// returning the host's string form, or an empty string when either field is missing, null, or
    /// the lookup throws.
    /// </summary>
    private static string GetPlayerSteamId(Player player)
    {
        try
        {
            // Try to get Steam ID via reflection
            var field = typeof(Player).GetField("m_playerInfo", BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null)
            {
                var playerInfo = field.GetValue(player);
                if (playerInfo != null)
                {
                    var hostField = playerInfo.GetType().GetField("m_host");
                    if (hostField != null)
                    {
                        var host = hostField.GetValue(playerInfo);
                        if (host != null)
                            return host.ToString() ?? string.Empty;
                    }
                }
            }
        }
        catch { }
        
        return string.Empty;
    }
}

// =========================
// Debug.Log Patch (Konfigurierbar)
// =========================
// Unterdrückt Unity's "All files in platform save data" Debug.Log-Aufrufe
// über eine Konfigurationsoption (Standard: aktiviert)
[HarmonyPatch(typeof(UnityEngine.Debug), "Log", new Type[] { typeof(object) })]
public static class Debug_Log_Patch
{
    // Returning false skips Unity's Debug.Log entirely; the match is a plain substring test on the
    // message text and is only applied while SuppressUnityFileListingValue is true.
    [HarmonyPrefix]
    private static bool Prefix(object message)
    {
        // Beim Aufruf von Debug.Log prüfen wir, ob wir die Ausgabe unterdrücken sollen
        // Das wird von Plugin.SuppressUnityFileListingValue gesteuert
        if (Plugin.SuppressUnityFileListingValue && message != null && message.ToString().Contains("All files in platform save data"))
        {
            return false; // Original-Methode nicht ausführen
        }
        return true; // Original-Methode ausführen
    }
}

// =========================
// BepInEx
// =========================
[BepInPlugin(ModGuid, ModName, ModVersion)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes only the patches this
    /// plugin applied.
    /// </summary>
    public const string ModGuid = "vhstatus.core";
    public const string ModName = "vhstatus";
    public const string ModVersion = "1.0.0";

    /// <summary>
    /// Assigned at the start of Awake; before that both this and Log are null despite the null!
    /// initializer.
    /// </summary>
    internal static Plugin Instance = null!;
    internal static ManualLogSource Log = null!;
    /// <summary>
    /// Starts true and is overwritten from config only on a headless server.
    /// </summary>
    internal static bool SuppressUnityFileListingValue = true; // Standardmäßig aktiviert
    /// <summary>
    /// These static references let the Harmony patches and RPC handlers, which are static, reach
    /// the instances built in Awake.
    /// </summary>
    internal static StatusCollector? Collector;
    internal static StatusSender? Sender;
    internal static GameEventSender? EventSender;
    /// <summary>
    /// Bound only on a headless server, so it stays null on clients, which makes SendConfigDelayed
    /// skip sending there.
    /// </summary>
    internal static ConfigEntry<bool>? SuppressUnityFileListing;
    /// <summary>
    /// Both URL entries are bound in Awake before any sender is created, because ApiUrl reads
    /// EventsApiBaseUrl.Value directly.
    /// </summary>
    internal static ConfigEntry<string> StatsApiBaseUrl = null!;
    internal static ConfigEntry<string> EventsApiBaseUrl = null!;

    private Harmony _harmony = null!;
    private StatusCollector _statusCollector = null!;
    private StatusSender _statusSender = null!;
    private GameEventSender _gameEventSender = null!;

    /// <summary>
    /// Log is set before PatchAll because the Prepare method of the IncrementStat patch writes to
    /// Plugin.Log while patches are being applied.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        Log = Logger;

        Log.LogWarning("========================================");
        Log.LogWarning($"[vhstatus] STARTING {ModName} {ModVersion}");
        Log.LogWarning("========================================");

        StatsApiBaseUrl = Config.Bind("API", "StatsApiBaseUrl", "https://stats-api.example", "Base URL of the stats API (/api/vhserver/stats, /api/vhserver/onoff)");
        EventsApiBaseUrl = Config.Bind("API", "EventsApiBaseUrl", "https://gamestatus.example", "Base URL of the events API (/api/vhserver/events)");

        // The suppression option is only read from config on a headless server; clients always
        // force it on.
        if (IsHeadless())
        {
            SuppressUnityFileListing = Config.Bind(
                "Logging",
                "Suppress Unity File Listing",
                true,
                "Suppress 'All files in platform save data' log output from Unity.");
            SuppressUnityFileListingValue = SuppressUnityFileListing.Value;
            Log.LogInfo($"[vhstatus] Server config: SuppressUnityFileListing={SuppressUnityFileListingValue}");
        }
        else
        {
            // Ensure client log filtering is active even if config isn't initialized at Awake
            SuppressUnityFileListingValue = true;
            Log.LogInfo("[vhstatus] Client mode: Using default SuppressUnityFileListing=true");
        }

        Log.LogWarning("=====================================================");
        Log.LogWarning("[vhstatus] VHSTATUS LOADING - Build: 2026-01-04 v1.1.1");
        Log.LogWarning("=====================================================");

        Log.LogWarning("[vhstatus] Applying Harmony patches...");
        _harmony = new Harmony(ModGuid);
        // Applies every class in this assembly marked with HarmonyPatch; a class whose Prepare
        // returns false is skipped.
        _harmony.PatchAll(Assembly.GetExecutingAssembly());
        
        // Lists the methods patched by this Harmony id for the startup log.
        var patchedMethods = _harmony.GetPatchedMethods().ToList();
        Log.LogWarning($"[vhstatus] Harmony patches applied: {patchedMethods.Count} methods patched");
        
        foreach (var method in patchedMethods)
        {
            Log.LogWarning($"[vhstatus]   - Patched: {method.DeclaringType?.Name}.{method.Name}");
        }

        if (IsHeadless())
        {
            Log.LogWarning("[vhstatus] SERVER MODE: Initializing server-side status collection");
            _statusCollector = new StatusCollector(Log, isServer: true);
            _statusSender = new StatusSender(Log, isServer: true);
            _gameEventSender = new GameEventSender(Log, isServer: true);
            Collector = _statusCollector;
            Sender = _statusSender;
            EventSender = _gameEventSender;

            // Initialize Boss Kill Tracking on Server
            Log.LogWarning("[vhstatus] Initializing GameEventPatches...");
            // The patches get the same sender instance that is stored in EventSender.
            GameEventPatches.Initialize(_gameEventSender);
            Log.LogWarning("[vhstatus] GameEventPatches initialized - Boss Kill Tracking ACTIVE");
        }
        else
        {
            Log.LogInfo("[vhstatus] Client mode: Initializing client-side status collection");
            _statusCollector = new StatusCollector(Log, isServer: false);
            _statusSender = new StatusSender(Log, isServer: false);
            _gameEventSender = new GameEventSender(Log, isServer: false);
            Collector = _statusCollector;
            Sender = _statusSender;
            EventSender = _gameEventSender;

            // Initialize Boss Kill Detection on Client (but won't send events, just kill detection)
            Log.LogWarning("[vhstatus] Initializing GameEventPatches on CLIENT...");
            // If the patches call SendEvent on a client, the _isServer check there logs a warning
            // and returns without sending.
            GameEventPatches.Initialize(_gameEventSender);
            Log.LogWarning("[vhstatus] GameEventPatches initialized - Boss Kill Detection ACTIVE (RPC to server)");
        }

        Log.LogWarning("========================================");
        Log.LogWarning($"[vhstatus] {ModName} {ModVersion} LOADED SUCCESSFULLY");
        Log.LogWarning("========================================");
    }

    /// <summary>
    /// The collector updates before the sender each frame so the sender works from the current
    /// data; an exception is logged and the next frame runs normally.
    /// </summary>
    private void Update()
    {
        try
        {
            if (_statusCollector != null && _statusSender != null)
            {
                _statusCollector.Update();
                _statusSender.Update(_statusCollector);
            }
        }
        catch (Exception ex)
        {
            Log.LogError($"[vhstatus] Update error: {ex.Message}");
        }
    }

    private void OnDestroy()
    {
        // The null-conditional covers the case where Awake failed before the Harmony instance was
        // created.
        _harmony?.UnpatchSelf();
    }

    private static bool IsHeadless()
    {
        // Batch mode or a null graphics device is treated as a dedicated server.
        return Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
    }

    // RPC-Methode für Config-Synchronisation (manuell als RPC registriert)
    internal static void RPC_ConfigSync(long sender, bool suppressUnityFileListing)
    {
        // The parameters match the Register<bool> call in Game_Start_Patch; the received value is
        // not applied to SuppressUnityFileListingValue.
        Log.LogInfo($"[vhstatus] RPC_ConfigSync called (currently unused)");
        // Client empfängt Konfiguration vom Server
        // Aktuell nicht verwendet, da wir die Config beim Client-Start lokal setzen
    }
}

// =========================
// Game.Start Patch to register RPC
// =========================
[HarmonyPatch(typeof(Game), "Start")]
public static class Game_Start_Patch
{
    /// <summary>
    /// Runs after Game.Start; if the routed RPC system does not exist yet, nothing is registered.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix()
    {
        if (ZRoutedRpc.instance == null) return;

        // The server registers only the stats handler and a client only the config handler, so
        // each side answers just the RPC the other sends.
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            // Server registriert RPC für Client-Stats
            ZRoutedRpc.instance.Register<string>("VhStatus_ClientStats", RPC_ReceiveClientStats);
            Plugin.Log.LogInfo("[vhstatus] Server registered RPC: VhStatus_ClientStats");
        }
        else
        {
            // Client registriert RPC für Config-Sync
            ZRoutedRpc.instance.Register<bool>("vhstatus_ConfigSync", Plugin.RPC_ConfigSync);
            Plugin.Log.LogInfo("[vhstatus] Client registered RPC: vhstatus_ConfigSync (reserved for future use)");
        }
    }

    /// <summary>
    /// Stats are kept only when the sending peer is known and the SteamId in the JSON equals that
    /// peer's socket host name formatted by GameEventPatches.FormatPlayerId; an unknown peer, JSON
    /// that parses to null, or a mismatch drops the message, and a parse exception is logged by the
    /// catch.
    /// </summary>
    private static void RPC_ReceiveClientStats(long sender, string jsonData)
    {
        try
        {
            // Guards against the handler running anywhere but the server.
            if (!ZNet.instance.IsServer())
                return;

            Plugin.Log.LogInfo($"[vhstatus] Received client stats from peer {sender} ({jsonData.Length} bytes)");

            // Nur Stats annehmen, deren Player-ID zur Verbindung des Absenders passt
            var peer = ZNet.instance.GetPeer(sender);
            if (peer == null || JSON.ToObject<PlayerStats>(jsonData)?.SteamId != GameEventPatches.FormatPlayerId(peer.m_socket.GetHostName()))
            {
                Plugin.Log.LogWarning($"[vhstatus] Ignoring client stats from peer {sender}: player ID does not match the connection");
                return;
            }

            // With no sender set, accepted stats are dropped without a message.
            if (Plugin.Sender != null)
            {
                // Store client stats for pickup by StatusSender
                Plugin.Sender.StoreClientStats(sender, jsonData);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[vhstatus] RPC_ReceiveClientStats error: {ex.Message}");
        }
    }
}

// =========================
// PlayerProfile.IncrementStat Patch (Client stat tracking)
// =========================
[HarmonyPatch(typeof(PlayerProfile), "IncrementStat")]
public static class PlayerProfile_IncrementStat_Patch
{
    /// <summary>
    /// Harmony calls Prepare before patching and skips this class when it returns false, so a
    /// missing IncrementStat only logs a warning instead of failing PatchAll.
    /// </summary>
    private static bool Prepare()
    {
        // Only apply if PlayerProfile.IncrementStat exists
        var method = typeof(PlayerProfile).GetMethod("IncrementStat", 
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (method != null)
        {
            Plugin.Log.LogInfo("[vhstatus] PlayerProfile.IncrementStat found - hooking stats");
            return true;
        }
        Plugin.Log.LogWarning("[vhstatus] PlayerProfile.IncrementStat not found - stats tracking may be incomplete");
        return false;
    }

    /// <summary>
    /// Harmony binds stat and amount by parameter name to the original method; because this prefix
    /// returns void, the original always runs afterwards.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(PlayerStatType stat, float amount)
    {
        try
        {
            // Skipped on the server and whenever no network session exists, so only a connected
            // client records stats.
            if (ZNet.instance == null || ZNet.instance.IsServer())
                return;

            // Track stat locally
            StatusCollector.AddToStatTracker(stat, amount);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogDebug($"[vhstatus] Stat tracking error: {ex.Message}");
        }
    }
}

// =========================
// ZNet.OnNewConnection Patch - Config Sync
// =========================
[HarmonyPatch(typeof(ZNet), "OnNewConnection")]
public static class ZNet_OnNewConnection_Patch
{
    /// <summary>
    /// Runs after each new connection on the server and hands the delayed send to a coroutine on
    /// the plugin instance; nothing is scheduled if Instance is null.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(ZNetPeer peer)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || peer == null)
            return;

        // Server sendet AUTOMATISCH die Config-Werte an verbundene Clients
        Plugin.Instance?.StartCoroutine(SendConfigDelayed(peer));
    }

    /// <summary>
    /// Waits two seconds so the client can register its handler, then sends the current config
    /// value only to this peer's uid; on a server where the config entry was never bound, nothing
    /// is sent.
    /// </summary>
    private static System.Collections.IEnumerator SendConfigDelayed(ZNetPeer peer)
    {
        // Kurz warten, damit der Client bereit ist
        yield return new WaitForSeconds(2f);

        if (ZRoutedRpc.instance != null && Plugin.SuppressUnityFileListing != null)
        {
            bool suppressValue = Plugin.SuppressUnityFileListing.Value;
            // The RPC name must match the one the client registers in Game_Start_Patch, including
            // its lowercase prefix.
            ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "vhstatus_ConfigSync", suppressValue);
            Plugin.Log.LogInfo($"[vhstatus] Config sent to client {peer.m_uid}: SuppressUnityFileListing={suppressValue}");
        }
    }
}
