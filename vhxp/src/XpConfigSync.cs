/*
 * Pushes the server's XP and API settings to each connecting client over one RPC. On the server, a
 * Harmony postfix on ZNet's new-connection handler serializes every synced entry into a package
 * and invokes the RPC on the peer. On a client, the same postfix registers the handler that reads
 * the values back in the same order.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace VhXp
{
    /// <summary>
    /// The server's API and XP system settings replace a client's when it connects (never written to the client's file)
    /// </summary>
    [HarmonyPatch]
    public static class XpConfigSync
    {
        private const string RpcName = "vhxp ConfigSync";

        public static bool EnableApiSync => Plugin.EnableApiSync.Value;

        /// <summary>
        /// Write and read both walk this array, so its order is the wire format for both sides. A
        /// new array is built on each access.
        /// </summary>
        private static ConfigEntryBase[] SyncedEntries => new ConfigEntryBase[]
        {
            Plugin.EnableApiSync, Plugin.MaxLevel, Plugin.BaseXpForLevel, Plugin.XpMultiplierPerLevel, Plugin.XpRateMultiplier,
            Plugin.XpFromMonsterBase, Plugin.XpFromMonsterLevelMultiplier, Plugin.BossXpMultiplier, Plugin.LoseXpOnDeath,
            Plugin.XpLossPercentMin, Plugin.XpLossPercentMax
        };

        [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        [HarmonyPostfix]
        private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            if (!__instance.IsServer())
            {
                peer.m_rpc.Register<ZPackage>(RpcName, RPC_ConfigSync);
                return;
            }

            var pkg = new ZPackage();
            foreach (var entry in SyncedEntries)
                pkg.Write(entry.GetSerializedValue());
            peer.m_rpc.Invoke(RpcName, pkg);
        }

        private static void RPC_ConfigSync(ZRpc rpc, ZPackage pkg)
        {
            foreach (var entry in SyncedEntries)
            {
                // Saving is switched off around the set and then restored, so the received value
                // is kept only in memory.
                bool save = entry.ConfigFile.SaveOnConfigSet;
                entry.ConfigFile.SaveOnConfigSet = false;
                entry.SetSerializedValue(pkg.ReadString());
                entry.ConfigFile.SaveOnConfigSet = save;
            }
            Plugin.Log.LogInfo($"[vhxp] Received XP settings from server (EnableApiSync={Plugin.EnableApiSync.Value}, MaxLevel={Plugin.MaxLevel.Value}, XpRateMultiplier={Plugin.XpRateMultiplier.Value})");
        }
    }
}
