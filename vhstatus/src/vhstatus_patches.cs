using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace VhStatus
{
	internal static class EquipmentStatsUploadHelper
	{
		private static float _lastEquipmentChangeTime = 0f;
		private static float _lastTriggerTime = 0f;
		private static bool _triggerScheduled = false;
		private const float DebounceDelay = 1.5f;      // Wait 1.5s after last equip change
		private const float TriggerCooldown = 5f;      // Don't upload more than once per 5s
		
		public static void OnEquipmentChanged()
		{
 			if (Plugin.Instance == null)
			{
				return;
			}

			// Skip in batch mode
			if (Application.isBatchMode)
			{
				return;
			}

			// Recorded before the cooldown and scheduled checks, so a change made while a trigger
			// is already waiting pushes that upload back. A change within 5s of the last upload
			// starts no upload of its own.
			_lastEquipmentChangeTime = Time.time;
			
			// If triggered recently (within cooldown), skip
			if (Time.time - _lastTriggerTime < TriggerCooldown)
			{
				return;
			}
			
			// If already scheduled, skip
			if (_triggerScheduled)
			{
				return;
			}
			
			// Set before the coroutine starts and cleared only when it finishes, so at most one
			// debounce wait runs at a time.
			_triggerScheduled = true;
			Plugin.Instance?.StartCoroutine(DebouncedTrigger());
		}
		
		private static IEnumerator DebouncedTrigger()
		{
			Plugin.Log?.LogDebug("[vhstatus] Equipment change detected, waiting for stability...");
			
			// Wait 1.5s after last equipment change (debounce rapid changes)
			while (Time.time - _lastEquipmentChangeTime < DebounceDelay)
			{
				yield return new WaitForSeconds(0.2f);
			}
			
			// Small additional delay to ensure all pending patches (equip completion) have run
			yield return new WaitForSeconds(0.1f);
			
			// The cooldown runs from this upload request, not from the last change.
			_lastTriggerTime = Time.time;
			_triggerScheduled = false;
			
			Plugin.Log?.LogInfo("[vhstatus] Equipment stable; triggering immediate stats upload");
			Plugin.Sender?.RequestImmediateSend("equipment_change");
		}
	}
	
	/// <summary>
	/// Hook: upload stats after equipping an item
	/// </summary>
	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
	internal static class Humanoid_EquipItem_StatsUpload_Patch
	{
		[HarmonyPostfix]
		private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
		{
			if (!__result)
			{
				// Equip failed
				return;
			}
			
			if (__instance != Player.m_localPlayer)
			{
				// Not local player
				return;
			}
			
			if (item == null)
			{
				return;
			}
			
			// Trigger debounced upload
			EquipmentStatsUploadHelper.OnEquipmentChanged();
		}
	}
	
	/// <summary>
	/// Hook: upload stats after unequipping an item
	/// </summary>
	[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
	internal static class Humanoid_UnequipItem_StatsUpload_Patch
	{
		[HarmonyPostfix]
		private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
		{
			if (__instance != Player.m_localPlayer)
			{
				// Not local player
				return;
			}
			
			if (item == null)
			{
				return;
			}
			
			// Trigger debounced upload
			EquipmentStatsUploadHelper.OnEquipmentChanged();
		}
	}
}
