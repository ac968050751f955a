/*
 * Runs three mechanics that all work along the road's z axis. StartSummon starts a boss summoning
 * ritual, and UpdateSummon advances it each frame until m_summon is back at -1. UpdateCheckpoints
 * plants checkpoint stones. Reaching a stone, or an island on the crossing, saves a resume point
 * through Progress, and ApplyResume reads that point back when ResumeFromCheckpoint rebuilds the
 * map. PlanCrypt and MakeCrypt lay out a crypt as a chain of 90-degree corners with one transform
 * frame per hall, and the crypt queries map a z to its frame, its road height and whether drop-ins
 * may go there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        private void StartSummon(BossDef def)
        {
            // Any items left from an earlier ritual are destroyed first; ClearSummon leaves
            // m_summon at -1, and setting it to 0 here starts the clock that UpdateSummon
            // advances.
            ClearSummon();
            m_summon = 0f;
            m_summonLit = false;
            m_summonFormed = false;
            LocationAsset(def.Location);
            // The gathering time comes from the location's effect entry, clamped to 1.5–3 s: an
            // entry of 4 gives 3 s and an entry of 1 gives 1.5 s. A location with no entry gets
            // 2.5 s.
            m_summonDelay = m_summonFx.TryGetValue(def.Location, out var f) ? Mathf.Clamp(f.Item3, 1.5f, 3f) : 2.5f;
            GameObject item = ItemTemplate(def.Item);
            if (item != null)
            {
                // The number of orbiting items follows the boss's item amount, clamped to 1–6, so
                // an amount of 0 still shows one item and an amount of 10 shows six.
                int count = Mathf.Clamp(def.Amount, 1, 6);
                for (int i = 0; i < count; i++)
                {
                    m_summonItems.Add(Fitted(item, Quaternion.identity, Vector3.one * 0.7f, true, 3f));
                }
            }
            // The boss waits out of sight until the ritual has finished.
            if (m_bossGo != null) { m_bossGo.SetActive(false); }
            m_banner = "Summoning " + def.Name + "...";
            // The banner is held for exactly the rise plus the gathering, so it ends at the moment
            // the boss forms and the "Name!" banner replaces it.
            m_bannerTime = SummonRise + m_summonDelay;
            m_audio.Play("sfx_levelup", 0.44f, 0.6f);
        }

        // The items fly out of their chests towards a raised focus; once they reach it the boss
        // erupts onto the road cycle by cycle, with music, shake and its own mark-in.
        private void UpdateSummon(float dt, BossDef def)
        {
            // The ritual has three phases on one clock: rise (0 to SummonRise), gather (SummonRise
            // to formAt) and emerge (formAt to formAt + SummonForm).
            m_summon += dt;
            float z = SummonZ;
            // The focus hangs 1.5 m above the road at SummonZ, so the items' start height of focus
            // minus 1.5 is road level.
            Vector3 focus = new Vector3(0f, RoadY(z) + 1.5f, z);
            float formAt = SummonRise + m_summonDelay;
            // Both fractions are clamped to 0..1. Gather stays 0 during the rise, and rise stays 1
            // after it.
            float gather = Mathf.Clamp01((m_summon - SummonRise) / m_summonDelay);
            float rise = Mathf.Clamp01(m_summon / SummonRise);
            for (int i = 0; i < m_summonItems.Count; i++)
            {
                GameObject it = m_summonItems[i];
                if (it == null) { continue; }
                // Items are spaced evenly around the circle: with 3 items the offsets are 0, 2.09
                // and 4.19 rad. The spin speeds up with gather², from 1.6 rad/s to 5.6 rad/s at
                // full gather.
                float a = (m_summon * (1.6f + 4f * gather * gather)) + (i * Mathf.PI * 2f / m_summonItems.Count);
                // The orbit radius shrinks from 1.7 m to 0.15 m, also by gather², so the pull-in
                // is slow at first and quick at the end.
                float reach = Mathf.Lerp(1.7f, 0.15f, gather * gather);
                // Height climbs from 1.5 m below the focus to the focus as rise goes 0→1 (at rise
                // 0.5 it is 0.75 m below). A ±0.15 m bob is added, with a different phase for each
                // item.
                it.transform.localPosition = focus + new Vector3(Mathf.Cos(a) * reach,
                    (-1.5f * (1f - rise)) + Mathf.Sin(m_summon * 2.3f + i) * 0.15f, Mathf.Sin(a) * reach);
                it.transform.localRotation = Quaternion.Euler(0f, m_summon * 200f + i * 40f, 0f);
            }
            // Fires once, when the rise ends, and plays the location's first effect list at road
            // level. If that list plays nothing, a fallback sound is used instead.
            if (!m_summonLit && m_summon >= SummonRise)
            {
                m_summonLit = true;
                m_summonFx.TryGetValue(def.Location, out var fx);
                if (!PlayEffectList(fx.Item1, focus - Vector3.up * 1.5f)) { m_audio.Play("sfx_offering|sfx_build_hammer_metal", 0.44f); }
                m_shake = Mathf.Max(m_shake, 0.1f);
            }
            // Fires once, at formAt. The items are destroyed, and the boss is shown at 5% of its
            // scale so the emerge phase can grow it from there.
            if (!m_summonFormed && m_summon >= formAt)
            {
                m_summonFormed = true;
                m_summonFx.TryGetValue(def.Location, out var fx);
                PlayEffectList(fx.Item2, focus - Vector3.up * 1.5f);
                foreach (GameObject it in m_summonItems) { if (it != null) { Destroy(it); } }
                m_summonItems.Clear();
                if (m_bossGo != null) { m_bossGo.SetActive(true); m_bossGo.transform.localScale = Vector3.one * m_bossScale * 0.05f; }
                m_shake = Mathf.Max(m_shake, 0.35f);
                // The alert sound plays only when the boss info exists and names a sound.
                if (m_bossInfo != null && m_bossInfo.AlertSound.Length > 0) { m_audio.Play(m_bossInfo.AlertSound, 0.75f); }
                m_banner = def.Name + "!";
                m_bannerTime = 2f;
            }
            // After the ritual the body erupts, eased up out of the road.
            if (m_summonFormed && m_bossGo != null)
            {
                float progress = Mathf.Clamp01((m_summon - formAt) / SummonForm);
                // Ease-out cubic over 0.9 s: at progress 0.5 the body is already 87.5% grown and risen.
                float emerge = 1f - Mathf.Pow(1f - progress, 3f);
                m_bossGo.transform.localScale = Vector3.one * m_bossScale * Mathf.Lerp(0.05f, 1f, emerge);
                // The boss is pinned to the summon spot while it emerges. m_bossOff holds its
                // distance ahead of the surfer.
                m_bossZ = z;
                m_bossOff = z - m_z;
                // The body rises from the road to its flying height def.Fly along the same eased
                // curve as its growth.
                m_bossGo.transform.localPosition = new Vector3(0f, RoadY(z) + def.Fly * emerge, z);
                // A chasing boss faces along the road (0°); otherwise it turns 180° to face the
                // surfer.
                m_bossGo.transform.localRotation = Quaternion.Euler(0f, m_chase ? 0f : 180f, 0f);
                if (m_bossThing != null) { m_bossThing.Z = z; }
                // At full emergence the ritual ends (m_summon back to -1), and the boss's intro
                // and attack timers are seeded. The first attack comes after 1.8 s.
                if (progress >= 1f)
                {
                    m_summon = -1f;
                    m_bossIntro = m_chase ? 0f : 1f;
                    m_bossAttackTimer = 1.8f;
                    m_bossHitTimer = 4f;
                }
            }
        }

        // Plays a piece's own effect list right here - the light, noise and particles its
        // ZSFX and ParticleSystem children carry - instead of a settings table's say-so.
        private bool PlayEffectList(EffectList list, Vector3 at)
        {
            // Returns false when there is nothing to play, so callers such as the ritual's
            // lighting step can fall back to a plain sound.
            if (list == null || list.m_effectPrefabs == null) { return false; }
            bool played = false;
            foreach (EffectList.EffectData fx in list.m_effectPrefabs)
            {
                if (fx == null || fx.m_prefab == null || !fx.m_enabled) { continue; }
                // Looks through inactive children as well (the true argument). A prefab with a
                // ZSFX child is played as a sound named after the prefab.
                if (fx.m_prefab.GetComponentInChildren<ZSFX>(true) != null) { m_audio.Play(fx.m_prefab.name, SummonVolume); played = true; }
                // One prefab can count twice: it can play as a sound and also be spawned at the
                // point when it carries particles or a light.
                if (fx.m_prefab.GetComponentInChildren<ParticleSystem>(true) != null ||
                    fx.m_prefab.GetComponentInChildren<Light>(true) != null)
                {
                    PlayFx(fx.m_prefab, at, Quaternion.identity, 5f);
                    played = true;
                }
            }
            // True if at least one entry produced a sound or a spawned effect.
            return played;
        }

        private void ClearSummon()
        {
            // Destroyed items leave null entries in the list, so each one is checked before
            // Destroy.
            foreach (GameObject it in m_summonItems) { if (it != null) { Destroy(it); } }
            m_summonItems.Clear();
            // -1 marks that no ritual is running. UpdateSummon writes the same value when a boss
            // finishes emerging.
            m_summon = -1f;
        }

        private void UpdateHints()
        {
            // The hint is recomputed from scratch each call and stays empty when no hinted thing
            // is about to arrive.
            m_hint = "";
            // Only things due within 1.1 s count. bestIn then tightens so that the soonest
            // arrival's hint wins.
            float bestIn = 1.1f;
            foreach (Thing t in m_things)
            {
                if (t.Hint.Length == 0 || !t.Collidable || t.Go == null) { continue; }
                float tx = t.FreeX ? t.TargetX : LaneX(t.Lane);
                // The thing must be within 1.56 m sideways of the surfer. Free-moving things are
                // judged by their target x, not their lane.
                if (Mathf.Abs(tx - m_x) > 1.56f) { continue; }
                float closing = t.Speed + m_speed;   // relative speed towards us - a pig coming at us is not one that passed us
                // A closing speed under 0.1 is skipped, which keeps the division below from
                // blowing up.
                if (Mathf.Abs(closing) < 0.1f) { continue; }
                // Example: a still thing 10 m ahead at surfer speed 10 gives 1.0 s and shows its
                // hint; at 12 m it gives 1.2 s, too late. Things behind give a negative time and
                // are ignored.
                float ttc = (t.Z - m_z) / closing;
                if (ttc > 0f && ttc < bestIn) { bestIn = ttc; m_hint = t.Hint; }
            }
        }

        // ---- logic: checkpoints --------------------------------------------------------------
        // A stretch gets a stone halfway along, and another once the items for its boss are held.
        private static bool CheckpointsOn => Plugin.MidCheckpoints.Value;

        // The checkpoint already bargained with - same place, same biome.
        private bool CanResume(int biome, int stars, bool sea)
        {
            // Needs checkpoints switched on, a player, and a stored resume point. The point's
            // items and progress are ignored here.
            if (!CheckpointsOn || m_player == null || !Progress.Resume(m_player, out int rBiome, out int rStars, out bool rSea, out _, out _))
                return false;
            return rBiome == biome && rStars == stars && rSea == sea;
        }

        private void ResumeFromCheckpoint()
        {
            (int biome, int stars, bool sea) = CrashPlace();
            // The flag is set before StartFrom so that ApplyResume, which reads and clears it,
            // treats this map build as a resume.
            m_resumeNext = true;
            StartFrom(biome, stars, sea);
        }

        // A fresh map starts at the bottom of it - unless a checkpoint was taken this sitting, in
        // which case it starts at that stone (or out on the crossing) with the items it held.
        private void ApplyResume()
        {
            // Per-map checkpoint state is reset on every build, resumed or not, so nothing planned
            // on an old map carries over.
            m_seaSkip = 0f;
            m_checkStones.Clear();
            m_halfPlanned.Clear();
            m_itemsPlanned = null;
            bool queued = m_resumeNext;
            m_resumeNext = false;
            m_quietToBoss = false;
            // Returns early unless a resume was queued, a player and segments exist, and a saved
            // point is found.
            if (!queued || m_player == null || m_segments.Count == 0 || !Progress.Resume(m_player, out int biome, out int stars, out bool sea, out int items, out float progress))
                return;
            Segment seg = m_segments[0];
            if (sea)
            {
                // A sea point applies only when the first segment is the shore with the same
                // stars.
                if (!seg.Shore || seg.Stars != stars) { return; }
                m_seaSkip = Mathf.Max(0f, progress);
                // At or beyond max(200, OceanLength) metres the sea boss counts as beaten. With
                // OceanLength 150, a saved 250 m passes the 200 m threshold.
                if (m_seaSkip >= Mathf.Max(200f, Plugin.OceanLength.Value))
                {
                    m_seaBossBeaten = true;   // past the Fader - straight out
                }
                Plugin.Log.LogInfo($"From the checkpoint: the crossing picks up {m_seaSkip:0} m out.");
                return;
            }
            // A land point applies only to an ordinary first stretch in the saved biome with the
            // saved stars.
            if (seg.Biome != biome || seg.Stars != stars || seg.Sea || seg.Shore || seg.Boss || seg.Rush) { return; }
            // The stretch is shifted back so the road's z 0 lies progress metres into it. For
            // example, Start 0 and End 1000 at progress 300 become -300 and 700, leaving the
            // remaining length unchanged.
            seg.Start = -progress;
            if (seg.End != float.MaxValue) { seg.End -= progress; }
            m_itemSeg = seg;
            // The held items come back with the stretch. The item spawner restarts its spacing
            // from z 0.
            m_items = items;
            m_nextItemZ = 0f;
            m_halfPlanned.Add(seg);   // there was a first half; the stone is the second, and there is one only
            if (items > 0)
            {
                BossDef bd = BossFor(seg);
                // If the restored items already meet the boss's amount, the items stone counts as
                // planted, so UpdateCheckpoints will not plant another.
                if (bd != null && items >= bd.Amount) { m_itemsPlanned = seg; m_quietToBoss = true; }
            }
            Plugin.Log.LogInfo($"From the checkpoint: {Progress.Describe(biome, stars)}, {progress:0} m in, {items} item(s).");
        }

        // A stone goes only on an ordinary stretch - never the boss's, the sea, the shore, a rush or a repeat.
        private bool StoneStretch(Segment s) { return !s.Boss && !s.Sea && !s.Shore && !s.Rush && !s.Repeat; }

        private void UpdateCheckpoints(float dt)
        {
            if (!CheckpointsOn || m_segments.Count == 0) { return; }
            // Only the stretch under the surfer is considered each frame, so stones are planted as
            // stretches come up.
            Segment seg = SegAt(m_z);
            // Halfway along the stretch (or just past a crypt's exit) a stone is planted once,
            // if there is still room for it before the stretch ends.
            if (StoneStretch(seg) && !m_halfPlanned.Contains(seg))
            {
                // The mid-stretch mark is 12 m past the crypt's exit when the stretch has a crypt;
                // otherwise it is half of BiomeLength past the start. With BiomeLength 600 and
                // Start 0, the mark is at 300.
                float mark = !float.IsNaN(CryptExitFor(seg)) ? CryptExitFor(seg) + 12f : seg.Start + Plugin.BiomeLength.Value * 0.5f;
                // The stretch is marked done without a stone when the mark is already less than 15
                // m ahead (or behind), or when the stretch ends less than 20 m after it.
                if (mark < m_z + 15f || seg.End < mark + 20f) { m_halfPlanned.Add(seg); }
                else if (mark < m_z + AheadDistance * 0.8f)
                {
                    m_halfPlanned.Add(seg);
                    // A mid stone carries the current item count only when this stretch is the one
                    // items are being collected for.
                    PlantStone(seg, mark, seg == m_itemSeg ? m_items : 0);
                }
            }
            if (StoneStretch(seg) && m_itemsPlanned != seg && seg == m_itemSeg)
            {
                BossDef bd = BossFor(seg);
                // Once the held items reach the boss's amount, a second stone goes 28 m ahead,
                // once per stretch.
                if (bd != null && m_items >= bd.Amount) { m_itemsPlanned = seg; PlantStone(seg, m_z + 28f, m_items); }
            }
            // A stone lights when the surfer reaches it; its glow then flares and settles.
            for (int i = m_checkStones.Count - 1; i >= 0; i--)
            {
                CheckStone cs = m_checkStones[i];
                if (cs.Go == null) { m_checkStones.RemoveAt(i); continue; }
                // A stone lights only while the run is in the Running state and the surfer has
                // passed its z, and it lights only once.
                if (!cs.Lit && m_z >= cs.Z && m_state == State.Running)
                {
                    cs.Lit = true;
                    LightStone(cs);
                }
                if (cs.Lit && cs.Glow != null)
                {
                    cs.LitT += dt;
                    // The flare decays as exp(-2.5 t): at lighting +4 intensity and range 12, at
                    // about 0.28 s half that extra. It settles at 1.4 with a ±0.2 flicker
                    // and range 6.
                    float fade = Mathf.Exp(-cs.LitT * 2.5f);
                    cs.Glow.intensity = 1.4f + 4f * fade + 0.2f * Mathf.Sin(Time.time * 3f);
                    cs.Glow.range = 6f + 6f * fade;
                }
            }
        }

        private void PlantStone(Segment seg, float z, int items)
        {
            // A stone that would land in or within 10 m of the crypt is moved to 12 m past the
            // crypt's end. This also keeps stones clear of CryptCovers' range.
            if (CryptCovers(z) || (m_crypt != null && z > m_crypt.Start - 10f && z < m_crypt.End + 10f)) { z = (m_crypt?.End ?? z) + 12f; }
            // The first of the three named prefabs that loads is used. If none loads, the stone is
            // a bare object with only its glow.
            GameObject stone = Pictures.Prefab("guard_stone") ?? Pictures.Prefab("piece_groundtorch_blue") ?? Pictures.Prefab("piece_groundtorch_wood");
            CheckStone cs = new CheckStone { Z = z, Items = items, Seg = seg };
            int side = UnityEngine.Random.value < 0.5f ? -1 : 1;
            // The stone goes on a random side, 5.9 m out plus ExtraFlat at that z. It sits 0.05 m
            // into the hill and is turned to face the road.
            float lx = side * (5.9f + ExtraFlat(z));
            GameObject go = new GameObject("Checkpoint") { layer = m_layer };
            go.transform.SetParent(m_stage, false);
            go.transform.localPosition = new Vector3(lx, HillHeight(lx, z) - 0.05f, z);
            go.transform.localRotation = Quaternion.Euler(0f, side < 0 ? 90f : -90f, 0f);
            if (stone != null)
            {
                GameObject art = UnityEngine.Object.Instantiate(Picture(stone), go.transform, false);
                art.transform.localPosition = Vector3.zero;
                art.transform.localRotation = Quaternion.identity;
                art.transform.localScale = Vector3.one * 1.25f;
            }
            GameObject lightGo = new GameObject("Glow") { layer = m_layer };   // dim until it is lit
            lightGo.transform.SetParent(go.transform, false);
            // The light hangs 1.6 m up. It starts dim at intensity 0.15 and range 5 until
            // UpdateCheckpoints lights the stone.
            lightGo.transform.localPosition = new Vector3(0f, 1f + 0.6f, 0f);
            cs.Glow = lightGo.AddComponent<Light>();
            cs.Glow.type = LightType.Point;
            cs.Glow.color = new Color(0.55f, 0.8f, 1f);
            cs.Glow.range = 5f;
            cs.Glow.intensity = 0.15f;
            cs.Glow.shadows = LightShadows.None;
            cs.Go = go;
            // The stone is tracked in two lists: m_checkStones for lighting and glow, and m_things
            // as a Thing.
            m_checkStones.Add(cs);
            // Not collidable: the stone is scenery beside the road.
            m_things.Add(new Thing { Go = go, Kind = Kind.Scenery, Z = z, HalfLength = 1f, Collidable = false });
        }

        // Lighting saves the resume point: this stretch, the items held and how far in it is.
        private void LightStone(CheckStone c)
        {
            if (m_player == null) { return; }
            // While the stone's stretch is still the item stretch, the live count is saved, which
            // may be higher than when the stone was planted. Otherwise the count stored at
            // planting is used.
            int items = c.Seg == m_itemSeg ? m_items : c.Items;
            // Distance is saved from the stretch's start. After a resume moved Start to -300, a
            // stone at 200 saves 500, so a second resume stays consistent.
            Progress.SaveResume(m_player, c.Seg.Biome, c.Seg.Stars, false, items, Mathf.Max(0f, c.Z - c.Seg.Start));
            m_audio.Play("sfx_runestone_activate|sfx_gui_select", 0.9f);
            Flash(new Color(0.55f, 0.8f, 1f), 0.3f);
            if (c.Go != null)
            {
                GameObject ping = FindFx("vfx_guardstone_activate|vfx_guardstone_permitted_add|vfx_Place_stone");
                // The effect, when found, plays 1.2 m above the stone's base.
                if (ping != null) { PlayFx(ping, c.Go.transform.localPosition + Vector3.up * 1.2f, Quaternion.identity, 3f); }
            }
            Plugin.Log.LogInfo($"Checkpoint at {c.Z:0} m ({Progress.Describe(c.Seg.Biome, c.Seg.Stars)}, {items} item(s)).");
        }

        // An island on the crossing saves a checkpoint at its distance out, once.
        private void IslandCheckpoint(Island island)
        {
            // Each island saves at most once (Saved is set before anything else). Nothing is saved
            // outside a running crossing.
            if (island.Saved || !CheckpointsOn || m_player == null || m_shipSeg == null || m_state != State.Running) { return; }
            island.Saved = true;
            // If the stored point is already this crossing and this island within 1 m, the save,
            // sound and flash are skipped. The check uses the same biome index 4 that the save
            // below writes.
            if (Progress.Resume(m_player, out int b, out int st, out bool sea, out _, out float pr) && sea && b == 4
                && st == m_shipSeg.Stars && Mathf.Abs(pr - island.Along) < 1f) { return; }   // it held since an earlier sitting
            Progress.SaveResume(m_player, 4, m_shipSeg.Stars, true, 0, island.Along);
            m_audio.Play("sfx_runestone_activate|sfx_gui_select", 0.8f, 1.05f);
            Flash(new Color(1f, 0.85f, 0.45f), 0.3f);
            Plugin.Log.LogInfo($"Checkpoint at the island {island.Along:0} m into the crossing.");
        }

        // Crossed it, or made it: whatever was in between is done with.
        private void ClearResumePoint() { if (m_player != null) { Progress.ClearResume(m_player); } }

        // ---- logic: crypts --------------------------------------------------------------
        // How far ahead of a corner the turn is taken: more at speed.
        private float TurnWindow { get { return Mathf.Max(12f, m_speed * 1.6f); } }

        private bool InCrypt(float z)
        {
            // Both ends are inclusive. CryptCovers uses exclusive ends widened by 3 m.
            return m_crypt != null && z >= m_crypt.Start && z <= m_crypt.End;
        }

        private bool CryptCovers(float z)
        {
            return m_crypt != null && z > m_crypt.Start - 3f && z < m_crypt.End + 3f;
        }

        private Transform CryptFrameAt(float z)
        {
            if (m_crypt == null)
            {
                return m_stage;
            }
            int passed = 0;
            // Counts the corners at or before z. Frames[0] is the open stage, and each corner adds
            // a frame, so with corners at 50 and 80 a z of 60 maps to Frames[1].
            while (passed < m_crypt.Corners.Count && z >= m_crypt.Corners[passed])
            {
                passed++;
            }
            return m_crypt.Frames[passed];
        }

        // In the level's own terms (along the road, left-right).
        private Vector3 StagePoint(Vector3 local)
        {
            // Turns a road-space point (x across, z along) into stage space through the hall frame
            // that owns its z.
            return CryptFrameAt(local.z).TransformPoint(local);
        }

        private Matrix4x4 StageMatrix(float z)
        {
            // The frame is chosen by z alone, so a matrix for z is only meaningful for things
            // placed at that z.
            return CryptFrameAt(z).localToWorldMatrix;
        }

        private bool CornerBetween(float from, float to)
        {
            if (m_crypt == null)
            {
                return false;
            }
            foreach (float c in m_crypt.Corners)
            {
                // Both bounds are exclusive, so a corner exactly at from or to does not count.
                if (c > from && c < to)
                {
                    return true;
                }
            }
            return false;
        }

        // Walls (and thin things on the unlit side) go between you and anything
        // behind them at a turn or a branch - a little beyond the gap they cross.
        private bool CryptHidden(Thing t)
        {
            // Only things ahead of the surfer can be hidden. The corner test starts 1 m ahead, so
            // a corner the surfer is on does not hide things.
            return m_crypt != null && t.Z > m_z && (CornerBetween(m_z + 1f, t.Z) || DigBetween(m_z, t.Z));
        }

        // Where a drop-in cannot go - near the start/end, the turns, the lurker,
        // the lava, a fork or dig, and the iron gates.
        private bool CryptNoRow(float z)
        {
            if (m_crypt == null)
            {
                return false;
            }
            // The first 14 m and the last 10 m of a crypt are always closed to drop-ins.
            if (z < m_crypt.Start + 14f || z > m_crypt.End - 10f)
            {
                return true;
            }
            foreach (float c in m_crypt.Corners)
            {
                // The window scales with speed. At speed 20 it runs from 36 m before a corner to
                // 34 m after it; slow runs get at least 16 m before and 12 m after.
                if (z > c - Mathf.Max(16f, TurnWindow + 4f) && z < c + Mathf.Max(12f, m_speed * 1.4f + 6f))
                {
                    return true;
                }
            }
            // A lurker is guarded only when LurkerZ is set (not NaN), within 9 m either way.
            if (!float.IsNaN(m_crypt.LurkerZ) && Mathf.Abs(z - m_crypt.LurkerZ) < 9f)
            {
                return true;
            }
            foreach (float l in m_crypt.Lava)
            {
                if (Mathf.Abs(z - l) < 6f)
                {
                    return true;
                }
            }
            if (InForkOrDig(z))
            {
                return true;
            }
            foreach (CryptIronGate gate in m_crypt.Gates)
            {
                // Gates keep 7 m clear either side.
                if (Mathf.Abs(z - gate.Z) < 5f + 2f)
                {
                    return true;
                }
            }
            return false;
        }

        // Inside a crypt the road is level at its floor, blended back to the raw ground near its ends.
        private float CryptRoad(float raw, float z)
        {
            if (m_crypt == null)
            {
                return raw;
            }
            // Distance outside the crypt's span, and 0 anywhere inside it.
            float outside = Mathf.Max(0f, Mathf.Max(m_crypt.Start - z, z - m_crypt.End));
            // Inside, the road is flat at the floor. At 10 m outside, the ramp is SmoothStep of
            // 0.5 (halfway back to the raw ground), and from 20 m out it is the raw ground. Unity
            // clamps SmoothStep's t, so larger distances give 0.
            float w = Mathf.SmoothStep(0f, 1f, 1f - outside / 20f);
            return Mathf.Lerp(raw, m_crypt.Floor, w);
        }

        private int NextCorner()
        {
            if (m_crypt == null)
            {
                // Returns -1 both without a crypt and when every corner is behind the surfer.
                return -1;
            }
            for (int i = 0; i < m_crypt.Corners.Count; i++)
            {
                if (m_crypt.Corners[i] > m_z)
                {
                    return i;
                }
            }
            return -1;
        }

        // Picks the first unchecked ordinary stretch whose biome has a crypt theme and lays one crypt in it.
        private void PlanCrypt()
        {
            // Only one crypt exists at a time, and none are planned with fewer than two biomes.
            if (m_crypt != null || !Plugin.Dungeons.Value || m_biomes.Count < 2)
            {
                return;
            }
            foreach (Segment seg in m_segments)
            {
                if (seg.CryptChecked)
                {
                    continue;
                }
                // The flag is set before the other checks, so a stretch that is rejected is never
                // looked at again.
                seg.CryptChecked = true;
                CryptTheme theme = seg.Biome < m_biomes.Count ? ThemeFor(m_biomes[seg.Biome].Def.Name) : null;
                if (seg.Boss || seg.Sea || seg.Shore || seg.Rush || theme == null)
                {
                    continue;
                }
                // The crypt starts a way into the biome and ends before the boss's approach.
                float length = Plugin.BiomeLength.Value;
                // The span is 90% of BiomeLength, rounded to whole ground tiles and clamped to 1.8
                // times the theme's min and max lengths.
                float span = Mathf.Clamp(Mathf.Round(length * 0.9f / GroundTile) * GroundTile, theme.MinLength * 1.8f, theme.MaxLength * 1.8f);
                // The start is at least 120 m, or a quarter of BiomeLength, into the stretch,
                // rounded up to a tile. It is also at least one tile past the next ground tile to
                // be laid.
                float begin = Mathf.Ceil((seg.Start + Mathf.Max(120f, length * 0.25f)) / GroundTile) * GroundTile;
                begin = Mathf.Max(begin, Mathf.Ceil((m_nextGroundZ + GroundTile) / GroundTile) * GroundTile);
                // Without a known end, the boss's place is estimated as 2.2× BiomeLength
                // (stretches with a boss) or 1× past the start. The crypt must end 80 m before it.
                float bossZ = (seg.End < float.MaxValue ? seg.End : seg.Start + length * (BossFor(seg) != null ? 2.2f : 1f)) - 80f;
                if (begin + span > bossZ)
                {
                    // A span that would overrun is trimmed to whole tiles. If less than 120 m is
                    // left, this stretch gets no crypt.
                    span = Mathf.Floor((bossZ - begin) / GroundTile) * GroundTile;
                    if (span < 120f)
                    {
                        continue;
                    }
                }
                MakeCrypt(begin, begin + span, theme);
                PlanCryptExtras(m_crypt, seg);
                if (theme.Biome == s_burialChamber.Biome)
                {
                    // Counts crypts whose theme belongs to the same biome as s_burialChamber.
                    m_forestDungeons++;
                }
                break;
            }
        }

        // Lays out a crypt's corners in pairs, turning one way and back, with a frame per hall.
        private void MakeCrypt(float start, float end, CryptTheme theme)
        {
            if (theme.Rooms != Room.Theme.Any)
            {
                LoadRooms(theme.Rooms);
            }
            // The crypt floor is the raw road height at its start. CryptRoad levels the whole
            // crypt to it.
            CryptRun run = new CryptRun { Theme = theme, Start = start, End = end, Floor = RoadRaw(start) };
            // The first corner comes 32–38 m after the entrance.
            float z = start + UnityEngine.Random.Range(12f + 20f, 12f + 26f);
            int dirSum = 0;
            while (true)
            {
                // Multiplying two random values biases legs towards short ones. They range 12–44
                // m, with a median near 20 m.
                float leg = Mathf.Lerp(12f, 44f, UnityEngine.Random.value * UnityEngine.Random.value);
                // Building stops when a leg would leave less than 30 m before the end.
                if (z + leg + 30f > end)
                {
                    break;
                }
                // Each pair of corners jogs sideways and back to the same heading. dirSum tracks
                // net sideways drift, and 75% of the time the next jog goes against it, so the
                // halls wander back towards the middle.
                int dir = (dirSum != 0 && UnityEngine.Random.value < 0.75f) ? -Math.Sign(dirSum) : (UnityEngine.Random.value < 0.5f ? -1 : 1);
                run.Corners.Add(z);
                run.Dirs.Add(dir);
                run.Corners.Add(z + leg);
                run.Dirs.Add(-dir);
                dirSum += dir;
                z += leg;
                // Straights between jogs are short (14–24 m) 30% of the time and long (30–80 m)
                // otherwise. The next jog also needs 44 m of room after the straight.
                float rest = UnityEngine.Random.value < 0.3f ? UnityEngine.Random.Range(14f, 24f) : UnityEngine.Random.Range(30f, 80f);
                if (z + rest + 14f + 30f > end)
                {
                    break;
                }
                z += rest;
            }
            run.Frames.Add(m_stage);
            Vector3 pos = Vector3.zero;
            Quaternion rot = Quaternion.identity;
            for (int i = 0; i < run.Corners.Count; i++)
            {
                Vector3 pivot = new Vector3(0f, 0f, run.Corners[i]);
                Quaternion turn = Quaternion.Euler(0f, run.Dirs[i] * 90f, 0f);
                // Rotating about the corner's pivot in the current frame keeps the road
                // continuous. The hall beyond a corner turns 90° around that point, and the turns
                // add up along the chain.
                pos += rot * (pivot - turn * pivot);
                rot *= turn;
                GameObject hall = new GameObject("CryptHall" + (i + 1)) { layer = m_layer };
                Transform t = hall.transform;
                t.SetParent(m_stage, false);
                t.localPosition = pos;
                t.localRotation = rot;
                // Frames ends with one entry per corner plus the stage, which is the layout
                // CryptFrameAt indexes into.
                run.Frames.Add(t);
                run.Armed.Add(false);
                run.CamTurn.Add(0f);
                m_cryptPinned.Add(t);
            }
            // Legs are the halls between consecutive corners, with the entrance and exit as outer
            // bounds, so there is one more leg than corners.
            for (int i = 0; i <= run.Corners.Count; i++)
            {
                float a = i == 0 ? start : run.Corners[i - 1];
                float b = i == run.Corners.Count ? end : run.Corners[i];
                run.Legs.Add(new CryptLeg { A = a, B = b, Index = i });
            }
            // m_crypt must be set before the gate, lava, pile and biome steps below, because
            // CryptNoRow and CryptBiome read it.
            m_crypt = run;
            int last = run.Legs.Count - 1;
            if (theme.Flooded > 0f && m_waterMaterial != null)
            {
                foreach (CryptLeg leg in run.Legs)
                {
                    // Floods only inner halls of at least 14 m, each with the theme's chance. It
                    // needs a water material.
                    leg.Flooded = leg.Index > 0 && leg.Index < last && leg.B - leg.A >= 14f && UnityEngine.Random.value < theme.Flooded;
                }
            }
            if (theme.IronGates)
            {
                foreach (CryptLeg leg in run.Legs)
                {
                    // A gate keeps 16 m from the crypt's entrance or exit and 13 m from a corner,
                    // needs at least 2 m of room in between, and appears with 45% chance per hall.
                    // There are at most 3 per crypt.
                    float lo = leg.A + (leg.Index == 0 ? 16f : 13f);
                    float hi = leg.B - (leg.Index == last ? 16f : 13f);
                    if (hi - lo >= 2f && run.Gates.Count < 3 && UnityEngine.Random.value < 0.45f)
                    {
                        run.Gates.Add(new CryptIronGate { Z = UnityEngine.Random.Range(lo, hi) });
                    }
                }
            }
            PlanLava(run);
            // Piles: on themes that have one, in long enough halls, at a spot clear of
            // the corners, the lava, the lurker and the gates.
            foreach (CryptLeg leg in run.Legs)
            {
                if (theme.Pile.Length == 0 || leg.B - leg.A < 28f || UnityEngine.Random.value > 0.65f)
                {
                    continue;
                }
                // Up to six random spots are tried. Each spot is checked against CryptNoRow, and a
                // hall where all six fail gets no pile.
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    float z2 = UnityEngine.Random.Range(leg.A + (leg.Index == 0 ? 8f : 21.5f), leg.B - 18f);
                    if (CryptNoRow(z2))
                    {
                        continue;
                    }
                    run.Piles.Add(new CryptPile { Z = z2, Side = UnityEngine.Random.value < 0.5f ? -1 : 1 });
                    break;
                }
            }
            PlanLurker(run);
            CryptBiome();
            int flooded = run.Legs.FindAll(l => l.Flooded).Count;
            Plugin.Log.LogInfo($"A {theme.Name} from {start:0} to {end:0} m: corners at {string.Join(", ", run.Corners.ConvertAll(x => x.ToString("0")))} ({string.Join("", run.Dirs.ConvertAll(x => x > 0 ? "R" : "L"))}), {run.Piles.Count} piles, {flooded} flooded halls, {run.Gates.Count} iron gates.");
        }

        // One biome per crypt theme, built from the theme's own spawn tables and kept.
        private BiomeRuntime CryptBiome()
        {
            // Without a current crypt, the burial chamber's theme is used.
            CryptTheme theme = m_crypt != null ? m_crypt.Theme : s_burialChamber;
            // Built once per theme name and cached. The swimmer, raised, high and dropper tables
            // for the theme are filled on that same first build.
            if (m_cryptBiomes.TryGetValue(theme.Name, out BiomeRuntime made))
            {
                return made;
            }
            int host = m_biomes.FindIndex(x => x.Def.Name == theme.Biome);
            // The host is the biome named by the theme. If none matches, it falls back to index 1,
            // or 0 when there is only one biome.
            BiomeRuntime src = m_biomes[host >= 0 ? host : Mathf.Min(1, m_biomes.Count - 1)];
            BiomeRuntime rt = new BiomeRuntime { Def = src.Def, Sky = Color.black, Ground = src.Ground, Fog = 0.028f, FogColor = Color.black };
            List<string> missing = new List<string>();
            // Names that fail to parse are collected in missing and reported together at the end.
            foreach (SpawnEntry e in SpawnTables.Parse(theme.Monsters, missing))
            {
                e.Flying = false;
                rt.Monsters.Add(e);
            }
            if (theme.Flyers.Length > 0)
            {
                foreach (SpawnEntry e in SpawnTables.Parse(theme.Flyers, missing))
                {
                    e.Flying = true;
                    rt.Flyers.Add(e);
                }
            }
            if (rt.Monsters.Count == 0)
            {
                // A theme whose monsters all failed to load borrows the host biome's monsters.
                rt.Monsters.AddRange(src.Monsters);
            }
            List<SpawnEntry> swim = new List<SpawnEntry>();
            if (theme.Swimmers.Length > 0)
            {
                foreach (SpawnEntry e in SpawnTables.Parse(theme.Swimmers, missing))
                {
                    e.Flying = false;
                    swim.Add(e);
                }
            }
            m_cryptSwimmers[theme.Name] = swim;
            // The raised ones fall back to the crypt's own monsters.
            List<SpawnEntry> raised = new List<SpawnEntry>();
            foreach (SpawnEntry e in SpawnTables.Parse(theme.Raised, missing))
            {
                e.Flying = false;
                raised.Add(e);
            }
            m_cryptRaised[theme.Name] = raised.Count > 0 ? raised : rt.Monsters;
            // Only the first low obstacle in the '|' list that loads is kept. The host's logs
            // stand in if none does.
            foreach (string c in theme.Low.Split('|'))
            {
                GameObject g = CryptTemplate(c);
                if (g != null)
                {
                    rt.Logs.Add(g);
                    break;
                }
            }
            if (rt.Logs.Count == 0)
            {
                rt.Logs.AddRange(src.Logs);
            }
            GameObject high = null;
            foreach (string c in theme.High.Split('|'))
            {
                high = CryptTemplate(c);
                if (high != null)
                {
                    break;
                }
            }
            // High obstacles fall back to the low list when none of the names load.
            m_cryptHigh[theme.Name] = high != null ? new List<GameObject> { high } : rt.Logs;
            List<SpawnEntry> droppers = new List<SpawnEntry>();
            if (theme.Droppers.Length > 0)
            {
                foreach (SpawnEntry e in SpawnTables.Parse(theme.Droppers, missing))
                {
                    e.Flying = false;
                    droppers.Add(e);
                }
            }
            m_cryptDroppers[theme.Name] = droppers;
            if (missing.Count > 0)
            {
                Plugin.Log.LogInfo($"The {theme.Name}: not in this game version: {string.Join(", ", missing)}");
            }
            m_cryptBiomes[theme.Name] = rt;
            return rt;
        }

        private List<GameObject> CryptHighs(BiomeRuntime b)
        {
            // Falls back to the given biome's logs outside a crypt or when the theme has no high
            // obstacles.
            return m_crypt != null && m_cryptHigh.TryGetValue(m_crypt.Theme.Name, out List<GameObject> high) && high.Count > 0 ? high : b.Logs;
        }

        // First piece of a list that loads here (names are '|'-separated, in
        // preference order), made to fit a box under the given parent.
        private GameObject CryptPiece(Transform root, string names, Quaternion rotation, Vector3 size, Vector3 at, bool uniform = false, float maxScale = float.MaxValue, bool wall = false)
        {
            foreach (string n in names.Split('|'))
            {
                GameObject src = CryptTemplate(n);
                if (src == null)
                {
                    continue;
                }
                GameObject raw = Picture(src);
                if (wall)
                {
                    // Wall pieces get an extra yaw from LongYaw of the raw model before fitting.
                    rotation = rotation * Quaternion.Euler(0f, LongYaw(raw), 0f);
                }
                GameObject piece = Fitted(raw, rotation, size, uniform, maxScale);
                piece.transform.SetParent(root, false);
                piece.transform.localPosition = at;
                return piece;
            }
            // Null when no name in the list loads, so callers must check the result.
            return null;
        }
    }
}
