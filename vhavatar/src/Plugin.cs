/*
 * Entry point that wires the mod together. Awake stores the plugin, its logger and one shared
 * AvatarApiClient in static fields that the Harmony patches and the capture code read. It then
 * applies every Harmony patch in this assembly. The base URL comes from the BepInEx config, while
 * the path is fixed, and the token found at startup becomes the client's fallback token. Patching
 * happens before the headless check, so the early return only skips the final log line.
 */
using System.Net.Http;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace VhAvatar
{
    /// <summary>
    /// A soft dependency lets the mod load without the token plugin, and makes it load after that
    /// plugin when both are present.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("vhtoken.core", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "vhavatar.core";
        public const string ModName = "vhavatar";
        public const string ModVersion = "1.0.0";

        internal static ManualLogSource Log;
        internal static AvatarApiClient ApiClient;
        internal static Plugin Instance;

        private Harmony _harmony;

        // Configurable API endpoint
        private ConfigEntry<string> ApiBaseUrl;
        private const string ApiPath      = "/api/vhserver/avatar";

        private void Awake()
        {
            Instance = this; // Store instance for coroutine access
            Log = Logger;

            // Get token from vhtoken instance (can look in multiple places)
            string serverToken = TokenProvider.GetServerToken("", Log);
            // This check runs only at startup. The client looks the token up again on every send,
            // so a token that arrives later is still used.
            if (string.IsNullOrWhiteSpace(serverToken))
            {
                Log.LogWarning("[vhavatar] No server token found. Please ensure vhtoken mod is installed and configured.");
            }
            else
            {
                Log.LogInfo($"[vhavatar] Server token loaded (length: {serverToken.Length})");
            }

            // Bind creates the entry with its default when the config file lacks it. The value is
            // read once here, so a new BaseUrl takes effect only after a restart.
            ApiBaseUrl = Config.Bind("API", "BaseUrl", "https://avatar-api.example", "Base URL of the avatar API");
            ApiClient = new AvatarApiClient(ApiBaseUrl.Value, ApiPath, Log, serverToken);
            Log.LogInfo($"[vhavatar] Avatar API endpoint: {ApiBaseUrl.Value}{ApiPath} (encoder: Unity ImageConversion)");

            _harmony = new Harmony(ModGuid);
            _harmony.PatchAll(System.Reflection.Assembly.GetExecutingAssembly());

            if (IsHeadless())
            {
                Log.LogInfo("[vhavatar] Headless/server detected; capture disabled.");
                return;
            }

            Log.LogInfo($"vhavatar {ModVersion} loaded");
        }

        private void OnDestroy()
        {
            // Removes only the patches applied under this plugin's Harmony id.
            _harmony?.UnpatchSelf();
        }

        private static bool IsHeadless()
        {
            // True in batch mode or when no graphics device exists, the two cases where the
            // capture camera could not render.
            return Application.isBatchMode || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;
        }
    }
}
