// Stand-in for the game: items, inventory, skills, status effects and the object database.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The game's stable string hash (same value on every run).</summary>
public static class StringExtensionMethods
{
    /// <summary>
    /// This hash does not follow the game's own string hash, so the values it gives differ from the
    /// game's real prefab and animation hashes; they only agree with other hashes made by this
    /// stub.
    /// </summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str)
            {
                h = (h ^ c) * 16777619;
            }
            return (int)h;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo,
            Legs, Trophy, TwoHandedWeapon, Misc, Shoulder, Utility, Tool, Trinket
        }

        public enum AnimationState
        {
            Unarmed, OneHanded
        }

        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public Sprite GetIcon()
        {
            return m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public AnimationState m_animationState;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_value;
            public bool m_teleportable = true;
            public float m_movementModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodBurnTime = 1800f;
            public StatusEffect m_fullAdrenalineSE;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_blockEffect = new EffectList();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public EffectList m_startEffect = new EffectList();
            public PieceTable m_buildPieces;
        }
    }
}

/// <summary>A weapon's attack as data.</summary>
[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Projectile, None, Area }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public GameObject m_attackProjectile;
    public string m_drawAnimationState = "";
    public float m_drawDurationMin;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_burstEffect = new EffectList();
    public GameObject m_spawnOnTrigger;
}

/// <summary>A grid of item slots (width x height); stacks fill up to m_maxStackSize.</summary>
public class Inventory
{
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        // The name and the background sprite are ignored here, while the game's Inventory keeps
        // both.
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }

    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (it.m_shared.m_name == name) n += it.m_stack;
        }
        return n;
    }

    /// <summary>How many of this kind fit (free space on existing stacks plus empty slots).</summary>
    int Room(ItemDrop.ItemData.SharedData shared)
    {
        int room = (m_width * m_height - m_inventory.Count) * shared.m_maxStackSize;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (it.m_shared.m_name == shared.m_name) room += Math.Max(0, shared.m_maxStackSize - it.m_stack);
        }
        return room;
    }

    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (d == null) return false;
        return Room(d.m_itemData.m_shared) >= (stack < 0 ? d.m_itemData.m_stack : stack);
    }

    /// <summary>Adds amount of the prefab's item; returns the last stack touched, or null when it doesn't fit.</summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop d = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (d == null || Room(d.m_itemData.m_shared) < amount) return null;
        ItemDrop.ItemData proto = d.m_itemData;
        ItemDrop.ItemData last = null;
        while (amount > 0)
        {
            last = m_inventory.Find(i => i.m_shared.m_name == proto.m_shared.m_name && i.m_stack < i.m_shared.m_maxStackSize);
            if (last == null)
            {
                last = new ItemDrop.ItemData { m_shared = proto.m_shared, m_stack = 0, m_dropPrefab = prefab };
                m_inventory.Add(last);
            }
            int put = Math.Min(amount, last.m_shared.m_maxStackSize - last.m_stack);
            last.m_stack += put;
            amount -= put;
        }
        return last;
    }

    public void RemoveItem(string name, int amount)
    {
        for (int i = m_inventory.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData it = m_inventory[i];
            if (it.m_shared.m_name != name) continue;
            int take = Math.Min(amount, it.m_stack);
            it.m_stack -= take;
            amount -= take;
            if (it.m_stack <= 0) m_inventory.RemoveAt(i);
        }
    }
}

/// <summary>The character's skills: each raise adds XP, a level comes when the requirement is met.</summary>
public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Blocking = 6, Run = 102, Dodge = 108
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill;
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        /// <summary>XP needed for the next level: (level+1)^1.5 * 0.5 + 0.5.</summary>
        public float GetNextLevelRequirement()
        {
            return Mathf.Pow(Mathf.Floor(m_level + 1f), 1.5f) * 0.5f + 0.5f;
        }

        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor * Game.m_skillGainRate;
            if (m_accumulator >= GetNextLevelRequirement())
            {
                m_level = Mathf.Clamp(m_level + 1f, 0f, 100f);
                m_accumulator = 0f;
                return true;
            }
            return false;
        }
    }

    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out Skill s))
        {
            s = new Skill(new SkillDef { m_skill = type });
            m_skillData[type] = s;
        }
        return s;
    }

    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        if (type == SkillType.None) return;
        Skill s = GetSkill(type);
        if (s.Raise(factor))
        {
            Player p = GetComponent<Player>();
            if (p != null) p.Message(MessageHud.MessageType.TopLeft, "Skill improved " + type + " (" + (int)s.m_level + ")");
        }
    }
}

/// <summary>Game-wide settings and the sleep cycle: a player in bed falls asleep, and after a
/// short sleep the world clock skips to the next morning and the player gets up.</summary>
public class Game : MonoBehaviour
{
    public static float m_skillGainRate = 1f;
    public float m_fallAsleepTime = 1f;
    public float m_sleepTime = 2f;
    float m_bedTimer;

    void Update()
    {
        Player p = Player.m_localPlayer;
        // Only the local player is checked; in the game the night is skipped only once every
        // player is in bed.
        if (p == null || !p.InBed())
        {
            m_bedTimer = 0f;
            return;
        }
        m_bedTimer += Time.deltaTime;
        if (!p.IsSleeping() && m_bedTimer >= m_fallAsleepTime)
        {
            p.SetSleeping(true);
            m_bedTimer = 0f;
        }
        else if (p.IsSleeping() && m_bedTimer >= m_sleepTime)
        {
            SkipToMorning();
            p.AttachStop();
            m_bedTimer = 0f;
        }
    }

    /// <summary>Sets the world clock to the next sunrise (day fraction 0.26).</summary>
    static void SkipToMorning()
    {
        if (ZNet.instance == null) return;
        double day = EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 1200.0;
        double now = ZNet.instance.GetTimeSeconds();
        double morning = Math.Floor(now / day) * day + 0.26 * day;
        if (morning <= now) morning += day;
        ZNet.instance.SetNetTime(morning);
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
}

public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    public float m_staminaRegenMultiplier = 1f;
}

/// <summary>The item, recipe and status-effect registry.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items)
        {
            if (go != null) m_itemByHash[go.name.GetStableHashCode()] = go;
        }
    }

    public GameObject GetItemPrefab(string name) { return GetItemPrefab(name.GetStableHashCode()); }

    public GameObject GetItemPrefab(int hash)
    {
        return m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        return m_StatusEffects.Find(s => s != null && s.name.GetStableHashCode() == nameHash);
    }
}

/// <summary>What a character shows worn; item names by hash, kept as data.</summary>
public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand;
    public Transform m_rightHand;
    public int m_currentHelmetItemHash;

    public void SetHelmetItem(int hash) { m_currentHelmetItemHash = hash; }
}

public static class Utils
{
    /// <summary>The prefab name of an instance: its name without "(Clone)" and anything after.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int i = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? name.Substring(0, i) : name;
    }

    public static Camera GetMainCamera() { return Camera.main; }

    /// <summary>Fractal noise: octaves of Perlin noise, each at lacunarity times the frequency.</summary>
    public static float Fbm(Vector3 p, int octaves, float lacunarity, float gain)
    {
        float sum = 0f, amp = 1f, freq = 1f, norm = 0f;
        for (int i = 0; i < octaves; i++)
        {
            sum += Mathf.PerlinNoise(p.x * freq + p.y * freq * 0.5f, p.z * freq) * amp;
            norm += amp;
            amp *= gain;
            freq *= lacunarity;
        }
        return norm > 0f ? sum / norm : 0f;
    }
}
