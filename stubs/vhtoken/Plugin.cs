// Stand-in for vhtoken, the maker's separate token mod: holds the server token ([Server Token] ServerAuthToken) and the
// API's base URL ([API] ApiBaseUrl) in vhtoken.core.cfg; the server answers "vhtoken RequestToken" with its token,
// which the client caches.
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace VhToken
{
    [BepInPlugin("vhtoken.core", "vhtoken", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }
        public static ConfigEntry<string> ServerAuthToken;
        public static ConfigEntry<string> ApiBaseUrl;
        internal static ManualLogSource Log;
        private static string _cachedToken = string.Empty;
        private ZRoutedRpc _registeredOn;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            ServerAuthToken = Config.Bind("Server Token", "ServerAuthToken", "", "Token the server sends with its API calls");
            ApiBaseUrl = Config.Bind("API", "ApiBaseUrl", "https://api.example", "Base URL of the API");
        }

        private void Update()
        {
            if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == _registeredOn) return;
            _registeredOn = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register("vhtoken RequestToken", RPC_RequestToken);
            ZRoutedRpc.instance.Register<string>("vhtoken ReceiveToken", RPC_ReceiveToken);
        }

        private static void RPC_RequestToken(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            Log.LogInfo($"Token requested by peer {sender}");
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "vhtoken ReceiveToken", ServerAuthToken.Value);
        }

        private static void RPC_ReceiveToken(long sender, string token)
        {
            _cachedToken = token ?? string.Empty;
            Log.LogInfo($"Token received from server (length: {_cachedToken.Length})");
        }

        public static string GetCachedToken() => _cachedToken;
    }

    public static class TokenProvider
    {
        public static string GetServerToken(string fallbackToken, ManualLogSource log)
        {
            // Before the plugin has woken (a mod loaded earlier asking), the token is read from its file.
            var entry = Plugin.ServerAuthToken ?? new ConfigFile(Path.Combine(Paths.ConfigPath, "vhtoken.core.cfg"), false).Bind("Server Token", "ServerAuthToken", "");
            string token = entry.Value;
            if (string.IsNullOrWhiteSpace(token)) token = Plugin.GetCachedToken();
            return string.IsNullOrWhiteSpace(token) ? fallbackToken ?? string.Empty : token;
        }

        public static string GetApiBaseUrl(ManualLogSource log) => Plugin.ApiBaseUrl?.Value ?? string.Empty;
    }
}
