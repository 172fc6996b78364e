// Stand-in for the game's executable (valheim.exe / valheim_server) with BepInEx's chainloader in it: sets Paths, loads
// every plugin DLL of the plugins folder in GUID order, then runs the game: the world, the local player, the loopback
// network and the frame loop (Time.time = real seconds since start), driven by commands on standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    private static readonly string[] Bosses = { "Eikthyr", "gd_king", "Bonemass", "Dragon", "GoblinKing", "SeekerQueen", "Fader" };
    private static readonly Dictionary<string, Character> Creatures = new Dictionary<string, Character>();
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static float _waitUntil;
    private static bool _quit;
    private static bool _joined;

    public static int Main(string[] args)
    {
        var opt = new Dictionary<string, string>();
        for (int i = 0; i < args.Length; i++)
            opt[args[i].TrimStart('-')] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";

        string bepinex = Path.GetFullPath(opt.GetValueOrDefault("bepinex", "BepInEx"));
        Paths.BepInExRootPath = bepinex;
        Paths.ConfigPath = Path.Combine(bepinex, "config");
        Paths.CachePath = Path.Combine(bepinex, "cache");
        Paths.PluginPath = Path.GetFullPath(opt.GetValueOrDefault("plugins", Path.Combine(bepinex, "plugins")));
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.CachePath);
        PlayerProfile.m_saveDir = Path.Combine(Path.GetDirectoryName(bepinex), "saves");

        bool batch = opt.ContainsKey("batchmode");
        Application.isBatchMode = batch;
        SystemInfo.graphicsDeviceType = batch ? UnityEngine.Rendering.GraphicsDeviceType.Null : UnityEngine.Rendering.GraphicsDeviceType.Vulkan;
        string name = opt.GetValueOrDefault("name", "Player");
        string userId = opt.GetValueOrDefault("userid", "76561198000000001");
        UserInfo.s_localUser = new UserInfo { Name = name, UserId = new Splatform.PlatformUserID(userId) };
        ZNet.m_playerName = name;
        ZNet.m_localHostName = userId;
        ZNet.m_worldName = opt.GetValueOrDefault("world", "Dedicated");
        if (opt.TryGetValue("connect", out var connect))
        {
            ZNet.m_isServer = false;
            ZNet.m_serverHost = connect.Split(':')[0];
            ZNet.m_serverHostPort = int.Parse(connect.Split(':')[1]);
        }
        if (opt.TryGetValue("server", out var port))
        {
            ZNet.m_openServerPort = int.Parse(port);
            ZNet.m_isDedicated = batch;
            ZNet.m_publicServer = opt.ContainsKey("public");
        }

        Tick();
        LoadPlugins(Paths.PluginPath);
        LoadWorld();

        var commands = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) commands.Add(line);
            commands.CompleteAdding();
        }) { IsBackground = true }.Start();

        while (!_quit)
        {
            Frame();
            _joined |= ZNet.instance.IsServer() || ZNet.instance.IsConnected();
            if (!_joined && Time.time > 20f)
            {
                Console.WriteLine("Could not connect to the server");
                return 1;
            }
            if (!_joined || Time.time < _waitUntil) continue;
            if (commands.TryTake(out var command)) Execute(command.Trim());
            else if (commands.IsCompleted) _quit = true;
        }
        Quit();
        return 0;
    }

    private static void Tick()
    {
        float now = (float)Clock.Elapsed.TotalSeconds;
        Time.deltaTime = now - Time.time;
        Time.time = now;
    }

    private static void Frame()
    {
        Tick();
        Engine.Frame();
        Input.KeysDown.Clear();
        Thread.Sleep(20);
    }

    /// <summary>BepInEx's part: each BepInPlugin class of each DLL in the plugins folder, in GUID order, as a component.</summary>
    private static void LoadPlugins(string dir)
    {
        var found = new List<(BepInPlugin meta, Type type, string path)>();
        // BepInEx searches the plugins folder and all its subfolders for DLLs, but this stub reads
        // only the DLLs lying directly in it, in file-name order.
        foreach (var dll in Directory.Exists(dir) ? Directory.GetFiles(dir, "*.dll").OrderBy(f => f) : Enumerable.Empty<string>())
        {
            Type[] types;
            try { types = Assembly.LoadFrom(dll).GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            catch (Exception ex) { Console.WriteLine($"[Warning:BepInEx] Skipping {Path.GetFileName(dll)}: {ex.Message}"); continue; }
            foreach (var t in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta != null) found.Add((meta, t, dll));
            }
        }
        Console.WriteLine($"[Info   :BepInEx] {found.Count} plugins to load");
        // BepInEx sorts plugins so that each loads after the plugins it depends on, with GUID
        // order only breaking ties. This stub loads in plain ordinal GUID order, so a dependency
        // whose GUID sorts later is created after the plugin that needs it.
        foreach (var p in found.OrderBy(p => p.meta.GUID, StringComparer.Ordinal))
        {
            // Unlike BepInEx, which also rejects a hard dependency below its MinimumVersion and
            // honours BepInIncompatibility, this stub only checks that the dependency's GUID was
            // found. That GUID may still fail to load later on.
            var missing = p.type.GetCustomAttributes<BepInDependency>()
                .Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency) && found.All(f => f.meta.GUID != d.DependencyGUID))
                .Select(d => d.DependencyGUID).ToList();
            if (missing.Count > 0)
            {
                Console.WriteLine($"[Error  :BepInEx] Could not load [{p.meta.Name} {p.meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                continue;
            }
            Console.WriteLine($"[Info   :BepInEx] Loading [{p.meta.Name} {p.meta.Version}]");
            Chainloader.PluginInfos[p.meta.GUID] = new PluginInfo { Metadata = p.meta, Location = p.path };
            new GameObject(p.meta.GUID).AddComponent(p.type);
        }
        Console.WriteLine("[Message:BepInEx] Chainloader startup complete");
    }

    /// <summary>The game's part: the world loads and the Game starts, a client's while it is still connecting.</summary>
    private static void LoadWorld()
    {
        var root = new GameObject("_NetSceneRoot");
        root.AddComponent<ZNet>();
        root.AddComponent<ZoneSystem>();
        root.AddComponent<EnvMan>();
        root.AddComponent<ObjectDB>();
        new GameObject("_GameMain").AddComponent<Game>();
        Terminal.InitTerminal();
        var saves = Directory.Exists(PlayerProfile.m_saveDir) ? Directory.GetFiles(PlayerProfile.m_saveDir).Select(Path.GetFileName) : Enumerable.Empty<string>();
        UnityEngine.Debug.Log("All files in platform save data: " + string.Join(", ", saves));
    }

    private static void Quit()
    {
        Console.WriteLine("Quitting");
        if (Player.m_localPlayer) Game.instance?.Logout();
        for (float end = Time.time + 1.5f; Time.time < end;) Frame();
        ZNet.instance?.Shutdown();
        Engine.DestroyAll();
        Thread.Sleep(1000);
    }

    private static Character Creature(string name, int level)
    {
        if (!Creatures.TryGetValue(name, out var c) || !c)
        {
            var go = new GameObject(name + "(Clone)");
            var player = Player.m_localPlayer;
            go.transform.position = (player ? player.transform.position : Vector3.zero) + new Vector3(2f, 0f, 2f);
            c = go.AddComponent<Humanoid>();
            c.m_name = name;
            c.m_boss = Bosses.Contains(name);
            Creatures[name] = c;
        }
        c.m_level = level;
        return c;
    }

    /// <summary>Each active UI tree, from its canvas down: each element's text or image colour, anchors, position, size.</summary>
    private static void Screen()
    {
        var roots = UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Graphic>().Where(g => g.gameObject.activeInHierarchy)
            .Select(g => { var t = g.transform; while (t.parent != null) t = t.parent; return t; }).Distinct();
        foreach (var root in roots) Print(root);

        static void Print(Transform tr)
        {
            if (!tr.gameObject.activeSelf) return;
            var canvas = tr.GetComponent<Canvas>();
            if (canvas != null) Console.WriteLine($"[screen] {tr.name}: Canvas {canvas.renderMode}");
            var g = tr.GetComponent<UnityEngine.UI.Graphic>();
            if (g != null)
            {
                var rt = g.rectTransform;
                string what = g is UnityEngine.UI.Text t ? $"Text \"{t.text}\" font={t.font?.name} size={t.fontSize}" : g.GetType().Name;
                string rect = rt == null ? "" : $" anchors={rt.anchorMin}-{rt.anchorMax} pos={rt.anchoredPosition} size={rt.sizeDelta} scale={rt.localScale.x.ToString(CultureInfo.InvariantCulture)}";
                Console.WriteLine($"[screen] {g.name}: {what} color={g.color}{rect}");
            }
            foreach (Transform child in tr) Print(child);
        }
    }

    private static void Execute(string line)
    {
        if (line.Length == 0 || line.StartsWith("#")) return;
        Console.WriteLine("> " + line);
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float F(int i, float def) => a.Length > i ? float.Parse(a[i], CultureInfo.InvariantCulture) : def;
        var player = Player.m_localPlayer;
        try
        {
            switch (a[0])
            {
                case "spawn":
                    if (ZNet.instance.IsDedicated() || Game.instance.m_shuttingDown) Console.WriteLine("No player on a dedicated server or after logout");
                    else Game.instance.SpawnPlayer(Vector3.zero);
                    return;
                case "wait": _waitUntil = Time.time + F(1, 0f); return;
                case "globalkey": ZoneSystem.instance.SetGlobalKey(a[1]); return;
                case "press": Input.KeysDown.Add((KeyCode)Enum.Parse(typeof(KeyCode), a[1], true)); return;
                case "logout": Game.instance.Logout(); return;
                case "console": Terminal.TryRunCommand(line.Substring(line.IndexOf(' ') + 1)); return;
                case "screen": Screen(); return;
                case "quit": _quit = true; return;
            }
            if (!player)
            {
                Console.WriteLine($"{a[0]}: no local player");
                return;
            }
            var inv = player.GetInventory();
            switch (a[0])
            {
                case "give": inv.AddItem(a[1], (int)F(2, 1f)); break;
                case "equip": Console.WriteLine($"Equipped {a[1]}: {player.EquipItem(inv.GetItem(a[1]) ?? inv.AddItem(a[1], 1))}"); break;
                case "unequip": player.UnequipItem(inv.GetItem(a[1])); break;
                case "move": player.transform.position = new Vector3(F(1, 0f), F(2, 0f), F(3, 0f)); break;
                case "stat": Game.instance.GetPlayerProfile().IncrementStat((PlayerStatType)Enum.Parse(typeof(PlayerStatType), a[1], true), F(2, 1f)); break;
                case "hit":
                {
                    var c = Creature(a[1], (int)F(3, 1f));
                    var hit = new HitData { m_point = c.transform.position };
                    hit.m_damage.m_damage = F(2, 0f);
                    hit.SetAttacker(player);
                    c.Damage(hit);
                    if (c.IsDead()) UnityEngine.Object.Destroy(c.gameObject);
                    break;
                }
                case "kill":
                {
                    var c = Creature(a[1], (int)F(2, 1f));
                    var hit = new HitData { m_point = c.transform.position };
                    hit.m_damage.m_damage = c.GetHealth();
                    hit.SetAttacker(player);
                    typeof(Character).GetField("m_lastHit", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(c, hit);
                    c.m_health = 0f;
                    c.OnDeath();
                    UnityEngine.Object.Destroy(c.gameObject);
                    break;
                }
                case "die":
                    player.OnDeath();
                    player.m_dead = false;
                    player.m_health = player.GetMaxHealth();
                    Console.WriteLine("Player died and respawned");
                    break;
                default: Console.WriteLine("Unknown command: " + a[0]); break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Command failed: {line}: {ex}");
        }
    }
}
