using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using BepInEx.Configuration;
using vhvac;
using Xunit;

namespace Tests;

/// <summary>
/// Helpers that start a dedicated server and short-lived clients, each with a chosen set of plugins
/// copied into its own game directory.
/// </summary>
public static class VacSetup
{
    public static readonly string[] All = { "vhvac", "ServerSync", "Jotunn" };
    public static readonly string[] NoJotunn = { "vhvac", "ServerSync" };

    /// <summary>
    /// A non-null cfg becomes vhvac.core.cfg before start. A non-null admins string is written to
    /// saves/adminlist.txt, which makes that user id an admin. The method fails with the whole
    /// output if "Server listening" never appears.
    /// </summary>
    public static Game Server(string[] plugins, string cfg = null, string admins = null)
    {
        var game = new Game(plugins, cfg == null ? null : new Dictionary<string, string> { ["vhvac.core.cfg"] = cfg });
        if (admins != null)
        {
            Directory.CreateDirectory(Path.Combine(game.Dir, "saves"));
            File.WriteAllText(Path.Combine(game.Dir, "saves", "adminlist.txt"), admins + "\n");
        }
        game.Start($"--batchmode --server {Port(game)}");
        Assert.True(game.Proc.WaitForLine("Server listening"), game.Proc.Output);
        return game;
    }

    /// <summary>
    /// Each server gets one free port on first request. Every client connecting to it reuses that
    /// port, and the entry goes away with the Game.
    /// </summary>
    private static readonly ConditionalWeakTable<Game, object> Ports = new();
    public static int Port(Game server) => (int)Ports.GetValue(server, _ => Build.FreePort());

    /// <summary>A client that connects, spawns, stays a few seconds and logs out; its log. A changed DLL goes into its plugins.</summary>
    public static string Client(Game server, string[] plugins, string name, string userId, string changedDll = null)
    {
        using var client = new Game(plugins);
        if (changedDll != null)
            File.WriteAllBytes(Path.Combine(client.Dir, "BepInEx", "plugins", changedDll + ".dll"), File.ReadAllBytes(Path.Combine(Build.Root, "plugins", changedDll + ".dll")).Append((byte)0).ToArray());
        client.Start($"--connect 127.0.0.1:{Port(server)} --name {name} --userid {userId}");
        // The client stays connected about three seconds after spawning, so the server's check has
        // time to run before logout.
        client.Proc.Send("spawn", "wait 3", "logout");
        return client.Proc.Finish();
    }
}

public class VacTests
{
    [Fact]
    public void Load_announces_itself_the_server_writes_its_config_a_client_none_and_disabled_patches_nothing()
    {
        // The server writes vhvac.core.cfg with every key below, while a client keeps no vhvac
        // file in config or cache.
        using (var server = VacSetup.Server(VacSetup.All))
        {
            using var client = new Game(VacSetup.All).Start($"--connect 127.0.0.1:{VacSetup.Port(server)} --name Ann --userid 11");
            client.Proc.Send("wait 2");
            Assert.Contains("[VHVAC] Valheim Anti-Cheat v1.8.5 geladen!", client.Proc.Finish());
            foreach (var dir in new[] { "config", "cache" })
                Assert.Empty(Directory.GetFiles(Path.Combine(client.Dir, "BepInEx", dir), "*vhvac*"));

            Assert.Contains("[VHVAC] Valheim Anti-Cheat v1.8.5 geladen!", server.Proc.Finish());
            string cfg = File.ReadAllText(Path.Combine(server.Dir, "BepInEx", "config", "vhvac.core.cfg"));
            foreach (var key in new[] { "Aktiviert", "Config gesperrt", "Debug Modus", "Exakte Mods erzwingen", "Admin Bypass", "Hash Prüfung", "Versions Prüfung",
                "Erlaubte Mods Prüfung", "Erlaubte Mods", "Kick Versions Mismatch", "Kick Hash Mismatch", "Kick Unerlaubter Mod", "Kick Fehlender Mod" })
                Assert.Contains("\n" + key + " = ", cfg);
        }
        // With Aktiviert = false nothing tagged [VHVAC] is logged, and Jotunn's own peer-info
        // check still runs, so its patch was left in place.
        using (var server = VacSetup.Server(VacSetup.All, "[1. Allgemein]\nAktiviert = false\n"))
        {
            VacSetup.Client(server, VacSetup.All, "Ann", "11");
            string log = server.Proc.Finish();
            Assert.DoesNotContain("[VHVAC]", log);
            Assert.Contains("[Jotunn] ModCompatibility: checking peer info", log);
        }
    }

    [Fact]
    public void Start_scans_the_mods_with_their_hash()
    {
        // vhxp without vhtoken: the loader skips it (missing dependency), the DLL scan finds it
        using var server = VacSetup.Server(VacSetup.All.Append("vhxp").ToArray(), "[1. Allgemein]\nDebug Modus = true\n");
        string log = server.Proc.Finish();

        Assert.Contains("Could not load [vhxp 1.0.0] because it has missing dependencies: vhtoken.core", log);
        Assert.Matches(@"\[VHVAC\] Plugin Hash: [0-9a-f]{32}", log);
        // Four DLLs are in plugins but three mods are counted: the three listed below. ServerSync
        // is not among them.
        Assert.Contains("[VHVAC] 3 Mods gefunden", log);
        Assert.Contains("[VHVAC] Mod: vhxp.core v1.0.0 - Hash: ", log);
        // The logged hash is the lowercase hex MD5 of the DLL's bytes, which is the 32-character
        // form matched above.
        string md5 = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(Path.Combine(Build.Root, "plugins", "vhvac.dll"))));
        Assert.Contains($"[VHVAC] Mod: vhvac.core v1.8.5 - Hash: {md5}", log);
        Assert.Contains("[VHVAC] Mod: com.jotunn.jotunn v2.20.0 - Hash: ", log);
    }

    [Fact]
    public void Jotunns_ModCompatibility_patches_are_removed_and_its_other_patch_stays()
    {
        using (var server = VacSetup.Server(VacSetup.All))
        {
            VacSetup.Client(server, VacSetup.All, "Ann", "11");
            string log = server.Proc.Finish();
            // Only the RPC_PeerInfo prefix is removed. NetworkManager still logs new connections,
            // so Jotunn's other patch keeps working.
            Assert.Contains("[VHVAC] Entferne Jotunn Prefix von ZNet.RPC_PeerInfo: Prefix", log);
            Assert.Contains("[VHVAC] 1 Jotunn ModCompatibility Patches erfolgreich entfernt!", log);
            Assert.Contains("[Jotunn] NetworkManager: new connection", log);
            Assert.DoesNotContain("[Jotunn] ModCompatibility", log);
        }
        using (var server = VacSetup.Server(VacSetup.NoJotunn))
            Assert.Contains("[VHVAC] Keine Jotunn ModCompatibility Patches gefunden", server.Proc.Finish());
    }

    [Fact]
    public void A_client_is_registered_when_it_spawns_and_unregistered_when_it_logs_out()
    {
        using var server = VacSetup.Server(VacSetup.All);
        VacSetup.Client(server, VacSetup.All, "Ann", "11");
        string log = server.Proc.Finish();

        Assert.Matches(@"\[VHVAC\] Spieler verbunden: Ann \(UID: \d+\)", log);
        // Registration must be logged before the logout is.
        Assert.True(log.IndexOf("Spieler verbunden: Ann") < log.IndexOf("[VHVAC] Spieler getrennt: Ann"));
    }

    [Fact]
    public void The_servers_synced_settings_replace_the_clients()
    {
        using var server = VacSetup.Server(VacSetup.All, "[2. Anti-Cheat]\nHash Prüfung = false\nErlaubte Mods = vhvac.core\n");
        string client = VacSetup.Client(server, VacSetup.All, "Ann", "11");

        // The client starts at its defaults, true for Hash Prüfung and empty for Erlaubte Mods,
        // and takes the server's values. The empty old value is why two spaces follow the colon.
        Assert.Contains("[ServerSync] 2. Anti-Cheat.Hash Prüfung: true -> false (from the server)", client);
        Assert.Contains("[ServerSync] 2. Anti-Cheat.Erlaubte Mods:  -> vhvac.core (from the server)", client);
    }

    [Fact]
    public void The_check_keeps_matching_clients_and_admins_and_disconnects_the_others()
    {
        // User id 13 is an admin, so Cid is checked differently from the others.
        using (var server = VacSetup.Server(VacSetup.All, admins: "13"))
        {
            string ann = VacSetup.Client(server, VacSetup.All, "Ann", "11");
            Assert.DoesNotContain("Vom Server getrennt", ann);
            // Ann passes and stays; her log shows the game start before the connection.
            Assert.True(ann.IndexOf("Game started") < ann.IndexOf("Connected to server"), ann);
            Assert.Contains("[VHVAC] Vom Server getrennt: Fehlender Mod: Jotunn", VacSetup.Client(server, VacSetup.NoJotunn, "Ben", "12"));
            // Cid lacks Jotunn like Ben but is an admin, so he is not disconnected.
            Assert.DoesNotContain("Vom Server getrennt", VacSetup.Client(server, VacSetup.NoJotunn, "Cid", "13"));
            // Dan lacks vhvac itself, so only the server's log is checked for him.
            VacSetup.Client(server, new[] { "ServerSync", "Jotunn" }, "Dan", "14");
            Assert.Contains("[VHVAC] Vom Server getrennt: Mod-Dateien stimmen nicht überein. Bitte installiere die gleichen Mods wie der Server.",
                VacSetup.Client(server, VacSetup.NoJotunn, "Eve", "15", changedDll: "Jotunn"));
            string log = server.Proc.Finish();
            Assert.Contains("[VHVAC] Mod-Prüfung bestanden: Ann", log);
            Assert.Contains("[VHVAC] Spieler Ben wird getrennt: Fehlender Mod: Jotunn", log);
            Assert.Contains("[VHVAC] Admin Cid umgeht die Mod-Prüfung", log);
            Assert.Contains("[VHVAC] Spieler Dan wird getrennt: Fehlender Mod: vhvac", log);
            Assert.Contains("[VHVAC] Spieler Eve wird getrennt: Mod-Dateien stimmen nicht überein.", log);
        }
        using (var server = VacSetup.Server(VacSetup.NoJotunn))
            Assert.Contains("[VHVAC] Vom Server getrennt: Unerlaubter Mod gefunden: Jotunn", VacSetup.Client(server, VacSetup.All, "Ann", "11"));
    }
}

/// <summary>
/// Runs ModCheck.CheckMods directly against a fixed server mod list, without starting a game.
/// </summary>
public class VacRuleTests
{
    private static readonly Dictionary<string, ModInfo> ServerMods = new()
    {
        ["vhvac.core"] = new ModInfo { GUID = "vhvac.core", Name = "vhvac", Version = "1.8.5", Hash = "x" },
        ["com.jotunn.jotunn"] = new ModInfo { GUID = "com.jotunn.jotunn", Name = "Jotunn", Version = "2.20.0", Hash = "x" },
    };

    /// <summary>
    /// The plugin's config entries are static and need a ConfigFile. An uninitialized plugin
    /// object, whose constructor never runs, is enough to call InitConfig against a temporary file.
    /// </summary>
    static VacRuleTests()
    {
        // Not saving keeps the Settings changes below from being written to disk.
        var config = new ConfigFile(Path.Combine(Build.Temp(), "vhvac.core.cfg"), false) { SaveOnConfigSet = false };
        typeof(VhVacPlugin).GetField("_effectiveConfig", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, config);
        var plugin = RuntimeHelpers.GetUninitializedObject(typeof(VhVacPlugin));
        typeof(VhVacPlugin).GetMethod("InitConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
    }

    /// <summary>
    /// Every call sets all five values, so each case starts from exactly the given settings and not
    /// from the previous case's.
    /// </summary>
    private static void Settings(bool version = true, bool exact = true, bool allowed = true, bool hash = true, string allowedMods = "")
    {
        VhVacPlugin.EnableVersionCheck.Value = version;
        VhVacPlugin.ForceExactMods.Value = exact;
        VhVacPlugin.EnableAllowedModsCheck.Value = allowed;
        VhVacPlugin.EnableHashCheck.Value = hash;
        VhVacPlugin.AllowedMods.Value = allowedMods;
    }

    private static string Check(params ModInfo[] client) => ModCheck.CheckMods(client.ToList(), ServerMods);
    private static ModInfo Mod(string guid, string name, string version) => new() { GUID = guid, Name = name, Version = version, Hash = "x" };
    private static readonly ModInfo Vac = Mod("vhvac.core", "vhvac", "1.8.5"), Jotunn = Mod("com.jotunn.jotunn", "Jotunn", "2.20.0");
    /// <summary>
    /// Differs from Jotunn only in its hash, "y" against the server's "x".
    /// </summary>
    private static readonly ModInfo OtherJotunnFile = new() { GUID = "com.jotunn.jotunn", Name = "Jotunn", Version = "2.20.0", Hash = "y" };

    [Fact]
    public void Each_rule_in_turn_names_the_first_failure()
    {
        Settings();
        Assert.Null(Check(Vac, Jotunn));
        Assert.Equal("Mod-Version stimmt nicht überein: Jotunn (Deine: 2.19.0, Server: 2.20.0)", Check(Vac, Mod("com.jotunn.jotunn", "Jotunn", "2.19.0")));
        Assert.Equal("Fehlender Mod: Jotunn", Check(Vac));
        Assert.Equal("Unerlaubter Mod gefunden: Cheat", Check(Vac, Jotunn, Mod("x.cheat", "Cheat", "1.0")));
        Settings(exact: false);
        // With an empty allowed list, Jotunn, which the server also runs, passes while Cheat is
        // still rejected.
        Assert.Equal("Unerlaubter Mod gefunden: Cheat", Check(Vac, Jotunn, Mod("x.cheat", "Cheat", "1.0")));
        Settings(exact: false, allowedMods: "vhvac.core");
        // Once a list is set, even a server mod missing from it is rejected.
        Assert.Equal("Unerlaubter Mod gefunden: Jotunn", Check(Vac, Jotunn));
        Settings();
        // Same GUID, name and version, with only the hash differing.
        Assert.Equal("Mod-Dateien stimmen nicht überein. Bitte installiere die gleichen Mods wie der Server.", Check(Vac, OtherJotunnFile));
    }

    [Fact]
    public void Each_check_switched_off_lets_its_case_through()
    {
        Settings(version: false, hash: false);
        Assert.Null(Check(Vac, Mod("com.jotunn.jotunn", "Jotunn", "2.19.0")));
        Settings(exact: false, hash: false);
        Assert.Null(Check(Vac));
        Settings(exact: false, allowed: false, hash: false);
        Assert.Null(Check(Vac, Jotunn, Mod("x.cheat", "Cheat", "1.0")));
        Settings(exact: false, hash: false, allowedMods: "vhvac.core,com.jotunn.jotunn,x.cheat");
        Assert.Null(Check(Vac, Jotunn, Mod("x.cheat", "Cheat", "1.0")));
        Settings(hash: false);
        Assert.Null(Check(Vac, OtherJotunnFile));
    }

    [Fact]
    public void Hashes_ignore_the_mods_order_and_a_missing_file_has_none_and_ModInfo_round_trips()
    {
        // The combined hash ignores list order but includes versions.
        Assert.Equal(HashHelper.CreateMd5ForPlugins(new List<ModInfo> { Vac, Jotunn }), HashHelper.CreateMd5ForPlugins(new List<ModInfo> { Jotunn, Vac }));
        Assert.NotEqual(HashHelper.CreateMd5ForPlugins(new List<ModInfo> { Vac, Jotunn }), HashHelper.CreateMd5ForPlugins(new List<ModInfo> { Vac, Mod("com.jotunn.jotunn", "Jotunn", "2.19.0") }));
        // A missing file yields an empty hash, not an exception.
        Assert.Equal("", HashHelper.ComputeFileHash(Path.Combine(Build.Temp(), "missing.dll")));

        var pkg = new ModInfo { GUID = "g", Name = "n", Version = "1.2", Hash = "h" }.ToZPackage();
        // Rewind before reading, since writing left the position at the end.
        pkg.SetPos(0);
        var back = ModInfo.FromZPackage(pkg);
        Assert.Equal(("g", "n", "1.2", "h"), (back.GUID, back.Name, back.Version, back.Hash));
    }
}
