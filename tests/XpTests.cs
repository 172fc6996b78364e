/*
 * End-to-end and unit tests for the vhxp plugin. XpRun drives one server at double XP rate and a
 * client through a scripted first session and a short second one. XpClientTests read the two logs,
 * the fake API's requests and the HUD dumps, while XpGameTests start their own processes for
 * one-off setups. XpRuleTests call the XP formulas and the monster database directly after Bind
 * has registered the plugin's config entries in the test process. Two of these classes share the
 * "vhxp settings" collection because the rule tests change static settings that LevelFor also
 * reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using VhXp;
using Xunit;

namespace Tests;

/// <summary>
/// Helpers that start a vhxp server, build client config files, and pick gains and HUD lines out of
/// logs.
/// </summary>
public static class XpSetup
{
    public static readonly string[] Plugins = { "vhxp", "vhtoken" };

    /// <summary>
    /// The optional text becomes the whole vhxp config, so a test can override single settings such
    /// as the XP rate.
    /// </summary>
    public static Game Server(string vhxpCfg = "")
    {
        var server = new Game(Plugins, new() { ["vhtoken.core.cfg"] = "[Server Token]\nServerAuthToken = srv-9\n", ["vhxp.core.cfg"] = vhxpCfg });
        server.Start($"--batchmode --server {VacSetup.Port(server)}");
        Assert.True(server.Proc.WaitForLine("Server listening"), server.Proc.Output);
        return server;
    }

    public static Dictionary<string, string> Client(string apiUrl, string token = "", string vhxpCfg = null)
    {
        // The API base URL and the token both go into vhtoken's file. An empty token leaves the
        // client without one, and a null vhxpCfg writes no vhxp file, so the defaults apply.
        var c = new Dictionary<string, string> { ["vhtoken.core.cfg"] = $"[Server Token]\nServerAuthToken = {token}\n[API]\nApiBaseUrl = {apiUrl}\n" };
        if (vhxpCfg != null) c["vhxp.core.cfg"] = vhxpCfg;
        return c;
    }

    /// <summary>
    /// Collects every gain logged as "+N XP for &lt;monster&gt; " in log order; the trailing space
    /// stops "Boar" from matching a longer name that begins with it.
    /// </summary>
    public static List<long> Gains(string log, string monster) =>
        Regex.Matches(log, $@"\+(\d+) XP for {monster} ").Select(m => long.Parse(m.Groups[1].Value)).ToList();

    /// <summary>The [screen] lines printed after the n-th "> screen".</summary>
    public static List<string> Screen(string log, int n) =>
        log.Split("> screen\n")[n + 1].Split('\n').TakeWhile(l => !l.StartsWith("> ")).Where(l => l.StartsWith("[screen]")).ToList();
}

/// <summary>A server at twice the XP rate, and a client that plays, quits and comes back.</summary>
public class XpRun : IDisposable
{
    public readonly Api Api = new();
    public readonly Game Server, Client;
    public readonly string First, Second;
    public readonly Proc FirstProc;

    /// <summary>
    /// The whole scenario runs here once. The first session's log and process are kept because the
    /// same Client object is started again for the second session.
    /// </summary>
    public XpRun()
    {
        Server = XpSetup.Server("[3. XP System Settings (Server Only)]\nXpRateMultiplier = 2\n");
        Client = new Game(XpSetup.Plugins, XpSetup.Client(Api.Url, vhxpCfg: "[2. HUD Settings]\nXpHudAnchor = BottomLeft\nXpHudPosition = {\"x\":10.0,\"y\":20.0}\n" +
            "XpBarColor = #FF0000\nXpBackgroundColor = none\nXpHudFont = Arial\nXpHudFontSize = 20\n"));
        string args = $"--connect 127.0.0.1:{VacSetup.Port(Server)} --name Cid --userid 76561198000000003";
        // F7 is pressed twice between three screen dumps, so the HUD is shown, then hidden, then
        // shown again. The later tests search the console commands' output in the first log in
        // this order.
        Client.Start(args).Proc.Send("spawn", "wait 8", "kill Greydwarf", "kill Greydwarf 3", "wait 3", "screen", "press F7", "wait 0.2", "screen", "press F7",
            "wait 0.2", "screen", "kill Eikthyr", "die", "console vhxp_status", "console vhxp_check_token", "console vhxp_sync_now", "wait 3",
            "console vhxp_request_token", "wait 3", "console vhxp_check_token", "kill Boar", "wait 3");
        First = Client.Proc.Finish();
        // FirstProc keeps the first session's timed lines for the sync-delay test after the
        // restart.
        FirstProc = Client.Proc;
        // The second session only spawns, so its "Loaded ... XP" line shows what the first session
        // saved.
        Client.Start(args).Proc.Send("spawn", "wait 1");
        Second = Client.Proc.Finish();
        Server.Proc.Finish();
    }

    /// <summary>
    /// FirstProc is disposed on its own, as it was kept aside before the restart.
    /// </summary>
    public void Dispose()
    {
        Server.Dispose();
        Client.Dispose();
        FirstProc.Dispose();
        Api.Dispose();
    }
}

[Collection("vhxp settings")]
public class XpClientTests : IClassFixture<XpRun>
{
    private readonly XpRun _run;
    public XpClientTests(XpRun run) { _run = run; }

    [Fact]
    public void A_client_loads_the_servers_monster_database_xp_settings_and_token()
    {
        // The client must get 62 monsters, the doubled rate and a five-character token from the
        // server, and the server must log the token request.
        Assert.Contains("[MonsterDatabase] Client loaded 62 monsters from server", _run.First);
        Assert.Contains("[vhxp] Received XP settings from server (EnableApiSync=True, MaxLevel=100, XpRateMultiplier=2)", _run.First);
        Assert.Contains("Token received from server (length: 5)", _run.First);
        Assert.Contains("[Info   :vhtoken] Token requested by peer", _run.Server.Proc.Output);
    }

    [Fact]
    public void Kills_give_xp_by_the_database_and_rates_a_death_takes_some_and_it_stays_with_the_character()
    {
        var greydwarf = XpSetup.Gains(_run.First, "Greydwarf");
        // The ranges reflect the server's doubled rate; the second kill uses the level argument of
        // "kill Greydwarf 3".
        Assert.InRange(greydwarf[0], 10, 16);
        Assert.InRange(greydwarf[1], 18, 24);
        Assert.InRange(XpSetup.Gains(_run.First, "Eikthyr").Single(), 1000, 1500);
        Assert.Contains("[vhxp] Level up!", _run.First);

        var died = Regex.Match(_run.First, @"Died: lost (\d+) XP - total (\d+)");
        Assert.True(died.Success, _run.First);
        long total = long.Parse(died.Groups[2].Value), lost = long.Parse(died.Groups[1].Value);
        // Bind registers MaxLevel in this process so that LevelFor can run here.
        XpRuleTests.Bind();
        // Adding the loss back gives the total before death, and the XP into that level is what
        // the 5% to 10% loss applies to, as in the DeathLoss rule test.
        XpSystem.LevelFor(total + lost, out long inLevel);
        Assert.InRange(lost, (long)Math.Round(inLevel * 0.05), (long)Math.Round(inLevel * 0.10));
        // The boar died after the player did, so the second session must load the post-death total
        // plus that gain.
        Assert.Contains($"[vhxp] Loaded {total + XpSetup.Gains(_run.First, "Boar").Single()} XP", _run.Second);
    }

    [Fact]
    public void Two_seconds_after_a_change_the_xp_reaches_the_api_with_the_token()
    {
        // The first body whose TotalExp equals both Greydwarf gains shows that both kills were
        // reported. At level 1, CurrentExp equals the total and NeededExp is 100.
        long total = XpSetup.Gains(_run.First, "Greydwarf").Sum();
        var first = _run.Api.Received("/api/vhserver/xp").First(b => b.GetProperty("TotalExp").GetInt64() == total);
        Assert.Equal("Steam_76561198000000003", first.GetProperty("SteamId").GetString());
        Assert.Equal("Cid", first.GetProperty("PlayerName").GetString());
        Assert.Equal(1, first.GetProperty("Level").GetInt32());
        Assert.Equal(total, first.GetProperty("CurrentExp").GetInt64());
        Assert.Equal(100, first.GetProperty("NeededExp").GetInt64());
        Assert.Equal(XpSetup.Gains(_run.First, "Greydwarf")[1], first.GetProperty("LastGain").GetInt64());
        Assert.All(_run.Api.Requests, r => Assert.Contains("auth=Bearer srv-9", r));
        // The delay runs from the second kill command to the first sync line after it in the first
        // session's timed lines.
        var killed = _run.FirstProc.When("> kill Greydwarf 3");
        double delay = (_run.FirstProc.Lines.First(l => l.at > killed && l.line.Contains("[ApiClient] Syncing XP data")).at - killed).TotalSeconds;
        Assert.InRange(delay, 1.9, 3.2);
    }

    [Fact]
    public void Console_commands_report_status_and_token_and_request_and_sync()
    {
        string log = _run.First;
        foreach (var line in new[] { "=== vhxp Status ===", "Level: ", "Current XP: ", "Total XP: ", "Progress: ", "Mode: Client", "Token: cached (length: 5)", "API Sync: Enabled", "XP HUD: Visible",
            "Token cached: length 5", "Token request sent to server", "Forcing immediate API sync..." })
            Assert.Contains(line, log);
        // The forced sync must log its sync line before the token request command, so only that
        // slice is searched.
        Assert.Contains("[ApiClient] Syncing XP data", log[log.IndexOf("Forcing immediate API sync")..log.IndexOf("> console vhxp_request_token")]);
        // After the token is requested again, the cached token must still be reported, the boar
        // kill must trigger a sync, and the missing-token message must not appear.
        string afterRequest = log[log.IndexOf("> console vhxp_request_token")..];
        Assert.Contains("Token cached: length 5", afterRequest[afterRequest.IndexOf("> console vhxp_check_token")..]);
        Assert.Contains("[ApiClient] Syncing XP data", afterRequest[afterRequest.IndexOf("> kill Boar")..]);
        Assert.DoesNotContain("Client has not received token from server yet", afterRequest);
    }

    /// <summary>
    /// Dump 0 holds the canvas, panel, bar and text lines in that order. The values come from
    /// XpRun's HUD config: BottomLeft anchors at position (10, 20), a red bar, a transparent
    /// background for "none", and Arial at size 20.
    /// </summary>
    [Fact]
    public void The_hud_shows_bar_and_text_as_configured_and_F7_toggles_it()
    {
        var shown = XpSetup.Screen(_run.First, 0);
        long total = XpSetup.Gains(_run.First, "Greydwarf").Sum();
        Assert.Equal("[screen] VhXpHud: Canvas ScreenSpaceOverlay", shown[0]);
        Assert.Equal("[screen] XpPanel: Image color=RGBA(0.000, 0.000, 0.000, 0.000) anchors=(0.00, 0.00)-(0.00, 0.00) pos=(10.00, 20.00) size=(300.00, 30.00) scale=1", shown[1]);
        // The bar's right anchor is the filled fraction, total / 100 at level 1; with 30 XP it
        // reads 0.30.
        Assert.Equal($"[screen] XpBar: Image color=RGBA(1.000, 0.000, 0.000, 1.000) anchors=(0.00, 0.00)-({total / 100.0:F2}, 1.00) pos=(0.00, 0.00) size=(0.00, 0.00) scale=1", shown[2]);
        Assert.StartsWith($"[screen] XpText: Text \"Level 1  {total} / 100 XP\" font=Arial size=20 color=RGBA(1.000, 1.000, 1.000, 1.000) anchors=(0.00, 0.00)-(1.00, 1.00)", shown[3]);
        // After the first F7 the dump is empty, and after the second all four lines are back.
        Assert.Empty(XpSetup.Screen(_run.First, 1));
        Assert.Equal(4, XpSetup.Screen(_run.First, 2).Count);
    }
}

/// <summary>
/// Tests that need their own server or single-player processes.
/// </summary>
public class XpGameTests
{
    /// <summary>
    /// The first start writes eleven files into config/vhxp, nine of them MonsterDB*.json. A
    /// Version.txt of "NO" must stop the next start from rewriting them.
    /// </summary>
    [Fact]
    public void A_server_writes_the_monster_files_and_leaves_them_when_Version_says_NO()
    {
        using var server = XpSetup.Server();
        string log = server.Proc.Finish();
        string dir = Path.Combine(server.Dir, "BepInEx", "config", "vhxp");
        Assert.Equal(11, Directory.GetFiles(dir).Length);
        Assert.Equal(9, Directory.GetFiles(dir, "MonsterDB*.json").Length);
        Assert.Contains("[MonsterDatabase] Loaded 62 monsters from 9 JSON file(s)", log);

        File.WriteAllText(Path.Combine(dir, "Version.txt"), "NO");
        // Shrinking the default file to one entry drops the total from 62 to 17 while the file
        // count stays 9, which shows the edited file was read rather than overwritten.
        File.WriteAllText(Path.Combine(dir, "MonsterDB_Default.json"), "[ { \"name\": \"Greydwarf\", \"minExp\": 50, \"maxExp\": 80, \"level\": 1 } ]");
        server.Start($"--batchmode --server {Build.FreePort()}");
        log = server.Proc.Finish();
        Assert.DoesNotContain("Creating/updating default monster JSON files", log);
        Assert.Contains("[MonsterDatabase] Loaded 17 monsters from 9 JSON file(s)", log);
        Assert.Equal("NO", File.ReadAllText(Path.Combine(dir, "Version.txt")));
    }

    /// <summary>
    /// The server's EnableApiSync=false reaches the client, which still gains XP for the kill but
    /// posts nothing.
    /// </summary>
    [Fact]
    public void With_api_sync_off_on_the_server_a_client_sends_nothing()
    {
        using var api = new Api();
        using var server = XpSetup.Server("[1. API Settings (Server Only)]\nEnableApiSync = false\n");
        using var client = new Game(XpSetup.Plugins, XpSetup.Client(api.Url)).Start($"--connect 127.0.0.1:{VacSetup.Port(server)} --name Cid");
        client.Proc.Send("spawn", "kill Greydwarf", "wait 4");
        string log = client.Proc.Finish();

        Assert.Contains("EnableApiSync=False", log);
        Assert.Single(XpSetup.Gains(log, "Greydwarf"));
        Assert.Empty(api.Requests);
    }

    /// <summary>
    /// In single player, the Greydwarf gain falls within the unknown-monster default of 5 to 10,
    /// the token from vhtoken's file is used, and no vhxp files appear outside the plugins folder.
    /// </summary>
    [Fact]
    public void Single_player_uses_the_unknown_monster_default_and_the_local_token_or_skips_without_one()
    {
        using var api = new Api();
        using (var game = new Game(XpSetup.Plugins, XpSetup.Client(api.Url, "tok-1")).Start("--name Bob"))
        {
            game.Proc.Send("spawn", "kill Greydwarf", "wait 3");
            string log = game.Proc.Finish();
            Assert.InRange(XpSetup.Gains(log, "Greydwarf").Single(), 5, 10);
            Assert.Contains(api.Requests, r => r.StartsWith("POST /api/vhserver/xp auth=Bearer tok-1"));
            Assert.Empty(Directory.GetFiles(Path.Combine(game.Dir, "BepInEx"), "vhxp*", SearchOption.AllDirectories).Where(f => !f.Contains("plugins")));
        }
        using (var game = new Game(XpSetup.Plugins, XpSetup.Client(api.Url)).Start("--name Bob"))
        {
            game.Proc.Send("spawn", "kill Greydwarf", "wait 3");
            // Without a token the client logs that it skips the sync.
            Assert.True(game.Proc.WaitForLine("[ApiClient] No server token available - skipping sync"), game.Proc.Output);
            // a token written into vhtoken's file while the game runs is read from it at the next sync
            File.WriteAllText(Path.Combine(game.Dir, "BepInEx", "config", "vhtoken.core.cfg"), XpSetup.Client(api.Url, "tok-2")["vhtoken.core.cfg"]);
            game.Proc.Send("kill Greydwarf", "wait 3");
            game.Proc.Finish();
            Assert.Contains(api.Requests, r => r.StartsWith("POST /api/vhserver/xp auth=Bearer tok-2"));
        }
    }
}

[Collection("vhxp settings")]
public class XpRuleTests
{
    /// <summary>
    /// A Random whose results are fixed by one fraction. Next returns minValue plus that fraction
    /// of the span, truncated, so Next(5, 9) at 0.99 gives 5 + (int)3.96 = 8; NextDouble returns
    /// the fraction itself.
    /// </summary>
    private class FixedRandom : Random
    {
        private readonly double _fraction;
        public FixedRandom(double fraction) { _fraction = fraction; }
        public override int Next(int minValue, int maxValue) => minValue + (int)((maxValue - minValue) * _fraction);
        public override double NextDouble() => _fraction;
    }

    /// <summary>
    /// Set once the config is bound; the lock in Bind guards it against concurrent first calls from
    /// different test classes.
    /// </summary>
    private static bool _bound;

    /// <summary>The plugin's settings with their defaults, bound to a temporary file.</summary>
    public static void Bind()
    {
        lock (typeof(XpRuleTests))
        {
            if (_bound) return;
            // No plugin loader runs here, so the private static Log is given a standalone log
            // source before BindConfig runs.
            typeof(Plugin).GetField("Log", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new BepInEx.Logging.ManualLogSource("vhxp"));
            // Creates the Plugin instance without running its constructor, only so that BindConfig
            // has an instance to work on.
            var plugin = RuntimeHelpers.GetUninitializedObject(typeof(Plugin));
            // SaveOnConfigSet false keeps the tests' value assignments, such as XpRateMultiplier,
            // from being written to the temporary file.
            var config = new ConfigFile(Path.Combine(Build.Temp(), "vhxp.core.cfg"), false) { SaveOnConfigSet = false };
            typeof(Plugin).GetField("_effectiveConfig", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(plugin, config);
            typeof(Plugin).GetMethod("BindConfig", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
            _bound = true;
        }
    }

    /// <summary>
    /// Every rule test binds first, and only the first call does the work.
    /// </summary>
    public XpRuleTests() => Bind();

    /// <summary>
    /// At level 1, fractions 0 and 0.99 give the minimum 5 and maximum 8, and a higher level or the
    /// boss flag raises the result. The multiplier is reset in finally so later tests see 1.
    /// </summary>
    [Fact]
    public void Kill_xp_adds_the_level_bonus_and_multiplies_rate_and_boss()
    {
        var greydwarf = new MonsterData { name = "Greydwarf", minExp = 5, maxExp = 8, level = 1 };
        Assert.Equal(5, XpSystem.KillXp(greydwarf, 1, false, new FixedRandom(0)));
        Assert.Equal(8, XpSystem.KillXp(greydwarf, 1, false, new FixedRandom(0.99)));
        Assert.Equal(9, XpSystem.KillXp(greydwarf, 3, false, new FixedRandom(0)));
        Assert.Equal(35, XpSystem.KillXp(greydwarf, 2, true, new FixedRandom(0)));
        Plugin.XpRateMultiplier.Value = 1.2f;
        try { Assert.Equal(8, XpSystem.KillXp(greydwarf, 2, false, new FixedRandom(0))); }
        finally { Plugin.XpRateMultiplier.Value = 1f; }
    }

    /// <summary>
    /// Per-level XP runs 100, 115, 132. LevelFor(220) subtracts 100 and 115 and lands at level 3
    /// with 5 left, while 100 reaches level 2 with 0 left. A MaxLevel of 10 caps any total, and the
    /// value is restored afterwards.
    /// </summary>
    [Fact]
    public void Levels_follow_the_curve_and_stop_at_MaxLevel()
    {
        Assert.Equal(new long[] { 100, 115, 132 }, new[] { 1, 2, 3 }.Select(XpSystem.XpForLevel));
        Assert.Equal((1, 99L), (XpSystem.LevelFor(99, out long c1), c1));
        Assert.Equal((2, 0L), (XpSystem.LevelFor(100, out long c2), c2));
        Assert.Equal((3, 5L), (XpSystem.LevelFor(220, out long c3), c3));
        Plugin.MaxLevel.Value = 10;
        try { Assert.Equal(10, XpSystem.LevelFor(1_000_000, out _)); }
        finally { Plugin.MaxLevel.Value = 100; }
    }

    /// <summary>
    /// From 200 XP, fraction 0 takes 10 (5%) and a fraction near 1 takes 20 (10%); with no XP
    /// nothing is lost.
    /// </summary>
    [Fact]
    public void A_death_takes_between_the_min_and_max_percent_of_the_level_xp()
    {
        Assert.Equal(10, XpSystem.DeathLoss(200, new FixedRandom(0)));
        Assert.Equal(20, XpSystem.DeathLoss(200, new FixedRandom(0.9999999)));
        Assert.Equal(0, XpSystem.DeathLoss(0, new FixedRandom(0.5)));
    }

    /// <summary>
    /// Two JSON lists are loaded, one of them empty. Lookups strip "(Clone)" from instance names,
    /// and an unlisted name comes back without the suffix with 5, 10 and level 1.
    /// </summary>
    [Fact]
    public void Monster_json_is_keyed_by_clone_name_and_unknown_monsters_get_the_default()
    {
        typeof(MonsterDatabase).GetMethod("LoadFromJsonList", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null,
            new object[] { new List<string> { "[\n { \"name\": \"Troll\", \"minExp\": 20, \"maxExp\": 35, \"level\": 2 },\n { \"name\": \"Neck\", \"minExp\": 2, \"maxExp\": 4, \"level\": 1 }\n]", "[]" } });
        var troll = MonsterDatabase.GetMonsterData("Troll(Clone)");
        Assert.Equal(("Troll", 20, 35, 2), (troll.name, troll.minExp, troll.maxExp, troll.level));
        Assert.Equal(4, MonsterDatabase.GetMonsterData("Neck(Clone)").maxExp);
        var unknown = MonsterDatabase.GetMonsterData("Fenring(Clone)");
        Assert.Equal(("Fenring", 5, 10, 1), (unknown.name, unknown.minExp, unknown.maxExp, unknown.level));
    }
}
