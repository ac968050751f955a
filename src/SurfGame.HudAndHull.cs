/*
 * Handles per-frame sprint and block stamina, resolves blocks and parries against incoming things,
 * and plays hit and block sounds. It also draws the IMGUI HUD, and at sea it runs ship hull
 * damage, the wreck-sinking animation, island terrain and harbour repairs. State is shared through
 * fields. m_stamina is spent by UpdateMoves and TryBlock and shown by HudGui. m_hull is lowered by
 * HullTakes, raised by MendWithDriftwood and UpdateHarbours, and read by HullSink and HullList.
 * m_wreck is set to 0 by StartWreck, advanced by UpdateWreck, and set back to -1 by ClearWreck.
 * HullTakes sets the m_hullGrace timer, and UpdateHarbours counts it down.
 */
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;

namespace SnakewaySurfer;

internal sealed partial class SurfGame : MonoBehaviour
{
    /// <summary>
    /// Returns a forward-speed multiplier: SprintSpeed while sprinting, otherwise a lerp from 1
    /// toward BlockSpeed by the eased m_blockSlow.
    /// </summary>
    private float UpdateMoves(float dt, bool canInput)
    {
        // While m_guardDown is still positive, blocking is refused even if the key is held.
        m_guardDown = Mathf.Max(0f, m_guardDown - dt);
        bool blocking = canInput && Input.GetKey(Plugin.BlockKey.Value) && m_guardDown <= 0f;
        // Stores the time of the block key's rising edge; TryBlock measures its parry window from
        // this moment.
        if (blocking && !m_blocking) m_blockPressed = m_runTime;
        m_blocking = blocking;
        if (m_blocking) m_stamina = Mathf.Max(0f, m_stamina - Plugin.BlockHoldStamina.Value * dt);
        // Blocking takes priority, so holding both keys never sprints.
        bool sprint = canInput && !blocking && Input.GetKey(Plugin.SprintKey.Value);
        // Hysteresis: starting a sprint needs more than 8 stamina, but an ongoing sprint continues
        // down to 0. After draining to 0, the player must regain 8 before sprinting again.
        m_sprinting = sprint && m_stamina > (m_sprinting ? 0f : 8f);
        if (m_sprinting) m_stamina = Mathf.Max(0f, m_stamina - Plugin.SprintStamina.Value * dt);
        // Regeneration starts only after more than 1 second with no sprint or block; TryBlock also
        // resets m_staminaIdle.
        if (m_sprinting || m_blocking) m_staminaIdle = 0f;
        else
        {
            m_staminaIdle += dt;
            if (m_staminaIdle > 1f)
                m_stamina = Mathf.Min(MaxStamina, m_stamina + Plugin.StaminaRegen.Value * WetStaminaRegen * dt);
        }
        AvatarBool("blocking", m_blocking);
        // Both visual ramps move at 4 per second, so a full switch takes 0.25 s.
        m_sprintLook = Mathf.MoveTowards(m_sprintLook, m_sprinting ? 1f : 0f, dt * 4f);
        m_blockSlow = Mathf.MoveTowards(m_blockSlow, m_blocking ? 1f : 0f, dt * 4f);
        if (m_sprinting) return Plugin.SprintSpeed.Value;
        // Example: with BlockSpeed 0.5 and m_blockSlow halfway at 0.5, the multiplier is 0.75.
        return Mathf.Lerp(1f, Plugin.BlockSpeed.Value, m_blockSlow);
    }

    /// <summary>
    /// Returns true when the block absorbs thing t and false when the caller should treat it as an
    /// unblocked hit. Only labelled things that are neither jump nor slide obstacles can be
    /// blocked.
    /// </summary>
    private bool TryBlock(Thing t)
    {
        if (!m_blocking || t.Label.Length == 0 || t.JumpOrSlide) return false;
        bool undodgeable = t.Heavy || t.Smashes > 0 || t.Rise;
        // A parry happens within ParryWindowNow seconds of the press. Because it is checked before
        // the undodgeable test, it beats heavy, smashing and rising things too, costs nothing and
        // refunds 10 stamina.
        if (m_runTime - m_blockPressed <= ParryWindowNow)
        {
            t.Collidable = false;
            // The thing's own animator staggers if it has one; otherwise the boss animator does,
            // but only when the label equals the boss name.
            if (t.Anim != null) t.Anim.SetTrigger("stagger");
            else if (m_bossAnim != null && m_boss != null && t.Label == m_boss.Name) SetTrigger(m_bossAnim, "stagger");
            PlayBlock(true);
            Flash(new Color(1f, 0.95f, 0.75f), 0.55f);
            m_shake = Mathf.Max(m_shake, 0.15f);
            m_stamina = Mathf.Min(MaxStamina, m_stamina + 10f);
            m_blockXp += 2f;
            Plugin.Log.LogInfo("Parried " + t.Label + ".");
            return true;
        }
        // Example: BlockStamina 20 with "meadstam" costs 10, then scaled by WetStaminaCost.
        float cost = Plugin.BlockStamina.Value * (Has("meadstam") ? 0.5f : 1f) * WetStaminaCost;
        // Regeneration is delayed even when the block then fails below.
        m_staminaIdle = 0f;
        // A normal block cannot stop heavy, smashing or rising things, so only the blocked sound
        // plays.
        if (undodgeable)
        {
            m_audio.Play("sfx_unarmed_blocked|sfx_wood_blocked", 1f, 0.7f);
            return false;
        }
        // With too little stamina, the remainder is drained to 0 and the hit goes through.
        if (m_stamina < cost)
        {
            m_stamina = 0f;
            m_audio.Play("sfx_unarmed_blocked|sfx_wood_blocked", 1f, 0.8f);
            return false;
        }
        // A successful plain block costs stamina but earns half the block XP a parry does. It also
        // slows time for at least 0.4 s.
        m_stamina -= cost;
        t.Collidable = false;
        m_blockXp++;
        PlayBlock(false);
        Flash(new Color(1f, 0.85f, 0.4f), 0.25f);
        m_shake = Mathf.Max(m_shake, 0.25f);
        m_slowTime = Mathf.Max(m_slowTime, 0.4f);
        SetTrigger("stagger");
        return true;
    }

    /// <summary>
    /// Reads the effect list by field and method name through Harmony's Traverse: the player's
    /// perfect-block effect for a parry, or the current blocker item's block effect otherwise. Any
    /// exception, missing blocker or prefab-less list falls back to named sounds.
    /// </summary>
    private void PlayBlock(bool parry)
    {
        EffectList effects = null;
        try
        {
            if (parry)
                effects = Traverse.Create(m_player).Field("m_perfectBlockEffect").GetValue<EffectList>();
            else
            {
                ItemDrop.ItemData blocker = Traverse.Create(m_player).Method("GetCurrentBlocker")
                    .GetValue<ItemDrop.ItemData>();
                effects = blocker?.m_shared != null
                    ? Traverse.Create(blocker.m_shared).Field("m_blockEffect").GetValue<EffectList>() : null;
            }
        }
        catch
        {
            effects = null;
        }
        if (effects != null && effects.m_effectPrefabs != null && effects.m_effectPrefabs.Length > 0)
            m_audio.PlayEffects(effects, 1f, 1f);
        else
            m_audio.Play(parry ? "sfx_perfectblock" : "sfx_metal_shield_blocked|sfx_wood_blocked|sfx_unarmed_blocked");
    }

    /// <summary>
    /// Uses the player's own hit effects when they have prefabs; otherwise plays a plain hit sound.
    /// </summary>
    private void PlayHurt()
    {
        if (m_player != null && m_player.m_hitEffects?.m_effectPrefabs != null &&
            m_player.m_hitEffects.m_effectPrefabs.Length > 0)
            m_audio.PlayEffects(m_player.m_hitEffects, 1f, 1f);
        else
            m_audio.Play("sfx_hit", 1f, 0.9f);
    }

    /// <summary>
    /// The colour is replaced at once, but strength only rises, so a weak flash never cuts short a
    /// stronger one.
    /// </summary>
    private void Flash(Color color, float strength)
    {
        m_flashColor = color;
        m_screenFlash = Mathf.Max(m_screenFlash, strength);
    }

    // Edge vignette, generated once.
    private static Texture2D Vignette()
    {
        // The texture is kept in the static s_vignette and reused by every later call.
        if (s_vignette != null) return s_vignette;
        const int size = 128;
        Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        Color[] px = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel centres map to -1..1, and dividing by about √2 puts the corners near 1.
                // Alpha is 0 inside 0.3 and smooth-steps to 1 toward the corners. Example: at an
                // edge midpoint d≈0.707, InverseLerp gives 0.58 and alpha ≈0.62.
                float dx = (x + 0.5f) / size * 2f - 1f;
                float dy = (y + 0.5f) / size * 2f - 1f;
                float d = Mathf.Sqrt(dx * dx + dy * dy) / 1.414f;
                float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.3f, 1f, d));
                px[y * size + x] = new Color(1f, 1f, 1f, a);
            }
        }
        tex.SetPixels(px);
        tex.Apply();
        s_vignette = tex;
        return tex;
    }

    /// <summary>
    /// names is a '|'-separated candidate list, and the first prefab with an item icon wins. The
    /// result is cached under the whole string, including null, so a failed lookup is not repeated.
    /// </summary>
    private Sprite ItemIcon(string names)
    {
        if (m_icons.TryGetValue(names, out Sprite cached)) return cached;
        Sprite result = null;
        foreach (string candidate in names.Split('|'))
        {
            GameObject go = Pictures.Prefab(candidate.Trim());
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData?.m_shared?.m_icons != null &&
                drop.m_itemData.m_shared.m_icons.Length > 0)
            {
                result = drop.m_itemData.m_shared.m_icons[0];
                break;
            }
        }
        m_icons[names] = result;
        return result;
    }

    /// <summary>
    /// Converts the sprite's pixel rect into normalized UVs within its atlas texture. The tint
    /// alpha is scaled by s_guiAlpha, and GUI.color is restored afterwards.
    /// </summary>
    private static void DrawSprite(Rect r, Sprite sprite, Color tint)
    {
        Texture2D tex = sprite.texture;
        Rect src = sprite.textureRect;
        Rect texCoords = new Rect(src.x / tex.width, src.y / tex.height,
            src.width / tex.width, src.height / tex.height);
        Color prev = GUI.color;
        GUI.color = new Color(tint.r, tint.g, tint.b, tint.a * s_guiAlpha);
        GUI.DrawTextureWithTexCoords(r, tex, texCoords, true);
        GUI.color = prev;
    }

    /// <summary>
    /// Draws a black backdrop padded 2 px on every side, then the fill. The fill width is clamped
    /// to 0..1 of r, so overfull or negative values stay inside.
    /// </summary>
    private static void Bar(Rect r, float fill, Color color)
    {
        Color prev = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, 0.55f * s_guiAlpha);
        GUI.DrawTexture(new Rect(r.x - 2f, r.y - 2f, r.width + 4f, r.height + 4f), Texture2D.whiteTexture);
        GUI.color = new Color(color.r, color.g, color.b, color.a * s_guiAlpha);
        GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(fill), r.height), Texture2D.whiteTexture);
        GUI.color = prev;
    }

    /// <summary>
    /// Gives readable names to mouse buttons; other keys use the enum name.
    /// </summary>
    private static string KeyName(KeyCode key) => key switch
    {
        KeyCode.Mouse0 => "Left mouse",
        KeyCode.Mouse1 => "Right mouse",
        KeyCode.Mouse2 => "Middle mouse",
        _ => key.ToString(),
    };

    /// <summary>
    /// k is the UI scale; w and h are the screen size. The flash vignette draws first, so it still
    /// shows when no biomes exist.
    /// </summary>
    private void HudGui(float k, float w, float h)
    {
        if (m_screenFlash > 0.001f)
        {
            Color prev = GUI.color;
            GUI.color = new Color(m_flashColor.r, m_flashColor.g, m_flashColor.b,
                Mathf.Clamp01(m_screenFlash) * s_guiAlpha);
            GUI.DrawTexture(new Rect(0f, 0f, w, h), Vignette(), ScaleMode.StretchToFill, true);
            GUI.color = prev;
        }

        if (m_biomes.Count == 0) return;
        // Only one top panel shows. A living sea boss comes first, then a boss not yet sinking
        // (m_bossSink < 0), and otherwise the item counter.
        if (m_seaBoss != null && !m_seaBoss.Dead)
        {
            // Shroud health bar and its loot, mirroring the boss's.
            float bw = 520f * k;
            Rect bar = new Rect((w - bw) * 0.5f, 62f * k, bw, 14f * k);
            Shadowed(new Rect(0f, 22f * k, w, 40f * k), m_seaBoss.Label, m_mid);
            // The divisor is at least 1 so MaxHp 0 cannot divide by zero. The bar brightens toward
            // white with m_seaBossFlash.
            Bar(bar, (float)m_seaBoss.Hp / Mathf.Max(1, m_seaBoss.MaxHp),
                Color.Lerp(new Color(0.75f, 0.08f, 0.05f), Color.white, m_seaBossFlash * 0.6f));
            Sprite shadeLoot = ItemIcon("TurretBoltWood|TurretBolt");
            if (shadeLoot is not null)
            {
                float s = 44f * k;
                DrawSprite(new Rect(bar.xMax + 12f * k, bar.center.y - s * 0.5f, s, s), shadeLoot, Color.white);
            }
        }
        else if (m_boss != null && m_bossSink < 0f)
        {
            float bw = 520f * k;
            Rect bar = new Rect((w - bw) * 0.5f, 62f * k, bw, 14f * k);
            Shadowed(new Rect(0f, 22f * k, w, 40f * k), m_boss.Name, m_mid);
            // Shows remaining hits: with BossHitsNeeded 5 and 2 hits landed, the bar is 0.6 full.
            float frac = 1f - (float)m_bossHits / Mathf.Max(1, BossHitsNeeded);
            Bar(bar, frac, Color.Lerp(new Color(0.75f, 0.08f, 0.05f), Color.white, m_iconPulse * 0.6f));
            Sprite lootIcon = ItemIcon(m_boss.HitItem);
            if (lootIcon != null)
            {
                float s = 44f * k;
                DrawSprite(new Rect(bar.xMax + 12f * k, bar.center.y - s * 0.5f, s, s), lootIcon, Color.white);
            }
        }
        else
        {
            Segment seg = SegAt(m_z);
            BossDef def = BossFor(seg);
            // The counter shows only on the open-ended final segment that has a boss definition.
            // have is clamped to the required amount, the icon turns gold when complete, and it
            // pulses up to 35% larger.
            if (def != null && seg.End == float.MaxValue)
            {
                Sprite icon = ItemIcon(def.Item);
                int have = Mathf.Min(m_items, def.Amount);
                float size = 64f * k * (1f + 0.35f * m_iconPulse);
                float ix = w * 0.5f;
                float iy = 58f * k;
                Color tint = have >= def.Amount ? new Color(1f, 0.9f, 0.5f) : Color.white;
                if (icon != null)
                    DrawSprite(new Rect(ix - 70f * k - size * 0.5f, iy - size * 0.5f, size, size), icon, tint);
                Shadowed(new Rect(ix - 30f * k, iy - 25f * k, 160f * k, 50f * k), $"{have}/{def.Amount}", m_mid);
            }
        }

        // One icon per held spear, spaced 50·k apart, with the throw key's name below.
        if (m_spears > 0 && m_boss != null)
        {
            Sprite s = ItemIcon(m_boss.HitItem);
            if (s is not null)
            {
                float a = 56f * k * (1f + 0.3f * m_iconPulse);
                for (int i = 0; i < m_spears; i++)
                    DrawSprite(new Rect(w * 0.5f + 200f * k + i * 50f * k, h - 100f * k, a, a), s, Color.white);
                Shadowed(new Rect(w * 0.5f + 200f * k, h - 44f * k, 300f * k, 40f * k),
                    KeyName(Plugin.ThrowKey.Value), m_small);
            }
        }

        // The last arena: boss icon with pips for the clean blocks still owed/banked.
        if (Dueling && m_boss != null)
        {
            // Uses the wielded item's icon when a name is set, with one star per m_duelTries
            // spaced 22·k apart.
            Sprite s = ItemIcon(m_wieldName.Length > 0 ? m_wieldName : m_boss.HitItem);
            if (s is not null)
            {
                float a = 56f * k * (1f + 0.3f * m_iconPulse);
                DrawSprite(new Rect(w * 0.5f + 200f * k, h - 100f * k, a, a), s, Color.white);
                for (int i = 0; i < m_duelTries; i++)
                {
                    Vector2 c = new Vector2(w * 0.5f + 270f * k + i * 22f * k, h - 72f * k);
                    Star(c, 16f * k, new Color(1f, 0.82f, 0.2f));
                }
            }
        }
        if (m_atSea && m_seaPhase == 2) SeaHud(k, w, h);
        // The bar stays visible for 0.6 s after m_staminaShort. It blinks red at 3 Hz, toggling
        // every 1/6 s, while stamina is below one block's base cost.
        bool shortTint = Time.time - m_staminaShort < 0.6f;
        if (m_stamina < MaxStamina - 0.01f || m_sprinting || m_blocking || shortTint)
        {
            float bw = 360f * k;
            Color barColor = (m_stamina < Plugin.BlockStamina.Value || shortTint) && Mathf.FloorToInt(Time.time * 6f) % 2 == 0
                ? new Color(1f, 0.35f, 0.2f) : new Color(1f, 0.78f, 0.15f);
            Bar(new Rect((w - bw) * 0.5f, h - 70f * k, bw, 12f * k), m_stamina / MaxStamina, barColor);
        }
    }

    /// <summary>
    /// Returns false only outside sea phase 2, so the caller handles the hit normally; otherwise
    /// the hull takes it. During grace it returns true without damage and leaves t collidable.
    /// </summary>
    private bool HullTakes(Thing t, string why)
    {
        if (!m_atSea || m_seaPhase != 2) return false;
        if (m_hullGrace > 0f) return true;
        t.Collidable = false;
        m_hullGrace = 1.1f;
        m_hullFlash = 1f;
        // Heavy things cost 2 hull, others 1, never below 0; grace then lasts 1.1 s.
        m_hull = Mathf.Max(0f, m_hull - (t.Heavy ? 2f : 1f));
        m_shake = Mathf.Max(m_shake, 0.35f);
        m_audio.Play("sfx_ship_damaged|sfx_wood_break|sfx_ship_impact", 1f, Random.Range(0.9f, 1.05f));
        Vector2 hc = ShipCenter();
        Vector3 at = new Vector3(hc.x, -0.4f, hc.y);
        GameObject fire = FindFx("vfx_ship_damaged|vfx_SawDust|vfx_wood_break|vfx_destroyed");
        if (fire is not null) PlayFx(fire, at, Quaternion.identity, 2.5f);
        SpawnSplash(hc + Random.insideUnitCircle * m_shipBeam, 1.1f);
        Flash(new Color(0.55f, 0.32f, 0.12f), 0.45f);
        // At zero hull a spare life is spent and the hull is refilled to 3; with no spare left the
        // run crashes for the given reason.
        if (m_hull > 0f) return true;
        Flash(new Color(0.85f, 0.05f, 0.02f), 0.9f);
        PlayHurt();
        if (m_lives > 1)
        {
            m_lives--;
            m_hull = 3f;
            m_hurtTime = 1.6f;
            SetTrigger("stagger");
            m_audio.Play("sfx_ship_destroyed|sfx_wood_break", 0.9f, 0.8f);
            return true;
        }
        Crash(why);
        return true;
    }

    /// <summary>
    /// Sinks by up to 0.45 as the hull empties, plus the wreck's sinking; half hull gives 0.225
    /// before the wreck part.
    /// </summary>
    private float HullSink
    {
        get
        {
            if (!m_atSea) return 0f;
            return (1f - m_hull / HullMax) * 0.45f + WreckSink;
        }
    }

    /// <summary>
    /// Tilts up to 5 from damage, plus up to 28 that eases in over the first 3.5 s of a wreck.
    /// </summary>
    private float HullList => m_atSea
        ? (1f - m_hull / HullMax) * 5f + (m_wreck >= 0f ? 28f * Mathf.SmoothStep(0f, 1f, m_wreck / 3.5f) : 0f)
        : 0f;

    /// <summary>
    /// m_wreck counts seconds since StartWreck. Sinking begins after 0.4 s and reaches 7 at 4.9 s.
    /// </summary>
    private float WreckSink => m_wreck >= 0f
        ? 7f * Mathf.SmoothStep(0f, 1f, (m_wreck - 0.4f) / 4.5f) : 0f;

    /// <summary>
    /// Setting m_wreck to 0 starts UpdateWreck. With a crate prefab, 2 or 3 crates spawn hidden at
    /// -5.6 near the ship, because the integer Range excludes 4.
    /// </summary>
    private void StartWreck()
    {
        m_wreck = 0f;
        m_audio.Play("sfx_ship_destroyed|sfx_ship_impact|sfx_wood_destroyed", 1f, 0.85f);
        m_audio.Play("sfx_wood_break|sfx_wood_destroyed", 0.8f, 0.8f);
        SpawnSplash(ShipCenter(), 2.2f);
        m_shake = Mathf.Max(m_shake, 0.45f);
        GameObject prefab = Pictures.Prefab("CargoCrate");
        if (prefab == null) return;
        Vector2 hd = HeadingVector(), oR = new Vector2(hd.y, -hd.x);
        int n = UnityEngine.Random.Range(2, 4);
        for (int i = 0; i < n; i++)
        {
            GameObject p = SeaPicture(prefab, 1.3f, out _);
            Vector2 at = ShipCenter() + hd * UnityEngine.Random.Range(-0.4f, 0.4f) * m_shipLength
                + oR * UnityEngine.Random.Range(-1.5f, 1.5f) * m_shipBeam;
            p.transform.localPosition = new Vector3(at.x, -5.6f, at.y);
            // Each crate stores its spot, its start time (1.3 s + 0.7 s per index + up to 0.4 s)
            // and a random phase.
            m_wreckCrates.Add((p, at, 1.3f + i * 0.7f + UnityEngine.Random.Range(0f, 0.4f), UnityEngine.Random.Range(0f, 360f)));
        }
    }

    /// <summary>
    /// A negative m_wreck means no wreck. Foam spawns for the first 5 s at about 14 per second,
    /// since the chance is dt·14 per frame.
    /// </summary>
    private void UpdateWreck(float dt)
    {
        if (m_wreck < 0f) return;
        m_wreck += dt;
        Vector2 c = ShipCenter();
        if (m_wreck < 5f && UnityEngine.Random.value < dt * 14f)
            AddFoam(c + UnityEngine.Random.insideUnitCircle * (m_shipBeam * 1.5f), UnityEngine.Random.Range(0.6f, 1.3f),
                UnityEngine.Random.Range(0.8f, 1.4f), 0.7f, 1.8f);
        for (int i = 0; i < m_wreckCrates.Count; i++)
        {
            var (p, a, t0, ph) = m_wreckCrates[i];
            if (p == null) continue;
            float lt = m_wreck - t0;
            float floorH = SeaHeight(a.x, a.y);
            // A crate stays hidden until its start time, rises over 1.2 s to just below the sea
            // surface, then bobs ±0.12.
            float y = lt < 0f ? -5.6f
                : Mathf.Lerp(-5.6f, floorH - 0.15f, Mathf.SmoothStep(0f, 1f, lt / 1.2f));
            if (lt > 1.2f) y += Mathf.Sin(m_wreck * 2.1f + ph) * 0.12f;
            // These compare the previous frame's time, so the splash sound fires once when rising
            // starts and the splash effect once at 1 s.
            if (lt >= 0f && lt - dt < 0f) m_audio.Play("sfx_water_splash|sfx_land_water", 0.5f, UnityEngine.Random.Range(0.9f, 1.1f));
            if (lt > 1f && lt - dt <= 1f) SpawnSplash(new Vector2(a.x, a.y), 0.6f);
            p.transform.localPosition = new Vector3(a.x, y, a.y);
            p.transform.localRotation = Quaternion.Euler(
                Mathf.Sin(m_wreck * 1.3f + ph) * 8f, ph + m_wreck * 6f, Mathf.Cos(m_wreck * 1.1f + ph) * 8f);
        }
    }

    private void ClearWreck()
    {
        // Setting m_wreck to -1 makes UpdateWreck a no-op until the next StartWreck.
        foreach (var (p, _, _, _) in m_wreckCrates) if (p != null) Destroy(p);
        m_wreckCrates.Clear();
        m_wreck = -1f;
    }

    /// <summary>
    /// Restores a full, unmoored hull, clearing any wreck and its crates.
    /// </summary>
    private void ResetHull()
    {
        ClearWreck();
        m_hull = HullMax;
        m_hullGrace = 0f;
        m_hullFlash = 0f;
        m_moored = null;
        m_hammerOut = false;
    }

    /// <summary>
    /// Adds 2 hull when damaged; at full hull it grants a life up to StartLives instead. Returns
    /// false when neither applies.
    /// </summary>
    private bool MendWithDriftwood()
    {
        if (m_hull < HullMax)
        {
            m_hull = Mathf.Min(HullMax, m_hull + 2f);
            m_hullFlash = 0.6f;
            Flash(new Color(0.4f, 1f, 0.5f), 0.4f);
            m_audio.Play("sfx_build_hammer_wood|sfx_wood_hit", 0.9f, 1.1f);
            return true;
        }
        if (m_lives < Plugin.StartLives)
        {
            m_lives++;
            Flash(new Color(0.4f, 1f, 0.5f), 0.45f);
            m_audio.Play("sfx_build_hammer_wood|sfx_wood_hit", 0.9f, 1.1f);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Islands sit at 30% (at least 200), 60%, and just past the sea's length. Example: OceanLength
    /// 1000 gives 300, 600 and 1120. Distances before m_seaSkip + GroundTile are skipped.
    /// </summary>
    private void MakeIslands(Segment sea)
    {
        ClearIslands();
        float seaLen = Mathf.Max(200f, Plugin.OceanLength.Value);
        float[] fr = { Mathf.Max(200f, seaLen * 0.3f), seaLen * 0.6f, seaLen + Mathf.Max(90f, seaLen * 0.12f) };
        float side = UnityEngine.Random.value < 0.5f ? -1f : 1f;
        foreach (float f in fr)
        {
            if (f < m_seaSkip + GroundTile) continue;
            float r = UnityEngine.Random.Range(11f, 14f);
            // x is about 30.3–31.3 from the centre. Sides alternate from a random start, and a
            // skipped island does not flip the side.
            float x = side * (26.4f + r * 0.35f);
            m_islands.Add(new Island { C = new Vector2(x, sea.Start + f - m_seaSkip),
                R = r, Side = side, Top = SeaY + UnityEngine.Random.Range(1.3f, 1.9f), Along = f});
            side = -side;
        }
    }

    private void ClearIslands()
    {
        foreach (var isl in m_islands)
        {
            if (isl.Bench != null) Destroy(isl.Bench);
            if (isl.Ring != null) Destroy(isl.Ring);
        }
        m_islands.Clear();
        m_moored = null;
    }

    // Land height under a point: a dome with a shore ramp.
    private float IslandLand(float x, float z, float y, ref float veg)
    {
        foreach (var isl in m_islands)
        {
            float ox = x - isl.C.x, oz = z - isl.C.y;
            float outer = isl.R * 1.35f;
            // A square bounds test skips the square root for far islands.
            if (Mathf.Abs(ox) > outer || Mathf.Abs(oz) > outer) continue;
            float n = Mathf.Sqrt(ox * ox + oz * oz) / isl.R;
            if (n >= 1.35f) continue;
            float w = Mathf.SmoothStep(0f, 1f, (1.35f - n) / 0.85f);
            float rough = (Mathf.PerlinNoise(x * 0.17f + 11f, z * 0.17f + 5f) - 0.5f) * 0.5f;
            float h = Mathf.Lerp(-4.8f, isl.Top + rough * w, w);
            if (h <= y) continue;
            y = h;
            // Vegetation grows with height above SeaY + 0.7 and is only raised, never lowered.
            veg = Mathf.Max(veg, Mathf.Clamp01((h - SeaY - 0.7f) * 1.4f));
        }
        return y;
    }

    /// <summary>
    /// Weight is 1 within 0.75·R of any island and fades to 0 at 1.25·R; the strongest island
    /// counts.
    /// </summary>
    private float IslandWeight(float x, float z)
    {
        float w = 0f;
        foreach (var isl in m_islands)
        {
            float n = Vector2.Distance(new Vector2(x, z), isl.C) / isl.R;
            w = Mathf.Max(w, Mathf.Clamp01((1.25f - n) / 0.5f));
        }
        return w;
    }

    private bool OnIsland(Vector2 p)
    {
        foreach (var isl in m_islands)
            if (Vector2.Distance(p, isl.C) < isl.R * IslandShore) return true;
        return false;
    }

    /// <summary>
    /// Counts down hull timers and builds islands once they are within AheadDistance + 20 ahead and
    /// no more than GroundTile behind. It also colours mooring rings, pushes the ship off shores,
    /// and runs docked repairs.
    /// </summary>
    private void UpdateHarbours(float dt)
    {
        m_hullGrace = Mathf.Max(0f, m_hullGrace - dt);
        m_hullFlash = Mathf.MoveTowards(m_hullFlash, 0f, dt * 1.5f);
        m_repairPulse += dt;
        Vector2 sc = ShipCenter();
        Island moored = null;
        foreach (var isl in m_islands)
        {
            if (!isl.Built && isl.C.y - m_z < AheadDistance + 20f && isl.C.y > m_z - GroundTile) BuildIsland(isl);
            if (isl.Ring != null)
            {
                float rs = isl.R * IslandShore + MooringReach;
                PlaceWaterMarker(isl.Ring, isl.C, rs * 2f, rs * 2f, 0f);
                bool near = Vector2.Distance(sc, isl.C) < isl.R * IslandShore + MooringReach;
                // The ring is steady at 0.85 while moored. With a damaged hull it pulses between
                // 0.45 and 0.75, faster when in reach, and otherwise it stays faint at 0.18.
                float a = m_moored == isl ? 0.85f : m_hull < HullMax
                    ? 0.45f + 0.3f * Mathf.Abs(Mathf.Sin(m_repairPulse * (near ? 6f : 2.5f))) : 0.18f;
                isl.Ring.GetComponent<Renderer>().material.color = new Color(1f, 0.82f, 0.35f, a);
            }
            float dist = Vector2.Distance(sc, isl.C);
            float block = isl.R * IslandShore + m_shipBeam;
            // The 0.01 floor avoids dividing by zero when the centres coincide.
            if (dist < block && dist > 0.01f)
            {
                Vector2 away = (sc - isl.C) / dist;
                float push = block - dist;
                Vector2 shove = away * push;
                float sideP = Mathf.Sign(sc.x - isl.C.x + 0.01f);
                // The ship is pushed out radially, but any backward component is turned sideways.
                // m_z only increases, so a shore never drags the ship back along the course.
                m_x += away.x * push + (away.y < 0f ? sideP * -away.y * push : 0f);
                m_z += Mathf.Max(0f, away.y * push);
                m_heading = Mathf.MoveTowards(m_heading, sideP * MaxHeading * 0.7f, 140f * dt);
                // Impact sound, lurch and halved speed happen only when m_scrape is not positive;
                // each frame of contact sets it to 0.6.
                if (m_scrape <= 0f)
                {
                    m_audio.Play("sfx_ship_impact|sfx_wood_hit", 0.6f, 0.75f);
                    SpawnSplash(sc - shove.normalized * m_shipBeam, 0.9f);
                    m_lurchV += Mathf.Sign(shove.x + 0.01f) * 30f;
                    m_boatSpeed *= 0.5f;
                }
                m_scrape = 0.6f;
            }
            // If several islands are in reach, the last one in the list is chosen.
            if (dist < isl.R * IslandShore + MooringReach) moored = isl;
        }
        foreach (var isl in m_islands)
            if (isl != moored) isl.SetSail = false;
        // On reaching a damaged island, the boat switches to oars once. SetSail records that the
        // player raised sail while moored, which blocks this until the ship leaves reach.
        if (moored != null && m_sail != Sail.Oars && m_moored != moored && !moored.SetSail && m_hull < HullMax)
        {
            m_sail = Sail.Oars;
            SailSound();
        }
        if (moored != null && m_moored == moored && m_sail != Sail.Oars) moored.SetSail = true;
        // The checkpoint runs whenever an island is in reach but not recorded in m_moored.
        if (moored != null && m_moored != moored) IslandCheckpoint(moored);
        if (moored == null || m_sail != Sail.Oars)
        {
            m_moored = null;
            RepairHammer(false);
            return;
        }
        if (m_moored != moored)
        {
            m_moored = moored;
            m_repairTick = 0.6f;
            m_audio.Play("sfx_ship_impact|sfx_wood_hit", 0.4f, 1.2f);
        }
        // Repairs need oars, a hull below HullMax and a boat speed of at most 1.5.
        if (m_hull >= HullMax || m_boatSpeed > 1.5f)
        {
            RepairHammer(false);
            return;
        }
        RepairHammer(true);
        // The first repair comes 0.6 s after mooring, then one every 0.75 s. The hammer swing
        // starts as the tick crosses 0.3, just before each +1 hull.
        float prev = m_repairTick;
        m_repairTick -= dt;
        if (prev > 0.3f && m_repairTick <= 0.3f) AvatarSwing(m_wieldShared, 0);
        if (m_repairTick > 0f) return;
        m_repairTick = 0.75f;
        m_hull = Mathf.Min(HullMax, m_hull + 1f);
        m_hullFlash = 0.5f;
        m_audio.Play("sfx_build_hammer_wood|sfx_wood_hit", 0.9f, UnityEngine.Random.Range(0.95f, 1.1f));
        Vector2 hd = HeadingVector();
        // Effects appear at a random point along one side of the ship.
        Vector2 oR = new Vector2(hd.y, -hd.x) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
        Vector2 at = sc + hd * (UnityEngine.Random.Range(-0.35f, 0.35f) * m_shipLength) + oR * (m_shipBeam * 0.5f);
        Vector3 r3 = new Vector3(at.x, -0.4f, at.y);
        GameObject pl = FindFx("vfx_Place_wood_wall|vfx_Place_workbench|vfx_SawDust");
        if (pl is not null) PlayFx(pl, r3, Quaternion.identity, 2f);
        GameObject dust = FindFx("vfx_SawDust|vfx_Place_wood_beam");
        if (dust is not null) PlayFx(dust, r3 + Vector3.up * 0.3f, Quaternion.identity, 2f);
        m_lurchV += UnityEngine.Random.Range(-6f, 6f);
        // Reaching full hull gets its own flash and completion sound.
        if (m_hull >= HullMax)
        {
            Flash(new Color(0.4f, 1f, 0.5f), 0.4f);
            m_audio.Play("sfx_gui_repairitem_workbench|sfx_build_hammer_metal", 0.8f);
        }
    }
}
