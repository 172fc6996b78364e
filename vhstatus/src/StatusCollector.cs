/*
 * Gathers a snapshot of the local player's state and of the running world for reporting, reading
 * much of it from non-public game fields through reflection. On a client, each Update call first
 * tries once to seed a static stat tracker from the profile's saved stats, then adds walk or run
 * distance measured between position samples. GetPlayerStats copies that tracker and merges it
 * with skills, discovery counts, inventory, food, effects, equipment, profile points, keys and
 * appearance into one PlayerStats object. GetServerStats builds a ServerStats from the network and
 * environment singletons. Most helpers catch their own exceptions and return an empty list, null,
 * zero or a placeholder string, so one failed read leaves the rest of the snapshot intact.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;

namespace VhStatus
{
    public class StatusCollector
    {
        /// <summary>
        /// Receives all diagnostic output. Most read failures are logged at debug level only, so
        /// they appear only where debug-level messages are shown.
        /// </summary>
        private readonly ManualLogSource _log;
        /// <summary>
        /// When true, Update does nothing on this instance, so distance is never tracked and the
        /// baseline is not loaded from Update; GetPlayerStats still loads it regardless of this
        /// flag.
        /// </summary>
        private readonly bool _isServer;
        /// <summary>
        /// Running totals per stat type: saved profile values copied in by LoadBaseline plus
        /// increments from AddToStatTracker. Because it is static, every instance reads and adds to
        /// this one dictionary, and nothing here ever clears it.
        /// </summary>
        private static readonly Dictionary<PlayerStatType, float> _statTracker = new Dictionary<PlayerStatType, float>();
        /// <summary>
        /// Static, so once any instance has loaded the baseline, no instance loads it again. It
        /// becomes true only after the saved stats dictionary was actually read, so earlier
        /// failures are retried on the next call.
        /// </summary>
        private static bool _baselineLoaded = false;

        public StatusCollector(ManualLogSource log, bool isServer)
        {
            _log = log;
            _isServer = isServer;
        }

        /// <summary>
        /// Callers already pass "Unknown" for a null name, so this fallback covers only the
        /// empty-string case; any other name passes through unchanged.
        /// </summary>
        private string GetDisplayName(string name)
        {
            // Return item name directly without localization lookup
            return string.IsNullOrEmpty(name) ? "Unknown" : name;
        }

        /// <summary>
        /// Meant to be called repeatedly. On a client with a spawned local player it calls
        /// LoadBaseline before TrackDistance, so on a call where the profile can be read, the saved
        /// totals go in first and new distance is added on top of them.
        /// </summary>
        public void Update()
        {
            if (!_isServer && Player.m_localPlayer != null)
            {
                LoadBaseline(Player.m_localPlayer);
                TrackDistance(Player.m_localPlayer);
            }
        }

        /// <summary>
        /// Last sampled position and the Time.time of that sample. The position is null until the
        /// first TrackDistance call, so that first call only records a starting point.
        /// </summary>
        private Vector3? _lastPos;
        private float _lastPosTime = 0f;

        /// <summary>
        /// Adds the straight-line distance since the previous sample to the run or walk total. A
        /// step counts only when the previous sample is under 5 seconds old and the distance is
        /// above 0.01 and below 100 units, so long gaps, tiny jitter and large jumps add nothing.
        /// Example: samples 0.02 s apart and 1.5 units apart while running add 1.5 to DistanceRun,
        /// while a 150-unit jump adds nothing.
        /// </summary>
        private void TrackDistance(Player player)
        {
            try
            {
                float now = Time.time;
                if (_lastPos.HasValue && (now - _lastPosTime) < 5f)
                {
                    float dist = Vector3.Distance(_lastPos.Value, player.transform.position);
                    if (dist > 0.01f && dist < 100f)
                    {
                        bool isRunning = false;
                        // If IsRunning throws, the step is counted as walking rather than dropped.
                        try { isRunning = player.IsRunning(); } catch { }

                        AddToStatTracker(
                            isRunning ? PlayerStatType.DistanceRun : PlayerStatType.DistanceWalk,
                            dist
                        );
                    }
                }
                // Runs even when the step was rejected or the gap was too long, so a rejected jump
                // becomes the new starting point and measuring resumes from here on the next call.
                _lastPos = player.transform.position;
                _lastPosTime = now;
            }
            catch (Exception ex) { _log.LogDebug($"[vhstatus] Distance tracking failed: {ex.Message}"); }
        }

        /// <summary>
        /// Internal and static, so other code in the assembly can add to a stat without an
        /// instance. A missing stat starts at 0 before the value is added. Example: adding 2.5 to
        /// an absent DistanceWalk leaves 2.5, and adding 1 more leaves 3.5.
        /// </summary>
        internal static void AddToStatTracker(PlayerStatType statType, float value)
        {
            if (!_statTracker.ContainsKey(statType))
                _statTracker[statType] = 0f;
            _statTracker[statType] += value;
        }

        /// <summary>
        /// Copies the profile's saved stat values into the tracker once, reaching m_playerStats on
        /// the profile and then its m_stats dictionary by reflection. A missing field, a null
        /// object or a dictionary of another type leaves _baselineLoaded false, so the next call
        /// tries again. Exceptions are logged at debug level and are retried the same way.
        /// </summary>
        private void LoadBaseline(Player player)
        {
            if (_baselineLoaded) return;

            try
            {
                PlayerProfile profile = TryGetPlayerProfile(player);
                if (profile != null)
                {
                    FieldInfo statsField = typeof(PlayerProfile).GetField("m_playerStats",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (statsField != null)
                    {
                        object playerStatsObj = statsField.GetValue(profile);
                        FieldInfo statsDictField = playerStatsObj?.GetType().GetField("m_stats",
                            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (statsDictField != null)
                        {
                            Dictionary<PlayerStatType, float> baselineStats =
                                statsDictField.GetValue(playerStatsObj) as Dictionary<PlayerStatType, float>;
                            if (baselineStats != null)
                            {
                                // Only set baseline for stats not already tracked incrementally
                                foreach (var kvp in baselineStats)
                                {
                                    // Existing keys keep their value. A distance counted by
                                    // TrackDistance before the baseline could be read stays as the
                                    // incremental total, and the saved value for that stat is not
                                    // added to it.
                                    if (!_statTracker.ContainsKey(kvp.Key))
                                    {
                                        _statTracker[kvp.Key] = kvp.Value;
                                    }
                                }
                                // Set even when the saved dictionary was empty, since reading it
                                // succeeded.
                                _baselineLoaded = true;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug($"[vhstatus] Failed to load baseline: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns a platform-prefixed ID from FormatPlayerId. It returns "UNKNOWN" when neither
        /// source yields an ID, or when anything outside the inner try throws. The local user
        /// lookup is tried first; ZNet.GetUID is used only when that left the ID empty.
        /// </summary>
        public string GetSteamId()
        {
            try
            {
                string userId = string.Empty;

                // Method 1: UserInfo.GetLocalUser() (most reliable for Steam)
                try
                {
                    UserInfo localUser = UserInfo.GetLocalUser();
                    if (localUser != null)
                    {
                        userId = localUser.UserId.ToString();
                        _log.LogDebug($"[vhstatus] Got User ID from UserInfo.GetLocalUser(): {userId}");
                    }
                }
                catch (Exception ex)
                {
                    _log.LogDebug($"[vhstatus] Could not get UserInfo: {ex.Message}");
                }

                // Method 2: Try ZNet.GetUID() (server and some clients)
                if (string.IsNullOrEmpty(userId))
                {
                    // A UID of 0 counts as no ID. An exception here is not caught by the inner
                    // try, so it reaches the outer handler, which returns "UNKNOWN".
                    long uid = ZNet.GetUID();
                    if (uid != 0)
                    {
                        userId = uid.ToString();
                        _log.LogDebug($"[vhstatus] Got UID from ZNet: {userId}");
                    }
                }

                if (string.IsNullOrEmpty(userId))
                {
                    _log.LogWarning("[vhstatus] Could not determine Player ID");
                    return "UNKNOWN";
                }

                return FormatPlayerId(userId);
            }
            catch (Exception ex)
            {
                _log.LogError($"[vhstatus] Error getting Player ID: {ex.Message}");
                return "UNKNOWN";
            }
        }

        /// <summary>
        /// Strips every occurrence of both prefixes, not only a leading one, then picks the prefix
        /// from what remains: all digits gives "Steam_", anything else gives "Xbox_". Example:
        /// "Steam_123" becomes "123" and then "Steam_123", while "A1B2" becomes "Xbox_A1B2".
        /// </summary>
        private string FormatPlayerId(string playerId)
        {
            // Remove any prefix like "Steam_" or "Xbox_"
            playerId = playerId.Replace("Steam_", "").Replace("Xbox_", "");

            // Determine platform from ID format
            if (Regex.IsMatch(playerId, @"^\d+$"))
            {
                // Steam ID is numeric
                return $"Steam_{playerId}";
            }
            else
            {
                // Xbox User IDs are hex strings
                return $"Xbox_{playerId}";
            }
        }

        /// <summary>
        /// Builds the full player snapshot, or returns null when there is no local player or an
        /// exception escapes the inner handlers. Unlike Update, it calls LoadBaseline regardless of
        /// _isServer. It copies the static tracker, so the returned totals do not change as later
        /// increments arrive. The sub-collectors handle their own failures, but the direct player
        /// getters in the object initializer are not wrapped, so an exception there discards the
        /// whole snapshot.
        /// </summary>
        public PlayerStats GetPlayerStats()
        {
            try
            {
                Player player = Player.m_localPlayer;

                if (player == null)
                {
                    _log.LogDebug("[vhstatus] Player.m_localPlayer is null - cannot collect stats");
                    return null;
                }

                _log.LogDebug($"[vhstatus] Collecting stats for player: {player.GetPlayerName()}");

                // Looked up on every call, so the ID and its log messages are produced each time
                // stats are collected.
                string steamId = GetSteamId();

                // Load baseline on first collection
                LoadBaseline(player);

                // Snapshot the incrementally-tracked stats (includes baseline + new)
                Dictionary<PlayerStatType, float> stats = new Dictionary<PlayerStatType, float>(_statTracker);

                // Get skills via reflection (m_skillData is private)
                Dictionary<string, SkillData> skills = new Dictionary<string, SkillData>();
                // Any missing piece along the reflection chain below leaves the skills map empty
                // instead of failing.
                Skills skillsComp = player.GetSkills();
                if (skillsComp != null)
                {
                    FieldInfo skillDataField = typeof(Skills).GetField("m_skillData",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (skillDataField != null)
                    {
                        object dict = skillDataField.GetValue(skillsComp);
                        if (dict != null)
                        {
                            Type dictType = dict.GetType();
                            // Only a generic type is accepted. Its Keys and Values properties are
                            // then read through reflection, so no concrete dictionary type has to
                            // be named here.
                            if (dictType.IsGenericType)
                            {
                                var keysProp = dictType.GetProperty("Keys");
                                var valuesProp = dictType.GetProperty("Values");
                                if (keysProp != null && valuesProp != null)
                                {
                                    ICollection keysCol = (ICollection)keysProp.GetValue(dict);
                                    ICollection valuesCol = (ICollection)valuesProp.GetValue(dict);
                                    if (keysCol != null && valuesCol != null)
                                    {
                                        // Keys and values are paired by walking both enumerators
                                        // in step. This relies on the dictionary yielding Keys and
                                        // Values in the same order, as Dictionary<TKey,TValue>
                                        // does, and the loop stops when either runs out.
                                        IEnumerator keyEnum = keysCol.GetEnumerator();
                                        IEnumerator valEnum = valuesCol.GetEnumerator();
                                        while (keyEnum.MoveNext() && valEnum.MoveNext())
                                        {
                                            object key = keyEnum.Current;
                                            object val = valEnum.Current;

                                            // Each skill value must have both m_level and
                                            // m_accumulator, or the entry is skipped. The key's
                                            // ToString text becomes the map key, so two keys with
                                            // the same text keep only the later one.
                                            FieldInfo levelField = val.GetType().GetField("m_level",
                                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                            FieldInfo accField = val.GetType().GetField("m_accumulator",
                                                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                                            if (levelField != null && accField != null)
                                            {
                                                // These unboxing casts throw if either field is not
                                                // a float. That exception has no inner handler, so
                                                // it reaches the method's outer catch and the whole
                                                // snapshot becomes null.
                                                float level = (float)levelField.GetValue(val);
                                                float acc = (float)accField.GetValue(val);
                                                skills[key.ToString()] = new SkillData
                                                {
                                                    Name = key.ToString(),
                                                    Level = level,
                                                    Accumulator = acc
                                                };
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // Get discovery data
                int knownRecipes = 0, knownMaterials = 0, knownStations = 0, uniqueTrophies = 0, knownBiomes = 0;
                // Discovery counts are read in their own try. A failure keeps the counts already
                // read, leaves the rest at 0 and does not drop the snapshot.
                try
                {
                    FieldInfo recipesField = typeof(Player).GetField("m_knownRecipes",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo materialField = typeof(Player).GetField("m_knownMaterial",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo stationsField = typeof(Player).GetField("m_knownStations",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo uniquesField = typeof(Player).GetField("m_uniques",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo tutorialsField = typeof(Player).GetField("m_shownTutorials",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                    // A field whose value is null or not an ICollection counts as 0.
                    if (recipesField != null) { knownRecipes = (recipesField.GetValue(player) as ICollection)?.Count ?? 0; }
                    if (materialField != null) { knownMaterials = (materialField.GetValue(player) as ICollection)?.Count ?? 0; }
                    if (stationsField != null) { knownStations = (stationsField.GetValue(player) as ICollection)?.Count ?? 0; }
                    if (uniquesField != null) { uniqueTrophies = (uniquesField.GetValue(player) as ICollection)?.Count ?? 0; }
                    if (tutorialsField != null)
                    {
                        // Biomes are counted as shown tutorial names starting with "biome_". If
                        // the value is not a HashSet<string>, the count is 0.
                        var tutorialsSet = tutorialsField.GetValue(player) as System.Collections.Generic.HashSet<string>;
                        knownBiomes = tutorialsSet?.Count(t => t.StartsWith("biome_")) ?? 0;
                    }
                }
                catch (Exception ex) { _log.LogDebug($"[vhstatus] Discovery data collection failed: {ex.Message}"); }

                // PlayerKills, HitsTaken and TreeCuts are set to a constant 0 rather than read
                // from the tracker. Every other tracked stat comes through GetStat, which gives 0
                // for a stat never recorded. Biome is the enum name found at the player's current
                // position.
                return new PlayerStats
                {
                    SteamId = steamId,
                    PlayerName = player.GetPlayerName(),
                    Health = player.GetHealth(),
                    MaxHealth = player.GetMaxHealth(),
                    Stamina = player.GetStamina(),
                    MaxStamina = player.GetMaxStamina(),
                    Eitr = player.GetEitr(),
                    MaxEitr = player.GetMaxEitr(),
                    Position = new Vector3Data(player.transform.position),
                    Biome = Heightmap.FindBiome(player.transform.position).ToString(),
                    IsDead = player.IsDead(),
                    Skills = skills,

                    // Combat
                    Deaths = GetStat(stats, PlayerStatType.Deaths),
                    EnemyKills = GetStat(stats, PlayerStatType.EnemyKills),
                    EnemyHits = GetStat(stats, PlayerStatType.EnemyHits),
                    PlayerKills = 0f,
                    HitsTaken = 0f,

                    // Movement
                    DistanceWalk = GetStat(stats, PlayerStatType.DistanceWalk),
                    DistanceRun = GetStat(stats, PlayerStatType.DistanceRun),
                    DistanceSail = GetStat(stats, PlayerStatType.DistanceSail),
                    DistanceAir = GetStat(stats, PlayerStatType.DistanceAir),
                    Jumps = GetStat(stats, PlayerStatType.Jumps),

                    // Building & Crafting
                    Crafts = GetStat(stats, PlayerStatType.Crafts),
                    Builds = GetStat(stats, PlayerStatType.Builds),
                    Mines = GetStat(stats, PlayerStatType.Mines),
                    TreeCuts = 0f,
                    ArrowsShot = GetStat(stats, PlayerStatType.ArrowsShot),

                    // Base time
                    TimeInBase = GetStat(stats, PlayerStatType.TimeInBase),
                    TimeOutOfBase = GetStat(stats, PlayerStatType.TimeOutOfBase),

                    // Discovery
                    KnownRecipes = knownRecipes,
                    KnownMaterials = knownMaterials,
                    KnownStations = knownStations,
                    UniqueTrophies = uniqueTrophies,
                    KnownBiomes = knownBiomes,

                    // Inventory & Equipment
                    Inventory = CollectInventory(player),
                    CurrentWeight = GetPlayerWeight(player),
                    MaxWeight = GetPlayerMaxWeight(player),
                    ActiveFoods = CollectActiveFoods(player),
                    StatusEffects = CollectStatusEffects(player),
                    TotalArmor = player.GetBodyArmor(),
                    EquippedWeapon = GetEquippedItem(player, "weapon"),
                    EquippedShield = GetEquippedItem(player, "shield"),
                    EquippedHelmet = GetEquippedItem(player, "helmet"),
                    EquippedChest = GetEquippedItem(player, "chest"),
                    EquippedLegs = GetEquippedItem(player, "legs"),
                    EquippedCape = GetEquippedItem(player, "shoulder"),
                    EquippedUtility = GetEquippedItem(player, "utility"),

                    // Spawn & Death
                    SpawnPoint = GetSpawnPoint(player),
                    BedPosition = GetBedPosition(player),
                    DeathPosition = GetDeathPosition(player),

                    // Guardian Power
                    GuardianPower = GetGuardianPower(player),
                    GuardianPowerCooldown = GetGuardianPowerCooldown(player),

                    // Keys & Tutorials
                    Keys = GetKeys(player),
                    GlobalKeys = GetGlobalKeys(),
                    Tutorials = GetTutorials(player),

                    // Character
                    Appearance = GetCharacterAppearance(player)
                };
            }
            catch (Exception ex)
            {
                _log.LogError($"[vhstatus] Error collecting player stats: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Lists every non-null inventory item with its stack, quality, durability and grid slot.
        /// If reading fails partway, the items added so far are still returned.
        /// </summary>
        private List<InventoryItem> CollectInventory(Player player)
        {
            var items = new List<InventoryItem>();
            try
            {
                Inventory inventory = player.GetInventory();
                if (inventory != null)
                {
                    foreach (var item in inventory.GetAllItems())
                    {
                        if (item != null)
                        {
                            var pos = GetGridPos(item);
                            items.Add(new InventoryItem
                            {
                                Name = item.m_shared?.m_name ?? "Unknown",
                                DisplayName = GetDisplayName(item.m_shared?.m_name ?? "Unknown"),
                                Stack = item.m_stack,
                                Quality = item.m_quality,
                                Durability = item.m_durability,
                                MaxDurability = item.GetMaxDurability(),
                                IsTeleportable = item.m_shared?.m_teleportable ?? false,
                                GridPos_X = pos.Item1,
                                GridPos_Y = pos.Item2
                            });
                        }
                    }
                }
            }
            catch (Exception ex) { _log.LogDebug($"[vhstatus] Inventory collection failed: {ex.Message}"); }
            return items;
        }

        /// <summary>
        /// Reads the item's m_gridPos struct and its public x and y fields by reflection, so the
        /// struct type is never named here. A missing field, a non-int value or any exception
        /// yields (0,0), the same value as a real top-left slot.
        /// </summary>
        private Tuple<int, int> GetGridPos(ItemDrop.ItemData item)
        {
            try
            {
                FieldInfo gridPosField = typeof(ItemDrop.ItemData).GetField("m_gridPos",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (gridPosField != null)
                {
                    object gridPosStruct = gridPosField.GetValue(item);
                    if (gridPosStruct != null)
                    {
                        FieldInfo xField = gridPosStruct.GetType().GetField("x",
                            BindingFlags.Public | BindingFlags.Instance);
                        FieldInfo yField = gridPosStruct.GetType().GetField("y",
                            BindingFlags.Public | BindingFlags.Instance);
                        if (xField != null && yField != null)
                        {
                            return Tuple.Create((int)xField.GetValue(gridPosStruct), (int)yField.GetValue(gridPosStruct));
                        }
                    }
                }
            }
            catch { }
            return Tuple.Create(0, 0);
        }

        /// <summary>
        /// Reports 0 when the inventory is missing or the call throws.
        /// </summary>
        private float GetPlayerWeight(Player player)
        {
            try
            {
                Inventory inventory = player.GetInventory();
                return inventory?.GetTotalWeight() ?? 0f;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Returns 0 if the game call throws, so a failed read looks like zero capacity.
        /// </summary>
        private float GetPlayerMaxWeight(Player player)
        {
            try
            {
                return player.GetMaxCarryWeight();
            }
            catch { return 0f; }
        }

        /// <summary>
        /// Reads the private m_foods list and, for each entry, its name, health, stamina, eitr and
        /// remaining time by field name. A missing field gives "Unknown" or 0 instead of failing. A
        /// field that exists but does not hold a float throws on the cast and ends the loop, so
        /// earlier foods are kept and later ones dropped.
        /// </summary>
        private List<FoodData> CollectActiveFoods(Player player)
        {
            var foods = new List<FoodData>();
            try
            {
                FieldInfo foodsField = typeof(Player).GetField("m_foods",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (foodsField != null)
                {
                    IList foodsList = foodsField.GetValue(player) as IList;
                    if (foodsList != null)
                    {
                        foreach (var foodObj in foodsList)
                        {
                            if (foodObj != null)
                            {
                                FieldInfo nameField = foodObj.GetType().GetField("m_name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                FieldInfo healthField = foodObj.GetType().GetField("m_health", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                FieldInfo staminaField = foodObj.GetType().GetField("m_stamina", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                FieldInfo eitrField = foodObj.GetType().GetField("m_eitr", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                FieldInfo timeField = foodObj.GetType().GetField("m_time", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                                string name = nameField?.GetValue(foodObj) as string ?? "Unknown";
                                float health = healthField != null ? (float)healthField.GetValue(foodObj) : 0f;
                                float stamina = staminaField != null ? (float)staminaField.GetValue(foodObj) : 0f;
                                float eitr = eitrField != null ? (float)eitrField.GetValue(foodObj) : 0f;
                                float time = timeField != null ? (float)timeField.GetValue(foodObj) : 0f;

                                // Get max duration from ObjectDB
                                GameObject prefab = ObjectDB.instance?.GetItemPrefab(name);
                                // The food's stored name is the prefab key. Duration is 0 when
                                // ObjectDB is not ready, or when no prefab or shared data matches,
                                // while RemainingTime still comes from m_time.
                                ItemDrop.ItemData itemData = prefab?.GetComponent<ItemDrop>()?.m_itemData;
                                float maxDuration = itemData?.m_shared?.m_foodBurnTime ?? 0f;

                                foods.Add(new FoodData
                                {
                                    Name = name,
                                    DisplayName = GetDisplayName(name),
                                    Health = health,
                                    Stamina = stamina,
                                    Eitr = eitr,
                                    Duration = maxDuration,
                                    RemainingTime = time
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { _log.LogDebug($"[vhstatus] Food collection failed: {ex.Message}"); }
            return foods;
        }

        /// <summary>
        /// Copies the name and remaining time of each active status effect from the character's
        /// SEMan; GetRemaningTime is the game's own spelling.
        /// </summary>
        private List<StatusEffectData> CollectStatusEffects(Player player)
        {
            var effects = new List<StatusEffectData>();
            try
            {
                SEMan seMan = player.GetSEMan();
                if (seMan != null)
                {
                    foreach (var effect in seMan.GetStatusEffects())
                    {
                        if (effect != null)
                        {
                            effects.Add(new StatusEffectData
                            {
                                Name = effect.m_name ?? "Unknown",
                                DisplayName = GetDisplayName(effect.m_name ?? "Unknown"),
                                RemainingTime = effect.GetRemaningTime()
                            });
                        }
                    }
                }
            }
            catch (Exception ex) { _log.LogDebug($"[vhstatus] Status effects collection failed: {ex.Message}"); }
            return effects;
        }

        /// <summary>
        /// Maps a slot name, ignoring case, to the Humanoid field holding that item; "shoulder" is
        /// the slot reported as the cape. An unknown slot name, an empty slot or any exception
        /// returns null.
        /// </summary>
        private EquipmentData GetEquippedItem(Player player, string slot)
        {
            try
            {
                ItemDrop.ItemData item = null;
                switch (slot.ToLower())
                {
                    case "weapon": item = GetHumanoidItem(player, "m_rightItem"); break;
                    case "shield": item = GetHumanoidItem(player, "m_leftItem"); break;
                    case "helmet": item = GetHumanoidItem(player, "m_helmetItem"); break;
                    case "chest": item = GetHumanoidItem(player, "m_chestItem"); break;
                    case "legs": item = GetHumanoidItem(player, "m_legItem"); break;
                    case "shoulder": item = GetHumanoidItem(player, "m_shoulderItem"); break;
                    case "utility": item = GetHumanoidItem(player, "m_utilityItem"); break;
                }

                // BlockPower is computed at the item's own quality, and Damage is the single
                // figure from GetDamage().GetTotalDamage().
                if (item != null)
                {
                    return new EquipmentData
                    {
                        Name = item.m_shared?.m_name ?? "Unknown",
                        DisplayName = GetDisplayName(item.m_shared?.m_name ?? "Unknown"),
                        Quality = item.m_quality,
                        Durability = item.m_durability,
                        MaxDurability = item.GetMaxDurability(),
                        Armor = item.GetArmor(),
                        BlockPower = item.GetBlockPower(item.m_quality),
                        Damage = item.GetDamage().GetTotalDamage()
                    };
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug($"[vhstatus] Equipment '{slot}' collection failed: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Looks the field up on Humanoid and reads it from the player. A missing field, or a value
        /// that is not an ItemData, gives null. Failures here are logged at error level, unlike
        /// most readers in this class.
        /// </summary>
        private ItemDrop.ItemData GetHumanoidItem(Player player, string fieldName)
        {
            try
            {
                FieldInfo f = typeof(Humanoid).GetField(fieldName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                    return f.GetValue(player) as ItemDrop.ItemData;
            }
            catch (Exception ex) { _log.LogError($"[vhstatus] GetHumanoidItem({fieldName}) error: {ex.Message}"); }
            return null;
        }

        /// <summary>
        /// Prefers the profile's custom spawn point and falls back to the logout point. A point
        /// equal to Vector3.zero is treated as unset, so a point exactly at the origin is reported
        /// as null.
        /// </summary>
        private Vector3Data GetSpawnPoint(Player player)
        {
            try
            {
                var profile = Game.instance?.GetPlayerProfile();
                if (profile != null)
                {
                    if (profile.HaveCustomSpawnPoint())
                    {
                        var p = profile.GetCustomSpawnPoint();
                        if (p != Vector3.zero) return new Vector3Data(p);
                    }
                    if (profile.HaveLogoutPoint())
                    {
                        var p = profile.GetLogoutPoint();
                        if (p != Vector3.zero) return new Vector3Data(p);
                    }
                }
            }
            catch (Exception ex) { _log.LogError($"[vhstatus] GetSpawnPoint error: {ex.Message}"); }
            return null;
        }

        /// <summary>
        /// Uses the same custom spawn point that GetSpawnPoint prefers, but without the logout
        /// fallback, so it is null whenever no custom point is set.
        /// </summary>
        private Vector3Data GetBedPosition(Player player)
        {
            try
            {
                var profile = Game.instance?.GetPlayerProfile();
                if (profile != null && profile.HaveCustomSpawnPoint())
                {
                    var p = profile.GetCustomSpawnPoint();
                    if (p != Vector3.zero) return new Vector3Data(p);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns the profile's death point, or null when none is recorded, when it equals
        /// Vector3.zero, or when the lookup throws.
        /// </summary>
        private Vector3Data GetDeathPosition(Player player)
        {
            try
            {
                var profile = Game.instance?.GetPlayerProfile();
                if (profile != null && profile.HaveDeathPoint())
                {
                    var p = profile.GetDeathPoint();
                    if (p != Vector3.zero) return new Vector3Data(p);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Gives "None" when the field is missing, holds null or a non-string, or reading throws.
        /// </summary>
        private string GetGuardianPower(Player player)
        {
            try
            {
                FieldInfo f = typeof(Player).GetField("m_guardianPower",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                    return f.GetValue(player) as string ?? "None";
            }
            catch { }
            return "None";
        }

        /// <summary>
        /// The cast unboxes a float; a missing field, or any other stored type, yields 0.
        /// </summary>
        private float GetGuardianPowerCooldown(Player player)
        {
            try
            {
                FieldInfo f = typeof(Player).GetField("m_guardianPowerCooldown",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                    return (float)f.GetValue(player);
            }
            catch { }
            return 0f;
        }

        /// <summary>
        /// Copies the profile's m_haveKeys set into a new list in the set's enumeration order, so
        /// callers cannot change the profile's set. Any failure gives an empty list.
        /// </summary>
        private List<string> GetKeys(Player player)
        {
            var keys = new List<string>();
            try
            {
                PlayerProfile profile = TryGetPlayerProfile(player);
                if (profile != null)
                {
                    FieldInfo f = typeof(PlayerProfile).GetField("m_haveKeys",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (f != null)
                    {
                        HashSet<string> haveKeys = f.GetValue(profile) as HashSet<string>;
                        if (haveKeys != null) keys.AddRange(haveKeys);
                    }
                }
            }
            catch (Exception ex) { _log.LogDebug($"[vhstatus] Failed to get keys: {ex.Message}"); }
            return keys;
        }

        /// <summary>
        /// Copies whatever ZoneSystem reports as global keys. An empty list means either none are
        /// set or the zone system is not available.
        /// </summary>
        private List<string> GetGlobalKeys()
        {
            var globalKeys = new List<string>();
            try
            {
                if (ZoneSystem.instance != null)
                {
                    var keys = ZoneSystem.instance.GetGlobalKeys();
                    if (keys != null) globalKeys.AddRange(keys);
                }
            }
            catch (Exception ex) { _log.LogDebug($"[vhstatus] Failed to get global keys: {ex.Message}"); }
            return globalKeys;
        }

        /// <summary>
        /// Follows the same pattern as GetKeys, reading the profile's m_completedTutorials set.
        /// This set is separate from the m_shownTutorials set on Player that feeds the biome count.
        /// </summary>
        private List<string> GetTutorials(Player player)
        {
            var tutorials = new List<string>();
            try
            {
                PlayerProfile profile = TryGetPlayerProfile(player);
                if (profile != null)
                {
                    FieldInfo f = typeof(PlayerProfile).GetField("m_completedTutorials",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (f != null)
                    {
                        HashSet<string> completed = f.GetValue(profile) as HashSet<string>;
                        if (completed != null) tutorials.AddRange(completed);
                    }
                }
            }
            catch (Exception ex) { _log.LogDebug($"[vhstatus] Failed to get tutorials: {ex.Message}"); }
            return tutorials;
        }

        /// <summary>
        /// Reads appearance fields from the player's PlayerCustomizaton component and returns null
        /// when the component is absent. Gender is 1 only for a stored false; it is 0 for a stored
        /// true and also when m_isMale is missing or not a bool. The Vector3 casts throw if a
        /// colour field holds another type, which discards the whole appearance and returns null.
        /// </summary>
        private CharacterAppearance GetCharacterAppearance(Player player)
        {
            try
            {
                PlayerCustomizaton cust = player.GetComponent<PlayerCustomizaton>();
                if (cust != null)
                {
                    FieldInfo isMaleF = typeof(PlayerCustomizaton).GetField("m_isMale",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo beardF = typeof(PlayerCustomizaton).GetField("m_beardItem",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo hairF = typeof(PlayerCustomizaton).GetField("m_hairItem",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo skinF = typeof(PlayerCustomizaton).GetField("m_skinColor",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo hairColorF = typeof(PlayerCustomizaton).GetField("m_hairColor",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    FieldInfo modelF = typeof(PlayerCustomizaton).GetField("m_modelIndex",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

                    return new CharacterAppearance
                    {
                        Gender = ((isMaleF?.GetValue(cust) as bool?) ?? true) ? 0 : 1,
                        BeardItem = beardF?.GetValue(cust) as string ?? "",
                        HairItem = hairF?.GetValue(cust) as string ?? "",
                        SkinColor = skinF != null ? new Vector3Data((Vector3)skinF.GetValue(cust)) : new Vector3Data(),
                        HairColor = hairColorF != null ? new Vector3Data((Vector3)hairColorF.GetValue(cust)) : new Vector3Data(),
                        ModelIndex = modelF?.GetValue(cust)?.ToString() ?? "0"
                    };
                }
            }
            catch (Exception ex) { _log.LogDebug($"[vhstatus] Failed to get character appearance: {ex.Message}"); }
            return null;
        }

        /// <summary>
        /// A stat type never recorded in the snapshot reads as 0.
        /// </summary>
        private float GetStat(Dictionary<PlayerStatType, float> stats, PlayerStatType type)
        {
            return stats.TryGetValue(type, out float value) ? value : 0f;
        }

        /// <summary>
        /// Returns the game's current profile, or null when Game.instance is absent or the call
        /// throws.
        /// </summary>
        private PlayerProfile TryGetPlayerProfile(Player player)
        {
            try
            {
                return Game.instance?.GetPlayerProfile();
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns null until the network singleton exists. ServerName and WorldName both take the
        /// world name. IsPublic is true only when this instance is the server and the static
        /// public-server flag is set. DayNumber is 0 when the environment manager is missing.
        /// </summary>
        public ServerStats GetServerStats()
        {
            try
            {
                if (ZNet.instance == null) return null;

                return new ServerStats
                {
                    ServerName = ZNet.instance.GetWorldName(),
                    WorldName = ZNet.instance.GetWorldName(),
                    PlayerCount = ZNet.instance.GetNrOfPlayers(),
                    OnlinePlayers = GetOnlinePlayerNames(),
                    DayNumber = EnvMan.instance?.GetDay() ?? 0,
                    TimeOfDay = GetDayFraction(),
                    IsPublic = ZNet.instance.IsServer() && ZNet.m_publicServer,
                    Version = GetValheimVersion()
                };
            }
            catch (Exception ex)
            {
                _log.LogError($"[vhstatus] Error collecting server stats: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Collects the m_playerName of each peer in ZNet's private m_peers list, leaving out peers
        /// whose name is null or empty. Any failure returns the names gathered so far.
        /// </summary>
        private List<string> GetOnlinePlayerNames()
        {
            List<string> names = new List<string>();
            try
            {
                if (ZNet.instance != null)
                {
                    FieldInfo peersField = typeof(ZNet).GetField("m_peers",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    if (peersField != null)
                    {
                        List<ZNetPeer> peers = peersField.GetValue(ZNet.instance) as List<ZNetPeer>;
                        if (peers != null)
                        {
                            foreach (ZNetPeer peer in peers)
                            {
                                if (!string.IsNullOrEmpty(peer.m_playerName))
                                    names.Add(peer.m_playerName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { _log.LogDebug($"[vhstatus] Error getting player names: {ex.Message}"); }

            return names;
        }

        /// <summary>
        /// Reads EnvMan's private m_smoothDayFraction. It returns 0 when the manager or the field
        /// is missing, or when the value is not a float, so 0 also stands for a failed read.
        /// </summary>
        private float GetDayFraction()
        {
            try
            {
                if (EnvMan.instance == null) return 0f;

                FieldInfo dayFractionField = typeof(EnvMan).GetField("m_smoothDayFraction",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (dayFractionField != null)
                    return (float)dayFractionField.GetValue(EnvMan.instance);
            }
            catch { }
            return 0f;
        }

        /// <summary>
        /// Finds a type named "Version" in the assembly that defines Player and returns the
        /// ToString text of its static CurrentVersion field. It returns "Unknown" when any step is
        /// missing or throws.
        /// </summary>
        private string GetValheimVersion()
        {
            try
            {
                Type versionType = typeof(Player).Assembly.GetType("Version");
                if (versionType != null)
                {
                    FieldInfo currentVersionField = versionType.GetField("CurrentVersion",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    if (currentVersionField != null)
                        return currentVersionField.GetValue(null)?.ToString() ?? "Unknown";
                }
            }
            catch { }
            return "Unknown";
        }
    }
}
