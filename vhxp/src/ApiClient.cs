/*
 * Sends the local player's level and experience totals to an HTTP endpoint as a JSON POST with a
 * bearer token. Callers mark a sync as pending with QueueSync. Update, which has to be called
 * repeatedly for a pending sync to fire, starts a coroutine once two seconds have passed since the
 * last request, so a burst of requests becomes one send. That coroutine gathers a token, a player
 * ID and a base URL. It then hands off to a second coroutine that polls an async HttpClient task
 * each frame until the task finishes. Failures are logged and not retried.
 */
using System;
using System.Collections;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using BepInEx.Logging;
using UnityEngine;
using System.IO;
using BepInEx.Configuration;

namespace VhXp
{
    public class ApiClient
    {
        /// <summary>
        /// One HttpClient is shared by every instance for the life of the process; headers are set
        /// on each request message, never on the client.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed client, and
        /// null before the first one.
        /// </summary>
        private static ApiClient? _instance;
        public static ApiClient? Instance => _instance;
        
        private readonly ManualLogSource _log;
        /// <summary>
        /// Holds the Time.time of the most recent QueueSync call; Update measures the cooldown from
        /// here, not from the last actual send.
        /// </summary>
        private float _lastSyncTime;
        private bool _syncQueued;
        /// <summary>
        /// Only GetServerTokenLocal fills this; the client's RPC token path never stores into it.
        /// InvalidateTokenCache clears it.
        /// </summary>
        private string? _cachedToken;

        public ApiClient(ManualLogSource log)
        {
            _log = log;
            _instance = this;
        }

        public void QueueSync()
        {
            _syncQueued = true;
            // Each call restarts the two-second wait: calls at t=10.0 and t=11.5 produce one sync
            // at or after t=13.5, not two.
            _lastSyncTime = Time.time;
        }

        public void Update()
        {
            // While API sync is disabled or no local player exists, a queued flag stays set and
            // fires once both conditions hold.
            if (!XpConfigSync.EnableApiSync)
                return;

            if (!Player.m_localPlayer)
                return;

            float now = Time.time;
            float cooldown = 2f; // Sync alle 2 Sekunden wenn in Queue

            if (_syncQueued && (now - _lastSyncTime) >= cooldown)
            {
                // The flag is cleared before the coroutine starts so the next Update cannot start
                // a second one; a QueueSync during the send sets it again and schedules another
                // sync.
                _syncQueued = false;
                // ApiClient is not a MonoBehaviour, so its coroutines run on the plugin instance.
                Plugin.Instance.StartCoroutine(SyncXpDataCoroutine());
            }
        }

        private IEnumerator SyncXpDataCoroutine()
        {
            // The player may have left between queueing and this frame; the payload below reads
            // from the local player.
            if (!Player.m_localPlayer)
                yield break;

            string token = GetServerToken();
            // An empty token ends this attempt. The queued flag is already cleared, so nothing
            // retries until QueueSync is called again.
            if (string.IsNullOrWhiteSpace(token))
            {
                _log.LogWarning("[ApiClient] No server token available - skipping sync");
                _log.LogInfo("[ApiClient] Tip: Ensure vhtoken mod is installed on the server and configured with a token");
                yield break;
            }

            // The XP values are read now, at send time, not when the sync was queued; CreatedUtc
            // uses the round-trip "o" format, which gives ISO 8601 with seven fractional digits
            // and a trailing Z for UTC.
            var payload = new XpPayload
            {
                SteamId = GetPlayerId(),
                PlayerName = Player.m_localPlayer.GetPlayerName(),
                Level = XpSystem.Instance.GetLevel(),
                CurrentExp = XpSystem.Instance.GetCurrentXp(),
                NeededExp = XpSystem.Instance.GetXpForNextLevel(),
                TotalExp = XpSystem.Instance.GetTotalXp(),
                LastGain = XpSystem.Instance.GetLastGain(),
                CreatedUtc = DateTime.UtcNow.ToString("o")
            };

            // The endpoint path is appended directly to whatever base GetApiBaseUrl returns.
            string url = GetApiBaseUrl() + "/api/vhserver/xp";

            _log.LogInfo($"[ApiClient] Syncing XP data for {payload.PlayerName} (Level {payload.Level}) to {url}");

            // Use coroutine for async operations
            Plugin.Instance.StartCoroutine(SendXpDataCoroutine(url, token, payload));
        }

        /// <summary>
        /// Bridges the async send into a coroutine: it yields one frame at a time until the task
        /// completes, so the game thread never waits on the network.
        /// </summary>
        private IEnumerator SendXpDataCoroutine(string url, string token, XpPayload payload)
        {
            var task = SendXpDataAsync(url, token, payload);
            while (!task.IsCompleted)
                yield return null;
            
            // SendXpDataAsync logs and rethrows, so a failed send shows up here as a faulted task;
            // the inner message is preferred because Task wraps the error in an
            // AggregateException.
            if (task.Exception != null)
            {
                _log.LogError($"[ApiClient] Failed to sync: {task.Exception.InnerException?.Message ?? task.Exception.Message}");
            }
        }

        /// <summary>
        /// Builds the body by string interpolation, posts it, and logs the status. Non-success
        /// status codes are logged together with the response body and do not throw. A malformed
        /// URL or a transport error is logged in the catch and rethrown.
        /// </summary>
        private async Task SendXpDataAsync(string url, string token, XpPayload payload)
        {
            try
            {
                // new Uri throws on a malformed base URL, which lands in the catch below like a
                // network error.
                var uri = new Uri(url);
                
                // Build JSON payload manually
                string json = $@"{{
                ""SteamId"": ""{EscapeJson(payload.SteamId)}"",
                ""PlayerName"": ""{EscapeJson(payload.PlayerName)}"",
                ""Level"": {payload.Level},
                ""CurrentExp"": {payload.CurrentExp},
                ""NeededExp"": {payload.NeededExp},
                ""TotalExp"": {payload.TotalExp},
                ""LastGain"": {payload.LastGain},
                ""CreatedUtc"": ""{payload.CreatedUtc}""
            }}";

                // In the body above, only the two string fields pass through EscapeJson; numbers
                // are written bare, and CreatedUtc's "o" format contains no quotes or backslashes.
                var request = new HttpRequestMessage(HttpMethod.Post, uri)
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };

                // The token is set on this message, not on the shared client, so one call's token
                // never carries over to another.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                _log.LogDebug($"[ApiClient] Sending POST to {url}");
                _log.LogDebug($"[ApiClient] Payload: {json}");

                // ConfigureAwait(false) lets the rest of this method run off the game thread; only
                // reading the response and logging happen after it.
                HttpResponseMessage response = await Client.SendAsync(request).ConfigureAwait(false);

                if (!response.IsSuccessStatusCode)
                {
                    string responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _log.LogWarning($"[ApiClient] API responded {(int)response.StatusCode} {response.ReasonPhrase}: {responseBody}");
                }
                else
                {
                    _log.LogInfo($"[ApiClient] XP data synced successfully ({(int)response.StatusCode})");
                }
            }
            catch (Exception ex)
            {
                _log.LogError($"[ApiClient] Failed to POST XP data: {ex.Message}");
                // Rethrown so the polling coroutine sees a faulted task.
                throw;
            }
        }

        /// <summary>
        /// Tries the platform user ID from UserInfo.GetLocalUser first, then ZNet's UID if that
        /// yields nothing or throws; a UID of 0 counts as missing. When no ID is found, or anything
        /// else throws, the method returns the literal "Unknown", which skips FormatPlayerId.
        /// </summary>
        private string GetPlayerId()
        {
            try
            {
                // Try the local platform user first
                string playerId = string.Empty;
                
                // This inner try keeps a UserInfo failure from skipping the UID fallback below.
                try
                {
                    UserInfo localUser = UserInfo.GetLocalUser();
                    if (localUser != null)
                    {
                        playerId = localUser.UserId.ToString();
                        _log.LogDebug($"[ApiClient] Got User ID from UserInfo.GetLocalUser(): {playerId}");
                    }
                }
                catch (Exception ex)
                {
                    _log.LogDebug($"[ApiClient] Could not get UserInfo: {ex.Message}");
                }
                
                // Try ZNet UID as fallback
                if (string.IsNullOrEmpty(playerId))
                {
                    long uid = ZNet.GetUID();
                    if (uid != 0)
                    {
                        playerId = uid.ToString();
                        _log.LogDebug($"[ApiClient] Got UID from ZNet: {playerId}");
                    }
                    
                    if (string.IsNullOrEmpty(playerId))
                    {
                        _log.LogWarning("[ApiClient] Could not determine Player ID");
                        return "Unknown";
                    }
                }

                // Format with platform prefix
                return FormatPlayerId(playerId);
            }
            catch (Exception ex)
            {
                _log.LogError($"[ApiClient] Error getting Player ID: {ex.Message}");
                return "Unknown";
            }
        }
        
        /// <summary>
        /// Formats player ID with platform prefix
        /// </summary>
        private string FormatPlayerId(string playerId)
        {
            // Remove any existing prefixes first
            playerId = playerId.Replace("Steam_", "").Replace("Xbox_", "");
            
            // Once either prefix has been stripped, an all-digit ID gets "Steam_", e.g.
            // "Steam_12345" → "12345" → "Steam_12345". Anything else that does not start with
            // "Xbox" gets "Xbox_", e.g. "abc" → "Xbox_abc".
            if (System.Text.RegularExpressions.Regex.IsMatch(playerId, @"^\d+$"))
            {
                return "Steam_" + playerId;
            }
            else if (!playerId.StartsWith("Xbox"))
            {
                return "Xbox_" + playerId;
            }
            
            // Reached only when the stripped ID still starts with "Xbox"; it is returned
            // unprefixed.
            return playerId;
        }

        /// <summary>
        /// Chooses the token source by role. A connected client uses the token TokenSync cached
        /// from the server and never tries the local lookup. A server, or any state where
        /// ZNet.instance is null, reads the token locally.
        /// </summary>
        private string GetServerToken()
        {
            // If this is a client (not server), try to get token from server via RPC
            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                // Client: Use cached token from RPC
                string cachedToken = TokenSync.GetCachedToken();
                // The cache stays empty until the server's RPC has arrived, so a sync queued early
                // in a session is dropped with the warning below.
                if (!string.IsNullOrWhiteSpace(cachedToken))
                {
                    _log.LogDebug($"[ApiClient] Using token from server via RPC (length: {cachedToken.Length})");
                    return cachedToken;
                }
                else
                {
                    _log.LogWarning("[ApiClient] Client has not received token from server yet");
                    return string.Empty;
                }
            }
            
            // If this is a server, get from vhtoken locally
            return GetServerTokenLocal();
        }
        
        /// <summary>
        /// Looks for the token by reflection, reading the ServerAuthToken config entry of the
        /// loaded vhtoken assembly's VhToken.Plugin; failing that, it reads the config file
        /// directly. The first non-blank value is cached and returned on later calls without
        /// another search. A blank result is not cached, so every call repeats both searches.
        /// </summary>
        private string GetServerTokenLocal()
        {
            if (!string.IsNullOrEmpty(_cachedToken))
                return _cachedToken;

            try
            {
                // Read token from vhtoken mod (VhToken.cfg in config folder)
                // vhtoken.Plugin has public static field: ServerAuthToken (ConfigEntry<string>)

                // Find vhtoken assembly manually
                System.Reflection.Assembly? vhtokenAssembly = null;
                var allAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                
                // Matched by simple assembly name; the first assembly named exactly "vhtoken" is
                // used.
                foreach (var asm in allAssemblies)
                {
                    var asmName = asm.GetName().Name;
                    if (asmName == "vhtoken")
                    {
                        vhtokenAssembly = asm;
                        _log.LogDebug($"[ApiClient] Found vhtoken assembly: {asm.FullName}");
                        break;
                    }
                }

                if (vhtokenAssembly != null)
                {
                    // Get VhToken.Plugin type
                    var pluginType = vhtokenAssembly.GetType("VhToken.Plugin", false);
                    if (pluginType != null)
                    {
                        // Get static field ServerAuthToken (ConfigEntry<string>)
                        var tokenField = pluginType.GetField("ServerAuthToken", 
                            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                        
                        if (tokenField != null)
                        {
                            // "as" yields null when the field holds anything other than
                            // ConfigEntry<string>, and that case is treated like an empty token.
                            var configEntry = tokenField.GetValue(null) as ConfigEntry<string>;
                            if (configEntry != null && !string.IsNullOrWhiteSpace(configEntry.Value))
                            {
                                _cachedToken = configEntry.Value;
                                _log.LogInfo($"[ApiClient] Retrieved token from vhtoken Plugin (length: {configEntry.Value.Length})");
                                return configEntry.Value;
                            }
                            else
                            {
                                _log.LogWarning("[ApiClient] vhtoken ServerAuthToken is empty or not configured");
                            }
                        }
                        else
                        {
                            _log.LogWarning("[ApiClient] ServerAuthToken field not found in vhtoken Plugin");
                        }
                    }
                    else
                    {
                        _log.LogWarning("[ApiClient] VhToken.Plugin type not found in vhtoken assembly");
                    }
                }
                else
                {
                    _log.LogWarning("[ApiClient] vhtoken mod not found in loaded assemblies");
                }

                // Fallback: Try reading from config file directly
                try
                {
                    // The file search runs after any reflection miss, trying vhtoken.core.cfg
                    // first and vhtoken.cfg second; when neither exists, the warning below shows
                    // the second path.
                    string configPath = Path.Combine(BepInEx.Paths.ConfigPath, "vhtoken.core.cfg");
                    if (!File.Exists(configPath)) configPath = Path.Combine(BepInEx.Paths.ConfigPath, "vhtoken.cfg");
                    if (File.Exists(configPath))
                    {
                        // With saving on init and on set both off, the Bind below does not write
                        // to the file.
                        var configFile = new ConfigFile(configPath, false) { SaveOnConfigSet = false };
                        // Bind has to come before TryGetEntry, which finds only bound entries;
                        // binding picks up the value already stored in the file.
                        configFile.Bind("Server Token", "ServerAuthToken", string.Empty);
                        if (configFile.TryGetEntry("Server Token", "ServerAuthToken", out ConfigEntry<string>? tokenEntry))
                        {
                            if (tokenEntry != null && !string.IsNullOrWhiteSpace(tokenEntry.Value))
                            {
                                _cachedToken = tokenEntry.Value;
                                _log.LogInfo($"[ApiClient] Retrieved token from vhtoken.cfg (length: {tokenEntry.Value.Length})");
                                return tokenEntry.Value;
                            }
                        }
                    }
                    else
                    {
                        _log.LogWarning($"[ApiClient] vhtoken.cfg not found at: {configPath}");
                    }
                }
                catch (Exception cfgEx)
                {
                    _log.LogDebug($"[ApiClient] Could not read vhtoken.cfg: {cfgEx.Message}");
                }
            }
            catch (Exception ex)
            {
                _log.LogError($"[ApiClient] Error getting token: {ex.Message}");
            }

            return string.Empty;
        }

        /// <summary>
        /// Asks vhtoken's public static TokenProvider.GetApiBaseUrl for the base URL, passing this
        /// class's log as the only argument. A missing assembly, type or method, a blank result, or
        /// any exception falls through to the built-in default.
        /// </summary>
        private string GetApiBaseUrl()
        {
            // Try to get from vhtoken mod API configuration
            try
            {
                var allAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                foreach (var asm in allAssemblies)
                {
                    if (asm.GetName().Name == "vhtoken")
                    {
                        var providerType = asm.GetType("VhToken.TokenProvider", false);
                        if (providerType != null)
                        {
                            var getUrlMethod = providerType.GetMethod("GetApiBaseUrl",
                                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                            if (getUrlMethod != null)
                            {
                                // Invoke throws if the target's parameters do not accept a single
                                // log argument; the catch below then leads to the default URL.
                                var url = getUrlMethod.Invoke(null, new object[] { _log }) as string;
                                if (!string.IsNullOrWhiteSpace(url))
                                {
                                    _log.LogDebug($"[ApiClient] Got API URL from vhtoken: {url}");
                                    return url;
                                }
                            }
                        }
                        // Scanning stops at the first assembly named vhtoken, whether or not it
                        // provided a URL.
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug($"[ApiClient] Could not get API URL from vhtoken: {ex.Message}");
            }

            // Default fallback
            _log.LogDebug("[ApiClient] Using fallback API URL: https://stats-api.example");
            return "https://stats-api.example";
        }
        /// <summary>
        /// Backslashes are escaped first so the backslashes added for quotes and control characters
        /// are not doubled again; e.g. the text a"b becomes a\"b.
        /// </summary>
        private string EscapeJson(string str)
        {
            // A null input is returned as null, and the interpolation in SendXpDataAsync writes it
            // as empty text between the quotes.
            if (string.IsNullOrEmpty(str))
                return str;
                
            return str.Replace("\\", "\\\\")
                      .Replace("\"", "\\\"")
                      .Replace("\n", "\\n")
                      .Replace("\r", "\\r")
                      .Replace("\t", "\\t");
        }
        /// <summary>
        /// Makes the next server-side lookup repeat the reflection and file search; the client's
        /// RPC token cache is not affected.
        /// </summary>
        public void InvalidateTokenCache()
        {
            _cachedToken = null;
            _log.LogDebug("[ApiClient] Token cache invalidated");
        }
    }

    /// <summary>
    /// Carries a snapshot from SyncXpDataCoroutine to SendXpDataAsync. The property names match the
    /// JSON keys written there, but the body is built by hand, so renaming a property does not
    /// change it.
    /// </summary>
    public class XpPayload
    {
        public string SteamId { get; set; } = string.Empty;
        public string PlayerName { get; set; } = string.Empty;
        public int Level { get; set; }
        public long CurrentExp { get; set; }
        public long NeededExp { get; set; }
        public long TotalExp { get; set; }
        public long LastGain { get; set; }
        public string CreatedUtc { get; set; } = string.Empty;
    }
}
