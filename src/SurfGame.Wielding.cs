using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SnakewaySurfer;

internal sealed partial class SurfGame : MonoBehaviour
{
    // The mask's own hand transform, fetched by path each call: the player's hand is
    // looked up relative to its animator and found again under the mask. Null = not
    // wieldable now.
    private Transform AvatarHand(bool left)
    {
        if (m_avatar == null || m_player == null || m_player.m_visEquipment == null || m_player.m_animator == null) return null;
        Transform a = m_player.m_animator.transform;
        Transform t = left ? m_player.m_visEquipment.m_leftHand : m_player.m_visEquipment.m_rightHand;
        List<string> path = new List<string>();
        // Climbs from the player's hand up to its animator root, collecting names so the same
        // relative path can be found under the mask. If the climb runs out of parents before
        // reaching the root, the path is unusable and null is returned.
        for (; t != null && t != a; t = t.parent) path.Insert(0, t.name);
        // An empty path means the hand is the animator object itself. Find("") would then return
        // the mask root, so that case is also treated as no hand.
        return (t != a || path.Count == 0) ? null : m_avatar.transform.Find(string.Join("/", path));
    }

    // an item's shared data, read straight off its prefab's ItemDrop — nothing instantiated
    private static ItemDrop.ItemData.SharedData SharedOf(GameObject prefab)
        => (prefab != null && prefab.GetComponent<ItemDrop>() is ItemDrop d) ? d.m_itemData?.m_shared : null;

    // A melee weapon — a swung attack name, not a bow, no projectile.
    private static bool IsMelee(ItemDrop.ItemData.SharedData shared)
        => shared?.m_attack != null && !string.IsNullOrEmpty(shared.m_attack.m_attackAnimation)
            && shared.m_itemType != ItemDrop.ItemData.ItemType.Bow
            && shared.m_attack.m_attackProjectile == null
            && shared.m_attack.m_attackType != Attack.AttackType.Projectile
            && shared.m_attack.m_attackType != Attack.AttackType.None;

    // The first listed item with shared data is cloned from its "attach" child into the
    // matching hand of the mask, scaled to the size it has in the world. Returns true
    // if a weapon is (now) carried.
    // meleeOnly: only an item with a swing is taken.
    private bool Wield(string names, bool meleeOnly = false)
    {
        if (m_avatar == null) return false;
        GameObject item = null;
        foreach (string name in names.Split('|'))
        {
            GameObject g = name.Trim().Length > 0 ? Pictures.Item(name.Trim()) : null;
            if (g != null && SharedOf(g) != null && (!meleeOnly || IsMelee(SharedOf(g)))) { item = g; break; }
        }
        ItemDrop.ItemData.SharedData shared = SharedOf(item);
        if (item == null || shared == null) return false;                  // no weapon, or no swing to spell
        // Carried weapons are compared by prefab name, so asking for the same item again keeps the
        // existing clone.
        if (m_wielded != null && m_wieldName == item.name) return true;    // already carried
        Unwield();

        // Bows and shields go in the left hand; everything else goes in the right.
        bool left = shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
        Transform hand = AvatarHand(left);
        Transform attach = item.transform.Find("attach") ?? item.transform.Find("attach_skin");
        // A false return here still leaves any previous weapon dropped, because Unwield already
        // ran.
        if (hand == null || attach == null) return false;

        // Runs after Unwield, which re-shows and forgets the earlier stowed set. It also runs
        // before the clone exists, so the clone is never hidden.
        StowHands();
        GameObject held = Object.Instantiate(Picture(attach.gameObject), hand, false);
        held.SetActive(true);
        held.transform.localPosition = Vector3.zero;
        held.transform.localRotation = Quaternion.identity;
        // A parented clone must undo the hand's own scale to keep the item's world size.
        Vector3 want = attach.lossyScale, have = hand.lossyScale;
        // Example: an attach scale of 1 on a hand of scale 0.5 gives a local scale of 2. The 1e-4
        // floor keeps a zero hand scale from dividing by zero.
        held.transform.localScale = new Vector3(want.x / Mathf.Max(1e-4f, Mathf.Abs(have.x)),
            want.y / Mathf.Max(1e-4f, Mathf.Abs(have.y)), want.z / Mathf.Max(1e-4f, Mathf.Abs(have.z)));
        Pictures.SetLayer(held, m_layer);
        m_wielded = held;
        m_wieldedRenderers = held.GetComponentsInChildren<Renderer>(true);
        m_wieldName = item.name;
        m_wieldShared = shared;
        SetStance((int)shared.m_animationState);
        return true;
    }

    // Hide whatever the mask already holds in its hands while a weapon is drawn.
    private void StowHands()
    {
        foreach (bool left in new[] { true, false })
        {
            Transform hand = AvatarHand(left);
            if (hand == null) continue;
            foreach (Transform child in hand)
            {
                if (child.gameObject.activeSelf && child.gameObject != m_wielded)
                {
                    child.gameObject.SetActive(false);
                    m_stowed.Add(child.gameObject);
                }
            }
        }
    }

    private void Unwield()
    {
        if (m_wielded != null) Destroy(m_wielded);
        m_wielded = null;
        m_wieldedRenderers = new Renderer[0];
        m_wieldName = "";
        m_wieldShared = null;
        // Stowed objects may have been destroyed since they were hidden, hence the null check.
        foreach (GameObject g in m_stowed) if (g != null) g.SetActive(true);
        m_stowed.Clear();
        RestoreStance();
        AvatarBool("bow_aim", false);
    }

    // The weapon's stance on the mask's "statef"/"statei"; the previous values are saved
    // once and restored on unwield.
    private void SetStance(int state)
    {
        if (m_avatarAnim == null) return;
        // The original stance is saved only once, so switching weapons never overwrites it with a
        // weapon's stance. RestoreStance clears the flag so the next wield saves again.
        if (!m_stanceSaved)
        {
            m_stanceSaved = true;
            // A parameter the controller lacks is remembered as 0.
            m_stanceF = m_avatarParams.Contains(Animator.StringToHash("statef")) ? m_avatarAnim.GetFloat("statef") : 0f;
            m_stanceI = m_avatarParams.Contains(Animator.StringToHash("statei")) ? m_avatarAnim.GetInteger("statei") : 0;
        }
        AvatarFloat("statef", state);
        if (m_avatarParams.Contains(Animator.StringToHash("statei"))) m_avatarAnim.SetInteger("statei", state);
    }

    private void RestoreStance()
    {
        if (!m_stanceSaved || m_avatarAnim == null) return;
        m_stanceSaved = false;
        AvatarFloat("statef", m_stanceF);
        if (m_avatarParams.Contains(Animator.StringToHash("statei"))) m_avatarAnim.SetInteger("statei", m_stanceI);
    }

    // a shared item's own swing trigger on the mask's controller, chain level by level
    private string SwingTrigger(ItemDrop.ItemData.SharedData shared, int level)
    {
        if (m_avatarAnim == null) return null;
        string an = shared?.m_attack != null && !string.IsNullOrEmpty(shared.m_attack.m_attackAnimation)
            ? shared.m_attack.m_attackAnimation : "unarmed_attack";
        // With no attack data, a two-level unarmed chain is assumed. The floor of 1 keeps level %
        // chain from dividing by zero.
        int chain = shared?.m_attack != null ? Mathf.Max(1, shared.m_attack.m_attackChainLevels) : 2;
        // Example: chain 3, level 4 gives the trigger name + "1". If that is missing, the bare
        // name is tried, then name + "0".
        if (chain > 1 && m_avatarParams.Contains(Animator.StringToHash(an + (level % chain)))) return an + (level % chain);
        if (m_avatarParams.Contains(Animator.StringToHash(an))) return an;
        return chain > 1 && m_avatarParams.Contains(Animator.StringToHash(an + "0")) ? an + "0" : null;
    }

    private void AvatarSwing(ItemDrop.ItemData.SharedData shared, int level)
    {
        string t = SwingTrigger(shared, level);
        // Nothing fires when the controller has none of the candidate triggers.
        if (t != null) m_avatarAnim.SetTrigger(t);
    }

    // The weapon the mask swings with, if it has one.
    private ItemDrop.ItemData.SharedData SwingWeapon()
    {
        // A carried melee weapon takes precedence over the player's own current weapon.
        if (IsMelee(m_wieldShared)) return m_wieldShared;
        ItemDrop.ItemData w = m_player != null ? m_player.GetCurrentWeapon() : null;
        return IsMelee(w?.m_shared) ? w.m_shared : null;
    }

    // A hit feedback loop: the mask dodges backward and rolls away, returning over 1.5 s.
    private void RollAway()
    {
        // m_rollAway counts up from 0 while a roll runs; -1 means no roll.
        m_rollAway = 0f;
        SetTrigger("dodge");
        m_audio.Play("sfx_dodge", 1f, 0.95f, false);
    }

    // The roll's on-screen offset, the mask's own turn eased toward its heading (a long
    // step, never a snap).
    private Vector3 RollAwayOffset(float dt)
    {
        float rx = 0f, face = AimYaw(); // the mask's own face while the player holds it
        if (m_rollAway >= 0f)
        {
            m_rollAway += dt;
            float t = m_rollAway;
            face = t < 0.85f ? 180f : 0f; // open in behind, then turn forward as it runs
            // The offset rises from 0 to 2.4 until 0.6 s, then falls back to 0 over 0.9 s.
            rx = t < 0.6f ? Mathf.SmoothStep(0f, 2.4f, t / 0.6f)  // entering the frame
               : Mathf.SmoothStep(2.4f, 0f, (t - 0.6f) / 0.9f); // ease back out
            if (t >= RollAwayTime) m_rollAway = -1f;
        }
        // At 900°/s, a full 180° turn takes 0.2 s.
        m_avatarYaw = Mathf.MoveTowardsAngle(m_avatarYaw, face, 900f * dt);
        return new Vector3(0f, 0f, -rx);
    }

    // A wind gauge's plate, drawn once: an antialiased ring/arc/disc from a rim and an
    // arc falloff, each edge softened over a few texels.
    private static Texture2D GaugeTexture(float inner, float outer, float arc, float fade)
    {
        const int N = 256;
        Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, false);
        t.wrapMode = TextureWrapMode.Clamp;
        t.filterMode = FilterMode.Bilinear;
        Color[] cols = new Color[N * N];
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                float dx = (x + 0.5f) / N * 2f - 1f;
                float dy = (y + 0.5f) / N * 2f - 1f;
                float r = Mathf.Sqrt(dx * dx + dy * dy);
                // Each edge fades over 4/N in the -1..1 range, which is two texels, and is half
                // opaque exactly at the radius. An inner radius of -1 gives a solid disc.
                float a = Mathf.Clamp01((r - inner) / (4f / N) + 0.5f) * Mathf.Clamp01((outer - r) / (4f / N) + 0.5f);
                if (arc > 0f)
                {
                    // The angle is measured from +y, which is the texture's top, in a range of
                    // 0–180. The arc is a half-width: at 37 with a fade of 4, the arc is full to
                    // 37° and gone past 41°.
                    float ang = Mathf.Abs(Mathf.Atan2(dx, dy) * Mathf.Rad2Deg);
                    a *= 1f - Mathf.Clamp01((ang - arc) / Mathf.Max(0.01f, fade));
                }
                cols[y * N + x] = new Color(1f, 1f, 1f, a);
            }
        t.SetPixels(cols);
        t.Apply();
        return t;
    }

    // The wind gauge: a dark disc and ring, the wind's arc turned to the shown bearing,
    // a heading tick, and a pulsing thumb on the rim at the wind's bearing.
    private void WindGauge(Rect rose, float k)
    {
        // Built lazily on first draw and kept in statics, shared by every instance.
        if (s_gaugeRing == null) s_gaugeRing = GaugeTexture(0.8f, 0.97f, 0f, 0f);
        if (s_gaugeArc == null) s_gaugeArc = GaugeTexture(0.77f, 1f, 37f, 4f);
        if (s_gaugeDisc == null) s_gaugeDisc = GaugeTexture(-1f, 0.8f, 0f, 0f);
        if (s_gaugeTick == null) s_gaugeTick = GaugeTexture(0.7f, 1f, 3f, 2f);
        Color keep = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.35f);
        GUI.DrawTexture(rose, s_gaugeDisc);
        GUI.color = new Color(0.95f, 0.9f, 0.78f, 0.7f);
        GUI.DrawTexture(rose, s_gaugeRing);
        // The saved matrix is put back after each rotation so the turns never stack.
        Matrix4x4 g = GUI.matrix;
        GUIUtility.RotateAroundPivot(m_windAngle + 180f, rose.center);
        GUI.color = new Color(0.07f, 0.06f, 0.06f, 0.92f);
        GUI.DrawTexture(rose, s_gaugeArc);
        GUI.matrix = g;
        GUIUtility.RotateAroundPivot(m_heading, rose.center); // the dial turns: world stays, tracer turns
        // A lerp by exactly 0 or 1 makes this a hard colour switch at a factor of 0.05.
        GUI.color = Color.Lerp(new Color(1f, 0.35f, 0.25f, 1f), new Color(1f, 0.97f, 0.88f, 1f), WindAngleFactor() > 0.05f ? 1f : 0f);
        GUI.DrawTexture(rose, s_gaugeTick);
        GUI.matrix = g;
        float f = WindAngleFactor();
        // The scale swings between 1 and 1 + 0.25 × m_windShift.
        float h = 1f + 0.25f * m_windShift * Mathf.Abs(Mathf.Sin(Time.time * 10f)); // pulses with the wind's shift
        Color c = Color.Lerp(new Color(0.25f, 0.25f, 0.25f), Color.white, f);
        // the thumb rides outside the ring at the shown bearing, on a dark backing disc
        float rad = (m_windAngle + 180f) * Mathf.Deg2Rad;
        // GUI y grows downward, so bearing 0 points straight up and bearings run clockwise. The
        // 1.22 factor puts the thumb just outside the ring.
        Vector2 tip = rose.center + new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad)) * (rose.width * 0.5f * 1.22f);
        float s = rose.width * 0.27f * h;
        Rect thumb = new Rect(tip.x - s * 0.5f, tip.y - s * 0.5f, s, s);
        GUI.color = new Color(0f, 0f, 0f, 0.5f);
        GUI.DrawTexture(new Rect(tip.x - s * 0.55f, tip.y - s * 0.55f, s * 1.1f, s * 1.1f), s_gaugeDisc);
        GUI.color = keep;
        if (m_hudWind != null) DrawRotated(thumb, m_hudWind, m_windAngle, c); // the sprite, spun in place
        else { GUIUtility.RotateAroundPivot(m_windAngle, tip); Fill(new Rect(tip.x - 3 * k, tip.y - s * 0.40f, 6 * k, s * 0.8f), c); Star(tip + new Vector2(0f, -s * 0.40f), 12f * k, c); GUI.matrix = g; }
    }

    // Writes the game's ship HUD hierarchy to the log: names, sprites and rect layout,
    // up to about 60 lines.
    private static void LogShipHud(Hud hud)
    {
        if (hud.m_shipHudRoot == null) return;
        System.Text.StringBuilder sb = new System.Text.StringBuilder("Ship HUD:");
        int lines = 0;
        void Walk(Transform t, int depth)
        {
            // The post-increment lets counts 0–60 through, so at most 61 nodes are written. Later
            // nodes and their children are skipped.
            if (lines++ > 60) return;
            Image img = t.GetComponent<Image>();
            RectTransform rt = t as RectTransform;
            sb.Append('\n').Append(' ', depth * 2).Append(t.name);
            if (img != null && img.sprite != null) sb.Append(" [").Append(img.sprite.name).Append(']');
            if (rt != null) sb.Append($" {rt.rect.width:0}x{rt.rect.height:0} at {rt.anchoredPosition.x:0},{rt.anchoredPosition.y:0} rot {rt.localEulerAngles.z:0}");
            foreach (Transform c in t) Walk(c, depth + 1);
        }
        Walk(hud.m_shipHudRoot.transform, 0);
        Plugin.Log.LogInfo(sb.ToString());
    }
}
