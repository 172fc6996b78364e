/*
 * Finds the server auth token by trying sources in a fixed order and returning the first non-blank
 * value. It checks the token plugin's config file through BepInEx's ConfigFile and then by
 * scanning lines, next that plugin's public static config entry and then its GetCachedToken
 * method, both through reflection. After those comes the caller's fallback, and otherwise an empty
 * string. Each source sits in its own try block, so a failure is logged at debug level and the
 * next source is tried. RequestTokenFromServer only sends the routed RPC; callers then poll
 * GetServerToken until a value shows up.
 */
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace VhAvatar
{
    /// <summary>
    /// Locates the server auth token shared by the vhtoken mod.
    /// </summary>
    public static class TokenProvider
    {
        /// <summary>
        /// Because the config file is checked first, a token written there wins over one cached
        /// later from the server. The method is called for each upload and once a second while
        /// waiting for a token, and each call may open a config file.
        /// </summary>
        public static string GetServerToken(string fallbackToken = "", ManualLogSource log = null)
        {
            // First, try to read from vhtoken's config file directly (works from ANY plugin)
            // This is the most reliable method since it doesn't depend on the instance timing
            try
            {
                // Check both the <GUID>.cfg name and the shorter vhtoken.cfg name.
                string[] cfg_names = { "vhtoken.core.cfg", "vhtoken.cfg" };
                string configDir = BepInEx.Paths.ConfigPath;
                // The file named after the plugin GUID is checked before the shorter name, and a
                // file found first returns first.
                foreach (var cfg_name in cfg_names)
                {
                    string configPath = Path.Combine(configDir, cfg_name);
                    if (File.Exists(configPath))
                    {
                        // Primary: BepInEx's own ConfigFile API.
                        // "Server Token" is the section, "ServerAuthToken" is the key.
                        ConfigEntry<string> entry = new ConfigFile(configPath, false).Bind<string>("Server Token", "ServerAuthToken", "");

                        if (entry != null && !string.IsNullOrWhiteSpace(entry.Value))
                        {
                            log?.LogDebug($"[TokenProvider] Found token in {cfg_name} (length: {entry.Value.Length})");
                            return entry.Value;
                        }

                        // Fallback: direct file scan
                        string token = ManualParseToken(configPath);
                        if (!string.IsNullOrWhiteSpace(token))
                        {
                            log?.LogDebug($"[TokenProvider] Found token via manual parse in {cfg_name} (length: {token.Length})");
                            return token;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log?.LogDebug($"[TokenProvider] Could not read vhtoken config: {ex.Message}");
            }

            // Second, try to access vhtoken via reflection (if the other plugin is loaded)
            try
            {
                Type vhtokenPluginType = GetVhTokenPluginType();
                if (vhtokenPluginType != null)
                {
                    // A non-null public static Instance is required before the token field is
                    // read.
                    var instanceProp = vhtokenPluginType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);
                    var instance = instanceProp?.GetValue(null);
                    if (instance != null)
                    {
                        var serverAuthTokenField = vhtokenPluginType.GetField("ServerAuthToken", BindingFlags.Static | BindingFlags.Public);
                        // The as-cast gives null if the field holds anything other than a
                        // ConfigEntry<string>, and that source is then skipped.
                        var configEntry = serverAuthTokenField?.GetValue(null) as ConfigEntry<string>;
                        if (configEntry != null && !string.IsNullOrWhiteSpace(configEntry.Value))
                        {
                            log?.LogDebug($"[TokenProvider] Found token from vhtoken Plugin instance (length: {configEntry.Value.Length})");
                            return configEntry.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log?.LogDebug($"[TokenProvider] Could not access vhtoken Plugin: {ex.Message}");
            }

            // Third, try vhtoken's GetCachedToken method (runtime cache fallback)
            try
            {
                Type vhtokenPluginType = GetVhTokenPluginType();
                if (vhtokenPluginType != null)
                {
                    var getCachedTokenMethod = vhtokenPluginType.GetMethod("GetCachedToken", BindingFlags.Static | BindingFlags.Public);
                    // Called with no arguments. A return value that is not a string becomes null
                    // and is treated as "no token".
                    var cachedToken = getCachedTokenMethod?.Invoke(null, null) as string;
                    if (!string.IsNullOrWhiteSpace(cachedToken))
                    {
                        log?.LogDebug($"[TokenProvider] Found cached token from server (length: {cachedToken.Length})");
                        return cachedToken;
                    }
                }
            }
            catch (Exception ex)
            {
                log?.LogDebug($"[TokenProvider] Could not get cached token: {ex.Message}");
            }

            // Fourth, check for fallback token
            if (!string.IsNullOrWhiteSpace(fallbackToken))
            {
                log?.LogDebug($"[TokenProvider] Using fallback token (length: {fallbackToken.Length})");
                return fallbackToken;
            }

            log?.LogDebug("[TokenProvider] No token found, returning empty string");
            return string.Empty;
        }

        /// <summary>
        /// Manually parse a config file to find ServerAuthToken
        /// </summary>
        private static string ManualParseToken(string path)
        {
            try
            {
                // Any line whose key starts with ServerAuthToken, in any letter case, matches,
                // whatever section it is in; the first with a non-blank value wins. For example,
                // "ServerAuthToken = abc" gives "abc".
                string[] lines = File.ReadAllLines(path);
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    if (!trimmed.StartsWith("#") && trimmed.StartsWith("ServerAuthToken", StringComparison.OrdinalIgnoreCase))
                    {
                        int eqIndex = trimmed.IndexOf('=');
                        // Needs at least one character after '=', so "ServerAuthToken =" is
                        // skipped.
                        if (eqIndex >= 0 && eqIndex < trimmed.Length - 1)
                        {
                            string token = trimmed.Substring(eqIndex + 1).Trim();
                            if (!string.IsNullOrWhiteSpace(token))
                            {
                                return token;
                            }
                        }
                    }
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Find the vhtoken Plugin type via reflection
        /// </summary>
        private static Type GetVhTokenPluginType()
        {
            // Every loaded assembly is scanned on each call, with no caching, and an assembly that
            // throws on inspection is skipped.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var assemblyName = assembly.GetName().Name;
                    if (string.Equals(assemblyName, "vhtoken", StringComparison.OrdinalIgnoreCase))
                    {
                        Type pluginType = assembly.GetType("VhToken.Plugin");
                        if (pluginType != null)
                            return pluginType;
                    }
                }
                catch { }
            }
            return null;
        }

        public static string GetApiBaseUrl(ManualLogSource log = null)
        {
            // Hardcoded URL
            log?.LogDebug("[TokenProvider] Using API URL: https://avatar-api.example");
            // Returns a fixed value, independent of the BaseUrl setting that Plugin reads.
            return "https://avatar-api.example";
        }

        /// <summary>
        /// Request token from server via the vhtoken RPC (when received, it will be cached by vhtoken)
        /// </summary>
        public static void RequestTokenFromServer(ManualLogSource log = null)
        {
            // Only a connected client may ask. With no network instance, or on the server itself,
            // the method returns after a warning.
            if (ZNet.instance == null || ZNet.instance.IsServer())
            {
                log?.LogWarning("[TokenProvider] Cannot request token: not connected to server or is server");
                return;
            }

            if (ZRoutedRpc.instance == null)
            {
                log?.LogWarning("[TokenProvider] Cannot request token: ZRoutedRpc not available");
                return;
            }

            // The server peer can still be null early in a connection, so no request is sent then.
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            if (serverPeer == null)
            {
                log?.LogWarning("[TokenProvider] Cannot request token: server peer not available yet");
                return;
            }

            log?.LogInfo("[TokenProvider] Requesting token from server via vhtoken RPC...");
            // Fire and forget: no reply is awaited here. The patch coroutine polls GetServerToken
            // once a second, up to 15 times, for the result.
            ZRoutedRpc.instance.InvokeRoutedRPC(serverPeer.m_uid, "vhtoken RequestToken");
        }
    }
}
