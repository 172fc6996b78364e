/*
 * Tracks the local player's XP as one running total and derives level, in-level XP and progress
 * from it on every call. Harmony postfixes load the total when the local player spawns, add kill
 * XP when the local player's hit kills a non-player character, and subtract a random share when
 * the local player dies. Each change goes through Changed, which writes the total back to the
 * player's custom data, queues an API sync and refreshes the HUD.
 */
using System;
using System.Globalization;
using HarmonyLib;

namespace VhXp
{
    /// <summary>
    /// XP and levels of the local player, kept in the player's custom data (saved with the character)
    /// </summary>
    [HarmonyPatch]
    public class XpSystem
    {
        private const string TotalXpKey = "vhxp_TotalXp";
        private static readonly Random Random = new Random();
        private static XpSystem? _instance;
        /// <summary>
        /// Created on first use; the same instance lives across characters and is reloaded in
        /// OnPlayerSpawned.
        /// </summary>
        public static XpSystem Instance => _instance ??= new XpSystem();

        private long _totalXp;
        private long _lastGain;

        public long GetTotalXp() => _totalXp;
        public long GetLastGain() => _lastGain;
        public int GetLevel() => LevelFor(_totalXp, out _);
        public long GetXpForNextLevel() => XpForLevel(GetLevel());

        public long GetCurrentXp()
        {
            LevelFor(_totalXp, out long currentXp);
            return currentXp;
        }

        public float GetXpProgress()
        {
            long needed = GetXpForNextLevel();
            // Clamped to 1 because at MaxLevel the leftover XP is never subtracted and can exceed
            // the next level's cost.
            return needed > 0 ? Math.Min(1f, (float)GetCurrentXp() / needed) : 0f;
        }

        /// <summary>
        /// XP needed from level L to L+1 (BaseXpForLevel is the XP for level 2)
        /// </summary>
        public static long XpForLevel(int level)
        {
            // Level 1 uses the base unchanged: with a base of 100 and a multiplier of 1.5, levels
            // 1, 2 and 3 cost 100, 150 and 225.
            return (long)Math.Round(Plugin.BaseXpForLevel.Value * Math.Pow(Plugin.XpMultiplierPerLevel.Value, level - 1));
        }

        /// <summary>
        /// Level reached with that total XP (never past MaxLevel), and the XP within that level
        /// </summary>
        public static int LevelFor(long totalXp, out long currentXp)
        {
            int level = 1;
            currentXp = totalXp;
            // Example with those costs: a total of 300 pays 100 and then 150, leaving 50, which is
            // below 225, so the result is level 3 with 50 current XP.
            while (level < Plugin.MaxLevel.Value && currentXp >= XpForLevel(level))
            {
                currentXp -= XpForLevel(level);
                level++;
            }
            return level;
        }

        /// <summary>
        /// Formula: (baseXP + maxXP * XpFromMonsterLevelMultiplier * (level - 1)) * XpRateMultiplier, times BossXpMultiplier for a boss
        /// </summary>
        public static long KillXp(MonsterData monster, int level, bool boss, Random random)
        {
            // Random.Next excludes its upper bound, hence the +1; a maxExp below minExp makes it
            // throw.
            int baseXp = random.Next(monster.minExp, monster.maxExp + 1);
            // Example: a roll of 15 from 10..20, creature level 3, level multiplier 0.1 and rate 1
            // gives 15 plus 20 times 0.1 times 2, which is 19.
            double xp = (baseXp + monster.maxExp * Plugin.XpFromMonsterLevelMultiplier.Value * (level - 1)) * Plugin.XpRateMultiplier.Value;
            if (boss)
                xp *= Plugin.BossXpMultiplier.Value;
            return (long)Math.Round(xp);
        }

        /// <summary>
        /// XP lost on death: XpLossPercentMin..XpLossPercentMax percent of the XP within the current level
        /// </summary>
        public static long DeathLoss(long currentXp, Random random)
        {
            double percent = Plugin.XpLossPercentMin.Value + random.NextDouble() * (Plugin.XpLossPercentMax.Value - Plugin.XpLossPercentMin.Value);
            // Only in-level XP is taken, so with percentages up to 100 a death never drops a
            // level; 10 percent of 200 loses 20.
            return (long)Math.Round(currentXp * percent / 100.0);
        }

        private void Changed()
        {
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.m_customData[TotalXpKey] = _totalXp.ToString(CultureInfo.InvariantCulture);
            ApiClient.Instance?.QueueSync();
            XpHud.Refresh();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        [HarmonyPostfix]
        private static void OnPlayerSpawned(Player __instance)
        {
            if (__instance != Player.m_localPlayer)
                return;

            // A missing or unparsable entry starts the character at 0.
            Instance._totalXp = __instance.m_customData.TryGetValue(TotalXpKey, out var saved) && long.TryParse(saved, out var total) ? total : 0;
            Instance._lastGain = 0;
            Plugin.Log.LogInfo($"[vhxp] Loaded {Instance._totalXp} XP (level {Instance.GetLevel()})");
            XpHud.Refresh();
        }

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        [HarmonyPostfix]
        private static void OnCharacterDeath(Character __instance, HitData ___m_lastHit)
        {
            if (__instance is Player || Player.m_localPlayer == null)
                return;
            // Every character death on this client reaches here; only kills whose last hit came
            // from the local player earn XP.
            if (___m_lastHit?.GetAttacker() != Player.m_localPlayer)
                return;

            var monster = MonsterDatabase.GetMonsterData(__instance.gameObject.name);
            long xp = KillXp(monster, __instance.GetLevel(), __instance.IsBoss(), Random);
            int levelBefore = Instance.GetLevel();
            Instance._totalXp += xp;
            Instance._lastGain = xp;
            Plugin.Log.LogInfo($"[vhxp] +{xp} XP for {monster.name} (level {__instance.GetLevel()}) - total {Instance._totalXp}");
            if (Instance.GetLevel() > levelBefore)
                Plugin.Log.LogInfo($"[vhxp] Level up! Now level {Instance.GetLevel()}");
            Instance.Changed();
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        [HarmonyPostfix]
        private static void OnPlayerDeath(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !Plugin.LoseXpOnDeath.Value)
                return;

            long loss = DeathLoss(Instance.GetCurrentXp(), Random);
            Instance._totalXp -= loss;
            Plugin.Log.LogInfo($"[vhxp] Died: lost {loss} XP - total {Instance._totalXp}");
            Instance.Changed();
        }
    }
}
