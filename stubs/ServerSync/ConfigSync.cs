// Replacement for ServerSync (blaxxun's config-sync library, shipped beside a mod's DLL): the members the plugins call.
// When a client connects, the server sends the values of the added entries over the peer's RPC ("<name> ConfigSync"),
// and they replace the client's own (in memory: the client's file is left as it is).
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;

namespace ServerSync
{
    public class SyncedConfigEntry<T> { }

    public class ConfigSync
    {
        private static readonly List<ConfigSync> s_syncs = new List<ConfigSync>();
        private static Harmony s_harmony;

        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        /// <summary>
        /// Both versions are stored but never compared in this stub, unlike ServerSync, which
        /// checks them when a peer connects and refuses the connection on a mismatch.
        /// </summary>
        public string MinimumRequiredVersion;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigSync(string name)
        {
            Name = name;
            s_syncs.Add(this);
            if (s_harmony != null) return;
            s_harmony = new Harmony("org.bepinex.helpers.ServerSync");
            s_harmony.Patch(AccessTools.Method(typeof(ZNet), "OnNewConnection"), postfix: new HarmonyMethod(typeof(ConfigSync), nameof(OnNewConnection)));
        }

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            _entries.Add(configEntry);
            return new SyncedConfigEntry<T>();
        }

        /// <summary>
        /// A locking entry is synced like any other entry in this stub, unlike ServerSync, where
        /// its value decides whether the other synced entries are locked to the server's values.
        /// </summary>
        public SyncedConfigEntry<T> AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) => AddConfigEntry(lockingConfig);

        private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            foreach (var sync in s_syncs)
            {
                if (__instance.IsServer()) peer.m_rpc.Invoke(sync.Name + " ConfigSync", sync.Package());
                else peer.m_rpc.Register<ZPackage>(sync.Name + " ConfigSync", (rpc, pkg) => sync.Apply(pkg));
            }
        }

        private ZPackage Package()
        {
            var pkg = new ZPackage();
            pkg.Write(_entries.Count);
            foreach (var e in _entries)
            {
                pkg.Write(e.Definition.Section);
                pkg.Write(e.Definition.Key);
                pkg.Write(e.GetSerializedValue());
            }
            return pkg;
        }

        private void Apply(ZPackage pkg)
        {
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string section = pkg.ReadString(), key = pkg.ReadString(), value = pkg.ReadString();
                var entry = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                if (entry == null) continue;
                string old = entry.GetSerializedValue();
                bool save = entry.ConfigFile.SaveOnConfigSet;
                entry.ConfigFile.SaveOnConfigSet = false;
                entry.SetSerializedValue(value);
                entry.ConfigFile.SaveOnConfigSet = save;
                if (old != value) UnityEngine.Debug.Log($"[ServerSync] {section}.{key}: {old} -> {value} (from the server)");
            }
            UnityEngine.Debug.Log($"[ServerSync] {DisplayName ?? Name}: {count} settings received from the server");
        }
    }
}
