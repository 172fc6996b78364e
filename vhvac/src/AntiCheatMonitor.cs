/*
 * Keeps a server-side record for each connected player, keyed by the network peer UID. A Harmony
 * postfix on ZNet.RPC_CharacterID adds the record, and a prefix on ZNet.RPC_Disconnect removes it.
 * Both patches return at once when the ZNet instance is not the server, so clients never fill the
 * dictionary. The static dictionary is the only state the two patches share.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace vhvac;

/// <summary>
/// Verfolgt die auf dem Server verbundenen Spieler.
/// </summary>
public static class AntiCheatMonitor
{
    private static readonly Dictionary<long, PlayerStats> PlayerTracking = new();

    public static void RegisterPlayer(long playerId) {
        // A record is added only when the ID is absent, so a repeated character ID RPC for the
        // same UID keeps the existing stats, such as ViolationCount, instead of resetting them.
        if (!PlayerTracking.ContainsKey(playerId)) {
            PlayerTracking[playerId] = new PlayerStats {
                PlayerId = playerId,
                LastPosition = Vector3.zero,
                LastCheckTime = Time.time,
                ViolationCount = 0
            };
        }
    }

    public static void UnregisterPlayer(long playerId) {
        // Dictionary.Remove returns false for an unknown ID, so a disconnect from a peer that was
        // never registered does nothing.
        PlayerTracking.Remove(playerId);
    }

    public class PlayerStats
    {
        public long PlayerId { get; set; }
        public Vector3 LastPosition { get; set; }
        public float LastCheckTime { get; set; }
        public int ViolationCount { get; set; }
    }
}

[HarmonyPatch(typeof(ZNet), "RPC_CharacterID")]
public static class PlayerConnectionMonitor
{
    private static void Postfix(ZNet __instance, ZRpc rpc, ZDOID characterID) {
        if (!__instance.IsServer())
            return;

        var peer = __instance.GetPeer(rpc);
        if (peer != null) {
            VhVacPlugin.VhLogger.LogDebug($"[VHVAC] Spieler verbunden: {peer.m_playerName} (UID: {peer.m_uid})");
            AntiCheatMonitor.RegisterPlayer(peer.m_uid);
        }
    }
}

[HarmonyPatch(typeof(ZNet), "RPC_Disconnect")]
public static class PlayerDisconnectMonitor
{
    /// <summary>
    /// As a prefix this runs before the original method, so the peer is looked up before that
    /// method handles the disconnect.
    /// </summary>
    private static void Prefix(ZNet __instance, ZRpc rpc) {
        if (!__instance.IsServer())
            return;

        var peer = __instance.GetPeer(rpc);
        if (peer != null) {
            VhVacPlugin.VhLogger.LogDebug($"[VHVAC] Spieler getrennt: {peer.m_playerName}");
            AntiCheatMonitor.UnregisterPlayer(peer.m_uid);
        }
    }
}
