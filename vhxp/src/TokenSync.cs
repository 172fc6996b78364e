/*
 * Keeps a client-side copy of the server's token, read by reflection from the separately loaded
 * vhtoken plugin, and queues an ApiClient sync once the token arrives. When Game.Start runs on a
 * client, a coroutine waits three seconds, sends vhtoken's request RPC if none is pending and then
 * polls vhtoken's cache. A local player spawn makes one more read or request. _tokenRequested
 * blocks repeat requests and _cachedServerToken ends polling; both are cleared on ZNet shutdown or
 * by ResetTokenCache. The cache is only ever set to a non-blank string, so it is either null or
 * usable.
 */
using System;
using System.Collections;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace VhXp
{
    [HarmonyPatch]
    public static class TokenSync
    {
        /// <summary>
        /// Null until a non-blank token is read from vhtoken.
        /// </summary>
        private static string? _cachedServerToken;
        /// <summary>
        /// Set only once the RPC has actually been sent to a known server peer.
        /// </summary>
        private static bool _tokenRequested = false;
        
        private static BepInEx.Logging.ManualLogSource Log => Plugin.Log;

        /// <summary>
        /// Returns an empty string instead of null, so callers can test it with
        /// string.IsNullOrEmpty.
        /// </summary>
        public static string GetCachedToken() => _cachedServerToken ?? string.Empty;

        /// <summary>
        /// Check if we have a cached token.
        /// </summary>
        public static bool HasToken() => !string.IsNullOrWhiteSpace(_cachedServerToken);

        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void OnGameStart()
        {
            // Without the routed RPC system there is no way to ask the server, so nothing starts.
            if (ZRoutedRpc.instance == null) return;

            if (ZNet.instance != null && !ZNet.instance.IsServer())
            {
                Log.LogInfo("[TokenSync] Client mode - will request token from vhtoken mod");
                // The coroutine runs on the plugin instance because a static class has no
                // MonoBehaviour to host it.
                Plugin.Instance.StartCoroutine(RequestAndPollToken());
            }
        }

        private static IEnumerator RequestAndPollToken()
        {
            // The delay gives the connection time to settle. The session is checked again
            // afterwards, since it may have ended or this instance may be the server.
            yield return new WaitForSeconds(3f);

            if (ZNet.instance == null || ZNet.instance.IsServer()) yield break;

            if (!_tokenRequested)
            {
                RequestTokenFromServer();
            }

            // The nested enumerator runs as a sub-coroutine. Polling still happens when no request
            // was sent, in case vhtoken already holds a token.
            yield return PollToken();
        }

        /// <summary>
        /// Poll vhtoken's cache until the server's token is there.
        /// </summary>
        internal static IEnumerator PollToken()
        {
            int attempts = 0;
            // If a token is already cached, the loop body never runs and no wait happens. Each
            // attempt waits before it reads, so the 20th read lands about 20 seconds in.
            while (string.IsNullOrWhiteSpace(_cachedServerToken) && attempts < 20)
            {
                attempts++;
                yield return new WaitForSeconds(1f);
                
                var token = GetTokenFromVhToken();
                if (!string.IsNullOrWhiteSpace(token))
                {
                    _cachedServerToken = token;
                    Log.LogInfo($"[TokenSync] Retrieved token from vhtoken mod (length: {token.Length})");
                    
                    if (ApiClient.Instance != null)
                    {
                        Log.LogInfo("[TokenSync] Token received, triggering API sync...");
                        ApiClient.Instance.QueueSync();
                    }
                    yield break;
                }
                
                // Logs only at attempts 5, 10, 15 and 20.
                if (attempts % 5 == 0)
                {
                    Log.LogDebug($"[TokenSync] Still waiting for token from vhtoken... (attempt {attempts}/20)");
                }
            }

            if (string.IsNullOrWhiteSpace(_cachedServerToken))
            {
                // No further polling happens unless PollToken is started again, for example by the
                // vhxp_request_token command.
                Log.LogWarning("[TokenSync] Failed to retrieve token from vhtoken after 20 seconds");
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        [HarmonyPostfix]
        private static void OnPlayerSpawned(Player __instance)
        {
            // Spawn fires for every player object, so only the local one is handled, and only on a
            // client.
            if (__instance != Player.m_localPlayer) return;
            
            if (ZNet.instance == null || ZNet.instance.IsServer()) return;
            
            Log.LogInfo("[TokenSync] OnSpawned: Local player spawned, checking token...");
            
            // Reads vhtoken once and starts no polling itself. If nothing is found and no request
            // is pending, it sends a request.
            if (string.IsNullOrWhiteSpace(_cachedServerToken))
            {
                var token = GetTokenFromVhToken();
                if (!string.IsNullOrWhiteSpace(token))
                {
                    _cachedServerToken = token;
                    Log.LogInfo($"[TokenSync] Retrieved token on spawn (length: {token.Length})");
                    
                    if (ApiClient.Instance != null)
                    {
                        ApiClient.Instance.QueueSync();
                    }
                }
                else if (!_tokenRequested)
                {
                    RequestTokenFromServer();
                }
            }
        }

        /// <summary>
        /// Request the token from the server via vhtoken RPC.
        /// </summary>
        private static void RequestTokenFromServer()
        {
            // ZNet.instance is not checked here; every caller checks it before calling.
            if (ZRoutedRpc.instance == null)
            {
                Log.LogWarning("[TokenSync] ZRoutedRpc.instance is null, cannot request token");
                return;
            }

            Log.LogInfo("[TokenSync] Requesting token from server via vhtoken RPC...");

            var serverPeer = ZNet.instance.GetServerPeer();
            if (serverPeer != null)
            {
                var serverPeerId = serverPeer.m_uid;
                Log.LogInfo($"[TokenSync] Server peer ID: {serverPeerId}");
                
                // Use vhtoken's RPC instead of vhxp's
                ZRoutedRpc.instance.InvokeRoutedRPC(serverPeerId, "vhtoken RequestToken");
                // The flag is set only after sending, so a failed peer lookup leaves it clear for
                // RetryTokenRequest.
                _tokenRequested = true;
                Log.LogInfo("[TokenSync] Token request sent to server via 'vhtoken RequestToken' RPC");
            }
            else
            {
                Log.LogWarning("[TokenSync] Could not get server peer - retrying in 2 seconds...");
                // Each retry that still finds no peer schedules another. Retries therefore repeat
                // every two seconds until a peer is found, a request is sent elsewhere or the
                // session ends.
                Plugin.Instance.StartCoroutine(RetryTokenRequest());
            }
        }

        private static IEnumerator RetryTokenRequest()
        {
            yield return new WaitForSeconds(2f);
            // Skips the retry when a request went out in the meantime, the session ended or this
            // instance is the server.
            if (!_tokenRequested && ZNet.instance != null && !ZNet.instance.IsServer())
            {
                Log.LogInfo("[TokenSync] Retrying token request...");
                RequestTokenFromServer();
            }
        }

        private static string GetTokenFromVhToken()
        {
            try
            {
                // Matches by simple assembly name among the assemblies already loaded in the
                // domain, so vhtoken must already be loaded.
                var vhtokenAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "vhtoken");

                if (vhtokenAssembly != null)
                {
                    var pluginType = vhtokenAssembly.GetType("VhToken.Plugin");
                    if (pluginType != null)
                    {
                        // Looks only for a public static GetCachedToken and invokes it with no
                        // arguments. A version that takes parameters throws, and the catch below
                        // handles it.
                        var method = pluginType.GetMethod("GetCachedToken", 
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                        
                        if (method != null)
                        {
                            // A return value that is not a string becomes null through the as cast
                            // and counts as no token.
                            var token = method.Invoke(null, null) as string;
                            if (!string.IsNullOrWhiteSpace(token))
                            {
                                return token;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogDebug($"[TokenSync] Could not get token from vhtoken: {ex.Message}");
            }

            // Every miss, whether assembly, type, method or blank value, ends here with an empty
            // string.
            return string.Empty;
        }

        /// <summary>
        /// Reset the token cache (call on disconnect).
        /// </summary>
        public static void ResetTokenCache()
        {
            _cachedServerToken = null;
            // Clearing the flag as well lets the next spawn, game start or command send a fresh
            // request.
            _tokenRequested = false;
            Log.LogDebug("[TokenSync] Token cache reset");
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        [HarmonyPostfix]
        private static void OnDisconnect()
        {
            // Runs after ZNet.Shutdown, so a token from one server is not reused on the next
            // connection.
            ResetTokenCache();
            Log.LogDebug("[TokenSync] Reset token on disconnect");
        }
    }
}
