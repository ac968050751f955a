/*
 * Drives creature attacks and movement on a three-lane course. A creature's move becomes
 * short-lived Block or Slow entries in m_things. Ranged shots fly as Lob records in m_lobs until
 * UpdateSchemaWorld lands them. Per-behaviour update methods advance each Thing through its Phase
 * field. Road warnings are quads built by MakeMarker and kept on the slope by PlaceMarker, using
 * materials that MakeMarkerMaterials creates lazily. Shared state includes the player's lane,
 * position and speed (m_lane, m_x, m_z, m_speed), the shake level m_shake and the banner text with
 * its timer.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>
        /// Turns a creature's move into one hazard per targeted lane, placed at the creature's Z
        /// minus 1.5, after clearing the creature's existing markers.
        /// </summary>
        private void MoveLands(Thing t)
        {
            ClearMarkers(t);
            // Lanes are chosen once and stored on the creature, so a repeated call reuses the same
            // lanes.
            if (t.HitLanes.Length == 0) t.HitLanes = ChooseLanes(t);

            // Since && binds tighter than ||, the schema check applies only to sweep: a move is a
            // cloud when its name starts with gas, or when it is a sweep whose schema has gas2.
            bool cloud = t.Move.StartsWith("gas") || t.Move == "sweep" && t.Schema != null && t.Schema.Has("gas2");
            string biome = m_biomes[BiomeAt(t.Z)].Def.Name;
            foreach (int hitLane in t.HitLanes)
            {
                // A cloud gets its visible object from MakeCloud, which also receives the lane and
                // Z. A sweep is a bare GameObject with no renderer, so only its m_things entry
                // makes it a hazard.
                GameObject strip = cloud ? MakeCloud(hitLane, t.Z - 1.5f, t.Move == "gas3") : new GameObject("Sweep");
                strip.transform.SetParent(m_stage, false);
                // Only the bare sweep object needs positioning here.
                if (!cloud) strip.transform.localPosition = new Vector3(LaneX(hitLane), RoadY(t.Z - 1.5f), t.Z - 1.5f);
                // Clouds get a Life of 5 and sweeps 0.6. Only gas3 hazards carry the JumpOrSlide
                // flag.
                m_things.Add(new Thing
                {
                    Go = strip, Kind = Kind.Block, Lane = hitLane, Z = t.Z - 1.5f, HalfLength = 1.6f,
                    Label = t.Label, JumpOrSlide = t.Move == "gas3",
                    CrashText = cloud ? "You choked in a " + t.Label + "'s cloud in the " + biome + "!"
                                      : "A " + t.Label + "'s sweep caught you in the " + biome + "!",
                    Life = cloud ? 5f : 0.6f, Threat = true
                });
            }
        }

        /// <summary>
        /// Strikes one lane per call, choosing it by index 3 - Smashes, clamped into HitLanes. With
        /// three lanes, Smashes 3 gives index 0, Smashes 2 gives 1, and Smashes 1 or less gives 2.
        /// Values above 3 stay at 0.
        /// </summary>
        private void LaneSlam(Thing t)
        {
            if (t.HitLanes.Length == 0) t.HitLanes = ChooseLanes(t);
            int index = Mathf.Clamp(3 - t.Smashes, 0, t.HitLanes.Length - 1);
            int hitLane = t.HitLanes[index];

            // On index 0 every chosen lane gets a warning 2 units before the creature. The
            // warnings are added as Scenery things with Life 2.6, a little longer than the slam's
            // 2.4.
            if (index == 0)
            {
                ClearMarkers(t);
                foreach (int crossLane in t.HitLanes)
                {
                    GameObject mark = MakeMarker(crossLane, t.Z - 2f, 3.6f, m_markerMaterial);
                    m_things.Add(new Thing { Go = mark, Kind = Kind.Scenery, Z = t.Z - 2f, HalfLength = 1.8f, Life = 2.6f });
                }
            }

            // Shake falls off linearly with distance from the player: 0.3 at the player, 0.15 at
            // 15 units and 0 from 30 on. Max keeps a stronger shake that is already running.
            m_shake = Mathf.Max(m_shake, Mathf.Clamp01(1f - Mathf.Abs(t.Z - m_z) / 30f) * 0.3f);
            GameObject slam = new GameObject("Slam");
            slam.transform.SetParent(m_stage, false);
            slam.transform.localPosition = new Vector3(LaneX(hitLane), RoadY(t.Z - 2f), t.Z - 2f);
            m_things.Add(new Thing
            {
                Go = slam, Kind = Kind.Block, Lane = hitLane, Z = t.Z - 2f, HalfLength = 1.8f,
                Label = t.Label, CrashText = "A " + t.Label + "'s smash flattened you in the " + m_biomes[BiomeAt(t.Z)].Def.Name + "!",
                Life = 2.4f, Heavy = true
            });
        }

        /// <summary>
        /// Launches a ranged shot at the player's lane, usually together with one neighbouring
        /// lane, and records it as a Lob with its markers and flying object.
        /// </summary>
        private void AreaShot(Thing t)
        {
            // From the middle lane 1 the neighbour is 0 or 2 at random. From either edge lane it
            // is the middle lane.
            int next = m_lane == 1 ? (Random.value < 0.5f ? 0 : 2) : 1;
            int[] hit;
            switch (t.Ranged)
            {
                // fire covers all three lanes or the player's pair, each half the time. bomb hits
                // the player's lane alone or the pair. Any other kind hits the pair.
                case "fire": hit = Random.value < 0.5f ? new[] { 0, 1, 2 } : new[] { m_lane, next }; break;
                case "bomb": hit = Random.value < 0.5f ? new[] { m_lane } : new[] { m_lane, next }; break;
                default:     hit = new[] { m_lane, next }; break;
            }
            // Aims where the player will be after 1.3 times m_speed plus 4, capped at 2 before the
            // creature. With m_z 100, speed 20 and the creature at 120, 130 is capped to 118.
            float z = m_z + m_speed * 1.3f + 4f;
            if (z > t.Z - 2f) z = t.Z - 2f;

            // The arc starts above the creature, at the larger of 1.5 or 0.8 of its height. It
            // ends 0.3 above the road, midway between the first and last hit lanes.
            Lob lob = new Lob { Kind = t.Ranged, Lanes = hit, Z = z, Label = t.Label, Attack = t.Attack,
                From = t.Go.transform.localPosition + Vector3.up * Mathf.Max(1.5f, t.Height * 0.8f),
                To = new Vector3((LaneX(hit[0]) + LaneX(hit[hit.Length - 1])) * 0.5f, RoadY(z) + 0.3f, z) };
            // These markers belong to the Lob and are destroyed by LobLands. Tar shots use the tar
            // material for them.
            foreach (int crossLane in hit) lob.Markers.Add(MakeMarker(crossLane, z, 2.4f, t.Ranged == "tar" ? m_tarMaterial : m_markerMaterial));

            GameObject missile = null;
            if (t.Attack?.Projectile != null) missile = Object.Instantiate(Picture(t.Attack.Projectile), m_stage, false);
            // A projectile with no renderers would fly unseen, so it is replaced by a Stone
            // picture when one exists. Stones are scaled 3 for lob and 1.5 for every other kind.
            if (missile == null || missile.GetComponentsInChildren<Renderer>().Length == 0)
            {
                GameObject stone = Pictures.Prefab("Stone");
                if (stone != null)
                {
                    if (missile != null) Object.Destroy(missile);
                    missile = Object.Instantiate(Picture(stone), m_stage, false);
                    missile.transform.localScale = Vector3.one * (t.Ranged == "lob" ? 3f : 1.5f);
                }
            }
            // Even with no picture at all, an empty object carries the arc so timing and landing
            // still work.
            lob.Go = missile ?? new GameObject("Lob");
            lob.Go.transform.SetParent(m_stage, false);
            lob.Go.transform.localPosition = lob.From;
            m_lobs.Add(lob);
        }

        /// <summary>
        /// Pulses the shared marker colour and advances every lob in flight by dt, landing those
        /// whose flight is complete.
        /// </summary>
        private void UpdateSchemaWorld(float dt)
        {
            if (m_markerMaterial == null) MakeMarkerMaterials();
            if (m_markerMaterial != null)
            {
                // Alpha swings between 0.15 and 0.75 at 12 radians per second, about twice a
                // second. Every marker using this one material pulses together.
                float pulse = 0.45f + 0.3f * Mathf.Sin(Time.time * 12f);
                m_markerMaterial.color = new Color(1f, 0.25f, 0.05f, pulse);
            }

            // Iterates backwards so RemoveAt never skips the following lob.
            for (int i = m_lobs.Count - 1; i >= 0; i--)
            {
                Lob lob = m_lobs[i];
                lob.Time += dt;
                float t = Mathf.Clamp01(lob.Time / lob.Duration);
                if (lob.Go != null)
                {
                    // The height added over the straight line is 20·t·(1−t), a parabola that peaks
                    // at 5 units when t is 0.5.
                    lob.Go.transform.localPosition = Vector3.Lerp(lob.From, lob.To, t) + Vector3.up * (4f * t * (1f - t) * 5f);
                    lob.Go.transform.Rotate(200f * dt, 90f * dt, 0f, Space.Self);
                }
                // LobLands runs before removal and may destroy lob.Go or keep it as a hazard.
                if (t >= 1f)
                {
                    LobLands(lob);
                    m_lobs.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Clears the lob's markers and shakes by distance, at most 0.25. It then either spawns
        /// ticks or leaves one hazard per hit lane.
        /// </summary>
        private void LobLands(Lob lob)
        {
            foreach (GameObject mark in lob.Markers)
                if (mark != null) Object.Destroy(mark);
            m_shake = Mathf.Max(m_shake, Mathf.Clamp01(1f - Mathf.Abs(lob.Z - m_z) / 30f) * 0.25f);
            string biome = m_biomes[BiomeAt(lob.Z)].Def.Name;

            // tickdrop spawns a charger tick in each hit lane instead of leaving patches. If no
            // tick picture exists, nothing is left behind.
            if (lob.Kind == "tickdrop")
            {
                if (lob.Go != null) Object.Destroy(lob.Go);
                GameObject tick = Pictures.Monster("tick");
                if (tick != null)
                {
                    SpawnEntry entry = new SpawnEntry { Prefab = tick, Label = SpawnTables.Label(tick) };
                    foreach (int dropLane in lob.Lanes)
                        SpawnCreature(entry, dropLane, lob.Z, Kind.Block, 0, BiomeAt(lob.Z), "charger");
                }
                return;
            }

            // reuse lets only the first lane of a lob-kind shot take over the flying rock, with
            // its rotation reset. The rock's later lanes get marker-coloured patches instead.
            bool reuse = true;
            foreach (int hitLane in lob.Lanes)
            {
                GameObject strip;
                if (lob.Kind == "tar") strip = MakePatch(hitLane, lob.Z, m_tarMaterial);
                else if (lob.Kind == "lob" && reuse && lob.Go != null) { strip = lob.Go; strip.transform.localRotation = Quaternion.identity; }
                else
                {
                    strip = MakePatch(hitLane, lob.Z, m_markerMaterial);
                    if (lob.Attack != null)
                    {
                        // The unconditional break means only the first effect prefab is used, if
                        // there is one.
                        foreach (GameObject prefab in lob.Attack.Effects)
                        {
                            foreach (ParticleSystem system in Object.Instantiate(Picture(prefab), strip.transform, false).GetComponentsInChildren<ParticleSystem>(true))
                                system.Play(true);
                            break;
                        }
                    }
                }
                // tar becomes a Slow thing and every other kind becomes a Block. Rocks get Life 0
                // and all other patches get 8.
                m_things.Add(new Thing
                {
                    Go = strip, Kind = lob.Kind == "tar" ? Kind.Slow : Kind.Block, Lane = hitLane, Z = lob.Z, HalfLength = 1f,
                    Label = lob.Label,
                    CrashText = lob.Kind == "lob" ? "You tripped over a " + lob.Label + "'s rock in the " + biome + "!"
                                                  : "You ran into a " + lob.Label + "'s fire in the " + biome + "!",
                    Life = lob.Kind == "lob" ? 0f : 8f
                });
                reuse = false;
            }
            // A lob-kind object stays in place as the first lane's hazard. Every other kind's
            // flying object is destroyed.
            if (lob.Go != null && lob.Kind != "lob") Object.Destroy(lob.Go);
        }

        /// <summary>
        /// Handles a creature beside the road. It stops updating once distance falls below −4.
        /// Otherwise it hovers if BaseY is positive, turns toward the player and fires ranged
        /// attacks on a cooldown.
        /// </summary>
        private void UpdateSideline(Thing t, float dt, float distance)
        {
            if (t.Go == null || distance < -4f) return;
            if (t.BaseY > 0f)
            {
                // A hover bob. Its height comes from the hill it stands on, sampled again.
                float bob = Mathf.Sin(Time.time * 2.2f + t.Seed) * 0.3f;
                // X sways ±0.4 and Y bobs ±0.3 around the hover height. Seed offsets the phase so
                // creatures don't move in step.
                t.Go.transform.localPosition = new Vector3(t.X + Mathf.Sin(Time.time * 1.3f + t.Seed) * 0.4f,
                                                           HillHeight(t.X, t.Z) + t.BaseY + bob, t.Z);
            }

            Vector2 toward = new Vector2(m_x - t.X, m_z - t.Z);
            // Skipped when almost on top of the player, where the heading from Atan2 would be
            // unstable.
            if (toward.sqrMagnitude > 0.01f)
            {
                float face = Mathf.Atan2(toward.x, toward.y) * Mathf.Rad2Deg - 180f;
                // The factor 1 − e^(−6·dt) makes turning independent of frame rate, closing about
                // 63% of the remaining angle every 1/6 second.
                t.Go.transform.localRotation = Quaternion.Slerp(t.Go.transform.localRotation, Quaternion.Euler(0f, face, 0f), 1f - Mathf.Exp(-6f * dt));
            }

            if (t.Attack == null || !t.Attack.Ranged) return;
            // A non-negative FireIn means a wind-up is in progress. The shot leaves once FireIn
            // drops below zero, and no new attack starts in that update.
            if (t.FireIn >= 0f)
            {
                t.FireIn -= dt;
                if (t.FireIn < 0f) FireShot(t);
                return;
            }
            // Haste scales how quickly the cooldown recovers.
            t.Cooldown -= dt * t.Haste;
            float flight = AnimTiming.Delay(t.Anim, t.Attack.Animation, 0.8f);
            float runBefore = m_speed * flight;
            // runBefore is how far the player runs during the attack's flight delay. With speed 10
            // and flight 0.8 it is 8, so an attack starts only at distances between 23 and 50.
            // Phase < 2 allows at most two attacks.
            if (t.Cooldown <= 0f && t.Phase < 2 && distance < runBefore + 42f && distance > runBefore + m_speed * 0.9f + 6f)
            {
                if (!t.Alerted)
                {
                    t.Alerted = true;
                    if (t.Info != null && t.Info.AlertSound.Length > 0) m_audio.Play(t.Info.AlertSound, 0.7f);
                }
                TriggerAttack(t, true);
                t.FireIn = flight;
                t.Cooldown = Random.Range(1.8f, 2.6f);
                t.Phase++;
            }
        }

        /// <summary>
        /// Shifts a creature between lanes at intervals while it is far enough ahead. Close to the
        /// player, it settles into its nearest lane.
        /// </summary>
        private void UpdateSwitcher(Thing t, float dt, float distance)
        {
            // The lane is derived from X with lanes 2.6 apart around lane 1: X −2.6 gives 0, 0
            // gives 1 and 2.6 gives 2, clamped to 0–2.
            int at = Mathf.Clamp(Mathf.RoundToInt(t.X / 2.6f) + 1, 0, 2);
            t.Lane = at;
            if (distance > m_speed * 0.7f + 5f)
            {
                t.SwitchTimer -= dt;
                if (t.SwitchTimer <= 0f)
                {
                    // A step past an edge clamps back to the same lane, and that case then moves
                    // to the middle. From lane 0, −1 clamps to 0 and becomes 1.
                    int next = Mathf.Clamp(at + (Random.value < 0.5f ? -1 : 1), 0, 2);
                    if (next == at) next = 1;
                    t.TargetX = LaneX(next);
                    // Fast critters blink faster: RunSpeed / 6, kept between 0.45 and 1.
                    float pace = Mathf.Clamp((t.Info?.RunSpeed ?? 6f) / 6f, 0.45f, 1f);
                    // Meanderers move at 1.3 and wait 1.6–3. Otherwise pace 1 gives speed 4.5 with
                    // waits of 0.8–1.4, while pace 0.45 gives about 2.0 with waits of roughly
                    // 1.8–3.1.
                    t.XSpeed = t.Meander ? 1.3f : 4.5f * pace;
                    t.SwitchTimer = t.Meander ? Random.Range(1.6f, 3f) : (Random.Range(0.8f, 1.4f) / pace);
                }
            }
            else
            {
                // Within 0.7 times speed plus 5, the creature commits to its current lane at speed
                // 5.
                t.TargetX = LaneX(at);
                t.XSpeed = 5f;
            }
            // Only creatures with no forward Speed are moved and placed here.
            if (t.Speed <= 0f)
            {
                t.X = Mathf.MoveTowards(t.X, t.TargetX, t.XSpeed * dt);
                t.Go.transform.localPosition = new Vector3(t.X, RoadY(t.Z) + t.BaseY, t.Z);
            }
        }

        /// <summary>
        /// Crosses the road to the opposite side once the player is near enough. It first warns the
        /// middle lane and one edge lane.
        /// </summary>
        private void UpdateCrosser(Thing t, float dt, float distance)
        {
            // Markers are cleared once distance falls below −2.
            if (distance < -2f && t.Markers.Count > 0) ClearMarkers(t);

            if (t.Phase == 0)
            {
                float crossSpeed = 8.521739f;
                // startTime is the time to cover |X| + 1.3 at crossing speed. At X 8 it is about
                // 1.09, so at speed 10 the crossing starts within about 11.9, and the markers
                // appear within about 29.9.
                float startTime = (Mathf.Abs(t.X) + 1.3f) / crossSpeed;
                float reach = m_speed * startTime + 1f;
                if (t.Markers.Count == 0 && distance < reach + m_speed * 1.5f + 3f)
                {
                    t.Markers.Add(MakeMarker(1, t.Z, 2.4f, m_markerMaterial));
                    // Side > 0 warns lane 0. Any other Side warns lane 2.
                    t.Markers.Add(MakeMarker(t.Side > 0 ? 0 : 2, t.Z, 2.4f, m_markerMaterial));
                    if (t.Info.AlertSound.Length > 0) m_audio.Play(t.Info.AlertSound, Mathf.Clamp01(1.1f - distance / 50f));
                }
                if (distance < reach)
                {
                    t.Phase = 1;
                    // The target is StraddleStartX mirrored to the side opposite Side.
                    t.TargetX = -t.Side * StraddleStartX;
                    t.XSpeed = crossSpeed;
                    if (t.Anim != null) SetParam(t.Anim, "forward_speed", t.Info.RunSpeed);
                }
            }
            else if (t.Phase == 1)
            {
                t.X = Mathf.MoveTowards(t.X, t.TargetX, t.XSpeed * dt);
                // Within 0.05 of the target the crossing ends and Life is set to 0.5.
                if (Mathf.Abs(t.X - t.TargetX) < 0.05f) { t.Phase = 2; t.Life = 0.5f; }
            }
            t.Go.transform.localPosition = new Vector3(t.X, CrosserY(t.X, t.Z) + t.BaseY, t.Z);
        }

        private float CrosserY(float x, float z)
        {
            // Within 4.8 of the centre the creature follows the road. Beyond that it takes the
            // higher of road and hill, so it never sinks into the terrain.
            if (Mathf.Abs(x) <= 4.8f) return RoadY(z);
            return Mathf.Max(RoadY(z), HillHeight(x, z));
        }

        /// <summary>
        /// Returns false while waiting and true once the leap has begun, including every update
        /// after landing.
        /// </summary>
        private bool UpdateLeaper(Thing t, float dt, float distance)
        {
            if (t.Phase == 0)
            {
                if (distance < m_speed * 1.35f + 8f && distance > 4f)
                {
                    t.Phase = 1;
                    t.PhaseTime = 0f;
                    t.FromX = t.X;
                    t.FromZ = t.Z;
                    // The landing spot is 0.8·speed + 2.5 ahead of the player, but no more than 14
                    // from the start. With m_z 100, speed 10 and Z 125, 110.5 is raised to 111.
                    t.ToZ = Mathf.Max(m_z + m_speed * 0.8f + 2.5f, t.Z - 14f);
                    t.Lane = m_lane;
                    t.TargetX = LaneX(m_lane);
                    // The leaper cannot be hit in the air. Collidable is restored on landing.
                    t.Collidable = false;
                    t.Markers.Add(MakeMarker(m_lane, t.ToZ, 2.4f, m_markerMaterial));
                    if (t.Anim != null) SetTrigger(t.Anim, "jump");
                    if (t.Info.AlertSound.Length > 0) m_audio.Play(t.Info.AlertSound, Mathf.Clamp01(1.1f - distance / 50f));
                    t.Alerted = true;
                }
                return false;
            }
            t.PhaseTime += dt;
            // The leap lasts 0.75, rising on a 3-unit sine arc and ending with BaseY reset to 0.
            float a = Mathf.Clamp01(t.PhaseTime / 0.75f);
            t.X = Mathf.Lerp(t.FromX, t.TargetX, a);
            t.Z = Mathf.Lerp(t.FromZ, t.ToZ, a);
            t.BaseY = 3f * Mathf.Sin(Mathf.PI * a);
            t.Go.transform.localPosition = new Vector3(t.X, RoadY(t.Z) + t.BaseY, t.Z);
            if (a >= 1f)
            {
                t.Phase = 2;
                t.BaseY = 0f;
                t.Collidable = true;
                ClearMarkers(t);
                m_shake = Mathf.Max(m_shake, 0.12f);
            }
            return true;
        }

        /// <summary>
        /// Phase 0 waits until the player is within 12. Phase 1 closes in from 16 behind. Phase 2
        /// holds 3 behind for 0.75 over a marked lane, then strikes. Later phases fall back.
        /// </summary>
        private void UpdateChaser(Thing t, float dt)
        {
            // Sliding only counts near the ground, with m_y below 0.4.
            bool sliding = m_slide > 0f && m_y < 0.4f;
            switch (t.Phase)
            {
                case 0:
                {
                    if (m_z >= t.Z - 12f)
                    {
                        t.Phase = 1;
                        t.Z = m_z - 16f;
                        t.X = LaneX(m_lane);
                        t.Go.SetActive(true);
                        t.Go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
                        if (t.Anim != null)
                        {
                            SetParam(t.Anim, "forward_speed", t.Info.RunSpeed);
                            if (t.ChaseHigh) SetParam(t.Anim, "flying", true);
                        }
                        string cue = t.Info.AlertSound.Length > 0 ? t.Info.AlertSound : t.Info.StepSound;
                        if (cue.Length > 0) m_audio.Play(cue, 0.9f);
                        m_banner = "A " + t.Label + " is coming up behind you!";
                        m_bannerTime = 1.2f;
                    }
                    return;
                }
                case 1:
                    // Gains 5 per unit of time on the player: from 16 behind to 3 behind takes
                    // 13/5 = 2.6.
                    t.Z += (m_speed + 5f) * dt;
                    t.X = Mathf.MoveTowards(t.X, LaneX(m_lane), 5f * dt);
                    if (t.Z >= m_z - 3f)
                    {
                        t.Phase = 2;
                        t.PhaseTime = 0.75f;
                        t.Lane = m_lane;
                        t.Markers.Add(MakeMarker(t.Lane, m_z + 1f, 3f, m_markerMaterial));
                        TriggerAttack(t, true);
                    }
                    break;
                case 2:
                    t.Z = m_z - 3f;
                    t.X = Mathf.MoveTowards(t.X, LaneX(t.Lane), 5f * dt);
                    // The marker follows the chaser's locked lane 1 ahead of the player.
                    if (t.Markers.Count > 0) PlaceMarker(t.Markers[0], t.Lane, m_z + 1f);
                    t.PhaseTime -= dt;
                    if (t.PhaseTime <= 0f)
                    {
                        ClearMarkers(t);
                        t.Phase = 3;
                        t.Life = 2.5f;
                        // A high chaser is dodged only by sliding, a low one only by being above
                        // 1.2. A miss counts as a dodge if the player stayed in the lane, or if
                        // m_runTime is within 1.1 of m_laneAt for that lane.
                        bool stillInLane = m_lane == t.Lane && (t.ChaseHigh ? !sliding : m_y < 1.2f);
                        if (stillInLane) { m_audio.Play("sfx_hit", 1f); Hit(t, "A " + t.Label + " caught you from behind in the " + m_biomes[BiomeAt(m_z)].Def.Name + "!"); }
                        else if (m_lane == t.Lane || m_runTime - m_laneAt[t.Lane] < 1.1f) Dodged(t);
                    }
                    break;
                default:
                    // After the strike it drifts back, 7 slower than the player.
                    t.Z += (m_speed - 7f) * dt;
                    break;
            }
            t.Go.transform.localPosition = new Vector3(t.X, RoadY(t.Z) + t.BaseY, t.Z);
        }

        /// <summary>
        /// Acts once, when distance drops below 14. It shows a line of talk, and half the time it
        /// removes the nearest collidable non-helper creature between 10 and 40 ahead.
        /// </summary>
        private void UpdateHelper(Thing t, float distance)
        {
            if (t.Phase != 0 || distance >= 14f) return;
            t.Phase = 1;
            string words = "";
            if (t.Info.Talk.Count > 0)
            {
                string said = t.Info.Talk[Random.Range(0, t.Info.Talk.Count)];
                // Talk is localized only when a Localization instance exists.
                words = Localization.instance != null ? Localization.instance.Localize(said) : said;
            }
            Thing target = null;
            if (Random.value < 0.5f)
                foreach (Thing other in m_things)
                    if (other != t && other.Collidable && other.Info != null && !other.Helper
                        && other.Z > m_z + 10f && other.Z < m_z + 40f)
                        if (target == null || other.Z < target.Z) target = other;
            if (target != null)
            {
                TriggerAttack(t, true);
                // The target is made harmless at once and given Life 0.05.
                target.Collidable = false;
                target.Life = 0.05f;
                if (t.Attack != null)
                    foreach (GameObject prefab in t.Attack.Effects)
                    {
                        // Only the first effect prefab is spawned at the target, and it is
                        // destroyed after 3.
                        GameObject burst = Instantiate(Picture(prefab), m_stage, false);
                        burst.transform.localPosition = target.Go.transform.localPosition + Vector3.up;
                        foreach (ParticleSystem system in burst.GetComponentsInChildren<ParticleSystem>(true)) system.Play(true);
                        Destroy(burst, 3f);
                        break;
                    }
            }
            // An empty label falls back to a fixed name.
            string name = t.Label.Length > 0 ? t.Label : "Dvergr";
            m_banner = words.Length > 0 ? name + ": \"" + words + "\"" : name + " waves.";
            if (target != null) m_banner = m_banner + " (and blasts the " + target.Label + " ahead!)";
            m_bannerTime = 2.5f;
        }

        /// <summary>
        /// If the shader is missing, no materials are made, and MakeMarker and UpdateSchemaWorld
        /// retry on later calls. Render queue 3100 lies in Unity's transparent range, after opaque
        /// geometry.
        /// </summary>
        private void MakeMarkerMaterials()
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) return;
            m_markerMaterial = new Material(shader) { name = "SurfMarker", color = new Color(1f, 0.25f, 0.05f, 0.6f), renderQueue = 3100 };
            m_jumpMaterial   = new Material(shader) { name = "SurfJump",   color = new Color(1f, 0.78f, 0.05f, 0.65f), renderQueue = 3100 };
            m_slideMaterial  = new Material(shader) { name = "SurfSlide",  color = new Color(0.2f, 0.6f, 1f, 0.6f), renderQueue = 3100 };
            m_gasMaterial    = new Material(shader) { name = "SurfGas",    color = new Color(0.45f, 0.75f, 0.2f, 0.3f), renderQueue = 3100 };
            m_tarMaterial    = new Material(shader) { name = "SurfTar",    color = new Color(0.05f, 0.04f, 0.03f, 0.85f), renderQueue = 3100 };
        }

        private GameObject MakeMarker(int lane, float z, float length, Material material)
        {
            if (m_markerMaterial == null) MakeMarkerMaterials();

            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // Removing the collider keeps markers out of physics.
            Destroy(marker.GetComponent<Collider>());
            marker.name = "LaneMarker";
            marker.layer = m_layer;
            marker.transform.SetParent(m_stage, false);
            // The quad is 2.392 wide across the lane and length long along the road once
            // PlaceMarker lays it flat.
            marker.transform.localScale = new Vector3(2.392f, length, 1f);

            Renderer r = marker.GetComponent<Renderer>();
            // A null material falls back to m_markerMaterial, which is itself still null if the
            // shader was not found.
            r.sharedMaterial = material ?? m_markerMaterial;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;

            PlaceMarker(marker, lane, z);
            return marker;
        }

        private void PlaceMarker(GameObject marker, int lane, float z)
        {
            if (marker == null) return;
            // Tilt is the road slope sampled 1 unit either side of z.
            float tilt = Mathf.Atan2(RoadY(z + 1f) - RoadY(z - 1f), 2f) * Mathf.Rad2Deg;
            // The water term lifts a marker so it sits on top of the ripples rather than level with them.
            marker.transform.localPosition = new Vector3(LaneX(lane), RoadY(z) + 0.08f + WaterWeight(z) * 0.3f, z);
            // 90 degrees lays the quad flat, and subtracting the tilt pitches it to the slope.
            marker.transform.localRotation = Quaternion.Euler(90f - tilt, 0f, 0f);
        }

        /// <summary>A lane of ground changing into something, laid flat on the landscape.</summary>
        private GameObject MakePatch(int lane, float z, Material material)
        {
            GameObject patch = MakeMarker(lane, z, 2f, material);
            if (patch != null) patch.name = "Patch";
            return patch;
        }

        /// <summary>A soft round puff, made once.</summary>
        private static Texture2D Puff()
        {
            // The texture is built once and cached in s_puff.
            if (s_puff != null) return s_puff;
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    // Pixel centres map to −1..1, so r is 0 at the centre. Alpha is (1−r)² times
                    // 0.75–1 of Perlin noise, and it is 0 outside the unit circle.
                    float nx = (x + 0.5f) / 64f * 2f - 1f, ny = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float shape = Mathf.Clamp01(1f - r);
                    px[y * 64 + x] = new Color(1f, 1f, 1f, shape * shape * (0.75f + 0.25f * Mathf.PerlinNoise(x * 0.15f, y * 0.15f)));
                }
            tex.SetPixels(px);
            tex.Apply();
            s_puff = tex;
            return tex;
        }
    }
}
