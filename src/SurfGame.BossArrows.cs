/*
 * Runs the boss fight's extra moves and the bow-practice mode: boss death effects, a charging copy
 * that hides the real boss, meteors timed on their own clock, roadside landmarks and pickables,
 * and aiming and shooting arrows at the boss. StartAim sets up aim state and UpdateAim runs it
 * each frame, reading input and calling LooseArrow when the draw is released. UpdateArrows moves
 * each arrow and tests it with ArrowHitsBoss, and ArrowHit counts one hit per aim window before
 * EndAim closes the window after a short pause. BossDash and UpdateBossHidden share the
 * m_bossHidden countdown, and DropMeteor and UpdateMeteors share m_meteorClock.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SnakewaySurfer
{
    internal sealed partial class SurfGame : MonoBehaviour
    {
        /// <summary>
        /// Stores the boss's current rotation and a random fall side in fields, staggers it, then
        /// plays the death effects of the boss prefab's Character; with no such effects or no boss
        /// object, a plain hit sound plays instead.
        /// </summary>
        private void BossDeath(BossDef def)
        {
            AbilitiesEnd();
            m_bossDeathRot = m_bossGo != null ? m_bossGo.transform.localRotation : Quaternion.identity;
            // Picks -1 or +1 with equal odds.
            m_bossDeathSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            if (m_bossAnim != null) { SetTrigger(m_bossAnim, "stagger"); }
            var prefab = Pictures.Prefab(def.Prefab);
            Character cc = prefab != null ? prefab.GetComponent<Character>() : null;
            // The null-conditional chain covers a missing prefab, a prefab with no Character and a
            // Character with no effect list in one test.
            if (cc?.m_deathEffects?.m_effectPrefabs == null || m_bossGo == null)
            {
                m_audio.Play("sfx_hit", 1f, 0.6f, false);
                return;
            }
            m_audio.PlayEffects(cc.m_deathEffects, 1f, 1f);
            foreach (var effect in cc.m_deathEffects.m_effectPrefabs)
            {
                // skip type-specific sound FX, body swaps, and the ragdoll (it stands in for the animated boss
                // and simulates through us); only the independent particle effects play
                if (effect?.m_prefab == null || !effect.m_enabled || effect.m_prefab.GetComponentInChildren<Ragdoll>(true) != null || effect.m_prefab.GetComponentInChildren<ParticleSystem>(true) == null) { continue; }
                // Each remaining particle effect spawns one unit above the boss's local position,
                // unrotated.
                PlayFx(effect.m_prefab, m_bossGo.transform.localPosition + Vector3.up, Quaternion.identity, 6f, null, 1f);
            }
        }

        /// <summary>
        /// Destroys each lob's object and every marker that still exists, then empties the list so
        /// no stale entries stay behind.
        /// </summary>
        private void DestroySchemaLobs()
        {
            foreach (var l in m_lobs)
            {
                if (l.Go != null) { Destroy(l.Go); }
                foreach (var marker in l.Markers) { if (marker != null) { Destroy(marker); } }
            }
            m_lobs.Clear();
        }

        /// <summary>
        /// Sets the value only when the animator declares a Bool parameter with that exact name, so
        /// asking for an unknown name does nothing instead of reaching the Animator; the first
        /// match returns.
        /// </summary>
        private static void SetBool(Animator anim, string name, bool value)
        {
            foreach (var p in anim.parameters) { if (p.name == name && p.type == AnimatorControllerParameterType.Bool) { anim.SetBool(name, value); return; } }
        }


        /// <summary>
        /// Gives a HUD suffix only while a boss is present and m_bossSink is negative, and only
        /// during a rush, e.g. RushIndex 1 of 5 bosses builds "Boss rush 2/5: ", which is trimmed
        /// to "   ·   Boss rush 2/5"; every other case returns an empty string.
        /// </summary>
        private string StretchHud()
        {
            if (m_boss != null && m_bossSink < 0f)
            {
                string rush = m_bossSeg != null && m_bossSeg.Rush ? string.Format("Boss rush {0}/{1}: ", m_bossSeg.RushIndex + 1, RushBosses().Count) : "";
                return rush.Length > 0 ? "   ·   " + rush.TrimEnd(' ', ':') : "";
            }
            return "";
        }
        // A biome's scenery looming ahead: one solid thing, right beside the road.
        private void MaybeLandmark(GameObject creature, float z)
        {
            // Needs at least 45 units since the last landmark, passes a roughly 45% roll, and
            // stays 30 units clear of a trader.
            if (z - m_lastLandmarkZ < 45f || UnityEngine.Random.value > 0.45f || NearTrader(z, 30f)) { return; }
            BiomeRuntime b = m_biomes[BiomeAt(z)];
            List<GameObject> options = null;
            // Each entry holds a name, a prefix flag and the prefabs to choose from: with the flag
            // set the creature's name only has to start with the name, otherwise it must match it
            // exactly, ignoring case; the first match wins.
            foreach (var kv in b.Landmarks)
            {
                if (kv.Item2 ? creature.name.StartsWith(kv.Item1, StringComparison.OrdinalIgnoreCase) : string.Equals(creature.name, kv.Item1, StringComparison.OrdinalIgnoreCase)) { options = kv.Item3; break; }
            }
            if (options == null || options.Count == 0) { return; }
            // The spacing resets here even if PlaceBeside later drops the landmark over the sea.
            m_lastLandmarkZ = z;
            GameObject prefab = options[UnityEngine.Random.Range(0, options.Count)];
            // Jitters z by up to 3 units, picks a random side and sets it 5 to 12 units past the
            // flat edge at full scale.
            PlaceBeside(prefab, z + UnityEngine.Random.Range(-3f, 3f), UnityEngine.Random.value < 0.5f ? -1 : 1, 5f, 12f, 1f);
        }

        /// <summary>
        /// Places one of the biome's pickables on the caller's side 40% of the time, 1 to 6 units
        /// past the flat edge, at scale 0.9 to 1.2.
        /// </summary>
        private void MaybePickable(float z, int side)
        {
            BiomeRuntime b = m_biomes[BiomeAt(z)];
            if (b.Pickables.Count == 0 || UnityEngine.Random.value > 0.4f) { return; }
            PlaceBeside(b.Pickables[UnityEngine.Random.Range(0, b.Pickables.Count)], z, side, 1f, 6f, UnityEngine.Random.Range(0.9f, 1.2f));
        }

        // Beside the track, over its own terrain (reach already included), clear of the sea.
        private void PlaceBeside(GameObject prefab, float z, int side, float near, float far, float scale)
        {
            // The x offset is measured out from the track edge plus the extra flat strip, e.g. on
            // the left side with near 5 and far 12 it lands between 5 and 12 units left of that
            // edge.
            float fx = side * (TrackHalf + ExtraFlat(z) + UnityEngine.Random.Range(near, far));
            // Spots over the sea are dropped and nothing is added.
            if (UnderSea(fx, z)) { return; }
            GameObject go = UnityEngine.Object.Instantiate(Picture(prefab), m_stage, false);
            // Sitting 0.05 below the hill surface keeps the base from floating.
            go.transform.localPosition = new Vector3(fx, HillHeight(fx, z) - 0.05f, z);
            go.transform.localRotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            go.transform.localScale = Vector3.one * scale;
            Bounds bounds;
            // Pushes wide models back off the road: the road-facing edge of the mesh bounds (max x
            // on the left, min x on the right) is compared with a limit 0.6 units past the flat
            // edge, made relative to the stage by subtracting its world x.
            if (Pictures.MeshBounds(go, out bounds))
            {
                float inner = (side < 0 ? bounds.max.x : bounds.min.x) - m_stage.position.x;
                float limit = side * (TrackHalf + 0.6f + ExtraFlat(z));
                // The push only ever goes outward, e.g. on the right with the limit at 4.6 and the
                // inner edge at 4.0 it moves 0.6 outward, then the height is sampled again at the
                // new x.
                float push = side < 0 ? Mathf.Min(0f, limit - inner) : Mathf.Max(0f, limit - inner);
                if (push != 0f) { Vector3 p = go.transform.localPosition; p.x += push; p.y = HillHeight(p.x, z) - 0.05f; go.transform.localPosition = p; }
            }
            // Registered as scenery with a half length of 2 along the track.
            m_things.Add(new Thing { Go = go, Kind = Kind.Scenery, Z = z, HalfLength = 2f });
        }

        // Sends a charging copy down the player's lane while the real boss stays out of sight.
        private void BossDash(BossDef def)
        {
            // A hidden boss means a dash is already running, so none starts.
            if (m_bossGo == null || m_bossHidden > 0f) { return; }
            GameObject prefab = Pictures.Prefab(def.Prefab);
            if (prefab == null || m_bossInfo == null) { return; }
            int lane = m_lane;
            // The copy appears 42 units ahead, in the lane the player holds right now.
            float bz = m_z + 42f;
            const float speed = 13f;
            // no giants morphing into you: the charging model caps out near the car's own size
            float dashScale = m_bossInfo.Height > 0.3f ? Mathf.Min(1f, Mathf.Min(def.MaxHeight, 4.5f) / m_bossInfo.Height) : 1f;
            // Turned 180 degrees so it faces the player.
            GameObject copy = Creature(prefab, Quaternion.Euler(0f, 180f, 0f), dashScale);
            copy.transform.localPosition = new Vector3(LaneX(lane), RoadY(bz), bz);
            Animator copyAnim = copy.GetComponentInChildren<Animator>();
            if (copyAnim != null) { SetParam(copyAnim, "forward_speed", 12f); SetParam(copyAnim, "onGround", true); }
            // a marker on the road shows which lane it charges down
            float dashGap = bz - m_z;
            // The marker's centre sits halfway between the player and the copy and its length is
            // the whole gap; parenting with world position kept makes it travel with the copy.
            MakeMarker(lane, m_z + dashGap * 0.5f, dashGap, m_markerMaterial).transform.SetParent(copy.transform, true);
            // Time for the gap to close, taking the copy's 13 and the player's speed (at least 1)
            // as closing speeds, e.g. a gap of 42 at speed 15 gives 42 / 28 = 1.5 seconds.
            float life = dashGap / (speed + Mathf.Max(1f, m_speed));
            m_things.Add(new Thing { Go = copy, Kind = Kind.Block, Lane = lane, Z = bz, HalfLength = 1.2f, Speed = speed,
                Label = def.Name, CrashText = def.Name + " ran you down! (Get out of the glowing lane.)", Life = life + 2f });
            m_bossGo.SetActive(false);
            m_bossHidden = life + 1.5f; // keep the real boss out of sight while the dash model is on the road
            m_bossAttackTimer = Mathf.Max(m_bossAttackTimer, m_bossHidden + 0.5f); // and don't stack a second move on top
            m_banner = def.Name + " charges!"; m_bannerTime = 1.2f;
        }

        /// <summary>
        /// Counts the hide timer down and reactivates the real boss on the frame it reaches zero;
        /// when the timer is not positive nothing happens.
        /// </summary>
        private void UpdateBossHidden(float dt)
        {
            if (m_bossHidden > 0f)
            {
                m_bossHidden -= dt;
                if (m_bossHidden <= 0f && m_bossGo != null) { m_bossGo.SetActive(true); }
            }
        }
        /// <summary>
        /// landIn is how many seconds until impact. The fall itself lasts landIn clamped to 0.4–1.1
        /// and starts landIn minus that, e.g. landIn 2 falls for 1.1 seconds starting 0.9 seconds
        /// from now.
        /// </summary>
        private void DropMeteor(Vector3 to, float landIn)
        {
            GameObject proto = Pictures.Prefab("projectile_meteor");
            if (proto == null) { return; }
            float fallTime = Mathf.Clamp(landIn, 0.4f, 1.1f); // fast enough to reach the car, slow enough to read
            // Starts 28 units up, 14 further along the track and up to 6 units to either side.
            Vector3 from = to + new Vector3(UnityEngine.Random.Range(-6f, 6f), 28f, 14f);
            GameObject go = UnityEngine.Object.Instantiate(Picture(proto), m_stage, false);
            go.transform.localPosition = from;
            go.transform.localRotation = Quaternion.LookRotation(to - from);
            // Stays inactive until its fall starts.
            go.SetActive(false);
            LightUp(go);
            // Holds the object, the start and end points, the fall's start time on m_meteorClock
            // and its length.
            m_meteors.Add((go, from, to, m_meteorClock + landIn - fallTime, fallTime));
        }

        private void UpdateMeteors(float dt)
        {
            m_meteorClock += dt;
            // Walks backwards so RemoveAt does not skip entries; meteors destroyed elsewhere are
            // just dropped.
            for (int i = m_meteors.Count - 1; i >= 0; i--)
            {
                var mt = m_meteors[i];
                if (mt.Item1 == null) { m_meteors.RemoveAt(i); continue; }
                // Fall progress, e.g. a meteor queued with landIn 0.2 falls for 0.4 seconds
                // starting 0.2 seconds ago, so its first update already reads p = 0.5.
                float p = (m_meteorClock - mt.Item4) / mt.Item5;
                if (p < 0f) { continue; }
                if (!mt.Item1.activeSelf) { mt.Item1.SetActive(true); LightUp(mt.Item1); }
                // Squaring p makes the meteor speed up as it falls, e.g. p 0.5 puts it a quarter
                // of the way down.
                mt.Item1.transform.localPosition = Vector3.Lerp(mt.Item2, mt.Item3, Mathf.Min(1f, p * p));
                if (p >= 1f)
                {
                    GameObject hit = FindFx("fx_goblinking_meteor_hit|fx_fader_meteor_hit");
                    if (hit != null) { PlayFx(hit, mt.Item3, Quaternion.identity, 3f, null, 1f); }
                    // The shake only ever grows here, to at least 0.3.
                    m_shake = Mathf.Max(m_shake, 0.3f);
                    Destroy(mt.Item1);
                    m_meteors.RemoveAt(i);
                }
            }
        }

        // ---- bow practice ----

        private void StartAim()
        {
            // The crosshair is kept in screen fractions, starting at the middle and slightly above
            // it.
            m_aimTime = AimSeconds;
            m_aim = new Vector2(0.5f, 0.62f);
            m_speed = 0f;
            m_arrowsLeft = ArrowsPerGrab;
            m_draw = 0f;
            m_drawing = false;
            // Left unarmed so a button held from before the aim cannot shoot at once.
            m_drawArmed = false;
            m_aimDone = -1f;
            m_arrowLanded = false;
            // the avatar holds a wielded bow and uses its drawing pose
            m_drawState = "bow_aim"; m_drawTime = 0.9f;
            // The default pose and time stay unless wielding the bow succeeds and it has an
            // attack, whose draw time is clamped to 0.4–1.6 seconds.
            if (Wield(ModerBow, false) && m_wieldShared?.m_attack != null)
            {
                m_drawState = DrawState(m_wieldShared.m_attack);
                m_drawTime = Mathf.Clamp(DrawDuration(m_wieldShared.m_attack), 0.4f, 1.6f);
            }
            // The boss's skinned meshes are cached once here for ArrowHitsBoss.
            m_bossBody = m_bossGo != null ? m_bossGo.GetComponentsInChildren<SkinnedMeshRenderer>() : new SkinnedMeshRenderer[0];
            m_audio.Play("sfx_equip_start|sfx_pickable_pick", 0.9f, 1f, false);
        }

        // The weapon's own draw pose and draw time, read from its Attack by field name.
        private static string DrawState(Attack attack)
        {
            // Reads the field by reflection, so a missing field or an empty value falls back to
            // "bow_aim".
            string v = typeof(Attack).GetField("m_drawAnimationState")?.GetValue(attack) as string;
            return string.IsNullOrEmpty(v) ? "bow_aim" : v;
        }

        private static float DrawDuration(Attack attack)
        {
            // Only a float above 0.05 is used; a missing field or anything else gives 0.9.
            object v = typeof(Attack).GetField("m_drawDurationMin")?.GetValue(attack);
            return v is float f && f > 0.05f ? f : 0.9f;
        }


        /// <summary>
        /// Runs once per frame of aiming: keeps the player still, poses the boss, turns input into
        /// crosshair movement and the bow draw, and ends the window when shots or time run out.
        /// </summary>
        private void UpdateAim(float dt, bool canInput)
        {
            m_aimTime -= dt;
            m_aimClock += dt;
            m_speed = 0f; // standing still while aiming
            // the boss stands near the far end, showing itself while you aim
            if (m_bossGo != null && m_boss != null)
            {
                bool landed = !Flies(m_boss) || m_bossLanded; // flesh-and-blood bosses idle on the ground; fliers drift overhead
                float swayX = Mathf.Sin(m_aimClock * 1.7f) * (landed ? 2.5f : 7f);
                // Fliers hover 1.5 units above their flying height and bob 2.2 either way;
                // grounded bosses stay at road height.
                float swayY = landed ? 0f : m_boss.Fly + 1.5f + Mathf.Sin(m_aimClock * 2.6f) * 2.2f;
                // stays at whatever distance (or behind you) it's currently at -- no teleporting on the next frame
                m_bossZ = m_chase ? m_z - ChaseDistance(m_boss) - 6f : m_z + Mathf.Min(32f, BossDistance(m_boss));
                m_bossOff = m_bossZ - m_z;
                // Moving a dt × 4 share toward the target each frame smooths the move, and the
                // turn is capped at 360 degrees per second.
                m_bossGo.transform.localPosition = Vector3.Lerp(m_bossGo.transform.localPosition,
                    new Vector3(swayX, RoadY(m_bossZ) + swayY, m_bossZ), dt * 4f);
                m_bossGo.transform.localRotation = Quaternion.RotateTowards(m_bossGo.transform.localRotation,
                    Quaternion.Euler(0f, m_chase ? 0f : 180f, 0f), 360f * dt);
            }
            // A non-negative m_aimDone is the pause after a hit, during which input is ignored.
            if (m_aimDone >= 0f)
            {
                m_aimDone -= dt; // after a hit, keep the pose for a beat before the banner clears
                if (m_aimDone < 0f) { EndAim(); }
                return;
            }
            bool draw = Input.GetKey(KeyCode.Mouse0) || Input.GetKey(KeyCode.Space) || Input.GetKey(Plugin.ThrowKey.Value); // LMB / space / the throw button
            if (canInput)
            {
                Vector2 look = MouseLook();
                // Dividing the mouse delta by the field of view in degrees gives a screen
                // fraction, e.g. 6 units of vertical look at a 60 degree view moves the crosshair
                // a tenth of the screen height.
                float vFov = Mathf.Max(10f, Fov);
                float hFov = vFov * Screen.width / Mathf.Max(1f, Screen.height);
                // Keys move the crosshair half the screen width per second; the vertical share is
                // scaled by width over height so both axes move the same number of pixels.
                Vector2 delta = new Vector2(look.x / hFov, look.y / vFov)
                              + new Vector2(((Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow) ? 1f : 0f)) * 0.5f,
                                            ((Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow) ? 1f : 0f)) * 0.5f * Screen.width / Mathf.Max(1f, Screen.height)) * dt;
                // No single frame moves the crosshair more than a quarter of the screen, and the
                // next line keeps it inside small margins.
                m_aim += Vector2.ClampMagnitude(delta, 0.25f);
                m_aim = new Vector2(Mathf.Clamp(m_aim.x, 0.03f, 0.97f), Mathf.Clamp(m_aim.y, 0.05f, 0.95f));
                if (!draw) { m_drawArmed = true; } // the bow is empty until the draw button is let go once this aim
            }
            // draw-and-hold (charges per the bow's own draw time, release looses at current aim)
            if (canInput && m_drawArmed && draw && m_arrowsLeft > 0 && m_aimTime > 0f)
            {
                if (!m_drawing)
                {
                    m_drawing = true;
                    m_draw = 0f;
                    AvatarBool(m_drawState, true);
                    m_audio.Play("sfx_bow_draw", 0.9f, UnityEngine.Random.Range(0.97f, 1.03f), false);
                }
                // The draw reaches 1 after m_drawTime seconds of holding.
                m_draw = Mathf.MoveTowards(m_draw, 1f, dt / m_drawTime);
            }
            else if (m_drawing)
            {
                LooseArrow();
            }
            // Waits until no arrow is still in the air so a late hit can still count.
            if (!m_drawing && (m_arrowsLeft <= 0 || m_aimTime <= 0f))
            {
                if (!ArrowsFlying()) { EndAim(); }
            }
        }

        /// <summary>
        /// Zeroing m_aimTime is what AimYaw, ArrowHit and ClearArrows test to know aiming is over.
        /// </summary>
        private void EndAim()
        {
            m_aimTime = 0f;
            m_aimDone = -1f;
            m_drawing = false;
            m_draw = 0f;
            AvatarBool(m_drawState, false);
            Unwield();
        }

        private bool ArrowsFlying()
        {
            // An arrow counts as flying while its object exists and it is not stuck.
            foreach (var ar in m_arrows) { if (!ar.Stuck && ar.Go != null) { return true; } }
            return false;
        }

        // mouse look delta: the game's own binding, falling back to the raw axes; with the player's sensitivity and Y sign
        private static Vector2 MouseLook()
        {
            // The reflection lookup runs once and its result is cached in static fields.
            if (!s_mouseLooked)
            {
                s_mouseLooked = true;
                s_mouseDelta = typeof(ZInput).GetMethod("GetMouseDelta", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public, null, Type.EmptyTypes, null);
                // An instance method needs the ZInput instance from a static field or, failing
                // that, a property; with neither, the reflection path is turned off.
                if (s_mouseDelta != null && !s_mouseDelta.IsStatic)
                {
                    object o = typeof(ZInput).GetField("instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(null);
                    if (o == null) { o = typeof(ZInput).GetProperty("instance", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(null); }
                    s_mouseTarget = o;
                    if (s_mouseTarget == null) { s_mouseDelta = null; }
                }
            }
            Vector2 d = Vector2.zero;
            if (s_mouseDelta != null)
            {
                // A failing call turns the reflection path off for later calls, and this call
                // returns zero.
                try { d = (Vector2)s_mouseDelta.Invoke(s_mouseTarget, null); }
                catch { s_mouseDelta = null; }
            }
            else
            {
                try { d = new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")); } catch { d = Vector2.zero; }
            }
            // Sensitivity and the Y flip apply to both paths.
            d *= PlayerController.m_mouseSens;
            if (PlayerController.m_invertMouse) { d.y = -d.y; }
            return d;
        }

        // where the bowstring meets the bow: the hand holding the wielded weapon, else chest height
        private Vector3 BowPoint()
        {
            // Falls back from the wielded weapon to 1.5 units above the avatar, then to the
            // camera.
            return m_wielded != null ? m_wielded.transform.position : (m_avatar != null ? m_avatar.transform.position + m_stage.up * 1.5f : m_camera.transform.position);
        }

        private void LooseArrow()
        {
            // The draw is kept before it is reset, because it sets spread and speed below.
            float draw = m_draw;
            m_drawing = false;
            m_draw = 0f;
            AvatarBool(m_drawState, false);
            AvatarSwing(m_wieldShared, 0);
            m_audio.Play("sfx_bow_fire", 1f, UnityEngine.Random.Range(0.95f, 1.05f), false);
            // The pose and sound still play with no arrows or camera, but no arrow is spawned.
            if (m_arrowsLeft <= 0 || m_camera == null) { return; }
            m_arrowsLeft--;
            // The bow's own arrow as the bolt, keeping its own trail and hit FX.
            // Aim from the bow toward where the crosshair landed, spread narrowed by the draw.
            Ray r = m_camera.ScreenPointToRay(new Vector3(m_aim.x * Screen.width, m_aim.y * Screen.height, 0f));
            // The crosshair ray is followed as far as the boss's mid height, or 30 units with no
            // boss, and the bow aims at that point, so the gap between bow and camera is made up
            // at the boss's range.
            float dist = m_bossGo != null && m_boss != null ? Vector3.Distance(m_camera.transform.position, m_bossGo.transform.position + m_stage.up * m_boss.MaxHeight * 0.4f) : 30f;
            Vector3 dir = (r.origin + r.direction * dist - BowPoint()).normalized;
            // Spread runs from 7 degrees undrawn to 0.6 at full draw, e.g. a half draw gives up to
            // 3.8 degrees each way, about the camera's up and right axes.
            float spread = Mathf.Lerp(7f, 0.6f, draw);
            dir = Quaternion.AngleAxis(UnityEngine.Random.Range(-spread, spread), m_camera.transform.up)
                * Quaternion.AngleAxis(UnityEngine.Random.Range(-spread, spread), m_camera.transform.right) * dir;
            // Speed runs from 16 to 62, e.g. 39 at a half draw.
            float arrowSpeed = Mathf.Lerp(16f, 62f, draw);
            ItemDrop.ItemData.SharedData shared = null;
            // Tries each '|'-separated arrow name in turn and keeps the first that gives shared
            // data.
            foreach (string c in ModerArrow.Split('|')) { shared = SharedOf(Pictures.Item(c)); if (shared != null) { break; } }
            GameObject shot = shared?.m_attack?.m_attackProjectile;
            Projectile proto = shot != null ? shot.GetComponent<Projectile>() : null;
            GameObject bolt = ArrowPicture(shot);
            // Position and velocity are kept in stage-local space, where UpdateArrows moves them.
            Vector3 boltPos = m_stage.InverseTransformPoint(BowPoint());
            Vector3 boltVel = m_stage.InverseTransformDirection(dir) * arrowSpeed;
            bolt.transform.localPosition = boltPos;
            bolt.transform.localRotation = Quaternion.LookRotation(boltVel);
            m_arrows.Add(new Arrow { Go = bolt, Pos = boltPos, Vel = boltVel,
                Gravity = proto != null ? Mathf.Clamp(proto.m_gravity, 1f, 12f) : 5f,
                HitFx = proto != null ? proto.m_hitEffects : null });
        }

        // what flies shows the actual arrow: its own projectile model, else the arrow item's
        private GameObject ArrowPicture(GameObject shot)
        {
            // Uses the projectile model only if it has a mesh renderer; otherwise the arrow item
            // fitted into a 0.12 × 0.12 × 1.1 box, and failing that a thin cube without its
            // collider.
            GameObject go = null;
            if (shot != null)
            {
                go = UnityEngine.Object.Instantiate(Picture(shot), m_stage, false);
                go.SetActive(true);
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) { ps.Play(true); }
                if (go.GetComponentsInChildren<MeshRenderer>(true).Length == 0) { Destroy(go); go = null; }
            }
            if (go == null)
            {
                GameObject item = null;
                foreach (string c in ModerArrow.Split('|')) { item = Pictures.Item(c); if (item != null) { break; } }
                go = item != null ? Fitted(Picture(item), Quaternion.identity, new Vector3(0.12f, 0.12f, 1.1f), false, float.MaxValue) : GameObject.CreatePrimitive(PrimitiveType.Cube);
                if (item == null) { Destroy(go.GetComponent<Collider>()); go.transform.localScale = new Vector3(0.05f, 0.05f, 1f); }
            }
            go.transform.SetParent(m_stage, false);
            Pictures.SetLayer(go, m_layer);
            return go;
        }

        private void UpdateArrows(float dt)
        {
            // Walks backwards so RemoveAt is safe.
            for (int i = m_arrows.Count - 1; i >= 0; i--)
            {
                var a = m_arrows[i];
                if (a.Go == null) { m_arrows.RemoveAt(i); continue; }
                a.Life += dt;
                if (a.Stuck)
                {
                    // Stuck arrows linger until Life passes 1.8: about 1.2 seconds on the road,
                    // which starts at 0.6, and 1.8 seconds in the boss, which starts at 0.
                    if (a.Life > 1.8f) { Destroy(a.Go); m_arrows.RemoveAt(i); }
                    continue;
                }
                Vector3 from = a.Pos;
                // Gravity pulls along the stage's local down.
                a.Vel += Vector3.down * (a.Gravity * dt);
                a.Pos += a.Vel * dt;
                a.Go.transform.localPosition = a.Pos;
                if (a.Vel.sqrMagnitude > 0.01f) { a.Go.transform.localRotation = Quaternion.LookRotation(a.Vel); }
                // the bow's own arrow lands on the boss once per window
                Vector3 at;
                // Testing the segment from the last position to the new one keeps fast arrows from
                // passing through the boss between frames; after one hit in the window, arrows can
                // only land on the road.
                if (!m_arrowLanded && ArrowHitsBoss(from, a.Pos, out at)) { ArrowHit(a, at); continue; }
                float roadY = RoadY(a.Pos.z);
                if (a.Pos.y < roadY) // that arrow landed on the track
                {
                    a.Pos = new Vector3(a.Pos.x, roadY, a.Pos.z);
                    a.Go.transform.localPosition = a.Pos;
                    a.Stuck = true;
                    a.Life = 0.6f;
                    // Volume falls with distance from the player, e.g. 0.5 at the player, 0.35 at
                    // 20 units, silent from 48 units.
                    m_audio.Play("sfx_arrow_hit", Mathf.Clamp01(1.2f - Mathf.Abs(a.Pos.z - m_z) / 40f) * 0.5f, 1.1f, false);
                    continue;
                }
                // Arrows still flying after 3 seconds are removed.
                if (a.Life > 3f) { Destroy(a.Go); m_arrows.RemoveAt(i); }
            }
        }

        // The arrow's path (from .. to) meets the live boss model here
        private bool ArrowHitsBoss(Vector3 from, Vector3 to, out Vector3 at)
        {
            at = to;
            // No hit while the boss is missing, inactive, hidden for a dash or has a non-negative
            // m_bossSink.
            if (m_bossGo == null || m_boss == null || !m_bossGo.activeInHierarchy || m_bossHidden > 0f || m_bossSink >= 0f) { return false; }
            // first a generous sphere around the boss's middle
            Vector3 center = m_bossGo.transform.localPosition + Vector3.up * (m_boss.MaxHeight * 0.4f);
            // The centre is 0.4 of MaxHeight up and the radius is at least 2, e.g. MaxHeight 6
            // gives a centre 2.4 up and radius 3; the clamped projection finds the closest point
            // of the segment.
            float radius = Mathf.Max(2f, m_boss.MaxHeight * 0.5f);
            Vector3 path = to - from;
            float t = path.sqrMagnitude > 1e-06f ? Mathf.Clamp01(Vector3.Dot(center - from, path) / path.sqrMagnitude) : 0f;
            Vector3 closest = from + path * t;
            if ((closest - center).sqrMagnitude <= radius * radius) { at = closest; return true; }
            // then the body's own skinned meshes, in world space
            Vector3 worldFrom = m_stage.TransformPoint(from);
            Vector3 worldPath = m_stage.TransformPoint(to) - worldFrom;
            float length = worldPath.magnitude;
            // A zero-length step cannot make a ray, so it misses here.
            if (length < 0.0001f) { return false; }
            Ray ray = new Ray(worldFrom, worldPath / length);
            foreach (var body in m_bossBody)
            {
                if (body == null || !body.enabled) { continue; }
                Bounds bounds = body.bounds;
                // Each mesh's world box is shrunk to 80% so hits near its corners don't count; a
                // hit also has to fall within this step's length.
                bounds.extents *= 0.8f;
                float hitDistance;
                if (bounds.IntersectRay(ray, out hitDistance) && hitDistance <= length)
                {
                    at = m_stage.InverseTransformPoint(ray.GetPoint(hitDistance));
                    return true;
                }
            }
            return false;
        }

        private void ArrowHit(Arrow a, Vector3 at)
        {
            // Closes the window for more hits and, with m_arrowsLeft set to 0, for more shots;
            // StartAim resets both.
            m_arrowLanded = true;
            a.Pos = at;
            a.Stuck = true;
            a.Life = 0f;
            if (a.Go != null)
            {
                a.Go.transform.localPosition = at;
                // Keeping the world position lets the stuck arrow stay put and move with the boss.
                if (m_bossGo != null) { a.Go.transform.SetParent(m_bossGo.transform, true); } // the arrow sticks in the boss
            }
            PlayEffectParticles(a.HitFx, at);
            m_audio.PlayEffects(a.HitFx, 1f, 1f);
            m_audio.Play("sfx_arrow_hit", 1f, 0.95f, false);
            Flash(new Color(1f, 0.95f, 0.75f), 0.35f);
            BossHit();
            m_arrowsLeft = 0;
            if (m_drawing)
            {
                m_drawing = false;
                AvatarBool(m_drawState, false);
            }
            // Sets the pause that UpdateAim counts down before calling EndAim.
            if (m_aimTime > 0f) { m_aimDone = 0.7f; }
        }

        /// <summary>
        /// Removes every arrow and ends aiming if it is still running.
        /// </summary>
        private void ClearArrows()
        {
            foreach (var ar in m_arrows) { if (ar.Go != null) { Destroy(ar.Go); } }
            m_arrows.Clear();
            if (m_aimTime > 0f) { EndAim(); }
        }

        // how far the avatar turns toward the crosshair while aiming
        private float AimYaw()
        {
            // No turn when not aiming, without a camera or avatar, or during the pause after a
            // hit.
            if (m_aimTime <= 0f || m_camera == null || m_avatar == null || m_aimDone >= 0f) { return 0f; }
            Ray r = m_camera.ScreenPointToRay(new Vector3(m_aim.x * Screen.width, m_aim.y * Screen.height, 0f));
            // Takes the point AimDistance along the crosshair ray, relative to the avatar in stage
            // space.
            Vector3 toAim = m_stage.InverseTransformPoint(r.origin + r.direction * AimDistance) - m_avatar.transform.localPosition;
            // Using at least 1 for the forward part keeps points behind from flipping the turn,
            // and the result is clamped, e.g. x 10, z 10 gives 45 degrees, held to 40.
            return Mathf.Clamp(Mathf.Atan2(toAim.x, Mathf.Max(1f, toAim.z)) * Mathf.Rad2Deg, -40f, 40f);
        }
    }
}
