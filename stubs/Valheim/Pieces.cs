// Stand-in for the game: build pieces, portals, beds, ships and other world objects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something that shows a text when looked at.</summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

/// <summary>Something the player can use.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingStonecutter = 3, Furniture = 4 }

    [System.Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

/// <summary>The pieces a build tool offers.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
}

/// <summary>Fades an effect object in and out.</summary>
public class EffectFade : MonoBehaviour
{
}

/// <summary>A portal (its teleporting is not used here).</summary>
public class TeleportWorld : MonoBehaviour
{
    public EffectFade m_target_found;
    public MeshRenderer m_model;
    public Transform m_proximityRoot;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }
}

/// <summary>A bed: using it lies the player down; Game then sleeps the night away.</summary>
public class Bed : MonoBehaviour, Interactable
{
    public Transform m_spawnPoint;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        Player p = user as Player;
        if (hold || p == null || p.InBed()) return false;
        p.AttachStart(m_spawnPoint != null ? m_spawnPoint : transform, true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
}

/// <summary>A boss altar: summoning effects and delay.</summary>
public class OfferingBowl : MonoBehaviour
{
    public EffectList m_spawnBossStartEffects = new EffectList();
    public EffectList m_spawnBossDoneffects = new EffectList();
    public float m_spawnBossDelay = 5f;
}

/// <summary>Hugin or Munin, the tutorial ravens.</summary>
public class Raven : MonoBehaviour
{
    public bool m_isMunin;
    public GameObject m_visual;
    public GameObject m_exclamation;
}

public class Trader : MonoBehaviour
{
    public EffectList m_randomGreetFX = new EffectList();
    public EffectList m_randomStartTradeFX = new EffectList();
    public EffectList m_randomGoodbyeFX = new EffectList();
}

public class ShipControlls : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "";
}

public class Ship : MonoBehaviour
{
    public GameObject m_mastObject;
    public GameObject m_rudderObject;
    public Transform m_sailBottomTransform;
    public Transform m_sailFurledPosition;
    public Transform m_sailMidfurledPosition;
    public Transform m_sailUnfurledPosition;
    public ShipControlls m_shipControlls;
    public EffectList m_changeSailPosEffect = new EffectList();
}

/// <summary>The sea serpent's cousin: a big fish that reacts when hit.</summary>
public class Leviathan : MonoBehaviour
{
    public EffectList m_reactionEffects = new EffectList();
    public EffectList m_leaveEffects = new EffectList();
}

public class Projectile : MonoBehaviour
{
    public float m_gravity;
    public EffectList m_hitEffects = new EffectList();
}
