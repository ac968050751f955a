/*
 * Builds each row of the endless road ahead of the player and runs the scripted giant set pieces.
 * SpawnRow gets a row's z and either returns early (quiet stretch before a boss, crypt gaps, near
 * a trader, lava) or picks between a roadside giant and a normal row of one or two blocked lanes
 * with pickups on the free ones. Every obstacle is registered as a Thing in m_things. The giant
 * spawners add extra lane Things that UpdateSetPiece later drives each frame: it shows warning
 * markers, fires the swing or landing and switches collision on. SpawnCreature is the shared path
 * for monsters and flyers, applying schema shape, attack, gait, biome speed and lap stars in that
 * order.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>
        /// Lays out everything at one row position z, and may push m_nextRowZ forward so a giant or
        /// a creature group gets room before the next row.
        /// </summary>
        private void SpawnRow(float z)
        {
            // While m_quietToBoss is set, rows are skipped until z reaches a boss segment; the
            // flag is cleared there and that row then proceeds normally.
            if (m_quietToBoss)
            {
                if (!SegAt(z).Boss) return;
                m_quietToBoss = false;
            }
            bool crypt = InCrypt(z);
            if (crypt && CryptNoRow(z)) return;
            if (NearTrader(z, 14f)) return;
            if (MaybeLavaRow(z, crypt)) return;
            BiomeRuntime biome = m_biomes[BiomeAt(z)];
            var giant = biome.Giants.Count > 0
                ? biome.Giants[UnityEngine.Random.Range(0, biome.Giants.Count)]
                : ((GameObject)null, "");
            // The tuple is (prefab, label); an empty biome gives a null prefab, which keeps every
            // giant check below false.
            bool ambusher = giant.Item1 != null
                && SpawnTables.Contains(Plugin.Ambushers.Value, giant.Item1);
            // The giant chance is GiantChance, cut to 40% for ambushers (e.g. 0.1 becomes 0.04 per
            // row). Half of the giants that spawn become swing trolls. An ambusher only swings if
            // it has its own horizontal melee attack; otherwise it becomes a straddler, and its
            // ambusher flag makes it rise from the ground.
            if (!crypt && giant.Item1 != null && z > 60f && UnityEngine.Random.value
                < Plugin.GiantChance.Value * (ambusher ? 0.4f : 1f))
            {
                // trolls only creep up as a fresh run has warmed up — never on the first rows
                if (UnityEngine.Random.value < 0.5f
                    && (!ambusher || CreatureInfo.Of(giant.Item1).Melee
                        .Exists(a => a.Type == Attack.AttackType.Horizontal)))
                    SpawnSwingTroll(z, biome, giant);
                else SpawnStraddleTroll(z, biome, giant, ambusher);
                // A troll row claims 8 extra units of road before the next row.
                m_nextRowZ += 8f;
                return;
            }
            // Crypt rows take their content from the crypt biome, while bi stays the overworld
            // index that SpawnCreature uses to scale speed.
            BiomeRuntime b = crypt ? CryptBiome() : m_biomes[BiomeAt(z)];
            int bi = BiomeAt(z);
            // prog is the fraction of biomes passed, clamped to 0..1; the chance of two blocked
            // lanes is 0.3+0.4*prog, e.g. 0.5 halfway through.
            float prog = Mathf.Clamp01(ProgressAt(z) / m_biomes.Count);
            int blocked = UnityEngine.Random.value < 0.3f + 0.4f * prog ? 2 : 1;
            // Fisher–Yates shuffle: the first `blocked` entries of the shuffled order get
            // obstacles and the rest are free lanes.
            List<int> lanes = new List<int> { 0, 1, 2 };
            for (int a = 0; a < lanes.Count; a++)
            {
                int c = UnityEngine.Random.Range(a, lanes.Count);
                (lanes[a], lanes[c]) = (lanes[c], lanes[a]);
            }
            bool safeLane = false;
            // The loop also stops early once a formation is placed in the first shuffled lane
            // (safeLane), which leaves the rest of that row empty.
            for (int i = 0; i < 3 && !safeLane; i++)
            {
                int lane = lanes[i];
                if (i >= blocked)
                {
                    // A free lane tries, in order: an item, a crypt chest (8%), food when below
                    // starting lives (7%), or else a 45% line of five coins from z-4.4 to z+4.4 at
                    // height 0.9. Each spawner's false return lets the next one try.
                    if (MaybeSpawnItem(lane, z)) continue;
                    if (crypt && UnityEngine.Random.value < 0.08f && SpawnChest(lane, z)) continue;
                    if (m_lives < Plugin.StartLives && UnityEngine.Random.value < 0.07f
                        && SpawnFood(lane, z)) continue;
                    if (m_coinTemplate != null && UnityEngine.Random.value < 0.45f)
                        for (int k = -2; k <= 2; k++)
                            SpawnCoin(lane, z + k * 2.2f, 0.9f);
                    continue;
                }
                float r = UnityEngine.Random.value;
                // Roll: 50% Block, 28% Low, 22% High.
                Kind kind = r < 0.5f ? Kind.Block : r < 0.78f ? Kind.Low : Kind.High;
                // These fallbacks keep the kind buildable. Block needs monsters, Low needs logs,
                // and High needs logs or flyers. When nothing fits, the lane stays empty.
                if (kind == Kind.Block && b.Monsters.Count == 0) kind = Kind.Low;
                if (kind != Kind.Block && b.Logs.Count == 0 && (kind == Kind.Low || b.Flyers.Count == 0))
                {
                    if (b.Monsters.Count == 0) continue;
                    kind = Kind.Block;
                }
                switch (kind)
                {
                    case Kind.Block:
                        // In crypts a Block may become a planned drop instead, but only if
                        // PlanDrop accepts the lane.
                        if (crypt && m_crypt.Theme.DropChance > 0f
                            && UnityEngine.Random.value < m_crypt.Theme.DropChance
                            && PlanDrop(lane, z)) continue;
                        SpawnEntry entry = crypt ? CryptPick(z, b) : SpawnTables.Pick(b.Monsters);
                        if (!crypt) MaybeLandmark(entry.Prefab, z);
                        // A formation replaces the single creature; when it lands in the first
                        // shuffled lane, safeLane ends the loop.
                        if (SpawnFormation(entry, lane, z, bi, i)) { safeLane = i == 0; break; }
                        SpawnCreature(entry, lane, z, Kind.Block, 0f, bi);
                        if (entry.GroupMax > 1 && UnityEngine.Random.value < 0.75f)
                        {
                            // extra = min(roll in GroupMin..GroupMax, 3) − 1, so there are at most
                            // two followers; e.g. GroupMin 2, GroupMax 5, roll 4 → 3 → 2 extras.
                            int extra = Mathf.Min(
                                UnityEngine.Random.Range(entry.GroupMin, entry.GroupMax + 1), 3) - 1;
                            int flank = lane;
                            float gz = z;
                            for (int g = 1; g <= extra; g++)
                            {
                                // Each follower sits 6.5–10 units further on. In a one-blocked row
                                // it moves 70% of the time: from center to a random outer lane, or
                                // from an outer lane to center.
                                gz += UnityEngine.Random.Range(6.5f, 10f);
                                if (blocked == 1 && UnityEngine.Random.value < 0.7f)
                                    flank = flank == 1 ? (UnityEngine.Random.value < 0.5f ? 0 : 2) : 1;
                                SpawnCreature(entry, flank, gz, Kind.Block, 0f, bi);
                            }
                            // The next row comes no nearer than 10 units before the last follower,
                            // so a row does not land on top of the group.
                            m_nextRowZ = Mathf.Max(m_nextRowZ, gz - 10f);
                        }
                        break;
                    case Kind.Low:
                        // Crypt themes with icicles may replace the log with a falling icicle; the
                        // break skips the log.
                        if (crypt && m_crypt.Theme.Icicles
                            && UnityEngine.Random.value < m_crypt.Theme.FallChance
                            && SpawnIcicle(lane, z)) break;
                        GameObject lg = b.Logs[UnityEngine.Random.Range(0, b.Logs.Count)];
                        // Upright crypt lows stand on end with a random yaw and get ClearHeight
                        // 0.45; normal logs lie rotated 90° about z across the lane.
                        GameObject go = crypt && m_crypt.Theme.LowUpright
                            ? Fitted(Picture(lg), Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), new Vector3(2.21f, 0.5f, 0.9f), false)
                            : Fitted(Picture(lg), Quaternion.Euler(0f, 0f, 90f), new Vector3(2.34f, 0.7f, 0.7f), false);
                        go.transform.localPosition = new Vector3(LaneX(lane), RoadY(z), z);
                        bool upright = crypt && m_crypt.Theme.LowUpright;
                        m_things.Add(new Thing { Go = go, Kind = Kind.Low, Lane = lane, Z = z,
                            HalfLength = upright ? 0.25f : 0.35f, ClearHeight = upright ? 0.45f : 0f });
                        // The coins arc over the log: 1+1.5(1−k²/4) gives heights 1.0, 2.125, 2.5,
                        // 2.125, 1.0 for k = −2..2, spaced 1.6 apart.
                        if (m_coinTemplate != null && UnityEngine.Random.value < 0.35f)
                            for (int k = -2; k <= 2; k++)
                                SpawnCoin(lane, z + k * 1.6f, 1f + 1.5f * (1f - k * k / 4f));
                        break;
                    case Kind.High:
                        // Flyers are used when there are no logs, on a coin flip, or when the
                        // crypt theme allows only flyers; bats become a swarm instead.
                        if (b.Flyers.Count > 0 && (b.Logs.Count == 0 || UnityEngine.Random.value < 0.5f
                            || (crypt && m_crypt.Theme.HighFlyersOnly)))
                        {
                            SpawnEntry fe = SpawnTables.Pick(b.Flyers);
                            if (IsBat(fe.Prefab)) { SpawnBatSwarm(fe, lane, z, bi); break; }
                            // FlyerSchema is applied to the Thing that SpawnCreature just
                            // registered, which flies 1.35 above the road.
                            FlyerSchema(SpawnCreature(fe, lane, z, Kind.High, 1.35f, bi));
                        }
                        else
                        {
                            var highs = crypt ? CryptHighs(b) : b.Logs;
                            GameObject hl = highs[UnityEngine.Random.Range(0, highs.Count)];
                            GameObject bar = Fitted(Picture(hl), Quaternion.Euler(0f, 0f, 90f),
                                new Vector3(2.6f, 0.6f, 0.6f), false);
                            // The crossbar sits 1.3 above the road. Its legs go 1.248 to either
                            // side (0.48 of the 2.6 bar length) and 1.3 lower, set in world space
                            // after parenting with world position kept. Only the bar is
                            // registered; the legs move with it.
                            bar.transform.localPosition = new Vector3(LaneX(lane), RoadY(z) + 1.3f, z);
                            float[] xs = { -1f, 1f };
                            for (int x = 0; x < xs.Length; x++)
                            {
                                GameObject leg = Fitted(Picture(hl), Quaternion.identity, new Vector3(0.3f, 1.9f, 0.3f), false);
                                leg.transform.SetParent(bar.transform, true);
                                leg.transform.position = bar.transform.position
                                    + new Vector3(xs[x] * 2.6f * 0.48f, -1.3f, 0f);
                            }
                            m_things.Add(new Thing { Go = bar, Kind = Kind.High, Lane = lane, Z = z, HalfLength = 0.35f });
                        }
                        break;
                }
            }
        }

        // A giant beside the road swings at the near outer lane and the center one. An ambusher with a
        // horizontal attack of its own uses that; one that can't hold a weapon swings a log club.
        private void SpawnSwingTroll(float z, BiomeRuntime b, (GameObject, string) giant)
        {
            GameObject prefab = giant.Item1;
            string glabel = giant.Item2;
            int side = UnityEngine.Random.value < 0.5f ? -1 : 1;       // troll (and club) start side
            GameObject host = new GameObject("SwingTroll");
            host.layer = m_layer;
            host.transform.SetParent(m_stage, false);
            host.transform.localPosition = new Vector3(0f, RoadY(z), z);
            // The host sits at road center x 0, and the troll stands 6.3 out on the chosen side.
            float trollX = side * 6.3f;
            CreatureInfo info = CreatureInfo.Of(prefab);
            CreatureAttack sw = info.Melee.Find(a => a.Type == Attack.AttackType.Horizontal);
            bool ambush = SpawnTables.Contains(Plugin.Ambushers.Value, prefab) && sw != null;
            // Ambushers use their own horizontal swing. Other trolls hold a picked "swing" melee
            // 70% of the time and are unarmed 30% of the time, and an unarmed troll is built at
            // 0.6 scale.
            CreatureAttack armed = ambush ? sw
                : (UnityEngine.Random.value < 0.3f ? null : info.PickMelee("swing"));
            GameObject troll = Creature(prefab, Quaternion.Euler(0f, side < 0 ? 120f : 240f, 0f),
                RealScale(info) * (armed == null ? 0.6f : 1f));
            troll.transform.SetParent(host.transform, false);
            troll.transform.localPosition = new Vector3(trollX, 0f, 0f);
            Animator anim = troll.GetComponentInChildren<Animator>();
            // `|` binds tighter than `&&`, so Arm runs whenever armed is set, and an ambusher
            // counts as holding its weapon even if Arm attaches no prop.
            bool holdsWeapon = armed != null && Arm(troll, info, armed, anim) | ambush;
            Transform clubPivot = null;
            if (!holdsWeapon)
            {
                // A troll rolled as armed was made at plain scale, so when arming fails it is
                // shrunk here to match the size an unarmed troll gets at creation.
                if (armed != null) troll.transform.localScale *= 0.6f;
                armed = null;
                // Only a troll without a weapon gets a club pivot. A null Moving later marks the
                // swing as animation-timed ("canned") in UpdateSetPiece.
                clubPivot = ClassicClub(host.transform, trollX, side, b, 0.6f);
            }
            // The main Thing covers the outer lane on the troll's side (0 for left, 2 for right),
            // and the partner covers center. Both start non-collidable until UpdateSetPiece
            // reaches impact.
            int nearLane = side < 0 ? 0 : 2;
            m_things.Add(new Thing { Go = host, Kind = Kind.Block, Lane = nearLane, Z = z,
                HalfLength = 0.7f, Label = glabel,
                CrashText = ambush
                    ? "The " + glabel + " swept you off the path in the " + b.Def.Name + "!"
                    : "A " + glabel + " clubbed you flat in the " + b.Def.Name + "!",
                Collidable = false, Special = Special.Swing, Moving = clubPivot, Side = side,
                Anim = anim, Attack = armed, Heavy = true, Threat = true });
            // This keeps a reference to the Thing just added so the partner can be linked.
            // UpdateSetPiece reaches the partner through main.Partner for markers and collision.
            Thing main = m_things[m_things.Count - 1];
            GameObject reach = new GameObject("TrollReach");
            reach.transform.SetParent(m_stage, false);
            reach.transform.localPosition = new Vector3(LaneX(1), RoadY(z), z);
            Thing partner = new Thing { Go = reach, Kind = Kind.Block, Lane = 1, Z = z,
                HalfLength = 0.7f, Label = glabel, CrashText = main.CrashText, Collidable = false,
                Heavy = true, Threat = true };
            main.Partner = partner;
            m_things.Add(partner);
        }

        /// <summary>
        /// Builds the rotating pivot, holding a log club, that UpdateSetPiece swings for a troll
        /// without a weapon.
        /// </summary>
        private Transform ClassicClub(Transform root, float trollX, int side, BiomeRuntime b,
            float size)
        {
            GameObject pivot = new GameObject("ClubPivot");
            pivot.layer = m_layer;
            pivot.transform.SetParent(root, false);
            // The pivot is offset 0.7*size toward the road. With size 0.6 and trollX 6.3 this
            // gives x 5.88 and y max(1.6, 1.62) = 1.62.
            pivot.transform.localPosition = new Vector3(trollX - side * 0.7f * size,
                Mathf.Max(1.6f, 2.7f * size), 0f);
            // Falls back to the first log of m_biomes[1]; if that biome has none either, the pivot
            // is returned without a club.
            GameObject logRef = b.Logs.Count > 0 ? b.Logs[UnityEngine.Random.Range(0, b.Logs.Count)]
                : (m_biomes[1].Logs.Count > 0 ? m_biomes[1].Logs[0] : null);
            if (logRef != null)
            {
                GameObject club = Fitted(Picture(logRef), Quaternion.identity,
                    new Vector3(0.55f, 6.6f, 0.55f), false);
                club.transform.SetParent(pivot.transform, false);
                club.transform.localPosition = Vector3.zero;
            }
            // The −25° back-lean per side is the start angle that the swing lerps from.
            pivot.transform.localRotation = Quaternion.Euler(0f, 0f, side * -25f);
            return pivot.transform;
        }

        // Straddlers: a giant planted across the road. It slides in from the side or, with the
        // ambusher flag, rises up out of the ground; the outer lanes are blocked and the center
        // lane is passed by sliding under its legs.
        private void SpawnStraddleTroll(float z, BiomeRuntime b, (GameObject, string) giant,
            bool rise)
        {
            GameObject prefab = giant.Item1;
            string glabel = giant.Item2;
            GameObject host = new GameObject("StraddleTroll");
            host.layer = m_layer;
            host.transform.SetParent(m_stage, false);
            host.transform.localPosition = new Vector3(0f, RoadY(z), z);
            GameObject body = new GameObject("Body");
            body.layer = m_layer;
            body.transform.SetParent(host.transform, false);
            int side = UnityEngine.Random.value < 0.5f ? -1 : 1;
            // The body starts 5 below the road when rising, or StraddleStartX to the side when
            // sliding. UpdateSetPiece moves the body, not the host, back to zero.
            body.transform.localPosition = rise ? new Vector3(0f, -5f, 0f)
                : new Vector3(side * StraddleStartX, 0f, 0f);
            CreatureInfo info = CreatureInfo.Of(prefab);
            // A rising giant is a live creature at real scale; a sliding one is built with Fitted
            // from the prefab's picture instead.
            GameObject troll = rise ? Creature(prefab, Quaternion.Euler(0f, 180f, 0f), RealScale(info))
                : Fitted(Picture(prefab), Quaternion.Euler(0f, 180f, 0f),
                    new Vector3(8.2f, 1000f, 1000f), true);
            troll.transform.SetParent(body.transform, false);
            troll.transform.localPosition = Vector3.zero;
            Animator anim = troll.GetComponentInChildren<Animator>();
            if (anim != null) SetParam(anim, "onGround", true);
            CreatureAttack slam = info.PickMelee("slam");
            string crash = "The " + glabel + " stomped you in the " + b.Def.Name + "!";
            {
                // The host Thing in lane 0 carries the animator, the slam attack and Special.Drop
                // for UpdateSetPiece. Two bare lane Things follow: lane 2 as a Block and lane 1 as
                // High, so only a slide gets through.
                m_things.Add(new Thing { Go = host, Kind = Kind.Block, Lane = 0, Z = z,
                    HalfLength = 0.9f, Label = glabel, CrashText = crash, Heavy = true,
                    Special = Special.Drop, Moving = body.transform, Side = side, Anim = anim,
                    Attack = slam, Info = info, Rise = rise });
                foreach ((int lane, Kind kind, string laneCrash)
                    in new[] { (2, Kind.Block, crash), (1, Kind.High, "You didn't slide under the " + glabel + "'s legs!") })
                {
                    GameObject r = new GameObject("TrollLane");
                    r.transform.SetParent(m_stage, false);
                    // The lane Things have no mesh and are placed at y 0, unlike the host, which
                    // sits at RoadY.
                    r.transform.localPosition = new Vector3(LaneX(lane), 0f, z);
                    m_things.Add(new Thing { Go = r, Kind = kind, Lane = lane, Z = z,
                        HalfLength = 0.9f, Label = glabel, CrashText = laneCrash, Heavy = true });
                }
            }
        }

        // The scripted giants: lane markers warn ahead, then the swing sweeps its lanes, or the
        // straddler slides in (or rises) and lands.
        private void UpdateSetPiece(Thing t, float dt)
        {
            // ahead stays positive while the set piece is still in front of the player's m_z.
            float ahead = t.Z - m_z;
            bool swing = t.Special == Special.Swing;
            // Markers are removed once the player is 3 units past.
            if (ahead < -3f && t.Markers.Count > 0) ClearMarkers(t);
            bool canned = swing && t.Moving == null;
            // cannedDelay is the attack clip's impact delay from AnimTiming; it sets both the
            // trigger distance and the swing duration.
            float cannedDelay = canned
                ? AnimTiming.Delay(t.Anim, t.Attack?.Animation ?? "", 1.3f) : 0f;
            if (!t.Triggered)
            {
                // Trigger distance scales with speed. At speed 10: straddle 12.5, canned swing
                // with delay 1.3 → 18.5, club swing 7.5.
                float reach = !swing ? m_speed * 0.95f + 3f
                    : canned ? m_speed * (cannedDelay + 0.3f) + 2.5f
                    : m_speed * 0.5f + 2.5f;
                // Markers appear once, with extra lead beyond reach: swing adds speed*1.3+4 (club
                // at speed 10: 7.5+17 = 24.5), and straddle adds speed*0.6+2 (12.5+8 = 20.5).
                if (t.Markers.Count == 0 && ahead < reach + (swing ? m_speed * 1.3f + 4f
                    : m_speed * 0.6f + 2f))
                {
                    if (swing)
                    {
                        t.Markers.Add(MakeMarker(t.Lane, t.Z, 2.6f, m_markerMaterial));
                        if (t.Partner != null)
                            t.Markers.Add(MakeMarker(t.Partner.Lane, t.Z, 2.6f, m_markerMaterial));
                    }
                    else
                    {
                        // The straddler's outer lanes are marked as blocked, and the center lane
                        // gets the slide material.
                        t.Markers.Add(MakeMarker(0, t.Z, 2.6f, m_markerMaterial));
                        t.Markers.Add(MakeMarker(2, t.Z, 2.6f, m_markerMaterial));
                        t.Markers.Add(MakeMarker(1, t.Z, 2.6f, SlideMaterial));
                    }
                }
                // Nothing moves until the set piece is in reach; Triggered keeps this block from
                // running twice.
                if (ahead > reach) return;
                t.Triggered = true;
                if (canned && t.Anim != null && t.Attack != null)
                {
                    t.FireIn = cannedDelay;                // its own animation times the impact
                    TriggerAttack(t);
                }
                else if (t.Rise)
                {
                    // Sound order: the creature's wake sound, then its alert sound, then the
                    // generic hit sound.
                    string wakeSound = t.Info?.WakeSound is { Length: > 0 } w
                        ? w : (t.Info?.AlertSound ?? "");
                    m_audio.Play(wakeSound.Length > 0 ? wakeSound : "sfx_troll_attack_hit");
                    m_shake = Mathf.Max(m_shake, 0.3f);
                }
                else m_audio.Play(swing ? "sfx_club_swing" : "sfx_troll_footstep");
            }
            if (t.Progress >= 1f) return;
            // Durations: straddle 0.5 s, club swing 0.22 s, canned swing twice the delay (at least
            // 0.4 s).
            float duration =
                  !swing ? 0.5f
                : canned ? 2f * Mathf.Max(0.2f, cannedDelay)
                : 0.22f;
            t.Progress = Mathf.Min(1f, t.Progress + dt / duration);
            float e = t.Progress * t.Progress;                  // accelerating swing
            if (swing)
            {
                if (t.Moving != null)
                    t.Moving.localRotation = Quaternion.Euler(0f, 0f,
                        t.Side * Mathf.Lerp(-25f, 128f, e));    // from the gentle back-lean to trackside
                // For a canned swing, collision opens once, when the FireIn countdown crosses
                // zero. The hit volume is 1.1−|ahead|/30, e.g. 0.9 at 6 units and zero at 33.
                if (canned)
                {
                    if (t.FireIn >= 0f)
                    {
                        t.FireIn -= dt;
                        if (t.FireIn < 0f)
                        {
                            t.Collidable = true;
                            if (t.Partner != null) t.Partner.Collidable = true;
                            m_audio.Play("sfx_troll_attack_hit",
                                Mathf.Clamp01(1.1f - Mathf.Abs(ahead) / 30f));
                        }
                    }
                }
                else if (t.Progress >= 0.5f)
                {                                               // mid-swing: the club is at the lane
                    // At progress 0.5, e is 0.25, which puts the club at about 13° of its
                    // −25°→128° arc.
                    t.Collidable = true;
                    if (t.Partner != null) t.Partner.Collidable = true;
                }
            }
            else if (t.Moving != null && t.Rise)                // rising up out of the ground
            {
                // Height goes from −5 to 0 plus a 0.6·sin bump that peaks near halfway and ends
                // exactly at 0.
                float u = t.Progress;
                t.Moving.localPosition = new Vector3(0f,
                    Mathf.Lerp(-5f, 0f, u) + 0.6f * Mathf.Sin(u * Mathf.PI), 0f);
            }
            else if (t.Moving != null)
            {
                float u = t.Progress;                           // sliding in from the side
                // x runs from side*StraddleStartX to 0 along a 5-unit hop arc that peaks at u =
                // 0.5.
                t.Moving.localPosition = new Vector3(
                    t.Side * StraddleStartX * (1f - u), 5f * Mathf.Sin(u * Mathf.PI), 0f);
            }
            // This runs on the frame progress reaches 1; the next frame returns early at the
            // Progress check, so the hit sound plays once.
            if (t.Progress >= 1f)
            {
                m_audio.Play("sfx_troll_attack_hit");
                // on landing the straddler plays its own attack; a risen one also swishes
                if (!swing && t.Anim != null && t.Attack != null) TriggerAttack(t, t.Rise);
            }
        }

        // Places one creature in a lane, picks its attack and gait, and registers it.
        private Thing SpawnCreature(SpawnEntry entry, int lane, float z,
            Kind kind, float baseY, int biomeIndex, string role = "")
        {
            GameObject prefab = entry.Prefab;
            string label = entry.Label;
            CreatureInfo info = CreatureInfo.Of(prefab);
            Schema sc = Schemas.For(prefab);
            // shape is one of the listed tags chosen by the schema, or empty when there is no
            // schema.
            string shape = sc?.PickOf("sweep", "gas2", "gas3", "smash", "slams", "lob", "fire", "tar",
                "bomb", "tickdrop", "shooter", "flyshooter") ?? "";
            // Only Blocks smash: a schema with smash gives 1, slams gives 3, and without a schema
            // SmashCount decides.
            int smashes = kind == Kind.Block
                ? sc != null ? (shape == "smash" ? 1 : shape == "slams" ? 3 : 0) : SmashCount(prefab) : 0;
            // "sideline": shoots whenever it can, whatever the player's ranged preference.
            // everything else needs the preference on
            bool ranged = role == "sideline" ? info.Ranged.Count > 0
                : sc != null
                    ? ((shape == "shooter" && UnityEngine.Random.value < 0.6f) || shape == "flyshooter") && Plugin.RangedAttacks.Value
                    : info.Ranged.Count > 0 && Plugin.RangedAttacks.Value
                        && (info.Melee.Count == 0 || UnityEngine.Random.value < 0.6f);
            // Attack priority: smash pick, then ranged, then the lobbed shapes (ranged first, else
            // melee), else melee. A schema creature with no melee falls back to ranged.
            CreatureAttack attack = smashes > 0 && info.Melee.Count > 0 ? PickSmash(info)
                : ranged && info.Ranged.Count > 0 ? info.PickRanged()
                : shape == "lob" || shape == "fire" || shape == "tar" || shape == "bomb"
                    ? info.PickRanged() ?? info.PickMelee()
                    : info.PickMelee() ?? (sc != null && info.Melee.Count == 0 ? info.PickRanged() : null);
            // A missing or ranged attack cannot smash.
            if (attack == null || attack.Ranged) smashes = 0;
            bool swoop = kind == Kind.High && (SpawnTables.Contains(Plugin.Swoopers.Value, prefab)
                || (prefab.name == "Ghost" && InCrypt(z)));
            bool ambusher = kind == Kind.Block && SpawnTables.Contains(Plugin.Ambushers.Value, prefab);
            float scale = RealScale(info);
            GameObject creature = Creature(prefab, Quaternion.Euler(0f, 180f, 0f), scale);
            float x = LaneX(lane);
            float by = baseY;
            int side = UnityEngine.Random.value < 0.5f ? -1 : 1;
            // Swoopers start off to one side at DropHeight, free in x and non-collidable.
            if (swoop) { x = side * StraddleStartX; by = DropHeight; }
            creature.transform.localPosition = new Vector3(x, RoadY(z) + by, z);
            Animator anim = creature.GetComponentInChildren<Animator>();
            if (attack != null) Arm(creature, info, attack, anim);
            // Vertical clearance: prefer the over-jump for anything roughly <75% of your height.
            float height;
            Bounds mb;
            // Height is info height × scale when above 0.3, else the mesh bounds, else 2.
            height = info.Height > 0.3f ? info.Height * scale
                : (Pictures.MeshBounds(creature, out mb) ? mb.size.y : 2f);
            // Example: JumpHeight 2.4 gives a threshold of 1.8, so a creature 1.2 tall gets
            // ClearHeight 1.02; taller ones get 0.
            float clearHeight = kind == Kind.Block && height < Plugin.JumpHeight.Value * 0.75f
                ? height * 0.85f : 0f;
            bool aerial = attack?.Ranged == true;
            // Gait. Tall creatures (or the schema's "stomper") always advance; the rest
            // sometimes walk or run, shooters sometimes creep.
            bool stomper = sc != null ? sc.Has("stomper") : !aerial && (height > 3f);
            // A hurdle is capped at 0.6 of jump height, even for tall creatures.
            if (sc != null && sc.Has("hurdle") && kind == Kind.Block)
                clearHeight = Mathf.Min(height * 0.85f, Plugin.JumpHeight.Value * 0.6f);
            // a given role outranks the schema's gait, which outranks the heuristics
            string gait = role.Length > 0 ? role : (sc?.PickOf("charger", "waiter", "switcher") ?? "");
            float moveSpeed = 0f;
            float pace = 0f;
            switch (gait)
            {
                case "charger":
                case "switcher":
                    // Fast creatures move at 60% of run speed; others at 75% of max(0.8·run,
                    // walk). Pace keeps the top speed.
                    float topSpeed = info.Fast ? info.RunSpeed : Mathf.Max(info.RunSpeed * 0.8f, info.WalkSpeed);
                    moveSpeed = topSpeed * (info.Fast ? 0.6f : 0.75f); pace = topSpeed; break;
                case "waiter":
                case "still":
                    break;                                     // stays put
                default:
                    // Without a set gait, stompers always walk; other grounded creatures walk 70%
                    // (fast) or 45% of the time. Aerial shooters creep at half walk speed 30% of
                    // the time.
                    if (stomper || (!aerial && UnityEngine.Random.value < (info.Fast ? 0.7f : 0.45f)))
                    {
                        pace = info.Fast ? info.RunSpeed : stomper ? Mathf.Max(info.RunSpeed, info.WalkSpeed) : info.WalkSpeed;
                        moveSpeed = pace * (info.Fast ? 0.6f : 0.8f);
                    }
                    else if (aerial && UnityEngine.Random.value < 0.3f)
                    {
                        pace = info.WalkSpeed; moveSpeed = pace * 0.5f;
                    }
                    break;
            }
            // Biome factor: bi 0 → 0.5, bi 3 → 0.86, bi 6 and up → 1.2. The product is capped at 9
            // before stars are applied.
            moveSpeed = Mathf.Min(moveSpeed * Mathf.Clamp(0.5f + 0.12f * biomeIndex, 0.5f, 1.2f)  // compound steadily
                * Plugin.MonsterMove.Value * Plugin.FoeScale, 9f);
            if (anim != null)
            {
                SetParam(anim, "forward_speed", 0f);
                if (!info.Flying) SetParam(anim, "onGround", true);
                if (ambusher) SetParam(anim, "sleeping", true);
                // HashSet.Add returns false for prefabs already seen, so each prefab's parameter
                // list is logged once.
                if (Plugin.DebugLog.Value && m_loggedTriggers.Add(prefab))
                {
                    var names = new List<string>();
                    foreach (var pAnim in anim.parameters) names.Add($"{pAnim.name}:{pAnim.type}");
                    Plugin.Log.LogInfo($"{prefab.name} animator parameters: {string.Join(", ", names)}");
                }
            }
            // Pace is zeroed when moveSpeed is 0.1 or less. Move holds sweep or gas only for
            // schema creatures that don't smash, or "slams" for slammers.
            var thingCreature = new Thing { Go = creature, Kind = kind, Lane = lane, Z = z,
                BaseY = by,
                HalfLength = kind == Kind.Block ? 0.9f : 0.8f, MoveSpeed = moveSpeed, Pace = moveSpeed > 0.1f ? pace : 0f,
                Label = label, Anim = anim, Attack = attack, Info = info, ClearHeight = clearHeight,
                Cooldown = UnityEngine.Random.Range(0f, 0.8f), Height = height, Swoop = swoop,
                Sleeping = ambusher, Stomper = stomper, Smashes = smashes, FreeX = swoop, X = x,
                TargetX = x, Side = side, Collidable = !swoop, Schema = sc,
                Move = sc != null && smashes == 0 && (shape == "sweep" || shape == "gas2" || shape == "gas3") ? shape : (shape == "slams" ? "slams" : ""),
                Ranged = shape == "lob" || shape == "fire" || shape == "tar" || shape == "bomb" || shape == "tickdrop" ? shape : "",
                Switcher = gait == "switcher" };
            // switchers roam between lanes
            if (thingCreature.Switcher)
            {
                thingCreature.FreeX = true;
                thingCreature.SwitchTimer = UnityEngine.Random.Range(0.4f, 1.2f);
            }
            m_things.Add(thingCreature);
            // later laps give creatures stars and, with them, extra traits
            int lap = StarsAt(z);
            // Stars come from the lap count; StarTraits can raise MoveSpeed beyond the cap of 9
            // above.
            int stars = MixStars(lap);
            ApplyStars(thingCreature, stars);
            StarTraits(thingCreature, lap, stars, gait, prefab.name);
            return thingCreature;
        }

        // Most creatures get the lap's full star count, some one or two fewer.
        private static int MixStars(int lap)
        {
            // For lap 3: 55% get 3 stars, 30% get 2, 15% get 1. For lap 1 the lowest case clamps
            // to 0.
            if (lap <= 0) return 0;
            float r = UnityEngine.Random.value;
            if (r < 0.55f) return lap;           // ranked as they're met
            return r < 0.85f ? lap - 1 : Mathf.Max(0, lap - 2);  // …and some keep their old ways
        }

        // Star-earned traits for grounded blockers with a schema: lane switching, and from two
        // stars on faster attacks and movement.
        private void StarTraits(Thing t, int lap, int stars, string gait, string prefab)
        {
            if (t.Swoop || t.Info == null || t.Info.Flying || t.Kind != Kind.Block || t.Schema == null) return;
            bool ranged = t.Attack != null && t.Attack.Ranged;
            // On lap 1 and up, an unstarred melee Greydwarf becomes a switcher. Otherwise starred
            // non-chargers switch with chance 0.25+0.15·stars (1 → 0.4, 2 → 0.55) and are flagged
            // Meander.
            if (lap >= 1 && stars == 0 && !t.Switcher && !ranged && prefab == "Greydwarf")
            {
                t.Switcher = true;
                t.FreeX = true;
                t.SwitchTimer = UnityEngine.Random.Range(0.2f, 0.8f);
            }
            else if (stars >= 1 && !t.Switcher && gait != "charger"
                && UnityEngine.Random.value < 0.25f + 0.15f * stars)
            {
                t.Switcher = true;
                t.Meander = true;
                t.FreeX = true;
                t.SwitchTimer = UnityEngine.Random.Range(0.6f, 1.6f);
            }
            // two stars and up: faster attacks and movement
            if (stars >= 2)
            {
                // Stars 2 → Haste 1.15 and speed ×1.1; stars 3 → Haste 1.3 and ×1.2.
                t.Haste = 1f + 0.15f * (stars - 1);
                t.MoveSpeed *= 1f + 0.1f * (stars - 1);
            }
        }

        /// <summary>
        /// Sets the animator state parameters and attaches the attack's prop to the hand, returning
        /// whether a prop was attached. The parameters are set even when it returns false.
        /// </summary>
        private bool Arm(GameObject wrapper, CreatureInfo info, CreatureAttack attack, Animator anim)
        {
            if (anim != null)
            {
                SetParam(anim, "statef", (float)attack.AnimationState);
                SetParam(anim, "statei", attack.AnimationState);
            }
            // Fails when there is no prop, no hand bone name for the side used, or the wrapper has
            // no children.
            if (attack.Attach == null || string.IsNullOrEmpty(attack.LeftHand ? info.LeftHand : info.RightHand)
                || wrapper.transform.childCount == 0) return false;
            Transform humanoid = wrapper.transform.GetChild(0);
            // The hand is looked up by name under the wrapper's first child, using Transform.Find.
            Transform hand = humanoid.Find(attack.LeftHand ? info.LeftHand : info.RightHand);
            if (hand == null) return false;
            GameObject prop = UnityEngine.Object.Instantiate(Picture(attack.Attach), hand, false);
            prop.transform.localPosition = Vector3.zero;
            prop.transform.localRotation = Quaternion.identity;
            // The prop's world size is AttachScale × the wrapper's x scale. Dividing by the hand's
            // lossyScale turns that into local scale, and the 0.0001 floor avoids dividing by
            // zero.
            Vector3 want = attack.AttachScale * wrapper.transform.localScale.x;
            Vector3 hs = hand.lossyScale;
            prop.transform.localScale = new Vector3(want.x / Mathf.Max(0.0001f, Mathf.Abs(hs.x)),
                want.y / Mathf.Max(0.0001f, Mathf.Abs(hs.y)),
                want.z / Mathf.Max(0.0001f, Mathf.Abs(hs.z)));
            return true;
        }

        // Plays the creature's attack animation; a pending impact timer follows the clip's timing.
        private void TriggerAttack(Thing t, bool sound = true)
        {
            if (t.Anim != null && t.Attack != null)
                TriggerWatched(t.Anim, t.Attack.Animation, left =>
                {
                    // FireIn is only rewritten while an impact is still pending, so an attack that
                    // already fired or was never timed keeps its value.
                    if (t.FireIn > 0f) t.FireIn = left;
                });
            if (sound)
            {
                float near = Mathf.Abs(t.Z - m_z);              // the swish carries
                // Falls back to the club swing sound when the attack has none of its own.
                string swing = t.Attack?.Sound is { Length: > 0 } s ? s : "sfx_club_swing";
                // Volume drops with distance along the road, reaching zero at 48 m.
                m_audio.Play(swing, Mathf.Clamp01(1.2f - near / 40f));
            }
        }
    }
}
