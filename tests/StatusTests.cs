/*
 * End-to-end and reflection tests for the vhstatus plugin. StatusSetup starts real game processes
 * wired to a local fake API. Each test drives them with console commands, then inspects the JSON
 * bodies and request summaries the Api object recorded, along with the processes' logs. Server
 * tests need only a server, client tests add one or two connected clients, and StatsRun is a
 * shared fixture whose single long session feeds both stats tests. StatusRuleTests reach private
 * helpers and static state through reflection instead of running a game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using VhStatus;
using Xunit;

namespace Tests;

/// <summary>
/// Shared helpers that start game processes configured against a given API and filter the events
/// that API recorded.
/// </summary>
public static class StatusSetup
{
    /// <summary>
    /// Every game process loads these three plugins; vhtoken's config file holds the
    /// ServerAuthToken that later shows up in the Bearer header.
    /// </summary>
    public static readonly string[] Plugins = { "vhstatus", "vhtoken", "fastJSON" };

    /// <summary>
    /// Starts a dedicated server for world Midgard on the given port. The extra text is appended
    /// after the [API] section, so it may open further sections such as [Logging].
    /// </summary>
    public static Game Server(string apiUrl, int port, string extra = "")
    {
        // Both the events and stats base URLs point at the same fake API, and vhtoken's file
        // carries srv-9, which the tests expect as "auth=Bearer srv-9".
        var configs = new Dictionary<string, string>
        {
            ["vhstatus.core.cfg"] = $"[API]\nStatsApiBaseUrl = {apiUrl}\nEventsApiBaseUrl = {apiUrl}\n{extra}",
            ["vhtoken.core.cfg"] = "[Server Token]\nServerAuthToken = srv-9\n",
        };
        var server = new Game(Plugins, configs).Start($"--batchmode --server {port} --world Midgard");
        // Blocks until the server logs that it is listening. If that times out, the assertion
        // fails with the whole process output as its message, as every Assert.True in this file
        // does.
        Assert.True(server.Proc.WaitForLine("Server listening"), server.Proc.Output);
        return server;
    }

    /// <summary>
    /// Starts a client that connects to the local server with the given name and user id. No config
    /// files are written, so the client runs with the plugins' defaults.
    /// </summary>
    public static Game Client(int port, string name, string userId) => new Game(Plugins).Start($"--connect 127.0.0.1:{port} --name {name} --userid {userId}");

    /// <summary>
    /// Keeps only the parsed bodies posted to the events path whose Type string equals the
    /// requested type, in the order received.
    /// </summary>
    public static List<JsonElement> Events(Api api, string type) =>
        api.Received("/api/vhserver/events").Where(e => e.GetProperty("Type").GetString() == type).ToList();
}

/// <summary>
/// Tests that need only a server process and the fake API.
/// </summary>
public class StatusServerTests
{
    /// <summary>
    /// ServerStart must be posted exactly once within ten seconds. It must carry the world name in
    /// three places, the port, a non-empty address and a parseable CreatedDate, and be sent with
    /// the token as a Bearer header.
    /// </summary>
    [Fact]
    public void Server_start_posts_a_ServerStart_event_with_the_token()
    {
        using var api = new Api();
        int port = Build.FreePort();
        using var server = StatusSetup.Server(api.Url, port);
        Assert.True(Build.WaitFor(() => StatusSetup.Events(api, "ServerStart").Count == 1, 10), server.Proc.Output);

        var e = StatusSetup.Events(api, "ServerStart")[0];
        Assert.Equal("Server started: Midgard", e.GetProperty("Message").GetString());
        Assert.Equal("Midgard", e.GetProperty("ServerName").GetString());
        Assert.Equal("Midgard", e.GetProperty("Data").GetProperty("worldName").GetString());
        Assert.Equal(port, e.GetProperty("ServerPort").GetInt32());
        // The same name and port also appear in the server's own log line, with the address after
        // " @ ".
        Assert.Contains($"[vhstatus] Server info: Midgard:{port} @ ", server.Proc.Output);
        Assert.False(string.IsNullOrEmpty(e.GetProperty("ServerAddress").GetString()));
        Assert.True(e.GetProperty("CreatedDate").TryGetDateTime(out _));
        Assert.Contains(api.Requests, r => r.StartsWith("POST /api/vhserver/events auth=Bearer srv-9"));
    }

    /// <summary>
    /// The server starts without a vhtoken config, so its first event goes out without a token. The
    /// token file written afterwards must be picked up for the event the later globalkey command
    /// causes.
    /// </summary>
    [Fact]
    public void A_token_set_after_the_start_is_read_from_vhtokens_file_for_later_events()
    {
        using var api = new Api();
        var server = new Game(StatusSetup.Plugins, new() { ["vhstatus.core.cfg"] = $"[API]\nStatsApiBaseUrl = {api.Url}\nEventsApiBaseUrl = {api.Url}\n" });
        using var _ = server.Start($"--batchmode --server {Build.FreePort()} --world Midgard");
        Assert.True(Build.WaitFor(() => StatusSetup.Events(api, "ServerStart").Count == 1, 30), server.Proc.Output);
        File.WriteAllText(Path.Combine(server.Dir, "BepInEx", "config", "vhtoken.core.cfg"), "[Server Token]\nServerAuthToken = srv-9\n");
        // A non-boss global key produces exactly one more event, which makes two events in total;
        // the wait lets it be sent before Finish.
        server.Proc.Send("globalkey nomap", "wait 2");
        server.Proc.Finish();

        var events = api.Requests.Where(r => r.StartsWith("POST /api/vhserver/events")).ToList();
        Assert.Equal(2, events.Count);
        // The first request is recorded with "auth=-", and the second with the Bearer token read
        // from the newly written file.
        Assert.Contains("auth=-", events[0]);
        Assert.Contains("auth=Bearer srv-9", events[1]);
    }

    /// <summary>
    /// Both keys produce GlobalKeyAdded in command order, while only the defeated_ key also
    /// produces one BossDefeated carrying the capitalised boss name.
    /// </summary>
    [Fact]
    public void Global_keys_post_GlobalKeyAdded_and_boss_keys_BossDefeated()
    {
        using var api = new Api();
        using var server = StatusSetup.Server(api.Url, Build.FreePort());
        server.Proc.Send("globalkey defeated_eikthyr", "globalkey nomap", "wait 2");
        server.Proc.Finish();

        Assert.Equal(new[] { "defeated_eikthyr", "nomap" }, StatusSetup.Events(api, "GlobalKeyAdded").Select(e => e.GetProperty("Data").GetProperty("key").GetString()));
        var boss = Assert.Single(StatusSetup.Events(api, "BossDefeated"));
        Assert.Equal("Eikthyr", boss.GetProperty("Data").GetProperty("bossName").GetString());
    }

    /// <summary>
    /// One fake API serves two servers in turn. The default config keeps the platform save-file
    /// listing out of the log, and setting Suppress Unity File Listing to false lets Unity's
    /// listing through.
    /// </summary>
    [Fact]
    public void The_save_file_listing_is_printed_only_when_not_suppressed()
    {
        using var api = new Api();
        using (var server = StatusSetup.Server(api.Url, Build.FreePort()))
            Assert.DoesNotContain("All files in platform save data", server.Proc.Finish());
        using (var server = StatusSetup.Server(api.Url, Build.FreePort(), "[Logging]\nSuppress Unity File Listing = false\n"))
            Assert.Contains("[Info   :Unity Log] All files in platform save data", server.Proc.Finish());
    }

    /// <summary>
    /// Covers two failure kinds: an API that rejects the token and a URL where nothing listens. In
    /// each case the server must log the failure and still execute the next console command.
    /// </summary>
    [Fact]
    public void Api_refusing_or_down_is_logged_and_the_server_goes_on()
    {
        // This fake API expects a different token, so the server's srv-9 requests are answered
        // with 401.
        using (var api = new Api(token: "other"))
        using (var server = StatusSetup.Server(api.Url, Build.FreePort()))
        {
            // Waiting eleven seconds lets at least one periodic onoff post fail before the global
            // key triggers an event post, so both kinds of request meet the failure.
            server.Proc.Send("wait 11", "globalkey nomap");
            string log = server.Proc.Finish();
            Assert.Contains("[vhstatus] API ERROR: Status 401", log);
            Assert.Contains("[vhstatus] API responded 401", log);
            Assert.Contains("> globalkey nomap", log);
        }
        // The API address uses a port from Build.FreePort on which no listener is started, so
        // every post fails to connect.
        using (var server = StatusSetup.Server($"http://127.0.0.1:{Build.FreePort()}", Build.FreePort()))
        {
            server.Proc.Send("wait 11", "globalkey nomap");
            string log = server.Proc.Finish();
            Assert.Contains("[vhstatus] Failed to send event", log);
            Assert.Contains("[vhstatus] Failed to send onoff status", log);
            Assert.Contains("> globalkey nomap", log);
        }
    }
}

/// <summary>
/// Tests that connect client processes to a server and check what the server posts for them or what
/// reaches them.
/// </summary>
public class StatusClientTests
{
    /// <summary>
    /// The first client spawns and logs out, which causes one PlayerLeave. The second client stays
    /// until the server is finished, and the server's shutdown must post the second PlayerLeave.
    /// </summary>
    [Fact]
    public void Join_logout_and_server_shutdown_post_PlayerJoin_and_PlayerLeave()
    {
        using var api = new Api();
        int port = Build.FreePort();
        using var server = StatusSetup.Server(api.Url, port);
        using (var ann = StatusSetup.Client(port, "Ann", "76561198000000011"))
        {
            ann.Proc.Send("spawn", "wait 2", "logout", "wait 1");
            ann.Proc.Finish();
        }
        using var ben = StatusSetup.Client(port, "Ben", "76561198000000012");
        // Both joins and the logout's leave must arrive before the server is finished, so the
        // second PlayerLeave can only come from the shutdown.
        Assert.True(Build.WaitFor(() => StatusSetup.Events(api, "PlayerLeave").Count == 1 && StatusSetup.Events(api, "PlayerJoin").Count == 2, 20), server.Proc.Output);
        server.Proc.Finish();

        // Join order across the two clients is not fixed, so the names are sorted. Leave order is
        // asserted as it arrives, since the first client left long before the shutdown.
        Assert.Equal(new[] { "Ann", "Ben" }, StatusSetup.Events(api, "PlayerJoin").Select(e => e.GetProperty("Player").GetProperty("Name").GetString()).OrderBy(n => n));
        Assert.Equal(new[] { "Ann", "Ben" }, StatusSetup.Events(api, "PlayerLeave").Select(e => e.GetProperty("Player").GetProperty("Name").GetString()));
    }

    /// <summary>
    /// The client must receive the config sync RPC about two seconds after its "Connected to
    /// server" line. The 1.8 to 3.2 second window absorbs logging and scheduling delay.
    /// </summary>
    [Fact]
    public void Server_syncs_its_config_to_a_client_two_seconds_after_it_connects()
    {
        using var api = new Api();
        int port = Build.FreePort();
        using var server = StatusSetup.Server(api.Url, port);
        using var ann = StatusSetup.Client(port, "Ann", "76561198000000011");
        ann.Proc.Send("wait 4");
        string log = ann.Proc.Finish();

        Assert.Contains("[vhstatus] RPC_ConfigSync called", log);
        double delay = (ann.Proc.When("RPC_ConfigSync called") - ann.Proc.When("Connected to server")).TotalSeconds;
        Assert.InRange(delay, 1.8, 3.2);
        Assert.Contains("[vhstatus] Config sent to client", server.Proc.Output);
    }

    /// <summary>
    /// Two clients stand at the same spot and both report a kill of the same boss, but only the
    /// first dealt damage (120 in one hit). The server must merge both reports into one
    /// BossKilledByPlayer event that lists both participants.
    /// </summary>
    [Fact]
    public void Boss_kill_by_a_hitter_and_a_killing_blow_posts_one_aggregated_event()
    {
        using var api = new Api();
        int port = Build.FreePort();
        using var server = StatusSetup.Server(api.Url, port);
        using var ann = StatusSetup.Client(port, "Ann", "76561198000000011");
        using var ben = StatusSetup.Client(port, "Ben", "76561198000000012");
        ann.Proc.Send("spawn", "move 1200 0 0", "hit Eikthyr 120", "wait 2", "kill Eikthyr", "wait 5");
        ben.Proc.Send("spawn", "move 1200 0 0", "wait 2", "kill Eikthyr", "wait 5");
        // After the first event arrives, the four-second sleep gives any duplicate time to appear,
        // so Assert.Single really checks the aggregation.
        Assert.True(Build.WaitFor(() => StatusSetup.Events(api, "BossKilledByPlayer").Count > 0, 20), server.Proc.Output);
        Thread.Sleep(4000);

        var e = Assert.Single(StatusSetup.Events(api, "BossKilledByPlayer"));
        var data = e.GetProperty("Data");
        Assert.Equal("Eikthyr", data.GetProperty("BossName").GetString());
        Assert.Equal("Ann", data.GetProperty("KillerName").GetString());
        Assert.Equal("Steam_76561198000000011", data.GetProperty("KillerSteamId").GetString());
        Assert.Equal("BlackForest", data.GetProperty("Biome").GetString());
        Assert.Equal(1202f, data.GetProperty("PositionX").GetSingle());
        // ToDictionary throws on a repeated name, so this also checks that each player is listed
        // once.
        var parts = data.GetProperty("Participants").EnumerateArray().ToDictionary(p => p.GetProperty("Name").GetString());
        Assert.Equal(new[] { "Ann", "Ben" }, parts.Keys.OrderBy(k => k));
        Assert.Equal(120f, parts["Ann"].GetProperty("DamageDealt").GetSingle());
        // The second client's report counts as one hit with no damage, which that client logs as a
        // killing blow without tracked damage.
        Assert.Equal(0f, parts["Ben"].GetProperty("DamageDealt").GetSingle());
        Assert.Equal(1, parts["Ben"].GetProperty("HitCount").GetInt32());
        Assert.Contains("[vhstatus] No damage tracked but got killing blow - sending anyway", ben.Proc.Output);
        Assert.Contains("[vhstatus] Found m_lastHit field - Boss kill tracking ready", ben.Proc.Output);
    }

    /// <summary>
    /// Without --server or --connect the game runs alone. The boss kill is handled locally, but
    /// sending events is refused outside a server, so the fake API receives nothing.
    /// </summary>
    [Fact]
    public void Single_player_has_no_server_to_send_to()
    {
        using var api = new Api();
        var configs = new Dictionary<string, string> { ["vhstatus.core.cfg"] = $"[API]\nStatsApiBaseUrl = {api.Url}\nEventsApiBaseUrl = {api.Url}\n" };
        using var game = new Game(StatusSetup.Plugins, configs).Start("--name Bob");
        game.Proc.Send("spawn", "wait 5", "equip AxeBronze", "wait 2", "hit Eikthyr 50", "kill Eikthyr", "wait 4");
        string log = game.Proc.Finish();

        Assert.Contains("[vhstatus] Server peer not found", log);
        Assert.Contains("[vhstatus] We are the server - processing boss kill directly", log);
        Assert.Contains("[vhstatus] Sending BossKilledByPlayer event to API...", log);
        // Only the log after the sending line is searched, so the refusal must come after the send
        // attempt.
        Assert.Contains("[vhstatus] Events can only be sent from server", log[log.IndexOf("Sending BossKilledByPlayer")..]);
        Assert.Empty(api.Requests);
    }
}

/// <summary>One server and a client that equips, walks and counts, connected for a little over a minute.</summary>
public class StatsRun : IDisposable
{
    /// <summary>
    /// The fixture owns one fake API and both processes for the whole stats test class. All the
    /// work happens in the constructor, so the tests only read results.
    /// </summary>
    public readonly Api Api = new();
    public readonly Game Server, Client;

    public StatsRun()
    {
        int port = Build.FreePort();
        Server = StatusSetup.Server(Api.Url, port);
        Client = new Game(StatusSetup.Plugins);
        // Seeding the client's character file with DistanceWalk=25 means the uploaded 35 shows
        // that the 10 units of "move 10 0 0" were added on top.
        Directory.CreateDirectory(Path.Combine(Client.Dir, "saves"));
        File.WriteAllText(Path.Combine(Client.Dir, "saves", "Ann.fch.txt"), "DistanceWalk=25\n");
        Client.Start($"--connect 127.0.0.1:{port} --name Ann --userid 76561198000000011");
        // The 63 second wait keeps the client connected past the equip-triggered upload, long
        // enough for a minute-timer upload and several ten-second onoff posts.
        Client.Proc.Send("spawn", "give Wood 20", "wait 5", "move 10 0 0", "equip AxeBronze", "equip ShieldWood", "stat EnemyKills 3", "wait 63");
        Client.Proc.Finish(90);
        // After the client exits, the server gets two seconds to post the leaving player's final
        // stats before it is finished itself.
        Thread.Sleep(2000);
        Server.Proc.Finish();
    }

    /// <summary>
    /// Disposes the processes before the API they posted to.
    /// </summary>
    public void Dispose()
    {
        Server.Dispose();
        Client.Dispose();
        Api.Dispose();
    }
}

/// <summary>
/// Both tests share one StatsRun through the class fixture and only read its recorded requests and
/// logs.
/// </summary>
public class StatusStatsTests : IClassFixture<StatsRun>
{
    private readonly StatsRun _run;
    public StatusStatsTests(StatsRun run) { _run = run; }

    /// <summary>
    /// At least four stats bodies are expected, triggered by equipping, by the minute timer and by
    /// leaving. Every stats request must carry both the server token and the player's Steam id.
    /// </summary>
    [Fact]
    public void Client_stats_reach_the_stats_api_after_equipping_every_minute_and_on_leaving()
    {
        var stats = _run.Api.Received("/api/vhserver/stats");
        Assert.True(stats.Count >= 4, string.Join("\n", _run.Api.Requests));
        Assert.All(_run.Api.Requests.Where(r => r.Contains("/stats")), r => Assert.Contains("auth=Bearer srv-9 steam=Steam_76561198000000011", r));
        // The first body is checked in detail: the inventory from "give Wood 20", both equipped
        // items, the EnemyKills stat set from the console, and the walked distance.
        var p = stats[0].GetProperty("PlayerStats");
        Assert.Equal("Ann", p.GetProperty("PlayerName").GetString());
        Assert.Contains(p.GetProperty("Inventory").EnumerateArray(), i => i.GetProperty("Name").GetString() == "Wood" && i.GetProperty("Stack").GetInt32() == 20);
        Assert.Equal("AxeBronze", p.GetProperty("EquippedWeapon").GetProperty("Name").GetString());
        Assert.Equal("ShieldWood", p.GetProperty("EquippedShield").GetProperty("Name").GetString());
        Assert.Equal(3f, p.GetProperty("EnemyKills").GetSingle());
        Assert.Equal(35f, p.GetProperty("DistanceWalk").GetSingle());

        // The immediate upload must follow the last equip command by about two seconds, measured
        // between the timestamps of the two log lines.
        double delay = (_run.Client.Proc.When("Equipment stable; triggering immediate stats upload") - _run.Client.Proc.When("> equip ShieldWood")).TotalSeconds;
        Assert.InRange(delay, 1.5, 2.5);
        Assert.True(_run.Client.Proc.Lines.Count(l => l.line.Contains("[vhstatus] Stats sent to server")) >= 2);
        Assert.Contains("[vhstatus] Server aggregating stats from 1 online clients", _run.Server.Proc.Output);
        Assert.Contains("[vhstatus] Sending final stats for disconnecting player", _run.Server.Proc.Output);
    }

    /// <summary>
    /// At one post every ten seconds, the run's length allows six to nine onoff bodies. At least
    /// four must list exactly the one connected player with a Steam-prefixed id.
    /// </summary>
    [Fact]
    public void Onoff_status_every_ten_seconds_names_the_online_players()
    {
        var onoff = _run.Api.Received("/api/vhserver/onoff");
        Assert.InRange(onoff.Count, 6, 9);
        Assert.All(onoff, o => Assert.Equal("Midgard", o.GetProperty("WorldName").GetString()));
        Assert.All(onoff, o => Assert.False(o.GetProperty("IsPublic").GetBoolean()));
        var online = onoff.Where(o => o.GetProperty("PlayerCount").GetInt32() == 1 && o.GetProperty("OnlinePlayers").GetArrayLength() == 1).ToList();
        Assert.True(online.Count >= 4);
        var player = online[0].GetProperty("OnlinePlayers")[0];
        Assert.Equal("Steam_76561198000000011", player.GetProperty("SteamId").GetString());
        Assert.Equal("Ann", player.GetProperty("PlayerName").GetString());
    }
}

/// <summary>
/// Tests that call private plugin helpers through reflection without starting a game.
/// </summary>
public class StatusRuleTests
{
    /// <summary>
    /// Includes both Static and Instance, so the same flags find static helpers on GameEventPatches
    /// and instance methods on StatusCollector.
    /// </summary>
    private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    /// <summary>
    /// Looks the method up by name alone, so the name must be unique among those members. The
    /// target is null for static methods.
    /// </summary>
    private static object Call(Type t, object target, string method, params object[] args) => t.GetMethod(method, Private).Invoke(target, args);

    /// <summary>
    /// Runs the same four cases against the static and the instance implementation. A numeric id
    /// gets "Steam_", any other id gets "Xbox_", and an id that already has its prefix comes back
    /// unchanged.
    /// </summary>
    [Fact]
    public void FormatPlayerId_prefixes_numeric_ids_Steam_and_others_Xbox()
    {
        var collector = new StatusCollector(new BepInEx.Logging.ManualLogSource("test"), false);
        foreach (var format in new Func<string, object>[] { id => Call(typeof(GameEventPatches), null, "FormatPlayerId", id), id => Call(typeof(StatusCollector), collector, "FormatPlayerId", id) })
        {
            Assert.Equal("Steam_76561198000000011", format("76561198000000011"));
            Assert.Equal("Steam_76561198000000011", format("Steam_76561198000000011"));
            Assert.Equal("Xbox_2535a1b2", format("2535a1b2"));
            Assert.Equal("Xbox_2535a1b2", format("Xbox_2535a1b2"));
        }
    }

    /// <summary>
    /// Both the defeated_ and boss_ prefixes count as boss keys. Known bosses get mapped names,
    /// while the sea serpent case expects the text after "defeated_" with underscores turned into
    /// spaces.
    /// </summary>
    [Fact]
    public void Boss_keys_are_recognised_and_named()
    {
        Assert.True((bool)Call(typeof(GameEventPatches), null, "IsBossKey", "defeated_eikthyr"));
        Assert.True((bool)Call(typeof(GameEventPatches), null, "IsBossKey", "boss_custom"));
        Assert.False((bool)Call(typeof(GameEventPatches), null, "IsBossKey", "nomap"));
        Assert.Equal("The Elder", Call(typeof(GameEventPatches), null, "GetBossNameFromKey", "defeated_gdking"));
        Assert.Equal("Yagluth", Call(typeof(GameEventPatches), null, "GetBossNameFromKey", "defeated_goblinking"));
        Assert.Equal("sea serpent", Call(typeof(GameEventPatches), null, "GetBossNameFromKey", "defeated_sea_serpent"));
    }

    /// <summary>
    /// Four reports arrive for one boss key. Steam_1 reports 50, 30 and 80 and must keep the
    /// highest, 80, not the last value or the sum of 160; Steam_2 keeps its single 10.
    /// </summary>
    [Fact]
    public void Aggregation_keeps_each_participants_highest_damage()
    {
        void Add(string steamId, float damage) => Call(typeof(GameEventPatches), null, "AddParticipantToFight", "defeated_bonemass", "Bonemass", "Bonemass(Clone)",
            UnityEngine.Vector3.zero, "Swamp", new BossParticipant { SteamId = steamId, Name = steamId, DamageDealt = damage, HitCount = 1 }, new[] { steamId });
        Add("Steam_1", 50f);
        Add("Steam_1", 30f);
        Add("Steam_2", 10f);
        Add("Steam_1", 80f);

        // Pending fights sit in a private static dictionary keyed by boss key. The fight is read
        // and then removed, so no leftover state reaches other tests.
        var fights = (IDictionary)typeof(GameEventPatches).GetField("_pendingBossFights", Private).GetValue(null);
        var fight = fights["defeated_bonemass"];
        var participants = (Dictionary<string, BossParticipant>)fight.GetType().GetProperty("Participants").GetValue(fight);
        fights.Remove("defeated_bonemass");
        Assert.Equal(80f, participants["Steam_1"].DamageDealt);
        Assert.Equal(10f, participants["Steam_2"].DamageDealt);
        // NearbyPlayers must be the union of the single-id arrays passed with each report.
        Assert.Equal(new[] { "Steam_1", "Steam_2" }, ((string[])fight.GetType().GetProperty("NearbyPlayers").GetValue(fight)).OrderBy(n => n));
    }
}
