using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        private void UpdateSea(float dt, bool canInput)
        {
            m_runTime += dt;
            m_seaTime += dt;
            m_seaPhaseT += dt;
            m_hurtTime = Mathf.Max(0f, m_hurtTime - dt);
            m_reload -= dt;
            m_surf = Mathf.Max(0f, m_surf - dt);
            m_scrape = Mathf.Max(0f, m_scrape - dt);
            m_windShift = Mathf.Max(0f, m_windShift - dt * 0.5f);

            Segment seg = m_shipSeg;
            // Read before the leap can finish below, so on the frame phase 1 becomes 2 the helm,
            // sail and ballista still take no input. Movement, though, tests m_seaPhase directly
            // and starts that same frame.
            bool afloat = m_seaPhase == 2;

            float spd = UpdateMoves(dt, canInput && afloat);

            float ws;
            if (m_seaPhase == 1)
            {
                // Off the road and onto the water - in a straight line from where it was left.
                float k = Mathf.Clamp01(m_seaPhaseT / 0.75f);
                // The target creeps ahead 1.5 m a second, the same formula that places the ship
                // during the leap. At 0.75 s it is 1.125 m past the beached helm.
                float homeZ = BeachedHelmZ() + m_seaPhaseT * 1.5f;
                m_x = Mathf.Lerp(m_leapFrom.x, 0f, k);
                m_z = Mathf.Lerp(m_leapFrom.z, homeZ, k);
                if (k >= 1f)
                {
                    // The phase timer restarts, so phase 2 counts from zero.
                    m_seaPhase = 2;
                    m_seaPhaseT = 0f;
                    m_audio.Play("sfx_ship_impact|sfx_wood_hit", 0.5f, 1.1f);
                    m_audio.PlayEffects(m_sailEffect, 0.8f, 1f);
                    StartSeaLoops();
                }
            }

            m_windTimer -= dt;
            // Shifts come only while afloat. The timer keeps running down elsewhere, so an expired
            // one fires on the first afloat frame.
            if (m_windTimer <= 0f && m_seaPhase == 2) ShiftWind();
            // Takes the short way round at 28 degrees a second; a 150 degree swing takes about 5.4
            // s.
            m_windAngle = Mathf.MoveTowardsAngle(m_windAngle, m_windTarget, 28f * dt);
            // At 0.15 a second, going from 0.45 to full takes about 3.7 s.
            m_windStrength = Mathf.MoveTowards(m_windStrength, m_windStrengthTarget, 0.15f * dt);

            if (afloat && canInput)
            {
                // One step per press. Pressing W and S together counts only W. The ++ and --
                // assume Sail runs in consecutive values from Oars to Full.
                if (KeyDown(KeyCode.W, KeyCode.UpArrow) && m_sail != Sail.Full)
                {
                    m_sail++;
                    SailSound();
                }
                else if (KeyDown(KeyCode.S, KeyCode.DownArrow, KeyCode.LeftControl, KeyCode.C) && m_sail != Sail.Oars)
                {
                    m_sail--;
                    SailSound();
                }

                // Held, not pressed, so the ballista fires each time the reload runs out. m_reload
                // is not clamped and keeps falling while unused.
                if (Input.GetKey(Plugin.ThrowKey.Value) && m_reload <= 0f) FireSeaBallista();
            }

            UpdateSeaAim(canInput, afloat);

            // A / D or the arrows work the helm.
            float helm = 0f;
            if (afloat && canInput)
                helm = (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow) ? 1f : 0f)
                     - (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow) ? 1f : 0f);

            // Near the end of the stretch the helm is taken and she is steered in to the quay.
            bool atQuay = seg != null && seg.End != float.MaxValue && m_z > seg.End - 75f;
            if (atQuay && afloat)
            {
                helm = Mathf.Clamp((Mathf.Clamp(-m_x * 2.5f, -40f, 40f) - m_heading) / 25f, -1f, 1f);
                // And she comes in with no more than half sail set.
                if (m_sail == Sail.Full) m_sail = Sail.Half;
            }

            m_turnRate = Mathf.MoveTowards(m_turnRate, helm * TurnRate, 360f * dt);
            m_heading = Mathf.Clamp(m_heading + m_turnRate * dt, -MaxHeading, MaxHeading);

            // Way on her comes from wind, sail and sea.
            if (m_seaPhase == 2)
            {
                // A stiff breeze gives you way of your own; without any there is little in it.
                // The run's weather feeds into the power of the breeze.
                float wind = Mathf.Lerp(0.25f, 1f, m_windStrength) * (1f + 0.4f * m_storm);
                float speed = Plugin.SailSpeed.Value * WindAngleFactor() * wind
                            * (m_sail == Sail.Full ? 1f : 0.62f);
                // Oars is a fixed 3. With any sail set the floor is 3.5, so setting sail is
                // never slower than oars before the multipliers below.
                ws = m_sail == Sail.Oars ? 3f : Mathf.Max(3.5f, speed);
                ws *= spd;
                if (m_moored != null && m_hull < 6f) ws = 0f;
                // Surf and scrape scale after the floor, so she can drop under 3.5.
                if (m_surf > 0f) ws *= 1.35f;
                if (m_scrape > 0f) ws *= 0.6f;
            }
            else ws = m_seaPhase == 1 ? 4f : 0f;

            // She gains way at 3.2 but loses it at 5 a second.
            float acc = ws > m_boatSpeed ? 3.2f : 5f;
            m_boatSpeed = Mathf.MoveTowards(m_boatSpeed, ws, acc * dt);
            m_speed = m_boatSpeed;

            if (m_seaPhase == 2)
            {
                Vector2 h = HeadingVector();
                m_x += h.x * m_boatSpeed * dt;
                m_z += h.y * m_boatSpeed * dt;

                // The beaches are walls: she is levered back onto the sea and grinds a while,
                // losing way as she is turned back to the course.
                if (Mathf.Abs(m_x) > SeaHalfWidth)
                {
                    m_x = Mathf.Sign(m_x) * SeaHalfWidth;
                    m_heading = Mathf.MoveTowards(m_heading, 0f, 90f * dt);
                    // The scrape timer is reset on every frame she lies against the beach, so the
                    // knock, splash and lurch come only on first contact.
                    if (m_scrape <= 0f)
                    {
                        m_audio.Play("sfx_ship_impact|sfx_wood_hit", 0.5f, 0.7f);
                        SpawnSplash(new Vector2(m_x + Mathf.Sign(m_x) * 2f, m_z), 0.8f);
                        m_lurchV += -Mathf.Sign(m_x) * 25f;
                    }
                    m_scrape = 0.6f;
                }

                // The wake, and - at speed - the foam off the hull.
                if (UnityEngine.Random.value < dt * (6f + m_boatSpeed * 1.2f))
                {
                    Vector2 center = ShipCenter();
                    Vector2 perp = new Vector2(h.y, -h.x);
                    float s = UnityEngine.Random.value < 0.5f ? -1f : 1f;
                    Vector2 at = center - h * (m_shipLength * 0.42f) + perp * (s * m_shipBeam * 0.8f);
                    AddFoam(at, UnityEngine.Random.Range(0.9f, 1.5f), UnityEngine.Random.Range(1.4f, 2.2f),
                        0.55f, 2.2f, perp * s * 1.2f);
                }
                if (m_boatSpeed > 7f && UnityEngine.Random.value < dt * m_boatSpeed * 0.6f)
                {
                    Vector2 bow = ShipCenter() + h * (m_shipLength * 0.47f);
                    AddFoam(bow, UnityEngine.Random.Range(0.6f, 1.1f), 0.8f, 0.6f, 1.2f);
                }

                // And the coast, when the chart says it is there.
                if (seg != null && seg.End != float.MaxValue)
                {
                    // The landfall z is searched for once per coast. ResetSea puts it back to
                    // MaxValue so a later coast searches again.
                    if (m_landfallZ == float.MaxValue)
                    {
                        m_landfallZ = seg.End + 35f;
                        // Steps ashore 1 m at a time to the first z where the road rises to -2.2.
                        // If none is found within ShoreRamp, 35 m past the end is used.
                        for (float s = seg.End; s < seg.End + ShoreRamp; s += 1f)
                            if (RoadY(s) >= -2.2f) { m_landfallZ = s; break; }
                    }
                    // She grounds when her bow, half a length ahead of centre, reaches the shore
                    // z.
                    if ((ShipCenter() + h * (m_shipLength * 0.5f)).y >= m_landfallZ)
                        Land();
                }
            }
            else if (m_seaPhase == 3)
            {
                // Grounded: she coasts to a stop while you run for the bow and jump.
                m_boatSpeed *= Mathf.Exp(-5f * dt);
                // Held at 9 or more so the world keeps moving past while the hull stops.
                m_speed = Mathf.Max(m_speed, 9f);
                // The ship moves by its own helm point here, because m_x and m_z now follow the
                // runner.
                m_shipHelm += HeadingVector() * (m_boatSpeed * dt);
                m_heading = Mathf.MoveTowards(m_heading, 0f, 20f * dt);   // the shore truss straightens her out
                m_turnRate = 0f;
                PlaceShip(dt, m_shipHelm.x, m_shipHelm.y);

                // True only on the one frame the timer crosses m_deckRun, so the jump fires once.
                if (m_seaPhaseT >= m_deckRun && m_seaPhaseT - dt < m_deckRun)
                {
                    SetTrigger("jump");
                    m_audio.Play("sfx_jump", 1f, 1f);
                }
                else if (m_seaPhaseT < m_deckRun)
                {
                    m_stepTimer -= dt;
                    if (m_stepTimer <= 0f)
                    {
                        m_stepTimer = 0.27f;
                        m_audio.Play("sfx_footstep_wood|sfx_footstep_run", 0.4f, 1f, true);
                    }
                }

                Vector3 spot = SeaAvatarSpot();
                m_x = spot.x;
                m_z = spot.z;
                // Height is kept above the road and never below it.
                m_y = Mathf.Max(0f, spot.y - RoadY(m_z));

                // The leap takes 0.7 s, the same span SeaAvatarSpot uses for the arc. Returning
                // skips the sea updates, since EndSailing has already left phase 0.
                if (m_seaPhaseT >= m_deckRun + 0.7f)
                {
                    EndSailing();
                    return;
                }
            }

            if (m_seaPhase == 2) PlaceShip(dt, m_x, m_z);
            else if (m_seaPhase == 1) PlaceShip(dt, 0f, BeachedHelmZ() + m_seaPhaseT * 1.5f);

            UpdateSeaLoops(dt);
            UpdateSafeLine();
            // Harbours, rollers and the story run only afloat; foes and the tow run in every sea
            // phase.
            if (m_seaPhase == 2)
            {
                UpdateHarbours(dt);
                UpdateRollersHit();
                UpdateSeaStory(dt);
            }
            UpdateSeaFoes(dt);
            UpdateTow(dt);

            // Spawning ahead happens only while the run is live.
            if (m_state != State.Running) return;

            SpawnAhead();
        }

        /// <summary>
        /// Back ashore: you land on the road at the far end of the leap and the run carries on.
        /// </summary>
        private void EndSailing()
        {
            m_seaSkip = 0f;
            m_seaPhase = 0;
            m_atSea = false;
            m_lane = 1;
            m_x = 0f;
            m_z = m_leapToZ;
            m_y = 0f;
            m_vy = 0f;
            m_slide = 0f;
            AvatarBool(m_attachAnim, false);
            m_audio.Play("sfx_land", 0.8f, 1f);
            StopSeaLoops();
            m_storm = 0f;

            // Rows start again a little way ahead of the landing spot.
            m_nextRowZ = Mathf.Max(m_nextRowZ, m_z + 45f);
            // Taken before the carcass is beached and foes cleared, because the camp choice below
            // needs it.
            bool towing = m_towed != null;
            BeachCarcass();
            ClearSeaFoes();
            Plugin.Log.LogInfo(string.Format("Landed on the {0} at {1:0} m after {2:0} s at sea.",
                m_biomes[Mathf.Min(4, m_biomes.Count - 1)].Def.Name, m_z, m_seaTime));

            // A beaten sea boss or a tow brought ashore makes camp with its spoils.
            if (m_seaBossBeaten || towing)
            {
                // An empty loot name falls back to SerpentScale. It is cleared so the next voyage
                // starts without one.
                StartCamp(true, m_campLootSea.Length > 0 ? m_campLootSea : "SerpentScale");
                m_campLootSea = "";
            }
        }

        /// <summary>
        /// Swings the wind to a new quarter. In a storm it shifts more often, blows from
        /// dead ahead or astern and never drops far.
        /// </summary>
        private void ShiftWind()
        {
            bool squall = m_storm > 0.3f;
            m_windTimer = squall ? UnityEngine.Random.Range(9f, 14f) : UnityEngine.Random.Range(14f, 24f);
            float swing = UnityEngine.Random.Range(60f, 150f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
            // Wraps into -180 to 180. For example 120 + 150 = 270 becomes -90.
            float target = Mathf.Repeat(m_windAngle + swing + 180f, 360f) - 180f;
            if (squall)
                target = (UnityEngine.Random.value < 0.5f ? 180f : 0f) + UnityEngine.Random.Range(-40f, 40f);
            m_windTarget = target;
            m_windStrengthTarget = squall ? UnityEngine.Random.Range(0.85f, 1f) : UnityEngine.Random.Range(0.45f, 1f);
            // Decays at 0.5 a second, so the shift cue lasts 2 s.
            m_windShift = 1f;
            m_audio.Play("sfx_frozenking_frozentwirl_wind|sfx_wind", 0.35f, 1.2f);
        }

        /// <summary>The rustle of canvas when the sail is set or taken in.</summary>
        private void SailSound()
        {
            if (m_sailEffect?.m_effectPrefabs != null && m_sailEffect.m_effectPrefabs.Length != 0)
                m_audio.PlayEffects(m_sailEffect, 0.9f, 1f);
            m_audio.Play("sfx_cloth|sfx_unarmed_swing", 0.5f, 0.8f);
        }

        /// <summary>A burst of foam, a splash effect and its sound, scaled by size.</summary>
        private void SpawnSplash(Vector2 at, float size)
        {
            for (int i = 0; i < 6; i++)
                AddFoam(at + UnityEngine.Random.insideUnitCircle * size, UnityEngine.Random.Range(0.8f, 1.6f) * size,
                    UnityEngine.Random.Range(0.8f, 1.4f), 0.85f, 2.5f);

            GameObject fx = FindFx("vfx_watersplash_longship|vfx_water_surface|fx_float_hitwater|fx_land_water");
            if (fx != null)
                PlayFx(fx, new Vector3(at.x, SeaHeight(at.x, at.y), at.y), Quaternion.identity, 3f, null,
                    Mathf.Clamp(size, 0.6f, 2f));

            m_audio.Play("sfx_ship_waterimpact|sfx_land_water", 0.5f + 0.3f * Mathf.Min(1f, size),
                UnityEngine.Random.Range(0.85f, 1.1f));
        }

        /// <summary>
        /// Puts you on the deck, or on the leap to and from it, and drives the animator by hand.
        /// </summary>
        private bool PlaceSeaAvatar()
        {
            // Returns false when there is nothing to place: no avatar or ship, or on the road.
            if (m_avatar == null || (m_seaPhase == 0 && !m_atSea) || m_ship == null) return false;
            Transform st = m_ship.transform;
            Vector3 deck = st.localPosition + st.localRotation * m_helmLocal;
            Quaternion hull = st.localRotation;

            if (m_seaPhase == 1)
            {
                float k = Mathf.Clamp01(m_seaPhaseT / 0.75f);
                // The leap arcs 1.6 m above the straight line at its midpoint.
                Vector3 spot = Vector3.Lerp(m_leapFrom, deck, k) + Vector3.up * Mathf.Sin(k * Mathf.PI) * 1.6f;
                m_avatar.transform.localPosition = spot;
                m_avatar.transform.localRotation = Quaternion.Slerp(Quaternion.identity, hull, k);
            }
            else if (m_seaPhase == 3)
            {
                // A running start down the wales, then a leap that lands on the level of the
                // road - the gunwale is high and by then the shore can be too.
                m_avatar.transform.localPosition = SeaAvatarSpot();
                float k = Mathf.Clamp01((m_seaPhaseT - m_deckRun) / 0.7f);

                // Running for the wales, then standing up straight once she has left the ship.
                m_avatar.transform.localRotation = Quaternion.Slerp(hull, Quaternion.identity, k);
            }
            else
            {
                m_avatar.transform.localPosition = deck;
                m_avatar.transform.localRotation = hull;
            }

            // Toggles every twelfth of a second while hurt; the avatar is always shown once the
            // timer is out.
            bool show = m_hurtTime <= 0f || Mathf.FloorToInt(m_hurtTime * 12f) % 2 == 0;
            foreach (Renderer r in m_avatarRenderers) if (r != null) r.enabled = show;

            // Animator state followed by hand: the run-up is running (slower with a tow in
            // hand), and out on the deck he stands there anchored to the hull.
            bool running = m_seaPhase == 3 && m_seaPhaseT < m_deckRun;
            AvatarFloat("forward_speed", running ? (m_towed != null ? 1.2f : m_runAnimSpeed) : 0f);
            AvatarFloat("sideway_speed", 0f);
            AvatarBool("onGround", m_seaPhase == 2 || running);
            AvatarBool("crouching", false);
            AvatarBool("inWater", false);
            AvatarBool(m_attachAnim, m_seaPhase == 2);
            if (m_avatarAnim != null) m_avatarAnim.speed = 1f;
            return true;
        }

        /// <summary>Where you stand during the run-up and the leap ashore, in the stage's space.</summary>
        private Vector3 SeaAvatarSpot()
        {
            if (m_ship == null) return new Vector3(m_x, RoadY(m_z) + m_y, m_z);
            Transform t = m_ship.transform;
            if (m_seaPhaseT < m_deckRun)
            {
                // If m_deckRun is zero this branch is never taken, so there is no division by
                // zero.
                float k = Mathf.SmoothStep(0f, 1f, m_seaPhaseT / m_deckRun);
                return t.localPosition + t.localRotation * Vector3.Lerp(m_helmLocal, m_bowLocal, k);
            }
            // Over the gunwale: from the wales to the foot of the shore, a join that has to
            // land on it - so the arc ends on the road itself, not the middle of the asset.
            Vector3 from = t.localPosition + t.localRotation * m_bowLocal;
            Vector3 to = new Vector3(0f, RoadY(m_leapToZ), m_leapToZ);
            float j = Mathf.Clamp01((m_seaPhaseT - m_deckRun) / 0.7f);
            // The leap peaks 2.4 m above the line halfway over.
            return Vector3.Lerp(from, to, j) + Vector3.up * (Mathf.Sin(j * Mathf.PI) * 2.4f);
        }

        /// <summary>
        /// Blends the camera from its road position to a view over the ship while at sea,
        /// and back again on the way ashore.
        /// </summary>
        private void PlaceSeaCamera(float dt)
        {
            bool want = m_atSea && m_seaPhase != 3 && m_state != State.Menu;
            // Blends fully in or out over 1.8 s.
            m_seaBlend = Mathf.MoveTowards(m_seaBlend, want ? 1f : 0f, dt / 1.8f);
            // At zero blend the road camera is left untouched.
            if (m_seaBlend <= 0f || m_ship == null) return;

            Vector2 center = ShipCenter();
            // Pull-back grows with hull length. At length 20 the camera sits 28 m up and 30.8 m
            // back.
            float pullBack = 13f + 0.75f * m_shipLength;
            Vector3 target = new Vector3(m_x * 0.9f, SeaY, center.y + 13f);
            Vector3 offWorld = target + new Vector3(0f, pullBack, -pullBack * 1.1f);
            Vector3 pos = m_stage.TransformPoint(offWorld);
            Quaternion rot = Quaternion.LookRotation(m_stage.TransformPoint(target) - pos);
            float k = Mathf.SmoothStep(0f, 1f, m_seaBlend);
            Vector3 p = Vector3.Lerp(m_camPos, pos, k);
            Quaternion r = Quaternion.Slerp(m_camera.transform.rotation, rot, k);
            // Shake is added after the blend, so it shows at any blend level.
            m_camera.transform.position = p + (m_shake > 0.001f ? UnityEngine.Random.insideUnitSphere * m_shake * 1.5f : Vector3.zero);
            m_camera.transform.rotation = r;
            m_camFinal = m_camera.transform.position;
            m_camFinalRot = m_camera.transform.rotation;
        }

        /// <summary>The day under the titles goes grey and wet as the storm builds.</summary>
        private void ApplySeaWeather(ref float fog, ref Color fogColor, ref Color sky, ref Color ambient)
        {
            float k = m_seaBlend;
            if (k <= 0f) return;
            Color squall = Color.Lerp(new Color(0.62f, 0.76f, 0.9f), new Color(0.30f, 0.34f, 0.4f), m_storm);
            // At full storm the sky only goes halfway to the squall colour.
            sky = Color.Lerp(sky, squall, k * (1f - 0.5f * m_storm));
            fogColor = Color.Lerp(fogColor, squall, k * 0.7f);
            // Fog is only ever thinned here, never thickened: at full storm the cap is 0.0055.
            fog = Mathf.Lerp(fog, Mathf.Min(fog, 0.0025f + 0.003f * m_storm), k);
            ambient = Color.Lerp(ambient, ambient * (1f - 0.35f * m_storm), k);
        }

        /// <summary>
        /// The safe crossing line. When the nearest roller is close and would take her
        /// side-on, a line is laid along its direction through the ship to show the
        /// course that crosses it. Shown only when the wave guide is on.
        /// </summary>
        private void UpdateSafeLine()
        {
            Roller nearest = null;
            float dist = float.MaxValue;
            Vector2 center = ShipCenter();
            foreach (Roller r in m_rollers)
            {
                // Distance to the crest measured along its own heading.
                float along = Vector2.Dot(center, r.Dir) - r.Crest;
                if (r.Passed || along <= 0f || along >= 36f || along >= dist) continue;
                if (RollerReach(r, center.x, center.y) <= 0.35f) continue;
                dist = along;
                nearest = r;
            }
            if (nearest == null || m_seaPhase != 2 || !Plugin.WaveGuide.Value || !SideOn(nearest.Dir))
            {
                if (m_safeLine != null) m_safeLine.enabled = false;
                return;
            }
            if (m_safeLine == null)
            {
                // Made once on first need, parented to the stage, then reused and only toggled.
                GameObject go = new GameObject("SafeLine") { layer = m_layer };
                go.transform.SetParent(m_stage, false);
                m_safeLine = go.AddComponent<LineRenderer>();
                m_safeLine.useWorldSpace = true;
                m_safeLine.sharedMaterial = BoltMaterial(false);
                m_safeLine.alignment = LineAlignment.TransformZ;
                go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                m_safeLine.positionCount = 2;
                m_safeLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                m_safeLine.numCapVertices = 4;
            }
            // Brightens as the roller closes.
            bool sideOn = SideOn(nearest.Dir);
            // Alpha is 0 at 36 m and reaches 0.45 at 24 m and closer.
            float fade = Mathf.Clamp01((36f - dist) / 12f) * 0.45f;
            Color col = sideOn ? new Color(1f, 0.25f, 0.05f, fade + 0.15f) : new Color(1f, 1f, 1f, fade);
            m_safeLine.enabled = true;
            m_safeLine.startColor = col;
            m_safeLine.endColor = col;
            m_safeLine.startWidth = m_shipBeam * 1.6f;
            m_safeLine.endWidth = m_shipBeam * 1.6f;
            // Levels onto the water: the line has to meet the sea where she does.
            float y = SeaHeight(center.x, center.y) + 0.3f;
            // The line is 36 m long, centred on the ship and laid along the roller's travel, which
            // is the bows-on course.
            m_safeLine.SetPosition(0, m_stage.TransformPoint(new Vector3(center.x - nearest.Dir.x * 18f, y, center.y - nearest.Dir.y * 18f)));
            m_safeLine.SetPosition(1, m_stage.TransformPoint(new Vector3(center.x + nearest.Dir.x * 18f, y, center.y + nearest.Dir.y * 18f)));
        }

        /// <summary>A roll that comes across your beam rather than along your course.</summary>
        private bool SideOn(Vector2 waveDir)
        {
            // True when the heading lies nearly square to the roller's travel.
            return Mathf.Abs(Vector2.Dot(HeadingVector(), waveDir)) < 0.6f;
        }

        /// <summary>
        /// Each roller meets the hull once, as it goes under. Taken side-on it is a lurch
        /// and a wetting; taken bows-on it is a surge of speed and a douse.
        /// </summary>
        private void UpdateRollersHit()
        {
            Vector2 center = ShipCenter();
            foreach (Roller r in m_rollers)
            {
                // Rollers younger than half a second are skipped without being marked, so they can
                // still hit on a later frame.
                if (r.Passed || r.Age < 0.5f) continue;
                if (Vector2.Dot(center, r.Dir) - r.Crest > 0.5f) continue;   // not under the hull yet
                // A roller is marked passed before its reach is tested, so one too weak here is
                // spent for good and never hits later.
                r.Passed = true;
                if (RollerReach(r, center.x, center.y) < 0.35f) continue;
                // Only a side-on roller over 1.2 high lurches her. Lower side-on ones and bows-on
                // ones give the surf.
                if (SideOn(r.Dir) && r.Height > 1.2f)
                {
                    m_lurchV += 140f * (Vector2.Dot(new Vector2(HeadingVector().y, -HeadingVector().x), r.Dir) > 0f ? -1f : 1f);
                    SpawnSplash(center, 2f);
                    m_audio.Play("sfx_ship_impact|sfx_wood_hit", 1f, 0.75f);
                    m_shake = Mathf.Max(m_shake, 0.5f);
                }
                else
                {
                    // While this runs, speed is multiplied by 1.35.
                    m_surf = 2.2f;
                    m_audio.Play("sfx_ship_waterimpact|sfx_land_water", 0.7f, 1f);
                    SpawnSplash(center + HeadingVector() * (m_shipLength * 0.4f), 0.9f);
                    m_lurchV += UnityEngine.Random.Range(-15f, 15f);
                    m_screenFlash = Mathf.Max(m_screenFlash, 0.15f);
                    m_flashColor = new Color(0.8f, 0.95f, 1f);
                }
            }
        }

        /// <summary>
        /// A looping ambient sound on this object, started silent and faded in later.
        /// </summary>
        private AudioSource MakeLoop(AudioClip clip)
        {
            if (clip == null) return null;
            AudioSource s = gameObject.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = true;
            s.spatialBlend = 0f;                   // it is weather, not a source in the world
            s.volume = 0f;
            s.outputAudioMixerGroup = AudioMan.instance != null ? AudioMan.instance.m_ambientMixer : null;
            s.Play();
            return s;
        }

        private void StartSeaLoops()
        {
            if (!Plugin.Sounds.Value || AudioMan.instance == null) return;
            // Tests the reference itself, so a loop already made is not added a second time.
            // StopSeaLoops nulls both so the next voyage makes fresh ones.
            if (ReferenceEquals(m_oceanLoop, null)) m_oceanLoop = MakeLoop(AudioMan.instance.m_oceanAudio);
            if (ReferenceEquals(m_windLoop, null)) m_windLoop = MakeLoop(AudioMan.instance.m_windAudio);
        }

        private void UpdateSeaLoops(float dt)
        {
            // Volume is eased, never hard-set: the pause mutes through the same path, and a
            // toggled sound should take a breath to land rather than be heard to happen.
            float level = Plugin.SoundVolume.Value * (m_paused ? 0f : 1f);
            // Volume moves at most 0.5 a second, so going from full to silent takes up to 2 s.
            if (m_oceanLoop != null)
                m_oceanLoop.volume = Mathf.MoveTowards(m_oceanLoop.volume,
                    level * (0.45f + 0.35f * m_windStrength + 0.2f * m_storm), dt * 0.5f);
            if (m_windLoop != null)
            {
                // The 1.5 power keeps light airs quiet: strength 0.5 gives about 0.35.
                float strength = Mathf.Pow(Mathf.Clamp01(m_windStrength * (0.75f + 0.5f * m_storm)), 1.5f);
                m_windLoop.volume = Mathf.MoveTowards(m_windLoop.volume,
                    level * Mathf.Lerp(0.1f, 0.7f, strength), dt * 0.5f);
                // It howls up with the blow so the sea and the wind read as two states, not one.
                m_windLoop.pitch = Mathf.Lerp(0.6f, 1.4f, strength);
            }
        }

        private void StopSeaLoops()
        {
            foreach (AudioSource s in new[] { m_oceanLoop, m_windLoop })
                if (s != null) Destroy(s);
            m_oceanLoop = null;
            m_windLoop = null;
        }

        private void ResetSea()
        {
            m_seaPhase = 0;
            m_atSea = false;
            m_seaBlend = 0f;
            m_heading = 0f;
            m_turnRate = 0f;
            m_boatSpeed = 0f;
            m_seaTime = 0f;
            m_storm = 0f;
            m_surf = 0f;
            m_lurch = m_lurchV = 0f;
            m_landfallZ = float.MaxValue;
            AvatarBool(m_attachAnim, false);
            StopSeaLoops();
            DestroyShip();
            ClearSeaFoes();
            ClearOcean();
            ClearIslands();
            ResetHull();
        }

        // ------------------------------------------------------------------
        // The sea's own instruments and readouts; the real thing when it is there.
        // ------------------------------------------------------------------
        private void FindShipHud()
        {
            // Marked done before the Hud check, so a missing Hud is not looked for again each
            // frame.
            m_hudSprites = true;
            Hud hud = Hud.instance;
            if (hud == null) return;
            m_hudWind = hud.m_shipWindIcon != null ? hud.m_shipWindIcon.sprite : null;
            // The compass is the sprite under the wind indicator, unless that is the wind icon itself.
            m_hudCompass = hud.m_shipWindIndicatorRoot != null ? SpriteOf(hud.m_shipWindIndicatorRoot.gameObject) : null;
            if (m_hudCompass == m_hudWind) m_hudCompass = null;
            m_hudShip = hud.m_shipRudderIcon != null ? hud.m_shipRudderIcon.sprite : null;
            m_hudFull = SpriteOf(hud.m_fullSail);
            m_hudHalf = SpriteOf(hud.m_halfSail);
            m_hudOars = SpriteOf(hud.m_rudderSlow);
            LogShipHud(hud);
        }

        private static void DrawRotated(Rect r, Sprite sprite, float degrees, Color tint)
        {
            if (sprite == null) return;
            // The matrix is restored so later GUI draws are not rotated.
            Matrix4x4 prev = GUI.matrix;
            GUIUtility.RotateAroundPivot(degrees, r.center);
            DrawSprite(r, sprite, tint);
            GUI.matrix = prev;
        }

        private void SeaHud(float k, float w, float h)
        {
            if (!m_hudSprites) FindShipHud();

            float size = 150f * k;
            Rect compass = new Rect(w - size - 40f * k, h - size - 40f * k, size, size);
            WindGauge(compass, k);

            // Which way she is pointing is the whole point of the deck - put the ship's
            // own rudder marker up in her heading.
            if (m_hudShip != null)
            {
                float s = size * 0.34f;
                DrawRotated(new Rect(compass.center.x - s * 0.5f, compass.center.y - s * 0.5f, s, s),
                    m_hudShip, m_heading, Color.white);
            }
            else
            {
                Matrix4x4 prev = GUI.matrix;
                GUIUtility.RotateAroundPivot(m_heading, compass.center);
                Fill(new Rect(compass.center.x - 5f * k, compass.center.y - size * 0.2f, 10f * k, size * 0.4f),
                    new Color(0.9f, 0.75f, 0.45f));
                GUI.matrix = prev;
            }

            // The sail set - vanilla's furled/half/full rune, or stepped bars without it.
            Sprite sail = m_sail == Sail.Full ? m_hudFull : (m_sail == Sail.Half ? m_hudHalf : m_hudOars);
            Rect glyph = new Rect(compass.x - 70f * k, compass.yMax - 64f * k, 56f * k, 56f * k);
            if (sail != null) DrawSprite(glyph, sail, Color.white);
            else
                for (int i = 0; i <= (int)m_sail; i++)
                    Fill(new Rect(glyph.x + i * 18f * k, glyph.yMax - (i + 1) * 16f * k,
                        14f * k, (i + 1) * 16f * k), new Color(0.95f, 0.9f, 0.8f, 0.85f));

            if (m_reload > 0f)
                Bar(new Rect(compass.x - 70f * k, compass.yMax - 4f * k, 56f * k, 6f * k),
                    1f - m_reload / BallistaReload, new Color(0.9f, 0.85f, 0.7f));

            HullHud(k, compass);

            // Full for the first 13 s at sea, fading to gone at 16 s. At 14.5 s it is half.
            float fade = Mathf.Clamp01((16f - m_seaTime) / 3f);
            if (fade > 0f && m_small != null)
            {
                // The shared style's alignment and colour are saved and put back afterwards.
                TextAnchor align = m_small.alignment;
                Color col = m_small.normal.textColor;
                m_small.alignment = TextAnchor.LowerRight;
                Color prev = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, fade);
                // The controls, fading out after the first seconds at sea.
                Shadowed(new Rect(w - 760f * k, compass.y - 150f * k, 720f * k, 100f * k),
                    "A / D: steer     W / S: sail\nMouse: aim     "
                    + KeyName(Plugin.ThrowKey.Value) + ": ballista     "
                    + KeyName(Plugin.BlockKey.Value) + ": block", m_small);
                GUI.color = prev;
                m_small.alignment = align;
                m_small.normal.textColor = col;
            }
        }

        /// <summary>Where a serpent's breath lands: ahead of the stern by then, to be crossed.</summary>
        private Vector2 BreathSpot(SeaFoe f, float ahead)
        {
            // Leads the ship by half a second of her speed, offset across by the foe's side.
            return ShipCenter() + HeadingVector() * (ahead + m_boatSpeed * 0.5f) + new Vector2(f.Side * 4.5f, 0f);
        }

        /// <summary>The breath's warning before it lands, so there is time to cross it.</summary>
        private float BreathWindup(SeaFoe f)
        {
            // A boss gives longer warning than a common serpent; each sea star shortens it,
            // down to a floor.
            if (!f.Boss) return Mathf.Max(1.3f, 1.8f - 0.1f * SeaStars);
            return Mathf.Max(1.5f, 2f - 0.1f * SeaStars);
        }

    }
}
