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

	/// <summary>
	/// A player who took part in a boss kill.
	/// </summary>
	public class BossParticipant
	{
		/// <summary>
		/// Steam ID of the participant.
		/// </summary>
		public string SteamId { get; set; } = string.Empty;

		/// <summary>
		/// Display name of the participant.
		/// </summary>
		public string Name { get; set; } = string.Empty;

		/// <summary>
		/// Character ID of the participant.
		/// </summary>
		public string CharacterId { get; set; }

		/// <summary>
		/// Total damage dealt to the boss.
		/// </summary>
		public float DamageDealt { get; set; }

		/// <summary>
		/// Number of hits on the boss.
		/// </summary>
		public int HitCount { get; set; }

		/// <summary>
		/// Time of the participant's last hit (UTC).
		/// </summary>
		public DateTime LastHitTime { get; set; }
	}

	/// <summary>
	/// The player an event is about.
	/// </summary>
	public class EventPlayerInfo
	{
		/// <summary>
		/// Identifier of the player (ZDOID or host name).
		/// </summary>
		public string Id { get; set; } = string.Empty;

		/// <summary>
		/// Character ID of the player.
		/// </summary>
		public string CharacterId { get; set; }

		/// <summary>
		/// Steam ID of the player.
		/// </summary>
		public string SteamId { get; set; } = string.Empty;

		/// <summary>
		/// Display name of the player.
		/// </summary>
		public string Name { get; set; } = string.Empty;

		/// <summary>
		/// Current health.
		/// </summary>
		public float Health { get; set; }

		/// <summary>
		/// Maximum health.
		/// </summary>
		public float MaxHealth { get; set; }

		/// <summary>
		/// Current stamina.
		/// </summary>
		public float Stamina { get; set; }
	}

	/// <summary>
	/// A game event as sent to the events API.
	/// </summary>
	public class GameEventPayload
	{
		/// <summary>
		/// Event type (e.g., "BossKilledByPlayer").
		/// </summary>
		public string Type { get; set; } = string.Empty;

		/// <summary>
		/// Human readable message.
		/// </summary>
		public string Message { get; set; } = string.Empty;

		/// <summary>
		/// The player the event is about, if any.
		/// </summary>
		public EventPlayerInfo Player { get; set; }

		/// <summary>
		/// Event specific data.
		/// </summary>
		public object Data { get; set; }

		/// <summary>
		/// Name of the server (world name).
		/// </summary>
		public string ServerName { get; set; } = string.Empty;

		/// <summary>
		/// Port of the server.
		/// </summary>
		public int ServerPort { get; set; }

		/// <summary>
		/// Address of the server.
		/// </summary>
		public string ServerAddress { get; set; } = string.Empty;

		/// <summary>
		/// Server verification token.
		/// </summary>
		public string ServerToken { get; set; }

		/// <summary>
		/// When the event was created (UTC).
		/// </summary>
		public DateTime CreatedDate { get; set; }
	}
}
