// Stand-in for Valheim's world classes (assembly_valheim): Game, PlayerProfile, ZoneSystem, EnvMan, Heightmap, ObjectDB,
// UserInfo and Splatform's PlatformUserID. Plain state plus the behaviour the plugins patch or call.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_userID;
        public PlatformUserID(string userID) { m_userID = userID; }
        public override string ToString() => m_userID ?? string.Empty;
    }
}

public class UserInfo
{
    public static UserInfo s_localUser = new UserInfo();
    public string Name = string.Empty;
    public Splatform.PlatformUserID UserId;

    public static UserInfo GetLocalUser() => s_localUser;
}

public enum PlayerStatType
{
    Deaths, CraftsOrUpgrades, Builds, Jumps, Cheats, EnemyHits, EnemyKills, EnemyKillsLastHits, PlayerHits, PlayerKills,
    HitsTakenEnemies, ItemsPickedUp, Crafts, Upgrades, PortalsUsed, DistanceTraveled, DistanceWalk, DistanceRun,
    DistanceSail, DistanceAir, TimeInBase, TimeOutOfBase, Sleep, ItemStandUses, ArmorStandUses, TreeChops, Tree,
    Mines, Pickaxes, ArrowsShot, Count
}

public class PlayerProfile
{
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public float this[PlayerStatType type]
        {
            get => m_stats.TryGetValue(type, out var v) ? v : 0f;
            set => m_stats[type] = value;
        }
    }

    /// <summary>Where the game keeps its character saves (the saves folder beside the BepInEx folder).</summary>
    public static string m_saveDir = "saves";

    public string m_playerName;
    public long m_playerID;
    public PlayerStats m_playerStats = new PlayerStats();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Vector3? m_deathPoint;
    public Vector3? m_logoutPoint;

    public PlayerProfile(string name)
    {
        m_playerName = name;
        m_playerID = Math.Abs((long)name.GetHashCode()) + 1;
        Load();
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IncrementStat(PlayerStatType stat, float amount = 1f) => m_playerStats[stat] += amount;

    /// <summary>
    /// Fixed to false, so GetCustomSpawnPoint's zero is never used; the game's profile reports the
    /// spawn point a bed set.
    /// </summary>
    public bool HaveCustomSpawnPoint() => false;
    public Vector3 GetCustomSpawnPoint() => Vector3.zero;
    public bool HaveLogoutPoint() => m_logoutPoint.HasValue;
    public Vector3 GetLogoutPoint() => m_logoutPoint ?? Vector3.zero;
    public bool HaveDeathPoint() => m_deathPoint.HasValue;
    public Vector3 GetDeathPoint() => m_deathPoint ?? Vector3.zero;

    private string FilePath => Path.Combine(m_saveDir, m_playerName + ".fch.txt");

    /// <summary>Saves the character's custom data, one "key TAB base64(value)" a line, and its stats, one "stat=value" a line.</summary>
    public void SavePlayerToDisk(Player player)
    {
        m_customData = new Dictionary<string, string>(player.m_customData);
        m_logoutPoint = player.transform.position;
        Directory.CreateDirectory(m_saveDir);
        File.WriteAllLines(FilePath, m_customData.Select(kv => kv.Key + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(kv.Value)))
            .Concat(m_playerStats.m_stats.Select(kv => kv.Key + "=" + kv.Value.ToString(CultureInfo.InvariantCulture))));
    }

    private void Load()
    {
        if (!File.Exists(FilePath)) return;
        var lines = File.ReadAllLines(FilePath);
        foreach (var line in lines.Where(l => l.Contains('\t')))
        {
            var parts = line.Split('\t');
            m_customData[parts[0]] = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
        }
        foreach (var stat in lines.Where(l => !l.Contains('\t')).Select(l => l.Split('=')).Where(p => p.Length == 2))
            m_playerStats[(PlayerStatType)Enum.Parse(typeof(PlayerStatType), stat[0])] = float.Parse(stat[1], CultureInfo.InvariantCulture);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile;
    public bool m_shuttingDown;

    public void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(ZNet.m_playerName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => UnityEngine.Debug.Log("Game started");

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    /// <summary>The local player enters the world: created, its saved custom data loaded, its character id sent.</summary>
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var go = new GameObject("Player(Clone)");
        go.transform.position = spawnPoint;
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform);
        visual.AddComponent<SkinnedMeshRenderer>();
        var player = go.AddComponent<Player>();
        player.m_name = m_playerProfile.GetName();
        player.m_playerName = m_playerProfile.GetName();
        player.m_playerID = m_playerProfile.GetPlayerID();
        player.m_customData = new Dictionary<string, string>(m_playerProfile.m_customData);
        Player.m_localPlayer = player;
        ZNet.instance?.SetCharacterID(player.GetZDOID());
        player.OnSpawned();
        return player;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        if (m_shuttingDown) return;
        m_shuttingDown = true;
        if (Player.m_localPlayer)
        {
            m_playerProfile.SavePlayerToDisk(Player.m_localPlayer);
            UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            Player.m_localPlayer = null;
        }
        ZNet.instance?.Shutdown();
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public HashSet<string> m_globalKeys = new HashSet<string>();

    public void Awake() => instance = this;

    /// <summary>
    /// Adds the key in this process only; the game's SetGlobalKey sends it to the server by a
    /// routed RPC, and the server spreads it to the clients.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());

    public List<string> GetGlobalKeys() => m_globalKeys.ToList();
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public float m_smoothDayFraction;

    public void Awake() => instance = this;
    /// <summary>
    /// Counts from Time.time, the time since this process started, so every launch starts at day 1;
    /// the game counts days from the world's network time.
    /// </summary>
    public void Update() => m_smoothDayFraction = Time.time % m_dayLengthSec / m_dayLengthSec;
    public int GetDay() => (int)(Time.time / m_dayLengthSec) + 1;
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    private static Heightmap s_heightmap;

    /// <summary>The world's biomes as rings around the centre.</summary>
    public static Biome FindBiome(Vector3 point)
    {
        // Height is ignored and only the x-z distance from the centre picks the ring, so Ocean,
        // Mountain, AshLands and DeepNorth never come back; (1500, 80, 0) gives BlackForest.
        float d = new Vector3(point.x, 0f, point.z).magnitude;
        return d < 1000f ? Biome.Meadows : d < 2000f ? Biome.BlackForest : d < 3000f ? Biome.Swamp : d < 5000f ? Biome.Plains : Biome.Mistlands;
    }

    /// <summary>
    /// One shared object for every point and never null; the game's lookup gives the heightmap
    /// loaded under that point, or null where there is none.
    /// </summary>
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmap ?? (s_heightmap = new GameObject("Heightmap").AddComponent<Heightmap>());

    /// <summary>
    /// oceanLevel and waterAlwaysOcean are ignored.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => FindBiome(point);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public void Awake() => instance = this;

    /// <summary>The item prefab of that name; the stand-in makes any name an item, its type told by its name.</summary>
    public GameObject GetItemPrefab(string name)
    {
        var prefab = m_items.FirstOrDefault(i => i.name == name);
        if (prefab != null) return prefab;
        prefab = new GameObject(name);
        var drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = name;
        drop.m_itemData.m_shared.m_itemType = TypeOf(name);
        drop.m_itemData.m_dropPrefab = prefab;
        m_items.Add(prefab);
        return prefab;
    }

    /// <summary>
    /// Bow and torch names come back as OneHandedWeapon here, whereas the game has separate Bow and
    /// Torch item types.
    /// </summary>
    private static ItemDrop.ItemData.ItemType TypeOf(string name)
    {
        if (name.StartsWith("Shield")) return ItemDrop.ItemData.ItemType.Shield;
        if (name.StartsWith("Helmet")) return ItemDrop.ItemData.ItemType.Helmet;
        if (name.StartsWith("Armor") && name.EndsWith("Chest")) return ItemDrop.ItemData.ItemType.Chest;
        if (name.StartsWith("Armor") && name.EndsWith("Legs")) return ItemDrop.ItemData.ItemType.Legs;
        if (name.StartsWith("Cape")) return ItemDrop.ItemData.ItemType.Shoulder;
        if (name.StartsWith("Belt") || name == "Wishbone" || name == "Demister") return ItemDrop.ItemData.ItemType.Utility;
        if (new[] { "Axe", "Sword", "Mace", "Club", "Knife", "Spear", "Pickaxe", "Hammer", "Torch", "Atgeir", "Bow" }.Any(name.StartsWith))
            return ItemDrop.ItemData.ItemType.OneHandedWeapon;
        return ItemDrop.ItemData.ItemType.Material;
    }
}

public static class ZDOMan
{
    public static long GetSessionID() => ZNet.GetUID();
}

/// <summary>The game's console: commands by name; a typed line runs the command its first word names.</summary>
public class Terminal : MonoBehaviour
{
    public class ConsoleEventArgs
    {
        public string FullLine;
        public string[] Args;
        public ConsoleEventArgs(string line) { FullLine = line; Args = line.Split(' '); }
    }

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            commands[Command] = this;
        }
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>
    /// Empty body: no built-in commands are registered, whereas the game's InitTerminal creates its
    /// console commands.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal() { }

    public static void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text.Trim());
        if (commands.TryGetValue(args.Args[0].ToLowerInvariant(), out var command)) command.action(args);
        else UnityEngine.Debug.Log("Unknown command: " + args.Args[0]);
    }
}
