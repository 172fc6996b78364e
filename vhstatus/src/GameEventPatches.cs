/*
 * Turns game activity into outgoing events through a shared GameEventSender: player spawn, death,
 * join and leave, server start, global keys, and boss kills. The lifecycle patches run only on the
 * server and call SendEvent right away. Boss kills take a longer path. Each client records its own
 * player's hits on a boss, keyed by the boss's Unity instance id. When the boss dies, the client
 * packs its share into a routed RPC to the server, or hands it straight to the aggregation step if
 * it is itself the server. The server groups reports by boss key and sends one combined event
 * after a short delay.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using HarmonyLib;

namespace VhStatus
{
    /// <summary>
    /// Harmony patches for detecting game events from other players
    /// </summary>
    [HarmonyPatch]
    public static class GameEventPatches
    {
        /// <summary>
        /// Stays null until Initialize is called, and every event-sending handler returns early
        /// while it is null, so no lifecycle or aggregated boss event is sent before then.
        /// </summary>
        private static GameEventSender? _eventSender = null;
        
        // Track boss damage and participants
        private static Dictionary<int, Dictionary<string, BossDamageTracker>> _bossParticipants = new Dictionary<int, Dictionary<string, BossDamageTracker>>();
        
        // Track boss kills that need participant aggregation
        private static Dictionary<string, BossFightData> _pendingBossFights = new Dictionary<string, BossFightData>();
        
        // Track player-level participation timeout (2 minutes)
        private const float PARTICIPANT_TIMEOUT = 120f;
        
        // Wait time to collect all participants before sending event (seconds)
        private const float AGGREGATION_DELAY = 3.0f;

        // Character.m_lastHit, looked up via reflection
        private static FieldInfo? _lastHitField;

        /// <summary>
        /// Runs once, before the class is first used, so the reflection lookup for m_lastHit is
        /// paid a single time rather than on every boss death.
        /// </summary>
        static GameEventPatches()
        {
            // Instance and NonPublic are both needed because the field is a private instance
            // member of Character. If the lookup fails, the killing-blow fallback in
            // OnCharacterDeath reads null through the null-conditional call and is simply skipped.
            _lastHitField = typeof(Character).GetField("m_lastHit", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_lastHitField == null)
            {
                Plugin.Log?.LogWarning($"[vhstatus] Could not find m_lastHit field via reflection - Boss kill tracking may not work!");
                return;
            }
            
            Plugin.Log?.LogInfo($"[vhstatus] Found m_lastHit field - Boss kill tracking ready");
        }

        /// <summary>
        /// Track participation in boss fights
        /// </summary>
        private class BossDamageTracker
        {
            /// <summary>
            /// One tracker exists per player per boss instance, stored under the player id from
            /// GetPlayerSteamId inside the boss's entry in _bossParticipants.
            /// </summary>
            public string PlayerName { get; set; } = string.Empty;
            public string SteamId { get; set; } = string.Empty;
            public string? CharacterId { get; set; }
            /// <summary>
            /// Running sum of HitData.GetTotalDamage() over this player's hits. It is zero when the
            /// tracker was made by the killing-blow fallback without any tracked damage.
            /// </summary>
            public float TotalDamage { get; set; }
            public int HitCount { get; set; }
            /// <summary>
            /// Holds Unity's Time.time in seconds since startup, not a wall-clock timestamp.
            /// </summary>
            public float LastHitTime { get; set; }
        }

        /// <summary>
        /// Storage for completed boss fight data waiting for participant aggregation
        /// </summary>
        private class BossFightData
        {
            /// <summary>
            /// Also serves as the key in _pendingBossFights, so all reports naming the same boss
            /// key are merged into this one object until it is sent.
            /// </summary>
            public string BossKey { get; set; } = string.Empty;
            public string BossName { get; set; } = string.Empty;
            public string BossPrefabName { get; set; } = string.Empty;
            public Vector3 Position { get; set; }
            public string Biome { get; set; } = string.Empty;
            /// <summary>
            /// Starts as the first reporter's list and is replaced by the union with each later
            /// report's list in AddParticipantToFight.
            /// </summary>
            public string[] NearbyPlayers { get; set; } = Array.Empty<string>();
            public Dictionary<string, BossParticipant> Participants { get; set; } = new Dictionary<string, BossParticipant>();
            /// <summary>
            /// Time.time when the first report for this boss key arrived, which is the moment the
            /// delayed-send coroutine was started.
            /// </summary>
            public float ReceivedTime { get; set; }
            /// <summary>
            /// Checked and set by SendAggregatedBossKillEvent so a fight object can produce at most
            /// one outgoing event.
            /// </summary>
            public bool EventSent { get; set; }
        }

        /// <summary>
        /// Must run before the patched game methods fire for events to be emitted. It can be called
        /// again to swap the sender, since it only replaces the static reference.
        /// </summary>
        public static void Initialize(GameEventSender eventSender)
        {
            _eventSender = eventSender;
        }

        /// <summary>
        /// Player spawned (enters the world)
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        public static void OnPlayerSpawned(Player __instance)
        {
            // Postfix on Player.OnSpawned. The server check keeps clients, which also run this
            // patch, from reporting spawns a second time.
            if (_eventSender == null || !ZNet.instance.IsServer())
                return;
            
            try
            {
                // CreatePlayerInfo builds the player payload from the live Player object, so
                // health and stamina reflect the state right after spawning.
                string playerName = __instance.GetPlayerName();
                var playerInfo = GameEventSender.CreatePlayerInfo(__instance);
                
                _eventSender.SendEvent(
                    "PlayerSpawn",
                    $"Player has spawned: {playerName}",
                    playerInfo,
                    null
                );
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[vhstatus] Error in OnPlayerSpawned: {ex.Message}");
            }
        }

        /// <summary>
        /// Player died - Player.OnDeath has no parameters
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        [HarmonyPostfix]
        public static void OnPlayerDeath(Player __instance)
        {
            if (_eventSender == null || !ZNet.instance.IsServer())
                return;
            
            try
            {
                string playerName = __instance.GetPlayerName();
                var playerInfo = GameEventSender.CreatePlayerInfo(__instance);
                // Position and biome are read from the player's transform in this postfix, which
                // is where the character stands when OnDeath has run.
                Vector3 position = __instance.transform.position;
                
                var extraData = new
                {
                    position = new { x = position.x, y = position.y, z = position.z },
                    biome = GetBiome(__instance)
                };
                
                _eventSender.SendEvent(
                    "PlayerDeath",
                    $"Player has died: {playerName}",
                    playerInfo,
                    extraData
                );
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[vhstatus] Error in OnPlayerDeath: {ex.Message}");
            }
        }

        /// <summary>
        /// Player joined (sends peer info)
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
        [HarmonyPostfix]
        public static void OnPeerInfo(ZNet __instance, ZRpc rpc, ZPackage pkg)
        {
            if (_eventSender == null || !__instance.IsServer())
                return;
            
            try
            {
                // The peer is matched by comparing its ZRpc connection object with the one the RPC
                // arrived on. If no peer in the current list uses that connection, nothing is
                // sent.
                var peer = __instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
                if (peer == null)
                    return;
                
                string playerName = peer.m_playerName;
                // A peer whose name is still null or empty produces no PlayerJoin event.
                if (string.IsNullOrEmpty(playerName))
                    return;
                
                // Use actual peer identifier (host name)
                string peerHostName = peer.m_socket.GetHostName();
                // No character exists yet at peer-info time, so health, max health and stamina are
                // sent as zero. The socket host name fills both Id and SteamId.
                var playerInfo = new EventPlayerInfo
                {
                    Id = peerHostName,
                    SteamId = peerHostName,
                    Name = playerName,
                    Health = 0,
                    MaxHealth = 0,
                    Stamina = 0
                };

                _eventSender.SendEvent(
                    "PlayerJoin",
                    $"Player joined: {playerName}",
                    playerInfo,
                    null
                );
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[vhstatus] Error in OnPeerInfo: {ex.Message}");
            }
        }

        /// <summary>
        /// Player left
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "RPC_Disconnect")]
        [HarmonyPrefix]
        public static void OnPlayerDisconnect(ZNet __instance, ZRpc rpc)
        {
            // As a prefix, this runs before the original RPC_Disconnect body, so the peer lookup
            // below sees the peer list as it was before the disconnect is handled.
            if (_eventSender == null || !__instance.IsServer())
                return;
            
            try
            {
                // Same connection match as OnPeerInfo. An unknown connection sends nothing, but
                // unlike OnPeerInfo an empty player name is not filtered here.
                var peer = __instance.GetPeers().FirstOrDefault(p => p.m_rpc == rpc);
                if (peer == null)
                    return;
                
                string playerName = peer.m_playerName;
                // Use actual peer identifier (host name)
                string peerHostName = peer.m_socket.GetHostName();
                var playerInfo = new EventPlayerInfo
                {
                    Id = peerHostName,
                    SteamId = peerHostName,
                    Name = playerName,
                    Health = 0,
                    MaxHealth = 0,
                    Stamina = 0
                };

                _eventSender.SendEvent(
                    "PlayerLeave",
                    $"Player left: {playerName}",
                    playerInfo,
                    null
                );
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[vhstatus] Error in OnPlayerDisconnect: {ex.Message}");
            }
        }

        /// <summary>
        /// Track when player leaves (fallback for peer disconnect)
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        [HarmonyPrefix]
        public static void OnZNetDestroy(ZNet __instance)
        {
            // Runs as a prefix when the server's ZNet object is destroyed and reports every peer
            // still in the list as leaving, so each connected player gets a PlayerLeave event once
            // the network layer shuts down.
            if (_eventSender == null || !__instance.IsServer())
                return;
            
            try
            {
                // One PlayerLeave is sent per peer. An exception on any peer stops the loop and is
                // logged once, so peers after it in the list get no event.
                foreach (var peer in __instance.GetPeers())
                {
                    string playerName = peer.m_playerName;
                    // Use actual peer identifier (host name)
                    string peerHostName = peer.m_socket.GetHostName();
                    var playerInfo = new EventPlayerInfo
                    {
                        Id = peerHostName,
                        SteamId = peerHostName,
                        Name = playerName,
                        Health = 0,
                        MaxHealth = 0,
                        Stamina = 0
                    };

                    _eventSender.SendEvent(
                        "PlayerLeave",
                        $"Player left: {playerName}",
                        playerInfo,
                        null
                    );
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[vhstatus] Error in OnZNetDestroy: {ex.Message}");
            }
        }

        /// <summary>
        /// Boss defeated - detect via GlobalKey
        /// </summary>
        [HarmonyPatch(typeof(ZoneSystem), "SetGlobalKey", new[] { typeof(string) })]
        [HarmonyPostfix]
        public static void OnGlobalKeyAdded(string name)
        {
            // Postfix on the single-string overload of ZoneSystem.SetGlobalKey, gated to the
            // server so only one process reports the key.
            if (_eventSender == null || !ZNet.instance.IsServer())
                return;
            
            try
            {
                // Check for boss defeat keys
                if (IsBossKey(name))
                {
                    // For example, "defeated_bonemass" yields a BossDefeated event named
                    // "Bonemass", followed by the GlobalKeyAdded event below. A boss key therefore
                    // produces two events in that order.
                    string bossName = GetBossNameFromKey(name);
                    Plugin.Log?.LogWarning($"[vhstatus] GlobalKey added: {name} ({bossName})");
                    Plugin.Log?.LogWarning($"[vhstatus] Sending BossDefeated event");
                    _eventSender.SendEvent(
                        "BossDefeated",
                        $"Boss defeated: {bossName}",
                        null,
                        new { bossKey = name, bossName }
                    );
                }
                
                // Sent for every key, boss-related or not, after any BossDefeated event.
                _eventSender.SendEvent(
                    "GlobalKeyAdded",
                    $"Global key added: {name}",
                    null,
                    new { key = name }
                );
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[vhstatus] Error in OnGlobalKeyAdded: {ex.Message}");
            }
        }

        /// <summary>
        /// Track damage dealt to bosses
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPostfix]
        public static void OnCharacterDamage(Character __instance, HitData hit)
        {
            try
            {
                // Without a local player there is nobody whose hits this client records, so
                // dedicated servers skip tracking entirely.
                if (Player.m_localPlayer == null)
                    return;
                
                if (__instance == null || hit == null)
                    return;
                
                // Only track boss damage
                if (!IsBossCharacter(__instance))
                    return;
                
                // Only track damage from local player
                var attacker = hit.GetAttacker();
                // Damage with no attacker, such as environment or unattributed hits, is ignored.
                if (attacker == null)
                    return;
                
                var attackerPlayer = attacker as Player;
                if (attackerPlayer == null)
                    return;
                
                // Each client records only its own player's hits. The other players' shares reach
                // the server as separate RPC reports from their own clients.
                if (attackerPlayer != Player.m_localPlayer)
                    return;
                
                // The Unity instance id tells apart two living copies of the same boss prefab. It
                // is only meaningful within this process, which is why it never leaves the client.
                int bossInstanceId = __instance.GetInstanceID();
                // The formatted id doubles as the tracker key. If it comes back as "Unknown", all
                // hits land under that key.
                string playerSteamId = GetPlayerSteamId(attackerPlayer);
                string playerName = attackerPlayer.GetPlayerName();
                string playerCharId = GetPlayerCharacterId(attackerPlayer);
                float damage = hit.GetTotalDamage();
                
                Plugin.Log?.LogWarning($"[vhstatus] ===== BOSS HIT =====");
                Plugin.Log?.LogWarning($"[vhstatus] Boss: {__instance.name}");
                Plugin.Log?.LogWarning($"[vhstatus] Attacker: {playerName} ({playerSteamId})");
                Plugin.Log?.LogWarning($"[vhstatus] Damage: {damage:F1}");
                
                // The inner dictionary for a boss is created on its first tracked hit and removed
                // in OnCharacterDeath when the boss dies.
                if (!_bossParticipants.ContainsKey(bossInstanceId))
                {
                    _bossParticipants[bossInstanceId] = new Dictionary<string, BossDamageTracker>();
                }
                
                var participants = _bossParticipants[bossInstanceId];
                
                // For a repeat hit, damage and count are accumulated and the time and name
                // refreshed. CharacterId keeps the value captured on the first hit. For example,
                // hits of 12.5 and 7.5 give TotalDamage 20 and HitCount 2.
                if (participants.ContainsKey(playerSteamId))
                {
                    participants[playerSteamId].TotalDamage += damage;
                    participants[playerSteamId].HitCount++;
                    participants[playerSteamId].LastHitTime = Time.time;
                    participants[playerSteamId].PlayerName = playerName;
                }
                else
                {
                    // The first hit from this player on this boss instance creates the tracker
                    // with HitCount 1.
                    participants[playerSteamId] = new BossDamageTracker
                    {
                        PlayerName = playerName,
                        SteamId = playerSteamId,
                        CharacterId = playerCharId,
                        TotalDamage = damage,
                        HitCount = 1,
                        LastHitTime = Time.time
                    };
                }
                
                Plugin.Log?.LogWarning($"[vhstatus] Total participants for {__instance.name}: {participants.Count}");
                Plugin.Log?.LogWarning($"[vhstatus] Your stats: {participants[playerSteamId].TotalDamage:F1} damage, {participants[playerSteamId].HitCount} hits");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[vhstatus] Error in OnCharacterDamage: {ex.Message}");
            }
        }

        /// <summary>
        /// Track character death to detect boss kills
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPostfix]
        public static void OnCharacterDeath(Character __instance)
        {
            // Unlike the lifecycle patches, this has no server check. It runs on any process with
            // a local player, including a listen-server host.
            try
            {
                if (__instance == null)
                    return;
                
                // Check if this is a boss
                if (!IsBossCharacter(__instance))
                    return;
                
                Plugin.Log?.LogWarning($"[vhstatus] BOSS DEATH DETECTED (Client): {__instance.name}");
                
                // CLIENT-SIDE LIMITATION: Player.m_localPlayer is only available on the CLIENT who has a character in the world.
                // On dedicated servers, there is NO local player, so this code won't execute there.
                // This means boss kill events will ONLY be sent if a player client is in the world when the boss dies.
                // This is a fundamental limitation of running mods on dedicated Valheim servers.
                if (Player.m_localPlayer == null)
                {
                    // Returning here leaves any trackers for this boss instance in
                    // _bossParticipants. On a dedicated server, though, OnCharacterDamage never
                    // adds any, because it needs a local player too.
                    Plugin.Log?.LogWarning($"[vhstatus] No local player - this is a dedicated server, skipping client-side detection");
                    return;
                }
                
                // This must be the same instance id OnCharacterDamage used, so the tracker for
                // this boss is found.
                int bossInstanceId = __instance.GetInstanceID();
                string bossDisplayName = GetBossDisplayName(__instance);
                // This key becomes the server-side fight key. Kills of bosses with the same key
                // reported within the aggregation window are merged into one event.
                string bossKey = GetBossKeyFromCharacter(__instance);
                Vector3 position = __instance.transform.position;
                string biome = GetBiomeAtPosition(position);
                
                // Check if we participated
                BossDamageTracker participantData = null;
                // participantData stays null if no hits were tracked for this boss, or if the
                // local player's id is not among the trackers.
                if (_bossParticipants.TryGetValue(bossInstanceId, out var participants))
                {
                    // The id is recomputed for the lookup and must format the same way as in
                    // OnCharacterDamage, or the local tracker would not be found.
                    string localPlayerId = GetPlayerSteamId(Player.m_localPlayer);
                    participants.TryGetValue(localPlayerId, out participantData);
                    
                    Plugin.Log?.LogWarning($"[vhstatus] Found {participants.Count} participants who dealt damage");
                    foreach (var participant in participants.Values)
                    {
                        Plugin.Log?.LogWarning($"[vhstatus]   - {participant.PlayerName}: {participant.TotalDamage:F1} damage, {participant.HitCount} hits");
                    }
                }
                
                // Fallback: Falls keine Participation gefunden wurde, prüfe den m_lastHit
                if (participantData == null)
                {
                    // m_lastHit is read by reflection. The result is null if the field was not
                    // found at startup or if it holds no HitData.
                    var lastHit = _lastHitField?.GetValue(__instance) as HitData;
                    if (lastHit != null)
                    {
                        // A killing blow counts only when it came from the local player. A kill by
                        // another player or a creature leaves participantData null here.
                        var killer = lastHit.GetAttacker() as Player;
                        if (killer != null && killer == Player.m_localPlayer)
                        {
                            // Wir waren der Killer, aber kein kontinuierlicher Schaden wurde getrackt (oder reset)
                            Plugin.Log?.LogWarning($"[vhstatus] No damage tracked but got killing blow - sending anyway");
                            // A tracker built only from the killing blow reports zero damage and
                            // one hit. On the server it then counts toward the participant list
                            // but not toward the damage ranking.
                            participantData = new BossDamageTracker
                            {
                                PlayerName = killer.GetPlayerName(),
                                SteamId = GetPlayerSteamId(killer),
                                CharacterId = GetPlayerCharacterId(killer),
                                TotalDamage = 0f,
                                HitCount = 1,
                                LastHitTime = Time.time
                            };
                        }
                    }
                }
                
                // Only send event if we participated
                if (participantData == null)
                {
                    // Clearing the boss's trackers even when nothing is sent keeps stale entries
                    // from piling up for bosses this player never hit.
                    Plugin.Log?.LogInfo($"[vhstatus] We did not participate in this boss kill");
                    _bossParticipants.Remove(bossInstanceId);
                    return;
                }
                
                // We participated! Send the event
                Plugin.Log?.LogWarning($"[vhstatus] ========== LOCAL PLAYER PARTICIPATED IN BOSS KILL ==========");
                Plugin.Log?.LogWarning($"[vhstatus] Boss: {bossDisplayName} ({bossKey})");
                Plugin.Log?.LogWarning($"[vhstatus] Our contribution: {participantData.TotalDamage:F1} damage, {participantData.HitCount} hits");
                Plugin.Log?.LogWarning($"[vhstatus] Position: X={position.x:F1}, Y={position.y:F1}, Z={position.z:F1}");
                Plugin.Log?.LogWarning($"[vhstatus] Biome: {biome}");
                
                // Get nearby players
                string[] nearbyPlayers = GetNearbyPlayerNames(position, 100f);
                Plugin.Log?.LogWarning($"[vhstatus] Nearby players ({nearbyPlayers.Length}): {string.Join(", ", nearbyPlayers)}");
                
                // Send to server via RPC
                SendBossKillToServer(__instance, Player.m_localPlayer, bossDisplayName, bossKey, position, biome, nearbyPlayers, participantData);
                
                // Removal happens after the send call, on both the RPC path and the direct server
                // path, so each boss instance is reported at most once per death.
                _bossParticipants.Remove(bossInstanceId);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[vhstatus] Error in OnCharacterDeath: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Send boss kill data to server via RPC or process locally if we are server
        /// </summary>
        private static void SendBossKillToServer(Character boss, Player killer, string bossName, string bossKey, Vector3 position, 
            string biome, string[] nearbyPlayers, BossDamageTracker participation)
        {
            // A listen-server host skips the network and feeds the aggregation directly. Any other
            // client needs a server peer to send the routed RPC to.
            try
            {
                // If we ARE the server (host/single player), process directly
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    Plugin.Log?.LogWarning($"[vhstatus] We are the server - processing boss kill directly");
                    ProcessBossKillOnServer(boss, killer, bossName, bossKey, position, biome, nearbyPlayers, participation);
                    return;
                }
                
                // Otherwise send RPC to server
                Plugin.Log?.LogWarning($"[vhstatus] Sending boss kill RPC to server...");
                
                // Get server peer
                var serverPeer = ZNet.instance?.GetServerPeer();
                // Without a server peer, the report is dropped and only a warning is logged.
                if (serverPeer == null)
                {
                    Plugin.Log?.LogWarning($"[vhstatus] No server peer found - cannot send RPC");
                    return;
                }
                
                // The write order here is the wire format. OnBossKillRPC reads the same fields in
                // exactly this order, so any change must be made in both places. A null
                // CharacterId goes out as an empty string, and the nearby names are written as a
                // count followed by that many strings.
                var package = new ZPackage();
                package.Write(bossName);
                package.Write(bossKey);
                package.Write(boss.name);
                package.Write(position.x);
                package.Write(position.y);
                package.Write(position.z);
                package.Write(biome);
                package.Write(participation.PlayerName);
                package.Write(participation.SteamId);
                package.Write(participation.CharacterId ?? "");
                package.Write(participation.TotalDamage);
                package.Write(participation.HitCount);
                package.Write(nearbyPlayers.Length);
                // Each name is written after the count, matching the loop in OnBossKillRPC that
                // reads nearbyCount strings back.
                foreach (var player in nearbyPlayers)
                {
                    package.Write(player);
                }
                
                // Send via ZRoutedRpc
                ZRoutedRpc.instance?.InvokeRoutedRPC(serverPeer.m_uid, "VhStatus_BossKill", package);
                
                Plugin.Log?.LogWarning($"[vhstatus] Boss kill RPC sent to server");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[vhstatus] Error sending boss kill RPC: {ex.Message}");
            }
        }

        /// <summary>
        /// Register RPC methods on server (called from ZNet.Awake)
        /// </summary>
        public static void RegisterServerRPCs()
        {
            // Without a routed-RPC instance nothing is registered, and boss-kill RPCs arriving
            // later have no handler in this process.
            if (ZRoutedRpc.instance == null)
            {
                Plugin.Log?.LogWarning($"[vhstatus] ZRoutedRpc.instance is null - cannot register RPC");
                return;
            }
            
            // The name "VhStatus_BossKill" must match the one used in InvokeRoutedRPC in
            // SendBossKillToServer. Registration happens on clients as well as the server because
            // OnZNetAwake starts it unconditionally.
            ZRoutedRpc.instance.Register<ZPackage>("VhStatus_BossKill", OnBossKillRPC);
            Plugin.Log?.LogWarning($"[vhstatus] Registered VhStatus_BossKill RPC handler");
        }
        
        /// <summary>
        /// Handle boss kill RPC from client
        /// </summary>
        private static void OnBossKillRPC(long sender, ZPackage package)
        {
            // Any read that runs past the end of the package, or any mismatch in layout, throws.
            // The catch then logs the error, and the report is discarded without touching the
            // pending fights.
            try
            {
                Plugin.Log?.LogWarning($"[vhstatus] Received boss kill RPC from peer {sender}");
                
                // Read data from package
                string bossName = package.ReadString();
                // The fields are read back in the exact order SendBossKillToServer wrote them:
                // boss name, boss key, prefab name, x, y, z, biome, participant name, id,
                // character id, damage, hits, nearby count, then the names.
                string bossKey = package.ReadString();
                string bossPrefab = package.ReadString();
                float posX = package.ReadSingle();
                float posY = package.ReadSingle();
                float posZ = package.ReadSingle();
                string biome = package.ReadString();
                string participantName = package.ReadString();
                string participantSteamId = package.ReadString();
                string participantCharId = package.ReadString();
                float participantDamage = package.ReadSingle();
                int participantHits = package.ReadInt();
                int nearbyCount = package.ReadInt();
                // The array is sized from the sender's count, so exactly that many strings are
                // read next.
                var nearbyPlayers = new string[nearbyCount];
                for (int i = 0; i < nearbyCount; i++)
                {
                    nearbyPlayers[i] = package.ReadString();
                }
                
                // The position is rebuilt from the three floats, which were sent separately
                // because ZPackage is written field by field here.
                Vector3 position = new Vector3(posX, posY, posZ);
                
                Plugin.Log?.LogWarning($"[vhstatus] RPC Data: Boss={bossName}, Participant={participantName}, Damage={participantDamage:F1}, Hits={participantHits}, SteamId={participantSteamId}");
                
                // Create participant entry
                var participant = new BossParticipant
                {
                    SteamId = participantSteamId,
                    Name = participantName,
                    CharacterId = string.IsNullOrEmpty(participantCharId) ? null : participantCharId,
                    DamageDealt = participantDamage,
                    HitCount = participantHits,
                    LastHitTime = DateTime.UtcNow
                };
                
                // Add or update boss fight
                AddParticipantToFight(bossKey, bossName, bossPrefab, position, biome, participant, nearbyPlayers);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[vhstatus] Error processing boss kill RPC: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Add participant to boss fight and start aggregation timer if needed
        /// </summary>
        private static void AddParticipantToFight(string bossKey, string bossName, string bossPrefab, 
            Vector3 position, string biome, BossParticipant participant, string[] nearbyPlayers)
        {
            // Fights are keyed by boss key alone. Two kills of bosses sharing a key while one
            // fight is pending are therefore treated as one fight.
            string fightKey = bossKey;
            
            Plugin.Log?.LogWarning($"[vhstatus] Adding participant to fight: {fightKey}");
            
            // Create or get fight data
            if (!_pendingBossFights.ContainsKey(fightKey))
            {
                // The first report for a key sets the boss name, prefab, position and biome. Later
                // reports for the same key only add participants and nearby names.
                _pendingBossFights[fightKey] = new BossFightData
                {
                    BossKey = bossKey,
                    BossName = bossName,
                    BossPrefabName = bossPrefab,
                    Position = position,
                    Biome = biome,
                    NearbyPlayers = nearbyPlayers,
                    Participants = new Dictionary<string, BossParticipant>(),
                    ReceivedTime = Time.time,
                    EventSent = false
                };
                
                Plugin.Log?.LogWarning($"[vhstatus] Created new boss fight aggregation for {bossName}");
                
                // Start coroutine to send event after delay
                if (ZNet.instance != null)
                {
                    // The delayed send is started only when the fight entry is created, so each
                    // pending fight has exactly one coroutine. It is hosted on ZNet.instance, so
                    // it does not run if that object is missing.
                    ZNet.instance.StartCoroutine(SendAggregatedBossKillEvent(fightKey));
                }
            }
            
            // This is the entry just created, or the one already pending for the key. In both
            // cases the new participant is merged below, so a fight always holds at least one
            // participant.
            var fightData = _pendingBossFights[fightKey];
            
            // Add or update participant
            if (fightData.Participants.ContainsKey(participant.SteamId))
            {
                // Update existing participant (take highest damage)
                var existing = fightData.Participants[participant.SteamId];
                // A repeated report from the same player id replaces the stored one only when its
                // damage is strictly higher. For example, a stored 50 against a new 40 keeps 50,
                // and a new 60 replaces it.
                if (participant.DamageDealt > existing.DamageDealt)
                {
                    fightData.Participants[participant.SteamId] = participant;
                }
                Plugin.Log?.LogWarning($"[vhstatus] Updated participant {participant.Name}: {participant.DamageDealt:F1} damage");
            }
            else
            {
                // New participant
                fightData.Participants[participant.SteamId] = participant;
                Plugin.Log?.LogWarning($"[vhstatus] Added new participant {participant.Name}: {participant.DamageDealt:F1} damage");
            }
            
            // Merge nearby players (keep unique list)
            var allNearby = new HashSet<string>(fightData.NearbyPlayers);
            foreach (var player in nearbyPlayers)
                allNearby.Add(player);
            // The merged list is the union of all reports for this fight, with duplicate names
            // removed by the HashSet. Its order follows the set's enumeration, not the order of
            // arrival.
            fightData.NearbyPlayers = allNearby.ToArray();
            
            Plugin.Log?.LogWarning($"[vhstatus] Fight {fightKey} now has {fightData.Participants.Count} participants");
        }
        
        /// <summary>
        /// Wait for aggregation period then send event
        /// </summary>
        private static IEnumerator SendAggregatedBossKillEvent(string fightKey)
        {
            // Runs as a Unity coroutine. Reports arriving during the wait are added to the same
            // fight object that is read after it.
            Plugin.Log?.LogWarning($"[vhstatus] Waiting {AGGREGATION_DELAY}s to collect all participants for {fightKey}...");
            
            // AGGREGATION_DELAY is 3 seconds of scaled game time. A report that arrives after the
            // entry below has been removed creates a fresh entry with its own timer and event.
            yield return new WaitForSeconds(AGGREGATION_DELAY);
            
            // Get fight data
            if (!_pendingBossFights.TryGetValue(fightKey, out var fightData))
            {
                Plugin.Log?.LogWarning($"[vhstatus] Fight data not found for {fightKey}");
                yield break;
            }
            
            // Guards against sending the same fight object twice, in case the entry is still
            // present when this check runs.
            if (fightData.EventSent)
            {
                Plugin.Log?.LogWarning($"[vhstatus] Event already sent for {fightKey}");
                yield break;
            }
            
            // The flag is set before sending, so the fight is marked as handled even if
            // SendAggregatedEvent returns early because the sender is null.
            fightData.EventSent = true;
            
            // Send aggregated event
            SendAggregatedEvent(fightData);
            
            // Cleanup
            _pendingBossFights.Remove(fightKey);
        }
        
        /// <summary>
        /// Send aggregated boss kill event to API
        /// </summary>
        private static void SendAggregatedEvent(BossFightData fightData)
        {
            // With no sender, the event is lost. The caller still removes the fight from the
            // pending list afterward.
            if (_eventSender == null)
            {
                Plugin.Log?.LogError($"[vhstatus] EventSender is null - cannot send boss kill event");
                return;
            }
            
            // A snapshot of the participants at send time. This array is also what goes into the
            // BossKillInfo payload.
            var participantsArray = fightData.Participants.Values.ToArray();
            // Used only for the logged percentages. For example, participants with 300 and 100
            // damage give a total of 400, logged as 75% and 25%.
            float totalDamage = participantsArray.Sum(p => p.DamageDealt);
            
            Plugin.Log?.LogWarning($"[vhstatus] ========== SENDING AGGREGATED BOSS KILL EVENT ==========");
            Plugin.Log?.LogWarning($"[vhstatus] Boss: {fightData.BossName} ({fightData.BossKey})");
            Plugin.Log?.LogWarning($"[vhstatus] Total Participants: {participantsArray.Length}");
            Plugin.Log?.LogWarning($"[vhstatus] Total Damage Dealt: {totalDamage:F1}");
            
            // Log each participant
            foreach (var p in participantsArray.OrderByDescending(p => p.DamageDealt))
            {
                // A zero total, such as a fight made only of killing-blow fallback entries, logs
                // 0% instead of dividing by zero.
                float pct = (totalDamage > 0) ? (p.DamageDealt / totalDamage * 100f) : 0f;
                Plugin.Log?.LogWarning($"[vhstatus]   - {p.Name} ({p.SteamId}): {p.DamageDealt:F1} damage ({pct:F1}%), {p.HitCount} hits");
            }
            
            // Determine killer (player with highest damage)
            var topPlayer = participantsArray.OrderByDescending(p => p.DamageDealt).FirstOrDefault();
            
            // The reported killer is the participant with the most damage, not necessarily the one
            // who landed the final hit. For example, 300 and 100 damage make the 300-damage player
            // the killer.
            var bossKillInfo = new BossKillInfo
            {
                BossKey = fightData.BossKey,
                BossName = fightData.BossName,
                BossPrefabName = fightData.BossPrefabName,
                PositionX = fightData.Position.x,
                PositionY = fightData.Position.y,
                PositionZ = fightData.Position.z,
                Biome = fightData.Biome,
                KillerSteamId = topPlayer?.SteamId,
                KillerName = topPlayer?.Name,
                KillerCharacterId = topPlayer?.CharacterId,
                NearbyPlayers = fightData.NearbyPlayers,
                Participants = participantsArray
            };
            
            string participantNames = string.Join(", ", participantsArray.Select(p => p.Name));
            // One participant gives a singular message with that player's name. Two or more list
            // every participant name, comma-separated, in the dictionary's order.
            string message = participantsArray.Length == 1 
                ? $"Player {topPlayer?.Name} killed boss: {fightData.BossName}" 
                : $"Players {participantNames} killed boss: {fightData.BossName}";
            
            Plugin.Log?.LogWarning($"[vhstatus] Sending BossKilledByPlayer event to API...");
            // The player payload uses the character id when present and falls back to the player
            // id, for both Id and CharacterId. Health fields are zero because the payload is built
            // from the report, not from a live character.
            _eventSender.SendEvent(
                "BossKilledByPlayer",
                message,
                topPlayer != null ? new EventPlayerInfo
                {
                    Id = topPlayer.CharacterId ?? topPlayer.SteamId,
                    CharacterId = topPlayer.CharacterId ?? topPlayer.SteamId,
                    SteamId = topPlayer.SteamId,
                    Name = topPlayer.Name,
                    Health = 0,
                    MaxHealth = 0,
                    Stamina = 0
                } : null,
                bossKillInfo
            );
            
            Plugin.Log?.LogWarning($"[vhstatus] ========== BOSS KILL EVENT SENT ==========");
        }
        
        /// <summary>
        /// Process boss kill directly on server (for host/single player)
        /// </summary>
        private static void ProcessBossKillOnServer(Character boss, Player killer, string bossName, string bossKey, Vector3 position, 
            string biome, string[] nearbyPlayers, BossDamageTracker participation)
        {
            // Create participant entry
            var participant = new BossParticipant
            {
                SteamId = participation.SteamId,
                Name = participation.PlayerName,
                CharacterId = participation.CharacterId,
                DamageDealt = participation.TotalDamage,
                HitCount = participation.HitCount,
                LastHitTime = DateTime.UtcNow
            };
            
            // Add to fight aggregation
            AddParticipantToFight(bossKey, bossName, boss.name, position, biome, participant, nearbyPlayers);
        }

        /// <summary>
        /// Server started - Register RPC methods with delayed initialization
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        [HarmonyPostfix]
        public static void OnZNetAwake(ZNet __instance)
        {
            // Postfix on ZNet.Awake. It runs on clients and the server alike, but only the server
            // goes on to send ServerStart.
            try
            {
                // Logged before the registration coroutine starts, so the log shows whether this
                // process is acting as server.
                Plugin.Log?.LogWarning($"[vhstatus] ZNet.Awake called - IsServer: {__instance.IsServer()}");
                
                // Start coroutine to register RPCs after delay (ZRoutedRpc needs time to initialize)
                __instance.StartCoroutine(RegisterRPCDelayed());
                
                // Clients still get the RPC registration started above. Only the ServerStart event
                // is limited to the server.
                if (!__instance.IsServer())
                    return;
                
                // If Initialize has not yet run when ZNet wakes, ServerStart is skipped for this
                // start and not sent later.
                if (_eventSender == null)
                {
                    Plugin.Log?.LogWarning($"[vhstatus] EventSender is null - skipping server start event");
                    return;
                }
                
                // The world name is the only field in the ServerStart payload.
                string worldName = __instance.GetWorldName();
                _eventSender.SendEvent(
                    "ServerStart",
                    $"Server started: {worldName}",
                    null,
                    new { worldName }
                );
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[vhstatus] Error in OnZNetAwake: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Register RPCs after delay to ensure ZRoutedRpc is initialized
        /// </summary>
        private static IEnumerator RegisterRPCDelayed()
        {
            // Wait one frame for ZRoutedRpc to initialize
            yield return null;
            
            // Waiting one frame through yield return null gives ZRoutedRpc the chance to be
            // created before registration. If it is still null, RegisterServerRPCs logs a warning
            // and returns.
            try
            {
                // Exceptions are caught here because an exception in a coroutine would otherwise
                // stop it with no log entry from this plugin.
                RegisterServerRPCs();
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[vhstatus] Error registering RPCs: {ex.Message}");
            }
        }

        // Helper methods

        private static string GetBiome(Player player)
        {
            // Any failure in the heightmap lookup, like a missing heightmap, yields "Unknown"
            // instead of an exception.
            try
            {
                // FindHeightmap locates the terrain chunk under the player's position. The biome
                // is then sampled at that same position.
                var heightmap = Heightmap.FindHeightmap(player.transform.position);
                if (heightmap != null)
                {
                    // The enum value is converted with ToString, so the payload carries the
                    // biome's enum name.
                    var biome = heightmap.GetBiome(player.transform.position, 0.02f, false);
                    return biome.ToString();
                }
            }
            catch { }
            
            // Reached when no heightmap covers the position, for example in an area whose terrain
            // is not loaded, or after an exception.
            return "Unknown";
        }

        /// <summary>
        /// Same lookup as GetBiome but for an arbitrary position, used for the boss's death
        /// location.
        /// </summary>
        private static string GetBiomeAtPosition(Vector3 position)
        {
            try
            {
                // Returns the same "Unknown" fallback as GetBiome when no heightmap is found or
                // the lookup throws.
                var heightmap = Heightmap.FindHeightmap(position);
                if (heightmap != null)
                {
                    var biome = heightmap.GetBiome(position, 0.02f, false);
                    return biome.ToString();
                }
            }
            catch { }
            
            // Reached when no heightmap covers the position or an exception was swallowed.
            return "Unknown";
        }
        
        /// <summary>
        /// Matching is a case-insensitive substring test on the GameObject name, so instantiated
        /// names with a "(Clone)" suffix still match. For example, "Eikthyr(Clone)" becomes
        /// "eikthyr(clone)" and is treated as a boss. Any other character whose name contains one
        /// of these fragments matches too.
        /// </summary>
        private static bool IsBossCharacter(Character character)
        {
            if (character == null)
                return false;
            
            // Lowercasing before the substring tests makes the match ignore case, since Contains
            // here is case-sensitive.
            string name = character.name.ToLower();
            
            // Check for boss characters (prefab names)
            return name.Contains("eikthyr") ||
                   name.Contains("gdking") ||
                   name.Contains("elder") ||
                   name.Contains("bonemass") ||
                   name.Contains("dragon") ||
                   name.Contains("moder") ||
                   name.Contains("goblinking") ||
                   name.Contains("yagluth") ||
                   name.Contains("seekerqueen") ||
                   name.Contains("queen");
        }
        
        /// <summary>
        /// The checks run top to bottom and the first match wins. For example, "Dragon(Clone)"
        /// returns "Moder". Names matching none of them fall back to the character's m_name field.
        /// </summary>
        private static string GetBossDisplayName(Character character)
        {
            if (character == null)
                return "Unknown Boss";
            
            // Lowercased the same way as in IsBossCharacter, so any name that passed that test
            // finds a display name here.
            string name = character.name.ToLower();
            
            if (name.Contains("eikthyr")) return "Eikthyr";
            if (name.Contains("gdking") || name.Contains("elder")) return "The Elder";
            if (name.Contains("bonemass")) return "Bonemass";
            if (name.Contains("dragon") || name.Contains("moder")) return "Moder";
            if (name.Contains("goblinking") || name.Contains("yagluth")) return "Yagluth";
            if (name.Contains("seekerqueen") || name.Contains("queen")) return "The Queen";
            
            // Reached only for names none of the fragments above match, in which case the raw
            // m_name is returned.
            return character.m_name;
        }
        
        /// <summary>
        /// Mirrors GetBossDisplayName fragment by fragment and returns the global-key style name
        /// for the boss. These names are the ones GetBossNameFromKey maps back to display names.
        /// </summary>
        private static string GetBossKeyFromCharacter(Character character)
        {
            if (character == null)
                return "unknown";
            
            string name = character.name.ToLower();
            
            // Same first-match order as GetBossDisplayName, so a name maps to the key matching its
            // display name. For example, "gdking" gives "defeated_gdking" and "The Elder".
            if (name.Contains("eikthyr")) return "defeated_eikthyr";
            if (name.Contains("gdking") || name.Contains("elder")) return "defeated_gdking";
            if (name.Contains("bonemass")) return "defeated_bonemass";
            if (name.Contains("dragon") || name.Contains("moder")) return "defeated_dragon";
            if (name.Contains("goblinking") || name.Contains("yagluth")) return "defeated_goblinking";
            if (name.Contains("seekerqueen") || name.Contains("queen")) return "defeated_queen";
            
            // Unmatched names all share this key, so on the server their reports would fall into
            // the same pending fight.
            return "unknown_boss";
        }
        
        /// <summary>
        /// The distance test is inclusive, so a player exactly radius units away counts. Only
        /// players known to this process are considered, and any exception returns an empty list
        /// instead of a partial one.
        /// </summary>
        private static string[] GetNearbyPlayerNames(Vector3 position, float radius)
        {
            try
            {
                // This is the set of Player objects present in this process, so a client only sees
                // players whose characters are loaded near it.
                var players = Player.GetAllPlayers();
                var nearbyNames = new List<string>();
                
                foreach (var player in players)
                {
                    if (player == null)
                        continue;
                    
                    float distance = Vector3.Distance(position, player.transform.position);
                    if (distance <= radius)
                    {
                        nearbyNames.Add(player.GetPlayerName());
                    }
                }
                
                return nearbyNames.ToArray();
            }
            catch
            {
                // An exception anywhere in the loop discards the names gathered so far.
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Get player's Steam ID with multiple fallback methods
        /// </summary>
        private static string GetPlayerSteamId(Player player)
        {
            // Sources are tried in order and the first usable one wins: the platform user info and
            // then ZNet's UID for the local player, then the owning peer's character id and then
            // its host name for others. Every result goes through FormatPlayerId. If all fail, the
            // result is "Unknown".
            try
            {
                // For local player
                if (player == Player.m_localPlayer)
                {
                    // Method 1: UserInfo.GetLocalUser
                    try
                    {
                        // A failure here is logged only at debug level and falls through to the
                        // ZNet UID.
                        var localUser = UserInfo.GetLocalUser();
                        if (localUser != null)
                        {
                            // The user id goes through FormatPlayerId, so a purely numeric value
                            // gets the "Steam_" prefix.
                            string userId = localUser.UserId.ToString();
                            Plugin.Log?.LogInfo($"[vhstatus] Got Steam ID from UserInfo: {userId}");
                            return FormatPlayerId(userId);
                        }
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log?.LogDebug($"[vhstatus] Could not get UserInfo: {ex.Message}");
                    }
                    
                    // Method 2: ZNet.GetUID() for local player
                    long uid = ZNet.GetUID();
                    // A UID of zero is treated as unavailable. The local player then falls through
                    // to the peer lookup meant for other players.
                    if (uid != 0)
                    {
                        Plugin.Log?.LogInfo($"[vhstatus] Got Steam ID from ZNet.GetUID(): {uid}");
                        return FormatPlayerId(uid.ToString());
                    }
                }
                
                // For other players (multiplayer)
                var owner = player.GetOwner();
                // The peer is found through the network owner of the player's object. On a host,
                // the host's own character may have no matching peer, leading to "Unknown".
                var peer = ZNet.instance?.GetPeer(owner);
                // Without a peer, neither the character-id nor the host-name source is available,
                // and the method returns "Unknown".
                if (peer != null)
                {
                    // Method 3: Peer m_characterID.UserID (Steam ID)
                    if (peer.m_characterID.UserID != 0)
                    {
                        Plugin.Log?.LogInfo($"[vhstatus] Got Steam ID from peer.m_characterID.UserID: {peer.m_characterID.UserID}");
                        return FormatPlayerId(peer.m_characterID.UserID.ToString());
                    }
                    
                    // Method 4: Peer host name (fallback)
                    string hostName = peer.m_socket?.GetHostName();
                    // The null-conditional call yields null for a missing socket, so the host name
                    // is used only when it is non-empty.
                    if (!string.IsNullOrEmpty(hostName))
                    {
                        Plugin.Log?.LogInfo($"[vhstatus] Got ID from peer.GetHostName(): {hostName}");
                        return FormatPlayerId(hostName);
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"[vhstatus] Error getting Steam ID: {ex.Message}");
            }
            
            // "Unknown" is returned when every source failed or an exception occurred.
            // FormatPlayerId also returns "Unknown" for null or empty input.
            return "Unknown";
        }
        
        /// <summary>
        /// Format player ID to match API expectations (Steam_ prefix for numeric IDs, Xbox_ prefix otherwise)
        /// </summary>
        internal static string FormatPlayerId(string playerId)
        {
            // Null or empty input returns "Unknown" unchanged, so that value never gets a prefix.
            if (string.IsNullOrEmpty(playerId))
                return "Unknown";
            
            // Remove any existing prefix
            playerId = playerId.Replace("Steam_", "").Replace("Xbox_", "");
            
            // API expects Steam_XXXXXX format for numeric Steam IDs (17 digits)
            // Check if it's a numeric Steam ID
            if (Regex.IsMatch(playerId, @"^\d+$"))
            {
                // Any all-digit value gets the Steam prefix, whatever its length. For example,
                // "12345" and "Steam_12345" both become "Steam_12345", because existing prefixes
                // were stripped first.
                return $"Steam_{playerId}";
            }
            
            // All other formats get the Xbox_ prefix unless they already start with Xbox
            if (!playerId.StartsWith("Xbox"))
            {
                // Non-numeric values get the Xbox prefix. For example, "abc" and "Xbox_abc" both
                // become "Xbox_abc".
                return $"Xbox_{playerId}";
            }
            
            // Reached only for values that still begin with "Xbox" after both prefixes were
            // removed, such as "XboxPlayer", which is returned as is.
            return playerId;
        }
        
        /// <summary>
        /// Get Character ID (for tracking who dealt damage to boss)
        /// </summary>
        private static string? GetPlayerCharacterId(Player player)
        {
            // The id is built from the player's ZDO identifier. It returns null when the
            // identifier is ZDOID.None or when reading it throws.
            try
            {
                // Character ID comes from the player's ZDO
                var zdoid = player.GetZDOID();
                // ZDOID.None means the player has no network object yet, and the result is null.
                if (zdoid != ZDOID.None)
                {
                    // Joins both parts with an underscore. For example, UserID 42 and ID 7 give
                    // "42_7".
                    return $"{zdoid.UserID}_{zdoid.ID}";
                }
            }
            catch { }
            
            // A null character id goes out over the RPC as an empty string and is turned back into
            // null on the server.
            return null;
        }

        /// <summary>
        /// Any key containing "defeated_" or "boss_" anywhere counts as a boss key. For example,
        /// "defeated_troll_x" qualifies as well as the six named keys.
        /// </summary>
        private static bool IsBossKey(string key)
        {
            // The substring tests are checked first, and every listed exact key already contains
            // "defeated_".
            return key.Contains("defeated_") || 
                   key.Contains("boss_") ||
                   key == "defeated_eikthyr" ||
                   key == "defeated_gdking" ||
                   key == "defeated_bonemass" ||
                   key == "defeated_dragon" ||
                   key == "defeated_goblinking" ||
                   key == "defeated_queen";
        }

        /// <summary>
        /// The six known keys map to fixed names. Any other key drops "defeated_" and turns
        /// underscores into spaces. For example, "defeated_stone_golem" becomes "stone golem" and
        /// "boss_x" becomes "boss x".
        /// </summary>
        private static string GetBossNameFromKey(string key)
        {
            // The switch compares exact strings, so a key differing only in case takes the
            // fallback arm.
            return key switch
            {
                "defeated_eikthyr" => "Eikthyr",
                "defeated_gdking" => "The Elder",
                "defeated_bonemass" => "Bonemass",
                "defeated_dragon" => "Moder",
                "defeated_goblinking" => "Yagluth",
                "defeated_queen" => "The Queen",
                _ => key.Replace("defeated_", "").Replace("_", " ")
            };
        }
    }
}
