/*
 * Renders off-screen PNG snapshots of the local player and turns them into upload payloads.
 * CapturePlayerPng moves the player's renderers onto a dedicated layer and draws them with a
 * temporary camera and light into a render texture. It then reads the pixels back and restores
 * layers and destroys the temporary objects in a finally block. CaptureOnSpawn waits for a local
 * player and runs CaptureAndUpload, while CaptureOnLogout does the same work synchronously. Both
 * take a portrait and a full-body image, build one AvatarPayload per non-empty image with identity
 * fields from ZNet, platform user info, Steam reflection and TokenProvider, and pass each to
 * AvatarApiClient without awaiting.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace VhAvatar
{
    /// <summary>
    /// Serialized property by property by AvatarApiClient. Every string defaults to empty, so a
    /// field that is never set is sent as "" rather than left out.
    /// </summary>
    public sealed class AvatarPayload
    {
        public string PlayerName { get; set; } = string.Empty;
        public string SteamId { get; set; } = string.Empty;
        public string ServerToken { get; set; } = string.Empty; // Server verification token
        public string ServerName { get; set; } = string.Empty; // Name of Valheim server
        public string WorldName { get; set; } = string.Empty;   // Name of Valheim world
        /// <summary>
        /// Filled with the round-trip "o" format of DateTime.UtcNow.
        /// </summary>
        public string CreatedUtc { get; set; } = string.Empty;
        /// <summary>
        /// Base64 grows the data by a third, so a 300,000-byte PNG becomes a 400,000-character
        /// string in the JSON body.
        /// </summary>
        public string ImagePngBase64 { get; set; } = string.Empty;
        public string AvatarType { get; set; } = "portrait"; // "portrait" or "fullbody"
    }

    public static class AvatarCapture
    {
        // Layer used to isolate the player's renderers for the capture camera
        private const int LayerAvatar = 30;

        /// <summary>
        /// Get the Valheim server/world name from ZNet.
        /// </summary>
        private static string GetServerName()
        {
            // Any exception, a null ZNet instance and a null name all give "Unknown". The value is
            // the world name, so ServerName and WorldName in a payload always hold the same
            // string.
            try
            {
                if (ZNet.instance != null)
                {
                    string worldName = ZNet.instance.GetWorldName();
                    return worldName ?? "Unknown";
                }
            }
            catch { }
            return "Unknown";
        }

        /// <summary>
        /// Get the Valheim world name.
        /// </summary>
        private static string GetWorldName()
        {
            return GetServerName(); // Same thing in Valheim
        }

        private static string GetServerTokenForPayload(BepInEx.Logging.ManualLogSource log)
        {
            try
            {
                // The empty fallback means the payload's ServerToken is "" when no source has a
                // token; the catch keeps a lookup failure from aborting payload construction.
                return TokenProvider.GetServerToken(string.Empty, log);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Get the Steam ID of the local player (for Steam users) or platform ID.
        /// </summary>
        private static string GetSteamId(Player player)
        {
            // Try to get platform ID from UserInfo
            BepInEx.Logging.ManualLogSource log = Plugin.Log;
            
            try
            {
                // Sources are tried in order, and the first non-blank value wins. The local user's
                // id comes first, turned into a string by whatever ToString its type has.
                var localUser = UserInfo.GetLocalUser();
                if (localUser != null)
                {
                    string idStr = localUser.UserId.ToString();
                    if (!string.IsNullOrWhiteSpace(idStr))
                    {
                        return idStr;
                    }
                }
            }
            catch { }
            
            // Fallback: Try ZNet.GetUID() which might be the Steam ID
            try
            {
                long uid = ZNet.GetUID();
                // Zero is treated as "no id yet" and falls through to the next source.
                if (uid != 0)
                {
                    return uid.ToString();
                }
            }
            catch { }
            
            // Fallback: Try to get Steam ID directly using reflection
            try
            {
                // If no assembly with one of these three names is loaded, the null-conditional
                // chain below yields null and the code falls through without throwing.
                var steamAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(
                    a => a.GetName().Name == "Steamworks.NET" ||
                         a.GetName().Name == "Steamworks" ||
                         a.GetName().Name == "steam_api64");
                
                var steamUserType = steamAssembly?.GetType("Steamworks.SteamUser");
                var getSteamIdMethod = steamUserType?.GetMethod("GetSteamID", 
                    System.Reflection.BindingFlags.Static | 
                    System.Reflection.BindingFlags.Public);
                
                var steamId = getSteamIdMethod?.Invoke(null, null);
                if (steamId != null)
                {
                    // SteamID has a property or field containing the actual ID
                    var idField = steamId.GetType().GetField("m_SteamID", 
                        System.Reflection.BindingFlags.Public | 
                        System.Reflection.BindingFlags.NonPublic | 
                        System.Reflection.BindingFlags.Instance);
                    if (idField != null)
                    {
                        var idValue = idField.GetValue(steamId);
                        string steamIdStr = idValue?.ToString();
                        if (!string.IsNullOrWhiteSpace(steamIdStr))
                        {
                            return steamIdStr;
                        }
                    }
                    
                    // Try property instead of field
                    var idProp = steamId.GetType().GetProperty("m_SteamID", 
                        System.Reflection.BindingFlags.Public | 
                        System.Reflection.BindingFlags.NonPublic | 
                        System.Reflection.BindingFlags.Instance);
                    if (idProp != null)
                    {
                        var idValue = idProp.GetValue(steamId);
                        string steamIdStr = idValue?.ToString();
                        if (!string.IsNullOrWhiteSpace(steamIdStr))
                        {
                            return steamIdStr;
                        }
                    }
                    
                    // Try ToString() which might give us the Steam ID
                    string steamIdToString = steamId.ToString();
                    if (!string.IsNullOrWhiteSpace(steamIdToString))
                    {
                        return steamIdToString;
                    }
                }
            }
            catch { }
            
            // Last resort: Use character ID
            try
            {
                // The character id is used only after every platform source has failed, and that
                // is logged as a warning.
                long playerId = player.GetPlayerID();
                if (playerId != 0)
                {
                    log.LogWarning($"[vhavatar] Using character ID as fallback: {playerId}");
                    return playerId.ToString();
                }
            }
            catch { }
            
            // Absolute last resort: Use the player profile's ID
            try
            {
                // Same non-zero rule, read from the active player profile instead of the Player
                // object.
                var profile = Game.instance?.GetPlayerProfile();
                if (profile != null)
                {
                    // GetPlayerID returns the character ID
                    long charId = profile.GetPlayerID();
                    if (charId != 0)
                    {
                        return charId.ToString();
                    }
                }
            }
            catch { }
            
            // Every source failed. The literal "unknown" is sent as the SteamId, lower-case unlike
            // the "Unknown" server name.
            log.LogError("[vhavatar] Failed to determine player ID");
            return "unknown";
        }

        /// <summary>
        /// Polls once per frame until a local player exists, then waits 3 seconds of scaled game
        /// time. Yielding the nested IEnumerator runs CaptureAndUpload inside this same coroutine.
        /// </summary>
        public static IEnumerator CaptureOnSpawn(Func<AvatarApiClient> clientFactory, BepInEx.Logging.ManualLogSource log)
        {
            while (Player.m_localPlayer == null) yield return null;
            
            yield return new WaitForSeconds(3f);
            
            yield return CaptureAndUpload(Player.m_localPlayer, clientFactory, log);
        }

        /// <summary>
        /// Synchronous capture on logout - simple and reliable
        /// </summary>
        public static void CaptureOnLogout(Player player, AvatarApiClient client, BepInEx.Logging.ManualLogSource log)
        {
            // Returns with no log when there is no player or no client.
            if (player == null || client == null) return;
            
            log.LogInfo("[vhavatar] Logout detected; capturing avatar...");
            
            try
            {
                // Capture both portrait and full body
                byte[] portraitPng = CapturePlayerPng(player, log, isPortrait: true);
                // Both images are taken before either payload is built. An exception from either
                // capture jumps to the catch, so neither upload is sent.
                byte[] fullBodyPng = CapturePlayerPng(player, log, isPortrait: false);

                if (portraitPng != null && portraitPng.Length > 0)
                {
                    var payload = new AvatarPayload
                    {
                        PlayerName = player.GetPlayerName(),
                        SteamId = GetSteamId(player),
                        ServerToken = GetServerTokenForPayload(log),
                        ServerName = GetServerName(),
                        WorldName = GetWorldName(),
                        CreatedUtc = DateTime.UtcNow.ToString("o"),
                        ImagePngBase64 = Convert.ToBase64String(portraitPng),
                        AvatarType = "portrait"
                    };
                    // The task is discarded. PostJsonAsync catches its own errors, so nothing is
                    // left unobserved.
                    client.SendAvatarAsync(payload); // Fire and forget (async)
                }

                if (fullBodyPng != null && fullBodyPng.Length > 0)
                {
                    var payload = new AvatarPayload
                    {
                        PlayerName = player.GetPlayerName(),
                        SteamId = GetSteamId(player),
                        ServerToken = GetServerTokenForPayload(log),
                        ServerName = GetServerName(),
                        WorldName = GetWorldName(),
                        CreatedUtc = DateTime.UtcNow.ToString("o"),
                        ImagePngBase64 = Convert.ToBase64String(fullBodyPng),
                        AvatarType = "fullbody"
                    };
                    client.SendAvatarAsync(payload); // Fire and forget (async)
                }
            }
            catch (Exception ex)
            {
                log.LogError($"[vhavatar] Logout capture failed: {ex.Message}");
            }
        }

        public static IEnumerator CaptureAndUpload(Player player, Func<AvatarApiClient> clientFactory, BepInEx.Logging.ManualLogSource log)
        {
            // The factory is called once, when the coroutine starts, so it reads the current
            // client at that moment.
            var client = clientFactory();
            if (client == null)
            {
                log.LogWarning("[vhavatar] No API client; skipping upload.");
                yield break;
            }

            byte[] portraitPng = null;
            byte[] fullBodyPng = null;

            try
            {
                // Capture BOTH portrait and full body during the same coroutine
                // (can't yield inside try-catch in all C# versions)
                log.LogInfo("[vhavatar] Capturing portrait...");
                // Each call builds and destroys its own camera, light and textures, so the two
                // captures share no state.
                portraitPng = CapturePlayerPng(player, log, isPortrait: true);
                
                log.LogInfo("[vhavatar] Capturing full body...");
                fullBodyPng = CapturePlayerPng(player, log, isPortrait: false);
            }
            catch (Exception ex)
            {
                log.LogError($"[vhavatar] Capture failed: {ex.Message}");
            }

            // Upload portrait
            if (portraitPng != null && portraitPng.Length > 0)
            {
                log.LogInfo($"[vhavatar] Portrait captured ({portraitPng.Length} bytes); uploading...");
                var payload = new AvatarPayload
                {
                    PlayerName = player.GetPlayerName(),
                    SteamId = GetSteamId(player),
                    ServerToken = GetServerTokenForPayload(log),
                    ServerName = GetServerName(),
                    WorldName = GetWorldName(),
                    CreatedUtc = DateTime.UtcNow.ToString("o"),
                    ImagePngBase64 = Convert.ToBase64String(portraitPng),
                    AvatarType = "portrait"
                };
                // GetSteamId and the token lookup, which may read config files from disk, run
                // again for each payload, so twice per capture.
                client.SendAvatarAsync(payload); // Fire and forget (async)
            }

            // Upload full body
            if (fullBodyPng != null && fullBodyPng.Length > 0)
            {
                log.LogInfo($"[vhavatar] Full body captured ({fullBodyPng.Length} bytes); uploading...");
                var payload = new AvatarPayload
                {
                    PlayerName = player.GetPlayerName(),
                    SteamId = GetSteamId(player),
                    ServerToken = GetServerTokenForPayload(log),
                    ServerName = GetServerName(),
                    WorldName = GetWorldName(),
                    CreatedUtc = DateTime.UtcNow.ToString("o"),
                    ImagePngBase64 = Convert.ToBase64String(fullBodyPng),
                    AvatarType = "fullbody"
                };
                client.SendAvatarAsync(payload); // Fire and forget (async)
            }
            
            // No yield comes before this point, so the whole capture and both send calls finish in
            // the coroutine's first step, within a single frame.
            yield break;
        }

        private static byte[] CapturePlayerPng(Player player, BepInEx.Logging.ManualLogSource log, bool isPortrait)
        {
            RenderTexture rt = null;
            Texture2D tex2d = null;
            GameObject camGo = null;
            GameObject lightGo = null;

            // Renderers are collected under the "Visual" child when it exists, otherwise under the
            // whole player object.
            Transform visual = player.transform.Find("Visual");
            if (visual == null)
            {
                log.LogWarning("[vhavatar] No Visual child found on player; using player root");
                visual = player.transform;
            }

            // true includes inactive children, so hidden parts also have their layer moved and
            // restored.
            Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);
            
            Transform leftHand = player.transform.Find("Visual/Armature/Hips/Spine/Spine1/Spine2/LeftShoulder/LeftArm/LeftForeArm/LeftHand");
            Transform rightHand = player.transform.Find("Visual/Armature/Hips/Spine/Spine1/Spine2/RightShoulder/RightArm/RightForeArm/RightHand");
            
            System.Collections.Generic.List<Renderer> rendererList = new System.Collections.Generic.List<Renderer>(renderers);
            if (leftHand != null)
                rendererList.AddRange(leftHand.GetComponentsInChildren<Renderer>(true));
            if (rightHand != null)
                rendererList.AddRange(rightHand.GetComponentsInChildren<Renderer>(true));
            
            // A renderer found both under Visual and under a hand bone would otherwise appear
            // twice. Its second saved layer would then already be LayerAvatar, and restoring in
            // index order would leave it on that layer.
            renderers = rendererList.Distinct().ToArray();
            
            // Parallel to renderers: oldLayers[i] holds the original layer of renderers[i].
            int[] oldLayers = new int[renderers.Length];

            try
            {
                for (int i = 0; i < renderers.Length; i++)
                {
                    oldLayers[i] = renderers[i].gameObject.layer;
                    // The capture camera draws whatever is on this layer when it renders, so these
                    // moved renderers are what appear in the image.
                    renderers[i].gameObject.layer = LayerAvatar;
                }

                camGo = new GameObject("VhAvatarCamera");
                Camera cam = camGo.AddComponent<Camera>();
                cam.clearFlags = CameraClearFlags.SolidColor;
                // A zero-alpha clear colour lets pixels the character does not cover stay
                // transparent in the ARGB32 texture and the PNG.
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                // 1 << 30 is a mask that selects layer 30 alone.
                cam.cullingMask = 1 << LayerAvatar;
                cam.orthographic = false;
                
                // A 35-degree vertical field of view with a 10 m far plane covers both framings,
                // since the camera sits at most about 3.5 m from its target.
                cam.fieldOfView = 35f;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 10f;
                
                // Render texture size
                // Portrait: 712x512
                // Full body: 712x768
                int rtWidth = 712;
                // Width stays 712, so the portrait is wider than tall (about 1.39:1) and the full
                // body is slightly taller than wide (about 0.93:1).
                int rtHeight = isPortrait ? 512 : 768;
                
                // The 24-bit depth buffer lets nearer body parts hide farther ones when the
                // character is drawn.
                rt = new RenderTexture(rtWidth, rtHeight, 24, RenderTextureFormat.ARGB32);
                rt.Create();
                cam.targetTexture = rt;

                lightGo = new GameObject("VhAvatarLight");
                Light light = lightGo.AddComponent<Light>();
                light.type = LightType.Directional;
                light.color = Color.white;
                light.intensity = 1.2f;
                light.shadows = LightShadows.None;
                // The light affects only the avatar layer, so it adds no light to the rest of the
                // scene.
                light.cullingMask = 1 << LayerAvatar;

                Vector3 playerForward = player.transform.forward;
                
                if (isPortrait)
                {
                    // PORTRAIT: Close-up on face/shoulders
                    Transform head = player.transform.Find("Visual/Armature/Hips/Spine/Spine1/Spine2/Neck/Head");
                    // Without the head bone, the target is 1.6 m above the player's root position.
                    Vector3 targetPos = head != null ? head.position : player.transform.position + Vector3.up * 1.6f;
                    
                    // Position camera close to face
                    cam.transform.position = targetPos + playerForward * 1.2f + Vector3.up * 0.15f;
                    // The camera sits 1.2 m in front of the face and 0.15 m above it, so LookAt
                    // tilts it slightly downward toward the face.
                    cam.transform.LookAt(targetPos);
                    
                    // Light from above and in front
                    lightGo.transform.position = targetPos + playerForward * 2f + Vector3.up * 2f;
                    lightGo.transform.LookAt(targetPos);
                }
                else
                {
                    // FULL BODY: Show entire character from head to toe
                    Vector3 playerPos = player.transform.position;
                    Vector3 centerPos = playerPos + Vector3.up * 0.9f; // Mid-body height
                    
                    // Position camera farther back for full body view
                    cam.transform.position = centerPos + playerForward * 3.5f + Vector3.up * 0.2f;
                    // The camera stands 3.5 m in front of a point 0.9 m above the feet. At 35
                    // degrees, the view spans about 2 × 3.5 × tan(17.5°) ≈ 2.2 m vertically,
                    // enough for head to toe.
                    cam.transform.LookAt(centerPos);
                    
                    // Light from in front and above
                    lightGo.transform.position = centerPos + playerForward * 4f + Vector3.up * 3f;
                    lightGo.transform.LookAt(centerPos);
                }

                // Draws one frame into rt right away, outside the normal camera loop.
                cam.Render();

                // Layers are restored as soon as the frame is drawn. The finally block sets the
                // same values again, which has no further effect.
                for (int i = 0; i < renderers.Length; i++)
                {
                    renderers[i].gameObject.layer = oldLayers[i];
                }

                // ReadPixels copies from whichever render texture is active, so rt must be made
                // active before the read.
                RenderTexture.active = rt;
                tex2d = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
                tex2d.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
                tex2d.Apply();

                // The PNG keeps the alpha channel of the RGBA32 readback.
                byte[] png = tex2d.EncodeToPNG();
                RenderTexture.active = null;
                
                log.LogInfo($"[vhavatar] Captured avatar PNG {png.Length} bytes (Resolution: {rt.width}x{rt.height}, Portrait: {isPortrait})");
                return png;
            }
            finally
            {
                // Also runs when an exception is thrown before the restore loop. The null check
                // skips renderers destroyed in the meantime.
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] != null)
                        renderers[i].gameObject.layer = oldLayers[i];
                }
                RenderTexture.active = null;
                
                // Unity's boolean conversion skips objects that were never created or are already
                // destroyed; each temporary object is released whether or not the capture
                // succeeded.
                if (tex2d) UnityEngine.Object.Destroy(tex2d);
                if (rt) UnityEngine.Object.Destroy(rt);
                if (lightGo) UnityEngine.Object.Destroy(lightGo);
                if (camGo) UnityEngine.Object.Destroy(camGo);
            }
        }
    }
}
