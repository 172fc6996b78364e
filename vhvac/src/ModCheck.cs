/*
 * Runs the mod list exchange through Harmony patches on ZNet. On a client, OnNewConnection
 * registers the kick handler and sends the mod list; on the server it registers RPC_ModList, which
 * parks the decoded list in ReceivedMods under the connection's ZRpc. OnPeerInfo later takes that
 * entry out, lets admins pass when AdminBypass is set, runs CheckMods, and on a violation sends
 * the message through the kick RPC before disconnecting. A list that has not arrived by the time
 * peer info is handled counts as no list.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace vhvac;

/// <summary>
/// Mod-Prüfung: der Client schickt beim Verbindungsaufbau seine Mods mit ihren Datei-Hashes,
/// der Server prüft sie bei der Peer-Info gegen seine Einstellungen und trennt den Client bei einem Verstoß.
/// Ein Client ohne Liste hat kein vhvac.
/// </summary>
[HarmonyPatch]
public static class ModCheck
{
    /// <summary>
    /// Lists waiting for their peer info, keyed by connection; each entry leaves either in
    /// OnPeerInfo or in OnDisconnect.
    /// </summary>
    private static readonly Dictionary<ZRpc, List<ModInfo>> ReceivedMods = new();

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    [HarmonyPostfix]
    private static void OnNewConnection(ZNet __instance, ZNetPeer peer) {
        if (__instance.IsServer()) {
            peer.m_rpc.Register<ZPackage>("vhvac ModList", RPC_ModList);
            return;
        }

        peer.m_rpc.Register<string>("vhvac Kick", RPC_Kick);
        VhVacPlugin.EnsureModsCollected();
        // The package holds the count followed by one nested package per mod, which RPC_ModList
        // reads back in the same order.
        var pkg = new ZPackage();
        pkg.Write(VhVacPlugin.InstalledMods.Count);
        foreach (var mod in VhVacPlugin.InstalledMods.Values)
            pkg.Write(mod.ToZPackage());
        peer.m_rpc.Invoke("vhvac ModList", pkg);
        VhVacPlugin.VhLogger.LogInfo($"[VHVAC] {VhVacPlugin.InstalledMods.Count} Mods an den Server gesendet");
    }

    private static void RPC_ModList(ZRpc rpc, ZPackage pkg) {
        var clientMods = new List<ModInfo>();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
            clientMods.Add(ModInfo.FromZPackage(pkg.ReadPackage()));
        ReceivedMods[rpc] = clientMods;
    }

    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
    [HarmonyPostfix]
    private static void OnPeerInfo(ZNet __instance, ZRpc rpc) {
        var peer = __instance.GetPeer(rpc);
        if (!__instance.IsServer() || peer == null)
            return;

        // Remove both fetches and clears the entry, so it is gone whether the client then passes,
        // is bypassed or is kicked.
        bool received = ReceivedMods.Remove(rpc, out var clientMods);
        if (VhVacPlugin.AdminBypass.Value && __instance.IsAdmin(peer.m_socket.GetHostName())) {
            VhVacPlugin.VhLogger.LogInfo($"[VHVAC] Admin {peer.m_playerName} umgeht die Mod-Prüfung");
            return;
        }

        // A client without a list is rejected only when ForceExactMods is on, with the missing-mod
        // message naming this mod; otherwise it passes.
        string error = received ? CheckMods(clientMods, VhVacPlugin.InstalledMods)
            : VhVacPlugin.ForceExactMods.Value ? string.Format(VhVacPlugin.KickMessageMissingMod.Value, VhVacPlugin.ModName) : null;
        if (error == null) {
            VhVacPlugin.VhLogger.LogInfo($"[VHVAC] Mod-Prüfung bestanden: {peer.m_playerName}");
            return;
        }

        VhVacPlugin.VhLogger.LogWarning($"[VHVAC] Spieler {peer.m_playerName} wird getrennt: {error}");
        // The message is sent before Disconnect so that it still goes out over the open
        // connection.
        rpc.Invoke("vhvac Kick", error);
        __instance.Disconnect(peer);
    }

    [HarmonyPatch(typeof(ZNet), "Disconnect")]
    [HarmonyPrefix]
    private static void OnDisconnect(ZNetPeer peer) {
        // Runs before the disconnect and drops any list whose peer info never came.
        ReceivedMods.Remove(peer.m_rpc);
    }

    /// <summary>
    /// Client side: stores the server's message and counts the error on VhVacPlugin.
    /// </summary>
    private static void RPC_Kick(ZRpc rpc, string message) {
        VhVacPlugin.ConnectionError = message;
        VhVacPlugin.ErrorCount++;
        VhVacPlugin.VhLogger.LogError($"[VHVAC] Vom Server getrennt: {message}");
    }

    /// <summary>
    /// Prüft die Mods des Clients in der Reihenfolge Version, exakte Mods, erlaubte Mods, Datei-Hash.
    /// Gibt die Kick-Nachricht der ersten Verletzung zurück, oder null.
    /// </summary>
    public static string CheckMods(List<ModInfo> clientMods, Dictionary<string, ModInfo> serverMods) {
        if (VhVacPlugin.EnableVersionCheck.Value) {
            foreach (var mod in clientMods) {
                // Only mods the server also has are compared, so an unknown GUID passes this step.
                if (serverMods.TryGetValue(mod.GUID, out var serverMod) && serverMod.Version != mod.Version)
                    return string.Format(VhVacPlugin.KickMessageVersionMismatch.Value, mod.Name, mod.Version, serverMod.Version);
            }
        }

        if (VhVacPlugin.ForceExactMods.Value) {
            var missing = serverMods.Values.FirstOrDefault(s => clientMods.All(c => c.GUID != s.GUID));
            if (missing != null)
                return string.Format(VhVacPlugin.KickMessageMissingMod.Value, missing.Name);
            var extra = clientMods.FirstOrDefault(c => !serverMods.ContainsKey(c.GUID));
            if (extra != null)
                return string.Format(VhVacPlugin.KickMessageUnallowedMod.Value, extra.Name);
        }

        if (VhVacPlugin.EnableAllowedModsCheck.Value) {
            // Blanks are trimmed and empty entries dropped, so " a, ,b " yields a and b. An empty
            // result falls back to the server's own GUIDs.
            var allowed = VhVacPlugin.AllowedMods.Value.Split(',').Select(g => g.Trim()).Where(g => g.Length > 0).ToList();
            if (allowed.Count == 0)
                allowed = serverMods.Keys.ToList();
            var unallowed = clientMods.FirstOrDefault(c => !allowed.Contains(c.GUID));
            if (unallowed != null)
                return string.Format(VhVacPlugin.KickMessageUnallowedMod.Value, unallowed.Name);
        }

        // Hashes are compared only for GUIDs the server knows, and this message is returned
        // without any formatting.
        if (VhVacPlugin.EnableHashCheck.Value && clientMods.Any(c => serverMods.TryGetValue(c.GUID, out var s) && s.Hash != c.Hash))
            return VhVacPlugin.KickMessageHashMismatch.Value;

        return null;
    }
}
