// Stand-in for Valheim's characters and items (assembly_valheim): Character, Humanoid, Player, HitData, ItemDrop,
// Inventory, Skills, SEMan, StatusEffect. Plain state plus the behaviour the plugins patch or call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Characters join static lists in Awake and leave them in OnDestroy; HitData finds its attacker by
/// searching that list for the stored ZDOID, and Humanoid equips only items already held in its own
/// Inventory.
/// </summary>
public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public Character GetAttacker() => Character.s_characters.FirstOrDefault(c => c && c.GetZDOID() == m_attacker);
    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
}

public class StatusEffect
{
    public string m_name = string.Empty;
    public float m_ttl;
    public float m_time;
    public float GetRemaningTime() => m_ttl - m_time;
}

public class SEMan
{
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Jump = 100, Sneak = 101, Run = 102, Swim = 103 }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
}

public class PlayerCustomizaton : MonoBehaviour { }

public class Character : MonoBehaviour
{
    public static readonly List<Character> s_characters = new List<Character>();
    private static uint s_nextId = 1;

    public string m_name = string.Empty;
    public bool m_boss;
    public int m_level = 1;
    public float m_health = 1000f;
    public float m_maxHealth = 1000f;
    public bool m_dead;
    protected HitData m_lastHit;
    public SEMan m_seman = new SEMan();
    public ZDOID m_zdoid;

    public virtual void Awake()
    {
        m_zdoid = new ZDOID(ZNet.GetUID(), s_nextId++);
        s_characters.Add(this);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>The hit lands: the health drops, and at none left the character dies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_dead) return;
        m_lastHit = hit;
        // The raw total is subtracted with no armour, resistance or block applied, unlike the
        // game, which runs the hit through those first.
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f)
        {
            m_dead = true;
            OnDeath();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath() => m_dead = true;

    public ZDOID GetZDOID() => m_zdoid;
    public long GetOwner() => m_zdoid.UserID;
    public int GetLevel() => m_level;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public float GetHealth() => m_health;
    public float GetMaxHealth() => m_maxHealth;
    public SEMan GetSEMan() => m_seman;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19 }

        public class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public bool m_teleportable = true;
            public float m_foodBurnTime;
            public float m_maxDurability = 100f;
            public float m_armor;
            public float m_blockPower;
            public float m_weight = 1f;
            public HitData.DamageTypes m_damages;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;

        public float GetMaxDurability() => m_shared.m_maxDurability;
        public float GetArmor() => m_shared.m_armor;
        /// <summary>
        /// The quality argument is ignored here, whereas the game adds block power for each quality
        /// level above one.
        /// </summary>
        public float GetBlockPower(int quality) => m_shared.m_blockPower;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        public float GetWeight() => m_shared.m_weight * m_stack;
        public bool IsEquipable() => m_shared.m_itemType != ItemType.Material && m_shared.m_itemType != ItemType.Trophy;
    }

    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width = 8;

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
    public ItemDrop.ItemData GetItem(string name) => m_inventory.FirstOrDefault(i => i.m_shared.m_name == name);

    /// <summary>Adds N of the named item: onto its stack, or as a new item in the next free slot.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack)
    {
        var item = GetItem(name);
        // Only Material items stack here, with no stack limit, where the game stacks any stackable
        // item up to its maximum stack size.
        if (item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material)
        {
            item.m_stack += stack;
            return item;
        }
        var prefab = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;
        // Unlike the game, which looks for an empty slot, the slot is the current item count: at
        // width 8 the tenth item, slot 9, goes to (1, 1).
        int slot = m_inventory.Count;
        item = new ItemDrop.ItemData { m_shared = prefab.m_shared, m_dropPrefab = prefab.m_dropPrefab, m_stack = stack, m_gridPos = new Vector2i(slot % m_width, slot / m_width) };
        m_inventory.Add(item);
        return item;
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem;

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.m_inventory.Contains(item)) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield: UnequipItem(m_leftItem, false); m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Helmet: UnequipItem(m_helmetItem, false); m_helmetItem = item; break;
            case ItemDrop.ItemData.ItemType.Chest: UnequipItem(m_chestItem, false); m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: UnequipItem(m_legItem, false); m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder: UnequipItem(m_shoulderItem, false); m_shoulderItem = item; break;
            case ItemDrop.ItemData.ItemType.Utility: UnequipItem(m_utilityItem, false); m_utilityItem = item; break;
            // Every other type, bows and two-handed weapons included, takes only the right hand
            // and leaves the left item on, whereas the game puts bows in the left hand and frees
            // both hands for two-handed weapons.
            default: UnequipItem(m_rightItem, false); m_rightItem = item; break;
        }
        item.m_equipped = true;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public string m_playerName = string.Empty;
    public long m_playerID;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public float m_stamina = 100f, m_maxStamina = 100f, m_eitr, m_maxEitr, m_maxCarryWeight = 300f;
    public bool m_running;
    public Skills m_skills;

    public override void Awake()
    {
        base.Awake();
        m_health = m_maxHealth = 25f;
        m_skills = gameObject.AddComponent<Skills>();
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => UnityEngine.Debug.Log($"Player spawned: {m_playerName}");

    /// <summary>The player dies: counted in the profile's stats, its death point kept.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_dead = true;
        Game.instance?.GetPlayerProfile().IncrementStat(PlayerStatType.Deaths);
        if (Game.instance != null) Game.instance.GetPlayerProfile().m_deathPoint = transform.position;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public bool IsRunning() => m_running;
    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public float GetMaxCarryWeight() => m_maxCarryWeight;
    public Skills GetSkills() => m_skills;

    public float GetBodyArmor()
    {
        return new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem }.Where(i => i != null).Sum(i => i.GetArmor());
    }
}
