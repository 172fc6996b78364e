/*
 * Keeps a lookup from spawned creature instance names to experience ranges and levels, loaded from
 * JSON array files. Init seeds a config subfolder from embedded resources unless Version.txt opts
 * out, reads every .json file beneath it into _cachedJsonList, and parses that list into
 * _monsterDict. On a client, the local player's spawn sends a request RPC. The server answers with
 * its cached file texts joined by a separator, and the client replaces its own cache and
 * dictionary with them. Both RPC handlers are registered in a Game.Start postfix, and
 * GetMonsterData answers lookups with fixed defaults for unknown names.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace VhXp
{
    /// <summary>
    /// Database for monster data (EXP values) compatible with Epic MMO System
    /// JSON files are placed in BepInEx/config/vhxp/ folder
    /// Server syncs to all clients automatically
    /// </summary>
    public static class MonsterDatabase
    {
        /// <summary>
        /// Keys carry a "(Clone)" suffix so lookups can use a spawned object's name directly; each
        /// load rebuilds the dictionary from scratch.
        /// </summary>
        private static Dictionary<string, MonsterData> _monsterDict = new();
        /// <summary>
        /// Raw text of each loaded file. On the server this is what clients receive; on a client it
        /// is replaced by what the server sent.
        /// </summary>
        private static List<string> _cachedJsonList = new();

        public static void Init()
        {
            // Create vhxp subfolder for JSON files
            string vhxpFolderPath = Path.Combine(BepInEx.Paths.ConfigPath, "vhxp");
            string versionFilePath = Path.Combine(vhxpFolderPath, "Version.txt");
            
            if (!Directory.Exists(vhxpFolderPath))
            {
                Directory.CreateDirectory(vhxpFolderPath);
            }
            
            // Check if we should recreate files
            bool shouldRecreateFiles = true;
            if (File.Exists(versionFilePath))
            {
                // Files are rewritten unless Version.txt holds exactly 1.0.0, or NO or STOP in any
                // letter case. Since rewriting also writes 1.0.0 into it, later starts skip the
                // rewrite until the file is deleted or changed.
                string versionContent = File.ReadAllText(versionFilePath).Trim();
                // If version is current, "NO" or "STOP", don't recreate
                if (versionContent == "1.0.0" || versionContent.ToUpper() == "NO" || versionContent.ToUpper() == "STOP")
                {
                    shouldRecreateFiles = false;
                }
            }
            
            // Create default JSON files only if not blocked
            if (shouldRecreateFiles)
            {
                // Rewriting overwrites the shipped MonsterDB files with their embedded copies,
                // discarding edits to files with those names; files with other names are left
                // alone.
                Plugin.Log.LogInfo("[MonsterDatabase] Creating/updating default monster JSON files...");
                
                // Write version file
                File.WriteAllText(versionFilePath, "1.0.0");
                
                // Create README
                File.WriteAllText(Path.Combine(vhxpFolderPath, "README.txt"), 
                    "To prevent updates to these JSON files, change Version.txt to 'NO'\n" +
                    "You can add your own MonsterDB_*.json files here for custom monsters.\n" +
                    "Monster database files from EpicMMOSystem compatible.");

                // Write embedded JSON files
                WriteEmbeddedJsonFiles(vhxpFolderPath);
            }
            
            // Load all JSON files (server loads from local files, caches for sync)
            _cachedJsonList.Clear();
            // Subfolders are searched too, so every .json file under the folder is loaded, not
            // only MonsterDB_* files. Files are parsed in the order Directory.GetFiles returns
            // them, and a later file overrides an earlier one for the same creature.
            string[] jsonFiles = Directory.GetFiles(vhxpFolderPath, "*.json", SearchOption.AllDirectories);
            foreach (var jsonFile in jsonFiles)
            {
                try
                {
                    string fileName = Path.GetFileName(jsonFile);
                    string jsonContent = File.ReadAllText(jsonFile);
                    // A file that fails to read is skipped, but the file count logged below still
                    // includes it.
                    _cachedJsonList.Add(jsonContent);
                    Plugin.Log.LogDebug($"[MonsterDatabase] Loaded {fileName}");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[MonsterDatabase] Failed to load {jsonFile}: {ex.Message}");
                }
            }
            
            // Load all JSON files
            LoadFromJsonList(_cachedJsonList);
            Plugin.Log.LogInfo($"[MonsterDatabase] Loaded {_monsterDict.Count} monsters from {jsonFiles.Length} JSON file(s)");
        }

        /// <summary>
        /// Clears the dictionary before parsing, so a reload replaces the previous data instead of
        /// merging with it; entries apply in list order and the last one for a name wins.
        /// </summary>
        private static void LoadFromJsonList(List<string> jsonList)
        {
            _monsterDict.Clear();
            
            foreach (var json in jsonList)
            {
                try
                {
                    LoadFromJson(json);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"[MonsterDatabase] Error parsing JSON: {ex.Message}");
                }
            }
        }

        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class ClientRequestMonsterDB
        {
            /// <summary>
            /// Only the local player's own spawn on a connected client sends the request, so the
            /// server and other players' spawns do nothing. The client reloads the database each
            /// time its player spawns.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                if (ZNet.instance == null || ZNet.instance.IsServer()) return;
                if (ZRoutedRpc.instance == null) return;

                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server != null)
                {
                    // Use simple parameterless RPC
                    Plugin.Log.LogInfo("[MonsterDatabase] Requesting monster database from server...");
                    // The request carries no data; the server replies only to the sender's ID.
                    ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "vhxp RequestMonsterDB");
                }
            }
        }

        // --- RPC HANDLERS ---
        [HarmonyPatch(typeof(Game), "Start")]
        static class ServerRegisterMonsterDBRpc
        {
            /// <summary>
            /// Registers handlers by role: the server answers requests and a client receives data.
            /// If ZNet.instance is still null at this point, neither handler is registered.
            /// </summary>
            static void Postfix()
            {
                if (ZRoutedRpc.instance == null) return;
                
                if (ZNet.instance != null && ZNet.instance.IsServer())
                {
                    // Simple RPC handler without parameter
                    ZRoutedRpc.instance.Register("vhxp RequestMonsterDB", new Action<long>(RPC_SendMonsterDB));
                    Plugin.Log.LogInfo("[MonsterDatabase] Server registered RPC handler for MonsterDB requests");
                }
                if (ZNet.instance != null && !ZNet.instance.IsServer())
                {
                    ZRoutedRpc.instance.Register<string>("vhxp ReceiveMonsterDB", RPC_ReceiveMonsterDB);
                    Plugin.Log.LogInfo("[MonsterDatabase] Client registered RPC handler for MonsterDB sync");
                }
            }
        }

        private static void RPC_SendMonsterDB(long sender)
        {
            if (!ZNet.instance.IsServer()) return; // Only server sends the data
            
            Plugin.Log.LogInfo($"[MonsterDatabase] Client {sender} requested monster database");
            
            // Combine all JSON files into one message (separated by a marker)
            string combinedJson = string.Join("###VHXP_JSON_SEPARATOR###", _cachedJsonList);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "vhxp ReceiveMonsterDB", combinedJson);
            Plugin.Log.LogInfo($"[MonsterDatabase] Sent {_cachedJsonList.Count} JSON file(s) to client {sender}");
        }

        private static void RPC_ReceiveMonsterDB(long sender, string combinedJson)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer()) return; // Client side only
            
            // Split combined JSON back into individual files
            string separator = "###VHXP_JSON_SEPARATOR###";
            // RemoveEmptyEntries drops empty pieces, so an empty payload from a server with no
            // files leaves zero files and an empty dictionary.
            string[] jsonFiles = combinedJson.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);
            
            // The server's list replaces the client's local files entirely, so creatures defined
            // only in client files disappear after the sync.
            _cachedJsonList.Clear();
            _cachedJsonList.AddRange(jsonFiles);
            
            Plugin.Log.LogInfo($"[MonsterDatabase] Received {jsonFiles.Length} JSON file(s) from server");
            
            // Apply all JSON files
            LoadFromJsonList(_cachedJsonList);
            
            Plugin.Log.LogInfo($"[MonsterDatabase] Client loaded {_monsterDict.Count} monsters from server");
        }


        /// <summary>
        /// Parses the text directly instead of using a JSON library. It trims the text, drops the
        /// outer brackets, splits on "}," and appends a closing brace to each piece. For example
        /// [{a},{b}] → {a},{b} → pieces {a and {b} → {a} and {b}}; the key regexes ignore the extra
        /// brace.
        /// </summary>
        private static void LoadFromJson(string json)
        {
            // Simple JSON parsing for the monster database
            // Format: [{ "name": "Greydwarf", "minExp": 5, "maxExp": 8, "level": 1 }, ...]

            try
            {
                // Remove whitespace and brackets
                json = json.Trim();
                if (json.StartsWith("["))
                    json = json.Substring(1);
                if (json.EndsWith("]"))
                    json = json.Substring(0, json.Length - 1);

                // Split by } to get individual monster entries
                string[] entries = json.Split(new[] { "}," }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string entry in entries)
                {
                    try
                    {
                        MonsterData data = ParseMonsterObject(entry + "}");
                        // Entries without a non-empty name are skipped; a duplicate name
                        // overwrites the earlier entry.
                        if (!string.IsNullOrEmpty(data.name))
                        {
                            // Add (Clone) suffix for prefab matching
                            string cloneKey = data.name + "(Clone)";
                            if (!_monsterDict.ContainsKey(cloneKey))
                            {
                                _monsterDict.Add(cloneKey, data);
                            }
                            else
                            {
                                _monsterDict[cloneKey] = data;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogDebug($"[MonsterDatabase] Error parsing monster object: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[MonsterDatabase] Error parsing JSON: {ex.Message}");
            }
        }

        /// <summary>
        /// Each key is searched for anywhere in the fragment; a missing or unreadable number
        /// becomes 0 and a missing name becomes empty.
        /// </summary>
        private static MonsterData ParseMonsterObject(string json)
        {
            MonsterData data = new MonsterData();

            // Extract name
            data.name = ExtractStringValue(json, "name");

            // Extract minExp
            data.minExp = ExtractIntValue(json, "minExp");

            // Extract maxExp
            data.maxExp = ExtractIntValue(json, "maxExp");

            // Extract level
            data.level = ExtractIntValue(json, "level");

            return data;
        }

        private static string ExtractStringValue(string json, string key)
        {
            // Captures the quoted text after the key; an empty value such as "name": "" does not
            // match, so the entry is skipped.
            string pattern = "\"" + key + "\"\\s*:\\s*\"([^\"]+)\"";
            Match match = Regex.Match(json, pattern);
            return match.Success ? match.Groups[1].Value : "";
        }

        private static int ExtractIntValue(string json, string key)
        {
            // Only unsigned digits match. "level": -2 gives 0, a value above int.MaxValue fails
            // TryParse and also gives 0, and "minExp": 7.5 gives 7.
            string pattern = "\"" + key + "\"\\s*:\\s*(\\d+)";
            Match match = Regex.Match(json, pattern);
            return match.Success && int.TryParse(match.Groups[1].Value, out int result) ? result : 0;
        }

        /// <summary>
        /// Get monster data by name
        /// </summary>
        public static MonsterData GetMonsterData(string monsterName)
        {
            // Expects the instance name with its "(Clone)" suffix, as LoadFromJson stores it. An
            // unknown name gets a new default of 5 to 10 XP at level 1 on every call, with a debug
            // log each time.
            if (_monsterDict.TryGetValue(monsterName, out MonsterData data))
            {
                return data;
            }

            // Default for unknown monsters
            Plugin.Log.LogDebug($"[MonsterDatabase] Unknown monster: {monsterName}, using default values");
            return new MonsterData
            {
                name = monsterName.Replace("(Clone)", ""),
                minExp = 5,
                maxExp = 10,
                level = 1
            };
        }

        /// <summary>
        /// Get all loaded JSON files (for RPC sync)
        /// </summary>
        public static List<string> GetCachedJsonList()
        {
            // Returns the live list, not a copy, so a caller's changes alter what the server sends
            // and what the next reload parses.
            return _cachedJsonList;
        }

        /// <summary>
        /// Returns a built-in array in the format LoadFromJson parses; every object except the last
        /// ends with "},", which is what the split there relies on.
        /// </summary>
        private static string GetDefaultJson()
        {
            return @"[
  { ""name"": ""Greydwarf"", ""minExp"": 5, ""maxExp"": 8, ""level"": 1 },
  { ""name"": ""Greydwarf_Elite"", ""minExp"": 12, ""maxExp"": 18, ""level"": 2 },
  { ""name"": ""Greydwarf_Shaman"", ""minExp"": 10, ""maxExp"": 15, ""level"": 2 },
  { ""name"": ""Skeleton"", ""minExp"": 6, ""maxExp"": 10, ""level"": 1 },
  { ""name"": ""Skeleton_Poison"", ""minExp"": 8, ""maxExp"": 12, ""level"": 2 },
  { ""name"": ""Ghost"", ""minExp"": 10, ""maxExp"": 15, ""level"": 2 },
  { ""name"": ""Draugr"", ""minExp"": 10, ""maxExp"": 15, ""level"": 2 },
  { ""name"": ""Draugr_Elite"", ""minExp"": 20, ""maxExp"": 30, ""level"": 3 },
  { ""name"": ""Draugr_Ranged"", ""minExp"": 12, ""maxExp"": 18, ""level"": 2 },
  { ""name"": ""Blob"", ""minExp"": 8, ""maxExp"": 12, ""level"": 1 },
  { ""name"": ""BlobElite"", ""minExp"": 15, ""maxExp"": 20, ""level"": 2 },
  { ""name"": ""Wraith"", ""minExp"": 15, ""maxExp"": 25, ""level"": 3 },
  { ""name"": ""Troll"", ""minExp"": 20, ""maxExp"": 35, ""level"": 2 },
  { ""name"": ""Abomination"", ""minExp"": 30, ""maxExp"": 50, ""level"": 3 },
  { ""name"": ""Surtling"", ""minExp"": 5, ""maxExp"": 8, ""level"": 1 },
  { ""name"": ""Leech"", ""minExp"": 5, ""maxExp"": 8, ""level"": 1 },
  { ""name"": ""Goblin"", ""minExp"": 15, ""maxExp"": 25, ""level"": 3 },
  { ""name"": ""GoblinArcher"", ""minExp"": 18, ""maxExp"": 28, ""level"": 3 },
  { ""name"": ""GoblinBrute"", ""minExp"": 25, ""maxExp"": 40, ""level"": 4 },
  { ""name"": ""GoblinShaman"", ""minExp"": 20, ""maxExp"": 30, ""level"": 3 },
  { ""name"": ""Ulv"", ""minExp"": 15, ""maxExp"": 25, ""level"": 3 },
  { ""name"": ""Fenring"", ""minExp"": 20, ""maxExp"": 30, ""level"": 3 },
  { ""name"": ""Deathsquito"", ""minExp"": 10, ""maxExp"": 15, ""level"": 2 },
  { ""name"": ""Lox"", ""minExp"": 40, ""maxExp"": 60, ""level"": 4 },
  { ""name"": ""Serpent"", ""minExp"": 50, ""maxExp"": 80, ""level"": 4 },
  { ""name"": ""StoneGolem"", ""minExp"": 50, ""maxExp"": 75, ""level"": 4 },
  { ""name"": ""Greyling"", ""minExp"": 3, ""maxExp"": 5, ""level"": 1 },
  { ""name"": ""Neck"", ""minExp"": 2, ""maxExp"": 4, ""level"": 1 },
  { ""name"": ""Boar"", ""minExp"": 2, ""maxExp"": 4, ""level"": 1 },
  { ""name"": ""Deer"", ""minExp"": 3, ""maxExp"": 5, ""level"": 1 },
  { ""name"": ""Wolf"", ""minExp"": 12, ""maxExp"": 18, ""level"": 2 },
  { ""name"": ""Hatchling"", ""minExp"": 10, ""maxExp"": 15, ""level"": 2 },
  { ""name"": ""Seeker"", ""minExp"": 30, ""maxExp"": 45, ""level"": 4 },
  { ""name"": ""SeekerBrood"", ""minExp"": 15, ""maxExp"": 25, ""level"": 3 },
  { ""name"": ""SeekerBrute"", ""minExp"": 40, ""maxExp"": 60, ""level"": 5 },
  { ""name"": ""Gjall"", ""minExp"": 50, ""maxExp"": 80, ""level"": 5 },
  { ""name"": ""Tick"", ""minExp"": 8, ""maxExp"": 12, ""level"": 2 },
  { ""name"": ""Hare"", ""minExp"": 1, ""maxExp"": 2, ""level"": 1 },
  { ""name"": ""Hen"", ""minExp"": 1, ""maxExp"": 2, ""level"": 1 },
  { ""name"": ""Chick"", ""minExp"": 1, ""maxExp"": 1, ""level"": 1 }
]";
        }

        private static string GetAirAnimalsJson()
        {
            return @"[
  { ""name"": ""Crow"", ""minExp"": 1, ""maxExp"": 2, ""level"": 1 },
  { ""name"": ""Raven"", ""minExp"": 1, ""maxExp"": 2, ""level"": 1 },
  { ""name"": ""Seagal"", ""minExp"": 1, ""maxExp"": 2, ""level"": 1 },
  { ""name"": ""Bat"", ""minExp"": 3, ""maxExp"": 5, ""level"": 1 }
]";
        }

        private static string GetSeaAnimalsJson()
        {
            return @"[
  { ""name"": ""Fish1"", ""minExp"": 1, ""maxExp"": 2, ""level"": 1 },
  { ""name"": ""Fish2"", ""minExp"": 1, ""maxExp"": 2, ""level"": 1 },
  { ""name"": ""Fish3"", ""minExp"": 1, ""maxExp"": 2, ""level"": 1 },
  { ""name"": ""Fish4_cave"", ""minExp"": 2, ""maxExp"": 3, ""level"": 1 },
  { ""name"": ""Fish5"", ""minExp"": 2, ""maxExp"": 3, ""level"": 1 },
  { ""name"": ""Fish6"", ""minExp"": 2, ""maxExp"": 3, ""level"": 1 },
  { ""name"": ""Fish7"", ""minExp"": 3, ""maxExp"": 5, ""level"": 1 },
  { ""name"": ""Fish8"", ""minExp"": 3, ""maxExp"": 5, ""level"": 1 },
  { ""name"": ""Fish9"", ""minExp"": 4, ""maxExp"": 6, ""level"": 2 },
  { ""name"": ""Fish10"", ""minExp"": 4, ""maxExp"": 6, ""level"": 2 },
  { ""name"": ""Fish11"", ""minExp"": 5, ""maxExp"": 8, ""level"": 2 },
  { ""name"": ""Fish12"", ""minExp"": 5, ""maxExp"": 8, ""level"": 2 }
]";
        }

        private static string GetBossesJson()
        {
            return @"[
  { ""name"": ""Eikthyr"", ""minExp"": 100, ""maxExp"": 150, ""level"": 1 },
  { ""name"": ""gd_king"", ""minExp"": 200, ""maxExp"": 300, ""level"": 2 },
  { ""name"": ""Bonemass"", ""minExp"": 300, ""maxExp"": 450, ""level"": 3 },
  { ""name"": ""Dragon"", ""minExp"": 400, ""maxExp"": 600, ""level"": 4 },
  { ""name"": ""GoblinKing"", ""minExp"": 500, ""maxExp"": 750, ""level"": 5 },
  { ""name"": ""SeekerQueen"", ""minExp"": 600, ""maxExp"": 900, ""level"": 6 }
]";
        }

        /// <summary>
        /// Load embedded JSON files and write them to disk
        /// </summary>
        private static void WriteEmbeddedJsonFiles(string folderPath)
        {
            // Each name is both the file written to disk and the suffix matched against resource
            // names, so the embedded resource names must end with exactly these strings.
            var jsonFiles = new[]
            {
                "MonsterDB_Default.json",
                "MonsterDB_AirAnimals.json",
                "MonsterDB_LandAnimals.json",
                "MonsterDB-Fantasy-Creatures.json",
                "MonsterDB_SeaAnimals.json",
                "MonsterDB_MonsterLabZ.json",
                "MonsterDB_Outsiders.json",
                "MonsterDB_DoorDieMonsters.json",
                "MonsterDB_MajesticChickens.json"
            };

            var assembly = Assembly.GetExecutingAssembly();
            var resources = assembly.GetManifestResourceNames();

            foreach (var jsonFile in jsonFiles)
            {
                try
                {
                    // Takes the first resource whose name ends with the file name; a longer name
                    // sharing that ending would also match.
                    var resourceName = resources.FirstOrDefault(r => r.EndsWith(jsonFile));
                    if (resourceName != null)
                    {
                        using (var stream = assembly.GetManifestResourceStream(resourceName))
                        using (var reader = new StreamReader(stream))
                        {
                            string content = reader.ReadToEnd();
                            // Overwrites any existing file with the same name in the folder.
                            File.WriteAllText(Path.Combine(folderPath, jsonFile), content);
                            Plugin.Log.LogDebug($"[MonsterDatabase] Wrote {jsonFile} from embedded resource");
                        }
                    }
                    else
                    {
                        Plugin.Log.LogWarning($"[MonsterDatabase] Embedded resource not found: {jsonFile}");
                    }
                }
                catch (Exception ex)
                {
                    // A failure on one file is logged, and the remaining files are still written.
                    Plugin.Log.LogError($"[MonsterDatabase] Failed to write {jsonFile}: {ex.Message}");
                }
            }
        }
    }
}
