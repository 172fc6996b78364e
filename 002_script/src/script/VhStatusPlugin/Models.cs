using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace VhStatus
{
	/// <summary>
	/// Represents a boss kill event with kill information.
	/// </summary>
	public class BossKillInfo
	{
		/// <summary>
		/// Identifier for the boss (e.g., "boss_bonemass").
		/// </summary>
		public string BossKey { get; set; } = string.Empty;

		/// <summary>
		/// Display name for the boss (e.g., "Bonemass").
		/// </summary>
		public string BossName { get; set; } = string.Empty;

		/// <summary>
		/// Prefab name of the boss creature.
		/// </summary>
		public string BossPrefabName { get; set; } = string.Empty;

		/// <summary>
		/// Position X coordinate where boss was killed.
		/// </summary>
		public float PositionX { get; set; }

		/// <summary>
		/// Position Y coordinate where boss was killed.
		/// </summary>
		public float PositionY { get; set; }

		/// <summary>
		/// Position Z coordinate where boss was killed.
		/// </summary>
		public float PositionZ { get; set; }

		/// <summary>
		/// Biome where kill occurred.
		/// </summary>
		public string Biome { get; set; } = string.Empty;

		/// <summary>
		/// Steam ID of player who killed the boss.
		/// </summary>
		public string KillerSteamId { get; set; }

		/// <summary>
		/// Display name of player who killed the boss.
		/// </summary>
		public string KillerName { get; set; }

		/// <summary>
		/// Character ID for the killer.
		/// </summary>
		public string KillerCharacterId { get; set; }

		/// <summary>
		/// Names of other nearby players.
		/// </summary>
		public string[] NearbyPlayers { get; set; } = Array.Empty<string>();

		/// <summary>
		/// Participants in the kill.
		/// </summary>
		public BossParticipant[] Participants { get; set; } = Array.Empty<BossParticipant>();
	}
}
