/*
 * Defines the data shapes for player and server stats, and StatusSender, which moves those stats
 * from game clients to the server and from the server to an HTTP API. On a client, Update
 * serializes the local PlayerStats on a timer or on request and sends it to the server peer over a
 * routed RPC. On the server, StoreClientStats caches each peer's raw JSON and starts a per-peer
 * rate-limited upload. Update then does four things: it posts one StatusPayload per cached peer
 * that is still ready, posts an on/off heartbeat every ten seconds, and sends a final payload for
 * vanished peers before evicting them. The cache and the tracked-peer set share one lock, and
 * every HTTP post is fire-and-forget through one static HttpClient, with a bearer token found by
 * reflection when one is available.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using BepInEx.Logging;
using System.Text;
using System.Linq;
using System.Net.Http.Headers;
using UnityEngine;

namespace VhStatus
{
    /// <summary>
    /// Body posted to the stats endpoint; either part may be null, and callers fill Timestamp with
    /// DateTime.UtcNow in the round-trip "o" format, so it travels as a string rather than a
    /// DateTime.
    /// </summary>
    public class StatusPayload
    {
        public string Timestamp { get; set; } = string.Empty;
        public PlayerStats? PlayerStats { get; set; }
        public ServerStats? ServerStats { get; set; }
    }

    /// <summary>
    /// Wire format shared by client and server: the client serializes this with fastJSON and the
    /// server deserializes it again, so property names are the JSON keys and renaming one breaks
    /// older peers.
    /// </summary>
    public class PlayerStats
    {
        /// <summary>
        /// An empty value or the literal "UNKNOWN" is treated by the sender as no id: no X-Steam-ID
        /// header is added and the player is left out of the on/off online list.
        /// </summary>
        public string SteamId { get; set; } = string.Empty;
        public string PlayerName { get; set; } = string.Empty;

        // Status
        public float Health { get; set; }
        public float MaxHealth { get; set; }
        public float Stamina { get; set; }
        public float MaxStamina { get; set; }
        public float Eitr { get; set; }
        public float MaxEitr { get; set; }
        public bool IsDead { get; set; }

        // Statistics
        public float Deaths { get; set; }
        public float EnemyKills { get; set; }
        public float EnemyHits { get; set; }
        public float PlayerKills { get; set; }
        public float HitsTaken { get; set; }
        public float DistanceWalk { get; set; }
        public float DistanceRun { get; set; }
        public float DistanceSail { get; set; }
        public float DistanceAir { get; set; }
        public float Jumps { get; set; }
        public float Crafts { get; set; }
        public float Builds { get; set; }
        public float Mines { get; set; }
        public float TreeCuts { get; set; }
        public float ArrowsShot { get; set; }
        public float TimeInBase { get; set; }
        public float TimeOutOfBase { get; set; }

        // Knowledge
        public int KnownRecipes { get; set; }
        public int KnownMaterials { get; set; }
        public int KnownStations { get; set; }
        public int UniqueTrophies { get; set; }
        public int KnownBiomes { get; set; }

        // Inventory
        public float CurrentWeight { get; set; }
        public float MaxWeight { get; set; }
        public float TotalArmor { get; set; }

        // Equipment
        public EquipmentData? EquippedWeapon { get; set; }
        public EquipmentData? EquippedShield { get; set; }
        public EquipmentData? EquippedHelmet { get; set; }
        public EquipmentData? EquippedChest { get; set; }
        public EquipmentData? EquippedLegs { get; set; }
        public EquipmentData? EquippedCape { get; set; }
        public EquipmentData? EquippedUtility { get; set; }

        // Existing fields
        public Vector3Data Position { get; set; } = new Vector3Data();
        public string Biome { get; set; } = string.Empty;
        public Dictionary<string, SkillData> Skills { get; set; } = new Dictionary<string, SkillData>();
        public List<InventoryItem> Inventory { get; set; } = new List<InventoryItem>();
        public List<FoodData> ActiveFoods { get; set; } = new List<FoodData>();
        public List<StatusEffectData> StatusEffects { get; set; } = new List<StatusEffectData>();

        // Extended information
        public Vector3Data? SpawnPoint { get; set; }
        public Vector3Data? BedPosition { get; set; }
        public Vector3Data? DeathPosition { get; set; }
        public string GuardianPower { get; set; } = string.Empty;
        public float GuardianPowerCooldown { get; set; }
        public CharacterAppearance? Appearance { get; set; }
        public List<string> Keys { get; set; } = new List<string>();
        public List<string> GlobalKeys { get; set; } = new List<string>();
        public List<string> Tutorials { get; set; } = new List<string>();
    }

    /// <summary>
    /// One inventory slot; GridPos_X and GridPos_Y keep their underscores as JSON keys.
    /// </summary>
    public class InventoryItem
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public int Stack { get; set; }
        public int Quality { get; set; }
        public float Durability { get; set; }
        public float MaxDurability { get; set; }
        public int GridPos_X { get; set; }
        public int GridPos_Y { get; set; }
        public bool IsTeleportable { get; set; }
    }

    public class FoodData
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public float Health { get; set; }
        public float Stamina { get; set; }
        public float Eitr { get; set; }
        public float Duration { get; set; }
        public float RemainingTime { get; set; }
    }

    public class StatusEffectData
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public float RemainingTime { get; set; }
    }

    public class CharacterAppearance
    {
        public int Gender { get; set; }
        public Vector3Data SkinColor { get; set; } = new Vector3Data();
        public Vector3Data HairColor { get; set; } = new Vector3Data();
        public string BeardItem { get; set; } = string.Empty;
        public string HairItem { get; set; } = string.Empty;
        public string ModelIndex { get; set; } = string.Empty;
    }

    public class EquipmentData
    {
        public string Name { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public int Quality { get; set; }
        public float Durability { get; set; }
        public float MaxDurability { get; set; }
        public float Armor { get; set; }
        public float BlockPower { get; set; }
        public float Damage { get; set; }
    }

    public class SkillData
    {
        public string Name { get; set; } = string.Empty;
        public float Level { get; set; }
        public float Accumulator { get; set; }
    }

    public class ServerStats
    {
        public int PlayerCount { get; set; }
        public string ServerName { get; set; } = string.Empty;
        public string WorldName { get; set; } = string.Empty;
        public List<string> OnlinePlayers { get; set; } = new List<string>();
        public int DayNumber { get; set; }
        public float TimeOfDay { get; set; }
        public bool IsPublic { get; set; }
        public string Version { get; set; } = string.Empty;
    }

    /// <summary>
    /// Float-only copy of a UnityEngine.Vector3, so the payload carries three plain numbers instead
    /// of a Unity struct.
    /// </summary>
    public class Vector3Data
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        /// <summary>
        /// Parameterless constructor lets the JSON deserializer create instances; the Vector3
        /// overload is for building from game data.
        /// </summary>
        public Vector3Data() { }

        public Vector3Data(UnityEngine.Vector3 vector)
        {
            X = vector.x;
            Y = vector.y;
            Z = vector.z;
        }
    }

    public class StatusSender
    {
        private readonly ManualLogSource _log;
        /// <summary>
        /// One static client shared by every StatusSender and every post, so requests reuse the
        /// same handler.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        private readonly bool _isServer;
        /// <summary>
        /// Rebuilt from the config value on every read, so a changed base URL takes effect on the
        /// next post; TrimEnd stops a doubled slash, e.g. "base/" and "base" both give
        /// "base/api/vhserver/stats".
        /// </summary>
        private static string ApiUrl => Plugin.StatsApiBaseUrl.Value.TrimEnd('/') + "/api/vhserver/stats";
        private static string ApiOnOffUrl => Plugin.StatsApiBaseUrl.Value.TrimEnd('/') + "/api/vhserver/onoff";
        private const float SendInterval = 60f; // Send stats every 60 seconds
        private const float OnOffInterval = 10f; // Send onoff status every 10 seconds
        /// <summary>
        /// Starts at 0, so the first periodic send happens once Time.time passes 60, not on the
        /// first frame.
        /// </summary>
        private float _lastSendTime;
        private float _lastOnOffSendTime;
        private bool _immediateSendRequested;
        /// <summary>
        /// Starts at 0, so a request made in the first 5 seconds of game time waits until Time.time
        /// exceeds 5.
        /// </summary>
        private float _lastImmediateSendTime;
        private string? _immediateSendReason;
        private const float ImmediateSendCooldown = 5f; // Minimum 5 seconds between immediate sends
        private string? _serverToken;
        /// <summary>
        /// Stops Update from retrying the lookup every frame; TryImmediateUploadFromClientStats
        /// still retries while the token is blank.
        /// </summary>
        private bool _tokenRequested;
        /// <summary>
        /// Peer id to the last raw JSON received from that client; this dictionary is also the lock
        /// object guarding _trackedPeerIds.
        /// </summary>
        private readonly Dictionary<long, string> _clientStatsCache = new Dictionary<long, string>();
        
        // Track all peer IDs that have ever been added to cache (so we know which ones we might need to send final stats for)
        private readonly HashSet<long> _trackedPeerIds = new HashSet<long>();
        
        // Track last immediate upload per client to avoid spamming
        private const float ImmediateUploadCooldownPerPeer = 5f; // Minimum 5 seconds between immediate uploads per client
        /// <summary>
        /// Time.time of the last immediate upload per peer, read and written only by
        /// TryImmediateUploadFromClientStats.
        /// </summary>
        private readonly Dictionary<long, float> _lastImmediateUploadByPeer = new Dictionary<long, float>();

        /// <summary>
        /// The isServer flag fixes the role for this instance's whole life: it picks between
        /// relaying to the server and posting to the API.
        /// </summary>
        public StatusSender(ManualLogSource log, bool isServer)
        {
            _log = log;
            _isServer = isServer;
        }

        /// <summary>
        /// Only raises a flag; the send happens in a later Update once the 5-second cooldown allows
        /// it. Repeated calls before then merge into one send, and the last reason wins.
        /// </summary>
        public void RequestImmediateSend(string reason)
        {
            _immediateSendRequested = true;
            _immediateSendReason = reason;
        }

        /// <summary>
        /// Overwrites any earlier JSON for the same peer. The immediate upload is started after the
        /// lock is released, so parsing and building the request don't hold the cache lock.
        /// </summary>
        public void StoreClientStats(long peerId, string jsonData)
        {
            string? jsonForImmediateUpload = null;
            lock (_clientStatsCache)
            {
                // Update or add stats for this peer
                _clientStatsCache[peerId] = jsonData;
                // Track this peer ID
                _trackedPeerIds.Add(peerId);
                jsonForImmediateUpload = jsonData; // Store for immediate upload
                
                if (_isServer)
                {
                    _log.LogInfo($"[vhstatus] Stored stats for peer {peerId}");
                }
            }
            
            // Trigger immediate upload when client stats are received (server only)
            if (_isServer && jsonForImmediateUpload != null)
            {
                TryImmediateUploadFromClientStats(peerId, jsonForImmediateUpload);
            }
        }

        /// <summary>
        /// Meant to be called every frame. The order is token lookup, disconnect cleanup,
        /// heartbeat, immediate send, then periodic send. An immediate send also resets
        /// _lastSendTime, so both can't fire in one frame; an immediate send at t=100 pushes the
        /// next periodic send past t=160.
        /// </summary>
        public void Update(StatusCollector collector)
        {
            // Try to get server token once (server only)
            if (_isServer && !_tokenRequested)
            {
                // The flag is set whether or not a token was found, so this path makes exactly one
                // attempt.
                TryGetServerToken();
                _tokenRequested = true;
            }

            // Check for disconnected players and send their final stats (server only)
            if (_isServer)
            {
                // Runs every frame, so a peer's final stats go out soon after it stops being
                // ready.
                HandleDisconnectedPlayers();
            }

            // Send onoff status every 10 seconds (server only)
            if (_isServer && Time.time - _lastOnOffSendTime > OnOffInterval)
            {
                _lastOnOffSendTime = Time.time;
                SendOnOffStatus(collector);
            }

            // A request made during the cooldown stays pending and fires on the first frame after
            // the cooldown ends.
            if (_immediateSendRequested && (Time.time - _lastImmediateSendTime) > ImmediateSendCooldown)
            {
                _immediateSendRequested = false;
                _lastImmediateSendTime = Time.time;
                _lastSendTime = Time.time;

                if (_isServer)
                {
                    _log.LogInfo($"[vhstatus] Immediate stats send requested (server, reason={_immediateSendReason ?? "unknown"})");
                    SendServerAggregatedStats(collector);
                }
                else
                {
                    _log.LogInfo($"[vhstatus] Immediate stats send requested (client, reason={_immediateSendReason ?? "unknown"})");
                    SendClientStatsToServer(collector);
                }
            }

            if (Time.time - _lastSendTime > SendInterval)
            {
                _lastSendTime = Time.time;
                if (_isServer)
                {
                    SendServerAggregatedStats(collector);
                }
                else
                {
                    SendClientStatsToServer(collector);
                }
            }
        }

        /// <summary>
        /// Rate limit is per peer and counts from the last attempt: the time is stored before
        /// parsing, so a failed parse still blocks the next 5 seconds. Stats arriving at t=20, t=23
        /// and t=26 give uploads at 20 and 26 only.
        /// </summary>
        private void TryImmediateUploadFromClientStats(long peerId, string jsonData)
        {
            try
            {
                // Check if we recently uploaded for this client (rate limiting)
                float lastUpload;
                if (_lastImmediateUploadByPeer.TryGetValue(peerId, out lastUpload) &&
                    Time.time - lastUpload < ImmediateUploadCooldownPerPeer)
                {
                    // Skip - uploaded too recently for this client
                    return;
                }

                // Update last upload time for this client
                _lastImmediateUploadByPeer[peerId] = Time.time;

                // Get server token if not already available
                if (string.IsNullOrWhiteSpace(_serverToken))
                {
                    // Retries the reflection lookup here because the one attempt in Update may
                    // have run before a token was available.
                    TryGetServerToken();
                }

                // Parse the client stats
                PlayerStats? playerStats;
                try
                {
                    // A parse failure is logged and this upload dropped; the cached JSON stays for
                    // the periodic path.
                    playerStats = fastJSON.JSON.ToObject<PlayerStats>(jsonData);
                }
                catch (Exception ex)
                {
                    _log.LogError($"[vhstatus] Immediate upload: failed to parse client stats from peer {peerId}: {ex.Message}");
                    return;
                }

                if (playerStats == null)
                {
                    return;
                }

                // Get server stats
                ServerStats? serverStats = Plugin.Collector?.GetServerStats();
                
                // Create payload
                var payload = new StatusPayload
                {
                    Timestamp = DateTime.UtcNow.ToString("o"),
                    PlayerStats = playerStats,
                    ServerStats = serverStats
                };

                _log.LogInfo($"[vhstatus] Immediate API upload triggered by client stats (peer {peerId}, SteamID: {playerStats.SteamId})");

                // Send async (fire and forget)
                _ = SendPayloadAsync(payload);
            }
            catch (Exception ex)
            {
                _log.LogError($"[vhstatus] Immediate upload error: {ex.Message}");
            }
        }

        /// <summary>
        /// A tracked peer counts as disconnected when it is not among ready peers but still has
        /// cached JSON. A peer that is present but not IsReady is handled the same way.
        /// </summary>
        private void HandleDisconnectedPlayers()
        {
            try
            {
                // Get current connected peer IDs from ZNet
                var connectedPeerIds = new HashSet<long>();
                // With no ZNet instance the connected set stays empty, so every cached peer is
                // treated as disconnected.
                if (ZNet.instance != null)
                {
                    var peers = ZNet.instance.GetPeers();
                    if (peers != null)
                    {
                        foreach (var peer in peers)
                        {
                            if (peer != null && peer.IsReady())
                            {
                                connectedPeerIds.Add(peer.m_uid);
                            }
                        }
                    }
                }

                // Find peer IDs that are no longer connected (tracked and cached, but not connected)
                List<long> disconnectedPeerIds;
                // Copies the ids into a list under the lock so the sends and removals below don't
                // change _trackedPeerIds while it is being enumerated.
                lock (_clientStatsCache)
                {
                    disconnectedPeerIds = new List<long>();
                    foreach (var trackedPeerId in _trackedPeerIds)
                    {
                        if (!connectedPeerIds.Contains(trackedPeerId) && _clientStatsCache.ContainsKey(trackedPeerId))
                        {
                            disconnectedPeerIds.Add(trackedPeerId);
                        }
                    }
                }

                // Send final stats for disconnected players
                foreach (var peerId in disconnectedPeerIds)
                {
                    // Final sends must come before the removals below, because
                    // SendDisconnectingPlayerStats reads the peer's JSON from the cache.
                    SendDisconnectingPlayerStats(peerId);
                }

                // Remove disconnected players from cache and tracking
                foreach (var peerId in disconnectedPeerIds)
                {
                    // The lock is taken per peer; a StoreClientStats call arriving between the two
                    // loops could refresh an entry that is then removed.
                    lock (_clientStatsCache)
                    {
                        _clientStatsCache.Remove(peerId);
                        _trackedPeerIds.Remove(peerId);
                        if (_isServer)
                        {
                            _log.LogInfo($"[vhstatus] Removed disconnected peer {peerId} from cache");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError($"[vhstatus] Error handling disconnected players: {ex.Message}");
            }
        }

        /// <summary>
        /// Heartbeat for the on/off endpoint. The online list is built from cached JSON of ready
        /// peers that have a usable SteamId, while PlayerCount comes from ZNet, so the two can
        /// differ. For example, one ready peer whose stats haven't arrived yet counts in
        /// PlayerCount but not in the list.
        /// </summary>
        private void SendOnOffStatus(StatusCollector collector)
        {
            try
            {
                if (ZNet.instance == null)
                {
                    _log.LogDebug("[vhstatus] ZNet not available for onoff status");
                    return;
                }

                var serverStats = collector.GetServerStats();
                if (serverStats == null)
                {
                    _log.LogDebug("[vhstatus] No server stats for onoff status");
                    return;
                }

                // Build list of online players from cache
                var onlinePlayers = new List<OnlinePlayer>();
                // Peer enumeration and JSON parsing both run inside the cache lock, so
                // StoreClientStats waits until the list is built.
                lock (_clientStatsCache)
                {
                    // Get connected peer IDs
                    var connectedPeerIds = new HashSet<long>();
                    var peers = ZNet.instance.GetPeers();
                    if (peers != null)
                    {
                        foreach (var peer in peers)
                        {
                            if (peer != null && peer.IsReady())
                            {
                                connectedPeerIds.Add(peer.m_uid);
                            }
                        }
                    }

                    // Build player list from cache for connected peers
                    foreach (var kvp in _clientStatsCache)
                    {
                        if (connectedPeerIds.Contains(kvp.Key))
                        {
                            try
                            {
                                var playerStats = fastJSON.JSON.ToObject<PlayerStats>(kvp.Value);
                                // Same rule as the header check in SendPayloadAsync: an empty
                                // SteamId or "UNKNOWN" is skipped.
                                if (playerStats != null && !string.IsNullOrEmpty(playerStats.SteamId) && playerStats.SteamId != "UNKNOWN")
                                {
                                    onlinePlayers.Add(new OnlinePlayer
                                    {
                                        SteamId = playerStats.SteamId,
                                        PlayerName = playerStats.PlayerName ?? "Unknown"
                                    });
                                }
                            }
                            catch
                            {
                                // Skip invalid JSON
                            }
                        }
                    }
                }

                // Everything but PlayerCount and OnlinePlayers is copied from the collector's
                // ServerStats.
                var payload = new OnOffPayload
                {
                    ServerName = serverStats.ServerName,
                    WorldName = serverStats.WorldName,
                    PlayerCount = ZNet.instance.GetNrOfPlayers(),
                    OnlinePlayers = onlinePlayers,
                    DayNumber = serverStats.DayNumber,
                    TimeOfDay = serverStats.TimeOfDay,
                    IsPublic = serverStats.IsPublic,
                    Version = serverStats.Version
                };

                _ = SendOnOffPayloadAsync(payload);
            }
            catch (Exception ex)
            {
                _log.LogError($"[vhstatus] Error sending onoff status: {ex.Message}");
            }
        }

        /// <summary>
        /// Same post pattern as SendPayloadAsync, but it adds no X-Steam-ID header and logs no
        /// warning when the token is missing.
        /// </summary>
        private async Task SendOnOffPayloadAsync(OnOffPayload payload)
        {
            try
            {
                // UseExtensions off keeps fastJSON's type metadata out of the JSON;
                // SerializeNullValues writes null members as explicit nulls instead of leaving
                // them out.
                var settings = new fastJSON.JSONParameters
                {
                    UseExtensions = false,
                    SerializeNullValues = true,
                    DateTimeMilliseconds = false
                };

                var jsonPayload = fastJSON.JSON.ToJSON(payload, settings);
                _log.LogInfo($"[vhstatus] Uploading status update to {ApiOnOffUrl}");

                var request = new HttpRequestMessage(HttpMethod.Post, ApiOnOffUrl)
                {
                    Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json")
                };

                // Add token header if available
                if (!string.IsNullOrWhiteSpace(_serverToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _serverToken);
                }

                // ConfigureAwait(false) lets the continuation, including the logging below, run
                // off Unity's main thread.
                var response = await Client.SendAsync(request).ConfigureAwait(false);
                _log.LogInfo($"[vhstatus] API responded {(int)response.StatusCode}");

                // A non-success status is only logged with its body; the payload is not retried
                // and the next heartbeat replaces it.
                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _log.LogWarning($"[vhstatus] API error: {body}");
                }
            }
            catch (Exception ex)
            {
                _log.LogError($"[vhstatus] Failed to send onoff status: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads, parses and builds the payload while holding the cache lock. SendPayloadAsync
        /// serializes at once and returns at its first await, so the lock is not held during
        /// network I/O.
        /// </summary>
        private void SendDisconnectingPlayerStats(long peerId)
        {
            try
            {
                // Check if we have stats for this disconnecting player
                lock (_clientStatsCache)
                {
                    if (_clientStatsCache.TryGetValue(peerId, out string? jsonData))
                    {
                        try
                        {
                            var playerStats = fastJSON.JSON.ToObject<PlayerStats>(jsonData);
                            if (playerStats != null)
                            {
                                // Get server stats
                                ServerStats? serverStats = Plugin.Collector?.GetServerStats();
                                
                                // Create payload
                                var payload = new StatusPayload
                                {
                                    Timestamp = DateTime.UtcNow.ToString("o"),
                                    PlayerStats = playerStats,
                                    ServerStats = serverStats
                                };

                                // If parsing throws, the inner catch logs it; the caller still
                                // removes the peer, so those final stats are lost.
                                _log.LogInfo($"[vhstatus] Sending final stats for disconnecting player {peerId} (SteamID: {playerStats.SteamId})");
                                
                                // Send async (fire and forget)
                                _ = SendPayloadAsync(payload);
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.LogError($"[vhstatus] Failed to parse stats for disconnecting peer {peerId}: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError($"[vhstatus] Error sending disconnecting player stats: {ex.Message}");
            }
        }

        /// <summary>
        /// Finds the token provider by reflection through its assembly-qualified type name, so this
        /// plugin has no compile-time reference to it. It calls a public static GetServerToken and
        /// keeps the result only if it is a non-blank string. If the type or method is missing, the
        /// token is blank, or anything throws, _serverToken keeps its previous value and a warning
        /// or error is logged.
        /// </summary>
        private void TryGetServerToken()
        {
            try
            {
                // Get token from vhtoken mod using reflection
                var tokenProviderType = Type.GetType("VhToken.TokenProvider, vhtoken");
                if (tokenProviderType != null)
                {
                    var getServerTokenMethod = tokenProviderType.GetMethod("GetServerToken", 
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (getServerTokenMethod != null)
                    {
                        // The two-element array must match the target method's parameters; a count
                        // or type mismatch makes Invoke throw, which the catch below logs.
                        var parameters = new object[] { "", _log };
                        var token = getServerTokenMethod.Invoke(null, parameters) as string;
                        if (!string.IsNullOrWhiteSpace(token))
                        {
                            _serverToken = token;
                            return;
                        }
                    }
                }

                // No fallback
                _log.LogWarning("[vhstatus] Could not get server token from vhtoken mod. Please ensure vhtoken is installed and configured.");
            }
            catch (Exception ex)
            {
                _log.LogError($"[vhstatus] Error getting server token: {ex.Message}");
            }
        }

        /// <summary>
        /// Client half of the pipeline: serializes the collector's PlayerStats and routes it to the
        /// server peer's uid under "VhStatus_ClientStats", which must match the name the server
        /// registers for this RPC. Nothing is queued on failure, so a missed send waits for the
        /// next interval or request.
        /// </summary>
        private void SendClientStatsToServer(StatusCollector collector)
        {
            try
            {
                var playerStats = collector.GetPlayerStats();
                if (playerStats == null)
                {
                    _log.LogDebug("[vhstatus] Client: No player stats to send");
                    return;
                }

                // Same settings as the API posts, with DateTimeMilliseconds left at its default.
                var settings = new fastJSON.JSONParameters
                {
                    UseExtensions = false,
                    SerializeNullValues = true
                };

                string jsonData = fastJSON.JSON.ToJSON(playerStats, settings);
                _log.LogInfo($"[vhstatus] Sending stats to server");

                // Send via RPC to server
                if (ZRoutedRpc.instance != null && ZNet.instance != null)
                {
                    var serverPeer = ZNet.instance.GetServerPeer();
                    if (serverPeer != null)
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(serverPeer.m_uid, "VhStatus_ClientStats", jsonData);
                        _log.LogInfo($"[vhstatus] Stats sent to server");
                    }
                    else
                    {
                        _log.LogWarning("[vhstatus] Server peer not found");
                    }
                }
                else
                {
                    _log.LogWarning("[vhstatus] Cannot send to server - ZRoutedRpc or ZNet not available");
                }
            }
            catch (Exception ex)
            {
                _log.LogError($"[vhstatus] Error sending client stats to server: {ex.Message}");
            }
        }

        /// <summary>
        /// Skips when ZNet reports zero players. Otherwise it keeps only cached entries whose peer
        /// is ready and sends one POST per parsed player, each with the same ServerStats object and
        /// its own timestamp. Three cached peers with two ready gives two POSTs; an entry that
        /// fails to parse is logged and skipped.
        /// </summary>
        private void SendServerAggregatedStats(StatusCollector collector)
        {
            try
            {
                // Only aggregate and send stats for players that are currently connected
                if (ZNet.instance == null || ZNet.instance.GetNrOfPlayers() == 0)
                {
                    _log.LogDebug("[vhstatus] Server: No players online, skipping stats send");
                    return;
                }

                // Get list of currently connected peer IDs
                var connectedPeerIds = new HashSet<long>();
                var peers = ZNet.instance.GetPeers();
                if (peers != null)
                {
                    foreach (var peer in peers)
                    {
                        if (peer != null && peer.IsReady())
                        {
                            connectedPeerIds.Add(peer.m_uid);
                        }
                    }
                }

                // Get server stats
                ServerStats? serverStats = collector.GetServerStats();
                
                // Aggregate stats from all online clients from cache (only for connected peers)
                var allPlayerStats = new List<PlayerStats>();
                lock (_clientStatsCache)
                {
                    // Filter cache to only include currently connected peers
                    var onlineClientStats = _clientStatsCache
                        .Where(kvp => connectedPeerIds.Contains(kvp.Key))
                        .ToList();

                    _log.LogInfo($"[vhstatus] Server aggregating stats from {onlineClientStats.Count} online clients (cache size: {_clientStatsCache.Count})");
                    
                    foreach (var kvp in onlineClientStats)
                    {
                        try
                        {
                            var playerStats = fastJSON.JSON.ToObject<PlayerStats>(kvp.Value);
                            if (playerStats != null)
                            {
                                allPlayerStats.Add(playerStats);
                            }
                        }
                        catch (Exception ex)
                        {
                            _log.LogError($"[vhstatus] Failed to parse client stats from peer {kvp.Key}: {ex.Message}");
                        }
                    }
                }

                // Send individual payload for each player
                foreach (var playerStats in allPlayerStats)
                {
                    var payload = new StatusPayload
                    {
                        Timestamp = DateTime.UtcNow.ToString("o"),
                        PlayerStats = playerStats,
                        ServerStats = serverStats
                    };

                    _ = SendPayloadAsync(payload);
                }
            }
            catch (Exception ex)
            {
                _log.LogError($"[vhstatus] Error sending aggregated stats: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds one payload from this process's own collector, not from the client cache; it
        /// returns early only when both player and server stats are null.
        /// </summary>
        private void SendStats(StatusCollector collector)
        {
            try
            {
                var playerStats = collector.GetPlayerStats();
                var serverStats = collector.GetServerStats();

                if (playerStats == null && serverStats == null)
                {
                    _log.LogDebug("[vhstatus] No stats to send");
                    return;
                }

                if (playerStats != null)
                {
                    // Null-conditional counts print 0 when a list is null, e.g. after
                    // deserialization left one unset.
                    _log.LogDebug($"[vhstatus] PlayerStats collected: SteamID={playerStats.SteamId}, Inventory={playerStats.Inventory?.Count ?? 0}, Foods={playerStats.ActiveFoods?.Count ?? 0}, Effects={playerStats.StatusEffects?.Count ?? 0}");
                }

                var payload = new StatusPayload
                {
                    Timestamp = DateTime.UtcNow.ToString("o"),
                    PlayerStats = playerStats,
                    ServerStats = serverStats
                };

                _ = SendPayloadAsync(payload);
            }
            catch (Exception ex)
            {
                _log.LogError($"[vhstatus] Error sending stats: {ex.Message}");
            }
        }

        /// <summary>
        /// Shared upload path for every StatusPayload: it serializes, POSTs to ApiUrl, and adds a
        /// bearer token and an X-Steam-ID header when available. Every exception, including network
        /// failures and header validation errors, is caught and logged here, so fire-and-forget
        /// callers never see a faulted task.
        /// </summary>
        private async Task SendPayloadAsync(StatusPayload payload)
        {
            try
            {
                var settings = new fastJSON.JSONParameters
                {
                    UseExtensions = false,
                    SerializeNullValues = true,
                    DateTimeMilliseconds = false
                };
                
                string jsonPayload = fastJSON.JSON.ToJSON(payload, settings);
                _log.LogInfo($"[vhstatus] Uploading stats to {ApiUrl}");

                var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl)
                {
                    Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json")
                };

                // Add token header if available
                if (!string.IsNullOrWhiteSpace(_serverToken))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _serverToken);
                }
                else
                {
                    // Without a token the request still goes out; whether it is accepted depends
                    // on the API's response, which is logged below.
                    _log.LogWarning("[vhstatus] Sending without authentication - token not available");
                }

                // Add Steam ID header for client uploads (if PlayerStats with valid SteamId)
                if (payload.PlayerStats != null && 
                    !string.IsNullOrEmpty(payload.PlayerStats.SteamId) && 
                    payload.PlayerStats.SteamId != "UNKNOWN")
                {
                    // Headers.Add validates the value, and a value it rejects throws into the
                    // catch below, so that payload is not sent.
                    request.Headers.Add("X-Steam-ID", payload.PlayerStats.SteamId);
                }

                // Continuation runs off the main thread; only logging follows it, and no Unity
                // objects are touched.
                var response = await Client.SendAsync(request).ConfigureAwait(false);
                _log.LogInfo($"[vhstatus] API responded {(int)response.StatusCode}");

                if (!response.IsSuccessStatusCode)
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    _log.LogWarning($"[vhstatus] API error: {body}");
                }
            }
            catch (Exception ex)
            {
                _log.LogError($"[vhstatus] Failed to send stats: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Entry in OnOffPayload.OnlinePlayers, taken from a cached client's PlayerStats.
    /// </summary>
    public class OnlinePlayer
    {
        public string? SteamId { get; set; }
        public string? PlayerName { get; set; }
    }

    /// <summary>
    /// Body posted to the on/off endpoint; it is serialized with null members written out
    /// explicitly, like the stats payload.
    /// </summary>
    public class OnOffPayload
    {
        public string? ServerName { get; set; }
        public string? WorldName { get; set; }
        public int PlayerCount { get; set; }
        public List<OnlinePlayer>? OnlinePlayers { get; set; }
        public int DayNumber { get; set; }
        public float TimeOfDay { get; set; }
        public bool IsPublic { get; set; }
        public string? Version { get; set; }
    }
}
