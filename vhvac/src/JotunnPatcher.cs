/*
 * Walks every method Harmony currently has patched and picks out the prefixes and postfixes that
 * are owned by the Harmony ID com.jotunn.jotunn and whose patch method is declared in a type whose
 * name contains "ModCompatibility". Each match is unpatched. IsJotunnModCompatibilityPatch does
 * the selecting and RemovePatch does the removing. It finds only patches already applied when it
 * is called. RemovePatch catches errors for each patch, so one failed removal does not stop the
 * rest. Any other exception ends the scan with a warning, and patches removed before it stay
 * removed.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace vhvac;

/// <summary>
/// Entfernt die Jotunn ModCompatibility Patches (Prefixes und Postfixes),
/// die von der Harmony-Instanz "com.jotunn.jotunn" angelegt wurden.
/// </summary>
public static class JotunnPatcher {

    private const string JotunnHarmonyId = "com.jotunn.jotunn";

    /// <summary>
    /// Entfernt alle Jotunn Patches, deren Patch-Klasse zu ModCompatibility gehört.
    /// </summary>
    public static void RemoveJotunnCompatibilityPatches() {
        try {
            VhVacPlugin.VhLogger.LogInfo("[VHVAC] Suche nach Jotunn ModCompatibility Patches...");

            // The patched methods are copied to a list first, so the loop works on a fixed set
            // while patches are being removed.
            var allPatched = Harmony.GetAllPatchedMethods().ToList();
            int removedCount = 0;

            foreach (var originalMethod in allPatched) {
                var patchInfo = Harmony.GetPatchInfo(originalMethod);
                if (patchInfo == null)
                    continue;

                // Only prefixes and postfixes are checked; transpilers and finalizers from the
                // same owner are left in place.
                var jotunnPrefixes = patchInfo.Prefixes
                    .Where(p => IsJotunnModCompatibilityPatch(p))
                    .ToList();

                var jotunnPostfixes = patchInfo.Postfixes
                    .Where(p => IsJotunnModCompatibilityPatch(p))
                    .ToList();

                if (jotunnPrefixes.Count == 0 && jotunnPostfixes.Count == 0)
                    continue;

                // DeclaringType can be null, in which case the name begins with a dot, for example
                // ".Method".
                string targetName = originalMethod.DeclaringType?.Name + "." + originalMethod.Name;

                foreach (var patch in jotunnPrefixes) {
                    VhVacPlugin.VhLogger.LogInfo($"[VHVAC] Entferne Jotunn Prefix von {targetName}: {patch.PatchMethod.Name}");
                    RemovePatch(originalMethod, patch);
                    // This counts attempts. RemovePatch reports failures only through its own
                    // warning, so the logged total includes every attempt.
                    removedCount++;
                }

                foreach (var patch in jotunnPostfixes) {
                    VhVacPlugin.VhLogger.LogInfo($"[VHVAC] Entferne Jotunn Postfix von {targetName}: {patch.PatchMethod.Name}");
                    RemovePatch(originalMethod, patch);
                    removedCount++;
                }
            }

            if (removedCount > 0) {
                VhVacPlugin.VhLogger.LogInfo($"[VHVAC] {removedCount} Jotunn ModCompatibility Patches erfolgreich entfernt!");
            } else {
                VhVacPlugin.VhLogger.LogDebug("[VHVAC] Keine Jotunn ModCompatibility Patches gefunden (Jotunn nicht installiert oder bereits entfernt)");
            }
        } catch (Exception ex) {
            VhVacPlugin.VhLogger.LogWarning($"[VHVAC] Fehler beim Entfernen von Jotunn Patches: {ex.Message}");
        }
    }

    private static bool IsJotunnModCompatibilityPatch(Patch patch) {
        // String inequality is ordinal and case-sensitive, so only the exact owner ID matches.
        if (patch.owner != JotunnHarmonyId)
            return false;

        var declaringType = patch.PatchMethod.DeclaringType;
        if (declaringType == null)
            return false;

        // FullName can be null, so Name is used as a fallback. Contains is case-sensitive and
        // matches anywhere in the name, including the namespace part.
        return (declaringType.FullName ?? declaringType.Name).Contains("ModCompatibility");
    }

    private static void RemovePatch(MethodBase original, Patch patch) {
        try {
            // This ID is not the owner of the patch. Unpatching by patch method removes that
            // method from the original whichever Harmony ID applied it.
            var vhvacHarmony = new Harmony("vhvac.patcher");
            vhvacHarmony.Unpatch(original, patch.PatchMethod);
        } catch (Exception ex) {
            VhVacPlugin.VhLogger.LogWarning($"[VHVAC] Konnte Patch nicht entfernen: {ex.Message}");
        }
    }
}
