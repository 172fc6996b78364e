/*
 * Adds four console commands once the game's terminal initializes, for checking and retrying the
 * client's token and XP sync by hand. The token command clears TokenSync's cache and request flag,
 * sends vhtoken's request RPC to the server peer, and then starts TokenSync.PollToken on the
 * plugin's MonoBehaviour, since a static class cannot run coroutines. The other commands read
 * TokenSync, XpSystem, ApiClient and the plugin's config entries. All of their output goes to the
 * plugin log, not the terminal.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace VhXp
{
    /// <summary>
    /// Terminal commands for manual token sync troubleshooting and status.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    public static class TerminalCommands
    {
        /// <summary>
        /// Runs after Terminal.InitTerminal. Each command object is built and never stored, so
        /// registration rests on the ConsoleCommand constructor.
        /// </summary>
        [HarmonyPostfix]
        private static void AddCommands()
        {
            // One try covers all four commands, so an exception while building one skips every
            // command after it and logs only its message.
            try
            {
                new Terminal.ConsoleCommand(
                    "vhxp_request_token",
                    "Manually request token from server",
                    args =>
                    {
                        // ZNet.instance is null outside a session, which this command treats as
                        // not connected.
                        if (ZNet.instance == null)
                        {
                            Plugin.Log.LogWarning("Not connected to a server");
                            return;
                        }

                        // A host or single-player game owns the token itself, so there is nothing
                        // to request.
                        if (ZNet.instance.IsServer())
                        {
                            Plugin.Log.LogInfo("You are the server. Token should be in vhtoken.cfg");
                            return;
                        }

                        Plugin.Log.LogInfo("Manually requesting token from server via vhtoken RPC...");
                        // Clearing first empties the cached token and the requested flag;
                        // otherwise PollToken's loop would end at once on a stale token.
                        TokenSync.ResetTokenCache();

                        if (ZRoutedRpc.instance != null)
                        {
                            var serverPeer = ZNet.instance.GetServerPeer();
                            // A null peer means the client has no server connection yet, so
                            // nothing is sent and no polling starts.
                            if (serverPeer != null)
                            {
                                // Call vhtoken's RequestToken RPC instead of vhxp's
                                ZRoutedRpc.instance.InvokeRoutedRPC(
                                    serverPeer.m_uid,
                                    "vhtoken RequestToken"
                                );
                                Plugin.Log.LogInfo($"Token request sent to server (peer {serverPeer.m_uid}) via 'vhtoken RequestToken' RPC");
                                // Polls vhtoken's cache once a second for up to 20 tries and
                                // queues an API sync when the token shows up.
                                Plugin.Instance.StartCoroutine(TokenSync.PollToken());
                            }
                            else
                            {
                                Plugin.Log.LogWarning("Could not get server peer");
                            }
                        }
                        else
                        {
                            Plugin.Log.LogWarning("RPC system not available");
                        }
                    });

                new Terminal.ConsoleCommand(
                    "vhxp_check_token",
                    "Check if we have a token",
                    args =>
                    {
                        if (ZNet.instance == null)
                        {
                            Plugin.Log.LogWarning("Not connected to a server");
                            return;
                        }

                        if (ZNet.instance.IsServer())
                        {
                            Plugin.Log.LogInfo("You are the server");
                            return;
                        }

                        // GetCachedToken returns an empty string rather than null when nothing is
                        // cached, so the emptiness check alone is enough.
                        var token = TokenSync.GetCachedToken();
                        if (string.IsNullOrEmpty(token))
                        {
                            Plugin.Log.LogWarning("No token cached. Use 'vhxp_request_token' to request one.");
                        }
                        else
                        {
                            // Only the length is logged, so the token value itself never reaches
                            // the log.
                            Plugin.Log.LogInfo($"Token cached: length {token.Length}");
                        }
                    });

                new Terminal.ConsoleCommand(
                    "vhxp_sync_now",
                    "Force immediate XP sync to API",
                    args =>
                    {
                        if (Player.m_localPlayer == null)
                        {
                            Plugin.Log.LogWarning("Local player not spawned");
                            return;
                        }

                        Plugin.Log.LogInfo("Forcing immediate API sync...");
                        // Does nothing when no ApiClient instance exists. No token check is made
                        // here, so the no-token case is left to QueueSync.
                        ApiClient.Instance?.QueueSync();
                    });

                new Terminal.ConsoleCommand(
                    "vhxp_status",
                    "Show vhxp status",
                    args =>
                    {
                        Plugin.Log.LogInfo("=== vhxp Status ===");
                        
                        if (Player.m_localPlayer != null)
                        {
                            // These four values are read from XpSystem only when a local player
                            // exists.
                            var level = XpSystem.Instance.GetLevel();
                            var currentXp = XpSystem.Instance.GetCurrentXp();
                            var totalXp = XpSystem.Instance.GetTotalXp();
                            var progress = XpSystem.Instance.GetXpProgress();
                            
                            Plugin.Log.LogInfo($"Level: {level}");
                            Plugin.Log.LogInfo($"Current XP: {currentXp}");
                            Plugin.Log.LogInfo($"Total XP: {totalXp}");
                            // Progress is a fraction, so 0.4237 prints as 42.4%.
                            Plugin.Log.LogInfo($"Progress: {progress * 100:F1}%");
                        }
                        else
                        {
                            Plugin.Log.LogWarning("Local player not spawned");
                        }

                        // Mode is skipped when no session exists. A host reports
                        // Server/Singleplayer, and only clients show token state.
                        if (ZNet.instance != null)
                        {
                            if (ZNet.instance.IsServer())
                            {
                                Plugin.Log.LogInfo("Mode: Server/Singleplayer");
                            }
                            else
                            {
                                Plugin.Log.LogInfo("Mode: Client");
                                var token = TokenSync.GetCachedToken();
                                Plugin.Log.LogInfo($"Token: {(string.IsNullOrEmpty(token) ? "NOT CACHED" : $"cached (length: {token.Length})")}");
                            }
                        }

                        // These read the config entries bound in Plugin.BindConfig at load and
                        // show whatever values they currently hold.
                        Plugin.Log.LogInfo($"API Sync: {(Plugin.EnableApiSync.Value ? "Enabled" : "Disabled")}");
                        Plugin.Log.LogInfo($"XP HUD: {(Plugin.ShowXpHud.Value ? "Visible" : "Hidden")}");
                        Plugin.Log.LogInfo("==================");
                    });

                Plugin.Log.LogInfo("[Commands] vhxp terminal commands registered");
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError($"[Commands] Error registering commands: {ex.Message}");
            }
        }

        /// <summary>
        /// Waits half a second, then, only on a connected client with a known server peer, invokes
        /// the 'vhxp RequestToken' RPC with this session's ID as its argument. Unlike
        /// vhxp_request_token, it starts no polling.
        /// </summary>
        private static IEnumerator DelayedTokenRequest()
        {
            yield return new WaitForSeconds(0.5f);
            
            // The checks run after the delay because the session may have ended during the wait.
            if (ZRoutedRpc.instance != null && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                var serverPeer = ZNet.instance.GetServerPeer();
                if (serverPeer != null)
                {
                    Plugin.Log.LogInfo($"Sending token request to server (peer: {serverPeer.m_uid})");
                    ZRoutedRpc.instance.InvokeRoutedRPC(
                        serverPeer.m_uid,
                        "vhxp RequestToken",
                        ZDOMan.GetSessionID()
                    );
                }
                else
                {
                    Plugin.Log.LogWarning("Server peer not found");
                }
            }
        }
    }
}
