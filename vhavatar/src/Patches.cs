using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace VhAvatar
{
    // Capture on Logout - simple, reliable, no game changes
    [HarmonyPatch(typeof(Game), "Logout")]
    public static class Game_Logout_Patch
    {
        [HarmonyPrefix]
        static void Prefix()
        {
            // Batch mode has no rendering, and without a local player there is nothing to capture.
            if (Application.isBatchMode || Player.m_localPlayer == null) return;

            Plugin.Log.LogInfo("[vhavatar] Game.Logout called; capturing avatar before logout...");
            AvatarCapture.CaptureOnLogout(Player.m_localPlayer, Plugin.ApiClient, Plugin.Log);
        }
    }

    // Capture after Player.OnSpawned (best time to capture)
    // OnSpawned is called AFTER the player is fully loaded and in the world
    // This is the perfect time to capture the avatar
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    public static class Player_OnSpawned_Patch
    {
        private static float _lastSpawnCaptureTime = 0f;

        [HarmonyPostfix]
        static void Postfix(Player __instance)
        {
            // Spawns of other players also pass through here; only the local player is captured,
            // and Plugin.Instance is needed to host the coroutines.
            if (Application.isBatchMode || __instance != Player.m_localPlayer || Plugin.Instance == null)
                return;

            // Cooldown: Don't capture again if we just did
            if (Time.time - _lastSpawnCaptureTime < 10f)
            {
                return;
            }
            // The stamp is taken before any token wait, so a second spawn within 10 seconds is
            // dropped even while the first capture is still pending.
            _lastSpawnCaptureTime = Time.time;

            // Best time to capture: right after player spawns.
            // Only request a token when in a true client/server session.
            // In a local single-player world (no joined server) ZNet.instance is null or IsServer() - do NOT wait for a token that never arrives.
            bool clientSession = ZNet.instance != null && !ZNet.instance.IsServer();
            if (clientSession)
            {
                // Capture runs inside the coroutine, so this branch must return instead of also
                // falling through to the local-world capture.
                Plugin.Instance.StartCoroutine(RequestTokenAndCapture());
                return;
            }
            // Local world: capture without waiting for token
            Plugin.Instance.StartCoroutine(AvatarCapture.CaptureOnSpawn(() => Plugin.ApiClient, Plugin.Log));
        }

        /// <summary>
        /// Worst case is 2s before the request plus 15 one-second checks, so capture starts about
        /// 17s after spawn, with or without a token.
        /// </summary>
        private static System.Collections.IEnumerator RequestTokenAndCapture()
        {
            yield return new WaitForSeconds(2f);

            TokenProvider.RequestTokenFromServer(Plugin.Log);

            // Wait a bit for token to arrive (up to 15 seconds)
            int attempts = 0;
            while (attempts < 15)
            {
                yield return new WaitForSeconds(1f);
                // An empty fallback means only a token from a vhtoken source ends the wait early.
                if (!string.IsNullOrWhiteSpace(TokenProvider.GetServerToken("", Plugin.Log)))
                    break;
                attempts++;
            }
            
            if (string.IsNullOrWhiteSpace(TokenProvider.GetServerToken("", Plugin.Log)))
            {
                Plugin.Log.LogWarning("[vhavatar] No server token available");
            }
            // Capture still goes ahead without a token.
            Plugin.Instance.StartCoroutine(AvatarCapture.CaptureOnSpawn(() => Plugin.ApiClient, Plugin.Log));
        }
    }

    /// <summary>
    /// Helper class for debounced equipment capture
    /// </summary>
    public static class EquipmentCaptureHelper
    {
        private static float _lastCaptureTime = 0f;
        private static float _lastEquipmentChangeTime = 0f;
        private static bool _captureScheduled = false;
        private static Coroutine _pendingCapture = null;
        /// <summary>
        /// Example: changes at t=0, 1.0 and 2.0 end the wait loop around t=3.5, and capture starts
        /// near t=3.8.
        /// </summary>
        private const float DebounceDelay = 1.5f; // Wait 1.5s after last equipment change
        private const float CaptureCooldown = 60f;   // Don't capture again within 60s
        
        /// <summary>
        /// The change time is refreshed even during cooldown, but a change inside the cooldown is
        /// dropped rather than deferred.
        /// </summary>
        public static void OnEquipmentChanged()
        {
            // Update last change time
            _lastEquipmentChangeTime = Time.time;
            
            // Skip if we just captured recently (within cooldown)
            if (Time.time - _lastCaptureTime < CaptureCooldown)
            {
                return;
            }
            
            // Schedule a capture unless one is already pending
            if (!_captureScheduled && Plugin.Instance != null)
            {
                // Set before StartCoroutine so repeated calls in the same burst never start a
                // second coroutine.
                _captureScheduled = true;
                _pendingCapture = Plugin.Instance.StartCoroutine(DebouncedCapture());
            }
            // If capture already scheduled, the coroutine will see our updated time
        }
        
        private static System.Collections.IEnumerator DebouncedCapture()
        {
            Plugin.Log.LogInfo("[vhavatar] Equipment change detected, waiting for more changes...");
            
            // Wait until there have been no changes for DebounceDelay seconds
            while (Time.time - _lastEquipmentChangeTime < DebounceDelay)
            {
                // Polling every 0.2s means the quiet period can overrun DebounceDelay by up to one
                // poll.
                yield return new WaitForSeconds(0.2f);
            }
            
            Plugin.Log.LogInfo("[vhavatar] Equipment stable, capturing avatar...");
            
            // Small delay to ensure visuals are updated
            yield return new WaitForSeconds(0.3f);
            
            // Update capture time and reset scheduled flag BEFORE capture
            _lastCaptureTime = Time.time;
            // Because _lastCaptureTime is set first, changes made during the upload fall inside
            // the cooldown and do not reschedule.
            _captureScheduled = false;
            _pendingCapture = null;
            
            // Capture and upload
            yield return AvatarCapture.CaptureAndUpload(Player.m_localPlayer, () => Plugin.ApiClient, Plugin.Log);
        }
    }

    // Capture when ANY equipment changes (weapons, armor, hats, interior, etc.)
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    public static class Humanoid_EquipItem_Patch
    {
        [HarmonyPostfix]
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // A rejected equip changes nothing visible.
            if (!__result) return; // Equip failed
            if (Plugin.Instance == null) return;
            if (__instance != Player.m_localPlayer) return; // Only capture for local player

            EquipmentCaptureHelper.OnEquipmentChanged();
        }
    }

    // Capture when equipment is REMOVED
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    public static class Humanoid_UnequipItem_Patch
    {
        [HarmonyPostfix]
        static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (Plugin.Instance == null) return;
            if (__instance != Player.m_localPlayer) return; // Only capture for local player
            // A null item means nothing was unequipped, so no visual change.
            if (item == null) return; // No item was removed

            EquipmentCaptureHelper.OnEquipmentChanged();
        }
    }
}
