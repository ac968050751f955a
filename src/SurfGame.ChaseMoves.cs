/*
 * Runs the boss chase room. UpdateChaseBoss runs every frame: it places the boss, lets an active
 * dash take over, updates queued strikes, counts down the extra lanes and, once the intro is over,
 * fires a scripted move on the attack timer and drops a hit item on the hit timer. ChaseMove turns
 * a move name into telegraphed lane strikes, obstacle rows, shots, minions, a dash or a lane fork.
 * Strikes land through LandStrike, leaving short effects or lasting hazards that FollowHazards
 * keeps beside the player until ClearStrike removes them. State is shared through m_chaseStrikes,
 * m_things, m_vines, m_dash and the lane range, and moves that last longer push m_bossAttackTimer
 * up with Max so the next move waits.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>Land one telegraphed strike: draw what the boss did, and leave a hazard behind if it stays active.</summary>
        void LandStrike(ChaseStrike s, BossDef def)
        {
            s.Landed = true;
            // Clearing the reference after destroying the ball keeps ClearStrike's null check from
            // destroying it again.
            if (s.Ball != null)
            {
                GameObject.Destroy(s.Ball);
                s.Ball = null;
            }
            // Only strikes whose Active time exceeds half a second leave hazards. Short strikes
            // drop their outlines at once, while lasting ones keep them for FollowHazards to move
            // along with the hazards.
            bool lasting = s.Active > 0.5f;
            if (!lasting)
            {
                foreach (GameObject go in s.Markers)
                    if (go != null) GameObject.Destroy(go);
                s.Markers.Clear();
            }
            // Max only raises the shake, so a stronger shake already running is kept.
            m_shake = Mathf.Max(m_shake, 0.25f);
            // FindFx is called only when StrikeFx holds a name; otherwise there is no shared
            // damage effect.
            GameObject damageFx = def.StrikeFx.Length > 0 ? FindFx(def.StrikeFx) : null;
            // Distinct gives a lane listed twice only one effect. For example, a grab built as {2,
            // 2} plays once in lane 2.
            foreach (int lane in Distinct(s.Lanes))
            {
                Vector3 lanePos = new Vector3(LaneX(lane), RoadY(m_z), m_z);
                bool effectPlayed = false;
                // A storm strike, or else the boss's shared strike effect, counts as the lane's
                // effect. The attack's first Impact prefab is still added on top of it, and its
                // first Effects prefab (raised half a unit) plays only if nothing has played yet.
                // A foreach that breaks at once takes just the first element and does nothing on
                // an empty list.
                if (def.Storm)
                {
                    StormStrike(def, lanePos, true);
                    effectPlayed = true;
                }
                else if (damageFx != null)
                {
                    PlayFx(damageFx, lanePos, Quaternion.identity, 3f);
                    effectPlayed = true;
                }
                if (s.Attack != null)
                {
                    foreach (GameObject prefab in s.Attack.Impact)
                    {
                        PlayFx(prefab, lanePos, Quaternion.identity, 3f);
                        effectPlayed = true;
                        break;
                    }
                    if (!effectPlayed)
                    {
                        foreach (GameObject effect in s.Attack.Effects)
                        {
                            PlayFx(effect, lanePos + Vector3.up * 0.5f, Quaternion.identity, 3f);
                            effectPlayed = true;
                            break;
                        }
                    }
                }
                // SpawnVine returns false when no vine prefab is found, so only a vine that really
                // appeared counts as an effect. The vine lives at least 0.9 s; an Active of 2.2
                // gives 2.6.
                if (def.Vines.Length > 0 && (s.Look == "strike" || s.Look == "vines" || s.Look == "wall"))
                    effectPlayed |= SpawnVine(def, LaneX(lane), m_z, Mathf.Max(0.9f, s.Active + 0.4f));

                // This fallback block appears when nothing else played. Gas always gets a cloud
                // here, even if other effects played.
                if (!effectPlayed || s.Look == "gas")
                {
                    GameObject block = s.Look == "gas" ? MakeCloud(lane, m_z)
                                                       : GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    if (s.Look != "gas")
                    {
                        // The cylinder's collider is removed so it is only a visual on the stage
                        // layer, tinted with the boss colour.
                        UnityEngine.Object.Destroy(block.GetComponent<Collider>());
                        block.layer = m_layer;
                        block.transform.SetParent(m_stage, false);
                        block.transform.localScale = new Vector3(2.08f, 1.6f, 2.08f);
                        block.transform.localPosition = lanePos + Vector3.up * 1.6f;
                        block.GetComponent<UnityEngine.Renderer>().sharedMaterial = TintMaterial(def.Tint);
                    }
                    // The flash goes after 0.4 s on lasting strikes, where the hazard takes over,
                    // and after 0.6 s otherwise.
                    GameObject.Destroy(block, lasting ? 0.4f : 0.6f);
                }
            }
            // A boss-wide StrikeSfx replaces the attack's own sound.
            if (def.StrikeSfx.Length > 0) m_audio.Play(def.StrikeSfx);
            else AttackSound(s.Attack, true);
            // Hazards are added in the same order Distinct yields the lanes, because FollowHazards
            // matches them to lanes by index.
            if (lasting)
            {
                foreach (int lane in Distinct(s.Lanes))
                {
                    GameObject hazard;
                    // The gas hazard is the cloud stretched to 9 units deep. Vine walls get an
                    // empty "Roots" object, since the vines are the visual. Any other look gets a
                    // 9-long tinted cube, only 1.1 tall for breath.
                    if (s.Look == "gas")
                    {
                        hazard = MakeCloud(lane, m_z);
                        Vector3 sc = hazard.transform.localScale;
                        hazard.transform.localScale = new Vector3(sc.x, sc.y, 9f);
                    }
                    else if (def.Vines.Length > 0 && (s.Look == "wall" || s.Look == "vines"))
                    {
                        hazard = new GameObject("Roots");
                        hazard.transform.SetParent(m_stage, false);
                    }
                    else
                    {
                        hazard = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        UnityEngine.Object.Destroy(hazard.GetComponent<Collider>());
                        hazard.layer = m_layer;
                        hazard.transform.SetParent(m_stage, false);
                        hazard.transform.localScale = new Vector3(2.34f,
                                                                s.Look == "breath" ? 1.1f : 2.2f, 9f);
                        Renderer r = hazard.GetComponent<Renderer>();
                        r.sharedMaterial = TintMaterial(def.Tint);
                        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    }
                    s.Hazards.Add(hazard);
                }
            }
        }

        /// <summary>Keep a landed strike's hazards and outlines on their lanes beside the player, and its trail effects going.</summary>
        void FollowHazards(ChaseStrike s, BossDef def, float dt)
        {
            // index walks Hazards and Markers in step with the distinct lanes. Missing or
            // destroyed entries are skipped rather than shifting the match.
            int index = 0;
            foreach (int lane in Distinct(s.Lanes))
            {
                if (index < s.Hazards.Count && s.Hazards[index] != null)
                {
                    GameObject hazard = s.Hazards[index];
                    // Clouds found by the name "GasCloud" sit 0.9 up. Other hazards rise by half
                    // their height so they rest on the road: a 2.2-tall cube rises 1.1. Centred
                    // 2.5 behind the player, a 9-long cube spans from 7 behind to 2 ahead.
                    float rise = hazard.name == "GasCloud" ? 0.9f : hazard.transform.localScale.y * 0.5f;
                    hazard.transform.localPosition = new Vector3(LaneX(lane),
                                                               RoadY(m_z) + rise, m_z - 2.5f);
                }
                if (index < s.Markers.Count && s.Markers[index] != null)
                {
                    PlaceMarker(s.Markers[index], lane, m_z);
                    s.Markers[index].SetActive(true);
                }
                index++;
            }
            // The trail re-emits every 0.45 s for bosses with vines and every 0.3 s otherwise;
            // frames in between return here.
            s.Trail -= dt;
            if (s.Trail > 0f) return;
            s.Trail = def.Vines.Length > 0 ? 0.45f : 0.3f;
            GameObject drip = null;
            if (s.Attack != null)
            {
                // The trail effect is the attack's first Effects prefab, falling back to its first
                // Impact prefab.
                foreach (GameObject e in s.Attack.Effects) { drip = e; break; }
                if (drip == null) foreach (GameObject e in s.Attack.Impact) { drip = e; break; }
            }
            foreach (int lane in Distinct(s.Lanes))
            {
                // Vine walls sprout vines 1.5 ahead with up to 0.4 of sideways jitter. Other looks
                // drop the trail effect 1 unit behind at 0.3 height, and gas gets neither.
                if (def.Vines.Length > 0 && (s.Look == "wall" || s.Look == "vines"))
                    SpawnVine(def, LaneX(lane) + UnityEngine.Random.Range(-0.4f, 0.4f),
                              m_z + 1.5f, 1.6f);
                else if (drip != null && s.Look != "gas")
                    PlayFx(drip, new Vector3(LaneX(lane), RoadY(m_z) + 0.3f, m_z - 1f),
                           Quaternion.identity, 1.6f);
            }
            // The vines look also adds smaller vines (size 0.6) at x = (lane − 0.5) × LaneWidth
            // for each lane from m_minLane up to m_maxLane − 1. With lanes −1..3 open, that is
            // four spots from −1.5 to 1.5 lane widths; with lanes 0..2, it is two spots at ±0.5.
            if (s.Look == "vines")
            {
                for (int lane = m_minLane; lane < m_maxLane; lane++)
                    SpawnVine(def, (lane - 0.5f) * LaneWidth, m_z + 1.5f + UnityEngine.Random.Range(-1f, 1f), 1.6f, 0.6f);
            }
        }

        /// <summary>Clear a spent strike's outlines and hazard ahead of the player, whether it landed or ran off.</summary>
        void ClearStrike(ChaseStrike s)
        {
            // Markers, Hazards and Ball are each checked for null, so this also works on a strike
            // that never landed; emptying the lists makes a later call a no-op for them.
            foreach (GameObject go in s.Markers) if (go != null) GameObject.Destroy(go);
            foreach (GameObject go in s.Hazards) if (go != null) GameObject.Destroy(go);
            if (s.Ball != null) GameObject.Destroy(s.Ball);
            s.Markers.Clear();
            s.Hazards.Clear();
        }

        /// <summary>
        /// The boss vanishes from your path: its telegraphed strikes are erased and its projectile obstacles riding
        /// ahead poof away, so the chase has a few free moments instead of crowding you again.
        /// </summary>
        void ClearBossAttacks()
        {
            // Without an active boss there is nothing of its to clear.
            if (m_boss == null) return;
            foreach (ChaseStrike s in m_chaseStrikes) ClearStrike(s);
            m_chaseStrikes.Clear();
            // With no boss thing, the label falls back to the boss name, so both tests below
            // compare against the same string.
            string bossName = m_boss.Name, bossLabel = m_bossThing?.Label ?? bossName;
            // The loop runs backwards so RemoveAt does not skip the next entry.
            for (int i = m_things.Count - 1; i >= 0; i--)
            {
                Thing thing = m_things[i];
                if (ReferenceEquals(thing, m_bossThing)) continue;
                // The boss itself, pickups, hit items, coins, scenery and ground are always kept.
                if (thing.Kind == Kind.Item || thing.Kind == Kind.BossHit || thing.Kind == Kind.Coin || thing.Kind == Kind.Scenery || thing.Kind == Kind.Ground) continue;
                // A thing is removed if it carries the boss name or label, or if it has Info and
                // lies ahead of 2 units behind the player. With m_z at 100, an unlabelled thing
                // with Info at 98.5 is removed, but one at 97 stays.
                if (thing.Label != bossName && thing.Label != bossLabel && !(thing.Z > m_z - 2f && thing.Info != null)) continue;
                if (thing.Go != null) { PlayPoof(thing); GameObject.Destroy(thing.Go); }
                m_things.RemoveAt(i);
            }
            // Dropping m_dash stops UpdateDash from owning the boss position. The attack timer
            // then gives at least 1.6 s of quiet.
            m_dash = null;
            m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, 1.6f);
            m_audio.Play("sfx_dodge|sfx_raven_flap", 0.5f, 0.9f);
        }

        /// <summary>A quiet puff where a despawning attack vanishes.</summary>
        void PlayPoof(Thing t)
        {
            GameObject fx = FindFx("vfx_ghost_death|vfx_odin_despawn|vfx_spawn_small");
            // t.Go must exist here; the only caller checks it first.
            if (fx != null) PlayFx(fx, t.Go.transform.localPosition + Vector3.up * 0.6f, Quaternion.identity, 2f);
        }

        /// <summary>Clear the chase's queued strike outlines and raised vines, and close the extra lanes.</summary>
        void ClearChase()
        {
            // Unlike ClearBossAttacks, this leaves m_things alone but also removes every vine and
            // closes the extra lanes without the push sound.
            foreach (ChaseStrike s in m_chaseStrikes) ClearStrike(s);
            m_chaseStrikes.Clear();
            foreach (Vine v in m_vines)
                if (v.Go != null) GameObject.Destroy(v.Go);
            m_vines.Clear();
            CloseExtraLanes(false);
        }

        /// <summary>Raise a vine from under the road: it grows out of the ground and sinks back once its life is spent.</summary>
        bool SpawnVine(BossDef def, float x, float z, float life, float size = 1f)
        {
            // Returns false when the boss names no vine prefab or none is found; callers use the
            // result to know whether something appeared.
            GameObject vine = def.Vines.Length > 0 ? Pictures.Prefab(def.Vines) : null;
            if (vine == null) return false;
            CreatureInfo info = CreatureInfo.Of(vine);
            // The vine is scaled to about 2.6 × size tall: a height of 1.3 at size 1 gives 2.0,
            // clamped to 0.2–3. A height of 0.3 or less is treated as unknown, and size is used
            // directly.
            float scale = info.Height > 0.3f ? Mathf.Clamp(2.6f * size / info.Height, 0.2f, 3f) : size;
            GameObject go = Creature(vine, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f), scale);
            // depth is how far the vine starts below the road, at least 1.5. A height of 1.3 at
            // scale 2 gives 2.6, and an unknown height assumes 2.6 × scale.
            float depth = Mathf.Max(1.5f, (info.Height > 0.3f ? info.Height : 2.6f) * scale);
            go.transform.localPosition = new Vector3(x, RoadY(z) - depth, z);
            Animator anim = go.GetComponentInChildren<Animator>();
            // A random melee animation plays when the creature has an Animator and melee attacks.
            if (anim != null && info.Melee.Count > 0)
                SetTrigger(anim, info.Melee[UnityEngine.Random.Range(0, info.Melee.Count)].Animation);
            m_vines.Add(new Vine { Go = go, Z = z, Life = life, Depth = depth });
            return true;
        }

        /// <summary>Grow the vines out of the road and sink them away once spent.</summary>
        void UpdateVines(float dt)
        {
            for (int i = m_vines.Count - 1; i >= 0; i--)
            {
                Vine v = m_vines[i];
                if (v.Go == null) { m_vines.RemoveAt(i); continue; }
                v.Age += dt;
                // The vine grows over 0.22 s and sinks over 0.45 s once Age passes Life. The cubic
                // ease-out rises fast: at Age 0.11, grow is 0.5 and rise is 1 − 0.125 = 0.875.
                float grow = Mathf.Clamp01(v.Age / 0.22f);
                float die = Mathf.Clamp01((v.Age - v.Life) / 0.45f);
                float rise = (1f - Mathf.Pow(1f - grow, 3f)) * (1f - die);
                Vector3 p = v.Go.transform.localPosition;
                v.Go.transform.localPosition = new Vector3(p.x, RoadY(v.Z) - v.Depth * (1f - rise), v.Z);
                // A vine is removed once fully sunk, or once it falls 60 units behind the player,
                // even mid-life.
                if (die >= 1f || v.Z < m_z - 60f)
                {
                    GameObject.Destroy(v.Go);
                    m_vines.RemoveAt(i);
                }
            }
        }

        /// <summary>The boss-chase room: the boss runs right behind you, attacks on a timer, and now and then
        /// drops a pickup to hit it with.</summary>
        void UpdateChaseBoss(float dt, BossDef def)
        {
            Thing boss = m_bossThing;
            // The intro fills at 0.8 per second, so it takes 1.25 s. Positioning runs meanwhile,
            // but moves wait for it to reach 1.
            m_bossIntro = Mathf.Min(1f, m_bossIntro + dt * 0.8f);

            float chaseDistance = ChaseDistance(def);
            // While UpdateDash returns true, it sets m_bossZ and the boss transform itself, so the
            // steps below skip those.
            bool dashing = UpdateDash(dt, def);
            if (!dashing)
            {
                // After a dash the boss falls back faster until it is near its set distance again.
                m_dashBack = m_bossOff > -chaseDistance + 0.5f ? m_dashBack : 0f;
                // The offset moves toward −chaseDistance at 4 per second, or 6 per second after a
                // dash. With a distance of 10, m_dashBack stays set at −9.4 (above −9.5) and is
                // cleared once the offset passes −9.5.
                m_bossOff = Mathf.MoveTowards(m_bossOff, -chaseDistance, dt * (m_dashBack > 0f ? 6f : 4f));
                m_bossZ = m_z + m_bossOff;
            }
            boss.Z = m_bossZ;
            // In side mode the boss holds ±6.8 by m_bossSide. After a dash it swings to 5.8 on the
            // side away from the player. Throwers weave on a sine wave, and others follow half the
            // player's x.
            float targetX = def.Mode == "side" ? m_bossSide * 6.8f
                            : m_dashBack > 0f ? (m_x > 0f ? -1f : 1f) * 5.8f
                            : (def.Throw ? Mathf.Sin(m_runTime * 0.9f) * LaneWidth * 1.05f : m_x * 0.5f);
            Vector3 cp = m_bossGo.transform.localPosition;
            float cx = Mathf.MoveTowards(cp.x, targetX, dt * (m_dashBack > 0f ? 8f : 5f));
            float cy = RoadY(m_bossZ) + def.Fly;
            if (!dashing) m_bossGo.transform.localPosition = new Vector3(cx, cy, m_bossZ);
            // Any turn, such as from a charge, is eased back to facing straight ahead at 360° per
            // second.
            m_bossGo.transform.localRotation = Quaternion.RotateTowards(m_bossGo.transform.localRotation, Quaternion.identity, 360f * dt);
            if (m_bossAnim != null) SetParam(m_bossAnim, "forward_speed", m_speed);

            UpdateChaseStrikes(dt, def);

            // When the extra-lane countdown runs out, the lanes close with push set, so a player
            // left on an extra lane hears the push.
            if (m_extraLanes > 0f)
            {
                m_extraLanes -= dt;
                if (m_extraLanes <= 0f) CloseExtraLanes(true);
            }

            if (m_bossIntro < 1f) return;

            // phase is the hit count capped at the last Moves index: with 3 moves and 5 hits,
            // phase is 2.
            int phase = Mathf.Clamp(m_bossHits, 0, def.Moves.Length - 1);
            int stars = m_bossSeg?.Stars ?? 0;

            m_bossAttackTimer -= dt;
            if (m_bossAttackTimer <= 0f)
            {
                ChaseMove(def, NextMove(def, phase));
                // The pause shrinks with stars. Phase 1 with 2 stars gives 1.95 / 1.36 ≈ 1.43 s.
                // Max keeps any longer wait the move set itself, such as a wall's.
                float pause = phase == 0 ? 2.4f : phase == 1 ? 1.95f : 1.55f;
                float next = pause / (1f + 0.18f * stars);
                m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, next);
                StarFollowUp(stars, next);
            }

            m_bossHitTimer -= dt;
            if (m_bossHitTimer <= 0f)
            {
                // Every 7 s a hit item drops in a random lane 0–2, 1.5 ahead of the boss.
                m_bossHitTimer = 7f;
                ChasePickup(def, UnityEngine.Random.Range(0, 3), m_bossZ + 1.5f, 4f);
            }
        }

        /// <summary>Drop a hit-at-boss item in a lane at the given depth, moving at the given speed relative to the road.</summary>
        void ChasePickup(BossDef def, int lane, float z, float relative)
        {
            GameObject item = ItemTemplate(def.HitItem);
            // No item is dropped when the boss's hit item has no template.
            if (item == null) return;
            Thing pickup = SpawnPickup(item, lane, z, Kind.BossHit);
            // BaseY records the spawn height. Speed is set relative to the road, and the pickup
            // lives 12 s.
            pickup.BaseY = pickup.Y;
            pickup.Speed = -(m_speed + relative);
            pickup.Life = 12f;
        }

        /// <summary>One scripted boss-chase move; an optional ':' suffix names the minion to call.</summary>
        void ChaseMove(BossDef def, string move)
        {

            // "minions:name" splits into the move "minions" and the minion "name". A colon at
            // index 0 is not split, and without a colon the minion stays empty.
            string minion = "";
            int colon = move.IndexOf(':');
            if (colon > 0) { minion = move.Substring(colon + 1); move = move.Substring(0, colon); }

            // Each strike below adds its own extra warning on top of this shared base.
            float warn = ChaseWarn();
            // An unknown move string matches no case and does nothing.
            switch (move)
            {

                case "strike1":
                    ChaseStrikeAt(def, new int[] { m_lane }, warn, 0.3f, "strike",
                                  "antler|punch|slam|stomp|attack", false);
                    break;
                case "strike2":
                    ChaseStrikeAt(def, new int[] { m_lane, NearLane(m_lane) }, warn + 0.1f, 0.3f, "strike",
                                  "antler|punch|slam|stomp|attack", false);
                    break;
                // One hazard across the entourage, leaving a gap lane.
                case "gap":
                    // Range(0, 3) yields 0, 1 or 2; the other two lanes are blocked, so keep = 1
                    // gives {0, 2}.
                    int keep = UnityEngine.Random.Range(0, 3);
                    List<int> block = new List<int>();
                    for (int i = 0; i < 3; i++) if (i != keep) block.Add(i);
                    ChaseStrikeAt(def, block.ToArray(), warn + 0.2f, 0.3f, "strike",
                                  "antler|punch|slam|stomp|attack", false);
                    break;
                // A telegraphed grab on the boss's side.
                case "grab":
                    // Lane 0 is used for a negative m_bossSide and lane 2 otherwise. With 40%
                    // chance the middle lane is added; otherwise the side is listed twice and
                    // lands once.
                    int side = m_bossSide < 0 ? 0 : 2;
                    ChaseStrikeAt(def, new int[] { side, UnityEngine.Random.value < 0.4f ? 1 : side }, warn, 0.3f, "strike",
                                  "grab|punch|attack", false);
                    break;
                // Lasting walls over your lane and one beside it.
                case "gaswall": case "wall": case "firewall":
                    // gaswall maps to gas and firewall to fire; wall keeps the wall look and uses
                    // summoning animations.
                    string look = move == "gaswall" ? "gas" : move == "firewall" ? "fire" : "wall";
                    ChaseStrikeAt(def, new int[] { m_lane, NearLane(m_lane) }, warn + 0.3f, 2.2f, look,
                                  move == "wall" ? "spawn|root|stomp" : "aoe|breath|nova|throw", false);
                    // The next move is held until the wall is over plus 0.4 s: with warn 1, that
                    // is 1 + 0.3 + 2.2 + 0.4 = 3.9 s.
                    m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, warn + 0.3f + 2.2f + 0.4f);
                    break;
                // A breath sweep over your lane and one other.
                case "sweep":
                    // From the middle lane the second lane is a random edge; from an edge it is
                    // the middle.
                    int other = m_lane == 1 ? (UnityEngine.Random.value < 0.5f ? 0 : 2) : 1;
                    ChaseStrikeAt(def, new int[] { m_lane, other }, warn, 1.6f, "breath",
                                  "breath|beam|nova|flame", false);
                    m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, warn + 1.6f + 0.4f);
                    break;
                // Volleys: a few thrown strikes, the first at your lane, the rest at random, staggered.
                case "meteors": case "blobs":
                    // Range(2, 4) gives 2 or 3 strikes, each warned 0.5 s later than the one
                    // before.
                    int volley = UnityEngine.Random.Range(2, 4);
                    for (int i = 0; i < volley; i++)
                        ChaseStrikeAt(def, new int[] { i == 0 ? m_lane : UnityEngine.Random.Range(0, 3) },
                                      warn + 0.5f * i, 0.3f, move == "blobs" ? "gas" : "fire",
                                      move == "blobs" ? "throw|aoe|punch" : "meteor|cast|spawn", true);
                    break;
                case "lob2":
                    ChaseStrikeAt(def, new int[] { m_lane, NearLane(m_lane) }, warn, 0.4f, "fire",
                                  "throw|meteor|cast|spit", true);
                    break;
                case "shot": case "shot2":
                    ChaseShots(def, move == "shot2" ? 2 : 1, warn);
                    break;
                case "stomp":
                    ChaseRow(def, "wave", "stomp|nova|slam");
                    break;
                case "jumprow":
                    ChaseRow(def, "low", "stomp|slam|breath");
                    break;
                case "slide":
                    ChaseRow(def, "high", "breath|beam|swing|attack");
                    break;
                case "beam":
                    ChaseRow(def, "mixed", "beam|nova|breath");
                    break;
                case "minions":
                    ChaseMinions(def, minion);
                    break;
                case "branches":
                    ChaseBranches(def);
                    break;
                case "dash":
                    ChaseDash(def);
                    break;
            }
        }

        /// <summary>The boss's ranged shots at your lane (and one beside it), flying from the boss to their lanes;
        /// without a ranged attack, a plain strike instead.</summary>
        void ChaseShots(BossDef def, int count, float warn)
        {
            CreatureAttack ranged = m_bossInfo?.PickRanged();
            // Shots need a ranged attack with a projectile and a visible boss; otherwise the same
            // lanes get a plain strike.
            if (ranged == null || ranged.Projectile == null || m_bossGo == null || m_bossHidden > 0f)
            {
                ChaseStrikeAt(def, count > 1 ? new int[] { m_lane, NearLane(m_lane) } : new int[] { m_lane }, warn, 0.3f, "strike",
                              "antler|attack", false);
                return;
            }
            ChaseAnimate(ranged);
            int[] lanes = count > 1 ? new int[] { m_lane, NearLane(m_lane) } : new int[] { m_lane };
            // Shots start 1.5 ahead of the boss. Travel time is the gap to the player over 10, at
            // least 0.5: a 12-unit gap gives 1.2 s. The shot is aimed along its sideways and
            // forward velocity.
            float z = m_bossZ + 1.5f;
            float fromX = m_bossGo.transform.localPosition.x;
            float travel = Mathf.Max(0.5f, (m_z - z) / 10f);
            foreach (int lane in lanes)
            {
                GameObject shot = MakeShotVisual(ranged);
                float x = LaneX(lane);
                shot.transform.localPosition = new Vector3(fromX, RoadY(z) + 1.1f, z);
                shot.transform.localRotation = Quaternion.LookRotation(new Vector3((x - fromX) / travel, 0f, m_speed + 10f));
                if (def.Storm) ChargeShot(def, shot);

                // Each shot is a High obstacle that drifts from the boss's x to its lane at
                // XSpeed, so it arrives in about the travel time.
                m_things.Add(new Thing { Go = shot, Kind = Kind.High, Lane = lane, Z = z, BaseY = 1.1f,
                                         HalfLength = 0.45f, Speed = -(m_speed + 10f), Label = def.Name,
                                         CrashText = def.Name + "'s shot hit you! (Slide under them, or change lane.)",
                                         FreeX = true, X = fromX, TargetX = x, XSpeed = Mathf.Abs(x - fromX) / travel,
                                         Life = 6f, Hint = "SLIDE!" });
            }
        }

        /// <summary>A row of obstacles across all three lanes, sent from just ahead of the boss. Stomp waves also shake the ground.</summary>
        void ChaseRow(BossDef def, string type, string attackKeys)
        {
            CreatureAttack move = BossAttackFor(attackKeys);
            ChaseAnimate(move);
            BiomeRuntime biome = m_biomes[BiomeAt(m_z)];
            // Rows move 8.5 faster than the road, plus 0.5 per boss hit up to two hits: 8.5, 9 or
            // 9.5.
            float speed = 8.5f + 0.5f * Mathf.Clamp(m_bossHits, 0, 2);
            float z = m_bossZ + 1.5f;
            if (type == "wave")
            {
                m_shake = Mathf.Max(m_shake, 0.3f);
                if (def.Storm && m_bossGo != null)
                    StormStrike(def, new Vector3(m_bossGo.transform.localPosition.x, RoadY(z), z), false);
            }
            for (int i = 0; i < 3; i++)
            {
                Thing row;
                // In a mixed row, each lane is high or low with even odds.
                if (type == "high" || (type == "mixed" && UnityEngine.Random.value < 0.5f)) row = BossHigh(biome, i, z, def);
                else if (type == "wave") row = BossWave(i, z, def, move);
                else row = BossLow(biome, i, z, def);
                // Speed and life are set on whichever obstacle the builder returned.
                row.Speed = -(m_speed + speed);
                row.Life = 6f;
            }
        }

        /// <summary>The boss calls minions (its own kind, or one from the biome) down two lanes, leaving one free.</summary>
        void ChaseMinions(BossDef def, string who)
        {
            // An explicit minion name beats the boss's default. If no monster is found, a random
            // biome monster is used, and if there is none either, nothing happens.
            who = who.Length > 0 ? who : def.Minion;
            BiomeRuntime biome = m_biomes[BiomeAt(m_z)];
            GameObject enemy = who.Length > 0 ? Pictures.Monster(who) : null;
            if (enemy == null)
                enemy = SpawnTables.Pick(biome.Monsters)?.Prefab;
            if (enemy == null) return;
            ChaseAnimate(BossAttackFor("spawn|taunt|call|cast"));
            CreatureInfo info = CreatureInfo.Of(enemy);
            string label = SpawnTables.Label(enemy);
            // One random lane is left free. The others get minions 2 to 4 units ahead of the boss,
            // staggered in depth.
            int free = UnityEngine.Random.Range(0, 3);
            for (int lane = 0; lane < 3; lane++)
            {
                if (lane == free) continue;
                float z = m_bossZ + 2f + UnityEngine.Random.Range(0f, 2f);
                GameObject go = Creature(enemy, Quaternion.identity, RealScale(info));
                float hover = info.Flying ? 1.2f : 0f;
                go.transform.localPosition = new Vector3(LaneX(lane), RoadY(z) + hover, z);
                Animator anim = go.GetComponentInChildren<Animator>();
                if (anim != null)
                {
                    SetParam(anim, "forward_speed", info.RunSpeed);
                    if (info.Flying) SetBool(anim, "flying", true);
                }
                // The 4-long warning outline is centred 2 ahead and parented to the minion, so it
                // travels with it.
                MakeMarker(lane, z + 2f, 4f, m_markerMaterial).transform.SetParent(go.transform, true);
                m_things.Add(new Thing { Go = go, Kind = Kind.Block, Lane = lane, Z = z, BaseY = hover,
                                         HalfLength = 0.8f, Speed = -(m_speed + 5.5f), Label = label,
                                         CrashText = def.Name + "'s " + label + " ran you down! (Keep to the free lane.)", Life = 9f });
            }
            m_banner = def.Name + " calls for help!";
            m_bannerTime = 1.2f;
        }

        /// <summary>Windup, then a fast charge down your lane; the whole lane between the boss and you is the warned hazard unless you leave it first.</summary>
        void ChaseDash(BossDef def)
        {
            // Only one dash runs at a time, and none starts while the boss is missing, hidden or
            // without info.
            if (m_bossGo == null || m_bossHidden > 0f || m_bossInfo == null || m_dash != null) return;
            int lane = m_lane;
            float fromZ = m_bossZ;
            CreatureAttack move = BossAttackFor("charge|dash|attack");
            if (m_bossAnim != null)
            {
                SetParam(m_bossAnim, "forward_speed", 12f);
                if (move != null) SetTrigger(m_bossAnim, move.Animation);
            }
            // The warned lane runs from the boss to 8 past the player. With the boss 10 behind,
            // length is 18 and life is 0.7 + 18/12 = 2.2 s; the thing lives 4.2 s and the next
            // move waits at least 4.7 s.
            float length = m_z - fromZ + 8f;
            GameObject marker = new GameObject("BossDash");
            marker.layer = m_layer;
            marker.transform.SetParent(m_stage, false);
            marker.transform.localPosition = new Vector3(LaneX(lane), RoadY(fromZ), fromZ);
            MakeMarker(lane, fromZ + length * 0.5f, length, m_markerMaterial).transform.SetParent(marker.transform, true);
            float life = 0.7f + length / 12f;
            // ChargeIn and ChargeSpeed describe a 0.7 s windup at road pace, then a charge 12
            // faster than the road.
            m_dash = new Thing { Go = marker, Kind = Kind.Block, Lane = lane, Z = fromZ, HalfLength = 1.2f,
                                 Speed = -m_speed, ChargeIn = 0.7f, ChargeSpeed = -(m_speed + 12f),
                                 Label = def.Name, CrashText = def.Name + " ran you down! (Get out of the glowing lane.)", Life = life + 2f };
            m_things.Add(m_dash);
            m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, life + 2.5f);
            AttackSound(move, false);
            m_banner = def.Name + " charges!";
            m_bannerTime = 1.2f;
        }

        /// <summary>The charge's own motion and lane sweep; true while the dash owns the boss's position (windup keeps running pace).</summary>
        bool UpdateDash(float dt, BossDef def)
        {
            if (m_dash != null)
            {
                // The dash ends when its marker is gone or it passes 8 ahead of the player, the
                // far end of the warned lane.
                if (m_dash.Go == null || m_dash.Z > m_z + 8f)
                {
                    // Ran past (or ran you down): fall back from where it stands.
                    if (m_dash.Go != null) GameObject.Destroy(m_dash.Go);
                    m_dash = null;
                    m_dashBack = 1f;
                    // Starting the offset from where the boss stands, with m_dashBack set, makes
                    // UpdateChaseBoss ease it back at the faster rates.
                    m_bossOff = m_bossZ - m_z;
                    return false;
                }
                // The boss rides the dash thing's depth and slides toward its lane at 9 per
                // second.
                m_bossZ = m_dash.Z;
                m_bossOff = m_bossZ - m_z;
                Vector3 dp = m_bossGo.transform.localPosition;
                m_bossGo.transform.localPosition = new Vector3(Mathf.MoveTowards(dp.x, LaneX(m_dash.Lane), dt * 9f),
                                                               RoadY(m_bossZ) + def.Fly, m_bossZ);
                if (m_bossAnim != null)
                    // In windup it runs alongside; then it charges.
                    SetParam(m_bossAnim, "forward_speed", m_dash.ChargeIn > 0f ? m_speed : m_speed + 12f);
                return true;
            }
            return false;
        }

        /// <summary>The fork: the extra lanes open and roots cover all lanes but two; a hit-at-boss pickup waits in one of the free lanes.</summary>
        void ChaseBranches(BossDef def)
        {
            // No new fork starts while extra lanes are still open.
            if (m_extraLanes > 0f) return;
            OpenExtraLanes(def, 5.6f);
            // Two of the five lanes are drawn as free and the other three rooted: drawing 3 then 0
            // leaves {−1, 1, 2} rooted.
            List<int> rooted = new List<int>(new[] { -1, 0, 1, 2, 3 });
            List<int> free = new List<int>();
            for (int i = 0; i < 2; i++)
            {
                int lane = rooted[UnityEngine.Random.Range(0, rooted.Count)];
                rooted.Remove(lane);
                free.Add(lane);
            }
            ChaseStrikeAt(def, rooted.ToArray(), 2f, 3.2f, "vines", "spawn|root|stomp", false);
            // The divider span starts where the player will be in 2 s and lasts the 3.2 s the
            // roots stay active, one entry per lane from −1 to 2.
            float arrive = m_z + m_speed * 2f;
            float vanish = arrive + m_speed * 3.2f;
            for (int lane = -1; lane <= 2; lane++) m_dividers.Add((arrive, vanish, lane));
            // The hit item waits in the first free lane, 13.6 behind the player.
            ChasePickup(def, free[0], m_z - 13.6f, 4f);
            m_banner = "The roots split the path!\nFind a lane without red.";
            m_bannerTime = 2f;
            // Both timers are pushed past the 5.6 s the lanes stay open.
            m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, 6.2f);
            m_bossHitTimer = Mathf.Max(m_bossHitTimer, 8.2f);
        }

        /// <summary>Two extra lanes (-1 and 3) open for a few seconds, laid with ground tiles and with vines along their outer edges.</summary>
        void OpenExtraLanes(BossDef def, float seconds)
        {
            m_minLane = -1;
            m_maxLane = 3;
            m_extraLanes = seconds;
            BiomeRuntime biome = m_biomes[BiomeAt(m_z)];
            Material grass = m_terrainTrack ?? biome.Ground;
            // Tiles start 60 behind the player, snapped down to a multiple of 20, and reach 20
            // past where the player will be at closing. At m_z 135, speed 10 and 5.6 s, from is 60
            // and to is 211, giving 8 tiles per side.
            float from = Mathf.Floor((m_z - 60f) / 20f) * 20f;
            float to = m_z + m_speed * seconds + 20f;
            foreach (int side in new[] { -1, 3 })
            {
                for (float cz = from; cz < to; cz += 20f)
                {
                    GameObject tile = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    UnityEngine.Object.Destroy(tile.GetComponent<Collider>());
                    tile.name = "ExtraLane";
                    tile.layer = m_layer;
                    tile.transform.SetParent(m_stage, false);
                    // Tiles are 20.2 long at a 20 spacing, so neighbours overlap slightly.
                    tile.transform.localScale = new Vector3(LaneWidth, 20.2f, 1f);
                    float tileZ = cz + 10f;
                    // The slope is sampled 1 unit either side. The quad is turned 90° minus that
                    // lean to lie along the road, and raised 0.02 above it.
                    float lean = Mathf.Atan2(RoadY(tileZ + 1f) - RoadY(tileZ - 1f), 2f) * Mathf.Rad2Deg;
                    tile.transform.localPosition = new Vector3(LaneX(side), RoadY(tileZ) + 0.02f, tileZ);
                    tile.transform.localRotation = Quaternion.Euler(90f - lean, 0f, 0f);
                    Renderer r = tile.GetComponent<Renderer>();
                    r.sharedMaterial = grass;
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    m_extraLaneObjects.Add(tile);
                }
                // Vines along the outer edge of each extra lane.
                for (int i = 0; i < 4; i++)
                    SpawnVine(def, LaneX(side) + (side < 0 ? -1f : 1f) * LaneWidth * 0.62f, m_z - 4f - i * 5f, 1.4f, 0.7f);
            }
        }
        /// <summary>Close the extra lanes: the tiles go and the team slides back onto a valid lane.</summary>
        void CloseExtraLanes(bool push)
        {
            // Lanes −1 and 3 clamp to 0 and 2. The push sound plays only when push is set and the
            // player was actually moved.
            m_extraLanes = 0f;
            m_minLane = 0;
            m_maxLane = 2;
            foreach (GameObject tile in m_extraLaneObjects)
                if (tile != null) GameObject.Destroy(tile);
            m_extraLaneObjects.Clear();
            if (m_lane < 0 || m_lane > 2)
            {
                m_lane = Mathf.Clamp(m_lane, 0, 2);
                if (push) m_audio.Play("sfx_unarmed_swing", 0.5f, 1.15f, false);
            }
        }

        /// <summary>Where fresh spawns appear: ahead of you, or just behind while the boss chases.</summary>
        float SummonZ => m_z + (m_chase ? -13f : 24f);
    }
}
