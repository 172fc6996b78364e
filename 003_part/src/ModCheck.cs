using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace vhvac;

/// <summary>
/// Mod-Prüfung: der Client schickt nach dem Verbinden seinen Plugin-Hash und seine Mods,
/// der Server prüft sie gegen seine Einstellungen und trennt den Client bei einem Verstoß.
/// </summary>
[HarmonyPatch(typeof(Game), "Start")]
public static class ModCheck
{
    private static void Postfix() {
        if (ZRoutedRpc.instance == null || ZNet.instance == null)
            return;

        if (ZNet.instance.IsServer()) {
            ZRoutedRpc.instance.Register<string, ZPackage>("vhvac ModList", RPC_ModList);
            return;
        }

        ZRoutedRpc.instance.Register<string>("vhvac Kick", RPC_Kick);
        var server = ZNet.instance.GetServerPeer();
        if (server == null)
            return;

        VhVacPlugin.EnsureModsCollected();
        var pkg = new ZPackage();
        pkg.Write(VhVacPlugin.InstalledMods.Count);
        foreach (var mod in VhVacPlugin.InstalledMods.Values)
            pkg.Write(mod.ToZPackage());
        ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "vhvac ModList", VhVacPlugin.PluginsHash, pkg);
        VhVacPlugin.VhLogger.LogInfo($"[VHVAC] {VhVacPlugin.InstalledMods.Count} Mods an den Server gesendet");
    }

    private static void RPC_ModList(long sender, string pluginsHash, ZPackage pkg) {
        var peer = ZNet.instance.GetPeer(sender);
        if (peer == null)
            return;

        var clientMods = new List<ModInfo>();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
            clientMods.Add(ModInfo.FromZPackage(pkg.ReadPackage()));

        if (VhVacPlugin.AdminBypass.Value && ZNet.instance.IsAdmin(peer.m_socket.GetHostName())) {
            VhVacPlugin.VhLogger.LogInfo($"[VHVAC] Admin {peer.m_playerName} umgeht die Mod-Prüfung");
            return;
        }

        string error = CheckMods(pluginsHash, clientMods, VhVacPlugin.InstalledMods);
        if (error == null) {
            VhVacPlugin.VhLogger.LogInfo($"[VHVAC] Mod-Prüfung bestanden: {peer.m_playerName}");
            return;
        }

        VhVacPlugin.VhLogger.LogWarning($"[VHVAC] Spieler {peer.m_playerName} wird getrennt: {error}");
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, "vhvac Kick", error);
        ZNet.instance.Disconnect(peer);
    }

    private static void RPC_Kick(long sender, string message) {
        VhVacPlugin.ConnectionError = message;
        VhVacPlugin.ErrorCount++;
        VhVacPlugin.VhLogger.LogError($"[VHVAC] Vom Server getrennt: {message}");
    }

    /// <summary>
    /// Prüft die Mods des Clients in der Reihenfolge Version, exakte Mods, erlaubte Mods, Hash.
    /// Gibt die Kick-Nachricht der ersten Verletzung zurück, oder null.
    /// </summary>
    public static string CheckMods(string clientHash, List<ModInfo> clientMods, Dictionary<string, ModInfo> serverMods) {
        if (VhVacPlugin.EnableVersionCheck.Value) {
            foreach (var mod in clientMods) {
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
            var allowed = VhVacPlugin.AllowedMods.Value.Split(',').Select(g => g.Trim()).Where(g => g.Length > 0).ToList();
            if (allowed.Count == 0)
                allowed = serverMods.Keys.ToList();
            var unallowed = clientMods.FirstOrDefault(c => !allowed.Contains(c.GUID));
            if (unallowed != null)
                return string.Format(VhVacPlugin.KickMessageUnallowedMod.Value, unallowed.Name);
        }

        if (VhVacPlugin.EnableHashCheck.Value && clientHash != VhVacPlugin.PluginsHash)
            return VhVacPlugin.KickMessageHashMismatch.Value;

        return null;
    }
}
