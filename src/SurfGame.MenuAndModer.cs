/*
 * Draws the level-select menu and runs two in-run hazards: crypt drops, and the flying boss's ice
 * volley. MenuCell animates one cell from m_menuOpen, close and m_menuHover, temporarily changing
 * the shared s_guiAlpha and GUI.matrix, then calls MenuButton, which hands sea columns to
 * OceanButton. PlanDrop queues into m_drops; UpdateDrops turns due drops into falling creatures in
 * m_dropping and lowers them each frame. The boss switches on m_bossLanded through StartFlight,
 * LandOnTrack and TakeWing, while IceVolley fills m_shards for UpdateIce to fly, and ShardLands
 * turns each shard into a blocking crystal in m_crystals.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>
        /// Draws one menu cell at column c, row r. It reveals in a staggered order, bobs and tilts
        /// over time t, and lifts when hovered; during close the picked cell zooms while the others
        /// scatter. Pixel sizes are multiplied by k and every alpha by baseAlpha. GUI.matrix and
        /// s_guiAlpha are put back at the end.
        /// </summary>
        private void MenuCell(Rect rect, int c, int r, bool unlocked, Vector2 centre,
            float t, float k, float close, float baseAlpha)
        {
            // phase is a fixed per-cell offset so that cells bob out of step; column 1, row 2
            // gives 1.37 + 5.42 = 6.79.
            float phase = c * 1.37f + r * 2.71f;
            float h = Hash(phase + 0.5f);
            // side picks the direction the cell swings in from and scatters toward: +1 when the
            // hash is below 0.5, otherwise -1.
            float side = h < 0.5f ? 1f : -1f;

            // Cells further right and further down, and those with a larger hash, start revealing
            // later, then ramp over 0.75 of m_menuOpen. At m_menuOpen 0.5, cell (0,0) with h 0.2
            // gives (0.5 - 0.03) / 0.75 ≈ 0.63 before Smooth.
            float reveal = Smooth((m_menuOpen - 0.06f * c - 0.09f * r - 0.15f * h) / 0.75f);
            bool picked = !m_menuLeaving && m_menuPicked.Item1 == c && m_menuPicked.Item2 == r;

            // fly both rotates the cell's offset around the centre and, scaled by 0.3, tilts it;
            // it shrinks to 0 as reveal reaches 1.
            float fly = (1f - reveal) * (45f + 35f * h) * side;
            float scale = Mathf.Lerp(0.4f, 1f, reveal);
            float zoom = Mathf.Lerp(0.55f, 1f, reveal);
            float alpha = reveal;

            // During close the picked cell grows by up to 30%, and its fade is driven by (close -
            // 0.45) / 0.55, so it lags behind the others. The other cells spread out, swing back
            // and shrink, and are fully gone by close 0.625 because 0.625 × 1.6 = 1.
            if (close > 0f)
            {
                if (picked)
                {
                    zoom *= 1f + 0.3f * close;
                    alpha *= 1f - Smooth((close - 0.45f) / 0.55f);
                }
                else
                {
                    scale *= 1f + 0.6f * close;
                    fly -= 30f * close * side;
                    zoom *= 1f - 0.25f * close;
                    alpha *= 1f - Mathf.Clamp01(close * 1.6f);
                }
            }
            // Nearly invisible cells return before the matrix is touched, so there is nothing to
            // restore.
            if (alpha <= 0.01f) return;

            // The offset from the menu centre is scaled and rotated by fly. Idle bobbing of up to
            // 3.5k vertically and 2k horizontally is added, weighted by reveal.
            Vector2 centreNow = centre + Rotate((rect.center - centre) * scale, fly);
            centreNow.y += Mathf.Sin(t * 1.25f + phase * 2f) * 3.5f * k * reveal;
            centreNow.x += Mathf.Sin(t * 0.7f + phase) * 2f * k * reveal;
            float angle = Mathf.Sin(t * 0.8f + phase * 1.3f) * 1.4f * reveal + fly * 0.3f;

            float hover;
            // TryGetValue leaves hover at 0 when the cell has no entry, so unhovered cells need no
            // entry in the dictionary.
            m_menuHover.TryGetValue((c, r), out hover);
            float lift = Smooth(hover);
            // sin(hover * pi) is zero at 0 and 1, so this bump appears only while the hover is
            // ramping.
            float pop = Mathf.Sin(hover * Mathf.PI) * 0.04f;
            // A hovered cell grows by up to 8%, plus the ramp bump and a 2.5% pulse. It also rises
            // by between 2.5k and 7.5k pixels.
            zoom *= 1f + 0.08f * lift + pop + 0.025f * lift * Mathf.Sin(t * 3.2f + phase);
            centreNow.y -= (5f + 2.5f * Mathf.Sin(t * 2.2f + phase)) * k * lift;
            angle += lift * Mathf.Sin(t * 1.9f + phase) * 2.2f;

            // RotateAroundPivot and ScaleAroundPivot compose into GUI.matrix. Saving it here lets
            // later GUI drawing start from an unchanged matrix.
            Matrix4x4 prev = GUI.matrix;
            GUIUtility.RotateAroundPivot(angle, centreNow);
            GUIUtility.ScaleAroundPivot(new Vector2(zoom, zoom), centreNow);
            // shown is the unrotated rect re-centred on centreNow; the matrix supplies the
            // rotation and zoom.
            var shown = new Rect(centreNow.x - rect.width * 0.5f, centreNow.y - rect.height * 0.5f,
                rect.width, rect.height);

            // Three halo rings surround a hovered, unlocked cell, each about 6k further out. Ring
            // n has alpha 0.13 × hover / n, so the outer rings are fainter.
            if (hover > 0.01f && unlocked)
            {
                s_guiAlpha = baseAlpha * alpha;
                for (int ring = 1; ring <= 3; ring++)
                {
                    float pad = (3f + ring * 6f + Mathf.Sin(t * 2.6f + ring) * 2.5f) * k;
                    Fill(new Rect(shown.x - pad, shown.y - pad, shown.width + pad * 2f, shown.height + pad * 2f),
                        new Color(0.78f, 0.68f, 1f, 0.13f * hover / ring));
                }
            }
            // Seven motes orbit the hovered cell on an ellipse just outside its edges. They are
            // spaced 2π/7 apart, each moves at a slightly different speed, and all fade with lift.
            if (hover > 0.01f && unlocked)
            {
                s_guiAlpha = baseAlpha * alpha * lift;
                const int motes = 7;
                for (int i = 0; i < motes; i++)
                {
                    float theta = t * (0.9f + 0.15f * i) + i * (Mathf.PI * 2f / motes);
                    float ex = shown.width * 0.5f + (8f + 4f * Mathf.Sin(t * 2f + i)) * k;
                    float ey = shown.height * 0.5f + (8f + 4f * Mathf.Cos(t * 1.7f + i)) * k;
                    Vector2 at = shown.center + new Vector2(Mathf.Cos(theta) * ex, Mathf.Sin(theta) * ey);
                    float dot = (3f + 2f * Mathf.Sin(t * 4f + i * 1.7f)) * k;
                    Fill(new Rect(at.x - dot, at.y - dot, dot * 2f, dot * 2f), new Color(1f, 0.92f, 0.7f, 0.55f));
                }
            }

            // An unhovered unlocked cell draws at 80% and reaches full alpha at hover 1. A locked
            // cell keeps full alpha, because MenuButton already greys it.
            s_guiAlpha = baseAlpha * alpha * (unlocked ? Mathf.Lerp(0.8f, 1f, hover) : 1f);
            var (biome, sea) = MenuColumn(c);
            // r doubles as the star count. Highlighting needs the cell to be unlocked and
            // m_menuCol and m_menuRow to point at it.
            MenuButton(shown, biome, r, unlocked, unlocked && m_menuCol == c && m_menuRow == r, k, sea);

            // The flash over the picked cell follows sin(close × π): zero at close 0 and 1,
            // strongest at 0.5.
            if (picked && close > 0f)
            {
                s_guiAlpha = baseAlpha * alpha;
                Fill(shown, new Color(1f, 0.97f, 0.9f, 0.55f * Mathf.Sin(Mathf.Clamp01(close) * Mathf.PI)));
            }
            s_guiAlpha = baseAlpha;
            GUI.matrix = prev;
        }

        /// <summary>
        /// Draws 28 star motes over a w by h area. Each mote's start, speed and horizontal position
        /// come from hashes of its index. Lavender is used when side is below 0.6, warm gold
        /// otherwise.
        /// </summary>
        private static void DreamMotes(float w, float h, float k, float t, float alpha)
        {
            if (alpha <= 0.01f) return;
            const int count = 28;
            for (int i = 0; i < count; i++)
            {
                float seed = Hash(i * 3.1f);
                float speed = Hash(i * 7.7f + 1f);
                float side = Hash(i * 1.3f + 5f);
                // The Repeat term grows with t and wraps at 1, so rise counts down from 1 to 0 and
                // then jumps back. Because GUI y grows downward, each mote climbs the screen and
                // then restarts at the bottom.
                float rise = 1f - Mathf.Repeat(seed + t * (0.012f + 0.02f * speed), 1f);
                float x = side + Mathf.Sin(t * 0.3f + i) * 0.03f;
                float size = (5f + 9f * speed) * k;
                float glow = 0.5f + 0.5f * Mathf.Sin(t * (0.8f + seed) + i);
                var c = side < 0.6f ? new Color(0.8f, 0.74f, 1f) : new Color(1f, 0.88f, 0.62f);
                // sin(rise × π) makes the alpha zero at both ends of the climb, so the wrap is
                // never visible.
                c.a = alpha * (0.12f + 0.25f * glow) * Mathf.Sin(rise * Mathf.PI);
                Star(new Vector2(x * w, rise * h), size, c);
            }
        }

        /// <summary>
        /// Draws a biome tile: an optional pulsing gold frame, sky over ground split at 60%, the
        /// boss item icon at top right, the name at bottom left and a row of stars. A locked tile
        /// uses fade 0.3 and grey text, and a sea tile is handed to OceanButton.
        /// </summary>
        private void MenuButton(Rect r, int biome, int stars, bool open, bool selected, float k, bool sea = false)
        {
            // Clamping the index keeps an out-of-range biome from throwing; the element is only
            // used on the non-sea path.
            var b = m_biomes[Mathf.Clamp(biome, 0, m_biomes.Count - 1)];
            float fade = open ? 1f : 0.3f;
            if (sea) { OceanButton(r, stars, open, selected, k); return; }

            if (selected)
            {
                float pulse = 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 6f);
                Fill(new Rect(r.x - 5f * k, r.y - 5f * k, r.width + 10f * k, r.height + 10f * k),
                    new Color(1f, 0.85f, 0.35f, pulse));
            }

            // Multiplying by fade darkens a locked tile to 30%; alpha is reset to 1 so the tile
            // stays opaque.
            var sky = b.Sky * fade; sky.a = 1f;
            var ground = b.Def.Ground * fade; ground.a = 1f;
            // Each star moves the sky 20% toward the night colour, so 3 stars give 60%. Color.Lerp
            // clamps, so more than 5 stars stays at full night.
            sky = Color.Lerp(sky, new Color(0.05f, 0.06f, 0.15f), stars * 0.2f);
            Fill(new Rect(r.x, r.y, r.width, r.height * 0.6f), sky);
            Fill(new Rect(r.x, r.y + r.height * 0.6f, r.width, r.height * 0.4f), ground);
            // A 4k-high band at the horizon blends sky and ground to soften the seam.
            Fill(new Rect(r.x, r.y + r.height * 0.6f - 2f * k, r.width, 4f * k),
                Color.Lerp(sky, ground, 0.5f) * 0.8f);

            // An icon is drawn only when a boss exists for the biome and its item has an icon.
            var boss = Progress.BossOf(biome);
            if (boss != null)
            {
                var icon = ItemIcon(boss.Item);
                if (icon != null)
                {
                    float s = r.height * 0.42f;
                    DrawSprite(new Rect(r.xMax - s - 6f * k, r.y + 6f * k, s, s),
                        icon, new Color(1f, 1f, 1f, open ? 1f : 0.35f));
                }
            }

            // m_small is a shared style, so its alignment and text colour are changed for this
            // label and then restored.
            var lab = m_small;
            var align = lab.alignment;
            lab.alignment = TextAnchor.LowerLeft;
            var col = lab.normal.textColor;
            lab.normal.textColor = open ? Color.white : new Color(0.6f, 0.6f, 0.6f);
            Shadowed(new Rect(r.x + 8f * k, r.y, r.width - 16f * k, r.height - 6f * k), b.Def.Name, lab);
            lab.alignment = align;
            lab.normal.textColor = col;

            // Stars are drawn 22k apart, starting 18k in from the top-left corner.
            for (int i = 0; i < stars; i++)
                Star(new Vector2(r.x + 18f * k + i * 22 * k, r.y + 18f * k), 18f * k,
                    open ? new Color(1f, 0.82f, 0.2f) : new Color(0.4f, 0.4f, 0.4f));
        }

        /// <summary>
        /// Uses the same layout as MenuButton, but with fixed colours, a 55/45 split, a pale
        /// horizon line, a fixed trophy icon and the label "Ocean".
        /// </summary>
        private void OceanButton(Rect r, int stars, bool open, bool selected, float k)
        {
            float fade = open ? 1f : 0.3f;
            if (selected)
            {
                float pulse = 0.6f + 0.4f * Mathf.Sin(Time.unscaledTime * 6f);
                Fill(new Rect(r.x - 5f * k, r.y - 5f * k, r.width + 10f * k, r.height + 10f * k),
                    new Color(1f, 0.85f, 0.35f, pulse));
            }
            var sky = new Color(0.55f * fade, 0.68f * fade, 0.8f * fade, 1f);
            sky = Color.Lerp(sky, new Color(0.05f, 0.06f, 0.15f), stars * 0.2f);
            var sea = new Color(0.1f * fade, 0.27f * fade, 0.33f * fade, 1f);
            Fill(new Rect(r.x, r.y, r.width, r.height * 0.55f), sky);
            Fill(new Rect(r.x, r.y + r.height * 0.55f, r.width, r.height * 0.45f), sea);
            Fill(new Rect(r.x, r.y + r.height * 0.55f - 1f * k, r.width, 3f * k),
                new Color(0.85f * fade, 0.9f * fade, 0.95f * fade, 0.8f));

            var icon = ItemIcon("TrophySerpent");
            if (icon != null)
            {
                float s = r.height * 0.42f;
                DrawSprite(new Rect(r.xMax - s - 6f * k, r.y + 6f * k, s, s),
                    icon, new Color(1f, 1f, 1f, open ? 1f : 0.35f));
            }
            var lab = m_small;
            var align = lab.alignment;
            lab.alignment = TextAnchor.LowerLeft;
            var col = lab.normal.textColor;
            lab.normal.textColor = open ? Color.white : new Color(0.6f, 0.6f, 0.6f);
            Shadowed(new Rect(r.x + 8f * k, r.y, r.width - 16f * k, r.height - 6f * k), "Ocean", lab);
            lab.alignment = align;
            lab.normal.textColor = col;

            for (int i = 0; i < stars; i++)
                Star(new Vector2(r.x + 18f * k + i * 22 * k, r.y + 18f * k), 18f * k,
                    open ? new Color(1f, 0.82f, 0.2f) : new Color(0.4f, 0.4f, 0.4f));
        }

        // crypts

        private bool PlanDrop(int lane, float z)
        {
            // A false result means nothing was queued, either because no crypt is active or
            // because its theme has no droppers.
            if (m_crypt == null || !m_cryptDroppers.TryGetValue(m_crypt.Theme.Name, out var roster)
                || roster.Count == 0)
                return false;
            // Only lane and z are stored here; UpdateDrops picks the creature when the drop
            // triggers.
            m_drops.Add(new MineDrop { Lane = lane, Z = z });
            return true;
        }

        /// <summary>
        /// Runs in two passes: due drops spawn creatures, then falling creatures are lowered. Both
        /// loops run backward, so removing an entry does not skip the next one.
        /// </summary>
        private void UpdateDrops(float dt)
        {
            var crypt = m_crypt;
            for (int i = m_drops.Count - 1; i >= 0; i--)
            {
                var d = m_drops[i];
                // A drop left more than 5 units behind the player is discarded without firing.
                if (d.Z < m_z - 5f) { m_drops.RemoveAt(i); continue; }
                // A drop waits while it is at or behind m_z, or further ahead than 1.2 × m_speed +
                // 5 (29 units at speed 20), or while a corner lies between the player and it.
                if (d.Z <= m_z || d.Z - m_z > m_speed * 1.2f + 5f || CornerBetween(m_z + 1f, d.Z)) continue;
                m_drops.RemoveAt(i);

                // The drop has already been removed, so if the roster is now empty it is consumed
                // without spawning.
                if (!m_cryptDroppers.TryGetValue(crypt.Theme.Name, out var roster) || roster.Count == 0) continue;

                int lane = d.Lane;
                // If the player's lane is clear at that z, the drop retargets onto the player's
                // lane.
                if (lane != m_lane && LaneClear(m_lane, d.Z, null)) lane = m_lane;

                var pick = SpawnTables.Pick(roster);
                var waiter = SpawnCreature(pick, lane, d.Z, Kind.Block, 0f, BiomeAt(d.Z), "waiter");
                waiter.BaseY = DropHeight;   // fall from the hole, so block when it lands
                waiter.Collidable = false;
                waiter.Cooldown = Mathf.Max(waiter.Cooldown, 0.9f);
                var lp = waiter.Go.transform.localPosition;
                // Placing the creature at drop height right away stops it flashing on the road for
                // one frame.
                waiter.Go.transform.localPosition = new Vector3(lp.x, RoadY(d.Z) + waiter.BaseY, d.Z);
                waiter.Markers.Add(MakeMarker(lane, d.Z, 1.8f, m_markerMaterial));
                // Each falling creature is paired with its age, starting at 0.
                m_dropping.Add((waiter, 0f));
                m_audio.Play(crypt.Theme.DropSound, 0.9f, Random.Range(0.95f, 1.15f));
            }

            // carry each one on its own way down

            for (int i = m_dropping.Count - 1; i >= 0; i--)
            {
                var (t, age) = m_dropping[i];
                // An entry whose object has been destroyed is dropped from the list.
                if (t.Go == null) { m_dropping.RemoveAt(i); continue; }
                age += dt;
                // fall × fall eases the drop so that it speeds up. Halfway through DropTime, BaseY
                // is still 75% of DropHeight.
                float fall = Mathf.Clamp01(age / DropTime);
                t.BaseY = Mathf.Lerp(DropHeight, 0f, fall * fall);
                var p = t.Go.transform.localPosition;
                t.Go.transform.localPosition = new Vector3(p.x, RoadY(t.Z) + t.BaseY, t.Z);
                // On landing the creature becomes collidable, and a thud sound and effect play at
                // road level.
                if (fall >= 1f)
                {
                    t.Collidable = true;
                    m_audio.Play(crypt.Theme.DropLandSound, 0.8f, Random.Range(0.9f, 1.1f));
                    var thud = FindFx("vfx_tick_hit|vfx_RockHit|vfx_Place_stone_floor");
                    if (thud != null) PlayFx(thud, new Vector3(p.x, RoadY(t.Z) + 0.1f, t.Z), Quaternion.identity, 2f);
                    m_dropping.RemoveAt(i);
                }
                else m_dropping[i] = (t, age);
            }
        }

        /// <summary>
        /// Forgets both pending and falling drops; it does not destroy any creature already
        /// spawned.
        /// </summary>
        private void ClearDrops() { m_drops.Clear(); m_dropping.Clear(); }

        // ---------------------------------------------------------------
        // Moder's track.

        private static bool Flies(BossDef def) => def.Mode == "fly";

        /// <summary>
        /// Sets how far ahead the boss keeps. When landed this is at least 34 or 1.2 × speed + 16;
        /// in flight it is at least def.Distance or 2.2 × speed + 16. At speed 20 that gives 40
        /// landed, or max(def.Distance, 60) in flight.
        /// </summary>
        private float ModerDistance(BossDef def) =>
            m_bossLanded ? Mathf.Max(34f, m_speed * 1.2f + 16f) : Mathf.Max(def.Distance, m_speed * 2.2f + 16f);

        private void ClearHitPickups()
        {
            // Walking backward lets each BossHit thing be destroyed and removed in the same pass.
            for (int i = m_things.Count - 1; i >= 0; i--)
                if (m_things[i].Kind == Kind.BossHit) { DestroyThing(m_things[i]); m_things.RemoveAt(i); }
        }

        /// <summary>
        /// Tints every renderer that is not a particle renderer, including inactive ones, through a
        /// property block so that shared materials stay unchanged.
        /// </summary>
        private void Silver(GameObject go)
        {
            if (go == null) return;
            var block = new MaterialPropertyBlock();
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                // Reading the existing block first keeps any other per-renderer overrides.
                r.GetPropertyBlock(block);
                block.SetColor("_Color", SilverSheen);
                r.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Starts flight at def.Fly height with the landing-move count cleared. A random clock
        /// start makes the bob and sway phase differ from one flight to the next.
        /// </summary>
        private void StartFlight(BossDef def)
        {
            ClearIce();
            m_bossFlyNow = def.Fly;
            m_bossLanded = false;
            m_landBreaths = 0;
            m_flightClock = Random.value * 10f;
            if (m_bossAnim != null)
            {
                SetParam(m_bossAnim, "onGround", false);
                SetParam(m_bossAnim, "flying", true);
                SetTrigger(m_bossAnim, "fly_takeoff");
            }
        }

        /// <summary>
        /// Called every frame. The target height is def.Fly with a ±0.9 bob, or 0 when landed.
        /// MoveTowards caps the change at 3.5 per second in flight and 5 per second when landing,
        /// so coming down from a height of 6 takes 1.2 s.
        /// </summary>
        private float FlightHeight(BossDef def, float dt)
        {
            m_flightClock += dt;
            float target = m_bossLanded ? 0f : def.Fly + Mathf.Sin(m_flightClock * 1.3f) * 0.9f;
            m_bossFlyNow = Mathf.MoveTowards(m_bossFlyNow, target, dt * (m_bossLanded ? 5f : 3.5f));
            if (!m_bossLanded && m_bossInfo != null)
            {
                // While flying, a wing-flap sound plays at a random 2.5 to 4.5 s interval.
                m_wingSfx -= dt;
                if (m_wingSfx <= 0f)
                {
                    m_wingSfx = Random.Range(2.5f, 4.5f);
                    m_audio.Play("sfx_dragon_wingflap|sfx_dragon_flap|sfx_bird_flap", 0.45f, 0.8f);
                }
            }
            return m_bossFlyNow;
        }

        // the body drifts a little sideways while in flight

        private float FlightSway() => m_bossLanded ? 0f : Mathf.Sin(m_flightClock * 0.45f) * 3.2f;

        private void LandOnTrack(BossDef def)
        {
            // The guard makes repeated calls harmless once the boss has landed.
            if (m_bossLanded) return;
            m_bossLanded = true;
            // m_landBreaths is the number of claw moves LandedMove hands out before takeoff is
            // considered: 3, or 4 once the boss has taken two hits.
            m_landBreaths = m_bossHits >= 2 ? 4 : 3;
            ClearHitPickups();                 // the wing pickups fly away with her
            m_bossHitTimer = 0.6f;
            if (m_bossAnim != null)
            {
                SetTrigger(m_bossAnim, "fly_land");
                SetParam(m_bossAnim, "flying", false);
                SetParam(m_bossAnim, "onGround", true);
            }
            if (m_bossInfo != null && m_bossInfo.AlertSound.Length > 0)
                m_audio.Play(m_bossInfo.AlertSound, 0.9f, 1f);
            // Max keeps any longer pending delay; otherwise the next attack waits at least 2.4 s.
            m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, 2.4f);
        }

        /// <summary>
        /// Reverses LandOnTrack: the BossHit pickups are cleared, the hit timer is raised to at
        /// least 3 s, the camera shakes and the next attack waits at least 2 s.
        /// </summary>
        private void TakeWing()
        {
            if (!m_bossLanded) return;
            m_bossLanded = false;
            ClearHitPickups();
            m_bossHitTimer = Mathf.Max(m_bossHitTimer, 3f);
            if (m_bossAnim != null)
            {
                SetParam(m_bossAnim, "onGround", false);
                SetParam(m_bossAnim, "flying", true);
                SetTrigger(m_bossAnim, "fly_takeoff");
            }
            m_shake = Mathf.Max(m_shake, 0.15f);
            m_audio.Play("sfx_dragon_wingflap|sfx_dragon_flap|sfx_bird_flap", 0.8f, 0.7f);
            m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, 2f);
        }

        private string LandedMove()
        {
            // Claws are returned while landing moves remain, then while any BossHit pickup is
            // still ahead of the player; only then does the boss take off.
            if (m_landBreaths > 0) { m_landBreaths--; return "claws"; }
            foreach (var th in m_things)
                if (th.Kind == Kind.BossHit && th.Z > m_z) return "claws";
            return "takeoff";
        }
        private string BossAnimationFor(string move)
        {
            // Each move maps to a keyword, and a claws move picks claw or bite at random. Any
            // other move gets an empty keyword and yields null.
            string needle = move == "icevolley" || move == "icewide" ? "iceball"
                : move == "icebreath" || move == "sweep" ? "breath"
                : move == "claws" ? (Random.value < 0.5f ? "claw" : "bite") : "";
            if (needle.Length == 0 || m_bossInfo == null) return null;
            // Ranged attacks are searched before melee attacks, matching case-insensitively; the
            // first animation containing the keyword wins.
            foreach (var atk in m_bossInfo.Ranged)
                if (atk.Animation.ToLowerInvariant().Contains(needle)) { return atk.Animation; }
            foreach (var atk in m_bossInfo.Melee)
                if (atk.Animation.ToLowerInvariant().Contains(needle)) { return atk.Animation; }
            return null;
        }

        private CreatureAttack MoveAttack(string move)
        {
            string anim = BossAnimationFor(move);
            return anim == null ? null : BossAttackFor(anim);
        }

        private float BossWindup(string move, float fallback)
        {
            string anim = BossAnimationFor(move);
            // The windup comes from the animation timing, or is the fallback when the move has no
            // animation.
            return anim == null ? fallback : AnimTiming.Delay(m_bossAnim, anim, fallback);
        }

        // Moder's ice volley: rows of shots, each row leaving one lane free.

        private void IceVolley(BossDef def, bool wide)
        {
            // Without a boss object there is no launch point, so no volley is fired.
            if (m_bossGo == null) return;
            int count = wide ? 3 : 2;
            float windup = Mathf.Clamp(BossWindup("icevolley", 0.6f), 0.2f, 1.4f);
            float want = AheadZ(1.2f);
            float behind = m_bossZ - 5f;
            float gap = Mathf.Max(6.5f, m_speed * 0.5f);
            // The row gap is at least 6.5 or half the speed, then squeezed so that the rows fit
            // before the boss. At speed 20 the cap is 10; with 30 units to fill and 3 rows, 15 is
            // clamped to 10.
            gap = Mathf.Clamp((behind - want) / (count - 1), 6f, gap);
            // The last row is kept at or before behind, but the first row is never nearer than the
            // player reaches in windup + 1.4 s. With want 24, behind 54 and gap 10, the rows land
            // at 24, 34 and 44.
            float start = Mathf.Max(NearZ(windup + 1.4f), Mathf.Min(want, behind - (count - 1) * gap));

            // The first free lane is never the player's lane: a player in the middle gets a side
            // lane at random, otherwise the middle lane is left free.
            int lane = m_lane == 1 ? (Random.value < 0.5f ? 0 : 2) : 1;
            // Shots launch from 55% of the boss's maximum height, 2.5 units toward lower z.
            Vector3 from = m_bossGo.transform.localPosition + new Vector3(0f, def.MaxHeight * 0.55f, -2.5f);

            for (int i = 0; i < count; i++)
            {
                float z = start + i * gap;
                for (int target = 0; target < 3; target++)
                {
                    if (target == lane) continue;
                    var marker = MakeMarker(target, z + 0.6f, 3.6f, m_markerMaterial);

                    // A wide volley always drops two shards per blocked lane, otherwise two with a
                    // 45% chance. The second shard lands 1.7 units further along, and only the
                    // first carries the lane marker.
                    int copies = wide ? 2 : Random.value < 0.45f ? 2 : 1;
                    for (int c = 0; c < copies; c++)
                    {
                        float x = LaneX(target) + Random.Range(-0.45f, 0.45f);
                        float down = z + c * 1.7f + Random.Range(-0.4f, 0.4f);
                        m_shards.Add(new IceShard
                        {
                            From = from,
                            To = new Vector3(x, RoadY(down), down),
                            Wait = windup + i * 0.12f + c * 0.07f + Random.Range(0f, 0.08f),
                            Duration = Random.Range(0.6f, 0.8f),
                            Lane = target, X = x, Z = down,
                            Marker = c == 0 ? marker : null,
                        });
                    }
                }
                // The free lane stays put with a 40% chance and otherwise shifts by one. Clamping
                // keeps it on the track, so consecutive free lanes are at most one lane apart.
                int step = Random.value < 0.4f ? 0 : (Random.value < 0.5f ? -1 : 1);
                lane = Mathf.Clamp(lane + step, 0, 2);
            }
        }

        private GameObject ShardVisual()
        {
            var atk = MoveAttack("icevolley");
            GameObject made = null;
            // The volley attack's projectile is instantiated under m_stage, activated, and its
            // particle systems are started.
            if (atk?.Projectile != null)
            {
                made = UnityEngine.Object.Instantiate(Picture(atk.Projectile), m_stage, false);
                made.SetActive(true);
                foreach (var ps in made.GetComponentsInChildren<ParticleSystem>(true)) ps.Play(true);
            }
            // nothing ice-like to borrow when the table is empty, so a crystal
            // stands in and the attack still reads as ice.
            if (made == null || made.GetComponentsInChildren<Renderer>().Length == 0)
            {
                // A projectile with no active renderer is destroyed before the crystal replaces
                // it.
                if (made != null) UnityEngine.Object.Destroy(made);
                made = CrystalPicture(0.5f);
            }
            return made;
        }

        /// <summary>
        /// Uses the first prefab found among the three names, fitted to the given height with a
        /// random yaw. Otherwise it builds a pale-blue cube without a collider, turned 45° and
        /// tilted 12°. Either way the result goes on m_layer.
        /// </summary>
        private GameObject CrystalPicture(float height)
        {
            GameObject crystal = null;
            foreach (var name in new[] { "Pickable_MountainCaveCrystal", "crystal_wall_1x1", "Crystal" })
            {
                crystal = Pictures.Prefab(name);
                if (crystal != null) break;
            }
            GameObject made;
            if (crystal != null)
                made = Fitted(Picture(crystal), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f),
                    new Vector3(height * 0.8f, height, height * 0.8f), true, float.MaxValue);
            else
            {
                made = GameObject.CreatePrimitive(PrimitiveType.Cube);
                UnityEngine.Object.Destroy(made.GetComponent<Collider>());
                made.transform.SetParent(m_stage, false);
                made.transform.localScale = new Vector3(height * 0.35f, height, height * 0.35f);
                made.transform.localRotation = Quaternion.Euler(0f, 45f, 12f);
                made.GetComponent<Renderer>().sharedMaterial = TintMaterial(new Color(0.6f, 0.85f, 1f));
            }
            Pictures.SetLayer(made, m_layer);
            return made;
        }

        private void UpdateIce(float dt)
        {
            for (int i = m_shards.Count - 1; i >= 0; i--)
            {
                var s = m_shards[i];
                if (s.Wait > 0f)
                {
                    s.Wait -= dt;
                    if (s.Wait <= 0f)
                    {
                        s.Go = ShardVisual();
                        if (s.Go != null) s.Go.transform.localPosition = s.From;
                    }
                    // A shard whose wait just ran out gets its visual at From, and its flight time
                    // starts counting the next frame.
                    continue;
                }
                s.Time += dt;
                float f = Mathf.Clamp01(s.Time / s.Duration);
                if (s.Go != null)
                {
                    // The arc height is 2.5 × f × (1 − f), which peaks at 0.625 halfway. The
                    // facing looks 0.05 further along the same arc and is skipped when the step is
                    // almost zero.
                    var pos = Vector3.Lerp(s.From, s.To, f) + Vector3.up * (2.5f * f * (1f - f));
                    var ahead = Vector3.Lerp(s.From, s.To, Mathf.Min(1f, f + 0.05f))
                                + Vector3.up * (2.5f * (f + 0.05f) * (0.95f - f));
                    s.Go.transform.localPosition = pos;
                    if ((ahead - pos).sqrMagnitude > 1e-4f) s.Go.transform.localRotation = Quaternion.LookRotation(ahead - pos);
                }
                // Once the flight time reaches Duration the visual is destroyed and the shard
                // becomes a crystal.
                if (s.Time >= s.Duration)
                {
                    if (s.Go != null) UnityEngine.Object.Destroy(s.Go);
                    ShardLands(s);
                    m_shards.RemoveAt(i);
                    continue;
                }
            }

            for (int i = m_crystals.Count - 1; i >= 0; i--)
            {
                var c = m_crystals[i];
                c.Fuse -= dt;
                if (c.Thing.Go != null)
                {
                    // The crystal grows from its start over 0.25 seconds. Scale never drops
                    // below 5%, and it trembles ±8% in its last 0.45 s.
                    float grow = Mathf.Clamp01((c.Full - c.Fuse) / 0.25f);
                    // a light tremor as it gives way
                    float tremor = c.Fuse < 0.45f ? 1f + 0.08f * Mathf.Sin(Time.time * 60f) : 1f;
                    c.Thing.Go.transform.localScale = c.Scale * Mathf.Max(0.05f, grow) * tremor;
                }
                if (c.Fuse <= 0f)
                {
                    // When its fuse runs out, the crystal is handed to CrystalBursts and stops
                    // being tracked.
                    CrystalBursts(c);
                    m_crystals.RemoveAt(i);
                }
            }
        }

        // a shard lands as a crystal that grows out of the ground and bursts
        // when its fuse runs out

        private void ShardLands(IceShard s)
        {
            // The biome name is only used in the crash text.
            string biome = m_biomes[BiomeAt(s.Z)].Def.Name;
            var atk = MoveAttack("icevolley");
            var at = new Vector3(s.X, RoadY(s.Z), s.Z);
            var burst = FindFx("vfx_dragon_ice_hit");
            // The named ice effect is preferred; otherwise the attack's first impact effect plays.
            if (burst != null) PlayFx(burst, at + Vector3.up * 0.3f, Quaternion.identity, 2f);
            else if (atk?.Impact.Count > 0) PlayFx(atk.Impact[0], at + Vector3.up * 0.3f, Quaternion.identity, 2f);
            // The last argument drops with distance from the player: it stays at 1 within 4 units
            // and reaches 0 at 44. The shake is 0.12 at the player and fades to nothing at 30
            // units.
            AttackSound(atk, true, Mathf.Clamp01(1.1f - Mathf.Abs(s.Z - m_z) / 40f));
            m_shake = Mathf.Max(m_shake, Mathf.Clamp01(1f - Mathf.Abs(s.Z - m_z) / 30f) * 0.12f);

            var go = CrystalPicture(Random.Range(1.5f, 1.9f));
            go.transform.localPosition = at;
            // The full scale is kept so that UpdateIce can grow the crystal to it from 5%.
            var wanted = go.transform.localScale;
            go.transform.localScale = wanted * 0.05f;
            // A blocking threat at the shard's exact X rather than the lane centre, because FreeX
            // is set.
            var thing = new Thing
            {
                Go = go, Kind = Kind.Block, Lane = s.Lane, Z = s.Z, HalfLength = 0.6f,
                FreeX = true, X = s.X, TargetX = s.X,
                Label = m_boss?.Name ?? "Moder",
                CrashText = "You ran into " + (m_boss?.Name ?? "Moder") + "'s ice in the " + biome + "!",
                Threat = true,
            };
            m_things.Add(thing);
            float fuse = Random.Range(1.3f, 1.9f);
            // Full keeps the starting fuse so that UpdateIce can work out how long the crystal has
            // been growing.
            m_crystals.Add(new IceCrystal { Thing = thing, Fuse = fuse, Full = fuse, Marker = s.Marker, Scale = wanted });
        }
    }
}
