// Stand-in for the game: characters, the player, creature AI and their parts.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Animation values the character sets, kept by hash.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    public Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

    public static int GetHash(string name) { return name.GetStableHashCode(); }
    public void SetFloat(int hash, float value) { m_floats[hash] = value; }
    public void SetBool(int hash, bool value) { m_bools[hash] = value; }
}

/// <summary>A game-controlled thing a player can steer (ship, cart).</summary>
public interface IDoodadController
{
}

public class Character : MonoBehaviour
{
    public static readonly int s_forwardSpeed = ZSyncAnimation.GetHash("forward_speed");
    public static readonly int s_sidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");
    public static readonly int s_onGround = ZSyncAnimation.GetHash("onGround");
    static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public bool m_flying;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    /// <summary>Base (maximum) health.</summary>
    public float m_health = 10f;
    public int m_level = 1;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public ZSyncAnimation m_zanim;
    public Animator m_animator;

    /// <summary>Current health; starts full.</summary>
    public float m_currentHealth = -1f;
    public Vector3 m_moveDir;
    public bool m_run;
    public bool m_teleporting;

    public static List<Character> GetAllCharacters() { return s_characters; }

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        if (m_currentHealth < 0f) m_currentHealth = GetMaxHealth();
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    protected virtual void Update()
    {
        if (!IsDead()) UpdateWalking(Time.deltaTime);
    }

    /// <summary>Moves the character by its move direction at walk or run speed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        Vector3 dir = m_moveDir;
        if (!m_flying) dir.y = 0f;
        float speed = m_run ? m_runSpeed : m_speed;
        Vector3 velocity = dir * speed;
        Vector3 pos = transform.position + velocity * dt;
        // On foot the character keeps to the ground, or swims at the surface where it is deep.
        if (!m_flying && ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(pos, out float ground))
        {
            pos.y = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel - 1.6f);
        }
        // The position is set directly, with no collision; the game's Character instead moves
        // through its Rigidbody's velocity.
        transform.position = pos;
        if (m_zanim != null)
        {
            Vector3 local = transform.InverseTransformDirection(velocity);
            m_zanim.SetFloat(s_forwardSpeed, local.z);
            m_zanim.SetFloat(s_sidewaySpeed, local.x);
            m_zanim.SetBool(s_onGround, IsOnGround());
        }
    }

    public virtual float GetMaxHealth() { return m_health; }
    public float GetHealth() { return m_currentHealth; }
    public bool IsDead() { return m_currentHealth <= 0f; }
    public int GetLevel() { return m_level; }
    public Vector3 GetCenterPoint() { return transform.position + Vector3.up; }
    /// <summary>
    /// Ground contact here follows only from flying and water depth, while the game's Character
    /// tracks real contact with colliders.
    /// </summary>
    public bool IsOnGround() { return !m_flying && !InWater(); }
    public bool IsTeleporting() { return m_teleporting; }

    /// <summary>Below the water surface by more than wading depth.</summary>
    public bool InWater()
    {
        return ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel - 1.2f;
    }

    /// <summary>Dungeons and other interiors sit high above the world.</summary>
    public bool InInterior() { return transform.position.y > 3000f; }
}

public class Humanoid : Character
{
    [System.Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    [System.NonSerialized]
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_helmetItem;

    public Inventory GetInventory() { return m_inventory; }

    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem ?? m_leftItem; }

    /// <summary>The shield in the left hand, else the weapon.</summary>
    public ItemDrop.ItemData GetCurrentBlocker()
    {
        return m_leftItem != null && m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? m_leftItem : GetCurrentWeapon();
    }
}

public class Player : Humanoid
{
    public class Food
    {
        public string m_name;
        public float m_time;
        public float m_health;
        public float m_stamina;
    }

    public static Player m_localPlayer;

    public string m_playerName = "Viking";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public Skills m_skills;
    public VisEquipment m_visEquipment;
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_stamina = -1f;
    public List<Food> m_foods = new List<Food>();
    public EffectList m_perfectBlockEffect = new EffectList();
    public bool m_inBed;
    public bool m_sleeping;
    public Transform m_attachPoint;
    public IDoodadController m_doodadController;

    /// <summary>The stand-in's input: the player's held movement keys, relative to the
    /// player's facing (z forward, x right), length 0..1. The host sets it; Update passes it to
    /// SetControls while TakeInput allows.</summary>
    public Vector3 m_hostMove;

    protected override void Awake()
    {
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_visEquipment = GetComponent<VisEquipment>() ?? gameObject.AddComponent<VisEquipment>();
        if (GetComponent<ZSyncAnimation>() == null) gameObject.AddComponent<ZSyncAnimation>();
        base.Awake();
        if (m_stamina < 0f) m_stamina = GetMaxStamina();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    protected override void Update()
    {
        if (this == m_localPlayer)
        {
            if (TakeInput())
            {
                // Held W/A/S/D move the player too, as the game's own controls do.
                Vector3 keys = new Vector3(Input.GetAxis("Horizontal"), 0f, Input.GetAxis("Vertical"));
                SetControls(transform.rotation * (m_hostMove + keys), false, false, false, false, false, false, false, false, false, false, false);
            }
            else
            {
                SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            }
        }
        base.Update();
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment, false);
    }

    /// <summary>Whether the player's own controls count this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return !IsDead() && !InBed() && !IsAttached() && !Console.IsVisible() && !Menu.IsVisible();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
    }

    /// <summary>Shows the equipped items on the visible body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        // Only the helmet is passed on; the game's Player also sets the hand items, chest, legs,
        // shoulder, utility item, hair and beard here.
        GameObject helmet = m_helmetItem != null ? m_helmetItem.m_dropPrefab : null;
        visEq.SetHelmetItem(helmet != null ? helmet.name.GetStableHashCode() : 0);
    }

    public string GetPlayerName() { return m_playerName; }

    public override float GetMaxHealth()
    {
        float hp = m_baseHP;
        foreach (Food f in m_foods) hp += f.m_health;
        return hp;
    }

    public float GetMaxStamina()
    {
        float st = m_baseStamina;
        foreach (Food f in m_foods) st += f.m_stamina;
        return st;
    }

    public float GetStamina() { return m_stamina; }

    public bool HaveUniqueKey(string name) { return m_uniques.Contains(name); }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool playSound = true)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public bool InBed() { return m_inBed; }
    public bool IsSleeping() { return m_sleeping; }
    public void SetSleeping(bool sleep) { m_sleeping = sleep; }
    public bool IsAttached() { return m_attachPoint != null; }
    public IDoodadController GetDoodadController() { return m_doodadController; }

    /// <summary>Sits or lies down at the attach point (a bed when isBed).</summary>
    public void AttachStart(Transform attachPoint, bool isBed)
    {
        m_attachPoint = attachPoint;
        m_inBed = isBed;
        transform.position = attachPoint.position;
        transform.rotation = attachPoint.rotation;
    }

    public void AttachStop()
    {
        m_attachPoint = null;
        m_inBed = false;
        m_sleeping = false;
    }

    /// <summary>Uses what is at go: the first Interactable on it or its parents.</summary>
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        for (Transform t = go != null ? go.transform : null; t != null; t = t.parent)
        {
            foreach (MonoBehaviour m in t.GetComponents<MonoBehaviour>())
            {
                if (m is Interactable i) return i.Interact(this, hold, alt);
            }
        }
        return false;
    }

    /// <summary>Builds the piece at pos when the inventory holds its cost, which is taken.</summary>
    public bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r.m_resItem == null) continue;
            string item = r.m_resItem.m_itemData.m_shared.m_name;
            if (m_inventory.CountItems(item) < r.m_amount)
            {
                Message(MessageHud.MessageType.Center, "Missing requirement: " + item + " x" + r.m_amount);
                return false;
            }
        }
        foreach (Piece.Requirement r in piece.m_resources)
        {
            if (r.m_resItem != null) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        }
        GameObject go = Instantiate(piece.gameObject, pos, rot);
        go.SetActive(true);
        return true;
    }
}

public class BaseAI : MonoBehaviour
{
    public EffectList m_alertedEffects = new EffectList();
    public EffectList m_idleSound = new EffectList();
}

public class MonsterAI : BaseAI
{
    public EffectList m_wakeupEffects = new EffectList();
}

public class Ragdoll : MonoBehaviour
{
}

/// <summary>How a creature looks at each star level.</summary>
public class LevelEffects : MonoBehaviour
{
    [System.Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public bool m_setEmissiveColor;
        public Color m_emissiveColor = Color.white;
        public GameObject m_enableObject;
    }

    public Renderer m_mainRender;
    public GameObject m_baseEnableObject;
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
}

public class NpcTalk : MonoBehaviour
{
    public List<string> m_randomGreets = new List<string>();
    public List<string> m_randomTalk = new List<string>();
}
