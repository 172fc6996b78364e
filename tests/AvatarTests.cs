using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace Tests;

public static class AvatarSetup
{
    /// <summary>
    /// Names without ".dll"; Game copies each one from the plugins folder under the solution root.
    /// </summary>
    public static readonly string[] Plugins = { "vhavatar", "vhtoken", "fastJSON" };

    public static Dictionary<string, string> Configs(string apiUrl, string token)
    {
        var c = new Dictionary<string, string> { ["vhavatar.core.cfg"] = $"[API]\nBaseUrl = {apiUrl}\n" };
        // A null token writes no vhtoken config file at all, so the plugin has to find the token
        // some other way (the server RPC) or upload without one.
        if (token != null) c["vhtoken.core.cfg"] = $"[Server Token]\nServerAuthToken = {token}\n";
        return c;
    }

    public static (int width, int height) PngSize(JsonElement body)
    {
        var png = Convert.FromBase64String(body.GetProperty("ImagePngBase64").GetString());
        Assert.Equal(0x89, png[0]);
        // A PNG starts with an 8-byte signature (first byte 0x89), then the IHDR chunk's 4-byte
        // length and 4-byte type. That puts the big-endian width at offset 16 and the height at
        // offset 20.
        return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }
}

public class AvatarTests
{
    [Fact]
    public void Load_logs_token_and_endpoint_and_batchmode_never_captures()
    {
        using var api = new Api();
        using var game = new Game(AvatarSetup.Plugins, AvatarSetup.Configs(api.Url, "tok-123")).Start("--batchmode --name Bob");
        // In batch mode the host sets the graphics device to Null, which the plugin treats as
        // headless. The spawn and logout give it the two usual chances to capture, and neither may
        // produce a request.
        game.Proc.Send("wait 10", "spawn", "wait 4", "logout");
        string log = game.Proc.Finish();

        // 7 is the length of "tok-123".
        Assert.Contains("[vhavatar] Server token loaded (length: 7)", log);
        Assert.Contains($"[vhavatar] Avatar API endpoint: {api.Url}/api/vhserver/avatar", log);
        Assert.Contains("[vhavatar] Headless/server detected; capture disabled.", log);
        Assert.DoesNotContain("Capturing", log);
        Assert.Empty(api.Requests);
    }

    [Fact]
    public void Single_player_spawn_uploads_portrait_and_fullbody()
    {
        using var api = new Api();
        using var game = new Game(AvatarSetup.Plugins, AvatarSetup.Configs(api.Url, "tok-123")).Start("--name Bob --userid 76561198000000042 --world Midgard");
        game.Proc.Send("wait 10", "spawn", "wait 5");
        // Two requests are expected, one body for each avatar type; 25 seconds covers the
        // 10-second wait plus the upload time.
        Assert.True(Build.WaitFor(() => api.Requests.Count >= 2, 25), game.Proc.Output);

        Assert.All(api.Requests, r => Assert.Contains("auth=Bearer tok-123", r));
        var bodies = api.Received("/api/vhserver/avatar");
        // Sorting descending puts "portrait" before "fullbody" ('p' > 'f'), so the check does not
        // depend on which upload arrives first.
        Assert.Equal(new[] { "portrait", "fullbody" }, bodies.Select(b => b.GetProperty("AvatarType").GetString()).OrderByDescending(t => t));
        foreach (var b in bodies)
        {
            Assert.Equal("Bob", b.GetProperty("PlayerName").GetString());
            Assert.Equal("76561198000000042", b.GetProperty("SteamId").GetString());
            Assert.Equal("Midgard", b.GetProperty("ServerName").GetString());
            Assert.Equal("Midgard", b.GetProperty("WorldName").GetString());
            Assert.True(DateTime.TryParse(b.GetProperty("CreatedUtc").GetString(), out _));
            var expected = b.GetProperty("AvatarType").GetString() == "portrait" ? (712, 512) : (712, 768);
            Assert.Equal(expected, AvatarSetup.PngSize(b));
        }
    }

    [Fact]
    public void Logout_uploads_the_pair_at_once()
    {
        using var api = new Api();
        using var game = new Game(AvatarSetup.Plugins, AvatarSetup.Configs(api.Url, "tok-123")).Start("--name Bob");
        // No wait between spawn and logout, so the pair must come from the capture done at logout
        // itself, within 5 seconds.
        game.Proc.Send("spawn", "logout");
        Assert.True(Build.WaitFor(() => api.Requests.Count >= 2, 5), game.Proc.Output);

        Assert.Contains("[vhavatar] Game.Logout called; capturing avatar before logout...", game.Proc.Output);
        Assert.Equal(new[] { "fullbody", "portrait" }, api.Received("/api/vhserver/avatar").Select(b => b.GetProperty("AvatarType").GetString()).OrderBy(t => t));
    }

    [Fact]
    public void Client_gets_the_server_token_by_rpc_and_uploads_with_it()
    {
        using var api = new Api();
        int port = Build.FreePort();
        using var server = new Game(AvatarSetup.Plugins, AvatarSetup.Configs(api.Url, "srv-9")).Start($"--batchmode --server {port} --world Midgard");
        // The client is only started once the server is listening, because the host exits with
        // code 1 if it has not joined within 20 game seconds.
        Assert.True(server.Proc.WaitForLine("Server listening"), server.Proc.Output);
        // The client gets no vhtoken config, so the "srv-9" seen on its requests can only have
        // come from the server's answer to the RPC.
        using var client = new Game(AvatarSetup.Plugins, AvatarSetup.Configs(api.Url, null)).Start($"--connect 127.0.0.1:{port} --name Cid");
        client.Proc.Send("wait 10", "spawn", "wait 10");
        Assert.True(Build.WaitFor(() => api.Requests.Count >= 2, 40), client.Proc.Output);

        Assert.Contains("[TokenProvider] Requesting token from server via vhtoken RPC...", client.Proc.Output);
        Assert.All(api.Requests, r => Assert.Contains("auth=Bearer srv-9", r));
        Assert.All(api.Received("/api/vhserver/avatar"), b => Assert.Equal("Cid", b.GetProperty("PlayerName").GetString()));
    }

    [Fact]
    public void Without_any_token_the_upload_goes_out_unauthenticated()
    {
        using var api = new Api();
        using var game = new Game(AvatarSetup.Plugins, AvatarSetup.Configs(api.Url, null)).Start("--name Bob");
        game.Proc.Send("spawn", "logout");
        Assert.True(Build.WaitFor(() => api.Requests.Count >= 2, 5), game.Proc.Output);

        // No token is in either config or the cache, so each logged request must show "auth=-"
        // instead of a bearer token.
        Assert.All(api.Requests, r => Assert.Contains("auth=-", r));
        Assert.Contains("[vhavatar] No server token available - uploading without authentication!", game.Proc.Output);
    }

    [Fact]
    public void Api_refusing_or_down_is_logged_and_the_game_goes_on()
    {
        using var api = new Api(token: "other");
        using (var game = new Game(AvatarSetup.Plugins, AvatarSetup.Configs(api.Url, "tok-123")).Start("--name Bob"))
        {
            game.Proc.Send("spawn", "logout", "wait 2");
            string log = game.Proc.Finish();
            Assert.Contains("[vhavatar] API responded 401", log);
            // "Quitting" shows the host got past the failed upload to its normal shutdown.
            Assert.Contains("Quitting", log);
        }
        // FreePort stops its listener before returning, so nothing answers on this port and the
        // POST itself fails.
        using (var game = new Game(AvatarSetup.Plugins, AvatarSetup.Configs($"http://127.0.0.1:{Build.FreePort()}", "tok-123")).Start("--name Bob"))
        {
            game.Proc.Send("spawn", "logout", "wait 2");
            string log = game.Proc.Finish();
            Assert.Contains("[vhavatar] Failed to POST avatar", log);
            Assert.Contains("Quitting", log);
        }
    }
}

public class AvatarCaptureTests
{
    [Fact]
    public void A_capture_puts_the_items_in_the_players_hands_back_on_their_layer()
    {
        var go = new UnityEngine.GameObject("Player(Clone)");
        var parent = go.transform;
        // Builds the chain Player(Clone)/Visual/Armature/…/RightHand/AxeBronze; after the loop,
        // parent is the innermost AxeBronze object.
        foreach (var bone in "Visual/Armature/Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightHand/AxeBronze".Split('/'))
        {
            var child = new UnityEngine.GameObject(bone);
            child.transform.SetParent(parent);
            parent = child.transform;
        }
        // A renderer on the held item, so the capture has something in the hand to move between
        // layers.
        parent.gameObject.AddComponent<UnityEngine.MeshRenderer>();
        var player = go.AddComponent<Player>();

        typeof(VhAvatar.AvatarCapture).GetMethod("CapturePlayerPng", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
            .Invoke(null, new object[] { player, new BepInEx.Logging.ManualLogSource("test"), true });
        // After the capture, the item must be back on layer 0, Unity's default layer, where it
        // started.
        Assert.Equal(0, parent.gameObject.layer);
    }
}

public class AvatarEquipmentTests
{
    [Fact]
    public void Equipment_changes_after_the_first_minute_capture_once_debounced()
    {
        using var api = new Api();
        using var game = new Game(AvatarSetup.Plugins, AvatarSetup.Configs(api.Url, "tok-123")).Start("--name Bob");
        // The 61-second wait takes the test past the first minute after spawning. The two equips,
        // 0.5 s apart, must merge into one detected change and one portrait/fullbody pair.
        game.Proc.Send("spawn", "wait 61", "equip AxeBronze", "wait 0.5", "equip ShieldWood", "wait 3");
        Assert.True(Build.WaitFor(() => api.Requests.Count >= 2, 80), game.Proc.Output);
        game.Proc.Send("equip HelmetBronze", "wait 3");
        // Waiting for the host's "> " echo proves the helmet command has run. The 3.5 s sleep then
        // outlasts the 3-second wait that follows it.
        Assert.True(game.Proc.WaitForLine("> equip HelmetBronze"));
        Thread.Sleep(3500);

        Assert.Equal(2, api.Requests.Count);
        // Times are when the test process read each line. A delay of roughly 2 s from the shield
        // equip (the last change) shows the debounce restarts on each change rather than counting
        // from the first.
        double delay = (game.Proc.When("[vhavatar] Capturing portrait...") - game.Proc.When("> equip ShieldWood")).TotalSeconds;
        Assert.InRange(delay, 1.5, 2.6);
        Assert.Single(game.Proc.Lines, l => l.line.Contains("Equipment change detected"));
    }
}
